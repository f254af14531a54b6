using UnityEngine;

/// <summary>
/// The look of a rift weather: its icon, its alert and its visibility text.
/// </summary>
public class RiftWeather
{
    public RiftConfig.WEATHER WeatherType { get; private set; }
    public Sprite WeatherIcon { get; private set; }
    public string WeatherDescription { get; private set; }
    public string WeatherVisibilityDescription { get; private set; }

    public RiftWeather(RiftConfig.WEATHER type, Sprite icon, string description, string visibilityDescription)
    {
        WeatherType = type;
        WeatherIcon = icon;
        WeatherDescription = description;
        WeatherVisibilityDescription = visibilityDescription;
    }
}
