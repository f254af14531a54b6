using System;

/// <summary>
/// The certificate of a numbered copy (Immortal Legacy Edition or Rampage Edition): which
/// character and which serial number.
/// </summary>
public class CardCertificate : ServerObject {
	private int characterID;
	private int serial;

	public int CharacterID { get { return characterID; } }
	public int Serial { get { return serial; } }

	public CardCertificate(Data data) {
		SetData(data);
	}
}
