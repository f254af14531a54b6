/// <summary>
/// The weather of a battle ("weather" of battles.status): its kind and its strength.
/// </summary>
public class BattleWeather : ServerObject
{
    private int id;
    private int value;

    public WeatherConfig.WEATHER ID { get { return (WeatherConfig.WEATHER)id; } }
    public int Value { get { return value; } }

    public BattleWeather(Data data)
    {
        SetData(data);
    }
}
