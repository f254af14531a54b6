/*
 * Models the grade ladder as data: a fixed bottom-up list of grade codes, a lookup from each code
 * to a requirement text key with an optional numeric argument, and one tile per grade marking the
 * viewer's grade and those under it. Show must run before Tiles holds anything. It reads
 * collection counts from the services for the progress bar, then rebuilds every tile. Snapshot
 * reports whatever state Show last left.
 */
using System;
using UnityEngine;

namespace UR.Game.Screens.Grades
{
    /// <summary>The grade ladder — its shape, the conditions per grade and the progress bar —
    /// as pure data and logic: drawing and navigation belong to the host.</summary>
    public sealed class GradesPresenter
    {
        /// <summary>The index of the first grade drawn with a frame.</summary>
        public const int FirstFramedGrade = 10;

        readonly IGradesServices services;

        /// <summary>The grade ladder in index order, bottom-up.</summary>
        public static readonly string[] Codes = { "novice", "senior", "veteran", "hero", "master", "guru", "imperator", "titan",
            "colossus", "legend", "divinity", "eternal", "supreme", "absolute", "ultimate", "overlord", "transcendent", "cosmic", "infinite", "immortal" };

        /// <summary>The requirement text key and its one argument (-1 if none).</summary>
        public static string RequirementKey(string code, out int arg)
        {
            // arg stays -1 for texts without a placeholder and for unknown codes, which also get
            // an empty key.
            arg = -1;
            switch (code)
            {
                case "novice": return T._TAG("Every player starts here");
                case "senior": arg = 2; return T._TAG("{0}% of the collection");
                case "veteran": arg = 5; return T._TAG("{0}% of the collection");
                // "hero" and "supreme" reuse FirstFramedGrade as their percentage, so changing
                // that constant also changes the 10% shown for both.
                case "hero": arg = FirstFramedGrade; return T._TAG("{0}% of the collection");
                case "master": arg = 20; return T._TAG("{0}% of the collection");
                case "guru": arg = 30; return T._TAG("{0}% of the collection");
                case "imperator": arg = 50; return T._TAG("{0}% of the collection");
                case "titan": arg = 70; return T._TAG("{0}% of the collection");
                case "colossus": arg = 85; return T._TAG("{0}% of the collection");
                case "legend": return T._TAG("85% of the collection + every Legendary");
                case "divinity": return T._TAG("85% of the collection + every Legendary + every Collector");
                case "eternal": return T._TAG("100% of the collection");
                case "supreme": arg = FirstFramedGrade; return T._TAG("100% of the collection + {0}% of the cards in Prismatic or Savage (Cr excluded)");
                case "absolute": arg = 50; return T._TAG("100% of the collection + {0}% of the cards in Prismatic or Savage (Cr excluded)");
                case "ultimate": arg = 100; return T._TAG("100% of the collection + {0}% of the cards in Prismatic or Savage (Cr excluded)");
                case "overlord": return T._TAG("100% of the collection + 100% of the Cr in Golden Aura or Golden Savage");
                case "transcendent": return T._TAG("100% of the collection + 100% of the Cr in Sapphire Deep Blue");
                case "cosmic": return T._TAG("100% of the collection + 100% of the Cr in Frost Platinum");
                case "infinite": return T._TAG("100% of the collection + 100% of the Cr in Wonder Spectrum");
                case "immortal": return T._TAG("100% of the collection + at least 1 Immortal");
                default: return "";
            }
        }

        public bool ShowProgress { get; private set; }

        /// <summary>0..1 — the player's distinct cards over the complete catalog's.</summary>
        public float Progress { get; private set; }

        public GradeTile[] Tiles { get; private set; } = new GradeTile[0];

        public GradesPresenter(IGradesServices services)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
        }

        /// <summary>Builds the ladder for the viewer's grade — without a player the ladder
        /// shows no current grade.</summary>
        public void Show(string grade, bool hasPlayer)
        {
            // Lowercasing lets mixed-case grades match the lowercase codes. A null grade, or no
            // player, gives "", which matches no code, so index is -1.
            var current = hasPlayer ? (grade ?? "").ToLowerInvariant() : "";
            var index = Array.IndexOf(Codes, current);

            // With no collection, Progress keeps its previous value; ShowProgress alone hides it.
            ShowProgress = services.HasCollection;
            if (ShowProgress)
            {
                var total = services.TotalCards;
                // The float cast avoids integer division. For example, 150 owned of 600 gives
                // 0.25; a zero total gives 0 instead of dividing by zero.
                Progress = total > 0 ? (float)services.OwnedDistinct / total : 0f;
            }

            var tiles = new GradeTile[Codes.Length];
            for (var i = 0; i < Codes.Length; i++)
            {
                var key = RequirementKey(Codes[i], out var arg);
                // Below needs a found grade, so index -1 marks nothing. Framed also needs a
                // player. Example: "guru" (index 5) marks guru as Mine and novice through master
                // as Below.
                tiles[i] = new GradeTile { Code = Codes[i], RequirementKey = key, RequirementArg = arg,
                    Mine = i == index, Below = index >= 0 && i < index, Framed = i >= FirstFramedGrade && hasPlayer };
            }
            // The finished array is swapped in whole, so Tiles never shows a half-built ladder.
            Tiles = tiles;
        }

        /// <summary>The state LINE: the progress and the marked tiles.</summary>
        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            // Invariant culture keeps the decimal point fixed in every locale, so 0.25 always
            // prints as "progress=0.25".
            sb.Append(ShowProgress ? "progress=" + Progress.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "progress=-");
            // Only marked tiles are written. Mine gives "*", otherwise Below gives "+", and Framed
            // appends "#". For a player at guru this yields " novice+ … master+ guru* divinity#
            // …".
            foreach (var tile in Tiles)
                if (tile.Mine || tile.Below || tile.Framed)
                    sb.Append(' ').Append(tile.Code).Append(tile.Mine ? "*" : tile.Below ? "+" : "").Append(tile.Framed ? "#" : "");
            return sb.ToString();
        }
    }
}
