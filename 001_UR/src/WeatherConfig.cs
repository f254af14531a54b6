/// <summary>
/// The weathers of a battle. The scene's weather objects are indexed from RAIN (ID - 2).
/// </summary>
public class WeatherConfig
{
    /// <summary>
    /// The explicit numbers matter because CommonAssetsMng.GetWeatherIcon uses the enum value as an
    /// index into its weatherIcons array, so renumbering or inserting a member shifts which icon
    /// each weather shows.
    /// </summary>
    public enum WEATHER { NONE = 0, SUNNY = 1, RAIN = 2, MAGNETIC_STORM = 3, BLIZZARD = 4, RADIOACTIVE_CLOUD = 5, CYCLONE = 6, TORNADO = 7, FULL_MOON = 8, UNSTABLE_WEATHER = 9, DROUGHT = 10, STORM = 11, ASH_CLOUDS = 12 }

    /// <summary>
    /// Each listed weather maps to its translated display name through T._.
    /// </summary>
    public static string GetWeatherName(WEATHER weather)
    {
        switch (weather)
        {
            case WEATHER.SUNNY: return T._("Sunny");
            case WEATHER.RAIN: return T._("Rain");
            case WEATHER.MAGNETIC_STORM: return T._("Magnetic storm");
            case WEATHER.BLIZZARD: return T._("Blizzard");
            case WEATHER.RADIOACTIVE_CLOUD: return T._("Radioactive cloud");
            case WEATHER.CYCLONE: return T._("Cyclone");
            case WEATHER.TORNADO: return T._("Tornado");
            case WEATHER.FULL_MOON: return T._("Full moon");
            case WEATHER.UNSTABLE_WEATHER: return T._("Unstable weather");
            case WEATHER.DROUGHT: return T._("Drought");
            case WEATHER.STORM: return T._("Storm");
            case WEATHER.ASH_CLOUDS: return T._("Ash clouds");
            // NONE, and any int cast to WEATHER that has no case, are named "Clear sky".
            default: return T._("Clear sky");
        }
    }

    /// <summary>
    /// The effect, with the weather's value (its size: pillz, life or rounds).
    /// </summary>
    public static string GetWeatherDescription(WEATHER weather, int value)
    {
        // The sign is dropped so the text alone carries the direction: DROUGHT with value 3 or -3
        // both read "-3 pillz each round", and SUNNY with -2 reads "+2 pillz each round".
        int v = System.Math.Abs(value);
        switch (weather)
        {
            case WEATHER.SUNNY: return T._("+{0} pillz each round", v);
            case WEATHER.DROUGHT: return T._("-{0} pillz each round", v);
            case WEATHER.STORM: return T._("-{0} life each round", v);
            case WEATHER.ASH_CLOUDS: return T._("the fight ends after {0} rounds", v);
            // MAGNETIC_STORM, FULL_MOON and UNSTABLE_WEATHER ignore the value, so any number gives
            // the same sentence.
            case WEATHER.MAGNETIC_STORM: return T._("fury is disabled");
            case WEATHER.RAIN: return T._("-{0} power for every card", v);
            case WEATHER.BLIZZARD: return T._("-{0} damage for every card", v);
            case WEATHER.RADIOACTIVE_CLOUD: return T._("-{0} life for the loser of each round", v);
            case WEATHER.CYCLONE: return T._("+{0} power for every card", v);
            case WEATHER.TORNADO: return T._("+{0} damage for every card", v);
            case WEATHER.FULL_MOON: return T._("night clans are at full strength");
            case WEATHER.UNSTABLE_WEATHER: return T._("the weather changes every round");
            // NONE and unlisted values give an empty, untranslated string rather than a
            // placeholder.
            default: return "";
        }
    }
}
