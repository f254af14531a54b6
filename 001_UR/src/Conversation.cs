/*
 * Holds a private conversation as sent by the server: ids, sender and recipient, type, subject,
 * body, linked battle, read flags, the other participant and its messages. The reflection fill
 * sets the scalar fields, and SetSpecificData turns the otherPlayer payload into a Player.
 */
using System;
using System.Collections.Generic;

public class Conversation : ServerObject {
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

    protected string type;
    public string MessageType { get { return this.type; } }

    protected string subject;
    public string Subject { get { return this.subject; } }

    protected string body;
    public string Body { get { return this.body; } }

    protected long battleId;
    public long BattleID { get { return this.battleId; } }

    public bool IsGG { get { return this.type == "gg"; } }

    protected bool isRead;
    /// <summary>
    /// IsRead and HasUnread can be changed after loading, unlike the other fields, which only
    /// SetData sets.
    /// </summary>
    public bool IsRead { get { return this.isRead; } set { this.isRead = value; } }

    protected bool hasUnread;
    public bool HasUnread { get { return this.hasUnread; } set { this.hasUnread = value; } }

    protected Player otherPlayer;
    public Player OtherPlayer { get { return this.otherPlayer; } }

    /// <summary>
    /// Starts empty, so Messages is not null unless null is assigned through the setter.
    /// </summary>
    protected List<Message> messages = new List<Message>();
    public List<Message> Messages { get { return this.messages; } set { this.messages = value; } }

    public Conversation(Data data) {
        this.SetData(data);
    }

    protected override void SetSpecificData(string key, object value) {
        if(key.Equals("otherPlayer", StringComparison.OrdinalIgnoreCase)) {
            Data dataOtherPlayer = new Data(value);
            // Renames the payload's "login" key to "name" before building the Player. ChangeKey
            // does nothing if "name" is already present.
            dataOtherPlayer.ChangeKey("login", "name");
            otherPlayer = new Player(dataOtherPlayer);
        }

        base.SetSpecificData(key, value);
    }
}
