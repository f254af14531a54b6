/// <summary>
/// Season settings read by the fight (imported with using static).
/// </summary>
public static class SeasonsConfig
{
}
