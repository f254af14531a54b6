/// <summary>
/// How a tutorial line (TutorialLine) is shown: speaker, bubble position, action button, cursor,
/// what ends the line, and the highlight. Lower-case members are the names the tutorial data
/// uses for the same values.
/// </summary>
public static class TutorialConfig
{
	public enum NPC { NONE, KATE, QUBIK, MORPHUN, display_none = NONE }

	public enum POSITION { TOP_RIGHT, TOP_LEFT, BOTTOM_RIGHT, BOTTOM_LEFT, fullScreen, TR = TOP_RIGHT, TL = TOP_LEFT, BR = BOTTOM_RIGHT, BL = BOTTOM_LEFT }

	public enum ACTION { NONE, Discord, none = NONE }

	public enum CURSOR { NONE, normal_1, FROM_UNDER }

	public enum WAITFORACTION { NONE, NEXT, CURSOR, clicOnAnywhere }

	public enum HIGHLIGHT { NONE, none = NONE }
}
