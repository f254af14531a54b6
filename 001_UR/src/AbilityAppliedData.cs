/// <summary>
/// The data of a special ability.
/// </summary>
public class AbilityAppliedData : ServerObject
{
	protected int playerID;
	protected string attributeAffected;
	protected string attributeAction;
	protected bool isPermanent;
	/// <summary>
	/// All five fields start at their defaults: 0, null and false.
	/// </summary>
	protected int quantity;

	/// <summary>
	/// Exposes playerID under a different name.
	/// </summary>
	public int TargetPlayerID { get { return playerID; } }
	public string AttributeAffected { get { return attributeAffected; } }
	public string AttributeAction { get { return attributeAction; } }
	public bool IsPermanent { get { return isPermanent; } }
	public int Quantity { get { return quantity; } }

	/// <summary>
	/// No SetSpecificData override exists here, so any filling of these fields happens inside the
	/// inherited SetData.
	/// </summary>
	public AbilityAppliedData(Data data)
	{
		SetData(data);
	}
}
