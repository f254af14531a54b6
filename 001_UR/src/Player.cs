using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A player: the signed-in one (general.initPlayer / refreshPlayer "player") or anyone else met in
/// lists, profiles, rankings and offers. Fields are named as the reply's keys.
/// </summary>
public class Player : ServerObject {
	/// <summary>Raised when a reload changes the clintz or the credits of a player.</summary>
	public static event Action MoneyChanged;

	/// <summary>The experience stored for the characters ("xpReserve").</summary>
	public class XPReserveData : ServerObject {
		private int currentXP;
		private int maxXP;

		public int CurrentXP { get { return currentXP; } }
		public int MaxXP { get { return maxXP; } }

		public XPReserveData(Data data) {
			SetData(data);
		}
	}

	/**
	 * Attributes
	 */
	protected int id;
	protected string name;
	protected string pictureURL;
	protected string country;
	protected string bio;
	protected string email;
	protected string number;
	protected string status;
	protected string grade;
	protected int level;
	protected int currentLevelPoints;
	protected int nextLevelPoints;
	protected int certificationLevel;
	protected int efcLeague;
	protected long clintz;
	protected long credits;
	protected int maxDecks;
	protected long registrationTime;
	protected long nextLoginChangeAt;
	protected int followers;
	protected bool followed;
	protected bool following;
	protected bool isOnline;
	protected bool hasPresence;
	protected bool contactable;
	protected bool hasContactSummary;
	protected string contactRefusalReason;
	protected bool dareable;
	protected bool hasDareSummary;
	protected bool isNPC;
	protected bool isTutorialDone;
	protected bool isConfirmed;
	protected bool isPasswordSet;
	protected bool isMailBounced;
	protected bool isMailCheckDue;
	protected bool showUrbanniversaryPopup;
	protected bool isAvailable = true;
	protected string avatarFrame;
	protected string hudSkin;
	protected List<string> availableAvatarFrames = new List<string>();
	protected Dictionary<string, string> availableHUDSkins = new Dictionary<string, string>();
	protected List<int> stickerz;
	protected List<StuckSticker> stuckStickers;
	protected Club club;
	protected XPReserveData xpReserve;
	protected List<CardCertificate> immortalCertificates = new List<CardCertificate>();
	protected List<CardCertificate> rampageCertificates = new List<CardCertificate>();

	// the values of the last sync, for the level-up / grade / league animations
	protected int oldLevel;
	protected string oldGrade = "";
	protected int oldEFCLeague;

	/**
	 * Getters
	 */
	public int ID { get { return id; } }
	public string Name { get { return name; } }
	public string PictureURL { get { return pictureURL; } }
	public string Country { get { return country; } }
	public string Bio { get { return bio; } set { bio = value; } }
	public string Email { get { return email; } }
	/// <summary>The phone number used for 2FA, masked but its last 4 digits.</summary>
	public string Number { get { return number; } set { number = value; } }
	/// <summary>"admin", "moderator" or empty.</summary>
	public string Status { get { return status; } }
	public string Grade { get { return grade ?? ""; } }
	public int LevelNumber { get { return level; } }
	public int Level { get { return level; } }
	public string DisplayedLevel { get { return BradaRio.ToDisplayedLevel(level); } }
	public int CurrentLevelPoints { get { return currentLevelPoints; } }
	public int NextLevelPoints { get { return nextLevelPoints; } }
	public int CertificationLevel { get { return certificationLevel; } }
	public int EFCleague { get { return efcLeague; } }
	public long Clintz { get { return clintz; } }
	public long Credits { get { return credits; } }
	public int MaxDecks { get { return maxDecks; } }
	public long RegistrationTime { get { return registrationTime; } }
	public long NextLoginChangeAt { get { return nextLoginChangeAt; } }
	public int Followers { get { return followers; } set { followers = value; } }
	/// <summary>This player is followed by the signed-in player.</summary>
	public bool Followed { get { return followed; } set { followed = value; } }
	/// <summary>This player follows the signed-in player.</summary>
	public bool Following { get { return following; } set { following = value; } }
	/// <summary>Friends follow each other.</summary>
	public bool IsFriend { get { return followed && following; } }
	public bool IsOnline { get { return isOnline; } }
	/// <summary>Whether the reply told the presence at all (isOnline sent).</summary>
	public bool HasPresence { get { return hasPresence; } }
	public bool Contactable { get { return contactable; } }
	public bool HasContactSummary { get { return hasContactSummary; } }
	public string ContactRefusalReason { get { return contactRefusalReason; } }
	public bool Dareable { get { return dareable; } }
	public bool HasDareSummary { get { return hasDareSummary; } }
	public bool IsNPC { get { return isNPC; } }
	public bool IsTutorialDone { get { return isTutorialDone; } }
	public bool IsConfirmed { get { return isConfirmed; } }
	public bool IsPasswordSet { get { return isPasswordSet; } set { isPasswordSet = value; } }
	/// <summary>2FA is on while a phone number is set (PlayerMng.SetPhoneNumber sets it, Revoke2FA clears it).</summary>
	public bool Has2FA { get { return !string.IsNullOrEmpty(number); } }
	public bool IsMailBounced { get { return isMailBounced; } }
	public bool IsMailCheckDue { get { return isMailCheckDue; } set { isMailCheckDue = value; } }
	public bool ShowUrbanniversaryPopup { get { return showUrbanniversaryPopup; } set { showUrbanniversaryPopup = value; } }
	public bool IsAvailable { get { return isAvailable; } set { isAvailable = value; } }
	public string AvatarFrame { get { return avatarFrame; } }
	public string HUDSKIN { get { return hudSkin; } }
	public List<string> AvailableAvatarFrames { get { return availableAvatarFrames; } }
	/// <summary>The HUD skins the player may pick: code name to display name.</summary>
	public Dictionary<string, string> AvailableHUDSkins { get { return availableHUDSkins; } }
	public List<StuckSticker> StuckStickers { get { return stuckStickers; } set { stuckStickers = value; } }
	public Club Club { get { return club; } set { club = value; } }
	public XPReserveData XPReserve { get { return xpReserve ?? (xpReserve = new XPReserveData(null)); } }
	public List<CardCertificate> ImmortalCertificates { get { return immortalCertificates; } set { immortalCertificates = value ?? new List<CardCertificate>(); } }
	public List<CardCertificate> RampageCertificates { get { return rampageCertificates; } set { rampageCertificates = value ?? new List<CardCertificate>(); } }
	public int OldLevel { get { return oldLevel; } }
	public string OldGrade { get { return oldGrade; } }
	public int OldEFCLeague { get { return oldEFCLeague; } }
	/// <summary>The signed-in player, whose collection data (stickerz...) is loaded; this one when none is.</summary>
	public Player LoadedPlayer { get { return PlayerMng.Instance != null && PlayerMng.Instance.Player != null ? PlayerMng.Instance.Player : this; } }

	/**
	 * Constructors
	 */
	public Player(Data data) {
		SetData(data);
		SyncLevel();
		SyncGrade();
		SyncLeague();
	}

	public Player(int id, string name) {
		this.id = id;
		this.name = name;
	}

	public override void SetData(Data data) {
		long clintzBefore = clintz, creditsBefore = credits;
		base.SetData(data);
		if ((clintz != clintzBefore || credits != creditsBefore) && MoneyChanged != null) MoneyChanged();
	}

	/**
	 * Set data specific
	 */
	protected override void SetSpecificData(string key, object value) {
		switch (key) {
			case "club":
				club = value is Dictionary<string, object> ? new Club(new Data(value)) : null;
				break;
			case "xpReserve":
				xpReserve = new XPReserveData(new Data(value));
				break;
			case "isOnline":
				hasPresence = value != null;
				break;
			case "contactable":
				hasContactSummary = value != null;
				break;
			case "dareable":
				hasDareSummary = value != null;
				break;
			case "HUDSkin":
				if (value != null) hudSkin = value.ToString();
				break;
			case "availableAvatarFrames":
				if (value is List<object>) availableAvatarFrames = ((List<object>)value).Where(o => o != null).Select(o => o.ToString()).ToList();
				break;
			case "availableHUDSkins":
				if (value is Dictionary<string, object>) availableHUDSkins = ((Dictionary<string, object>)value).ToDictionary(kv => kv.Key, kv => kv.Value != null ? kv.Value.ToString() : kv.Key);
				break;
			case "stickerz":
				if (value is List<object>) stickerz = ((List<object>)value).Where(o => o != null).Select(o => Convert.ToInt32(o)).ToList();
				break;
			case "stuckStickers":
				if (value is List<object>) stuckStickers = ((List<object>)value).Select(o => new StuckSticker(new Data(o))).ToList();
				break;
		}
	}

	/// <summary>The IDs of the stickerz the player owns.</summary>
	public List<int> GetStickerz() {
		return stickerz;
	}

	public bool IsStickerStuck(int stickerID) {
		return stuckStickers != null && stuckStickers.Exists(s => s.ID == stickerID);
	}

	public void SyncLevel() {
		oldLevel = level;
	}

	public void SyncGrade() {
		oldGrade = Grade;
	}

	public void SyncLeague() {
		oldEFCLeague = efcLeague;
	}

	/// <summary>The serials of the Immortal Legacy Edition copies of a character the player holds, lowest first.</summary>
	public List<int> GetAllImmortalNumbersCertificatesForCard(int characterID) {
		return Serials(immortalCertificates, characterID);
	}

	public List<int> GetAllRampageNumbersCertificatesForCard(int characterID) {
		return Serials(rampageCertificates, characterID);
	}

	/// <summary>The lowest serial held of the character, 0 when none.</summary>
	public int GetMinImmortalNumberCertificateForCard(int characterID) {
		List<int> serials = Serials(immortalCertificates, characterID);
		return serials.Count > 0 ? serials[0] : 0;
	}

	public int GetMinRampageNumberCertificateForCard(int characterID) {
		List<int> serials = Serials(rampageCertificates, characterID);
		return serials.Count > 0 ? serials[0] : 0;
	}

	private static List<int> Serials(List<CardCertificate> certificates, int characterID) {
		if (certificates == null) return new List<int>();
		return certificates.Where(c => c.CharacterID == characterID).Select(c => c.Serial).OrderBy(s => s).ToList();
	}
}
