/*
 * TutIcon lists the icons the basics tutorial can show, and TutorialBasicsChange is the flag set
 * for opening, chapter, frame, demo and closing.
 */
namespace UR.Game.Screens.TutorialBasics {
    public enum TutIcon {
        Star, Power, Damage, Ability, Bonus, Pillz, Fury, Clintz, Grade, Card,
        Deck, Flag, Swords, Shuffle, Heart, User, Bullseye, Repeat, Trophy,
        Skull, Ban, Check, Wand
    }

    [System.Flags]
    public enum TutorialBasicsChange {
        None = 0,
        Opened = 1 << 0,
        Chapter = 1 << 1,
        Frame = 1 << 2,
        Demo = 1 << 3,
        Closed = 1 << 4
    }
}
