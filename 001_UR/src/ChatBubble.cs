/*
 * Holds one chat line: the sender's id, login and level, a timestamp and the text. It can be built
 * from a server Data object, a JSON string or explicit values. ServerObject's reflection fill sets
 * the fields, then the SetData override rewrites login and message as text. A message containing
 * the "@EMOTE:" marker is an emote, and EmoteID reads its number back.
 */
using System;
using UnityEngine;

public class ChatBubble : ServerObject {

    private int playerID;
    public int PlayerID { get { return this.playerID; } }

    private string playerLogin;
    public string PlayerLogin { get { return this.playerLogin; } }

    private int playerLevel;
    public int PlayerLevel { get { return this.playerLevel; } }

    private int timestamp;
    public int Timestamp { get { return this.timestamp; } }

    /// <summary>
    /// Formats the timestamp as hours, minutes and seconds only, so the day is not part of the
    /// result.
    /// </summary>
    public string Date { get { return AcuteUtils.GetDateTimeFromTimestamp(this.timestamp).ToString("HH:mm:ss"); } }


    private string message;
    public string Message { get { return this.message; } }
    public bool IsEmote { get { return this.message != null && this.message.Contains("@EMOTE:"); } }

    // Let the reflection fill the fields, then copy the login and the message explicitly as text.
    public override void SetData(Data data) {
        base.SetData(data);

        if(data == null) return;

        if(data.Exist("playerLogin")) playerLogin = AsText(data.Get("playerLogin"));
        if(data.Exist("message")) message = AsText(data.Get("message"));
    }

    // The server may send "message" as a number, so convert it rather than casting to a string.
    private static string AsText(object value) {
        if(value == null) return "";
        return value as string ?? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }


    public int EmoteID { get { return Convert.ToInt32(this.message.Replace("@EMOTE:", "")); } }

    public ChatBubble(Data data) {
        // Calls the base SetData, so only the reflection fill runs here and the AsText conversion
        // of login and message in the override is not applied.
        base.SetData(data);
    }

    public ChatBubble(string json) {
        // Goes through this class's SetData, so login and message are converted to text after the
        // reflection fill.
        this.SetData(new Data(Json.Deserialize(json)));
    }


    public ChatBubble(int playerID, string playerLogin, int playerLevel, int timestamp, string message) {
        this.playerID = playerID;
        this.playerLogin = playerLogin;
        this.playerLevel = playerLevel;
        this.timestamp = timestamp;
        this.message = message;
    }
}
