/*
 * Holds prices keyed by state name, either empty or copied from a Data's dictionary with each
 * value converted to long.
 */
using System.Collections.Generic;

public class BankData
{
	private Dictionary<string, long> prices;
	public Dictionary<string, long> Prices { get { return prices; } }

	public BankData()
	{
		prices = new Dictionary<string, long>();
	}

	public BankData(Data data)
	{
		prices = new Dictionary<string, long>();
		foreach(var pair in data.DataDict)
		{
			prices.Add(pair.Key, System.Convert.ToInt64(pair.Value));
		}
	}

	/// <summary>
	/// A state with no entry prices at 0, the same as a listed price of 0.
	/// </summary>
	public long GetPriceForState(string state)
	{
		if(prices.ContainsKey(state))
			return prices[state];
		else
			return 0;
	}
}
