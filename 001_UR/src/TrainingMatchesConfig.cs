/// <summary>
/// Training match settings read by the fight (imported with using static).
/// </summary>
public static class TrainingMatchesConfig
{
}
