using System;
using UnityEngine;

namespace UR.Game.Screens.GenericFXs
{
    /// <summary>One phased announcement — held for the stated seconds, lit and then gone,
    /// with the sparks FIRST on the ones that ask for it.</summary>
    public sealed class FxAnnouncement
    {
        public string TitleKey, From, To;
        public bool FromIsKey;
        public string Sfx;
        public bool BurstFirst;
        public float ScaleIn, Hold, ScaleOut;
    }

    /// <summary>The announcements the host spawns over the running scene's UI: the landing
    /// sound, the text with its class list and travel, the three phased beats.</summary>
    public sealed class GenericFXsPresenter
    {
        public const string RankUpSfx = "player_levelup";
        public const string ConfettiSfx = "player_levelup";

        /// <summary>
        /// Applied up or down by Travel.
        /// </summary>
        public const float TextTravel = 50f;

        readonly IGenericFXsHost host;

        /// <summary>The class list of a moving text: "fx-text komik" / "fx-text alt komik".</summary>
        public static string TextClasses(bool alternate) => alternate ? "fx-text alt komik" : "fx-text komik";

        /// <summary>True when <paramref name="text"/> holds a rich text sprite tag (&lt;sprite index=N&gt;).</summary>
        public static bool NeedsRichText(string text) => !string.IsNullOrEmpty(text) && text.Contains("<sprite");

        public const float MovingTextPop = 0.15f;

        /// <summary>The text's travel: UP is POSITIVE, down passes the negation.</summary>
        public static float Travel(bool goUp) => goUp ? TextTravel : -TextTravel;

        public GenericFXsPresenter(IGenericFXsHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public int Spawned { get; private set; }
        public string LastSfx { get; private set; }

        /// <summary>The level-up announcement, from the old displayed level to the new one.</summary>
        public FxAnnouncement LevelUp(int fromLevel, int toLevel) => new FxAnnouncement {
            TitleKey = T._TAG("Level"), From = host.DisplayedLevel(fromLevel), To = host.DisplayedLevel(toLevel),
            Sfx = "card_level_max", BurstFirst = true, ScaleIn = 0.33f, Hold = 0.5f, ScaleOut = 0.33f };

        public FxAnnouncement GradeUp(string oldGrade, string newGrade) => new FxAnnouncement {
            TitleKey = T._TAG("Grade"), From = oldGrade, To = newGrade,
            Sfx = "teambattles_ko", BurstFirst = true, ScaleIn = 0.33f, Hold = 0.75f, ScaleOut = 0.33f };

        /// <summary>
        /// From holds a text key, flagged by FromIsKey; the title is empty.
        /// </summary>
        public FxAnnouncement Urbanniversary() => new FxAnnouncement {
            TitleKey = "", From = T._TAG("Happy Urbanniversary!"), FromIsKey = true,
            Sfx = "player_levelup", BurstFirst = false, ScaleIn = 0.75f, Hold = 2f, ScaleOut = 0.75f };

        /// <summary>Plays an announcement's sound and counts the spawn.</summary>
        public void Play(string sfx)
        {
            // Counted before the host plays it, so the snapshot reflects every request.
            Spawned++;
            LastSfx = sfx;
            host.PlaySfx(sfx);
        }

        /// <summary>The state LINE: spawns and the last sound.</summary>
        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("spawned=").Append(Spawned).Append(";sfx=").Append(LastSfx ?? "-");
            return sb.ToString();
        }
    }
}
