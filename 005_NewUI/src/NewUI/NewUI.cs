/*
 * Declares enums for banner kinds and the neutral, bonus or malus tone of a card tag.
 */
namespace NewUI
{
    public enum BannerKind { Fight, RoundWon, RoundLost, Perfect }

    public enum CardTagKind { Neutral, Bonus, Malus }
}
