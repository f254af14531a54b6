/*
 * Builds UI Toolkit elements for showing cards: copy-count tags, edition icons, ability lines,
 * level stars and the owned-card cartouche that combines them. Sprites come either from Resources,
 * cached on first use, or from CommonAssetsMng. When the card or the asset manager is missing,
 * most helpers return null or an empty row instead of failing, and callers such as
 * FillOwnedCartouche check for that before adding.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    #region CardIcons
    /// <summary>
    /// Icons and text helper dedicated to card assets: rarities, states, stars, copies and abilities.
    /// </summary>
    public static class UITKCards
    {
        /// <summary>
        /// Loaded lazily by the properties below. If Resources.Load finds nothing, the field stays
        /// null and the load is retried on the next access.
        /// </summary>
        static Sprite s_ability;
        static Sprite s_bonus;

        public static Sprite AbilitySprite
        {
            get { if (s_ability == null) s_ability = Resources.Load<Sprite>("UITK/Tuto/ability"); return s_ability; }
        }

        public static Sprite BonusSprite
        {
            get { if (s_bonus == null) s_bonus = Resources.Load<Sprite>("UITK/Tuto/bonus"); return s_bonus; }
        }

        /// <summary>
        /// Size classes are toggled on the tag from the raw count and from the length of the
        /// shortened text. For example, owned 1 sets only "one", and a 3-character short text sets
        /// "long" so the style can fit it.
        /// </summary>
        public static void SetCopiesTag(Label tag, int owned)
        {
            var t = BradaRio.GetShortNumber(owned);
            tag.EnableInClassList("one", owned == 1);
            tag.EnableInClassList("many", owned >= 100);
            tag.EnableInClassList("long", t.Length == 3);
            tag.EnableInClassList("xlong", t.Length >= 4);
            // The "x" prefix is rich text at 70% size, so the label must allow rich text for it to
            // render smaller.
            tag.text = "<size=70%>x</size>" + t;
        }

        /// <summary>Icône d'état ou de rareté de la carte.</summary>
        public static VisualElement EditionIcon(Card card, string state, string classes = "cl-ed")
        {
            // Returning null lets callers simply skip the icon when no sprite exists for this
            // rarity and state combination.
            if (card == null || CommonAssetsMng.Instance == null) return null;
            var sp = CommonAssetsMng.Instance.GetStateOrRarityIcon(card.Rarity, state, card.IsMeteora, card.IsLeader, card.IsOculus, card.IsNoel, card.IsMiss);
            if (sp == null) return null;
            var e = UITK.E(classes);
            e.style.backgroundImage = new StyleBackground(sp);
            e.style.unityBackgroundScaleMode = UnityEngine.ScaleMode.ScaleToFit;
            return e;
        }

        /// <summary>Ligne d'ability : icône petite + texte (classe transmise au label).</summary>
        public static VisualElement AbilityLine(string ability, string textClasses, string hostClasses = null)
        {
            // Optional host classes are appended after a space to the fixed "ab-ic-line" class.
            var row = UITK.E("ab-ic-line" + (string.IsNullOrEmpty(hostClasses) ? "" : " " + hostClasses));
            row.Add(UITK.ImgIcon("ab-ic", AbilitySprite));
            var tx = UITK.TextOrRich(textClasses, ability);
            tx.AddToClassList("ab-ic-tx");
            row.Add(tx);
            return row;
        }

        // Remplit l'hôte (classe ic-ow) avec le cartouche commun "propriété" : bandeau haut (icône d'édition),
        // puis .ic-ow-info > .ic-ow-l1 (nom, nombre d'exemplaires, power + dégâts, étoiles de niveau) et l'ability.
        // Renvoie l'élément .ic-ow-info.
        public static VisualElement FillOwnedCartouche(VisualElement host, Card card, int level, string state, string countText = null, string nameText = null)
        {
            // A null host gives null. Otherwise the host gets "ic-ow" and one top strip, with the
            // edition icon placed before the info block.
            if (host == null) return null;
            host.AddToClassList("ic-ow");

            var top = UITK.E("ic-ow-top");
            var ed = EditionIcon(card, state, "ic-ow-ed");
            if (ed != null) top.Add(ed);

            var info = UITK.E("ic-ow-info");
            var l1 = UITK.E("ic-ow-l1");
            if (!string.IsNullOrEmpty(nameText)) l1.Add(UITK.L("ic-ow-nm komik", nameText));
            if (!string.IsNullOrEmpty(countText)) l1.Add(UITK.L("ic-ow-cnt komik", countText));
            // Power and damage appear only if the card has an evolution for this level. A null
            // card still gets a star row, but it comes back empty.
            var evo = card != null ? card.GetEvo(level) : null;
            if (evo != null) l1.Add(UITK.PowerDamage(evo.Power, evo.Damages));
            l1.Add(StarRow(card, state, level));
            info.Add(l1);

            // ability sous les stats, si présente
            var ab = UITK.AbilityAt(card, level);
            if (!string.IsNullOrEmpty(ab)) info.Add(AbilityLine(ab, "ic-ow-ab"));

            top.Add(info);
            host.Add(top);
            return info;
        }

        /// <summary>Étoile utilisée pour l'indication du niveau (commune à toutes les cartes propriété).</summary>
        public static VisualElement LevelStar(string classes = "lv-star")
        {
            var e = UITK.E(classes);
            if (CommonAssetsMng.Instance != null)
            {
                // Uses the common-rarity star with an empty state, so the level star looks the
                // same for every card. If the sprite is missing, the element is still returned
                // without an image.
                var sp = CommonAssetsMng.Instance.GetStarSprite(RarityConfig.RARITIES.COMMON, "");
                if (sp != null) e.style.backgroundImage = new StyleBackground(sp);
            }
            e.style.unityBackgroundScaleMode = UnityEngine.ScaleMode.ScaleToFit;
            return e;
        }

        /// <summary>Étoile de niveau suivie d'un texte.</summary>
        public static VisualElement LevelStarText(string text, string classes, string starClasses = null)
        {
            var row = UITK.E("lv-star-row" + (string.IsNullOrEmpty(classes) ? "" : " " + classes));
            row.Add(LevelStar(string.IsNullOrEmpty(starClasses) ? "lv-star" : "lv-star " + starClasses));
            row.Add(UITK.L(null, text));
            return row;
        }

        /// <summary>Étoiles du niveau : allumées jusqu'au niveau, éteintes au-delà jusqu'au niveau max de la carte.</summary>
        public static VisualElement StarRow(Card card, string state, int level, string classes = "ic-ow-stars", string starClasses = "ic-ow-star")
        {
            var row = UITK.E(classes);
            if (card == null || CommonAssetsMng.Instance == null) return row;
            var star = CommonAssetsMng.Instance.GetStarSprite(card.Rarity, state);
            var starOff = CommonAssetsMng.Instance.GetStarOffSprite();
            // One slot per level up to LevelMax. For example, LevelMax 5 and level 3 give 3 lit
            // stars then 2 off. A level of 0 or less shows all stars off, and a level above
            // LevelMax still shows only LevelMax stars.
            for (int k = 1; k <= card.LevelMax; k++)
            {
                var sp = k <= level ? star : starOff;
                // A missing sprite skips that star entirely, so the row can hold fewer than
                // LevelMax elements.
                if (sp == null) continue;
                var s = UITK.E("card-star " + starClasses);
                s.style.backgroundImage = new StyleBackground(sp);
                s.style.unityBackgroundScaleMode = UnityEngine.ScaleMode.ScaleToFit;
                row.Add(s);
            }
            return row;
        }
    }
    #endregion CardIcons
}
