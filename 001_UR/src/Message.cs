/*
 * Holds one message of a conversation. All its fields come from ServerObject's reflection fill,
 * with no key-specific handling.
 */
using UnityEngine;

public class Message : ServerObject {
    protected long id;
    public long ID { get { return this.id; } }

    protected long conversationID;
    public long ConversationID { get { return this.conversationID; } }

    protected int dateCreation;
    public int DateCreation { get { return this.dateCreation; } }

    protected int fromPlayerID;
    public int FromPlayerID { get { return this.fromPlayerID; } }

    protected int toPlayerID;
    public int ToPlayerID { get { return this.toPlayerID; } }

    protected string body;
    /// <summary>
    /// Passes the stored body through BradaRio.GenerateLinksWithTag on every read; the stored text
    /// is not changed.
    /// </summary>
    public string Body { get { return BradaRio.GenerateLinksWithTag(this.body); } }

    protected string type;
    public string MessageType { get { return this.type; } }

    protected long battleId;
    public long BattleID { get { return this.battleId; } }

    public bool IsGG { get { return this.type == "gg"; } }

    protected bool isRead;
    public bool IsRead { get { return this.isRead; } }

    /// <summary>
    /// Compares the sender with the logged-in player's ID from PlayerMng, which must already hold a
    /// player.
    /// </summary>
    public bool IsFromPlayer { get { return this.fromPlayerID == PlayerMng.Instance.Player.ID; } }

    public Message(Data data) {
        this.SetData(data);
    }
}
