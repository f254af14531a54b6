/*
 * Holds one server notification whose fields come from the reflection fill, and maps its numeric
 * type id to a category.
 */
using UnityEngine;

public class Notification : ServerObject {
    protected int id;
    public int ID { get { return this.id; } }


    protected string title;
    public string Title { get { return this.title; } }

    protected string message;
    public string RawMessage { get { return this.message; } }
    /// <summary>
    /// RawMessage returns the stored text, while Message returns the result of
    /// BradaRio.GenerateLinksWithTag on it.
    /// </summary>
    public string Message { get { return BradaRio.GenerateLinksWithTag(this.message); } }

    protected int date;
    public int Date { get { return this.date; } }

    protected bool isRead;
    public bool IsRead { get { return this.isRead; } set { this.isRead = value; } }

    protected bool rewards;
    public bool Rewards { get { return this.rewards; } }

    protected int typeId;
    public int TypeID { get { return this.typeId; } }

    public CATEGORY Category {
        get {
            // For example, typeId 3 gives MISSIONS, and any id other than 2, 3 or 4 gives OTHER.
            switch (typeId)
            {
                case 2: return Notification.CATEGORY.REWARDS;
                case 3: return Notification.CATEGORY.MISSIONS;
                case 4: return Notification.CATEGORY.CLUB;
                default: return Notification.CATEGORY.OTHER;
            }
        }
    }

    public enum CATEGORY {
        OTHER,
        REWARDS,
        MISSIONS,
        CLUB,
        /// <summary>
        /// CLUBZ has the same value as CLUB, so both names compare equal.
        /// </summary>
        CLUBZ = CLUB
    }

    public Notification(Data data) {
        this.SetData(data);
    }
}
