/*
 * Drives the on-screen feedback of a card fight. It keeps its own running copies of each side's
 * life, pillz, card power, card damages and attack, recomputes them as abilities and clan bonuses
 * are revealed, and turns each change into floating numbers, stamps, badges, card shines and bar
 * effects. The battle flow loads the round's values with LoadPlayersValues and LoadPlayersAttacks,
 * then calls the pre-reveal, post-reveal, post-fight and post-round methods in that order, each
 * reading the values the previous step left behind. When the fight HUD is enabled, in suspense
 * mode and present (FxOn), feedback goes through its Fx calls; otherwise plain floating texts are
 * used, and delayed steps run through LeanTween or at once when HUD animations are off. It also
 * dims the arena, plays clan KO animations with a snapshot of the losing card, and chains dialogue
 * lines.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using TMPro;
using DG.Tweening;
using UR.Game.Screens.FightFXs;
using NewUI;
using System;

/// <summary>
/// Scene singleton. Awake publishes the instance and OnDestroy clears the static only while it
/// still points at this object, so destroying an older instance never unsets a newer one.
/// </summary>
public class FightFXsUI : MonoBehaviour
{
    private const StampColor StampGold = StampColor.Gold;
    private const StampColor StampBlue = StampColor.Blue;
    private const StampColor StampWhite = StampColor.White;
    private const PermKind PermLeader = PermKind.Leader;
    private const LifeTint TintPoison = LifeTint.Poison;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; other code reaches the fight feedback through it, so
    /// it is null before Awake and after destruction.
    /// </summary>
    public static FightFXsUI Instance;
    
    [Header("KOs")]
    [SerializeField] private Camera loserCardCamera;
    [SerializeField] private Transform koParent;
    [SerializeField] private SpriteRenderer loserCardSprite;
    /// <summary>
    /// Snapshot of the last knocked-out card, built by GetCardAsSprite. PlayKOAnim destroys it and
    /// its texture before taking the next one, so at most one snapshot texture stays alive between
    /// KOs.
    /// </summary>
    private Sprite koLoserSprite;
    
    [Header("Colors")]
    [SerializeField] private Color normalColor;
    [SerializeField] private Color decreaseColor;
    [SerializeField] private Color increaseColor;
    [SerializeField] private Color hitLifeColor;
    [SerializeField] private Color poisonColor;
    
    [Header("Sprites")]
    [SerializeField] private Sprite heartSprite;

    /// <summary>
    /// True between ArenaLightsOff and ArenaLightsOn. ArenaLightsOff returns early while it is set,
    /// so a second call does not restart the dimming tween from the already dimmed tint.
    /// </summary>
    private bool areLightsOff;
    public bool AreLightsOff => areLightsOff;
    private Dictionary<Light, float> lastLightsIntensities;

    /// <summary>
    /// Running copies of the round's values. LoadPlayersValues fills them from the battle model,
    /// then each pre-reveal and post-fight step changes them in place, so a later step computes
    /// from what earlier steps already showed rather than from the model.
    /// </summary>
    private int playerLife, playerPillz, playerCardPower, playerCardDamages;
    private int opponentLife, opponentPillz, opponentCardPower, opponentCardDamages;
    /// <summary>
    /// Backing fields of playerAttack and opponentAttack. LoadPlayersAttacks writes these directly,
    /// so loading does not redraw anything, while every change made through the properties pushes
    /// both values to the display.
    /// </summary>
    private int playerAtkRunning, opponentAtkRunning;
    /// <summary>
    /// Set by ShowAttackModificationStop when one side's card cancels the other side's attack
    /// changes; blockOpponentAttackModifications stops changes emitted by the opponent and the
    /// other flag those emitted by the player. Both are reset by LoadPlayersValues.
    /// </summary>
    private bool blockPlayerAttackModifications, blockOpponentAttackModifications;

    /// <summary>
    /// Clamp text such as "MAX 10" left by the last GetModifiedValue call, or null when nothing was
    /// clamped. The four-argument ShowModifiedValueFeedback reads it, so that call must come right
    /// after the GetModifiedValue whose result it shows.
    /// </summary>
    private string lastClampLabel;

    /// <summary>
    /// Colour each arena sprite had when the cache was built; tints always multiply these stored
    /// colours, so successive tints never compound.
    /// </summary>
    private Dictionary<SpriteRenderer, Color> arenaSpriteColors;
    /// <summary>
    /// Empty GameObject used only as the LeanTween target of arena tint tweens, so cancelling
    /// tweens on it stops a running tint tween without touching any other tween.
    /// </summary>
    private GameObject arenaTintDriver;

    /// <summary>
    /// PostRoundStep is the gap in seconds between two post-round entries of the same lane,
    /// PostRoundTail the wait added after the last one; ProcessPostRoundAbilities returns a
    /// duration built from both.
    /// </summary>
    private const float PostRoundStep = 0.42f;
    private const float PostRoundTail = 0.45f;
    /// <summary>
    /// Sorting order given to the KO effect's SortingGroup by RaiseKOSorting.
    /// </summary>
    private const int KO_SORTING_ORDER = 20;

    /// <summary>
    /// Keys from FightFXsPresenter.ChipKey of HUD chips already posed. The first entry for a key
    /// poses the chip and may play a sound; later entries with that key only tick or narrate.
    /// Cleared by ResetCombatFxState.
    /// </summary>
    private readonly HashSet<int> posedChips = new HashSet<int>();
    /// <summary>
    /// Per-round guards for the Protected and Blocked stamps, keyed 1 for the player card and 0 for
    /// the opponent card, so each stamp shows at most once per side per round. LoadPlayersValues
    /// clears both sets.
    /// </summary>
    private readonly HashSet<int> protectedThisRound = new HashSet<int>();
    private readonly HashSet<int> blockedThisRound = new HashSet<int>();

    /// <summary>
    /// Current arena brightness multiplier, 1 for full light. Tweens start from it, so reversing
    /// the lights mid-tween continues from the tint actually shown.
    /// </summary>
    private float arenaTint = 1f;
    /// <summary>
    /// Post-round lanes, keyed like the lanes in ProcessPostRoundAbilities, that already used their
    /// conversion orb in the current pass; the set is cleared at the start of each pass.
    /// </summary>
    private readonly HashSet<int> convOrbUsed = new HashSet<int>();

    /// <summary>
    /// Static, so a loaded KO prefab is shared by every instance and kept across scene loads; keyed
    /// by its Resources path.
    /// </summary>
    private static readonly Dictionary<string, GameObject> koPrefabCache = new Dictionary<string, GameObject>(); 

    /// <summary>
    /// Fx feedback needs the HUD to be enabled, in suspense mode and present; when this is false
    /// most methods fall back to plain texts or show nothing.
    /// </summary>
    private static bool FxOn => NewUI.FightHud.SuspenseEnabled
                                && NewUI.FightHud.Enabled
                                && NewUI.FightHud.Current != null;

    private static IFightHud Hud => NewUI.FightHud.Current;

    static bool HudEnabled => NewUI.FightHud.Enabled;
    static bool HudSuspense => NewUI.FightHud.SuspenseEnabled;
    private static bool HudAnimationsOff => NewUI.FightHud.AnimationsOff;

    /// <summary>
    /// Shorthands for scene singletons; each read fetches the current Instance, so they can be null
    /// outside a battle scene.
    /// </summary>
    private static BattleScene Bs => BattleScene.Instance;
    private static BattleMng Bm => BattleMng.Instance;
    private static PlayerInBattleUI PlayerBar => BattleScene.Instance.PlayerInBattleUI;
    private static PlayerInBattleUI OpponentBar => BattleScene.Instance.OpponentInBattleUI;
    private static DaytimeMng Daytime => DaytimeMng.Instance;
    private static ClansMng Clans => ClansMng.Instance;

    public Color NormalColor => normalColor;
    public Color DecreaseColor => decreaseColor;
    public Color IncreaseColor => increaseColor;
    public Color HitLifeColor => hitLifeColor;
    public Color PoisonColor => poisonColor;

    /// <summary>
    /// Maps a permanent effect to its HUD chip kind; any effect other than Consume, Heal or Poison
    /// maps to Dope.
    /// </summary>
    private static PermKind ToPermKind(PermEffect effect)
    {
        switch (effect)
        {
            case PermEffect.Consume: return PermKind.Consume;
            case PermEffect.Heal: return PermKind.Heal;
            case PermEffect.Poison: return PermKind.Poison;
        }
        return PermKind.Dope;
    }

    /// <summary>
    /// Both helpers forward to Scene3DUi.Instance; GetCardAsSprite uses them to obtain a render
    /// texture of the given size and aim the snapshot camera at it.
    /// </summary>
    private static RenderTexture StageRT(int w, int h)
    {
        return Scene3DUi.Instance.StageRT(w, h);
    }

    private static void AimStage(Camera cam, RenderTexture rt)
    {
        Scene3DUi.Instance.AimStage(cam, rt);
    }

    /// <summary>
    /// Setting either attack property to a new value immediately rewrites both attack texts and the
    /// HUD versus display; assigning the value already held does nothing. Compound assignments such
    /// as playerAttack += 8 go through this setter.
    /// </summary>
    private int playerAttack
    {
        get { return playerAtkRunning; }
        set
        {
            if (playerAtkRunning == value) return;
            playerAtkRunning = value;
            PushAttacksToDisplay();
        }
    }

    private int opponentAttack
    {
        get { return opponentAtkRunning; }
        set
        {
            if (opponentAtkRunning == value) return;
            opponentAtkRunning = value;
            PushAttacksToDisplay();
        }
    }

    /// <summary>
    /// Writes both running attacks to the battle scene texts that exist, then to the HUD versus
    /// display when Fx is on; both sides are always sent together.
    /// </summary>
    private void PushAttacksToDisplay()
    {
        if (Bs != null)
        {
            if (Bs.PlayerAttackText != null) Bs.PlayerAttackText.text = playerAtkRunning.ToString();
            if (Bs.OpponentAttackText != null) Bs.OpponentAttackText.text = opponentAtkRunning.ToString();
        }
        if (FxOn)
        {
            Hud.VersusSetAttacks(playerAtkRunning, opponentAtkRunning);
        }
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Runs the action after the delay, or synchronously right now when HUD animations are off. In
    /// that case callers that schedule steps at 0.1 s and 0.3 s still run them in the order they
    /// were scheduled.
    /// </summary>
    private static void FxDelay(float seconds, Action action)
    {
        if (HudAnimationsOff) { action(); return; }
        LeanTween.delayedCall(seconds, action);
    }

    /// <summary>
    /// Clears per-combat FX state: posed chips, Protected guards, the HUD's permanent chips and all
    /// of its life sequences. The Blocked guards are only cleared by LoadPlayersValues.
    /// </summary>
    public void ResetCombatFxState()
    {
        posedChips.Clear();
        protectedThisRound.Clear();
        if (Hud != null)
        {
            Hud.FxPermsClear();
            Hud.LifeSeqClearAll(true);
        }
    }

    /// <summary>
    /// Shown when a combat loads: the day/night indicator only when both sides field a "ghostown"
    /// character and a DaytimeMng exists, and a centred Strike Back stamp when either side has a
    /// character with that special action.
    /// </summary>
    public void ShowCombatLoadFeedbacks()
    {
        if (!FxOn || Hud == null || Bm == null || Bm.CurrentBattle == null) return;
        NewUI.IFightHud view = Hud;
        Battle battle = Bm.CurrentBattle;

        if (HasDayNightClan(battle.Player) && HasDayNightClan(battle.Opponent) && Daytime != null)
            view.FxDayNight(Daytime.IsDay());

        if (HasStrikeBack(battle.Player) || HasStrikeBack(battle.Opponent))
            view.FxCenterStamp(T._("STRIKE BACK!"), StampColor.Gold, T._("Reversed order"));
    }
    /// <summary>
    /// True as soon as one character's clan has the codename "ghostown"; characters without a clan
    /// are skipped and an empty list gives false.
    /// </summary>
    static bool HasDayNightClan(PlayerInBattle player)
    {
        foreach (CardInBattle card in player.CharacterList)
            if (card.Clan != null && card.Clan.GetCodename().Equals("ghostown")) return true;
        return false;
    }
    /// <summary>
    /// True as soon as one character's ability has the STRIKE_BACK special action; characters
    /// without ability data are skipped.
    /// </summary>
    static bool HasStrikeBack(PlayerInBattle player)
    {
        foreach (CardInBattle card in player.CharacterList)
            if (card.Ability.AbilityData != null && card.Ability.AbilityData.SpecialAction == AbilitiesConfig.SPECIAL_ACTION.STRIKE_BACK) return true;
        return false;
    }

    /// <summary>
    /// Shows setup badges on the two current cards; a missing card is skipped inside the per-card
    /// helper.
    /// </summary>
    public void ShowSpecialSetupBadges()
    {
        if (!FxOn || Bs == null) return;
        ShowSpecialSetupBadgesForCard(Bs.CurrentPlayerCard(), true);
        ShowSpecialSetupBadgesForCard(Bs.CurrentOpponentCard(), false);
    }

    /// <summary>
    /// The infiltration badge is independent of the rest; after it, at most one special-action
    /// badge is shown, checked as no-limits, then Memento, then Leader.
    /// </summary>
    private void ShowSpecialSetupBadgesForCard(CardPrefab cardPrefab, bool isPlayerCard)
    {
        if (cardPrefab == null) return;
        CardInBattle card = cardPrefab.CardInBattle;
        IFightHud view = Hud;
        if (card.InfiltratedClanID >= 0) view.FxInfiltrated(isPlayerCard);
        // A card without ability data counts as having no special action, so only the infiltration
        // badge can appear.
        AbilitiesConfig.SPECIAL_ACTION special = card.Ability.AbilityData != null
            ? card.Ability.AbilityData.SpecialAction
            : AbilitiesConfig.SPECIAL_ACTION.NONE;
        if (special == AbilitiesConfig.SPECIAL_ACTION.CANCEL_MIN_MAX)
        {
            view.FxClampBadge(isPlayerCard, T._("No limits"));
            return;
        }
        if (special == AbilitiesConfig.SPECIAL_ACTION.Memento)
        {
            view.FxStamp(isPlayerCard, T._("Memento"), StampColor.Blue, 62f);
            return;
        }
        if (special == AbilitiesConfig.SPECIAL_ACTION.Leader)
        {
            view.FxStamp(isPlayerCard, T._("LEADER"), StampColor.Gold, 62f);
        }
    }

    /// <summary>
    /// With Fx on, the HUD shows a delta at the world position; otherwise a plain floating world
    /// text with direction and scale. Without a HUD nothing is shown.
    /// </summary>
    public void SpawnFadingTextFromWorldPosition(string text, bool goUp, TEXT_COLOR textColor, Vector3 from, float fadeDuration, float scale = 1f, bool alternate = false)
    {
        IFightHud view = Hud;
        if (view == null) return;
        if (FxOn)
        {
            view.FxDeltaWorld(from, text, textColor, null);
            return;
        }
        view.ShowWorldText(text, from, textColor, goUp, scale);
    }

    /// <summary>
    /// Same split for one side's life or pillz counter: isLife selects the counter and isPlayer the
    /// side.
    /// </summary>
    public void SpawnCounterText(string text, bool isPlayer, bool isLife, TEXT_COLOR textColor, bool goUp, float scale = 2f)
    {
        IFightHud view = Hud;
        if (view == null) return;
        if (FxOn)
        {
            view.FxDeltaCounter(isPlayer, isLife, text, textColor, null);
            return;
        }
        view.ShowCounterText(text, isPlayer, isLife, textColor, goUp, scale);
    }

    /// <summary>
    /// Always a plain UI-space text, whatever the Fx mode.
    /// </summary>
    public void SpawnFadingTextFromUICameraPosition(string text, bool goUp, TEXT_COLOR textColor, Vector3 from, float fadeDuration, float scale = 1f, bool alternate = false)
    {
        if (Hud != null) Hud.ShowUIText(text, from, textColor, goUp, scale);
    }

    /// <summary>
    /// The slash only appears when a HUD exists and HUD animations are on.
    /// </summary>
    public void SpawnSlashFromWorldPosition(Vector3 pos, float fadeDuration, float scale = 1f)
    {
        if (Hud != null && !HudAnimationsOff) Hud.ShowSlash(pos, scale);
    }

    /// <summary>
    /// Hands the HUD a callback instead of fixed corners, so the highlight is measured from the
    /// card's transform at the time the HUD asks; nothing happens without a card or a HUD, or with
    /// animations off.
    /// </summary>
    public void Shine(CardPrefab card, CardPart part)
    {
        if (card == null || Hud == null || HudAnimationsOff) return;
        Hud.FxShine(() => ShineCorners(card, part));
    }

    /// <summary>
    /// Returns the four world corners of the rectangle to highlight, ordered bottom-left,
    /// bottom-right, top-right, top-left along the card's right and up axes, or null when the card
    /// is inactive or the part has nothing to measure.
    /// </summary>
    private static Vector3[] ShineCorners(CardPrefab card, CardPart part)
    {
        if (card == null || !card.gameObject.activeInHierarchy) return null;
        BoxCollider box = card.GetComponent<BoxCollider>();
        Transform cardTransform = card.transform;
        Vector3 right = cardTransform.right;
        Vector3 up = cardTransform.up;
        // Without a BoxCollider the card is taken as 1 by 1.4 units centred on its transform; with
        // one, the collider size is scaled by the card's lossy scale.
        float cardWidth = box != null ? box.size.x * cardTransform.lossyScale.x : 1f;
        float cardHeight = box != null ? box.size.y * cardTransform.lossyScale.y : 1.4f;
        Vector3 cardCenter = box != null ? cardTransform.TransformPoint(box.center) : cardTransform.position;

        Renderer partRenderer = null;
        // Stars have no single renderer and are measured below; Ability, Bonus and Clan use their
        // own renderer and return null when it is missing.
        switch (part)
        {
            case CardPart.Ability:
                partRenderer = card.AbilityText != null ? card.AbilityText.GetComponent<Renderer>() : null;
                break;
            case CardPart.Bonus:
                partRenderer = card.BonusText != null ? card.BonusText.GetComponent<Renderer>() : null;
                break;
            case CardPart.Clan:
                partRenderer = card.ClanSprite;
                break;
        }

        Vector3 center;
        float halfWidth, halfHeight;
        // For stars the box is the union of the bounds of every enabled, active star renderer, so
        // hidden stars do not widen the highlight; it is padded by 2% of the card width and 1.5%
        // of the card height.
        if (part == CardPart.Stars)
        {
            if (card.StarLayout == null) return null;
            Bounds starBounds = default(Bounds);
            bool found = false;
            foreach (Renderer star in card.StarLayout.GetComponentsInChildren<Renderer>())
            {
                if (star.enabled && star.gameObject.activeInHierarchy)
                {
                    if (!found)
                    {
                        starBounds = star.bounds;
                        found = true;
                    }
                    else
                    {
                        starBounds.Encapsulate(star.bounds);
                    }
                }
            }
            // No visible star means nothing to highlight.
            if (!found) return null;
            center = starBounds.center;
            halfWidth = Along(starBounds.extents, right) + cardWidth * 0.02f;
            halfHeight = Along(starBounds.extents, up) + cardHeight * 0.015f;
        }
        else
        {
            if (partRenderer == null) return null;
            Bounds partBounds = partRenderer.bounds;
            // The clan icon keeps its own centre and is enlarged by 10% in both directions.
            if (part == CardPart.Clan)
            {
                center = partBounds.center;
                halfWidth = Along(partBounds.extents, right) * 1.1f;
                halfHeight = Along(partBounds.extents, up) * 1.1f;
            }
            else
            {
                // Ability and bonus text keep their vertical centre but are shifted sideways onto
                // the card's centre line: the card centre's offset from the text centre is
                // projected on the right axis and added. Width is then 92% of the card, and height
                // the text half-height plus 1.5% of card height, at least 6% of it. Example: card
                // height 1.4 and text half-height 0.02 give max(0.041, 0.084) = 0.084.
                center = partBounds.center + right * Vector3.Dot(cardCenter - partBounds.center, right);
                halfWidth = cardWidth * 0.46f;
                halfHeight = Mathf.Max(Along(partBounds.extents, up) + cardHeight * 0.015f, cardHeight * 0.06f);
            }
        }
        // Corners are built from the card axes, so the rectangle follows the card's rotation
        // rather than the world axes.
        return new Vector3[]
        {
            center - right * halfWidth - up * halfHeight,
            center + right * halfWidth - up * halfHeight,
            center + right * halfWidth + up * halfHeight,
            center - right * halfWidth + up * halfHeight
        };
    }

    /// <summary>
    /// Half-size of an axis-aligned box measured along a direction: each extent weighted by the
    /// absolute component of the direction. Example: extents (0.5, 0.2, 0) along (0.6, 0.8, 0) give
    /// 0.3 + 0.16 = 0.46.
    /// </summary>
    private static float Along(Vector3 ext, Vector3 dir)
    {
        return Mathf.Abs(dir.x) * ext.x + Mathf.Abs(dir.y) * ext.y + Mathf.Abs(dir.z) * ext.z;
    }

    /// <summary>
    /// Round start: copies life and pillz from each PlayerInBattle and power and damages from each
    /// card's GetEvo(), clears both attack-block flags and both stamp guards. It must run before
    /// the pre-reveal steps, which modify these copies.
    /// </summary>
    public void LoadPlayersValues(PlayerInBattle player, PlayerInBattle opponent, CardPrefab playerCard, CardPrefab opponentCard)
    {
        playerLife = player.Life;
        playerPillz = player.Pillz;
        playerCardPower = playerCard.CardInBattle.GetEvo().Power;
        playerCardDamages = playerCard.CardInBattle.GetEvo().Damages;
        opponentLife = opponent.Life;
        opponentPillz = opponent.Pillz;
        opponentCardPower = opponentCard.CardInBattle.GetEvo().Power;
        opponentCardDamages = opponentCard.CardInBattle.GetEvo().Damages;
        blockPlayerAttackModifications = false;
        blockOpponentAttackModifications = false;
        protectedThisRound.Clear();
        blockedThisRound.Clear();
    }

    /// <summary>
    /// Only INCREASE and DECREASE count; when such a change leaves the value unchanged, callers
    /// show a Blocked stamp instead of a delta.
    /// </summary>
    private static bool IsPlainModifier(AbilityData aD)
    {
        return aD != null && (aD.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE || aD.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.DECREASE);
    }

    /// <summary>
    /// HashSet.Add returns false when this side was already stamped this round, which ends the
    /// method before a second stamp.
    /// </summary>
    private void ShowBlockedStamp(bool isPlayerCard)
    {
        if (!FxOn) return;
        if (!blockedThisRound.Add(isPlayerCard ? 1 : 0)) return;
        Hud.FxStamp(isPlayerCard, T._("Blocked"), StampColor.White, 62f);
    }

    private void ShowProtectedStamp(bool isPlayerCard)
    {
        if (!FxOn) return;
        if (!protectedThisRound.Add(isPlayerCard ? 1 : 0)) return;
        Hud.FxStamp(isPlayerCard, T._("Protected!"), StampColor.Blue, 62f);
    }

    /// <summary>
    /// Copy covers copying an attribute as well as copying an ability or a bonus; null data is
    /// never a copy.
    /// </summary>
    private static bool IsCopyAction(AbilityData aD)
    {
        if (aD == null) return false;
        return aD.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.COPY
            || aD.SpecialAction == AbilitiesConfig.SPECIAL_ACTION.COPY_ABILITY
            || aD.SpecialAction == AbilitiesConfig.SPECIAL_ACTION.COPY_BONUS;
    }

    /// <summary>
    /// The stoppedAbilities list uses four slots throughout: 0 player ability, 1 player bonus, 2
    /// opponent ability, 3 opponent bonus. It must hold at least four entries.
    /// </summary>
    public void ShowCopyFeedbacks(List<bool> stoppedAbilities)
    {
        if (!FxOn) return;
        CheckCopyForCard((CardInBattle)Bs.CurrentPlayerCard().Card, true, stoppedAbilities[0], stoppedAbilities[1]);
        CheckCopyForCard((CardInBattle)Bs.CurrentOpponentCard().Card, false, stoppedAbilities[2], stoppedAbilities[3]);
    }

    /// <summary>
    /// A part shines only when it is not stopped, is a copy action and meets its requirements for
    /// that side, judged with the card's infiltrated clan and pillz used.
    /// </summary>
    private void CheckCopyForCard(CardInBattle card, bool isPlayer, bool abilityStopped, bool bonusStopped)
    {
        Battle battle = Bm.CurrentBattle;
        bool abilityCopies = !abilityStopped && IsCopyAction(card.Ability.AbilityData) && Rules.IsAbilityRequirementsMet(battle, card.InfiltratedClanID, isPlayer, card.Ability.AbilityData, card.PillzUsed);
        bool bonusCopies = !bonusStopped && IsCopyAction(card.Bonus.AbilityData) && Rules.IsAbilityRequirementsMet(battle, card.InfiltratedClanID, isPlayer, card.Bonus.AbilityData, card.PillzUsed);
        CardPrefab cardPrefab = isPlayer ? Bs.CurrentPlayerCard() : Bs.CurrentOpponentCard();
        if (abilityCopies) Shine(cardPrefab, CardPart.Ability);
        if (bonusCopies) Shine(cardPrefab, CardPart.Bonus);
    }

    /// <summary>
    /// Fury adds 3 to the running damages of the given side's card; nothing else changes.
    /// </summary>
    public void AddFuryDamages(bool isPlayer)
    {
        if (isPlayer)
        {
            playerCardDamages += 3;
            return;
        }
        opponentCardDamages += 3;
    }

    /// <summary>
    /// Loops over the cards of the side that did not play, projecting each card's ability and bonus
    /// against the played card; a bonus whose projection reports true gets a shine.
    /// </summary>
    public void ProjectBonusOnCardPlayed(bool isPlayerCard, CardPrefab cardPlayed)
    {
        foreach (CardPrefab card in isPlayerCard ? Bs.OpponentCards : Bs.PlayerCards)
        {
            ProjectInHandAbility(cardPlayed, card, card.CardInBattle.Ability.AbilityData);
            if (ProjectInHandAbility(cardPlayed, card, card.CardInBattle.Bonus.AbilityData))
            {
                Shine(card, CardPart.Bonus);
            }
        }
    }

    private bool ProjectInHandAbility(CardPrefab cardPlayed, CardPrefab cP, AbilityData aD)
    {
        return false;
    }

    /// <summary>
    /// True when any of the four slots holds a SIMPLIFY action that is not stopped and meets its
    /// requirements; each side is checked with its own infiltrated clan and pillz used, and every
    /// slot is evaluated.
    /// </summary>
    public bool IsTuneOutVS(List<bool> stoppedAbilities, CardPrefab playerCard, CardPrefab opponentCard)
    {
        bool tuneOut = false;
        CardInBattle player = playerCard.CardInBattle;
        CardInBattle opponent = opponentCard.CardInBattle;
        if (player.Ability.AbilityData.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.SIMPLIFY && !stoppedAbilities[0]
            && Rules.IsAbilityRequirementsMet(Bm.CurrentBattle, player.InfiltratedClanID, true, player.Ability.AbilityData, player.PillzUsed))
            tuneOut = true;
        if (player.Bonus.AbilityData.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.SIMPLIFY && !stoppedAbilities[1]
            && Rules.IsAbilityRequirementsMet(Bm.CurrentBattle, player.InfiltratedClanID, true, player.Bonus.AbilityData, player.PillzUsed))
            tuneOut = true;
        if (opponent.Ability.AbilityData.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.SIMPLIFY && !stoppedAbilities[2]
            && Rules.IsAbilityRequirementsMet(Bm.CurrentBattle, opponent.InfiltratedClanID, false, opponent.Ability.AbilityData, opponent.PillzUsed))
            tuneOut = true;
        if (opponent.Bonus.AbilityData.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.SIMPLIFY && !stoppedAbilities[3]
            && Rules.IsAbilityRequirementsMet(Bm.CurrentBattle, opponent.InfiltratedClanID, false, opponent.Bonus.AbilityData, opponent.PillzUsed))
            tuneOut = true;
        return tuneOut;
    }

    /// <summary>
    /// Whether an effect lands on the local player's side. Because &amp;&amp; binds tighter than
    /// ||, it reads: a player emitter targeting PLAYER, or BOTH, or an opponent emitter targeting
    /// OPPONENT. BOTH therefore always takes the callers' player-side branch.
    /// </summary>
    private static bool AffectsPlayerSide(bool isPlayer, AbilityData aD)
    {
        return isPlayer && aD.SideAffected == AbilitiesConfig.SITE_AFFECTED.PLAYER
            || aD.SideAffected == AbilitiesConfig.SITE_AFFECTED.BOTH
            || !isPlayer && aD.SideAffected == AbilitiesConfig.SITE_AFFECTED.OPPONENT;
    }

    /// <summary>
    /// Applies one revealed ability to the running power and damages before the fight;
    /// POWER_AND_DAMAGES runs both blocks. A protected change shows a Protected stamp, a stopped
    /// one shows nothing, and an applied one shows its delta or, for a plain modifier that changed
    /// nothing, a Blocked stamp.
    /// </summary>
    public void ShowPreRevealAbility(List<bool> stoppedAbilities, bool isPlayer, CardInBattle emitterCard, CardInBattle opponentCard, Ability ability, Ability otherAbility, Ability otherBonus)
    {
        AbilityData aD = ability.AbilityData;
        if (aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER || aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)
        {
            if (AffectsPlayerSide(isPlayer, aD))
            {
                // On the player side, protection applies only when the opponent emits, using the
                // player's slots 0 and 1; a stop applies only when the player changes its own
                // card, using the opponent's slots 2 and 3. otherAbility and otherBonus are
                // whatever the caller passes for that check.
                bool isProtected = !isPlayer && ShouldProtectPowerModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
                bool isStopped = isPlayer && ShouldStopPowerModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
                if (!isProtected && !isStopped)
                {
                    int oldPower = playerCardPower;
                    // GetModifiedValue also sets lastClampLabel, which the feedback call right
                    // after reads for its clamp badge.
                    playerCardPower = GetModifiedValue(playerCardPower, emitterCard, opponentCard, aD, true);
                    if (oldPower != playerCardPower)
                        ShowModifiedValueFeedback(oldPower, playerCardPower, Bs.CurrentPlayerCard().PowerText.transform.position, true);
                    else if (IsPlainModifier(aD))
                        ShowBlockedStamp(true);
                }
                else if (isProtected)
                {
                    ShowProtectedStamp(true);
                }
            }
            else
            {
                // The opponent side mirrors this: protection when the player emits, from slots 2
                // and 3; a stop when the opponent changes its own card, from slots 0 and 1.
                bool isProtected = isPlayer && ShouldProtectPowerModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
                bool isStopped = !isPlayer && ShouldStopPowerModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
                if (!isProtected && !isStopped)
                {
                    int oldPower = opponentCardPower;
                    opponentCardPower = GetModifiedValue(opponentCardPower, emitterCard, opponentCard, aD, true);
                    if (oldPower != opponentCardPower)
                        ShowModifiedValueFeedback(oldPower, opponentCardPower, Bs.CurrentOpponentCard().PowerText.transform.position, false);
                    else if (IsPlainModifier(aD))
                        ShowBlockedStamp(false);
                }
                else if (isProtected)
                {
                    ShowProtectedStamp(false);
                }
            }
        }
        // Not an else: a combined POWER_AND_DAMAGES ability runs both blocks, each with its own
        // protect and stop checks and its own clamp label.
        if (aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.DAMAGES || aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)
        {
            if (AffectsPlayerSide(isPlayer, aD))
            {
                bool isProtected = !isPlayer && ShouldProtectDamagesModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
                bool isStopped = isPlayer && ShouldStopDamagesModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
                if (!isProtected && !isStopped)
                {
                    int oldDamages = playerCardDamages;
                    playerCardDamages = GetModifiedValue(playerCardDamages, emitterCard, opponentCard, aD, true);
                    if (oldDamages != playerCardDamages)
                        ShowModifiedValueFeedback(oldDamages, playerCardDamages, Bs.CurrentPlayerCard().DamagesText.transform.position, true);
                    else if (IsPlainModifier(aD))
                        ShowBlockedStamp(true);
                }
                else if (isProtected)
                {
                    ShowProtectedStamp(true);
                }
            }
            else
            {
                bool isProtected = isPlayer && ShouldProtectDamagesModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
                bool isStopped = !isPlayer && ShouldStopDamagesModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
                if (!isProtected && !isStopped)
                {
                    int oldDamages = opponentCardDamages;
                    opponentCardDamages = GetModifiedValue(opponentCardDamages, emitterCard, opponentCard, aD, true);
                    if (oldDamages != opponentCardDamages)
                        ShowModifiedValueFeedback(oldDamages, opponentCardDamages, Bs.CurrentOpponentCard().DamagesText.transform.position, false);
                    else if (IsPlainModifier(aD))
                        ShowBlockedStamp(false);
                }
                else if (isProtected)
                {
                    ShowProtectedStamp(false);
                }
            }
        }
    }

    /// <summary>
    /// True when the other part is not stopped, has the given action, and affects either the single
    /// attribute or the combined one.
    /// </summary>
    private static bool HasAction(bool stopped, Ability other, AbilitiesConfig.ATTRIBUTE_ACTION action, AbilitiesConfig.ATTRIBUTE_AFFECTED affected, AbilitiesConfig.ATTRIBUTE_AFFECTED combined)
    {
        return !stopped && other.AbilityData.AttributeAction == action
            && (other.AbilityData.AttributeAffected == affected || other.AbilityData.AttributeAffected == combined);
    }

    /// <summary>
    /// Each of these checks is true when either the other card's ability or its bonus qualifies;
    /// each stopped flag only silences its own part.
    /// </summary>
    public bool ShouldProtectPowerModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (HasAction(stoppedAbility, otherAbility, AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)) result = true;
        if (HasAction(stoppedBonus, otherBonus, AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)) result = true;
        return result;
    }

    public bool ShouldStopPowerModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (HasAction(stoppedAbility, otherAbility, AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)) result = true;
        if (HasAction(stoppedBonus, otherBonus, AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)) result = true;
        return result;
    }

    public bool ShouldProtectDamagesModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (HasAction(stoppedAbility, otherAbility, AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT, AbilitiesConfig.ATTRIBUTE_AFFECTED.DAMAGES, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)) result = true;
        if (HasAction(stoppedBonus, otherBonus, AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT, AbilitiesConfig.ATTRIBUTE_AFFECTED.DAMAGES, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)) result = true;
        return result;
    }

    public bool ShouldStopDamagesModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (HasAction(stoppedAbility, otherAbility, AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION, AbilitiesConfig.ATTRIBUTE_AFFECTED.DAMAGES, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)) result = true;
        if (HasAction(stoppedBonus, otherBonus, AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION, AbilitiesConfig.ATTRIBUTE_AFFECTED.DAMAGES, AbilitiesConfig.ATTRIBUTE_AFFECTED.POWER_AND_DAMAGES)) result = true;
        return result;
    }

    /// <summary>
    /// Computes the new value for an INCREASE, DECREASE, LIMIT or SIMPLIFY ability. The modifier
    /// starts at aD.Value and every scaling flag that is set replaces it, so when several are set
    /// the last block below wins. The result is never below 0.
    /// </summary>
    public int GetModifiedValue(int valueToModify, CardInBattle emitterCard, CardInBattle opponentCard, AbilityData aD, bool showClanFeedback = true)
    {
        int modifier = aD.Value;
        lastClampLabel = null;
        // Min and max limits are ignored when the emitter's side has a cancel-min-max ability.
        bool cancelMinMax = Rules.HasCancelMinMaxAbility(emitterCard.IsPlayerCard ? Bm.CurrentBattle.Player : Bm.CurrentBattle.Opponent);

        if (aD.IsSupport)
        {
            // Support: Value times the number of the emitter's clan on its own side, e.g. Value 2
            // with three members gives 6. Cards of that side sharing the clan shine, comparing
            // infiltrated clan IDs when they are above 0.
            modifier = (emitterCard.IsPlayerCard
                ? Bm.CurrentBattle.Player.HowManyOfClan(emitterCard.Clan)
                : Bm.CurrentBattle.Opponent.HowManyOfClan(emitterCard.Clan)) * aD.Value;
            if (showClanFeedback)
            {
                foreach (CardPrefab card in emitterCard.IsPlayerCard ? Bs.PlayerCards : Bs.OpponentCards)
                {
                    int emitterClanID = emitterCard.InfiltratedClanID > 0 ? emitterCard.InfiltratedClanID : emitterCard.ClanID;
                    int cardClanID = card.CardInBattle.InfiltratedClanID > 0 ? card.CardInBattle.InfiltratedClanID : card.CardInBattle.ClanID;
                    if (emitterClanID == cardClanID) Shine(card, CardPart.Clan);
                }
            }
        }
        // Anti-support counts the target card's clan on the other side and shines those cards; it
        // does nothing when there is no opponent card.
        if (aD.IsAntiSupport && opponentCard != null)
        {
            modifier = (emitterCard.IsPlayerCard
                ? Bm.CurrentBattle.Opponent.HowManyOfClan(opponentCard.Clan)
                : Bm.CurrentBattle.Player.HowManyOfClan(opponentCard.Clan)) * aD.Value;
            if (showClanFeedback)
            {
                foreach (CardPrefab card in emitterCard.IsPlayerCard ? Bs.OpponentCards : Bs.PlayerCards)
                {
                    int opponentClanID = opponentCard.InfiltratedClanID > 0 ? opponentCard.InfiltratedClanID : opponentCard.ClanID;
                    int cardClanID = card.CardInBattle.InfiltratedClanID > 0 ? card.CardInBattle.InfiltratedClanID : card.CardInBattle.ClanID;
                    if (opponentClanID == cardClanID) Shine(card, CardPart.Clan);
                }
            }
        }
        // Overdrive: Value times the current local round, e.g. Value 2 in round 3 gives 6.
        if (aD.IsOverdrive)
        {
            modifier = aD.Value * Bm.CurrentBattle.LocalRound;
        }
        // Divide: Value times the rounds left including this one, never negative. Example:
        // MaxRound 4 in round 2 gives Value times 3; by round 5 it gives 0.
        if (aD.IsDivide)
        {
            modifier = aD.Value * Mathf.Max(0, Bm.MaxRound() - (Bm.CurrentBattle.LocalRound - 1));
        }
        // Life-linked reads the life shown on the emitter's bar, not the model value.
        if (aD.IsLifeLinked)
        {
            modifier = (emitterCard.IsPlayerCard ? PlayerBar.DisplayedLife : OpponentBar.DisplayedLife) * aD.Value;
        }
        if (aD.IsPillzLinked)
        {
            modifier = (emitterCard.IsPlayerCard ? Bm.CurrentBattle.Player.Pillz : Bm.CurrentBattle.Opponent.Pillz) * aD.Value;
        }
        // Lost life is BaseLife minus the displayed life, floored at 0; base 12 and shown 9 with
        // Value 2 give 6.
        if (aD.IsLostLifeLinked)
        {
            int lostLife = emitterCard.IsPlayerCard
                ? Bm.CurrentBattle.Player.BaseLife - PlayerBar.DisplayedLife
                : Bm.CurrentBattle.Opponent.BaseLife - OpponentBar.DisplayedLife;
            if (lostLife < 0) lostLife = 0;
            modifier = aD.Value * lostLife;
        }
        // Lost pillz uses the model's BasePillz and Pillz, floored at 0.
        if (aD.IsLostPillzLinked)
        {
            int lostPillz = emitterCard.IsPlayerCard
                ? Bm.CurrentBattle.Player.BasePillz - Bm.CurrentBattle.Player.Pillz
                : Bm.CurrentBattle.Opponent.BasePillz - Bm.CurrentBattle.Opponent.Pillz;
            if (lostPillz < 0) lostPillz = 0;
            modifier = aD.Value * lostPillz;
        }
        // Stars-linked: Value times the target card's Level; skipped without an opponent card.
        if (aD.IsOpponentStarsLinked && opponentCard != null)
        {
            modifier = aD.Value * opponentCard.Level;
        }

        // The badge names the first set flag in the order below. Its factor is "x" followed by
        // modifier divided by Value (0 when Value is 0), or for divide "/" followed by the local
        // round. Example: support Value 2 with modifier 6 shows "x3" and the translated SUPPORT.
        if (showClanFeedback && FxOn)
        {
            string kindKey = null;
            string factor = null;
            if (aD.IsSupport) kindKey = "SUPPORT";
            else if (aD.IsAntiSupport) kindKey = "BRAWL";
            else if (aD.IsOverdrive) kindKey = "GROWTH";
            else if (aD.IsDivide)
            {
                kindKey = "DEGROW";
                factor = "/" + Bm.CurrentBattle.LocalRound;
            }
            else if (aD.IsLifeLinked) kindKey = "LIFE";
            else if (aD.IsPillzLinked) kindKey = "PILLZ";
            else if (aD.IsLostLifeLinked) kindKey = "LOST LIFE";
            else if (aD.IsLostPillzLinked) kindKey = "LOST PILLZ";
            else if (aD.IsOpponentStarsLinked) kindKey = "STARS";

            if (kindKey != null)
            {
                if (factor == null)
                {
                    factor = "x" + (aD.Value != 0 ? modifier / aD.Value : 0);
                }
                Hud.FxClampBadge(emitterCard.IsPlayerCard, factor + " " + T._(kindKey));
            }
        }

        // LIMIT caps the value at the modifier, SIMPLIFY sets it to 1, and any other action leaves
        // it unchanged apart from the final 0 floor.
        switch (aD.AttributeAction)
        {
            case AbilitiesConfig.ATTRIBUTE_ACTION.LIMIT:
                if (valueToModify > modifier) valueToModify = modifier;
                break;
            case AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE:
                if (cancelMinMax)
                {
                    valueToModify += modifier;
                }
                else if (valueToModify < aD.ValueMax || aD.ValueMax <= 0)
                {
                    valueToModify += modifier;
                    if (valueToModify > aD.ValueMax && aD.ValueMax > 0)
                    {
                        valueToModify = aD.ValueMax;
                        lastClampLabel = T._("MAX") + " " + aD.ValueMax;
                    }
                }
                break;
            case AbilitiesConfig.ATTRIBUTE_ACTION.DECREASE:
                if (cancelMinMax)
                {
                    valueToModify -= modifier;
                }
                else if (valueToModify > aD.ValueMin || aD.ValueMin <= 0)
                {
                    valueToModify -= modifier;
                    if (valueToModify < aD.ValueMin && aD.ValueMin > 0)
                    {
                        valueToModify = aD.ValueMin;
                        lastClampLabel = T._("MIN") + " " + aD.ValueMin;
                    }
                }
                break;
            case AbilitiesConfig.ATTRIBUTE_ACTION.SIMPLIFY:
                valueToModify = 1;
                break;
        }
        if (valueToModify < 0) valueToModify = 0;
        return valueToModify;
    }

    /// <summary>
    /// Counter variant: shows the signed delta on one side's life or pillz counter, rising when
    /// positive. A delta of 0 shows "0" in the decrease colour.
    /// </summary>
    public void ShowModifiedValueFeedback(int value, int modifiedValue, bool isPlayer, bool isLife)
    {
        int delta = modifiedValue - value;
        SpawnCounterText(delta > 0 ? "+" + delta : delta.ToString(), isPlayer, isLife,
            delta > 0 ? TEXT_COLOR.INCREASE : TEXT_COLOR.DECREASE, delta > 0, 4f);
    }

    /// <summary>
    /// World-position variant without clamp information, always as a plain or Fx world text through
    /// SpawnFadingTextFromWorldPosition.
    /// </summary>
    public void ShowModifiedValueFeedback(int value, int modifiedValue, Vector3 feedbackPosition)
    {
        int delta = modifiedValue - value;
        SpawnFadingTextFromWorldPosition(delta > 0 ? "+" + delta : delta.ToString(), delta > 0,
            delta > 0 ? TEXT_COLOR.INCREASE : TEXT_COLOR.DECREASE, feedbackPosition, 2f, 4f, false);
    }

    /// <summary>
    /// Main variant for card and attack values: it reads lastClampLabel from the preceding
    /// GetModifiedValue. With Fx on, the delta carries the lowercased label and a clamp badge is
    /// also posed on the given side; otherwise a plain text without the label is shown.
    /// </summary>
    public void ShowModifiedValueFeedback(int value, int modifiedValue, Vector3 feedbackPosition, bool isPlayerCard)
    {
        int delta = modifiedValue - value;
        string clampLabel = lastClampLabel;
        string text = delta > 0 ? "+" + delta : delta.ToString();
        TEXT_COLOR color = delta > 0 ? TEXT_COLOR.INCREASE : TEXT_COLOR.DECREASE;
        if (FxOn)
        {
            Hud.FxDeltaWorld(feedbackPosition, text, color, clampLabel != null ? clampLabel.ToLowerInvariant() : null);
            if (clampLabel != null) Hud.FxClampBadge(isPlayerCard, clampLabel);
        }
        else
        {
            SpawnFadingTextFromWorldPosition(text, delta > 0, color, feedbackPosition, 2f, 4f, false);
        }
    }

    /// <summary>
    /// Entry for pre-reveal clan bonuses. Nothing happens when the bonus is not enabled for the
    /// card's own clan; the effect itself follows the infiltrated clan's codename when the card is
    /// infiltrated. Neutral effects run now, positive ones after 0.1 s and negative ones after 0.3
    /// s, so negative ones read values already raised by positive ones.
    /// </summary>
    public void ShowPreRevealBonus(bool isPlayer, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard)
    {
        if (!emitterPlayer.IsBonusEnabled(emitterCard.Card.Clan)) return;
        string emitterCardClanName = emitterCard.Card.Clan.GetCodename();
        if (((CardInBattle)emitterCard.Card).InfiltratedClanID >= 0)
        {
            Clan infiltratedClan = Clans.GetClan(((CardInBattle)emitterCard.Card).InfiltratedClanID);
            emitterCardClanName = infiltratedClan.GetCodename();
        }
        ShowNeutralPreRevealBonus(emitterCardClanName, isPlayer, emitterPlayer, emitterCard, targetCard);
        FxDelay(0.1f, () => ShowPositivePreRevealBonus(emitterCardClanName, isPlayer, emitterPlayer, emitterCard, targetCard));
        FxDelay(0.3f, () => ShowNegativePreRevealBonus(emitterCardClanName, isPlayer, emitterPlayer, emitterCard, targetCard));
    }

    /// <summary>
    /// Raises the emitter's own running power or damages by a fixed amount per codename and shows
    /// the matching delta; codenames without a case do nothing.
    /// </summary>
    private void ShowPositivePreRevealBonus(string emitterCardClanName, bool isPlayer, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard)
    {
        switch (emitterCardClanName)
        {
            case "fangpiclang":
            case "lajunta":
                Shine(emitterCard, CardPart.Bonus);
                SpawnFadingTextFromWorldPosition("+2", true, TEXT_COLOR.INCREASE, emitterCard.DamagesText.transform.position, 2f, 4f, false);
                if (isPlayer) playerCardDamages += 2;
                else opponentCardDamages += 2;
                break;
            case "uluwatu":
            case "bangers":
                Shine(emitterCard, CardPart.Bonus);
                SpawnFadingTextFromWorldPosition("+2", true, TEXT_COLOR.INCREASE, emitterCard.PowerText.transform.position, 2f, 4f, false);
                if (isPlayer) playerCardPower += 2;
                else opponentCardPower += 2;
                break;
            // Ghostown helps only by day; its night effect is in the negative step.
            case "ghostown":
                if (Daytime.IsDay())
                {
                    Shine(emitterCard, CardPart.Bonus);
                    SpawnFadingTextFromWorldPosition("+1", true, TEXT_COLOR.INCREASE, emitterCard.PowerText.transform.position, 2f, 4f, false);
                    SpawnFadingTextFromWorldPosition("+1", true, TEXT_COLOR.INCREASE, emitterCard.DamagesText.transform.position, 2f, 4f, false);
                    if (isPlayer)
                    {
                        playerCardPower++;
                        playerCardDamages++;
                    }
                    else
                    {
                        opponentCardPower++;
                        opponentCardDamages++;
                    }
                }
                break;
            case "frozn":
                Shine(emitterCard, CardPart.Bonus);
                SpawnFadingTextFromWorldPosition("+2", true, TEXT_COLOR.INCREASE, emitterCard.PowerText.transform.position, 2f, 4f, false);
                SpawnFadingTextFromWorldPosition("+2", true, TEXT_COLOR.INCREASE, emitterCard.DamagesText.transform.position, 2f, 4f, false);
                if (isPlayer)
                {
                    playerCardPower += 2;
                    playerCardDamages += 2;
                }
                else
                {
                    opponentCardPower += 2;
                    opponentCardDamages += 2;
                }
                break;
            // Paradox needs the two cards at different positions and no projection already applied
            // to the emitter.
            case "paradox":
                if (emitterCard.CardInBattle.PosInBattle != targetCard.CardInBattle.PosInBattle && !emitterCard.IsProjectionApplied)
                {
                    Shine(emitterCard, CardPart.Bonus);
                    SpawnFadingTextFromWorldPosition("+3", true, TEXT_COLOR.INCREASE, emitterCard.DamagesText.transform.position, 2f, 4f, false);
                    if (isPlayer) playerCardDamages += 3;
                    else opponentCardDamages += 3;
                }
                break;
            case "tolvack":
                // Tolvack needs a previous card on the same side sharing the emitter's clan ID;
                // with no previous card nothing happens.
                CardInBattle previousCard = isPlayer
                    ? Bm.CurrentBattle.GetPreviousPlayerCardInBattle()
                    : Bm.CurrentBattle.GetPreviousOpponentCardInBattle();
                if (previousCard != null && emitterCard.CardInBattle.Clan.ID == previousCard.Clan.ID)
                {
                    Shine(emitterCard, CardPart.Bonus);
                    SpawnFadingTextFromWorldPosition("+3", true, TEXT_COLOR.INCREASE, emitterCard.PowerText.transform.position, 2f, 4f, false);
                    if (isPlayer) playerCardPower += 3;
                    else opponentCardPower += 3;
                }
                break;
        }
    }

    /// <summary>
    /// Neutral effects change no running value: a slash over the target's ability or bonus text,
    /// shifted 1 unit left, or for skeelz protection of the emitter's own ability.
    /// </summary>
    private void ShowNeutralPreRevealBonus(string emitterCardClanName, bool isPlayer, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard)
    {
        switch (emitterCardClanName)
        {
            case "roots":
            case "gheist":
                Shine(emitterCard, CardPart.Bonus);
                SpawnSlashFromWorldPosition(targetCard.AbilityText.transform.position + new Vector3(-1f, 0f, 0f), 0.5f, 1.5f);
                break;
            case "piranas":
            case "nightmare":
                Shine(emitterCard, CardPart.Bonus);
                SpawnSlashFromWorldPosition(targetCard.BonusText.transform.position + new Vector3(-1f, 0f, 0f), 0.5f, 1.5f);
                break;
            case "skeelz":
                Shine(emitterCard, CardPart.Bonus);
                emitterCard.ProtectAbility();
                break;
        }
    }

    /// <summary>
    /// Checks each current card for an attack-stop ability or bonus that still applies and shows
    /// the resulting block for that side.
    /// </summary>
    public void ApplyAttackModificationStops(List<bool> stoppedAbilities, CardPrefab playerCard, CardPrefab opponentCard)
    {
        if (CancelsOppAttackModifications(stoppedAbilities[0], stoppedAbilities[1], true, Bm.CurrentBattle.Player, playerCard))
            ShowAttackModificationStop(true);
        if (CancelsOppAttackModifications(stoppedAbilities[2], stoppedAbilities[3], false, Bm.CurrentBattle.Opponent, opponentCard))
            ShowAttackModificationStop(false);
    }

    /// <summary>
    /// A part counts when its stopped flag equals the card's stop-advantage flag (not stopped
    /// without advantage, or stopped with advantage) and its requirements are met; the bonus also
    /// needs the bonus enabled for the carrier. Both parts are always evaluated.
    /// </summary>
    private bool CancelsOppAttackModifications(bool abilityStopped, bool bonusStopped, bool isPlayer, PlayerInBattle carrier, CardPrefab card)
    {
        CardInBattle cardInBattle = card.CardInBattle;
        bool abilityCancels = IsAttackModificationStop(cardInBattle.Ability.AbilityData)
            && abilityStopped == card.IsAbilityStopAdvantage()
            && Rules.IsAbilityRequirementsMet(Bm.CurrentBattle, cardInBattle.InfiltratedClanID, isPlayer, cardInBattle.Ability.AbilityData, cardInBattle.PillzUsed);
        bool bonusCancels = IsAttackModificationStop(cardInBattle.Bonus.AbilityData)
            && bonusStopped == card.IsBonusStopAdvantage()
            && carrier.IsBonusEnabled(cardInBattle.Clan)
            && Rules.IsAbilityRequirementsMet(Bm.CurrentBattle, cardInBattle.InfiltratedClanID, isPlayer, cardInBattle.Bonus.AbilityData, cardInBattle.PillzUsed);
        return abilityCancels | bonusCancels;
    }

    /// <summary>
    /// An attack stop is a STOP_MODIFICATION that affects ATTACK; null data never is.
    /// </summary>
    private static bool IsAttackModificationStop(AbilityData data)
    {
        return data != null
            && data.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK
            && data.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION;
    }

    /// <summary>
    /// Activates the sprite at zero alpha, keeping its colour, and fades it in to full over 0.2 s.
    /// </summary>
    private static void FadeInSprite(SpriteRenderer sprite)
    {
        sprite.gameObject.SetActive(true);
        sprite.color = new Color(sprite.color.r, sprite.color.g, sprite.color.b, 0f);
        AcuteTweens.AlphaSpriteRenderer(sprite, 1f, 0.2f);
    }

    /// <summary>
    /// A player-side stop blocks the opponent's attack changes: it shows Protected on the player's
    /// attack and Blocked on the opponent's and sets the flag, which makes any repeat call do
    /// nothing. The opponent case mirrors it.
    /// </summary>
    private void ShowAttackModificationStop(bool isPlayer)
    {
        if (isPlayer)
        {
            if (blockOpponentAttackModifications) return;
            FadeInSprite(Bs.ProtectedPlayerAttackSprite);
            FadeInSprite(Bs.BlockedOpponentAttackSprite);
            blockOpponentAttackModifications = true;
            return;
        }
        if (blockPlayerAttackModifications) return;
        FadeInSprite(Bs.BlockedPlayerAttackSprite);
        FadeInSprite(Bs.ProtectedOpponentAttackSprite);
        blockPlayerAttackModifications = true;
    }

    /// <summary>
    /// Lowers the target's running power or damages with floors, so a bonus never pushes a value
    /// below a clan-specific minimum. Target values are read once at the start, so ghostown's two
    /// reductions both start from the same snapshot.
    /// </summary>
    private void ShowNegativePreRevealBonus(string emitterCardClanName, bool isPlayer, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard)
    {
        int modifier;
        int targetPower = isPlayer ? opponentCardPower : playerCardPower;
        int targetDamages = isPlayer ? opponentCardDamages : playerCardDamages;
        switch (emitterCardClanName)
        {
            case "allstars":
                // Up to 2 off, never below 1: power 5 loses 2, power 2 loses 1, power 1 loses
                // nothing.
                modifier = targetPower > 1 ? (targetPower - 2 >= 1 ? 2 : targetPower - 1) : 0;
                if (modifier > 0)
                {
                    Shine(emitterCard, CardPart.Bonus);
                    SpawnSlashFromWorldPosition(targetCard.PowerText.transform.position, 0.5f, 1.5f);
                    SpawnFadingTextFromWorldPosition("-" + modifier, true, TEXT_COLOR.DECREASE, targetCard.PowerText.transform.position, 2f, 4f, false);
                    if (isPlayer) opponentCardPower -= modifier;
                    else playerCardPower -= modifier;
                }
                break;
            case "pussycats":
                // Same rule on damages: up to 2 off, never below 1.
                modifier = targetDamages > 1 ? (targetDamages - 2 >= 1 ? 2 : targetDamages - 1) : 0;
                if (modifier > 0)
                {
                    Shine(emitterCard, CardPart.Bonus);
                    SpawnSlashFromWorldPosition(targetCard.DamagesText.transform.position, 0.5f, 1.5f);
                    SpawnFadingTextFromWorldPosition("-" + modifier, true, TEXT_COLOR.DECREASE, targetCard.DamagesText.transform.position, 2f, 4f, false);
                    if (isPlayer) opponentCardDamages -= modifier;
                    else playerCardDamages -= modifier;
                }
                break;
            case "ghostown":
                // Ghostown acts only at night; the shine appears when either value can drop, then
                // power and damages each lose 1 if above 1.
                if (Daytime.IsDay()) break;
                if (targetPower - 1 >= 1 || targetDamages - 1 >= 1)
                {
                    Shine(emitterCard, CardPart.Bonus);
                }
                modifier = targetPower > 1 ? (targetPower - 1 >= 1 ? 1 : targetPower - 1) : 0;
                if (modifier > 0)
                {
                    SpawnSlashFromWorldPosition(targetCard.PowerText.transform.position, 0.5f, 1.5f);
                    SpawnFadingTextFromWorldPosition("-" + modifier, true, TEXT_COLOR.DECREASE, targetCard.PowerText.transform.position, 2f, 4f, false);
                    if (isPlayer) opponentCardPower -= modifier;
                    else playerCardPower -= modifier;
                }
                modifier = targetDamages > 1 ? (targetDamages - 1 >= 1 ? 1 : targetDamages - 1) : 0;
                if (modifier > 0)
                {
                    SpawnSlashFromWorldPosition(targetCard.DamagesText.transform.position, 0.5f, 1.5f);
                    SpawnFadingTextFromWorldPosition("-" + modifier, true, TEXT_COLOR.DECREASE, targetCard.DamagesText.transform.position, 2f, 4f, false);
                    if (isPlayer) opponentCardDamages -= modifier;
                    else playerCardDamages -= modifier;
                }
                break;
            case "dominion":
                // Up to the local round off, never below 4: power 6 in round 3 loses min(3, 2) =
                // 2. The value changes now, while the slash and text appear 0.25 s later.
                modifier = targetPower > 4
                    ? (targetPower - Bm.CurrentBattle.LocalRound >= 4 ? Bm.CurrentBattle.LocalRound : targetPower - 4)
                    : 0;
                if (modifier > 0)
                {
                    Shine(emitterCard, CardPart.Bonus);
                    FxDelay(0.25f, () =>
                    {
                        SpawnSlashFromWorldPosition(targetCard.PowerText.transform.position, 0.5f, 1.5f);
                        SpawnFadingTextFromWorldPosition("-" + modifier, true, TEXT_COLOR.DECREASE, targetCard.PowerText.transform.position, 2f, 4f, false);
                    });
                    if (isPlayer) opponentCardPower -= modifier;
                    else playerCardPower -= modifier;
                }
                break;
        }
    }

    /// <summary>
    /// Parses the current attack texts into the backing fields, bypassing the setters so nothing is
    /// redrawn; Convert.ToInt32 throws on text that is not an integer.
    /// </summary>
    public void LoadPlayersAttacks(TextMeshPro playerAttackText, TextMeshPro opponentAttackText)
    {
        playerAtkRunning = Convert.ToInt32(playerAttackText.text);
        opponentAtkRunning = Convert.ToInt32(opponentAttackText.text);
    }

    /// <summary>
    /// Same as above from given numbers, again without redrawing.
    /// </summary>
    public void LoadPlayersAttacks(int playerAttackValue, int opponentAttackValue)
    {
        playerAtkRunning = playerAttackValue;
        opponentAtkRunning = opponentAttackValue;
    }

    /// <summary>
    /// Post-reveal counterpart of ShowPreRevealAbility for ATTACK effects only, with the same
    /// protect and stop rules; it also skips emitters whose side has its attack changes blocked.
    /// Changes go through the attack properties, so the display updates immediately.
    /// </summary>
    public void ShowPostRevealAbility(List<bool> stoppedAbilities, bool isPlayer, CardInBattle emitterCard, CardInBattle opponentCard, Ability ability, Ability otherAbility, Ability otherBonus)
    {
        AbilityData aD = ability.AbilityData;
        if (aD.AttributeAffected != AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK) return;

        // The block flag is picked by the emitter's side, not by the side the effect lands on.
        bool blocked = isPlayer ? blockPlayerAttackModifications : blockOpponentAttackModifications;
        if (AffectsPlayerSide(isPlayer, aD))
        {
            bool isProtected = !isPlayer && ShouldProtectAttackModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
            bool isStopped = isPlayer && ShouldStopAttackModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
            if (!isProtected && !isStopped && !blocked)
            {
                int oldAttack = playerAttack;
                playerAttack = GetModifiedValue(playerAttack, emitterCard, opponentCard, aD, true);
                if (oldAttack != playerAttack)
                    ShowModifiedValueFeedback(oldAttack, playerAttack, Bs.PlayerAttackText.transform.position, true);
                else if (IsPlainModifier(aD))
                    ShowBlockedStamp(true);
            }
            else if (isProtected)
            {
                ShowProtectedStamp(true);
            }
        }
        else
        {
            bool isProtected = isPlayer && ShouldProtectAttackModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
            bool isStopped = !isPlayer && ShouldStopAttackModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
            if (!isProtected && !isStopped && !blocked)
            {
                int oldAttack = opponentAttack;
                opponentAttack = GetModifiedValue(opponentAttack, emitterCard, opponentCard, aD, true);
                if (oldAttack != opponentAttack)
                    ShowModifiedValueFeedback(oldAttack, opponentAttack, Bs.OpponentAttackText.transform.position, false);
                else if (IsPlainModifier(aD))
                    ShowBlockedStamp(false);
            }
            else if (isProtected)
            {
                ShowProtectedStamp(false);
            }
        }
    }

    /// <summary>
    /// Attack protect and stop checks match ATTACK alone; there is no combined attribute for
    /// attack.
    /// </summary>
    public bool ShouldProtectAttackModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (!stoppedAbility && otherAbility.AbilityData.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT && otherAbility.AbilityData.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK)
            result = true;
        if (!stoppedBonus && otherBonus.AbilityData.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT && otherBonus.AbilityData.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK)
            result = true;
        return result;
    }

    public bool ShouldStopAttackModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (!stoppedAbility && otherAbility.AbilityData.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION && otherAbility.AbilityData.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK)
            result = true;
        if (!stoppedBonus && otherBonus.AbilityData.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION && otherBonus.AbilityData.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.ATTACK)
            result = true;
        return result;
    }

    /// <summary>
    /// Same entry pattern as ShowPreRevealBonus for attack bonuses: enabled check on the card's own
    /// clan, effect chosen by the infiltrated clan's codename, neutral now, positive after 0.1 s,
    /// negative after 0.3 s.
    /// </summary>
    public void ShowPostRevealBonus(bool isPlayer, PlayerInBattleUI emitterPlayerUI, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard, TextMeshPro emitterAttackText, TextMeshPro targetAttackText)
    {
        if (!emitterPlayer.IsBonusEnabled(emitterCard.Card.Clan)) return;
        string emitterCardClanName = emitterCard.Card.Clan.GetCodename();
        if (((CardInBattle)emitterCard.Card).InfiltratedClanID >= 0)
        {
            Clan infiltratedClan = Clans.GetClan(((CardInBattle)emitterCard.Card).InfiltratedClanID);
            emitterCardClanName = infiltratedClan.GetCodename();
        }
        ShowNeutralPostRevealBonus(emitterCardClanName, isPlayer, emitterPlayerUI, emitterPlayer, emitterCard, targetCard, emitterAttackText, targetAttackText);
        FxDelay(0.1f, () => ShowPositivePostRevealBonus(emitterCardClanName, isPlayer, emitterPlayerUI, emitterPlayer, emitterCard, targetCard, emitterAttackText, targetAttackText));
        FxDelay(0.3f, () => ShowNegativePostRevealBonus(emitterCardClanName, isPlayer, emitterPlayerUI, emitterPlayer, emitterCard, targetCard, emitterAttackText, targetAttackText));
    }

    /// <summary>
    /// Both positive and negative post-reveal bonuses do nothing for an emitter whose side has its
    /// attack changes blocked.
    /// </summary>
    public void ShowPositivePostRevealBonus(string emitterCardClanName, bool isPlayer, PlayerInBattleUI emitterPlayerUI, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard, TextMeshPro emitterAttackText, TextMeshPro targetAttackText)
    {
        if (isPlayer && blockPlayerAttackModifications) return;
        if (!isPlayer && blockOpponentAttackModifications) return;

        int modifier;
        switch (emitterCardClanName)
        {
            case "rescue":
                // Rescue adds 3 per same-clan card on the emitter's side, e.g. two members give
                // +6; with none nothing shows.
                modifier = emitterPlayer.HowManyOfClan(emitterCard.Card.Clan) * 3;
                if (modifier > 0)
                {
                    Shine(emitterCard, CardPart.Bonus);
                    SpawnFadingTextFromWorldPosition("+" + modifier, true, TEXT_COLOR.INCREASE, emitterAttackText.transform.position, 2f, 4f, false);
                    if (isPlayer) playerAttack += modifier;
                    else opponentAttack += modifier;
                }
                break;
            // Sentinel and junkz always add 8 to the emitter's attack.
            case "sentinel":
            case "junkz":
                Shine(emitterCard, CardPart.Bonus);
                SpawnFadingTextFromWorldPosition("+8", true, TEXT_COLOR.INCREASE, emitterAttackText.transform.position, 2f, 4f, false);
                if (isPlayer) playerAttack += 8;
                else opponentAttack += 8;
                break;
            case "huracan":
                // Huracan adds the emitter's current life to its attack. The heart flies from the
                // emitter's life counter when the HUD is enabled and animated, and the number
                // appears 0.1 s later, while the value is applied at once.
                modifier = emitterPlayer.Life;
                if (modifier > 0)
                {
                    Shine(emitterCard, CardPart.Bonus);
                    if (HudEnabled && Hud != null && !HudAnimationsOff)
                    {
                        Hud.FlyFromCounter(emitterPlayerUI.IsPlayer, true, emitterAttackText.transform.position, heartSprite, null);
                    }
                    FxDelay(0.1f, () =>
                    {
                        SpawnFadingTextFromWorldPosition("+" + modifier, true, TEXT_COLOR.INCREASE, emitterAttackText.transform.position, 2f, 4f, false);
                    });
                    if (isPlayer) playerAttack += modifier;
                    else opponentAttack += modifier;
                }
                break;
        }
    }

    public void ShowNeutralPostRevealBonus(string emitterCardClanName, bool isPlayer, PlayerInBattleUI emitterPlayerUI, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard, TextMeshPro emitterAttackText, TextMeshPro targetAttackText)
    {
    }

    public void ShowNegativePostRevealBonus(string emitterCardClanName, bool isPlayer, PlayerInBattleUI emitterPlayerUI, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard, TextMeshPro emitterAttackText, TextMeshPro targetAttackText)
    {
        if (isPlayer && blockPlayerAttackModifications) return;
        if (!isPlayer && blockOpponentAttackModifications) return;

        int modifier;
        // Each case takes up to a fixed amount off the target's attack but never below a floor:
        // sakrohm 8 with floor 3, uppers 10 with floor 3, montana 12 with floor 8. Example for
        // sakrohm: 14 loses 8, 7 loses 4, 3 loses nothing.
        int targetAttack = isPlayer ? opponentAttack : playerAttack;
        switch (emitterCardClanName)
        {
            case "sakrohm":
                modifier = targetAttack > 3 ? (targetAttack - 8 >= 3 ? 8 : targetAttack - 3) : 0;
                ApplyNegativeAttack(isPlayer, emitterCard, targetAttackText, modifier);
                break;
            case "uppers":
                modifier = targetAttack > 3 ? (targetAttack - 10 >= 3 ? 10 : targetAttack - 3) : 0;
                ApplyNegativeAttack(isPlayer, emitterCard, targetAttackText, modifier);
                break;
            case "montana":
                modifier = targetAttack > 8 ? (targetAttack - 12 >= 8 ? 12 : targetAttack - 8) : 0;
                ApplyNegativeAttack(isPlayer, emitterCard, targetAttackText, modifier);
                break;
            case "hive":
                // Hive takes 3 per target star, never below 5: Level 2 and attack 9 lose min(6, 4)
                // = 4. The target's stars also shine and the number appears 0.33 s later.
                int starsMalus = targetCard.CardInBattle.Level * 3;
                modifier = targetAttack > 5 ? (targetAttack - starsMalus >= 5 ? starsMalus : targetAttack - 5) : 0;
                if (modifier > 0)
                {
                    Shine(emitterCard, CardPart.Bonus);
                    Shine(targetCard, CardPart.Stars);
                    FxDelay(0.33f, () =>
                    {
                        SpawnFadingTextFromWorldPosition("-" + modifier, true, TEXT_COLOR.DECREASE, targetAttackText.transform.position, 2f, 4f, false);
                    });
                    if (isPlayer) opponentAttack -= modifier;
                    else playerAttack -= modifier;
                }
                break;
        }
    }

    /// <summary>
    /// Shared tail of the negative cases: nothing for 0 or less; otherwise shine, text, and
    /// subtraction from the target side's attack through its setter.
    /// </summary>
    private void ApplyNegativeAttack(bool isPlayer, CardPrefab emitterCard, TextMeshPro targetAttackText, int modifier)
    {
        if (modifier <= 0) return;
        Shine(emitterCard, CardPart.Bonus);
        SpawnFadingTextFromWorldPosition("-" + modifier, true, TEXT_COLOR.DECREASE, targetAttackText.transform.position, 2f, 4f, false);
        if (isPlayer) opponentAttack -= modifier;
        else playerAttack -= modifier;
    }

    /// <summary>
    /// Post-fight counterpart for LIFE and PILLZ, with the same protect and stop rules and
    /// LIFE_AND_PILLZ running both blocks. Feedback goes to the bars' counters, and an unchanged
    /// value shows nothing rather than a Blocked stamp.
    /// </summary>
    public void ShowPostFightAbility(List<bool> stoppedAbilities, bool isPlayer, CardInBattle emitterCard, CardInBattle opponentCard, Ability ability, Ability otherAbility, Ability otherBonus)
    {
        AbilityData aD = ability.AbilityData;
        if (aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE || aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)
        {
            if (AffectsPlayerSide(isPlayer, aD))
            {
                bool isProtected = !isPlayer && ShouldProtectLifeModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
                bool isStopped = isPlayer && ShouldStopLifeModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
                if (!isProtected && !isStopped)
                {
                    int oldLife = playerLife;
                    playerLife = GetModifiedValue(playerLife, emitterCard, opponentCard, aD, true);
                    if (oldLife != playerLife) ShowModifiedValueFeedback(oldLife, playerLife, PlayerBar.IsPlayer, true);
                }
                else if (isProtected)
                {
                    ShowProtectedStamp(true);
                }
            }
            else
            {
                bool isProtected = isPlayer && ShouldProtectLifeModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
                bool isStopped = !isPlayer && ShouldStopLifeModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
                if (!isProtected && !isStopped)
                {
                    int oldLife = opponentLife;
                    opponentLife = GetModifiedValue(opponentLife, emitterCard, opponentCard, aD, true);
                    if (oldLife != opponentLife) ShowModifiedValueFeedback(oldLife, opponentLife, OpponentBar.IsPlayer, true);
                }
                else if (isProtected)
                {
                    ShowProtectedStamp(false);
                }
            }
        }
        if (aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ || aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)
        {
            if (AffectsPlayerSide(isPlayer, aD))
            {
                bool isProtected = !isPlayer && ShouldProtectPillzModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
                bool isStopped = isPlayer && ShouldStopPillzModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
                if (!isProtected && !isStopped)
                {
                    int oldPillz = playerPillz;
                    playerPillz = GetModifiedValue(playerPillz, emitterCard, opponentCard, aD, true);
                    if (oldPillz != playerPillz) ShowModifiedValueFeedback(oldPillz, playerPillz, PlayerBar.IsPlayer, false);
                }
                else if (isProtected)
                {
                    ShowProtectedStamp(true);
                }
            }
            else
            {
                bool isProtected = isPlayer && ShouldProtectPillzModification(stoppedAbilities[2], stoppedAbilities[3], otherAbility, otherBonus);
                bool isStopped = !isPlayer && ShouldStopPillzModification(stoppedAbilities[0], stoppedAbilities[1], otherAbility, otherBonus);
                if (!isProtected && !isStopped)
                {
                    int oldPillz = opponentPillz;
                    opponentPillz = GetModifiedValue(opponentPillz, emitterCard, opponentCard, aD, true);
                    if (oldPillz != opponentPillz) ShowModifiedValueFeedback(oldPillz, opponentPillz, OpponentBar.IsPlayer, false);
                }
                else if (isProtected)
                {
                    ShowProtectedStamp(false);
                }
            }
        }
    }

    public bool ShouldProtectLifeModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (HasAction(stoppedAbility, otherAbility, AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)) result = true;
        if (HasAction(stoppedBonus, otherBonus, AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)) result = true;
        return result;
    }

    public bool ShouldStopLifeModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (HasAction(stoppedAbility, otherAbility, AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)) result = true;
        if (HasAction(stoppedBonus, otherBonus, AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)) result = true;
        return result;
    }

    public bool ShouldProtectPillzModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (HasAction(stoppedAbility, otherAbility, AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT, AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)) result = true;
        if (HasAction(stoppedBonus, otherBonus, AbilitiesConfig.ATTRIBUTE_ACTION.PROTECT, AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)) result = true;
        return result;
    }

    public bool ShouldStopPillzModification(bool stoppedAbility, bool stoppedBonus, Ability otherAbility, Ability otherBonus)
    {
        bool result = false;
        if (HasAction(stoppedAbility, otherAbility, AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION, AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)) result = true;
        if (HasAction(stoppedBonus, otherBonus, AbilitiesConfig.ATTRIBUTE_ACTION.STOP_MODIFICATION, AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ, AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)) result = true;
        return result;
    }

    /// <summary>
    /// Same entry pattern for post-fight clan bonuses: enabled check on the card's own clan,
    /// infiltrated codename, neutral now, positive after 0.1 s, negative after 0.3 s.
    /// </summary>
    public void ShowPostFightBonus(bool isPlayer, PlayerInBattleUI emitterPlayerUI, PlayerInBattleUI targetPlayerUI, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard)
    {
        if (!emitterPlayer.IsBonusEnabled(emitterCard.Card.Clan)) return;
        string emitterCardClanName = emitterCard.Card.Clan.GetCodename();
        if (((CardInBattle)emitterCard.Card).InfiltratedClanID >= 0)
        {
            Clan infiltratedClan = Clans.GetClan(((CardInBattle)emitterCard.Card).InfiltratedClanID);
            emitterCardClanName = infiltratedClan.GetCodename();
        }
        ShowNeutralPostFightBonus(emitterCardClanName, isPlayer, emitterPlayerUI, targetPlayerUI, emitterPlayer, emitterCard, targetCard);
        FxDelay(0.1f, () => ShowPositivePostFightBonus(emitterCardClanName, isPlayer, emitterPlayerUI, targetPlayerUI, emitterPlayer, emitterCard, targetCard));
        FxDelay(0.3f, () => ShowNegativePostFightBonus(emitterCardClanName, isPlayer, emitterPlayerUI, targetPlayerUI, emitterPlayer, emitterCard, targetCard));
    }

    /// <summary>
    /// Each case updates the emitter's bar through AddLife or AddPillz and the running copies
    /// together, so later steps see the new values.
    /// </summary>
    public void ShowPositivePostFightBonus(string emitterCardClanName, bool isPlayer, PlayerInBattleUI emitterPlayerUI, PlayerInBattleUI targetPlayerUI, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard)
    {
        switch (emitterCardClanName)
        {
            case "vortex":
                if (emitterCard.HasWonRound()) break;
                // Vortex refunds only after losing: two thirds of the pillz used, rounded up, e.g.
                // 4 pillz give ceil(2.67) = 3; nothing when 0 were used.
                int refund = (int)Mathf.Ceil(((CardInBattle)emitterCard.Card).PillzUsed * (2f / 3f));
                if (refund > 0)
                {
                    Shine(emitterCard, CardPart.Bonus);
                    SpawnCounterText("+" + refund, emitterPlayerUI.IsPlayer, false, TEXT_COLOR.INCREASE, emitterPlayer.IsPlayer, 2f);
                    emitterPlayerUI.AddPillz(refund);
                    if (isPlayer) playerPillz += refund;
                    else opponentPillz += refund;
                }
                break;
            case "komboka":
                // Komboka gives 1 life and 1 pillz, and jungo 2 life, only when the emitter won
                // the round; riots gives 1 pillz in every case.
                if (!emitterCard.HasWonRound()) break;
                Shine(emitterCard, CardPart.Bonus);
                SpawnCounterText("+1", emitterPlayerUI.IsPlayer, true, TEXT_COLOR.INCREASE, emitterPlayer.IsPlayer, 2f);
                SpawnCounterText("+1", emitterPlayerUI.IsPlayer, false, TEXT_COLOR.INCREASE, emitterPlayer.IsPlayer, 2f);
                emitterPlayerUI.AddLife(1);
                emitterPlayerUI.AddPillz(1);
                if (isPlayer)
                {
                    playerLife++;
                    playerPillz++;
                }
                else
                {
                    opponentLife++;
                    opponentPillz++;
                }
                break;
            case "jungo":
                if (!emitterCard.HasWonRound()) break;
                Shine(emitterCard, CardPart.Bonus);
                SpawnCounterText("+2", emitterPlayerUI.IsPlayer, true, TEXT_COLOR.INCREASE, emitterPlayer.IsPlayer, 2f);
                emitterPlayerUI.AddLife(2);
                if (isPlayer) playerLife += 2;
                else opponentLife += 2;
                break;
            case "riots":
                Shine(emitterCard, CardPart.Bonus);
                SpawnCounterText("+1", emitterPlayerUI.IsPlayer, false, TEXT_COLOR.INCREASE, emitterPlayer.IsPlayer, 2f);
                emitterPlayerUI.AddPillz(1);
                if (isPlayer) playerPillz++;
                else opponentPillz++;
                break;
        }
    }

    public void ShowNeutralPostFightBonus(string emitterCardClanName, bool isPlayer, PlayerInBattleUI emitterPlayerUI, PlayerInBattleUI targetPlayerUI, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard)
    {
    }

    /// <summary>
    /// Berzerk, after winning, takes up to 2 life from the target, never below 2: life 5 loses 2,
    /// life 3 loses 1, 2 or less loses nothing. The target bar loses the life and flashes.
    /// </summary>
    public void ShowNegativePostFightBonus(string emitterCardClanName, bool isPlayer, PlayerInBattleUI emitterPlayerUI, PlayerInBattleUI targetPlayerUI, PlayerInBattle emitterPlayer, CardPrefab emitterCard, CardPrefab targetCard)
    {
        int targetLife = isPlayer ? opponentLife : playerLife;
        if (emitterCardClanName == "berzerk" && emitterCard.HasWonRound())
        {
            int modifier = targetLife > 2 ? (targetLife - 2 >= 2 ? 2 : targetLife - 2) : 0;
            if (modifier > 0)
            {
                Shine(emitterCard, CardPart.Bonus);
                SpawnCounterText("-" + modifier, targetPlayerUI.IsPlayer, true, TEXT_COLOR.DECREASE, !emitterPlayer.IsPlayer, 2f);
                targetPlayerUI.RemoveLife(modifier);
                targetPlayerUI.XantiaxFlash();
                if (isPlayer) opponentLife -= modifier;
                else playerLife -= modifier;
            }
        }
    }

    /// <summary>
    /// Shows the poison effect on the target bar when the emitter's bonus is active and its
    /// effective clan (the infiltrated one when set) is freaks. Active means requirements met, not
    /// stopped unless the card has stop advantage (slot 1 or 3 is that card's bonus), and bonus
    /// enabled for the card's own clan.
    /// </summary>
    public void ShowPostHitBonus(List<bool> stoppedAbilities, PlayerInBattleUI targetPlayerUI, PlayerInBattle emitterPlayer, CardPrefab emitterCard)
    {
        string clanName = "";
        CardInBattle card = emitterCard.CardInBattle;
        if (card.Bonus.AbilityData != null
            && Rules.IsAbilityRequirementsMet(Bm.CurrentBattle, card.InfiltratedClanID, card.IsPlayerCard, card.Bonus.AbilityData, card.PillzUsed))
        {
            if (!stoppedAbilities[card.IsPlayerCard ? 1 : 3] || emitterCard.IsBonusStopAdvantage())
            {
                clanName = emitterCard.Card.Clan.GetCodename();
                if (card.InfiltratedClanID >= 0)
                {
                    clanName = Clans.GetClan(card.InfiltratedClanID).GetCodename();
                }
            }
        }
        if (!emitterPlayer.IsBonusEnabled(emitterCard.Card.Clan)) clanName = "";
        if (clanName == "freaks") targetPlayerUI.ShowPoisonFX();
    }

    /// <summary>
    /// Returns the poison projectile only when the winner's bonus passes the same activity test and
    /// its own clan's codename is freaks; every other case gets the plain health projectile.
    /// </summary>
    public GameObject GetProjectileToSend(List<bool> stoppedAbilities, PlayerInBattle winnerPlayer, CardPrefab winnerCard)
    {
        CardInBattle card = winnerCard.CardInBattle;
        if (card.Bonus.AbilityData != null
            && Rules.IsAbilityRequirementsMet(Bm.CurrentBattle, card.InfiltratedClanID, card.IsPlayerCard, card.Bonus.AbilityData, card.PillzUsed))
        {
            if (!stoppedAbilities[card.IsPlayerCard ? 1 : 3] || winnerCard.IsBonusStopAdvantage())
            {
                if (!winnerPlayer.IsBonusEnabled(winnerCard.Card.Clan)) return Bs.ProjectileToHealthPrefab;
                if (winnerCard.Card.Clan.GetCodename() == "freaks") return Bs.ProjectilePoisonToHealthPrefab;
            }
        }
        return Bs.ProjectileToHealthPrefab;
    }

    /// <summary>
    /// The colour cache is rebuilt when missing or when every cached renderer has been destroyed,
    /// recording the current colour of all arena sprites, inactive ones included, plus the
    /// background. Any running tint tween is then cancelled; a duration of 0 or less applies the
    /// tint at once, otherwise it tweens from arenaTint with ease-in-out sine.
    /// </summary>
    private void TweenArenaTint(float target, float duration)
    {
        if (arenaSpriteColors != null)
        {
            bool allDestroyed = true;
            foreach (KeyValuePair<SpriteRenderer, Color> pair in arenaSpriteColors)
            {
                if (pair.Key != null)
                {
                    allDestroyed = false;
                    break;
                }
            }
            if (allDestroyed) arenaSpriteColors = null;
        }
        if (arenaSpriteColors == null)
        {
            if (Bs == null || Bs.ArenaLayout == null) return;
            arenaSpriteColors = new Dictionary<SpriteRenderer, Color>();
            foreach (SpriteRenderer sprite in Bs.ArenaLayout.GetComponentsInChildren<SpriteRenderer>(true))
            {
                arenaSpriteColors[sprite] = sprite.color;
            }
            if (Bs.Background != null)
            {
                arenaSpriteColors[Bs.Background] = Bs.Background.color;
            }
            arenaTintDriver = new GameObject("ArenaTintDriver");
        }
        LeanTween.cancel(arenaTintDriver);
        if (duration <= 0f)
        {
            ApplyArenaTint(target);
            return;
        }
        LeanTween.value(arenaTintDriver, ApplyArenaTint, arenaTint, target, duration).setEase(LeanTweenType.easeInOutSine);
    }

    /// <summary>
    /// Multiplies each cached colour's RGB by the tint and keeps its alpha; destroyed renderers are
    /// skipped. Example: (0.8, 0.5, 0.5, 1) at 0.12 becomes (0.096, 0.06, 0.06, 1).
    /// </summary>
    private void ApplyArenaTint(float tint)
    {
        arenaTint = tint;
        foreach (KeyValuePair<SpriteRenderer, Color> pair in arenaSpriteColors)
        {
            if (pair.Key != null)
            {
                pair.Key.color = new Color(pair.Value.r * tint, pair.Value.g * tint, pair.Value.b * tint, pair.Value.a);
            }
        }
    }

    /// <summary>
    /// Dims to 12% brightness: instantly when now is set, over PostRoundTail when the new versus
    /// sequence is enabled, otherwise over 0.33 s. Ignored while the lights are already off.
    /// </summary>
    public void ArenaLightsOff(bool now = false)
    {
        if (areLightsOff) return;
        TweenArenaTint(0.12f, now ? 0f : (VersusBattleHandler.NewSequenceEnabled ? PostRoundTail : 0.33f));
        areLightsOff = true;
    }

    /// <summary>
    /// Always tweens back to full brightness over 0.33 s, even when the lights are already on.
    /// </summary>
    public void ArenaLightsOn()
    {
        TweenArenaTint(1f, 0.33f);
        areLightsOff = false;
    }

    /// <summary>
    /// Shows the post-round results and returns how many seconds the caller should wait for them, 0
    /// when Fx is off or animations are off. Player entries are queued before opponent entries.
    /// </summary>
    public float ProcessPostRoundAbilities(List<AbilityAppliedData> playerPostRoundAbilities, List<AbilityAppliedData> opponentPostRoundAbilities)
    {
        convOrbUsed.Clear();
        List<AbilityAppliedData> entries = new List<AbilityAppliedData>();
        if (playerPostRoundAbilities != null && playerPostRoundAbilities.Count > 0) entries.AddRange(playerPostRoundAbilities);
        if (opponentPostRoundAbilities != null && opponentPostRoundAbilities.Count > 0) entries.AddRange(opponentPostRoundAbilities);

        bool fxOn = FxOn;
        bool playerPoisoned = false, opponentPoisoned = false;
        bool playerHealed = false, opponentHealed = false;
        bool playerConsumed = false, opponentConsumed = false;
        bool playerDoped = false, opponentDoped = false;

        foreach (AbilityAppliedData aAD in entries)
        {
            // A decrease is coloured as poison when permanent; any action other than "decrease"
            // counts as an increase.
            TEXT_COLOR color = aAD.AttributeAction.Equals("decrease")
                ? (aAD.IsPermanent ? TEXT_COLOR.POISON : TEXT_COLOR.DECREASE)
                : TEXT_COLOR.INCREASE;
            bool targetIsPlayer = aAD.TargetPlayerID == Bm.CurrentBattle.Player.ID;

            // Without Fx, life and pillz entries with a positive quantity get plain counter texts
            // immediately, rising for the player and falling for the opponent.
            if (!fxOn && aAD.AttributeAffected.Equals("life") && aAD.Quantity > 0)
            {
                if (targetIsPlayer)
                    SpawnCounterText(FightFXsPresenter.CounterDelta(aAD.AttributeAction, aAD.Quantity), PlayerBar.IsPlayer, true, color, true, 2f);
                else
                    SpawnCounterText(FightFXsPresenter.CounterDelta(aAD.AttributeAction, aAD.Quantity), OpponentBar.IsPlayer, true, color, false, 2f);
            }
            if (!fxOn && aAD.AttributeAffected.Equals("pillz") && aAD.Quantity > 0)
            {
                if (targetIsPlayer)
                    SpawnCounterText(FightFXsPresenter.CounterDelta(aAD.AttributeAction, aAD.Quantity), PlayerBar.IsPlayer, false, color, true, 2f);
                else
                    SpawnCounterText(FightFXsPresenter.CounterDelta(aAD.AttributeAction, aAD.Quantity), OpponentBar.IsPlayer, false, color, false, 2f);
            }

            // Flags the persistent bar effects: a permanent life decrease poisons and a permanent
            // life increase heals; a permanent pillz decrease consumes and any other permanent
            // pillz change dopes.
            if (aAD.AttributeAffected.Equals("life") && aAD.AttributeAction.Equals("decrease") && aAD.IsPermanent)
            {
                if (targetIsPlayer) playerPoisoned = true;
                else opponentPoisoned = true;
            }
            else if (aAD.AttributeAffected.Equals("life") && aAD.AttributeAction.Equals("increase") && aAD.IsPermanent)
            {
                if (targetIsPlayer) playerHealed = true;
                else opponentHealed = true;
            }
            else if (aAD.AttributeAffected.Equals("pillz") && aAD.IsPermanent)
            {
                bool decrease = aAD.AttributeAction.Equals("decrease");
                if (decrease && targetIsPlayer) playerConsumed = true;
                else if (decrease) opponentConsumed = true;
                else if (targetIsPlayer) playerDoped = true;
                else opponentDoped = true;
            }
        }

        // On each bar poison wins over heal and consume over dope; a side with neither has both
        // effects hidden, which also clears effects left from earlier rounds.
        if (playerPoisoned) PlayerBar.ShowPoisonFX();
        else if (playerHealed) PlayerBar.ShowHealFX();
        else
        {
            PlayerBar.HidePoisonFX();
            PlayerBar.HideHealFX();
        }
        if (opponentPoisoned) OpponentBar.ShowPoisonFX();
        else if (opponentHealed) OpponentBar.ShowHealFX();
        else
        {
            OpponentBar.HidePoisonFX();
            OpponentBar.HideHealFX();
        }
        if (playerConsumed) PlayerBar.ShowConsumeFX();
        else if (playerDoped) PlayerBar.ShowDopeFX();
        else
        {
            PlayerBar.HideConsumeFX();
            PlayerBar.HideDopeFX();
        }
        if (opponentConsumed) OpponentBar.ShowConsumeFX();
        else if (opponentDoped) OpponentBar.ShowDopeFX();
        else
        {
            OpponentBar.HideConsumeFX();
            OpponentBar.HideDopeFX();
        }

        if (!fxOn) return 0f;

        IFightHud view = Hud;
        // Sums each side's life deltas so the HUD life sequence can start from the life before
        // them: current life 12 after -3 and +1 starts at 14 and the entries step it down to 12. A
        // sequence already active is left as it is.
        int playerLifeDelta = 0;
        int opponentLifeDelta = 0;
        bool hasPlayerLife = false;
        bool hasOpponentLife = false;
        foreach (AbilityAppliedData aAD in entries)
        {
            if (aAD.AttributeAffected.Equals("life") && aAD.Quantity > 0)
            {
                int delta = aAD.AttributeAction.Equals("decrease") ? -aAD.Quantity : aAD.Quantity;
                if (aAD.TargetPlayerID == Bm.CurrentBattle.Player.ID)
                {
                    playerLifeDelta += delta;
                    hasPlayerLife = true;
                }
                else
                {
                    opponentLifeDelta += delta;
                    hasOpponentLife = true;
                }
            }
        }
        if (hasPlayerLife && !view.LifeSeqActive(true)) view.LifeSeqBegin(true, Bm.CurrentBattle.Player.Life - playerLifeDelta);
        if (hasOpponentLife && !view.LifeSeqActive(false)) view.LifeSeqBegin(false, Bm.CurrentBattle.Opponent.Life - opponentLifeDelta);

        // Entries are split into lanes by target side and by life versus anything else: 11 player
        // life, 10 player other, 1 opponent life, 0 opponent other. Lanes play in parallel; within
        // a lane the n-th entry starts (n-1) steps later.
        float step = HudAnimationsOff ? 0f : PostRoundStep;
        int maxSteps = 0;
        Dictionary<int, int> stepsPerLane = new Dictionary<int, int>();
        foreach (AbilityAppliedData aAD in entries)
        {
            // Copied to a local so each delayed callback plays its own entry.
            AbilityAppliedData entry = aAD;
            int lane = (aAD.TargetPlayerID == Bm.CurrentBattle.Player.ID ? 1 : 0) * 10 + (aAD.AttributeAffected.Equals("life") ? 1 : 0);
            int previousSteps;
            stepsPerLane.TryGetValue(lane, out previousSteps);
            stepsPerLane[lane] = previousSteps + 1;
            maxSteps = Mathf.Max(maxSteps, previousSteps + 1);
            if (previousSteps == 0)
            {
                PlayPostRoundEntry(entry);
            }
            else
            {
                // With animations off the step is 0, so later entries still go through a
                // zero-delay LeanTween call.
                LeanTween.delayedCall(previousSteps * step, () => PlayPostRoundEntry(entry));
            }
        }
        // Total wait is the start of the last step plus the tail: three entries in the busiest
        // lane give 2 x 0.42 + 0.45 = 1.29 s. No entries or no step gives 0.
        if (maxSteps <= 0 || !(step > 0f)) return 0f;
        return (maxSteps - 1) * step + PostRoundTail;
    }

    /// <summary>
    /// Shows what each side paid for its card: pillz used plus the fury cost when fury is on and
    /// the card is not overdosed; a total of 0 shows nothing.
    /// </summary>
    private void ShowPaidBets(IFightHud view)
    {
        if (view == null || Bs == null) return;
        CardPrefab playerCard = Bs.CurrentPlayerCard();
        CardPrefab opponentCard = Bs.CurrentOpponentCard();
        if (playerCard != null)
        {
            int paid = playerCard.CardInBattle.PillzUsed + (playerCard.CardInBattle.IsFury && !playerCard.IsOverdose() ? Bm.GetFuryCost() : 0);
            if (paid > 0) view.FxDeltaCounter(true, false, "-" + paid, TEXT_COLOR.DECREASE, null);
        }
        if (opponentCard != null)
        {
            int paid = opponentCard.CardInBattle.PillzUsed + (opponentCard.CardInBattle.IsFury && !opponentCard.IsOverdose() ? Bm.GetFuryCost() : 0);
            if (paid > 0) view.FxDeltaCounter(false, false, "-" + paid, TEXT_COLOR.DECREASE, null);
        }
    }

    /// <summary>
    /// Decides whether a non-permanent gain should fly in as a conversion orb, and from which card.
    /// Only the first gain per lane in a pass qualifies; later ones get false. An own-damage
    /// conversion comes from the target's own card and an opponent-damage conversion from the other
    /// card.
    /// </summary>
    private bool TryConversionSource(bool targetIsPlayer, bool isLife, out bool fromPlayerCard)
    {
        fromPlayerCard = targetIsPlayer;
        int key = (targetIsPlayer ? 1 : 0) * 10 + (isLife ? 1 : 0);
        if (convOrbUsed.Contains(key)) return false;
        BattleScene scene = Bs;
        if (scene == null || scene.CurrentPlayerCard() == null || scene.CurrentOpponentCard() == null) return false;
        CardInBattle card = targetIsPlayer ? scene.CurrentPlayerCard().CardInBattle : scene.CurrentOpponentCard().CardInBattle;
        if (card == null) return false;
        AbilityData[] abilities = new AbilityData[]
        {
            card.Ability != null ? card.Ability.AbilityData : null,
            card.Bonus != null ? card.Bonus.AbilityData : null
        };
        foreach (AbilityData aD in abilities)
        {
            if (aD == null) continue;
            AbilitiesConfig.SPECIAL_ACTION special = aD.SpecialAction;
            bool fromOwn = isLife ? special == AbilitiesConfig.SPECIAL_ACTION.CONVERT_DAMAGES_TO_LIFE : special == AbilitiesConfig.SPECIAL_ACTION.CONVERT_DAMAGES_TO_PILLZ;
            bool fromOpponent = isLife ? special == AbilitiesConfig.SPECIAL_ACTION.CONVERT_OPPONENT_DAMAGES_TO_LIFE : special == AbilitiesConfig.SPECIAL_ACTION.CONVERT_OPPONENT_DAMAGES_TO_PILLZ;
            if (fromOwn | fromOpponent)
            {
                // Marking the lane as used only on success lets a later gain in the same lane
                // still qualify when this one did not.
                fromPlayerCard = fromOpponent ? !targetIsPlayer : targetIsPlayer;
                convOrbUsed.Add(key);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Attributes a per-round gain to a card on that side. It returns false when the current card's
    /// own ability or bonus is a matching increase, since the gain is then that card's; otherwise
    /// the first card whose ability is an INCREASE of exactly that quantity on LIFE (or PILLZ)
    /// gives its name.
    /// </summary>
    private bool IsLeaderPerRoundGain(bool targetIsPlayer, bool isLife, int quantity, out string sourceName)
    {
        sourceName = null;
        BattleScene scene = Bs;
        if (scene == null) return false;
        CardPrefab currentCard = targetIsPlayer ? scene.CurrentPlayerCard() : scene.CurrentOpponentCard();
        if (currentCard != null && currentCard.CardInBattle != null && HasMatchingGain(currentCard.CardInBattle.Ability, isLife)) return false;
        if (currentCard != null && currentCard.CardInBattle != null && HasMatchingGain(currentCard.CardInBattle.Bonus, isLife)) return false;
        CardPrefab[] cards = targetIsPlayer ? scene.PlayerCards : scene.OpponentCards;
        if (cards == null) return false;
        foreach (CardPrefab cardPrefab in cards)
        {
            CardInBattle card = cardPrefab != null ? cardPrefab.CardInBattle : null;
            if (card == null) continue;
            AbilityData aD = card.Ability != null ? card.Ability.AbilityData : null;
            if (aD != null && aD.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE && aD.Value == quantity)
            {
                if (isLife ? aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE : aD.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ)
                {
                    sourceName = card.Name;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A matching gain is an INCREASE on the attribute or on the combined LIFE_AND_PILLZ.
    /// </summary>
    private static bool HasMatchingGain(Ability ability, bool isLife)
    {
        AbilityData aD = ability != null ? ability.AbilityData : null;
        if (aD == null || aD.AttributeAction != AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE) return false;
        AbilitiesConfig.ATTRIBUTE_AFFECTED affected = aD.AttributeAffected;
        if (!isLife)
            return affected == AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ || affected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ;
        return affected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE || affected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ;
    }

    /// <summary>
    /// Matches an entry against the battle weather using the absolute weather value: drought for a
    /// pillz loss up to it, storm for a life loss up to it, sunny for a pillz gain equal to it. Any
    /// other weather, or none, gives false.
    /// </summary>
    private bool IsWeatherEntry(bool isLife, bool decrease, int quantity, out string weatherName)
    {
        weatherName = null;
        BattleWeather weather = Bm != null && Bm.CurrentBattle != null ? Bm.CurrentBattle.BattleWeather : null;
        if (weather == null) return false;
        int weatherValue = Mathf.Abs(weather.Value);
        bool matches;
        switch (weather.ID)
        {
            case WeatherConfig.WEATHER.DROUGHT:
                matches = !isLife && decrease && quantity <= weatherValue;
                break;
            case WeatherConfig.WEATHER.STORM:
                matches = isLife && decrease && quantity <= weatherValue;
                break;
            case WeatherConfig.WEATHER.SUNNY:
                matches = !isLife && !decrease && quantity == weatherValue;
                break;
            default:
                return false;
        }
        if (matches) weatherName = WeatherConfig.GetWeatherName(weather.ID);
        return matches;
    }

    /// <summary>
    /// Text of the first min or max limit found on the current cards acting on the value in the
    /// same direction, player card before opponent card and ability before bonus; empty when none
    /// has one, or without a scene.
    /// </summary>
    private string GetPermMinMax(bool isLife, bool decrease)
    {
        BattleScene scene = Bs;
        if (scene == null) return "";
        foreach (CardPrefab cardPrefab in new CardPrefab[] { scene.CurrentPlayerCard(), scene.CurrentOpponentCard() })
        {
            CardInBattle card = cardPrefab != null ? cardPrefab.CardInBattle : null;
            if (card == null) continue;
            foreach (Ability ability in new Ability[] { card.Ability, card.Bonus })
            {
                AbilityData aD = ability != null ? ability.AbilityData : null;
                if (aD == null) continue;
                AbilitiesConfig.ATTRIBUTE_AFFECTED affected = aD.AttributeAffected;
                bool affectsValue = isLife
                    ? affected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE || affected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ
                    : affected == AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ || affected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ;
                bool sameDirection = decrease
                    ? aD.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.DECREASE
                    : aD.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE;
                if (affectsValue && sameDirection)
                {
                    if (decrease && aD.ValueMin >= 0) return T._("min {0}", new object[] { aD.ValueMin });
                    if (!decrease && aD.ValueMax >= 0) return T._("max {0}", new object[] { aD.ValueMax });
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Plays one post-round entry on the HUD. The first matching case wins: a quantity of 0 or less
    /// shows Blocked; a permanent entry narrates (and plays a sound on its first chip) before going
    /// on; then weather, a per-round gain from another card, a conversion orb, or a plain life or
    /// pillz step.
    /// </summary>
    private void PlayPostRoundEntry(AbilityAppliedData aAD)
    {
        NewUI.IFightHud view = Hud;
        if (view == null || Bm == null || Bm.CurrentBattle == null) return;
        bool targetIsPlayer = aAD.TargetPlayerID == Bm.CurrentBattle.Player.ID;
        bool isLife = aAD.AttributeAffected.Equals("life");
        bool isPillz = aAD.AttributeAffected.Equals("pillz");
        bool decrease = aAD.AttributeAction.Equals("decrease");
        if (aAD.Quantity <= 0)
        {
            view.FxStamp(targetIsPlayer, T._("Blocked"), StampWhite, 0f);
            return;
        }
        if (aAD.IsPermanent && (isLife || isPillz))
        {
            PermEffect perm = FightFXsPresenter.Perm(isLife, decrease);
            PermKind kind = ToPermKind(perm);
            int chipKey = FightFXsPresenter.ChipKey(targetIsPlayer, (int)kind);
            string who = targetIsPlayer ? Bm.CurrentBattle.Player.Name : Bm.CurrentBattle.Opponent.Name;
            view.Narrate(string.Format(T._(FightFXsPresenter.PermSentenceKey(perm)), who, aAD.Quantity));
            // The sound plays only the first time this chip key is posed; heal has no clip.
            if (posedChips.Add(chipKey))
            {
                string clipKey = perm == PermEffect.Poison ? "ability_poison"
                    : perm == PermEffect.Consume ? "ability_consume"
                    : perm == PermEffect.Dope ? "ability_dope"
                    : null;
                if (clipKey != null && SoundMng.Instance != null) SoundMng.Instance.PlaySFX(clipKey, 1f);
            }
        }
        string txt = (decrease ? "-" : "+") + aAD.Quantity;
        FightFXsUI.TEXT_COLOR col = decrease
            ? (aAD.IsPermanent && isLife ? TEXT_COLOR.POISON : TEXT_COLOR.DECREASE)
            : TEXT_COLOR.INCREASE;
        // Weather entries show the weather's name beside the delta and do not step the life
        // sequence.
        if (!aAD.IsPermanent && (isLife || isPillz) && IsWeatherEntry(isLife, decrease, aAD.Quantity, out string weatherName))
        {
            view.FxDeltaCounter(targetIsPlayer, isLife, txt, col, weatherName);
            return;
        }
        if (!aAD.IsPermanent && !decrease && (isLife || isPillz) && IsLeaderPerRoundGain(targetIsPlayer, isLife, aAD.Quantity, out string leaderName))
        {
            // These gains have their own chip: the first one poses it with a per-round label and
            // the source card's name, later ones only tick it.
            int chipKey = FightFXsPresenter.ChipKey(targetIsPlayer, 5);
            if (posedChips.Add(chipKey)) view.FxPermChip(targetIsPlayer, PermKind.Leader, aAD.Quantity, T._("/ round"), leaderName);
            else view.FxPermTick(targetIsPlayer, PermKind.Leader);
            view.FxDeltaCounter(targetIsPlayer, isLife, txt, col, null);
            return;
        }
        if (!aAD.IsPermanent && !decrease && (isLife || isPillz) && TryConversionSource(targetIsPlayer, isLife, out bool srcPlayer))
        {
            // The counter delta and the life step wait until the orb arrives, and the HUD is
            // fetched again inside the callback in case it went away meanwhile.
            view.FxConvertOrb(srcPlayer, targetIsPlayer, isLife, () =>
            {
                NewUI.IFightHud v = Hud;
                if (v != null)
                {
                    v.FxDeltaCounter(targetIsPlayer, isLife, txt, col, null);
                    if (isLife) v.LifeSeqApplyDelta(targetIsPlayer, aAD.Quantity);
                }
            });
            return;
        }
        if (isLife)
        {
            view.FxDeltaCounter(targetIsPlayer, true, txt, col, null);
            view.LifeSeqApplyDelta(targetIsPlayer, decrease ? -aAD.Quantity : aAD.Quantity);
            // A permanent life loss also tints the life bar with the poison tint.
            if (aAD.IsPermanent && decrease) view.SetLifeBarTint(targetIsPlayer, TintPoison);
        }
        else if (isPillz)
        {
            view.FxDeltaCounter(targetIsPlayer, false, txt, col, null);
            view.PillzSeqApplyDelta(targetIsPlayer, decrease ? -aAD.Quantity : aAD.Quantity);
        }
    }
    /// <summary>
    /// Prefers the SortingGroup on koParent; only when it has none is one found or added on the KO
    /// object itself. sortAtRoot makes the group sort independently of any parent sorting group.
    /// </summary>
    private void RaiseKOSorting(GameObject ko)
    {
        SortingGroup sg = koParent != null ? koParent.GetComponent<SortingGroup>() : null;
        if (sg == null)
        {
            sg = ko.GetComponent<SortingGroup>();
            if (sg == null) sg = ko.AddComponent<SortingGroup>();
        }
        sg.sortingOrder = KO_SORTING_ORDER;
        sg.sortAtRoot = true;
    }
    /// <summary>
    /// Loads each path once; a cached entry that is null, because the load failed or the object was
    /// destroyed, is loaded again.
    /// </summary>
    private static GameObject LoadKO(string path)
    {
        if (!koPrefabCache.TryGetValue(path, out GameObject prefab) || prefab == null)
        {
            prefab = Resources.Load<GameObject>(path);
            koPrefabCache[path] = prefab;
        }
        return prefab;
    }
    /// <summary>
    /// Spawns the winner clan's KO effect under koParent and returns how long the caller should
    /// wait: the effect's KODuration plus 1.55 s for most clans, 1.0 s for montana and 2.55 s for
    /// zenith. A codename without a case spawns nothing and returns 0. The winner card's own clan
    /// decides, not an infiltrated one.
    /// </summary>
    public float ShowKO(bool playerWon, CardPrefab winnerCard, CardPrefab loserCard)
    {
        switch (winnerCard.Card.Clan.GetCodename())
        {
            case "leader":       
                GameObject kgo = Instantiate(LoadKO("KOs/KO-Leader"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, kgo); return kgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "pussycats":             
                GameObject gogo = Instantiate(LoadKO("KOs/KO-Pussycats"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, gogo); return gogo.GetComponent<KOEffect>().KODuration + 1.55f;
            case "junkz":      
                GameObject jgo = Instantiate(LoadKO("KOs/KO-Junkz"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, jgo); return jgo.GetComponent<KOEffect>().KODuration + 1.55f;           
            case "allstars":
                GameObject agoGO = Instantiate(LoadKO("KOs/KO-AllStars"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, agoGO); return agoGO.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "oblivion": 
                GameObject ogo = Instantiate(LoadKO("KOs/KO-Oblivion"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, ogo); return ogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "sakrohm": 
                GameObject sgo = Instantiate(LoadKO("KOs/KO-Sakrohm"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, sgo); return sgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "paradox": 
                GameObject pgo = Instantiate(LoadKO("KOs/KO-Paradox"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, pgo); return pgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "montana":                     
                GameObject mgoGO = Instantiate(LoadKO("KOs/KO-Montana"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, mgoGO); return mgoGO.GetComponent<KOEffect>().KODuration + 1.0f;            
            case "sentinel":
                GameObject sentgo = Instantiate(LoadKO("KOs/KO-Sentinel"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, sentgo); return sentgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "cosmohnuts": 
                GameObject cogo = Instantiate(LoadKO("KOs/KO-Cosmohnuts"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, cogo); return cogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "hive": 
                GameObject egogo = Instantiate(LoadKO("KOs/KO-Hive"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, egogo); return egogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "komboka": 
                GameObject kogo = Instantiate(LoadKO("KOs/KO-Komboka"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, kogo); return kogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "vortex": 
                GameObject sogo = Instantiate(LoadKO("KOs/KO-Vortex"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, sogo); return sogo.GetComponent<KOEffect>().KODuration + 1.55f;           
            case "dominion":         
                GameObject dogo = Instantiate(LoadKO("KOs/KO-Dominion"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, dogo); return dogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "freaks": 
                GameObject fogo = Instantiate(LoadKO("KOs/KO-Freaks"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, fogo); return fogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "berzerk":                   
                GameObject bogo = Instantiate(LoadKO("KOs/KO-Berzerk"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, bogo); return bogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "frozn": 
                GameObject frgo = Instantiate(LoadKO("KOs/KO-Frozn"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, frgo); return frgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "huracan": 
                GameObject hogo = Instantiate(LoadKO("KOs/KO-Huracan"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, hogo); return hogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "nightmare":
                GameObject nogo = Instantiate(LoadKO("KOs/KO-Nightmare"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, nogo); return nogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "roots": 
                GameObject roogo = Instantiate(LoadKO("KOs/KO-Roots"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, roogo); return roogo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "uluwatu": 
                GameObject ulogo = Instantiate(LoadKO("KOs/KO-Uluwatu"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, ulogo); return ulogo.GetComponent<KOEffect>().KODuration + 1.55f;
            case "piranas":  
                GameObject pigo = Instantiate(LoadKO("KOs/KO-Piranas"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, pigo); return pigo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "riots":                   
                GameObject rgogo = Instantiate(LoadKO("KOs/KO-Riots"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, rgogo); return rgogo.GetComponent<KOEffect>().KODuration + 1.55f;
            case "raptors":
                GameObject rtgo = Instantiate(LoadKO("KOs/KO-Raptors"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, rtgo); return rtgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "ghostown":         
                GameObject gtgo = Instantiate(LoadKO("KOs/KO-Ghostown"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, gtgo); return gtgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "lajunta":
                GameObject ljgo = Instantiate(LoadKO("KOs/KO-LaJunta"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, ljgo); return ljgo.GetComponent<KOEffect>().KODuration + 1.55f;
            case "rescue": 
                GameObject rgo = Instantiate(LoadKO("KOs/KO-Rescue"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, rgo); return rgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "skeelz":                   
                GameObject skgo = Instantiate(LoadKO("KOs/KO-Skeelz"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, skgo); return skgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "oculus": 
                GameObject ocgo = Instantiate(LoadKO("KOs/KO-Oculus"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, ocgo); return ocgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "bangers": 
                GameObject bgo = Instantiate(LoadKO("KOs/KO-Bangers"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, bgo); return bgo.GetComponent<KOEffect>().KODuration + 1.55f;            
            case "fangpiclang":
                GameObject fpcgo = Instantiate(LoadKO("KOs/KO-FangPiClang"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, fpcgo); return fpcgo.GetComponent<KOEffect>().KODuration + 1.55f;
            case "tolvack":         
                GameObject tgo = Instantiate(LoadKO("KOs/KO-Tolvack"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, tgo); return tgo.GetComponent<KOEffect>().KODuration + 1.55f;
            case "jungo": 
                GameObject jugo = Instantiate(LoadKO("KOs/KO-Jungo"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, jugo); return jugo.GetComponent<KOEffect>().KODuration + 1.55f;
            case "gheist": 
                GameObject gogo2 = Instantiate(LoadKO("KOs/KO-Gheist"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, gogo2); return gogo2.GetComponent<KOEffect>().KODuration + 1.55f;
            case "uppers": 
                GameObject uogo = Instantiate(LoadKO("KOs/KO-Uppers"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, uogo); return uogo.GetComponent<KOEffect>().KODuration + 1.55f;           
            case "zenith": 
                GameObject zogo = Instantiate(LoadKO("KOs/KO-Zenith"), koParent, false);
                PlayKOAnim(playerWon, winnerCard, loserCard, zogo); return zogo.GetComponent<KOEffect>().KODuration + 2.55f; 
            default: 
                return 0f;
        }
    }

    /// <summary>
    /// Timeline: now, KO sorting and a "KO" text at the world origin; after 1 s the cards move;
    /// after 1.3 s the loser card is swapped for a snapshot sprite and the effect plays. The effect
    /// object is destroyed KODuration + 3 s after that.
    /// </summary>
    private void PlayKOAnim(bool playerWon, CardPrefab winnerCard, CardPrefab loserCard, GameObject ko)
    {
        RaiseKOSorting(ko);
        SpawnFadingTextFromWorldPosition("KO", true, TEXT_COLOR.HIT_LIFE, Vector3.zero, 0.8f, 4f, true);
        LeanTween.delayedCall(1f, () => {
            MoveCards(playerWon, winnerCard, loserCard);
        });
		LeanTween.delayedCall(1.3f, () => {
			loserCard.HideFury();

			// Puts the loser card's whole hierarchy, inactive children included, on layer 15
			// before the snapshot.
			foreach (Transform child in loserCard.GetComponentsInChildren<Transform>(true))
			{
				child.gameObject.layer = 15;
			}

			// The previous snapshot's texture and sprite are destroyed before being replaced, so
			// repeated KOs do not keep old textures alive.
			if (koLoserSprite != null)
			{
				Destroy(koLoserSprite.texture);
				Destroy(koLoserSprite);
			}
			
			koLoserSprite = GetCardAsSprite();
			loserCardSprite.sprite = koLoserSprite;
			// The snapshot and the effect are placed at the fight camera's x and z, each keeping
			// its own height.
			loserCardSprite.transform.position = new Vector3(Bs.FightCamera.transform.position.x, loserCardSprite.transform.position.y, Bs.FightCamera.transform.position.z);
			loserCardSprite.gameObject.SetActive(true);
			loserCard.gameObject.SetActive(false);
			ko.transform.position = new Vector3(Bs.FightCamera.transform.position.x, ko.transform.position.y, Bs.FightCamera.transform.position.z);

			KOEffect koEffect = ko.GetComponent<KOEffect>();
			// The second argument is true when the opponent won.
			koEffect.ShowEffect(loserCardSprite, !playerWon);
			Destroy(ko, koEffect.KODuration + 3f);
		});
    }

    /// <summary>
    /// The winner card slides off vertically, down when the player won and up otherwise; the loser
    /// moves under the fight camera at height 2 and tilts 90 degrees on X, all over 0.25 s.
    /// </summary>
    private void MoveCards(bool playerWon, CardPrefab winnerCard, CardPrefab loserCard)
    {
        winnerCard.MoveTo(new Vector3(winnerCard.transform.position.x, playerWon ? -500f : 500f), 0.25f, LeanTweenType.linear);
        loserCard.MoveTo(new Vector3(Bs.FightCamera.transform.position.x, 2, Bs.FightCamera.transform.position.z), 0.25f, LeanTweenType.linear);
        loserCard.RotateTo(new Vector3(90, 0, 0), 0.25f, 0f, LeanTweenType.linear);
    }

    /// <summary>
    /// Renders loserCardCamera into a 360 x 512 texture, reads it back into a Texture2D, turns
    /// key-coloured pixels transparent and wraps the result in a centre-pivoted sprite; the caller
    /// owns the texture and sprite.
    /// </summary>
    private Sprite GetCardAsSprite()
    {
        RenderTexture loserRenderTexture = StageRT(360, 512);
        loserCardCamera.gameObject.SetActive(true);
        loserCardCamera.transform.position = new Vector3(Bs.FightCamera.transform.position.x, loserCardCamera.transform.position.y, Bs.FightCamera.transform.position.z);
        AimStage(loserCardCamera, loserRenderTexture);
        loserCardCamera.Render();

        // ReadPixels reads from the active render texture, so it must be set before the read and
        // reset to null afterwards.
        RenderTexture.active = loserRenderTexture;

        Texture2D tempTexture = new Texture2D(360, 512, TextureFormat.RGBA32, false);
        tempTexture.ReadPixels(new Rect(0, 0, 360, 512), 0, 0);

        Color[] newColors = new Color[360 * 512];
        Color[] pixels = tempTexture.GetPixels();

        for (int i = 0; i < pixels.Length; i++)
        {
            // Pixels with red and blue above 0.99 and green below 0.01 become fully transparent;
            // all others are copied unchanged.
            if (pixels[i].r > 0.99f && pixels[i].g < 0.01f && pixels[i].b > 0.99f)
            {
                newColors[i] = new Color(0f, 0f, 0f, 0f);
            }
            else
            {
                newColors[i] = pixels[i];
            }
        }

        tempTexture.SetPixels(newColors);
        // Uploads without rebuilding mipmaps and drops the CPU copy, so the texture can no longer
        // be read back.
        tempTexture.Apply(false, true);

        RenderTexture.active = null;
        loserCardCamera.targetTexture = null;
        loserCardCamera.gameObject.SetActive(false);

        // The render texture is only needed for the read-back, so it is released and destroyed on
        // every call.
        loserRenderTexture.Release();
        Destroy(loserRenderTexture);

        return Sprite.Create(tempTexture, new Rect(0, 0, 360, 512), new Vector2(0.5f, 0.5f));
    }
    
    /// <summary>
    /// Shows one line every 4.2 s through delayed self-calls until the lines run out, each bubble
    /// lasting 4 s. A line whose card is not found, or with no HUD, is skipped but still waits
    /// before the next one.
    /// </summary>
    public void PlayDialog(CharacterDialogue dialog, int currentLine = 0)
    {
        if (dialog.Lines.Count <= currentLine)
        {
            return;
        }
        
        CharacterDialogueLine line = dialog.Lines[currentLine];
        CardPrefab dialogCard = BattleScene.Instance.GetCardByID(line.CharacterInBattleID);
        if (Hud != null && dialogCard != null)
        {
             Hud.ShowDialog(line.Text, dialogCard.transform.position,
                 dialogCard.CardInBattle.IsPlayerCard, 4f, null);
        }
        LeanTween.delayedCall(4.2f, () =>
        {
            PlayDialog(dialog, currentLine + 1);
        });
    }

    /// <summary>
    /// Thin forwarders to AbilityFeedbackHandler used by the requirement and min/max checks above.
    /// </summary>
    private static class Rules
    {
        public static bool IsAbilityRequirementsMet(Battle battle, int infiltratedClanID, bool isPlayerAbility, AbilityData abilityData, int pillzPlayed)
        {
            return AbilityFeedbackHandler.IsAbilityRequirementsMet(battle, infiltratedClanID, isPlayerAbility, abilityData, pillzPlayed);
        }

        public static bool HasCancelMinMaxAbility(PlayerInBattle player)
        {
            return AbilityFeedbackHandler.HasCancelMinMaxAbility(player);
        }
    }

    /// <summary>
    /// Card regions ShineCorners can measure for a highlight.
    /// </summary>
    public enum CardPart
    {
        Ability = 0,
        Bonus = 1,
        Stars = 2,
        Clan = 3,
    }

    /// <summary>
    /// Aliases compare equal to the value they name, so DEC and DECREASE are the same colour and a
    /// switch cannot list both.
    /// </summary>
    public enum TEXT_COLOR
    {
        NORMAL = 0,
        DECREASE = 1,
        INCREASE = 2,
        HIT_LIFE = 3,
        POISON = 4,
        PERFECT = 5,
        // The HUD's names: the same colours, then its own.
        DEC = DECREASE, INC = INCREASE, HIT = HIT_LIFE, DAMAGE = HIT_LIFE, RED = DECREASE, GREEN = INCREASE,
        HEAL = 6, ATTACK = 7, CURSE = 8, PINK = 9, DIAMOND_GREEN = 10, DIAMOND_RED = 11,
    }
}
