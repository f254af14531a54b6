namespace NewUI
{
    /// <summary>
    /// These are the banner variants shown around a fight.
    /// </summary>
    public enum BannerKind { Fight, Win, Lost, Perfect }

    public enum CardTagKind { Neutral, Bonus, Malus }
}
