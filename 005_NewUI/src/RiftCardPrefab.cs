/*
 * Drives one card's visuals in the rift board: its frame, illustration and background materials,
 * name, power, level stars, rarity badge, stage-modifier tag, and every tween-based animation.
 * SetCard stores the card data and calls CheckForEffects. On the first sight of a character it
 * rebuilds the whole card; on later updates of the same character it compares against the cached
 * level and power and plays a level or power animation instead. Most motion is applied to the
 * first child, the "body", so the root can keep its slot position. The hover and select tween IDs
 * and the isAnimating flag are shared by every animation so that hover effects do not fight
 * scripted motion.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using TMPro;

public class RiftCardPrefab : MonoBehaviour
{
    /// <summary>
    /// Cached character, level and power from the previous SetCard; -1 means nothing has been shown
    /// yet, so the next update does a full refresh instead of a diff animation.
    /// </summary>
    int oldCharID = -1;
    int oldLevel = -1;
    int oldPower = -1;
    /// <summary>
    /// Negative until GrowInfoBand first runs; that first run captures the authored text, plate and
    /// slot layout so later calls can always restore it.
    /// </summary>
    float authoredInfoHeight = -1f;
    /// <summary>
    /// LeanTween unique IDs of the running hover and select moves, or -1; they are kept so a new
    /// move can cancel the old one before starting.
    /// </summary>
    int hoverTweenID = -1;
    int selectTweenID = -1;

    [Header("Cards infos")]
    [SerializeField] TextMeshPro nameText;
    [SerializeField] SpriteRenderer raritySprite;
    [SerializeField] TextMeshPro powerText;
    [SerializeField] SpriteRenderer pillzSpriteRenderer;
    /// <summary>
    /// Expected to hold at least five renderers; RefreshInfos leaves the stars untouched when fewer
    /// are assigned.
    /// </summary>
    [SerializeField] List<SpriteRenderer> stars;
    /// <summary>
    /// Sprite drawn for levels the card has but cannot use because of a stage downgrade; see
    /// RefreshInfos.
    /// </summary>
    [SerializeField] Sprite starMalus;

    [Header("Cards shape")]
    [SerializeField] GameObject cardShape;

    [Header("Illustration materials")]
    [SerializeField] Material characterMat;
    [SerializeField] Material prismaticCharacterMat;
    [SerializeField] Material uniqueCharacterMat;

    [Header("Cards factions")]
    [SerializeField] Material guardianMat;
    [SerializeField] Material urbanMat;
    [SerializeField] Material activistMat;
    [SerializeField] Material psychoMat;
    [SerializeField] Material supernaturalMat;
    [SerializeField] Material technophileMat;
    [SerializeField] Material leaderMat;
    [SerializeField] Material oculusMat;

    [Header("Cards factions prismatic")]
    [SerializeField] Material guardianMatPrismatic;
    [SerializeField] Material urbanMatPrismatic;
    [SerializeField] Material activistMatPrismatic;
    [SerializeField] Material psychoMatPrismatic;
    [SerializeField] Material supernaturalMatPrismatic;
    [SerializeField] Material technophileMatPrismatic;
    [SerializeField] Material leaderMatPrismatic;
    [SerializeField] Material oculusMatPrismatic;

    [Header("Cards factions backgrounds")]
    [SerializeField] Material normalBackgroundMat;
    [SerializeField] Material leaderBackgroundMat;
    [SerializeField] Material normalBackgroundMatPrismatic;
    [SerializeField] Material goldenBackgroundMat;
    [SerializeField] Material sapphireBackgroundMat;
    [SerializeField] Material frostBackgroundMat;
    [SerializeField] Material wonderBackgroundMat;
    [SerializeField] Material andromedaBackgroundMat;
    [SerializeField] Material knightBackgroundMat;
    [SerializeField] Material voidBackgroundMat;

    [Header("Card rarities")]
    [SerializeField] Sprite[] rarities;

    [Header("VFX")]
    [SerializeField] GameObject playerHitCardVFX;
    [SerializeField] GameObject opponentHitCardVFX;
    [SerializeField] GameObject levelUpCardVFX;
    [SerializeField] GameObject glowCardVFX;
    [SerializeField] GameObject powerUpVFX;
    [SerializeField] GameObject factionVFX;

    [Header("Bonus")]
    [SerializeField] TextMeshPro infoText;
    [SerializeField] SpriteRenderer slotSprite;

    [Header("Effects Prefabs")]
    [SerializeField] bool shouldPlayOpponentVortexSound;
    [SerializeField] GameObject portalEffectPrefab;

    [Header("Particles FXs")]
    [SerializeField] GameObject knightBlazeParticles;
    [SerializeField] GameObject andromedaParticles;
    [SerializeField] GameObject voidParticles;

    /// <summary>
    /// Multipliers for the authored info-text height: 1.25 for a normal terrain tag and 2.8 when a
    /// leader bonus is shown.
    /// </summary>
    const float INFO_HEIGHT_GROW = 1.25f;
    const float BONUS_HEIGHT_GROW = 2.8f;
    const float BONUS_FONT_MAX = 23f;
    const float BONUS_FONT_MIN = 10f;
    const float BONUS_SIDE_MARGIN = 0.6f;
    /// <summary>
    /// The plate is made 3.4 times taller when a bonus is shown, and 1.35 is the Y scale the plate
    /// pop-in tween ends at; GrowInfoBand uses both to place the enlarged plate.
    /// </summary>
    const float BONUS_PLATE_GROW = 3.4f;
    const float BONUS_PLATE_TWEEN_SCALE_Y = 1.35f;
    /// <summary>
    /// Value written to the shader's GUI z-test property; 8 matches Unity's CompareFunction.Always,
    /// so the bonus text and plate draw regardless of depth.
    /// </summary>
    const float Z_TEST_ALWAYS = 8f;

    /// <summary>
    /// Colour the power number flashes to while a gain is being counted up.
    /// </summary>
    static readonly Color PowerGainGold = new Color(1f, 0.85f, 0.1f, 1f);

    /// <summary>
    /// Authored layout values captured once by GrowInfoBand and restored whenever the band returns
    /// to non-bonus mode.
    /// </summary>
    float authoredPlateScaleY;
    float authoredFontMax, authoredFontMin;
    Vector4 authoredMargin;
    SpriteRenderer infoPlate;
    SpriteDrawMode authoredPlateMode;
    Vector2 authoredPlateSize;
    Vector3 authoredPlatePos;
    /// <summary>
    /// The bonus materials are created by this component on first use and destroyed in OnDestroy;
    /// the authored ones are the shared assets and are only reassigned.
    /// </summary>
    Material infoTextBonusMaterial, infoTextAuthoredMaterial;
    Material infoPlateBonusMaterial, infoPlateAuthoredMaterial;

    int currentCharacterID;
    public int CurrentCharacterID { get { return currentCharacterID; } }

    RiftCard card;
    public RiftCard Card { get { return card; } }
    public Renderer ShapeRenderer { get { return cardShape != null ? cardShape.GetComponent<Renderer>() : null; } }
    bool inPlayerHand;
    public bool InPlayerHand { get { return inPlayerHand; } set { inPlayerHand = value; } }
    /// <summary>
    /// Set by ShowTerrainModifier when a swap-disabling stage variable targets this card's slot.
    /// </summary>
    bool noSwitch;
    public bool NoSwitch { get { return noSwitch; } }
    bool isGlowing;
    public bool IsGlowing { get { return isGlowing; } }

    bool isInfoCard = false;
    /// <summary>
    /// True while a scripted animation owns the body; OnHover and OnUnhover do nothing while it is
    /// set.
    /// </summary>
    bool isAnimating = false;

    /// <summary>
    /// Remembered so the power animations can return the power text to green or red after flashing
    /// it.
    /// </summary>
    bool hasPowerBonus;
    bool hasPowerMalus;

    public void SetCard(RiftCard c, bool isInfo = false, bool delayLeaderPower = false)
    {
        // Info cards reset the cached values, so CheckForEffects always takes the full-refresh
        // path for them and never plays a diff animation.
        isInfoCard = isInfo;
        card = c;
        if (isInfoCard) { oldCharID = -1; oldLevel = -1; oldPower = -1; }
        currentCharacterID = card.CharacterID;
        
        // Keeps this card's place among its siblings equal to its board position.
        transform.SetSiblingIndex(c.Position);

        // The effects check has to run before the faction check, because it is the step that
        // refreshes the shape and the terrain tag.
        CheckForEffects(delayLeaderPower);
        CheckForFactionFX();
    }

    void CheckForEffects(bool delayLeaderPower = false)
    {
        // Diff path: only when something was shown before and it is the same character. A
        // different character, or the first call, falls through to the full rebuild below.
        if (oldLevel > -1 && oldCharID == card.CharacterID)
        {
            bool isLevelAnim = false;
            // A level change takes priority: for example, an old level of 2 and a displayed level
            // of 3 plays LevelUpAnim, and any power change in the same update is not animated
            // separately.
            if (oldLevel < DisplayedLevel())
            {
                isLevelAnim = true;
                LevelUpAnim();
            }
            else if (oldLevel > DisplayedLevel())
            {
                isLevelAnim = true;
                LevelDownAnim();
            }

            if (!isLevelAnim)
            {
                // Power rose with no level change; leaders may have their dedicated animation
                // skipped.
                if (oldPower < card.Power)
                {
                    bool skipFirstPowerAnim = false;
                    if (card.IsLeader && RiftMng.Instance != null)
                    {
                        // Leader's power is increased by 1 in normal mode, but by 10 in prismatic mode
                        if (oldPower + (RiftMng.Instance.CurrentRift.PrismaticMode ? 10 : 1) == card.Power)
                        {
                            // If leader's power is increased by just 1 from its last update, it means the leader power increased due to its own level up. Thus, skipping the dedicated anims.
                            skipFirstPowerAnim = true;
                        }
                    }
                    PowerUpAnim(skipFirstPowerAnim, delayLeaderPower);
                }
                else if (oldPower > card.Power)
                    PowerDownAnim(delayLeaderPower);
            }

            // The cache is updated on every diff pass, whether or not an animation played, so the
            // next SetCard compares against these values.
            oldPower = card.Power;
            oldLevel = DisplayedLevel();

            return;
        }

        else
        {
            // Full rebuild: cache the current values, then redraw shape, texts, stars, rarity,
            // illustration and the terrain tag.
            oldCharID = card.CharacterID;
            oldLevel = DisplayedLevel();
            oldPower = card.Power;

            RefreshShape();
            RefreshInfos(false);
            RefreshRarity();
            RefreshPicture();

            ShowTerrainModifier();
        }
    }

    /// <summary>
    /// Resizes the info text band and its plate. Bonus mode uses larger fonts, side margins, taller
    /// sizes and always-on-top materials; non-bonus mode restores the captured authored values. The
    /// grow factor multiplies the authored height, never the current one, so repeated calls do not
    /// compound.
    /// </summary>
    void GrowInfoBand(float grow = INFO_HEIGHT_GROW, bool bonus = false)
    {
        if (infoText == null) return;
        RectTransform rt = infoText.rectTransform;
        // First call only: the authored values are read here, so any layout change made before
        // this point would be captured as the authored one.
        if (authoredInfoHeight < 0f)
        {
            authoredInfoHeight = rt.sizeDelta.y;
            authoredPlateScaleY = slotSprite != null ? slotSprite.transform.localScale.y : 0f;
            authoredFontMax = infoText.fontSizeMax;
            authoredFontMin = infoText.fontSizeMin;
            authoredMargin = infoText.margin;
            infoTextAuthoredMaterial = infoText.fontSharedMaterial;
            // The plate is taken to be a SpriteRenderer on the text's parent; without one, only
            // the text and slot sprite are resized.
            infoPlate = infoText.transform.parent.GetComponent<SpriteRenderer>();
            if (infoPlate != null)
            {
                authoredPlateMode = infoPlate.drawMode;
                authoredPlateSize = infoPlate.size;
                authoredPlatePos = infoPlate.transform.localPosition;
                infoPlateAuthoredMaterial = infoPlate.sharedMaterial;
            }
        }
        infoText.fontSizeMax = bonus ? BONUS_FONT_MAX : authoredFontMax;
        infoText.fontSizeMin = bonus ? BONUS_FONT_MIN : authoredFontMin;
        // In bonus mode only the left and right margins change; the top and bottom margins keep
        // their authored values.
        infoText.margin = bonus ? new Vector4(BONUS_SIDE_MARGIN, authoredMargin.y, BONUS_SIDE_MARGIN, authoredMargin.w) : authoredMargin;
        // The bonus text material is cloned from the authored one only once and then reused.
        if (bonus && infoTextBonusMaterial == null)
        {
            infoTextBonusMaterial = new Material(infoTextAuthoredMaterial);
            infoTextBonusMaterial.SetFloat("unity_GUIZTestMode", Z_TEST_ALWAYS);
        }
        infoText.fontSharedMaterial = bonus ? infoTextBonusMaterial : infoTextAuthoredMaterial;
        if (infoPlate != null)
        {
            if (bonus && infoPlateBonusMaterial == null)
            {
                infoPlateBonusMaterial = new Material(Shader.Find("UI/Default"));
                infoPlateBonusMaterial.SetFloat("unity_GUIZTestMode", Z_TEST_ALWAYS);
                // One render-queue step below the bonus text, so the plate is drawn first and the
                // text stays on top of it.
                infoPlateBonusMaterial.renderQueue = infoTextBonusMaterial.renderQueue - 1;
            }
            infoPlate.sharedMaterial = bonus ? infoPlateBonusMaterial : infoPlateAuthoredMaterial;
            if (bonus)
            {
                // Sliced mode lets the plate grow taller without stretching its borders.
                infoPlate.drawMode = SpriteDrawMode.Sliced;
                infoPlate.size = new Vector2(authoredPlateSize.x, authoredPlateSize.y * BONUS_PLATE_GROW);
                // Moves the taller plate down by half of 2.4 times its height at the 1.35 tween
                // scale; an authored height of 1 gives a shift of 1.62.
                float shift = 2.4f * authoredPlateSize.y * BONUS_PLATE_TWEEN_SCALE_Y * 0.5f;
                infoPlate.transform.localPosition = authoredPlatePos + new Vector3(0f, -shift, 0f);
            }
            else
            {
                infoPlate.drawMode = authoredPlateMode;
                infoPlate.size = authoredPlateSize;
                infoPlate.transform.localPosition = authoredPlatePos;
            }
        }
        // Example: an authored height of 4 becomes 5 for a terrain tag and 11.2 for a leader
        // bonus.
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, authoredInfoHeight * grow);
        if (slotSprite != null)
        {
            Vector3 s = slotSprite.transform.localScale;
            // The slot sprite's Y scale follows the same factor as the text height.
            slotSprite.transform.localScale = new Vector3(s.x, authoredPlateScaleY * grow, s.z);
        }
    }

    void OnDestroy()
    {
        // Clears any tag the HUD shows for this card, then releases the materials this component
        // created; the authored shared materials are not destroyed.
        if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.RemoveCardTag(transform);
        if (infoTextBonusMaterial != null) Destroy(infoTextBonusMaterial);
        if (infoPlateBonusMaterial != null) Destroy(infoPlateBonusMaterial);
    }

    /// <summary>
    /// Shows the leader-bonus description in the enlarged info band.
    /// </summary>
    public void ShowBonus()
    {
        GrowInfoBand(BONUS_HEIGHT_GROW, true);
        bool alreadyShown = infoText.transform.parent.gameObject.activeSelf;
        infoText.transform.parent.gameObject.SetActive(true);

        // The pop-in from zero scale plays only when the plate was hidden, so calling this again
        // does not replay it.
        if (!alreadyShown)
        {
            infoText.transform.parent.localScale = Vector3.zero;
            LeanTween.scale(infoText.transform.parent.gameObject,
                            new Vector3(1.45f, BONUS_PLATE_TWEEN_SCALE_Y, 22f), 0.25f).setEase(LeanTweenType.easeOutBack);
        }

        // The last argument is true when the card has a non-empty State.
        RiftConfig.GetLeaderSkillDescriptionInTranslatable(RiftMng.Instance.GetLeaderBonus(card.CharacterID), infoText.GetComponent<Translatable>(), !string.IsNullOrEmpty(card.State));
    }

    /// <summary>
    /// Hides both the info plate and the slot sprite but leaves the band's size as it is.
    /// </summary>
    public void HideBonus()
    {
        infoText.transform.parent.gameObject.SetActive(false);

        slotSprite.gameObject.SetActive(false);
    }

    /// <summary>
    /// Rebuilds the terrain tag and the power colour from the stage variables that target this
    /// card's position and side. With a HUD present, the tag is handed to the HUD and the on-card
    /// plate stays hidden; otherwise the text is written on the card plate itself.
    /// </summary>
    public void ShowTerrainModifier()
    {
        // Resets the band to normal size and the power text to white before the stage is scanned,
        // so a previous bonus layout or colour does not carry over.
        GrowInfoBand(INFO_HEIGHT_GROW, false);
        powerText.color = Color.white;

        // Info cards stop here and never show stage modifiers.
        if (isInfoCard) return;

        noSwitch = false;
        hasPowerBonus = false; hasPowerMalus = false;

        bool hasModifier = false;

        foreach (RiftStageVariableSet set in RiftMng.Instance.CurrentRift.Stage.StageVariablesSets)
        {
            foreach (RiftStageVariable variable in set.StageVariables)
            {
                // A variable applies only when both its position and the side it affects (player
                // or opponent) match this card.
                if (variable.Position == card.Position && variable.AffectsPlayer == inPlayerHand)
                {
                    hasModifier = true;
                    NewUI.IRiftHud sHud = NewUI.RiftHud.Current;
                    RiftConfig.STAGE_VARIABLE sv = (RiftConfig.STAGE_VARIABLE)variable.ID;
                    if (sHud != null)
                    {
                        infoText.transform.parent.gameObject.SetActive(false);
                        slotSprite.gameObject.SetActive(false);
                        sHud.SetCardTag(transform, infoText.transform.parent, T._(RiftConfig.GetStageVariableDescription(sv, variable.Intensity)), TagKind(sv, variable.Intensity));
                    }
                    else
                    {
                        bool tagAlreadyShown = infoText.transform.parent.gameObject.activeSelf;
                        infoText.transform.parent.gameObject.SetActive(true);
                        slotSprite.gameObject.SetActive(true);
                        // Clears the text now and fills in the translated description after 0.1 s,
                        // once the pop-in has begun.
                        infoText.GetComponent<Translatable>()
                                    .X_Start("")
                                    .Translate();
                        if (!tagAlreadyShown)
                        {
                            infoText.transform.parent.localScale = Vector3.zero;
                            LeanTween.scale(infoText.transform.parent.gameObject,
                                            new Vector3(1.45f, BONUS_PLATE_TWEEN_SCALE_Y, 22f), 0.25f).setEase(LeanTweenType.easeOutBack);
                        }
                        LeanTween.delayedCall(0.1f, () => infoText.GetComponent<Translatable>()
                                                                     .T_Start(RiftConfig.GetStageVariableDescription((RiftConfig.STAGE_VARIABLE)variable.ID, variable.Intensity))
                                                                     .Translate());
                    }

                    if (variable.ID == (int)RiftConfig.STAGE_VARIABLE.DISABLE_SWAP)
                    {
                        noSwitch = true;
                    }

                    // The power colour and the bonus or malus flags change only when the card is
                    // not pickable.
                    if (!card.Pickable)
                    {
                        if (variable.ID == (int)RiftConfig.STAGE_VARIABLE.POWER_BONUS)
                        {
                            powerText.color = Color.green;
                            hasPowerBonus = true;
                        }
                        else if (variable.ID == (int)RiftConfig.STAGE_VARIABLE.POWER_MALUS)
                        {
                            powerText.color = Color.red;
                            hasPowerMalus = true;
                        }
                    }
                }
            }
        }

        // Without a matching variable, both the on-card plate and any HUD tag are removed.
        if (!hasModifier)
        {
            infoText.transform.parent.gameObject.SetActive(false);
            slotSprite.gameObject.SetActive(false);
            if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.RemoveCardTag(transform);
        }
    }

    /// <summary>
    /// Groups stage variables into bonus, malus or neutral tag styles for the HUD. COLUMN_BONUS
    /// depends on its sign: an intensity of -2 is a malus and 3 is a bonus. Any variable not listed
    /// is neutral.
    /// </summary>
    static NewUI.CardTagKind TagKind(RiftConfig.STAGE_VARIABLE v, int intensity)
    {
        switch (v)
        {
            case RiftConfig.STAGE_VARIABLE.POWER_BONUS:
            case RiftConfig.STAGE_VARIABLE.ROW_BONUS:
            case RiftConfig.STAGE_VARIABLE.TURN_WON_BONUS:
                return NewUI.CardTagKind.Bonus;
            case RiftConfig.STAGE_VARIABLE.POWER_MALUS:
            case RiftConfig.STAGE_VARIABLE.DISABLE_PLAY_ON:
            case RiftConfig.STAGE_VARIABLE.FORCE_DEFENSE_MODE:
            case RiftConfig.STAGE_VARIABLE.ONE_POINT_ALWAYS:
            case RiftConfig.STAGE_VARIABLE.DOWNGRADE:
            case RiftConfig.STAGE_VARIABLE.OPPONENT_BONUS:
                return NewUI.CardTagKind.Malus;
            case RiftConfig.STAGE_VARIABLE.COLUMN_BONUS:
                return intensity < 0 ? NewUI.CardTagKind.Malus : NewUI.CardTagKind.Bonus;
            default:
                return NewUI.CardTagKind.Neutral;
        }
    }

    /// <summary>
    /// Level shown on the card. If the card carries a level without stage malus, its Level is
    /// already the reduced one and is only raised to MinLevel. Otherwise the downgrade is
    /// subtracted here: Level 4 with a malus of 2 shows level 2.
    /// </summary>
    int DisplayedLevel()
    {
        if (!isInfoCard && card.HasLevelWithoutStageMalus)
            return Mathf.Max(card.Level, card.MinLevel);

        return card.Level - GetLevelMalus();
    }

    /// <summary>
    /// Highest star that counts as owned; stars above DisplayedLevel and up to this value are drawn
    /// as malus stars.
    /// </summary>
    int MalusTopLevel()
    {
        if (!isInfoCard && card.HasLevelWithoutStageMalus)
            return Mathf.Max(card.LevelWithoutStageMalus, DisplayedLevel());

        return card.Level;
    }

    /// <summary>
    /// Returns the reduction from the first DOWNGRADE variable found on this card's slot and side,
    /// capped so the card never goes below MinLevel. Example: Level 4, MinLevel 2 and intensity 3
    /// gives 4 - 3 = 1, which is below 2, so it returns 2.
    /// </summary>
    public int GetLevelMalus()
    {
        if (isInfoCard) return 0;

        foreach (RiftStageVariableSet set in RiftMng.Instance.CurrentRift.Stage.StageVariablesSets)
        {
            foreach (RiftStageVariable variable in set.StageVariables)
            {
                if (variable.Position == card.Position && variable.AffectsPlayer == inPlayerHand && variable.ID == (int)RiftConfig.STAGE_VARIABLE.DOWNGRADE)
                {
                    if (card.Level - variable.Intensity < card.MinLevel) return card.Level - card.MinLevel;
                    return variable.Intensity;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Estimates the level before stage downgrades. It uses the card's own value when one exists
    /// and the plain Level for info cards or when no stage is loaded; otherwise it adds every
    /// matching DOWNGRADE intensity and caps the sum at MaxLevel. Example: Level 2 with intensities
    /// 1 and 2 and MaxLevel 5 gives 5.
    /// </summary>
    public int GetLevelWithoutStageMalus()
    {
        if (!isInfoCard && card.HasLevelWithoutStageMalus)
            return card.LevelWithoutStageMalus;

        if (isInfoCard || RiftMng.Instance == null || RiftMng.Instance.CurrentRift == null || RiftMng.Instance.CurrentRift.Stage == null)
            return card.Level;

        int maxMalus = 0;
        foreach (RiftStageVariableSet set in RiftMng.Instance.CurrentRift.Stage.StageVariablesSets)
        {
            foreach (RiftStageVariable variable in set.StageVariables)
            {
                if (variable.Position == card.Position && variable.AffectsPlayer == inPlayerHand && variable.ID == (int)RiftConfig.STAGE_VARIABLE.DOWNGRADE)
                    maxMalus += variable.Intensity;
            }
        }

        return Mathf.Min(card.Level + maxMalus, card.MaxLevel);
    }

    /// <summary>
    /// Writes the name, power and stars. With delayLeaderPower on a leader whose power increase is
    /// unlocked, the power shown is one step lower (1, or 10 in prismatic mode), and PowerUpAnim
    /// runs a second later to reveal the real value.
    /// </summary>
    public void RefreshInfos(bool delayLeaderPower = false)
    {
        nameText.text = card.Name;
        
        if (card.IsLeader && delayLeaderPower && RiftMng.Instance != null && RiftMng.Instance.IsLeaderPowerIncreaseUnlocked())
        {
            // Leader's power is increased by 1 in normal mode, but by 10 in prismatic mode
            LeanTween.delayedCall(1f, () => {
                // Safety check : will apply if there is still a card in the slot (avoid exception if refreshing at the end of the match)
                if (this != null && gameObject != null && card != null)
                {
                    PowerUpAnim();
                }
            });
            // A power of zero or less is shown as an empty string, here and in the branch below.
            powerText.text = card.Power > 0 ? (card.Power - (RiftMng.Instance.CurrentRift.PrismaticMode ? 10 : 1)).ToString() : "";
        }
        else
        {
            powerText.text = card.Power > 0 ? card.Power.ToString() : "";
        }

        int shown = DisplayedLevel();
        int top = MalusTopLevel();
        // Example: shown 2, top 4 and MaxLevel 5 gives stars 1 and 2 filled, stars 3 and 4 as
        // malus stars, star 5 off, and all five visible. A star whose index is above MaxLevel is
        // hidden.
        if (stars.Count < 5) { return; }
        for (int i = 1; i <= 5; i++)
        {
            bool filled = i <= top;
            stars[i - 1].sprite = filled ? CommonAssetsMng.Instance.GetStarSprite(card.Rarity, card.State) : CommonAssetsMng.Instance.GetStarOffSprite();
            stars[i - 1].material = filled ? CommonAssetsMng.Instance.GetStarMaterial(card.State) : CommonAssetsMng.Instance.GetStarMaterial("");
            // The malus sprite overrides the filled sprite chosen just above for the levels lost
            // to the stage.
            if (i > shown && i <= top)
            {
                stars[i - 1].sprite = starMalus;
                stars[i - 1].material = CommonAssetsMng.Instance.GetStarMaterial("");
            }
            stars[i - 1].gameObject.SetActive(card.MaxLevel >= i);
        }
    }

    /// <summary>
    /// Leader and oculus checks come before the rarity switch, so those cards always get their own
    /// badge; a rarity not listed in the switch keeps the previous sprite.
    /// </summary>
    public void RefreshRarity()
    {
        if (card.IsLeader)
        {
            raritySprite.sprite = rarities[5];
            return;
        }

        if (card.IsOculus)
        {
            raritySprite.sprite = rarities[6];
            return;
        }

        switch (card.Rarity)
        {
            case RarityConfig.RARITIES.COMMON:
                raritySprite.sprite = rarities[0];
                break;
            case RarityConfig.RARITIES.RARE:
                raritySprite.sprite = rarities[1];
                break;
            case RarityConfig.RARITIES.EPIC:
                raritySprite.sprite = rarities[2];
                break;
            case RarityConfig.RARITIES.LEGENDARY:
                raritySprite.sprite = rarities[3];
                break;
            case RarityConfig.RARITIES.MYTHIC:
                raritySprite.sprite = rarities[4];
                break;
        }
    }

    /// <summary>
    /// Sets the renderer's material slots: slot 1 is chosen by faction or card type, slot 3 is the
    /// background, and slot 2 is the illustration material. Each slot uses the prismatic variant
    /// whenever State is non-empty.
    /// </summary>
    public void RefreshShape()
    {
        // Unity returns the renderer's materials as an array; changes to it only take effect when
        // the array is assigned back at the end.
        Material[] mats = cardShape.GetComponent<Renderer>().materials;

        if (card.IsLeader)
        {
            mats[1] = string.IsNullOrEmpty(card.State) ? leaderMat : leaderMatPrismatic;
            mats[3] = string.IsNullOrEmpty(card.State) ? leaderBackgroundMat : knightBackgroundMat;
        }
        else if (card.IsOculus)
        {
            mats[1] = string.IsNullOrEmpty(card.State) ? oculusMat : oculusMatPrismatic;
            mats[3] = string.IsNullOrEmpty(card.State) ? leaderBackgroundMat : voidBackgroundMat;
        }
        else
        {
            // A faction not listed here keeps whatever materials the renderer already had in slots
            // 1 and 3.
            switch (card.FactionID)
            {
                case (int)RiftConfig.FACTION.LEADER:
                    mats[1] = string.IsNullOrEmpty(card.State) ? leaderMat : leaderMatPrismatic;
                    mats[3] = string.IsNullOrEmpty(card.State) ? leaderBackgroundMat : knightBackgroundMat;
                    break;
                case (int)RiftConfig.FACTION.GUARDIAN:
                    mats[1] = string.IsNullOrEmpty(card.State) ? guardianMat : guardianMatPrismatic;
                    mats[3] = string.IsNullOrEmpty(card.State) ? normalBackgroundMat : normalBackgroundMatPrismatic;
                    break;
                case (int)RiftConfig.FACTION.URBAN:
                    mats[1] = string.IsNullOrEmpty(card.State) ? urbanMat : urbanMatPrismatic;
                    mats[3] = string.IsNullOrEmpty(card.State) ? normalBackgroundMat : normalBackgroundMatPrismatic;
                    break;
                case (int)RiftConfig.FACTION.ACTIVIST:
                    mats[1] = string.IsNullOrEmpty(card.State) ? activistMat : activistMatPrismatic;
                    mats[3] = string.IsNullOrEmpty(card.State) ? normalBackgroundMat : normalBackgroundMatPrismatic;
                    break;
                case (int)RiftConfig.FACTION.COWBOY:
                    mats[1] = string.IsNullOrEmpty(card.State) ? psychoMat : psychoMatPrismatic;
                    mats[3] = string.IsNullOrEmpty(card.State) ? normalBackgroundMat : normalBackgroundMatPrismatic;
                    break;
                case (int)RiftConfig.FACTION.SENTINEL:
                    mats[1] = string.IsNullOrEmpty(card.State) ? supernaturalMat : supernaturalMatPrismatic;
                    mats[3] = string.IsNullOrEmpty(card.State) ? normalBackgroundMat : normalBackgroundMatPrismatic;
                    break;
                case (int)RiftConfig.FACTION.TECHNOPHILE:
                    mats[1] = string.IsNullOrEmpty(card.State) ? technophileMat : technophileMatPrismatic;
                    mats[3] = string.IsNullOrEmpty(card.State) ? normalBackgroundMat : normalBackgroundMatPrismatic;
                    break;
            }
        }
        
        //Special backgrounds
        if (card.IsMeteora && card.State.Equals("p"))
        {
            mats[3] = andromedaBackgroundMat;
        }
        else if (card.Rarity == RarityConfig.RARITIES.LEGENDARY && card.State.Equals("p"))
        {
            mats[3] = goldenBackgroundMat;
        }
        else if (card.Rarity == RarityConfig.RARITIES.LEGENDARY && card.State.Equals("m1"))
        {
            mats[3] = sapphireBackgroundMat;
        }
        else if (card.Rarity == RarityConfig.RARITIES.LEGENDARY && card.State.Equals("m2"))
        {
            mats[3] = frostBackgroundMat;
        }
        else if (card.Rarity == RarityConfig.RARITIES.LEGENDARY && card.State.Equals("m3"))
        {
            mats[3] = wonderBackgroundMat;
        }

        //Special card types
        if (card.State.Equals("m1") || card.State.Equals("m2") || card.State.Equals("m3") || (card.State.Equals("p") && (card.Rarity == RarityConfig.RARITIES.LEGENDARY || card.IsLeader || card.IsMeteora || card.IsOculus)))
        {
            mats[2] = uniqueCharacterMat;
        }
        else
        {
            mats[2] = card.State.Equals("p") ? prismaticCharacterMat : characterMat;
        }

        //Special card particles
        if (knightBlazeParticles != null)
        {
            knightBlazeParticles.SetActive(card.State.Equals("p") && card.IsLeader);
        }
        if (andromedaParticles != null)
        {
            andromedaParticles.SetActive(card.State.Equals("p") && card.IsMeteora);
        }
        if (voidParticles != null)
        {
            voidParticles.SetActive(card.State.Equals("p") && card.IsOculus);
        }

        cardShape.GetComponent<Renderer>().materials = mats;
    }

    /// <summary>
    /// Fetches card data and then loads the illustration asynchronously. The URL is built from the
    /// displayed level, so a downgraded card loads the art for its reduced level. The two flags are
    /// true when State is "i" or "rp".
    /// </summary>
    public void RefreshPicture()
    {
        CardsDB.Instance.GetCardData(card.CharacterID, (data) =>
        {
            TextureAPI.LoadTexture(gameObject, GameMng.Instance.ClientParameters.GetSetCharacterURL(data, DisplayedLevel(), card.State != null && card.State.Equals("i"), card.State != null && card.State.Equals("rp")), (texture) =>
            {
                // The texture can arrive after the card was destroyed; in that case it is dropped.
                if (this != null)
                {
                    SetTexture(texture);
                }
            });
        });
    }

    /// <summary>
    /// Hides the illustration by setting alpha to 0, assigns the new texture, then fades alpha back
    /// to 1 over 0.25 s, so a swap never shows a half-loaded image.
    /// </summary>
    void SetTexture(Texture texture)
    {
        cardShape.GetComponent<Renderer>().materials[2].SetFloat("_Alpha", 0f);
        if (card.State.Equals("p") || card.State.Equals("m1") || card.State.Equals("m2") || card.State.Equals("m3"))
        {
            cardShape.GetComponent<Renderer>().materials[2].SetTexture("_Character_Texture", texture);
            LeanTween.value(cardShape, (value) =>
            {
                cardShape.GetComponent<Renderer>().materials[2].SetFloat("_Alpha", value);
            }, 0f, 1f, 0.25f);
        }
        else
        {
            cardShape.GetComponent<Renderer>().materials[2].SetTexture("_Character_Texture", texture);
            LeanTween.value(cardShape, (value) =>
            {
                cardShape.GetComponent<Renderer>().materials[2].SetFloat("_Alpha", value);
            }, 0f, 1f, 0.25f);
        }
    }

    /// <summary>
    /// Forwards clicks to the scene, if one exists, which decides what a click on this card means.
    /// </summary>
    public void OnClick()
    {
        if (RiftScene.Instance != null)
            RiftScene.Instance.OnCardClicked(this);
    }

    /// <summary>
    /// Moves the body to local z -1 over 0.15 s; any earlier hover tween is cancelled first so the
    /// two moves never overlap.
    /// </summary>
    public void OnHover()
    {
        if (isInfoCard || isAnimating) return;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        hoverTweenID = LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0f, 0f, -1f), 0.15f)
                                .setEase(LeanTweenType.easeOutQuad).uniqueId;
        RiftCardMotion.For(transform)?.SetHovered(true);
    }

    /// <summary>
    /// Mirror of OnHover, returning the body to z 0. It is ignored while animating, so a card that
    /// is selected or mid-animation does not drop back.
    /// </summary>
    public void OnUnhover()
    {
        if (isInfoCard || isAnimating) return;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }
        
        hoverTweenID = LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0f, 0f, 0f), 0.15f)
                                .setEase(LeanTweenType.easeInQuad).uniqueId;
        RiftCardMotion.For(transform)?.SetHovered(false);
    }
    
    /// <summary>
    /// Level-up sequence of about 1.5 s in total: the body rises to z -3 over 0.75 s and returns
    /// over another 0.75 s; it spins 360 degrees starting at 0.5 s; the VFX plays from 0.25 s; at
    /// 0.75 s, the top of the rise, the texts, picture and stars are refreshed.
    /// </summary>
    void LevelUpAnim()
    {
        isAnimating = true;
        // Example: from level 2 to level 4 gives 2, and the value is never less than 1 for the
        // gain label.
        int gained = Mathf.Max(1, DisplayedLevel() - oldLevel);

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        LeanTween.delayedCall(0.75f, () =>
        {
            RefreshInfos(false);
            RefreshPicture();
            PopStars(gained);
        });
        PlayLevelUpCardVFX();
        LeanTween.moveLocalZ(transform.GetChild(0).gameObject, -3f, 0.75f).setOnComplete(() =>
        {
            LeanTween.moveLocalZ(transform.GetChild(0).gameObject, 0f, 0.75f).setOnComplete(() =>
            {
                isAnimating = false;
            });
        });
        LeanTween.delayedCall(0.5f, () =>
        {
            LeanTween.rotateAroundLocal(transform.GetChild(0).gameObject, transform.GetChild(0).forward, 360f, 0.5f).setEase(LeanTweenType.easeInOutQuad);
        });
    }

    /// <summary>
    /// Same timing as LevelUpAnim, but with a reverse spin and no VFX or star pop.
    /// </summary>
    void LevelDownAnim()
    {
        isAnimating = true;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        LeanTween.delayedCall(0.75f, () =>
        {
            RefreshInfos(false);
            RefreshPicture();
        });
        LeanTween.moveLocalZ(transform.GetChild(0).gameObject, -3f, 0.75f).setOnComplete(() =>
        {
            LeanTween.moveLocalZ(transform.GetChild(0).gameObject, 0f, 0.75f).setOnComplete(() =>
            {
                isAnimating = false;
            });
        });
        LeanTween.delayedCall(0.5f, () =>
        {
            LeanTween.rotateAroundLocal(transform.GetChild(0).gameObject, transform.GetChild(0).forward, -360f, 0.5f).setEase(LeanTweenType.easeInOutQuad);
        });
    }

    /// <summary>
    /// Power-gain feedback: a pill spin and VFX, then the number scales up and turns gold, is
    /// refreshed after 0.14 s, counts up from the old value, and returns to its bonus, malus or
    /// white colour and normal scale 0.42 s later. The skip path only refreshes the text.
    /// </summary>
    void PowerUpAnim(bool skipFirstPowerAnim = false, bool delayLeaderPower = false)
    {
        if (skipFirstPowerAnim)
        {
            RefreshInfos(delayLeaderPower);
            return;
        }

        powerUpVFX.SetActive(true);
        LeanTween.delayedCall(0.66f, () => {
            powerUpVFX.SetActive(false);
        });

        if (pillzSpriteRenderer != null) LeanTween.rotateAroundLocal(pillzSpriteRenderer.gameObject, new Vector3(0f, 0f, 1f), -360f, 0.66f).setOnComplete(() => {
            pillzSpriteRenderer.transform.localRotation = Quaternion.identity;
        });

        // The old number is read from the text before the refresh. An empty or non-numeric text
        // parses to 0, which turns off the count-up below.
        int from;
        int.TryParse(powerText.text, out from);

        // Cancels any scale tween still running on the power text so a new flash starts from a
        // clean state.
        LeanTween.cancel(powerText.gameObject);
        LeanTween.scale(powerText.gameObject, new Vector3(2.6f, 2.6f, 2.6f), 0.14f).setEase(LeanTweenType.easeOutBack);
        AcuteTweens.LerpTextColor(powerText, PowerGainGold, 0.12f);
        LeanTween.delayedCall(0.14f, () => {
            if (this == null || powerText == null) return;
            RefreshInfos(delayLeaderPower);
            int to;
            int.TryParse(powerText.text, out to);
            // Example: a text of 5 and a new power of 8 shows 5, counts to 8 over 0.35 s and sends
            // "+3" with the pill sprite to the HUD.
            if (from > 0 && to > from)
            {
                powerText.text = from.ToString();
                LeanTween.value(powerText.gameObject, from, to, 0.35f).setOnUpdate((float v) => {
                    if (powerText != null) powerText.text = Mathf.RoundToInt(v).ToString();
                });
                if (NewUI.RiftHud.Current != null)
                    NewUI.RiftHud.Current.ShowPowerGain(powerText.transform.position, "+" + (to - from).ToString() + " <sprite name=\"pillz\">", null);
            }
            LeanTween.delayedCall(0.42f, () => {
                if (this == null || powerText == null) return;
                AcuteTweens.LerpTextColor(powerText,
                    hasPowerBonus ? Color.green : (hasPowerMalus ? Color.red : Color.white),
                    0.25f);
                LeanTween.scale(powerText.gameObject, Vector3.one, 0.28f).setEase(LeanTweenType.easeOutBack);
            });
        });
    }

    /// <summary>
    /// Pops each active star to 1.8 times its scale, delaying each by 0.06 s after the one before,
    /// then sends the level gain to the HUD. Inactive stars are skipped and do not add to the
    /// delay.
    /// </summary>
    void PopStars(int gained)
    {
        if (stars != null)
        {
            int n = 0;
            foreach (SpriteRenderer s in stars)
            {
                if (s == null || !s.gameObject.activeInHierarchy) continue;
                GameObject go = s.gameObject;
                Vector3 baseScale = go.transform.localScale;
                LeanTween.scale(go, baseScale * 1.8f, 0.12f).setDelay(n * 0.06f).setEase(LeanTweenType.easeOutQuad).setOnComplete(() => {
                    if (go != null) LeanTween.scale(go, baseScale, 0.22f).setEase(LeanTweenType.easeOutBack);
                });
                n++;
            }
        }
        if (NewUI.RiftHud.Current != null)
        {
            NewUI.RiftHud.Current.ShowPowerGain(transform.position, "+" + gained.ToString(), "\uF005");
        }
    }

    /// <summary>
    /// Power-loss feedback: the number grows to 4x and turns red over 0.33 s, then is refreshed and
    /// returns to its bonus, malus or white colour and normal scale over another 0.33 s.
    /// </summary>
    void PowerDownAnim(bool delayLeaderPower = false)
    {
        LeanTween.scale(powerText.gameObject, new Vector3(4f, 4f, 4f), 0.33f);
        AcuteTweens.LerpTextColor(powerText, Color.red, 0.33f);
        LeanTween.delayedCall(0.33f, () => {
            RefreshInfos(delayLeaderPower);
            AcuteTweens.LerpTextColor(powerText,
                hasPowerBonus ? Color.green : (hasPowerMalus ? Color.red : Color.white),
                0.33f);
            LeanTween.scale(powerText.gameObject, new Vector3(1f, 1f, 1f), 0.33f);
        });
    }

    /// <summary>
    /// Lifts the body to z -4. isAnimating stays set until OnDeselect's return tween completes,
    /// which blocks hover effects while the card is selected.
    /// </summary>
    public void OnSelect()
    {
        isAnimating = true;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        if (selectTweenID > -1)
        {
            LeanTween.cancel(selectTweenID);
            selectTweenID = -1;
        }

        selectTweenID = LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0f, 0f, -4f), 0.15f)
                                    .setEase(LeanTweenType.easeOutQuad).uniqueId;
        RiftCardMotion.For(transform)?.SetSelected(true);
    }

    /// <summary>
    /// Cancels the hover and select tweens, returns the body to rest over 0.15 s, clears
    /// isAnimating when that finishes, and resets the motion helper's selected and hovered states.
    /// </summary>
    public void OnDeselect()
    {
        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        if (selectTweenID > -1)
        {
            LeanTween.cancel(selectTweenID);
            selectTweenID = -1;
        }

        selectTweenID = LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0f, 0f, 0f), 0.15f)
                                .setEase(LeanTweenType.easeInQuad).setOnComplete(() => { isAnimating = false; }).uniqueId;
        RiftCardMotion motion = RiftCardMotion.For(transform);
        if (motion != null)
        {
            motion.SetSelected(false);
            motion.SetHovered(false);
        }
    }

    /// <summary>
    /// Win bump toward the opposing side: player cards move up 10 and opponent cards down 10 and
    /// back, with a lift in z and a 20 degree tilt. The hit VFX fires at 0.2 s and isAnimating
    /// clears after the Y return, about 0.6 s.
    /// </summary>
    public void VersusWonAnim()
    {
        isAnimating = true;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        LeanTween.delayedCall(0.2f, () =>
        {
            PlayHitCardVFX();
        });
        LeanTween.moveLocalY(transform.GetChild(0).gameObject, inPlayerHand ? 10f : -10f, 0.3f).setEase(LeanTweenType.easeInBack).setOnComplete(() =>
        {
            LeanTween.moveLocalY(transform.GetChild(0).gameObject, 0f, 0.3f).setOnComplete(() =>
            {
                isAnimating = false;
            });
        });
        LeanTween.moveLocalZ(transform.GetChild(0).gameObject, -4f, 0.3f).setOnComplete(() =>
        {
            LeanTween.delayedCall(0.15f, () =>
            {
                LeanTween.moveLocalZ(transform.GetChild(0).gameObject, 0f, 0.2f);
            });
        });
        LeanTween.delayedCall(0.1f, () =>
        {
            LeanTween.rotateLocal(transform.GetChild(0).gameObject, new Vector3(inPlayerHand ? 20f : -20f, 0f, 0f), 0.2f).setOnComplete(() =>
            {
                LeanTween.delayedCall(0.1f, () =>
                {
                    LeanTween.rotateLocal(transform.GetChild(0).gameObject, Vector3.zero, 0.1f);
                });
            });
        });
    }

    /// <summary>
    /// Loss recoil away from the opponent: 8 units back and forth in Y after 0.25 s, plus a shorter
    /// z lift; isAnimating clears after about 0.85 s.
    /// </summary>
    public void VersusLostAnim()
    {
        isAnimating = true;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        LeanTween.delayedCall(0.25f, () =>
        {
            LeanTween.moveLocalY(transform.GetChild(0).gameObject, inPlayerHand ? -8f : 8f, 0.3f).setEase(LeanTweenType.easeOutBack).setOnComplete(() =>
            {
                LeanTween.moveLocalY(transform.GetChild(0).gameObject, 0f, 0.3f).setOnComplete(() =>
                {
                    isAnimating = false;
                });
            });
        });
        LeanTween.moveLocalZ(transform.GetChild(0).gameObject, -2f, 0.2f).setOnComplete(() =>
        {
            LeanTween.delayedCall(0.15f, () =>
            {
                LeanTween.moveLocalZ(transform.GetChild(0).gameObject, 0f, 0.2f);
            });
        });
    }

    /// <summary>
    /// KO sequence: the body moves in world X and Z, is pushed to local z -8, shrinks to zero scale
    /// in 0.1 s, and after a 2 s pause springs back to full scale with an elastic ease. isAnimating
    /// clears when the delayed X return finishes, roughly 2.45 s in.
    /// </summary>
    public void VersusKOAnim()
    {
        isAnimating = true;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        LeanTween.moveX(transform.GetChild(0).gameObject, 0f, 0.3f).setEase(LeanTweenType.easeInBack).setOnComplete(() =>
        {
            LeanTween.delayedCall(2f, () =>
            {
                LeanTween.moveLocalX(transform.GetChild(0).gameObject, 0f, 0.15f).setOnComplete(() =>
                {
                    isAnimating = false;
                });
            });
        }
        );

        LeanTween.moveZ(transform.GetChild(0).gameObject, 0f, 0.3f).setEase(LeanTweenType.easeInBack).setOnComplete(() =>
        {
            LeanTween.delayedCall(2f, () =>
            {
                LeanTween.moveLocalY(transform.GetChild(0).gameObject, 0f, 0.15f);
            });
        }
        );

        LeanTween.moveLocalZ(transform.GetChild(0).gameObject, -8f, 0.2f).setOnComplete(() =>
        {
            LeanTween.scale(transform.GetChild(0).gameObject, Vector3.zero, 0.1f).setOnComplete(() =>
            {
                LeanTween.delayedCall(2f, () =>
                {
                    LeanTween.scale(transform.GetChild(0).gameObject, Vector3.one, 0.15f).setEase(LeanTweenType.easeOutElastic);
                });
            });
            LeanTween.moveLocalZ(transform.GetChild(0).gameObject, 0f, 0.1f);

        });
        LeanTween.delayedCall(0.1f, () =>
        {
            LeanTween.rotateLocal(transform.GetChild(0).gameObject, new Vector3(inPlayerHand ? 20f : -20f, 0f, 0f), 0.2f).setOnComplete(() =>
            {
                LeanTween.delayedCall(0.1f, () =>
                {
                    LeanTween.rotateLocal(transform.GetChild(0).gameObject, Vector3.zero, 0.1f);
                });
            });
        });
    }

    /// <summary>
    /// The first child is the animated body; moving it keeps the root, and so the sibling order and
    /// slot, in place.
    /// </summary>
    Transform Body { get { return transform.GetChild(0); } }

    /// <summary>
    /// Used by the newer animations in place of the repeated cancel blocks in the older ones.
    /// </summary>
    void CancelInteractionTweens()
    {
        if (hoverTweenID > -1) { LeanTween.cancel(hoverTweenID); hoverTweenID = -1; }
        if (selectTweenID > -1) { LeanTween.cancel(selectTweenID); selectTweenID = -1; }
    }

    /// <summary>
    /// Two random jostling hops after the given delay. Hop i starts at i × 0.22 s, moves out for
    /// 0.11 s and half-returns for 0.11 s; with 2 hops the settle to rest starts at 0.44 s and
    /// clears isAnimating when the rotation completes. The sign of the vertical offset depends on
    /// the side the card belongs to.
    /// </summary>
    public void BrawlAnim(float delay)
    {
        isAnimating = true;
        CancelInteractionTweens();
        GameObject body = Body.gameObject;

        int hops = 2;
        float hopDur = 0.11f;
        LeanTween.delayedCall(delay, () =>
        {
            // The delay can outlast the card; if it is gone, nothing is animated.
            if (this == null || body == null) return;
            for (int i = 0; i < hops; i++)
            {
                float dx = UnityEngine.Random.Range(-0.7f, 0.7f);
                float dy = UnityEngine.Random.Range(0.6f, 1.5f) * (inPlayerHand ? 1f : -1f);
                float yaw = UnityEngine.Random.Range(-13f, 13f);
                LeanTween.moveLocal(body, new Vector3(dx, dy, UnityEngine.Random.Range(-1.4f, -0.5f)), hopDur).setEase(LeanTweenType.easeOutQuad).setDelay(i * hopDur * 2f);
                LeanTween.rotateLocal(body, new Vector3(0f, 0f, yaw), hopDur).setEase(LeanTweenType.easeOutQuad).setDelay(i * hopDur * 2f);
                LeanTween.moveLocal(body, new Vector3(dx * 0.4f, dy * 0.2f, 0f), hopDur).setEase(LeanTweenType.easeInQuad).setDelay(i * hopDur * 2f + hopDur);
                LeanTween.rotateLocal(body, new Vector3(0f, 0f, yaw * 0.3f), hopDur).setEase(LeanTweenType.easeInQuad).setDelay(i * hopDur * 2f + hopDur);
            }
            float settleDelay = hops * hopDur * 2f;
            LeanTween.moveLocal(body, Vector3.zero, 0.12f).setEase(LeanTweenType.easeOutQuad).setDelay(settleDelay);
            LeanTween.rotateLocal(body, Vector3.zero, 0.12f).setEase(LeanTweenType.easeOutQuad).setDelay(settleDelay).setOnComplete(() => { isAnimating = false; });
        });
    }

    /// <summary>
    /// Wind-up before a duel: the body pulls back 1.6 away from the opponent and squashes. It
    /// leaves isAnimating set; DuelWinAnim or DuelKnockbackAnim clear it.
    /// </summary>
    public void DuelAnticAnim(float dur)
    {
        isAnimating = true;
        CancelInteractionTweens();
        GameObject body = Body.gameObject;
        float sign = inPlayerHand ? 1f : -1f;
        LeanTween.moveLocal(body, new Vector3(0f, -sign * 1.6f, -1f), dur).setEase(LeanTweenType.easeOutQuad);
        LeanTween.scale(body, new Vector3(1.1f, 0.88f, 1f), dur).setEase(LeanTweenType.easeOutQuad);
    }

    /// <summary>
    /// Lunge 7 units toward the opponent with a stretch and a tilt; the jitter offsets it sideways
    /// and also sets the tilt angle.
    /// </summary>
    public void DuelDashAnim(float dur, float jitterX)
    {
        GameObject body = Body.gameObject;
        float sign = inPlayerHand ? 1f : -1f;
        LeanTween.moveLocal(body, new Vector3(jitterX * sign, sign * 7f, -2f), dur).setEase(LeanTweenType.easeInQuad);
        LeanTween.rotateLocal(body, new Vector3(0f, 0f, jitterX * 0.6f * sign), dur).setEase(LeanTweenType.easeInQuad);
        LeanTween.scale(body, new Vector3(0.9f, 1.14f, 1f), dur).setEase(LeanTweenType.easeInQuad);
    }

    /// <summary>
    /// Cancels the dash tweens and plays a 0.07 s punch to 1.14 scale, then settles to rest over
    /// 0.17 s and clears isAnimating.
    /// </summary>
    public void DuelWinAnim()
    {
        GameObject body = Body.gameObject;
        LeanTween.cancel(body);
        LeanTween.scale(body, new Vector3(1.14f, 1.14f, 1f), 0.07f).setEase(LeanTweenType.easeOutQuad);
        LeanTween.rotateLocal(body, new Vector3(0f, 0f, -3f), 0.07f);
        LeanTween.scale(body, Vector3.one, 0.17f).setEase(LeanTweenType.easeOutBack).setDelay(0.07f);
        LeanTween.rotateLocal(body, Vector3.zero, 0.17f).setDelay(0.07f);
        LeanTween.moveLocal(body, Vector3.zero, 0.17f).setEase(LeanTweenType.easeOutBack).setDelay(0.07f).setOnComplete(() => { isAnimating = false; });
    }

    /// <summary>
    /// Cancels the dash and throws the body 9 units back with a random side offset and a 24 degree
    /// tilt toward that side, then returns it to rest after 0.16 s and clears isAnimating when the
    /// scale returns.
    /// </summary>
    public void DuelKnockbackAnim()
    {
        GameObject body = Body.gameObject;
        LeanTween.cancel(body);
        float sign = inPlayerHand ? 1f : -1f;
        float sideDir = UnityEngine.Random.Range(-2f, 2f);
        LeanTween.moveLocal(body, new Vector3(sideDir, -sign * 9f, -1f), 0.12f).setEase(LeanTweenType.easeOutCubic);
        LeanTween.rotateLocal(body, new Vector3(0f, 0f, (sideDir >= 0f ? 1f : -1f) * 24f), 0.12f).setEase(LeanTweenType.easeOutCubic);
        LeanTween.scale(body, new Vector3(0.86f, 0.86f, 1f), 0.12f);
        LeanTween.moveLocal(body, Vector3.zero, 0.2f).setEase(LeanTweenType.easeOutQuad).setDelay(0.16f);
        LeanTween.rotateLocal(body, Vector3.zero, 0.2f).setEase(LeanTweenType.easeOutQuad).setDelay(0.16f);
        LeanTween.scale(body, Vector3.one, 0.2f).setDelay(0.16f).setOnComplete(() => { isAnimating = false; });
    }

    /// <summary>
    /// After the delay, shakes the body through 4 random offsets of 0.0375 s each (0.15 s total),
    /// then flings it far off toward its own side with a random spin. Nothing here resets the body
    /// or clears isAnimating.
    /// </summary>
    public void KOEjectAnim(float delay)
    {
        isAnimating = true;
        CancelInteractionTweens();
        GameObject body = Body.gameObject;
        LeanTween.cancel(body);

        LeanTween.delayedCall(delay, () =>
        {
            if (this == null || body == null) return;
            float shakeDur = 0.15f;
            int shakeSegs = 4;
            for (int i = 0; i < shakeSegs; i++)
            {
                LeanTween.moveLocal(body, new Vector3(UnityEngine.Random.Range(-0.45f, 0.45f), UnityEngine.Random.Range(-0.45f, 0.45f), -0.5f), shakeDur / shakeSegs).setDelay(i * shakeDur / shakeSegs);
            }
            // The sign is reversed from the other animations, so player cards fly downward and
            // opponent cards upward.
            float sign = inPlayerHand ? -1f : 1f;
            Vector3 throwPos = new Vector3(UnityEngine.Random.Range(-32f, 32f), sign * UnityEngine.Random.Range(24f, 50f), UnityEngine.Random.Range(-45f, -16f));
            Vector3 spinRot = new Vector3(UnityEngine.Random.Range(-260f, 260f), UnityEngine.Random.Range(-260f, 260f), UnityEngine.Random.Range(-400f, 400f));
            LeanTween.moveLocal(body, throwPos, 0.6f).setEase(LeanTweenType.easeOutCubic).setDelay(shakeDur);
            LeanTween.rotateLocal(body, spinRot, 0.6f).setEase(LeanTweenType.easeOutCubic).setDelay(shakeDur);
        });
    }

    /// <summary>
    /// Starts a drag: it takes over the body, cancels its tweens and scales it up slightly.
    /// UpdateDrag then places it each frame, and CancelDrag, SettleDragVisual or the slide methods
    /// end the drag.
    /// </summary>
    public void BeginDrag()
    {
        isAnimating = true;
        CancelInteractionTweens();
        GameObject body = Body.gameObject;
        LeanTween.cancel(body);
        LeanTween.scale(body, new Vector3(1.09f, 1.09f, 1f), 0.12f).setEase(LeanTweenType.easeOutQuad);
        RiftCardMotion.For(transform)?.SetDragging(true);
    }

    /// <summary>
    /// Converts the world point on the drag plane into the root's local space and holds the body at
    /// local z -6 with the given tilt about Z.
    /// </summary>
    public void UpdateDrag(Vector3 planeWorldPos, float tiltDeg)
    {
        Vector3 local = transform.InverseTransformPoint(planeWorldPos);
        local.z = -6f;
        Body.localPosition = local;
        Body.localRotation = Quaternion.Euler(0f, 0f, tiltDeg);
    }

    /// <summary>
    /// Returns the body to rest and clears isAnimating when the scale tween finishes.
    /// </summary>
    public void CancelDrag()
    {
        GameObject body = Body.gameObject;
        LeanTween.cancel(body);
        LeanTween.moveLocal(body, Vector3.zero, 0.18f).setEase(LeanTweenType.easeOutQuad);
        LeanTween.rotateLocal(body, Vector3.zero, 0.15f).setEase(LeanTweenType.easeOutQuad);
        LeanTween.scale(body, Vector3.one, 0.15f).setOnComplete(() => { isAnimating = false; });
        RiftCardMotion.For(transform)?.SetDragging(false);
    }

    /// <summary>
    /// Only straightens and rescales the body; its position and isAnimating are left for
    /// SlideBodyToWorld and SlideBodyBack.
    /// </summary>
    public void SettleDragVisual()
    {
        GameObject body = Body.gameObject;
        LeanTween.rotateLocal(body, Vector3.zero, 0.15f).setEase(LeanTweenType.easeOutQuad);
        LeanTween.scale(body, Vector3.one, 0.15f);
        RiftCardMotion.For(transform)?.SetDragging(false);
    }

    /// <summary>
    /// Moves the body in world X and Z to the slot; world Y is unchanged, and isAnimating stays set
    /// until SlideBodyBack completes.
    /// </summary>
    public void SlideBodyToWorld(Vector3 slotWorldPos)
    {
        isAnimating = true;
        CancelInteractionTweens();
        GameObject body = Body.gameObject;
        LeanTween.cancel(body);
        LeanTween.moveX(body, slotWorldPos.x, 0.18f).setEase(LeanTweenType.easeOutQuad);
        LeanTween.moveZ(body, slotWorldPos.z, 0.18f).setEase(LeanTweenType.easeOutQuad);
    }

    /// <summary>
    /// Brings the body back to local zero, which is the root's position, and then clears
    /// isAnimating.
    /// </summary>
    public void SlideBodyBack()
    {
        GameObject body = Body.gameObject;
        LeanTween.cancel(body);
        LeanTween.moveLocal(body, Vector3.zero, 0.18f).setEase(LeanTweenType.easeOutQuad).setOnComplete(() => { isAnimating = false; });
    }

    /// <summary>
    /// Shrinks any visible info plate and slides the body 30 units off toward its own side.
    /// isAnimating stays set, so hover is blocked until a later enter or reset clears it.
    /// </summary>
    public void OnExitArena()
    {
        isAnimating = true;

        if (infoText.transform.parent.gameObject.activeSelf)
        {
            LeanTween.cancel(infoText.transform.parent.gameObject);
            LeanTween.scale(infoText.transform.parent.gameObject, Vector3.zero, 0.25f).setEase(LeanTweenType.easeInBack);
        }

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        if (selectTweenID > -1)
        {
            LeanTween.cancel(selectTweenID);
            selectTweenID = -1;
        }

        // Stored as the select tween so a later select or enter cancels it.
        selectTweenID = LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0f, inPlayerHand ? -30f : 30f, 0f), 0.33f)
                                .setEase(LeanTweenType.easeOutQuad).uniqueId;
    }

    /// <summary>
    /// Reverse of OnExitArena: the body starts 30 units off on its own side and slides in over 0.33
    /// s. The info band is reset to normal size and the plate scaled to its tag size even when the
    /// plate is inactive.
    /// </summary>
    public void OnEnterArena()
    {
        GrowInfoBand();
        isAnimating = true;

        LeanTween.cancel(infoText.transform.parent.gameObject);
        LeanTween.scale(infoText.transform.parent.gameObject,
                        new Vector3(1.45f, BONUS_PLATE_TWEEN_SCALE_Y, 22f), 0.25f).setEase(LeanTweenType.easeOutBack);

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        if (selectTweenID > -1)
        {
            LeanTween.cancel(selectTweenID);
            selectTweenID = -1;
        }

        transform.GetChild(0).localPosition = new Vector3(0f, inPlayerHand ? -30f : 30f, 0f);

        LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0f, 0f, 0f), 0.33f)
                                .setEase(LeanTweenType.easeInQuad).setOnComplete(() => { isAnimating = false; });
    }

    /// <summary>
    /// Portal exit, staggered by a random 0 to 0.5 s unless fast. It spawns the vortex, sinks the
    /// body to z 1.5, and shrinks it to zero from 0.13 s; isAnimating clears when the shrink ends.
    /// </summary>
    public void OnExitArenaByPortal(bool fast = false)
    {
        isAnimating = true;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        if (selectTweenID > -1)
        {
            LeanTween.cancel(selectTweenID);
            selectTweenID = -1;
        }

        LeanTween.delayedCall(fast ? 0f : UnityEngine.Random.Range(0f, 0.5f), () =>
        {
            SpawnPortalEffect();

            LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0f, 0f, 1.5f), 0.33f).setEase(LeanTweenType.easeOutQuad);
            // This delayed call is tied to the body object, so a later cancel on the body also
            // drops it.
            LeanTween.delayedCall(transform.GetChild(0).gameObject, 0.13f, () =>
            {
                LeanTween.scale(transform.GetChild(0).gameObject, Vector3.zero, 0.2f).setOnComplete(() =>
                {
                    isAnimating = false;
                });
            });
        });
    }

    /// <summary>
    /// Moves the body's world X and Z to the target over 0.2 s with a short dip to the given local
    /// z. isAnimating clears when the X move completes.
    /// </summary>
    public void MoveTo(Vector3 worldPos, float z)
    {
        isAnimating = true;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        if (selectTweenID > -1)
        {
            LeanTween.cancel(selectTweenID);
            selectTweenID = -1;
        }

        LeanTween.moveLocalZ(transform.GetChild(0).gameObject, z, 0.05f).setOnComplete(() =>
        {
            LeanTween.delayedCall(0.1f, () =>
            {
                LeanTween.moveLocalZ(transform.GetChild(0).gameObject, 0f, 0.05f);
            });
        });
        LeanTween.moveX(transform.GetChild(0).gameObject, worldPos.x, 0.2f).setOnComplete(() => { isAnimating = false; });
        LeanTween.moveZ(transform.GetChild(0).gameObject, worldPos.z, 0.2f);
    }

    /// <summary>
    /// Snap the card straight to its authored arena pose and clear any active tween.
    /// </summary>
    public void OnInstantEnterArena()
    {
        if (this == null) return;
        // Passing false cancels without running completion callbacks, so isAnimating is reset by
        // hand below.
        LeanTween.cancel(transform.GetChild(0).gameObject, false);
        if (hoverTweenID > -1) { LeanTween.cancel(hoverTweenID, false); hoverTweenID = -1; }
        if (selectTweenID > -1) { LeanTween.cancel(selectTweenID, false); selectTweenID = -1; }
        transform.GetChild(0).transform.localPosition = Vector3.zero;
        transform.GetChild(0).transform.localRotation = Quaternion.Euler(Vector3.zero);
        transform.GetChild(0).transform.localScale = Vector3.one;
        isAnimating = false;
    }

    /// <summary>
    /// Portal entry: the body starts small, tilted and far forward at local z -26. After a random 0
    /// to 0.35 s it jumps to 1.6 scale and flies to rest while shrinking to 0.92, then plays the
    /// appear sound and bounces to 1, where isAnimating clears.
    /// </summary>
    public void OnEnterArenaByPortal()
    {
        isAnimating = true;

        if (hoverTweenID > -1)
        {
            LeanTween.cancel(hoverTweenID);
            hoverTweenID = -1;
        }

        if (selectTweenID > -1)
        {
            LeanTween.cancel(selectTweenID);
            selectTweenID = -1;
        }

        GameObject body = transform.GetChild(0).gameObject;
        float yaw = UnityEngine.Random.Range(-14f, 14f);
        body.transform.localPosition = new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(-2f, 0f), -26f);
        body.transform.localScale = Vector3.zero;
        body.transform.localRotation = Quaternion.Euler(new Vector3(-18f, 0f, yaw));

        LeanTween.delayedCall(UnityEngine.Random.Range(0f, 0.35f), () =>
        {
            // Only the body is checked, because the component can be destroyed during the random
            // delay.
            if (body == null) return;
            body.transform.localScale = new Vector3(1.6f, 1.6f, 1f);
            LeanTween.moveLocal(body, Vector3.zero, 0.26f).setEase(LeanTweenType.easeInQuad);
            LeanTween.rotateLocal(body, Vector3.zero, 0.26f).setEase(LeanTweenType.easeInQuad);
            LeanTween.scale(body, new Vector3(0.92f, 0.92f, 1f), 0.26f).setEase(LeanTweenType.easeInQuad).setOnComplete(() =>
            {
                SoundMng.Instance.PlaySFX("card_appear_arena_*");
                LeanTween.scale(body, Vector3.one, 0.18f).setEase(LeanTweenType.easeOutBack).setOnComplete(() => { isAnimating = false; });
            });
        });
    }

    /// <summary>
    /// Plays one of the two vortex sounds, then places a portal effect under the card 1.5 units
    /// below its centre and destroys it after one second.
    /// </summary>
    void SpawnPortalEffect()
    {
        if (shouldPlayOpponentVortexSound)
        {
            SoundMng.Instance.PlaySFX("rift_vortex_opponent");
        }
        else
        {
            SoundMng.Instance.PlaySFX("rift_vortex");
        }

        GameObject pE = Instantiate<GameObject>(portalEffectPrefab, transform, false);
        pE.transform.localPosition = new Vector3(0f, -1.5f, 0f);

        LeanTween.delayedCall(1f, () =>
        {
            Destroy(pE);
        });
    }

    /// <summary>
    /// Restarts the hit particles on the side the card belongs to by stopping and replaying them,
    /// then disables the object after the system's main duration.
    /// </summary>
    public void PlayHitCardVFX()
    {
        if (inPlayerHand)
        {
            playerHitCardVFX.SetActive(true);
            playerHitCardVFX.GetComponent<ParticleSystem>().Stop();
            playerHitCardVFX.GetComponent<ParticleSystem>().Play();

            LeanTween.delayedCall(playerHitCardVFX.GetComponent<ParticleSystem>().main.duration, () =>
            {
                playerHitCardVFX.SetActive(false);
            });
        }
        else
        {
            opponentHitCardVFX.SetActive(true);
            opponentHitCardVFX.GetComponent<ParticleSystem>().Stop();
            opponentHitCardVFX.GetComponent<ParticleSystem>().Play();

            LeanTween.delayedCall(opponentHitCardVFX.GetComponent<ParticleSystem>().main.duration, () =>
            {
                opponentHitCardVFX.SetActive(false);
            });
        }
    }

    /// <summary>
    /// After 0.25 s, plays the evolve sound and restarts the level-up particles; they are disabled
    /// after their main duration.
    /// </summary>
    public void PlayLevelUpCardVFX()
    {
        LeanTween.delayedCall(0.25f, () =>
        {
            SoundMng.Instance.PlaySFX("rift_card_evolve");
            levelUpCardVFX.SetActive(true);
            levelUpCardVFX.GetComponent<ParticleSystem>().Stop();
            levelUpCardVFX.GetComponent<ParticleSystem>().Play();

            LeanTween.delayedCall(levelUpCardVFX.GetComponent<ParticleSystem>().main.duration, () =>
            {
                levelUpCardVFX.SetActive(false);
            });
        });
    }

    /// <summary>
    /// Recolours and restarts the glow. A hideAfter of 0 or less keeps it on until HideGlowCardVFX
    /// is called.
    /// </summary>
    public void ShowGlowCardVFX(Color color, float hideAfter = 0)
    {
        isGlowing = true;

        glowCardVFX.SetActive(true);
        glowCardVFX.GetComponent<ParticleSystem>().Stop();
        ParticleSystem.MainModule main = glowCardVFX.GetComponent<ParticleSystem>().main;
        main.startColor = color;
        glowCardVFX.GetComponent<ParticleSystem>().Play();

        if (hideAfter > 0)
        {
            LeanTween.delayedCall(hideAfter, () =>
            {
                HideGlowCardVFX();
            });
        }
    }

    public void HideGlowCardVFX()
    {
        isGlowing = false;

        glowCardVFX.GetComponent<ParticleSystem>().Stop();
        glowCardVFX.SetActive(false);
    }

    /// <summary>
    /// Switches on the faction particles when this card's faction is in the side's list of factions
    /// with an active bonus, and tints them with the faction colour.
    /// </summary>
    public void CheckForFactionFX()
    {
        if (factionVFX == null)
        {
            return;
        }

        // A negative board position, or no scene or rift, turns the effect off.
        if (card.Position < 0 || RiftScene.Instance == null || RiftMng.Instance.CurrentRift == null)
        {
            factionVFX.SetActive(false);
            return;
        }

        // Opponent cards are left unchanged during the combat step.
        if (!inPlayerHand && RiftMng.Instance.CurrentRift.Step == RiftConfig.STEP.COMBAT) return;

        List<int> factionsWithBonus = inPlayerHand
            ? RiftScene.Instance.OtherInfosInRiftUI.GetPlayerFactionsWithBonusEnabled(card.State)
            : RiftScene.Instance.OtherInfosInRiftUI.GetOpponentFactionsWithBonusEnabled(card.State);

        // Only switches the effect on; when the faction is absent it keeps its previous active
        // state, though its colour is still updated below.
        if (factionsWithBonus.Contains(card.FactionID))
        {
            factionVFX.SetActive(true);
        }

        ParticleSystem.MainModule main = factionVFX.GetComponent<ParticleSystem>().main;
        main.startColor = RiftConfig.GetFactionColor((RiftConfig.FACTION)card.FactionID);
    }
}
