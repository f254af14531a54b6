/*
 * Holds one step of a tutorial script: its place in the sequence, the dialog text, the speaking
 * NPC, and TutorialConfig settings for panel position, action, cursor, what to wait for and what
 * to highlight. The constructor defaults every setting except order, dialog and NPC, so a plain
 * line needs only three arguments. SetCursorPos returns the same line, so cursor positions can be
 * attached while a line is being built.
 */
using System.Collections.Generic;
using UnityEngine;

public class TutorialLine
{
	// Initialization parameter
	private int orderInTutorial = 0;
	private string dialog = "";
	private TutorialConfig.NPC npc = new TutorialConfig.NPC();

	private TutorialConfig.POSITION position = new TutorialConfig.POSITION();
	private TutorialConfig.ACTION action = new TutorialConfig.ACTION();
	private TutorialConfig.CURSOR cursor = new TutorialConfig.CURSOR();
	private List<Vector2> cursorPos = new List<Vector2>();
	private TutorialConfig.WAITFORACTION waitForAction = new TutorialConfig.WAITFORACTION();
	private TutorialConfig.HIGHLIGHT highlight = new TutorialConfig.HIGHLIGHT();
	/// <summary>
	/// Not set by the constructor; stays the default empty Rect until HighlightRect is assigned.
	/// </summary>
	private Rect highlightRect;

	// Setter and getters
	public int OrderInTutorial{ get { return orderInTutorial; } }
	public string Dialog{ get { return dialog; } }
	public TutorialConfig.NPC NPC { get { return npc; } }

	public TutorialConfig.POSITION Position { get { return position; } }
	public TutorialConfig.ACTION Action { get { return action; } }
	public TutorialConfig.CURSOR Cursor { get { return cursor; } }
	public List<Vector2> CursorPos { get { return cursorPos; } set { cursorPos = value; } }
	public TutorialConfig.WAITFORACTION WaitForAction { get { return waitForAction; } }
	public TutorialConfig.HIGHLIGHT Highlight { get { return highlight; } }
	public Rect HighlightRect { get { return highlightRect; } set { highlightRect = value; } }

	// Builder
	public TutorialLine(int o, string d, TutorialConfig.NPC n, TutorialConfig.POSITION p = TutorialConfig.POSITION.TOP_RIGHT, TutorialConfig.ACTION a = TutorialConfig.ACTION.NONE,
			TutorialConfig.CURSOR c = TutorialConfig.CURSOR.NONE, TutorialConfig.WAITFORACTION w = TutorialConfig.WAITFORACTION.NONE, TutorialConfig.HIGHLIGHT h = TutorialConfig.HIGHLIGHT.NONE
	){
		orderInTutorial = o;
		dialog = d;
		npc = n;

		position = p;
		action = a;
		cursor = c;
		waitForAction = w;
		highlight = h;
	}

	public TutorialLine SetCursorPos(List<Vector2> pos)
	{
		// Stores the caller's list itself, not a copy.
		cursorPos = pos;
		return this;
	}
}
