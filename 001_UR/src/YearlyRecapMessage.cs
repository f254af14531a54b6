/// <summary>
/// Holds a yearly recap message, an id with a title and text, either filled from server Data
/// through SetData or built directly from given values.
/// </summary>
public class YearlyRecapMessage : ServerObject
{
	// ------------------------------------------------------------
	// Attributs
	// ------------------------------------------------------------
	protected int id;
	protected string title;
	protected string text;
	// ------------------------------------------------------------

	// ------------------------------------------------------------
	// PROPERTIES
	// ------------------------------------------------------------
	public int ID { get { return id; } }
	public string Title { get { return title; } }
	public string Text { get { return text; } }

	// ------------------------------------------------------------
	// BUILDER
	// ------------------------------------------------------------
	public YearlyRecapMessage(Data data)
	{
		SetData(data);
	}

	/// <summary>
	/// Builds the message without server data; id, title and text are stored as given.
	/// </summary>
	public YearlyRecapMessage(int id, string title, string text)
	{
		this.id = id;
		this.title = title;
		this.text = text;
	}
}
