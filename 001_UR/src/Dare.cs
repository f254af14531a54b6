using UnityEngine;

/// <summary>
/// Represents a Clan Dare between two players (one challenger, one target, one mission).
/// Field naming convention for ServerObject reflection (lowercase first letter, no underscores):
///   serverJSON "id" -> "id", "idChallenger" -> "idChallenger" etc.
/// </summary>
public class Dare : ServerObject {
    /// <summary>
    /// Status codes compared against the server's integer "status" field, so the numbers must match
    /// the server's values rather than being renumbered.
    /// </summary>
    public const int STATUS_PROPOSED = 0;
    public const int STATUS_ACCEPTED = 1;
    public const int STATUS_RESOLVED_SUCCESS = 2;
    public const int STATUS_RESOLVED_FAIL = 3;
    public const int STATUS_LAPSED = 4;
    public const int STATUS_CANCELLED = 5;

    /// <summary>
    /// Field names must equal the server JSON keys (case may differ), because ServerObject.SetData
    /// maps keys onto fields by name.
    /// </summary>
    protected int id;
    protected int idChallenger;
    protected int idTarget;
    protected int idMission;
    protected int status;
    protected int stake;

    // Mission snapshot data
    protected string missionLabel;
    protected int quantityGoal;
    /// <summary>
    /// Progress values captured when the dare was proposed and when it was accepted; progress is
    /// measured from these against QuantityGoal.
    /// </summary>
    protected int quantityAtPropose;
    protected int quantityAtAccept;
    protected long missionDateEnd;

    // Challenge validity
    protected long acceptDeadline;

    public int ID {
        get { return id; }
    }
    public int IDChallenger {
        get { return idChallenger; }
    }
    public int IDTarget {
        get { return idTarget; }
    }
    public int IDMission {
        get { return idMission; }
    }
    public int Status {
        get { return status; }
    }
    public int Stake {
        get { return stake; }
    }
    public string MissionLabel {
        get { return missionLabel; }
    }
    public int QuantityGoal {
        get { return quantityGoal; }
    }
    public int QuantityAtPropose {
        get { return quantityAtPropose; }
    }
    public int QuantityAtAccept {
        get { return quantityAtAccept; }
    }
    public long MissionDateEnd {
        get { return missionDateEnd; }
    }
    public long AcceptDeadline {
        get { return acceptDeadline; }
    }

    /// <summary>
    /// Reflection fills only the fields whose keys are present; any missing key leaves its field at
    /// 0, null or default.
    /// </summary>
    public Dare(Data data) {
        SetData(data);
    }
}
