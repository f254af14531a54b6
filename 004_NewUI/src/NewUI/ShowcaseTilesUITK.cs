/*
 * Builds the showcase panel's pieces: a container of card tiles, a like toggle, and a two-layer
 * pedestal around a sticker, plus a tile count and a sticker picture lookup. Tiles and TileCount
 * apply the same filter: ItemData must hold an idType of 1 and an id that ResolveCard finds in the
 * CardsDB collection, so the count matches the tiles actually built. LikeToggle hands the click to
 * ShowcaseHandler.LikeShowcase and redraws from its callback. StickerPictureURL answers from the
 * StickerzHandler cache when it can, otherwise asynchronously from StickersDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI {

    // Tiles, like button and pedestal for the showcase panel.
    internal static class ShowcaseTilesUITK {

        public const string PEDESTAL_CLASS = "cc-sc--ped";
        
        /// <summary>
        /// Tile container for the showcase's card items, in index order.
        /// `tile` supplies the card face; fallback is the plain card tile.
        /// Callback gets (card, level, state) -> VisualElement.
        /// </summary>
        public static VisualElement Tiles(List<ShowcaseItem> showcase, Func<Card, int, string, VisualElement> tile = null) {
            // The three-argument callback is wrapped to drop the serial; a null callback stays
            // null, so the other overload falls back to UITK.CardTile.
            return Tiles(showcase, tile == null ? (Func<Card, int, string, int, VisualElement>)null : (c, l, s, _) => tile(c, l, s));
        }

        public static VisualElement Tiles(List<ShowcaseItem> showcase, Func<Card, int, string, int, VisualElement> tile) {
            VisualElement wrap = UITK.E("spot-showcase");
            if (showcase == null) {
                return wrap;
            }
            // Items are placed in ascending Index order; items with no ItemData, no idType key, or
            // an idType other than 1 are skipped before the id is read.
            foreach (ShowcaseItem item in showcase.OrderBy(i => i.Index)) {
                object idType;
                if (item.ItemData == null || !item.ItemData.TryGetValue("idType", out idType) || Convert.ToInt32(idType) != 1) {
                    continue;
                }
                Card card = ResolveCard(Convert.ToInt32(item.ItemData["id"]));
                if (card == null) {
                    continue;
                }
                // A missing or non-positive level falls back to the card's LevelMax: level 0 gives
                // LevelMax, level 3 gives 3. A missing state becomes an empty string and a missing
                // serial becomes 0.
                int level = item.ItemData.ContainsKey("level") && Convert.ToInt32(item.ItemData["level"]) > 0 ? Convert.ToInt32(item.ItemData["level"]) : card.LevelMax;
                string state = item.ItemData.ContainsKey("state") ? item.ItemData["state"].ToString() : "";
                int serial = item.ItemData.ContainsKey("serial") ? Convert.ToInt32(item.ItemData["serial"]) : 0;
                VisualElement card_ui = tile != null ? tile(card, level, state, serial) : UITK.CardTile(card, level, state);
                // The pedestal class is added whether the custom callback or the default CardTile
                // made the tile.
                card_ui.AddToClassList(PEDESTAL_CLASS);
                wrap.Add(card_ui);
            }
            return wrap;
        }

        public static VisualElement LikeToggle(int playerID, int score, bool hasLiked) {
            VisualElement btn = UITK.E("pr-likes pr-like-btn sc-like");
            // Stopping propagation keeps a click on the toggle from also reaching click handlers
            // on its ancestors.
            btn.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            Label heart = UITK.L(hasLiked ? "fas pr-heart" : "far pr-heart", "\uF004");
            Label value = UITK.L("pr-likes-v", score.ToString());
            btn.Add(heart);
            btn.Add(value);
            UITK.OnClick(btn, () => {
                ShowcaseHandler.LikeShowcase(playerID, (newScore, liked) => {
                    // A null panel means the button left the tree before the response arrived, so
                    // there is nothing to update.
                    if (heart.panel == null) {
                        return;
                    }
                    // fas and far are toggled as a pair, so exactly one heart style is active
                    // after each response.
                    heart.EnableInClassList("fas", liked);
                    heart.EnableInClassList("far", !liked);
                    value.text = newScore.ToString();
                    if (liked) {
                        UITK.LikeBurst(heart);
                    }
                });
            });
            return btn;
        }

        /// <summary>
        /// Pedestal body + front around the sticker. Case behind, case front over, sticker between.
        /// Art: Resources/UITK/ShowcasePedestal and ShowcasePedestalFront.
        /// </summary>
        public static void StickerPedestal(VisualElement cell, VisualElement sticker) {
            Texture2D ped = Resources.Load<Texture2D>("UITK/ShowcasePedestal");
            Texture2D fr = Resources.Load<Texture2D>("UITK/ShowcasePedestalFront");
            if (ped == null || fr == null) {
                return; // art not packaged - sticker without a case beats an empty cell
            }
            VisualElement back = UITK.E("sc-pedestal");
            back.style.backgroundImage = new StyleBackground(ped);
            VisualElement front = UITK.E("sc-pedestal sc-pedestal--front");
            front.style.backgroundImage = new StyleBackground(fr);
            // Both case layers ignore picking, so pointer events pass through them to the sticker
            // and the cell.
            back.pickingMode = front.pickingMode = PickingMode.Ignore;

            sticker.AddToClassList("sc-pedestal-item");
            // Width back to the stylesheet's, anchored bottom.
            sticker.style.width = StyleKeyword.Null;
            sticker.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Bottom);
            // Inserting at index 0 puts the case body behind every child the cell already holds,
            // and appending the front last draws it over them.
            cell.Insert(0, back);
            cell.Add(front); // over the sticker
        }

        /// <summary>
        /// Count of valid card tiles the showcase renders.
        /// </summary>
        public static int TileCount(List<ShowcaseItem> showcase) {
            if (showcase == null) {
                return 0;
            }
            int n = 0;
            foreach (ShowcaseItem item in showcase) {
                object idType;
                if (item.ItemData != null && item.ItemData.TryGetValue("idType", out idType) && Convert.ToInt32(idType) == 1 && ResolveCard(Convert.ToInt32(item.ItemData["id"])) != null) {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Resolve a sticker's pictureURL by id from the client cache, fetching from the sticker database when absent.
        /// </summary>
        public static void StickerPictureURL(int id, Action<string> onUrl) {
            Sticker st;
            // A cached sticker with a non-empty URL answers synchronously; otherwise the database
            // is queried, and onUrl is never called if StickersDB is absent or returns no URL.
            if (StickerzHandler.Stickers != null && StickerzHandler.Stickers.TryGetValue(id, out st) && !string.IsNullOrEmpty(st.PictureURL)) {
                onUrl(st.PictureURL);
                return;
            }
            if (StickersDB.Instance == null) {
                return;
            }
            StickersDB.Instance.GetStickerData(id, data => {
                string url = data == null ? null : data.Get<string>("pictureURL");
                if (!string.IsNullOrEmpty(url)) {
                    onUrl(url);
                }
            });
        }

        static Card ResolveCard(int id) {
            // Null is returned when CardsDB, its collection, or the id is missing, and callers
            // skip such items.
            if (CardsDB.Instance == null || CardsDB.Instance.CollectionCards == null) {
                return null;
            }
            Card card;
            return CardsDB.Instance.CollectionCards.TryGetValue(id, out card) ? card : null;
        }
    }
}
