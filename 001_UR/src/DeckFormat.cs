using System;
using System.Collections.Generic;

/// <summary>
/// A deck format (deckformats.get): its name and the criteria a deck must meet; "valid" and
/// "errors" (the names of the criteria failed) tell how the deck in question stands.
/// </summary>
public class DeckFormat : ServerObject {
	private int id;
	private string name;
	private bool valid;
	private List<Criteria> criterias = new List<Criteria>();
	private List<string> errors;

	public int ID { get { return id; } }
	public string Name { get { return name; } }
	public bool Valid { get { return valid; } }
	public List<Criteria> Criterias { get { return criterias; } }
	public List<string> Errors { get { return errors; } }

	public DeckFormat(Data data) {
		SetData(data);
	}

	/// <summary>A format without criteria (e.g. "No restrictions"), valid for every deck.</summary>
	public DeckFormat(string name, bool valid) {
		this.name = name;
		this.valid = valid;
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("criterias", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			criterias = new List<Criteria>();
			foreach (object criteria in (List<object>)value) criterias.Add(new Criteria(new Data(criteria)));
		}
		else if (key.Equals("errors", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			errors = new List<string>();
			foreach (object error in (List<object>)value) if (error != null) errors.Add(error.ToString());
		}
	}
}
