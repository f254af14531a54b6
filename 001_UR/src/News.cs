/**
 * News data
 */

public class News : ServerObject {
	/**
	 * Attributes
	 */
	private long id;
	private string title;
	private string body;
	private int date;
	private string banner;
	private long forumSubjectID;
	private bool isNB = false;

	/**
	 * Getters
	 */
	public long ID { get { return id; } }
	public string Title { get { return title; } }
	/// <summary>
	/// Runs the stored body through BradaRio.GenerateLinksWithTag on every read instead of storing
	/// the result.
	/// </summary>
	public string Body { get { return BradaRio.GenerateLinksWithTag(body); } }
	public int Date { get { return date; } }
	public string Banner { get { return banner; } }
	public long ForumSubjectID { get { return forumSubjectID; } }
	public bool IsNB { get { return isNB; } }

	/**
	 * Constructor
	 */
	public News(Data dataNews) {
		SetData(dataNews);
		// Runs after SetData so that isNB and date hold the received values.
		CheckNb();
	}

	private void CheckNb() {
		if (isNB) {
			// When the item is flagged and its date is less than 219600 before
			// AcuteUtils.Timestamp, this sets the shared ShowNewBloods flag; nothing here clears
			// it.
			if (AcuteUtils.Timestamp - date < 219600L) {
				GameMng.Instance.ClientParameters.ShowNewBloods = true;
			}
		}
	}
}
