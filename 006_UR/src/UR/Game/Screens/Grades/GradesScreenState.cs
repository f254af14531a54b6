namespace UR.Game.Screens.Grades
{
  /// <summary>One ladder tile, already classified against the player's grade.</summary>
  public struct GradeTile
  {
    /// <summary>
    /// Code is the grade; RequirementKey is formatted with RequirementArg.
    /// </summary>
    public string Code;
    public string RequirementKey;
    public int RequirementArg;
    public bool Mine;               // the current grade
    public bool Below;              // dimmed
    public bool Framed;
  }

  /// <summary>
  /// Server and host-owned services: the player's collection summary.
  /// </summary>
  public interface IGradesServices
  {
    /* the collection summary behind the distinct-cards row */
    bool HasCollection { get; }
    /// <summary>
    /// Meaningful only when HasCollection is true.
    /// </summary>
    int OwnedDistinct { get; }
    int TotalCards { get; }
  }
}
