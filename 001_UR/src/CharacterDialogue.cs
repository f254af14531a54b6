using System;
using System.Collections.Generic;

/// <summary>
/// A dialogue the characters play at the start of a fight or a rift round
/// (characterdialogues.get / getForTheRift); each plays once (BattleMng.AlreadyPlayedDialogs).
/// </summary>
public class CharacterDialogue : ServerObject {
	private int id;
	private List<CharacterDialogueLine> lines = new List<CharacterDialogueLine>();

	public int ID { get { return id; } }
	public List<CharacterDialogueLine> Lines { get { return lines; } }

	public CharacterDialogue(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("lines", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			lines = new List<CharacterDialogueLine>();
			foreach (object line in (List<object>)value) lines.Add(new CharacterDialogueLine(new Data(line)));
		}
	}
}
