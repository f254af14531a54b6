/*
 * Declares the operations of a second HUD with its own RiftFXsUI.TEXT_COLOR enum, covering
 * floating text and bursts at world positions, banners, bubbles, card tags, side-info snapshots, a
 * map, a transition and a game-over panel with rewards and XP. It shares member names with
 * IFightHud, such as Relayout, ShowWorldText, ShowUIText and ShowDialog, but neither interface
 * extends the other. A class implementing both can satisfy both Relayout declarations with one
 * public method.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{

    public interface IRiftHud
    {
        Vector3 BarWorld3D(bool isPlayer);

        Vector3 OpponentShieldWorld3D();

        void BumpLife(bool isPlayer);
        void ShowTicker(string msg);

        void ShowShieldText(string text, bool isPlayer, RiftFXsUI.TEXT_COLOR color, bool goUp, float scale);

        void ShowWorldText(string text, Vector3 worldPos, RiftFXsUI.TEXT_COLOR color, bool goUp, float scale);

        void ShowBarText(string text, bool isPlayer, RiftFXsUI.TEXT_COLOR color, bool goUp, float scale);

        void ShowUIText(string text, Vector3 uiCamWorldPos, RiftFXsUI.TEXT_COLOR color, bool goUp, float scale);

        void ShowDialog(string text, Vector3 worldPos, bool isPlayerCard);

        void ShowTransitionBanner(string text, BannerKind kind, string figure = null);

        void ShowFighterBubble(string text, Vector3 worldPos, bool big, int holdMs = 1800);

        void HideFighterBubble();

        void FlashDefeatAura();

        void SetDefeatAura(bool on, int forMs = 0);

        void ShowGlitchAt(Vector3 worldPos, float size = 220f);

        void ShowPerkPunch(Vector3 worldPos, string label);

        void ShowClashWord(Vector3 worldPos, bool won);

        void ShowImpactBurst(Vector3 worldPos, bool won, float strength);

        /// <summary>
        /// Tags are keyed by the card Transform, so RemoveCardTag takes only that card; anchor is
        /// needed only when setting.
        /// </summary>
        void SetCardTag(Transform card, Transform anchor, string text, CardTagKind kind);
        void RemoveCardTag(Transform card);

        void ShowPowerGain(Vector3 worldPos, string text, string glyph = null);

        bool ApplyRailBoardZoom(bool railOpen);

        void SetRiftPlayerInfos(UR.Game.Screens.RiftHud.UITKSideInfosSnap snap);
        void SetRiftOpponentInfos(UR.Game.Screens.RiftHud.UITKSideInfosSnap snap);

        void ShowRiftMap(RiftMapUI map);
        void HideRiftMap();

        /// <summary>
        /// onMid has no default, so every transition call supplies a callback.
        /// </summary>
        void PlayRiftTransition(Action onMid, bool toFight);

        void ShowGameOver(ResultInRiftUI ui);
        void RefreshGameOver();
        void SetRiftRewards(List<Reward> rewards);
        void SetRiftXP(int xp);
        void HideGameOver();
        void Relayout();
    }
}
