/*
 * Shows one game card as a 3D object and drives its in-battle animation and feedback. SetCard
 * stores the card, works out its serial and, once LoadCardData calls back, picks the level and
 * state to show and calls Refresh. Refresh fills the texts and chooses front, picture and back
 * materials for slots 1, 2 and 3 of the card model's renderer from the state string, rarity and
 * card flags; it can swap them for cached grayscale copies, then updates price, owned count,
 * stars, picture and bans. Material instances made on the card model are tracked in ownedMats and
 * destroyed at the next material change or in OnDestroy, and pictureRequestId lets only the newest
 * picture load write the picture slot. In battle, RefreshFightEffects and the emphasis, stamp and
 * spent methods read round data from BattleMng to color, scale, move and gray the card. LeanTween
 * tweens and CardSpring springs cancel each other through moveTweenID and rotateTweenID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
/// <summary>
/// Prefab containing all the minimal elements to display a skinnable card in 3D
/// It handles positioning itself, moving and rotating itself
/// It contains methods such as PlayHazardEffect() that are actually almost unused but really useful to test your fx in comfort
/// It handles the loading and display of infos, level, serial, pictures etc...
///
/// It's not only useful for version-sensitive card display in Combat scene, but in any 3D scene
/// </summary>
public class CardPrefab : MonoBehaviour
{
    /// <summary>
    /// The renderer on this model is read as an array of slots: Refresh writes index 1 (front), 2
    /// (picture) and 3 (back) and leaves index 0 as it was. The picture code returns early when
    /// there are fewer than three slots.
    /// </summary>
    [Header("Card Model")]
    [SerializeField] GameObject cardModel;
    /// <summary>
    /// Active only for states "m3" and "i". Each time it is shown, Refresh writes rainbowGalaxyMat
    /// or blackGalaxyMat into its first material slot; every other state branch hides it.
    /// </summary>
    [Header("Border Model")]
    [SerializeField] GameObject borderModel;
    [Header("Border materials")]
    [SerializeField] Material rainbowGalaxyMat;
    [SerializeField] Material blackGalaxyMat;
    /// <summary>
    /// SetCard hides this canvas. It is shown again by EnableStickerz when the player has stuck
    /// stickers, and by ShowRoundStamp, because the round stamp is placed under the same canvas.
    /// </summary>
    [Header("Stickerz Area")]
    [SerializeField] Canvas stickerzCanvas;
    [SerializeField] Transform stickerzParent;
    [SerializeField] GameObject stickerPrefab;
    [Header("Rampage Serial")]
    [SerializeField] TextMeshPro rampageSerialText;
    [Header("Base infos group")]
    [SerializeField] GameObject baseInfosGroup;
    [Header("Components")]
    [SerializeField] TextMeshPro nameText;
    [SerializeField] TextMeshPro powerText;
    [SerializeField] TextMeshPro damagesText;
    [SerializeField] TextMeshPro abilityText;
    [SerializeField] TextMeshPro bonusText;
    [SerializeField] SpriteRenderer clanSprite;
    /// <summary>
    /// Captured in Awake. RefreshPictures puts it back whenever a previous card left the glitch
    /// material on the clan sprite.
    /// </summary>
    Material clanSpriteDefaultMaterial;
    /// <summary>
    /// Made once from glitchMaterial the first time an infiltrated clan logo is shown, then reused
    /// with a new _GlitchedSprite texture for later cards.
    /// </summary>
    Material glitchMaterialInstance;
    /// <summary>
    /// The model's materials as they were at Awake. AdoptEarlyCopies compares slots against this
    /// once, to tell prefab materials from copies made before the first refresh, and then nulls it.
    /// </summary>
    Material[] prefabMats;

    public GameObject CardModel => cardModel;
    public GameObject BorderModel => borderModel;
    /// <summary>
    /// Null when no stickerz canvas is assigned, so callers must check before using it as a
    /// RectTransform.
    /// </summary>
    public RectTransform FaceRect => stickerzCanvas != null ? (RectTransform)stickerzCanvas.transform : null;
    public TextMeshPro PowerText => powerText;
    public TextMeshPro DamagesText => damagesText;
    public TextMeshPro AbilityText => abilityText;
    public TextMeshPro BonusText => bonusText;
    public SpriteRenderer ClanSprite => clanSprite;

    void Awake()
    {
        // Read before any card is set, so the material restored later is the prefab's own and not
        // a glitch material.
        if (clanSprite != null) clanSpriteDefaultMaterial = clanSprite.sharedMaterial;
        // Taken before ClearPicture or Refresh can instantiate anything. Every material in this
        // snapshot belongs to the prefab and must never be destroyed by it.
        if (cardModel != null && cardModel.TryGetComponent(out Renderer rend)) prefabMats = rend.sharedMaterials;
        // UI graphics on the card never catch raycasts, except those belonging to a selectable
        foreach (Graphic g in GetComponentsInChildren<Graphic>(true))
        {
            // The true argument also searches inactive parents. A graphic under a disabled
            // Selectable therefore keeps its raycast target and can still catch clicks once that
            // Selectable is enabled again.
            if (g.GetComponentInParent<Selectable>(true) == null) g.raycastTarget = false;
        }
    }

    // Every Material instance this prefab spawned for its card model. They are destroyed per prefab,
    // at the next refresh or in OnDestroy.
    readonly List<Material> ownedMats = new List<Material>(4);

    // Set/Change all materials of cardModel (ensures the matrix is never leaked materials)
    void SetCardMaterials(Material[] mats)
    {
        // Used by Refresh and by the immortal/rampage info swaps. mats is the full slot array, not
        // only the slots that changed.
        Renderer rend = cardModel.GetComponent<Renderer>();
        // Snapshot the prefab's slots (the early copies were made by the lazy getters on it) BEFORE overwriting.
        Material[] before = rend.sharedMaterials;
        rend.sharedMaterials = mats;
        Material[] instanced = rend.materials; // lazily instantiates (and caches) instanced copies
        // Runs after the overwrite but on the old slots. On the first call it takes ownership of
        // copies that ClearPicture made by reading materials before any refresh; later calls
        // return at once.
        AdoptEarlyCopies(before);
        // Drop the previous refresh's instances that are no longer used.
        List<Material> keep = new List<Material>(instanced.Length);
        // Builds the new owned set. A material that was passed in and is not already owned is left
        // out, so this prefab never destroys it. Any other material returned by materials, whether
        // owned or newly instanced, is kept.
        foreach (Material m in instanced)
        {
            if (m == null) continue;
            if (Array.IndexOf(mats, m) >= 0 && !ownedMats.Contains(m)) continue; // prefab reused, or a freshly adopted still-in-use early copy
            keep.Add(m);
        }
        // Destroys the owned instances of the previous call that are no longer in the slots. For
        // example, if owned was {F1,P1,B1} and materials now returns {F2,P2,B2}, all three old
        // copies are destroyed and owned becomes the new ones.
        foreach (Material m in ownedMats)
        {
            if (m != null && !keep.Contains(m)) Destroy(m);
        }
        ownedMats.Clear();
        ownedMats.AddRange(keep);
    }
    // Any material in the slots that didn't come from the prefab is taken over, to be destroyed
    // at the next refresh / OnDestroy.
    void AdoptEarlyCopies(Material[] slots)
    {
        if (prefabMats == null) return; // already swept
        foreach (Material m in slots)
        {
            if (m != null && Array.IndexOf(prefabMats, m) < 0 && !ownedMats.Contains(m)) ownedMats.Add(m);
        }
        prefabMats = null; // one-time sweep
    }
    void OnDestroy()
    {
        // A prefab destroyed before its first refresh has never swept its early copies, so they
        // are adopted here before everything owned is destroyed.
        if (cardModel != null && cardModel.TryGetComponent(out Renderer rend)) AdoptEarlyCopies(rend.sharedMaterials);
        foreach (Material m in ownedMats) if (m != null) Destroy(m);
        ownedMats.Clear();
    }

    public Transform StarLayout => starLayout;


    /// <summary>
    /// Material assets that Refresh picks for front (slot 1), picture (slot 2) and back (slot 3).
    /// When grayscale is on, the chosen ones are replaced by cached copies named after them.
    /// </summary>
    [Header("Normal Rarity Materials")]
    public Material regularBackMaterial;
    public Material regularPictureMaterial;
    public Material commonFrontMaterial;
    public Material uncommonFrontMaterial;
    public Material rareFrontMaterial;
    [Header("Holo & Prismatic Character Material")]
    public Material holoPictureMaterial;
    public Material prismaticPictureMaterial;
    public Material uniquePictureMaterial;
    [Header("Normal Prismatic Rarity Materials")]
    public Material regularPrismaticBackMaterial;
    public Material commonPrismaticFrontMaterial;
    public Material uncommonPrismaticFrontMaterial;
    public Material rarePrismaticFrontMaterial;
    [Header("Leader, Oculus & Legendary Materials")]
    public Material leaderFrontMaterial;
    public Material oculusFrontMaterial;
    public Material legendaryFrontMaterial;
    public Material leaderPrismaticFrontMaterial;
    public Material oculusPrismaticFrontMaterial;
    public Material legendaryPrismaticFrontMaterial;
    public Material leaderBackMaterial;
    public Material oculusBackMaterial;
    public Material legendaryBackMaterial;
    public Material leaderPrismaticBackMaterial;
    public Material oculusPrismaticBackMaterial;
    public Material legendaryPrismaticBackMaterial;
    [Header("Cr Materials")]
    public Material crBackMaterial;
    public Material crFrontMaterial;
    public Material crPrismaticBackMaterial;
    public Material crPrismaticFrontMaterial;

    /// <summary>
    /// Used only by state "m1", split by card flags in this order: meteora, leader, non-legendary
    /// oculus, then the plain m1 set.
    /// </summary>
    [Header("Meteora M1 Materials")]
    public Material meteoraM1BackMaterial;
    public Material meteoraM1FrontMaterial;
    [Header("Knight blaze M1 Materials")]
    public Material knightBlazeM1BackMaterial;
    public Material knightBlazeM1FrontMaterial;
    [Header("Void M1 Materials")]
    public Material voidM1BackMaterial;
    public Material voidM1FrontMaterial;
    [Header("m1 Materials")]
    public Material m1BackMaterial;
    public Material m1FrontMaterial;
    [Header("m2 Materials")]
    public Material m2BackMaterial;
    public Material m2FrontMaterial;
    [Header("m3 Materials")]
    public Material m3BackMaterial;
    public Material m3FrontMaterial;

    /// <summary>
    /// In the default branch, a meteora card's front is replaced by one of these after the rarity
    /// choice; its picture and back stay as the rarity branch set them.
    /// </summary>
    [Header("Meteora Material")]
    public Material meteoraFrontMaterial;
    public Material meteoraFrontPrismaticMaterial;

    /// <summary>
    /// Used by state "i". The front infos variant is swapped in by ShowImmortalInfos and swapped
    /// back by HideImmortalInfos.
    /// </summary>
    [Header("Immortal Legacy Material")]
    public Material immortalBackMaterial;
    public Material immortalPictureMaterial;
    public Material immortalPictureHoloMaterial;
    public Material immortalFrontMaterial;
    public Material immortalFrontInfosMaterial;

    [Header("Rampage Material")]
    public Material rampageBackMaterial;
    public Material rampageFrontMaterial;
    public Material rampageFrontInfosMaterial;

    /// <summary>
    /// Used only by state "s" for non-collector cards. The back is chosen by the first match among
    /// leader, legendary, meteora and oculus, with savageBackMaterial as the fallback.
    /// </summary>
    [Header("Savage Materials")]
    public Material savageBackMaterial;
    public Material savageBackLDMaterial;
    public Material savageBackLeaderMaterial;
    public Material savageBackMeteoraMaterial;
    public Material savageBackOculusMaterial;
    public Material savagePictureMaterial;
    public Material savageFrontMaterial;

    [Header("Savage Collector Materials")]
    public Material savageCrBackMaterial;
    public Material savageCrPictureMaterial;
    public Material savageCrFrontMaterial;

    /// <summary>
    /// State "m1" uses the cold, glam and arcade sets, with their particles and aura, for Noel,
    /// Miss and then legendary cards. These checks are only reached when the card is neither
    /// meteora, leader nor a non-legendary oculus.
    /// </summary>
    [Header("Cold Material and effects")]
    public Material coldFrontMaterial;
    public Material coldBackMaterial;
    public GameObject coldParticles;
    public GameObject coldAura;
    [Header("Glam Material and effects")]
    public Material glamFrontMaterial;
    public Material glamBackMaterial;
    public GameObject glamParticles;
    public GameObject glamAura;
    [Header("Arcade Material and effects")]
    public Material arcadeFrontMaterial;
    public Material arcadeBackMaterial;
    public GameObject arcadeParticles;
    public GameObject arcadeAura;
    /// <summary>
    /// Refresh switches all of these off before choosing, and the grayscale pass switches them off
    /// again after the state branch may have enabled one.
    /// </summary>
    [Header("Sparkles")]
    [SerializeField] GameObject mtSparkles;
    [SerializeField] GameObject crSparkles;
    [SerializeField] GameObject prismaticSparkles;
    [SerializeField] GameObject andromedaSparkles;
    [SerializeField] GameObject knightBlazeSparkles;
    [SerializeField] GameObject voidSparkles;
    [Header("In Battle")]
    public GameObject previouslyPlayedEffect;
    public GameObject furyEffect;
    public GameObject overdoseEffect;
    [SerializeField] GameObject winRoundSprite;
    [SerializeField] GameObject loseRoundSprite;
    [SerializeField] GameObject abilityAdvantageEffect;
    [SerializeField] GameObject abilityBlockedEffect;
    [SerializeField] GameObject bonusAdvantageEffect;
    [SerializeField] GameObject bonusBlockedEffect;
    [SerializeField] GameObject playerHitCardEffect;
    [SerializeField] GameObject opponentHitCardEffect;
    [SerializeField] GameObject clanAngryParticlesEffect;
    [SerializeField] GameObject abilityProtectedEffect;
    [SerializeField] GameObject bonusProtectedEffect;
    [SerializeField] Material glitchMaterial;
    [SerializeField] GameObject hoverEffect;
    [SerializeField] GameObject selectedEffect;
    [SerializeField] GameObject pillzingEffect;
    [SerializeField] GameObject pillzUsedBg;
    [SerializeField] TextMeshPro pillzUsedText;
    [SerializeField] GameObject hazardEffect;
    [SerializeField] GameObject kateRevealEffect;

    [Header("Stars")]
    [SerializeField] Transform starLayout;

    [Header("Owned Count")]
    [SerializeField] GameObject ownedCountGroup;
    [SerializeField] TextMeshPro ownedCountText;
    /// <summary>
    /// Refresh also needs this to be false before it shows the owned count, so setting it hides
    /// both the price and the owned count.
    /// </summary>
    public bool SuppressPriceTag = false;
    public bool SuppressOwnedCount = false;
    [Header("Price")]
    [SerializeField] GameObject priceGroup;
    [SerializeField] TextMeshPro priceText;
    [SerializeField] GameObject noPriceGroup;

    [Header("Bans")]
    [SerializeField] GameObject efcBan;
    [SerializeField] GameObject efcMaxEvoBan;
    [SerializeField] GameObject efcTempBan;
    [SerializeField] GameObject efcLowBonus;
    [SerializeField] GameObject efcHighBonus;
    [SerializeField] GameObject tourneyBan;
    [SerializeField] GameObject tourneyMaxEvoBan;

    [Header("Meteora sleeping")]
    [SerializeField] GameObject meteoraSleepingEffect;
    [SerializeField] GameObject meteoraTimerGroup;
    [SerializeField] TextMeshPro meteoraTimerText;

    [Header("Pillz Ability Condition Check")]
    [SerializeField] GameObject abilityPillzCheckGroup;
    [SerializeField] GameObject abilityPillzCheckCrossed;
    [SerializeField] GameObject abilityPillzCheckOk;
    [SerializeField] GameObject bonusPillzCheckGroup;
    [SerializeField] GameObject bonusPillzCheckCrossed;
    [SerializeField] GameObject bonusPillzCheckOk;


    // CALLBACKS
    protected Action<CardPrefab> onClickCb;
    protected Action<CardPrefab> onLongClickCb;
    protected Action<CardPrefab, float> duringLongClickCb;

    /// <summary>
    /// Set the onClick action
    /// </summary>
    public Action<CardPrefab> OnClickCb { set { onClickCb = value; } }
    /// <summary>
    /// Set the onLongClick action
    /// </summary>
    public Action<CardPrefab> OnLongClickCb { set { onLongClickCb = value; } }
    /// <summary>
    /// Set the duringLongClick action
    /// </summary>
    public Action<CardPrefab, float> DuringLongClickCb { set { duringLongClickCb = value; } }

    /// <summary>
    /// Any Card subtype. CardInDeck and CardInBattle return null when the stored card is of another
    /// type, while the battle helpers below cast it directly.
    /// </summary>
    protected Card card;

    public Card Card => card;
    /// <summary>
    /// Return the CardInDeck, null if Card type is different
    /// </summary>
    public CardInDeck CardInDeck { get { return (card is CardInDeck) ? (CardInDeck)card : null; } }
    /// <summary>
    /// Return the CardInBattle, null if Card type is different
    /// </summary>
    public CardInBattle CardInBattle { get { return (card is CardInBattle) ? (CardInBattle)card : null; } }

    /// <summary>
    /// Is used to keep the CardInbattle power/damages projections when refreshing
    /// </summary>
    bool isProjectionApplied = false;

    public bool IsProjectionApplied { get { return isProjectionApplied; } set { isProjectionApplied = value; } }

    /// <summary>
    /// Stays 0 and null until the first LoadCardData callback sets it. PreloadPicture and
    /// RefreshPictures return early while the state is still null.
    /// </summary>
    int displayedLevel = 0;
    string displayedState;

    public int DisplayedLevel => displayedLevel;
    public string DisplayedState => displayedState;

    bool shouldDisable = false;

    public bool ShouldDisable { get { return shouldDisable; } set { shouldDisable = value; } }
    /// <summary>
    /// Set inside the LoadCardData callback. It moves the three sparkle groups to the
    /// ForceUIParticles sorting layer and hides price, no-price and owned count.
    /// </summary>
    bool isInfoCard = false;

    // An unique material contains the Parallax shader in _Character_Texture
    // If it is a unique material, we apply Parallax on pictures. Else don't.
    bool isUniqueMaterial = false;

    /// <summary>
    /// SetCard and RefreshPictures both increment this. A load callback captures the value current
    /// when it was started and drops its texture when the value has moved on. For example, two
    /// quick refreshes give ids 5 and 6, and the texture for 5 is ignored.
    /// </summary>
    int pictureRequestId;
    /// <summary>
    /// True only from the moment a texture lands in slot 2 until the next clear or refresh.
    /// OnDisable reads it to decide whether to force full alpha.
    /// </summary>
    bool pictureApplied;
    /// <summary>
    /// When set, the next loaded picture is shown at once instead of fading in
    /// </summary>
    public bool InstantNextPicture;
    /// <summary>
    /// Lets RefreshFightEffects know whether the card was already seen played this round. It resets
    /// once the card is no longer played this round.
    /// </summary>
    bool playedBounceShown;

    // Reset the picture slot to transparent with no texture set (black otherwise)
    void ClearPicture()
    {
        // Called by SetCard so a new card never shows the previous picture while its own is
        // loading.
        if (cardModel == null) return;
        // A running fade would otherwise raise alpha again after the slot is cleared.
        StopPictureFade();
        pictureApplied = false; // the slot now holds NO picture
        Renderer rend = cardModel.GetComponent<Renderer>();
        // Reading materials instantiates the slot copies; SetCardMaterials adopts them on its
        // first run.
        if (rend == null || rend.materials.Length < 3) return;
        rend.materials[2].SetFloat("_Alpha", 0f);
        rend.materials[2].SetTexture("_Character_Texture", Texture2D.blackTexture);
    }
    Coroutine pictureFadeCr;

    void StopPictureFade()
    {
        // Clearing the handle keeps later calls from stopping a coroutine that is no longer this
        // fade.
        if (pictureFadeCr != null) { StopCoroutine(pictureFadeCr); pictureFadeCr = null; }
    }

    void FadeInPicture()
    {
        StopPictureFade();
        if (!isActiveAndEnabled) { SetPictureAlpha(1f); return; } // a coroutine needs an active behaviour: off-screen cards snap
        pictureFadeCr = StartCoroutine(PictureFade());
    }

    static readonly int PictureAlphaId = Shader.PropertyToID("_Alpha"); // hashed once
    readonly List<Material> pictureMats = new List<Material>(4); // reused by SetPictureAlpha

    /// <summary>
    /// Fades slot 2 from 0 to 1 over 0.25 s of unscaled time, so a changed Time.timeScale does not
    /// slow it. A frame 0.1 s in sets alpha 0.4, and the last pass after 0.25 s clamps to 1.
    /// </summary>
    IEnumerator PictureFade()
    {
        float t0 = Time.unscaledTime;
        SetPictureAlpha(0f);
        while (Time.unscaledTime - t0 < 0.25f)
        {
            yield return null;
            SetPictureAlpha(Mathf.Clamp01((Time.unscaledTime - t0) / 0.25f));
        }
        // Marks the fade as finished so StopPictureFade does nothing afterwards.
        pictureFadeCr = null;
    }

    // The renderer is cached so the per-frame fade doesn't call GetComponent each time
    Renderer pictureRenderer;
    GameObject pictureRendererOf;
    void SetPictureAlpha(float a)
    {
        if (cardModel == null) return;
        // The cached renderer is refreshed whenever cardModel no longer matches the object it was
        // read from.
        if (pictureRendererOf != cardModel) { pictureRenderer = cardModel.GetComponent<Renderer>(); pictureRendererOf = cardModel; }
        if (pictureRenderer == null) return;
        // GetMaterials fills the reused list instead of allocating an array on every fade frame.
        // Only slot 2 is touched, and only when it exists.
        pictureRenderer.GetMaterials(pictureMats);
        if (pictureMats.Count > 2) pictureMats[2].SetFloat(PictureAlphaId, a);
    }

    void OnDisable()
    {
        // Drops the coroutine handle; a picture already in the slot is left fully visible rather
        // than at a partial fade.
        pictureFadeCr = null;
        // Leave the slot fully visible for the next card (a coroutine can't run while inactive)
        if (pictureApplied && cardModel != null) cardModel.GetComponent<Renderer>().materials[2].SetFloat("_Alpha", 1f);
    }

    /// <summary>
    /// Read by Refresh, RefreshStars and RefreshPictures to decide card and sprite grayscale. Only
    /// SetCard and SetGrayscaleEffect change it.
    /// </summary>
    bool grayscale = false;
    /// <summary>
    /// Set the card
    /// </summary>
    /// <param name="c">any Card type</param>
    /// <param name="level">set the level to display (keep before the state parameter for compatibility)</param>
    /// <param name="state">set the state of the card to display (keep after the level parameter for compatibility)</param>
    /// <param name="infoCard">if true display the information (Immortal ink)</param>
    /// <param name="grayscale">if true display the grayscale material</param>
    public void SetCard(Card c, int level = 0, string state = "", bool infoCard = false, bool grayscale = false)
    {
        // The card, the request id and the cleared picture are updated before the data load, so
        // nothing from the previous card can be drawn or land in the slot in the meantime.
        card = c;
        pictureRequestId++; // invalidate any in-flight picture request of the previous card
        ClearPicture(); // never let the previous card's picture / holo mask remain until the next load
        // Serial source: a CardInBattle carries its own; state "i" or "rp" asks the player for the
        // lowest certificate number they hold for this card ID; anything else gets 0. IsHoloILE
        // and the number texture read this value later.
        if (c is CardInBattle)
            serial = ((CardInBattle)c).Serial;
        else if (state.Equals("i"))
            serial = PlayerMng.Instance.Player.GetMinImmortalNumberCertificateForCard(card.ID);
        else if (state.Equals("rp"))
            serial = PlayerMng.Instance.Player.GetMinRampageNumberCertificateForCard(card.ID);
        else
            serial = 0;

        // A rampage serial of 12 shows as "#12" with a smaller "#". Every other case empties the
        // text, so a previous card's serial never stays on screen.
        if (state.Equals("rp") && serial > 0)
        {
            rampageSerialText.text = "<size=6>#</size>" + serial.ToString();
        }
        else
        {
            rampageSerialText.text = "";
        }
        // Stored before the null check, so grayscale is remembered even when no card is set.
        this.grayscale = grayscale;
        // With no card, the method ends with the picture cleared and the serial text set, and no
        // refresh runs.
        if (card == null) return;

        // Stickers are hidden for every new card; EnableStickerz must be called again to show
        // them.
        stickerzCanvas.gameObject.SetActive(false);

        // The level/state choice and Refresh run only in this callback, after the card data has
        // loaded.
        card.LoadCardData(() =>
        {
            isInfoCard = infoCard;
            // An explicit level above 0 wins together with the passed state. Otherwise each known
            // subtype supplies its own Level and State, and a plain Card uses LevelMin with the
            // passed state. For example, SetCard(deckCard, 0, "p") shows the deck card's own
            // state, not "p".
            if (level > 0)
            {
                displayedLevel = level;
                displayedState = state;
            }
            else if (card is CardInBattle)
            {
                displayedLevel = ((CardInBattle)card).Level;
                displayedState = ((CardInBattle)card).State;
            }
            else if (card is CardInMarket)
            {
                displayedLevel = ((CardInMarket)card).Level;
                displayedState = ((CardInMarket)card).State;
            }
            else if (card is CardInReward)
            {
                displayedLevel = ((CardInReward)card).Level;
                displayedState = ((CardInReward)card).State;
            }
            else if (card is CardInDeck)
            {
                displayedLevel = ((CardInDeck)card).Level;
                displayedState = ((CardInDeck)card).State;
            }
            else
            {
                displayedLevel = card.LevelMin;
                displayedState = state;
            }

            Refresh();
        });
    }
    public void Refresh()
    {
        // Requires card and displayedState to be set; SetCard's callback and SetGrayscaleEffect
        // are the callers that meet this.
        nameText.text = card.Name;

        // In-battle descriptions are used only while a battle is running; an empty one falls back
        // to the localized no-ability or no-bonus text.
        if (card is CardInBattle && BattleMng.Instance.CurrentBattle != null)
        {
            abilityText.text = (card as CardInBattle).Ability.DescriptionInBattle;
            if (abilityText.text == null || abilityText.text.Equals("")) abilityText.text = T._("No ability");
            bonusText.text = (card as CardInBattle).Bonus.DescriptionInBattle;
            if (bonusText.text == null || bonusText.text.Equals("")) bonusText.text = T._("No bonus");
        }
        else
        {
            abilityText.text = card.GetEvo(displayedLevel).GetCurrentAbility().Description;
            // A card with no clan gets the localized no-bonus text instead of a clan bonus.
            bonusText.text = card.Clan != null ? card.Clan.GetCurrentBonus().Description : T._("No bonus");
        }

        powerText.text = card.GetEvo(displayedLevel).Power.ToString();
        damagesText.text = card.GetEvo(displayedLevel).Damages.ToString();

        // A mock target ID of 0 or more gets its name appended to the ability text 0.1 s later.
        // "???" is shown when BattleMng cannot find that card.
        if(card is CardInBattle && ((CardInBattle)card).MockCharacterID >= 0)
        {
            LeanTween.delayedCall(0.1f, () => {
                var cardMock = BattleMng.Instance.GetCardByID(((CardInBattle)card).MockCharacterID);
                if(cardMock != null)
                {
                    abilityText.text += ": <color=#D97000>" + cardMock.Name + "</color>";
                }
                else
                {
                    abilityText.text += ": <color=#D97000>???</color>";
                }
            });
        }

        // Every effect toggled by the state branches is switched off first, so only the effects of
        // the new state stay on.
        prismaticSparkles.SetActive(false);
        crSparkles.SetActive(false);
        mtSparkles.SetActive(false);
        andromedaSparkles.SetActive(false);
        // The three sparkle groups are moved to another sorting layer on info cards.
        andromedaSparkles.GetComponent<UnityEngine.Rendering.SortingGroup>().sortingLayerName = isInfoCard ? "ForceUIParticles" : "Default";
        knightBlazeSparkles.SetActive(false);
        knightBlazeSparkles.GetComponent<UnityEngine.Rendering.SortingGroup>().sortingLayerName = isInfoCard ? "ForceUIParticles" : "Default";
        voidSparkles.SetActive(false);
        voidSparkles.GetComponent<UnityEngine.Rendering.SortingGroup>().sortingLayerName = isInfoCard ? "ForceUIParticles" : "Default";
        meteoraSleepingEffect.SetActive(false);
        meteoraTimerGroup.SetActive(false);
        coldParticles.SetActive(false);
        coldAura.SetActive(false);
        glamParticles.SetActive(false);
        glamAura.SetActive(false);
        arcadeParticles.SetActive(false);
        arcadeAura.SetActive(false);
        // Any meteora countdown from the previous refresh is stopped here; the meteora branch
        // below starts a new one when needed.
        Coroutines.SecureStop(ref meteoraTimerCr);

        // sharedMaterials returns a copy of the slot array, so the edits below reach the renderer
        // only through SetCardMaterials.
        Material[] mats = cardModel.GetComponent<Renderer>().sharedMaterials;

        // Pose and hover behaviour are reset unless the card is spent and is a CardInBattle
        // already played. MarkSpent sets spent before its grayscale refresh, so that refresh keeps
        // the played card's pose.
        if ((spent && card is CardInBattle cSpent && cSpent.RoundPlayed >= 0) == false)
        {
            transform.localRotation = Quaternion.identity;
            GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(true, false);
            GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(true, true);
        }

        // Branches that use uniquePictureMaterial set this to true. ApplyParallax reads it after
        // the materials are applied.
        isUniqueMaterial = false;

        // The state strings are matched exactly. Any value not listed, including "p" and "", goes
        // to the default branch.
        switch (displayedState)
        {
            case "m1":
                // In state "m1" the first matching flag wins: meteora, then leader, then
                // non-legendary oculus, then Noel, Miss and legendary, else the plain m1 set. Each
                // of these branches uses the unique picture material and parallax.
                if (card.IsMeteora)
                {
                    borderModel.SetActive(false);
                    mats[1] = meteoraM1FrontMaterial;
                    mats[2] = uniquePictureMaterial;
                    mats[3] = meteoraM1BackMaterial;
                    andromedaSparkles.SetActive(true);
                    isUniqueMaterial = true;
                }
                else
                {
                    borderModel.SetActive(false);
                    if (card.IsLeader)
                    {
                        mats[1] = knightBlazeM1FrontMaterial;
                        mats[2] = uniquePictureMaterial;
                        mats[3] = knightBlazeM1BackMaterial;
                        knightBlazeSparkles.SetActive(true);
                        isUniqueMaterial = true;
                    }
                    else if(card.IsOculus && card.Rarity != RarityConfig.RARITIES.LEGENDARY)
                    {
                        mats[1] = voidM1FrontMaterial;
                        mats[2] = uniquePictureMaterial;
                        mats[3] = voidM1BackMaterial;
                        voidSparkles.SetActive(true);
                        isUniqueMaterial = true;
                    }
                    else if(card.IsNoel)
                    {
                        borderModel.SetActive(false);
                        mats[1] = coldFrontMaterial;
                        mats[2] = uniquePictureMaterial;
                        mats[3] = coldBackMaterial;
                        coldParticles.SetActive(true);
                        coldAura.SetActive(true);
                        isUniqueMaterial = true;
                    }
                    else if(card.IsMiss)
                    {
                        borderModel.SetActive(false);
                        mats[1] = glamFrontMaterial;
                        mats[2] = uniquePictureMaterial;
                        mats[3] = glamBackMaterial;
                        glamParticles.SetActive(true);
                        glamAura.SetActive(true);
                        isUniqueMaterial = true;
                    }
                    else if(card.Rarity == RarityConfig.RARITIES.LEGENDARY)
                    {
                        borderModel.SetActive(false);
                        mats[1] = arcadeFrontMaterial;
                        mats[2] = uniquePictureMaterial;
                        mats[3] = arcadeBackMaterial;
                        arcadeParticles.SetActive(true);
                        arcadeAura.SetActive(true);
                        isUniqueMaterial = true;
                    }
                    else
                    {
                        borderModel.SetActive(false);
                        mats[1] = m1FrontMaterial;
                        mats[2] = uniquePictureMaterial;
                        mats[3] = m1BackMaterial;
                        mtSparkles.SetActive(true);
                        isUniqueMaterial = true;
                    }
                    
                }
                break;
            case "m2":
                borderModel.SetActive(false);
                mats[1] = m2FrontMaterial;
                mats[2] = uniquePictureMaterial;
                mats[3] = m2BackMaterial;
                mtSparkles.SetActive(true);
                isUniqueMaterial = true;
                break;
            case "m3":
                // The border slot array is edited as a copy and assigned back, because changing
                // the returned array alone would not reach the renderer.
                borderModel.SetActive(true);
                // Set Border color
                Material[] mats0 = borderModel.GetComponent<Renderer>().sharedMaterials;
                mats0[0] = rainbowGalaxyMat;
                borderModel.GetComponent<Renderer>().sharedMaterials = mats0;
                // Set Card color
                mats[1] = m3FrontMaterial;
                mats[2] = uniquePictureMaterial;
                mats[3] = m3BackMaterial;
                mtSparkles.SetActive(true);
                isUniqueMaterial = true;
                break;
            case "i":
                // The picture uses the holo variant only when IsHoloILE holds, which depends on
                // the serial set in SetCard. isUniqueMaterial stays false, so no parallax is
                // applied.
                borderModel.SetActive(true);
                // Set Border color
                Material[] mats1 = borderModel.GetComponent<Renderer>().sharedMaterials;
                mats1[0] = blackGalaxyMat;
                borderModel.GetComponent<Renderer>().sharedMaterials = mats1;
                mats[1] = immortalFrontMaterial;
                mats[2] = IsHoloILE() ? immortalPictureHoloMaterial : immortalPictureMaterial;
                mats[3] = immortalBackMaterial;
                break;
            case "rp":
                borderModel.SetActive(false);
                mats[1] = rampageFrontMaterial;
                mats[2] = uniquePictureMaterial;
                mats[3] = rampageBackMaterial;
                mtSparkles.SetActive(true);
                isUniqueMaterial = true;
                break;
            case "s":
                borderModel.SetActive(false);
                // Collector cards use a dedicated savage set with the unique picture. Other
                // rarities share the savage front and picture and differ only in the back.
                if (card.Rarity == RarityConfig.RARITIES.COLLECTOR)
                {
                    mats[1] = savageCrFrontMaterial;
                    mats[2] = savageCrPictureMaterial;
                    mats[3] = savageCrBackMaterial;
                    isUniqueMaterial = true;
                }
                else
                {
                    mats[1] = savageFrontMaterial;
                    mats[2] = savagePictureMaterial;
                    if (card.IsLeader)
                    {
                        mats[3] = savageBackLeaderMaterial;
                    }
                    else if (card.Rarity == RarityConfig.RARITIES.LEGENDARY)
                    {
                        mats[3] = savageBackLDMaterial;
                    }
                    else if (card.IsMeteora)
                    {
                        mats[3] = savageBackMeteoraMaterial;
                    }
                    else if (card.IsOculus)
                    {
                        mats[3] = savageBackOculusMaterial;
                    }
                    else mats[3] = savageBackMaterial;
                }
                break;
            default:
                borderModel.SetActive(false);
                // Leader and non-legendary oculus cards have their own sets; every other card is
                // chosen by rarity. In each case state "p" takes the prismatic set and turns on
                // prismaticSparkles.
                if (card.IsLeader)
                {
                    if (displayedState.Equals("p"))
                    {
                        mats[1] = leaderPrismaticFrontMaterial;
                        mats[2] = prismaticPictureMaterial;
                        mats[3] = leaderPrismaticBackMaterial;
                        prismaticSparkles.SetActive(true);
                    }
                    else
                    {
                        mats[1] = leaderFrontMaterial;
                        mats[2] = holoPictureMaterial;
                        mats[3] = leaderBackMaterial;
                    }
                }
                else if (card.IsOculus && card.Rarity != RarityConfig.RARITIES.LEGENDARY)
                {
                    if (displayedState.Equals("p"))
                    {
                        mats[1] = oculusPrismaticFrontMaterial;
                        mats[2] = prismaticPictureMaterial;
                        mats[3] = oculusPrismaticBackMaterial;
                        prismaticSparkles.SetActive(true);
                    }
                    else
                    {
                        mats[1] = oculusFrontMaterial;
                        mats[2] = holoPictureMaterial;
                        mats[3] = oculusBackMaterial;
                    }
                }
                else
                {
                    // There is no default case: a rarity outside these five leaves slots 1 to 3 as
                    // they were on the renderer.
                    switch (card.Rarity)
                    {
                        case RarityConfig.RARITIES.COMMON:
                            if (displayedState.Equals("p"))
                            {
                                mats[1] = commonPrismaticFrontMaterial;
                                mats[2] = prismaticPictureMaterial;
                                mats[3] = regularPrismaticBackMaterial;
                                prismaticSparkles.SetActive(true);
                            }
                            else
                            {
                                mats[1] = commonFrontMaterial;
                                mats[2] = regularPictureMaterial;
                                mats[3] = regularBackMaterial;
                            }
                            break;
                        case RarityConfig.RARITIES.UNCOMMON:
                            if (displayedState.Equals("p"))
                            {
                                mats[1] = uncommonPrismaticFrontMaterial;
                                mats[2] = prismaticPictureMaterial;
                                mats[3] = regularPrismaticBackMaterial;
                                prismaticSparkles.SetActive(true);
                            }
                            else
                            {
                                mats[1] = uncommonFrontMaterial;
                                mats[2] = regularPictureMaterial;
                                mats[3] = regularBackMaterial;
                            }
                            break;
                        case RarityConfig.RARITIES.RARE:
                            if (displayedState.Equals("p"))
                            {
                                mats[1] = rarePrismaticFrontMaterial;
                                mats[2] = prismaticPictureMaterial;
                                mats[3] = regularPrismaticBackMaterial;
                                prismaticSparkles.SetActive(true);
                            }
                            else
                            {
                                mats[1] = rareFrontMaterial;
                                mats[2] = holoPictureMaterial;
                                mats[3] = regularBackMaterial;
                            }
                            break;
                        case RarityConfig.RARITIES.COLLECTOR:
                            // Only the prismatic collector variant uses the unique picture (and so
                            // parallax). The normal collector card uses the holo picture with
                            // crSparkles.
                            if (displayedState.Equals("p"))
                            {
                                mats[1] = crPrismaticFrontMaterial;
                                mats[2] = uniquePictureMaterial;
                                mats[3] = crPrismaticBackMaterial;
                                prismaticSparkles.SetActive(true);
                                isUniqueMaterial = true;
                            }
                            else
                            {
                                mats[1] = crFrontMaterial;
                                mats[2] = holoPictureMaterial;
                                mats[3] = crBackMaterial;
                                crSparkles.SetActive(true);
                            }
                            break;
                        case RarityConfig.RARITIES.LEGENDARY:
                            if (displayedState.Equals("p"))
                            {
                                mats[1] = legendaryPrismaticFrontMaterial;
                                mats[2] = prismaticPictureMaterial;
                                mats[3] = legendaryPrismaticBackMaterial;
                                prismaticSparkles.SetActive(true);
                            }
                            else
                            {
                                mats[1] = legendaryFrontMaterial;
                                mats[2] = holoPictureMaterial;
                                mats[3] = legendaryBackMaterial;
                            }
                            break;
                    }
                }
                // Runs after the leader, oculus or rarity choice and replaces only the front.
                if (card.IsMeteora)
                {
                    if (displayedState.Equals("p"))
                    {
                        mats[1] = meteoraFrontPrismaticMaterial;
                    }
                    else
                    {
                        mats[1] = meteoraFrontMaterial;
                    }
                    // At the top level with a future release time the card shows the sleeping
                    // effect. Above the top level it is turned to its back, shows a countdown
                    // while the release is still ahead, and stops moving and rotating on hover.
                    // For example, with LevelMax 5, level 6 is flipped.
                    if(card.NextEvoReleaseTime > AcuteUtils.Timestamp && displayedLevel == card.LevelMax)
                    {
                        meteoraSleepingEffect.SetActive(true);
                    }
                    else if(displayedLevel > card.LevelMax)
                    {
                        transform.localRotation = Quaternion.Euler(0, 180, 0);

                        if(card.NextEvoReleaseTime > AcuteUtils.Timestamp)
                        {
                            meteoraTimerGroup.SetActive(true);
                            meteoraTimerText.text = BradaRio.GetTimerTextFromTimestamp((long)card.NextEvoReleaseTime);
                            // Started through the stored handle so that the next Refresh's
                            // SecureStop can end it.
                            Coroutines.SecureStart(MeteoraTimer(), ref meteoraTimerCr);
                        }
                        GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(false, false);
                        GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(false, true);
                    }
                }
                break;
        }
        // State "i" is drawn twice as deep on z and "rp" at depth 1, and both hide the base infos
        // until ShowImmortalInfos. Every other state shows the infos at depth 1.
        if (displayedState.Equals("i"))
        {
            transform.localScale = new Vector3(transform.localScale.x, transform.localScale.y, 2f);
            baseInfosGroup.SetActive(false);
        }
        else if (displayedState.Equals("rp"))
        {
            transform.localScale = new Vector3(transform.localScale.x, transform.localScale.y, 1f);
            baseInfosGroup.SetActive(false);
        }
        else
        {
            transform.localScale = new Vector3(transform.localScale.x, transform.localScale.y, 1f);
            baseInfosGroup.SetActive(true);
        }
        
        // Sparkles are turned off again since a state branch may have enabled one.
        if (grayscale)
        {
            prismaticSparkles.SetActive(false);
            crSparkles.SetActive(false);
            mtSparkles.SetActive(false);
            andromedaSparkles.SetActive(false);
            knightBlazeSparkles.SetActive(false);
            voidSparkles.SetActive(false);

            // Slot 0 keeps its colour. Each of slots 1 to 3 becomes a shared grayscale copy cached
            // under its name plus "_Grayscale", for example "rareFront" becomes
            // "rareFront_Grayscale", and is created with _GRAYSCALE_ON on first use. Two materials
            // with the same name share one copy.
            for(int i = 1; i <= 3; i++)
            {

            if (CommonAssetsMng.Instance.MaterialsCache.ContainsKey(mats[i].name + "_Grayscale"))
                {
                    mats[i] = CommonAssetsMng.Instance.MaterialsCache[mats[i].name + "_Grayscale"];
                }
                else
                {
                    Material mat = new Material(mats[i]);
                    mat.EnableKeyword("_GRAYSCALE_ON");
                    CommonAssetsMng.Instance.MaterialsCache.Add(mats[i].name + "_Grayscale", mat);
                    mats[i] = mat;
                }
            }
        }
        // Materials must be applied before ApplyParallax, which writes into the instanced slot 2
        // that SetCardMaterials produces.
        SetCardMaterials(mats);
        // Applied after the state branch so sprite materials follow the current grayscale flag.
        ApplySpriteGrayscale(grayscale);
        ApplyParallax();

        // A price tag needs a non-battle, non-info, non-market card with a positive price for the
        // displayed state. Its visibility also requires no suppression, a state other than "i" and
        // the clintz_card profile parameter.
        if (!(card is CardInBattle) && !isInfoCard && !(card is CardInMarket) && card.MarketData.GetPriceForState(displayedState) > 0)
        {
            noPriceGroup.SetActive(false);

            priceGroup.SetActive((!SuppressPriceTag) && (!displayedState.Equals("i")) && PlayerMng.Instance.ProfileParameters["clintz_card"]);
            priceText.text = BradaRio.GetCleanNumber(card.MarketData.GetPriceForState(displayedState));
        }
        else
        {
            // When there is no price tag, the no-price marker still requires every exclusion above
            // and also stays hidden while the team deck builder is active.
            noPriceGroup.SetActive((!SuppressPriceTag) && !displayedState.Equals("i") && !(card is CardInBattle) && !isInfoCard && !(card is CardInMarket) && !Scene3DUi.Instance.TeamDeckBuilderActive);
            priceGroup.SetActive(false);
        }

        // A market card counts everything owned; any other card counts copies at the shown level
        // and state. For example, 3 owned shows "x3". In state "i" the text is set but the group
        // stays hidden.
        if ((!SuppressPriceTag) && (!SuppressOwnedCount) && !(card is CardInBattle) && !isInfoCard && ((card is CardInMarket ? card.CollectionData.TotalOwned : card.CollectionData.GetOwnedForLevel(displayedLevel, displayedState)) > 0))
        {
            ownedCountGroup.SetActive(!displayedState.Equals("i"));
            ownedCountText.text = "<size=3>x</size>" + (card is CardInMarket ? card.CollectionData.TotalOwned : card.CollectionData.GetOwnedForLevel(displayedLevel, displayedState));
        }
        else
        {
            ownedCountGroup.SetActive(false);
        }

        // The ImmortalInk component, when present, runs only for state "i".
        if (GetComponent<ImmortalInk>() != null)
        {
            GetComponent<ImmortalInk>().enabled = displayedState.Equals("i");
        }

        // Stars, picture and bans come last because they read the level, state and grayscale
        // settled above; RefreshPictures also starts a new picture request.
        RefreshStars();
        RefreshPictures();
        RefreshBans();
    }
    public void EnableStickerz(Player player = null)
    {
        // Without an argument, the local player's stickers are shown.
        if (player == null) player = PlayerMng.Instance.Player;

        // Old stickers are destroyed before new ones are added, so repeated calls do not stack
        // duplicates.
        foreach (Transform t in stickerzParent)
        {
            Destroy(t.gameObject);
        }

        if(player.StuckStickers != null && player.StuckStickers.Count > 0)
        {
            stickerzCanvas.gameObject.SetActive(true);
            // Stickers are instantiated in ascending Layer order, so higher layers become later
            // siblings. IDs missing from StickerzHandler.Stickers are skipped.
            foreach (var uS in player.StuckStickers.OrderBy(sS => sS.Layer))
            {
                if (StickerzHandler.Stickers.ContainsKey(uS.ID))
                {
                    GameObject instance = Instantiate(stickerPrefab, stickerzParent) as GameObject;
                    StickerPrefab s = instance.GetComponent<StickerPrefab>();
                    s.SetSticker(StickerzHandler.Stickers[uS.ID]);
                    Vector2 stickerPositionBackToFront = StickerzHandler.GetBackPosFromSingle(uS.Position);
                    s.transform.localPosition = new Vector3(stickerPositionBackToFront.x, stickerPositionBackToFront.y, s.transform.localPosition.z);
                    // Scale is Size / 50 × 0.015625: size 50 gives 0.015625 and size 100 gives
                    // 0.03125. The sticker keeps the prefab's own z position.
                    s.transform.localScale = Vector3.one * (uS.Size / 50f) * 0.015625f;
                    s.transform.localRotation = Quaternion.Euler(0, 0, uS.Rotation);
                }
            }
        }
        else
        {
            // With no stickers, the canvas stays visible only while the round stamp needs it.
            stickerzCanvas.gameObject.SetActive(roundStamp != null && roundStamp.gameObject.activeSelf);
        }
    }

    // ROUND STAMP (new sequence only): the won/lost round sticker, pinned at the bottom of the card
    // face as a sibling of the stickerz parent and slapped on when the round resolves.
    Image roundStamp;
    bool roundStampWon;
    static Sprite wonStampSprite;
    static Sprite lostStampSprite;
    const float StampBox = 4.2f; // world box the stamp sprite is fitted into
    const float StampBottom = -6.2f; // stamp bottom edge, relative to the stickerz parent
    /// <summary>
    /// Requested with the same result that is already showing, it returns at once, so repeated
    /// refreshes never restart the slap. Both sprites are loaded once and shared by every card.
    /// </summary>
    void ShowRoundStamp(bool won, bool slap)
    {
        if (stickerzCanvas == null || stickerzParent == null) return;
        if (!VersusBattleHandler.NewSequenceEnabled) return; // new sequence only
        if (roundStamp != null && roundStamp.gameObject.activeSelf && roundStampWon == won) return;
        if (wonStampSprite == null) wonStampSprite = Resources.Load<Sprite>("Fight/round_won_sticker");
        if (lostStampSprite == null) lostStampSprite = Resources.Load<Sprite>("Fight/round_lost_sticker");
        Sprite sprite = won ? wonStampSprite : lostStampSprite;
        if (sprite == null) return;

        if (roundStamp == null)
        {
            GameObject go = new GameObject("RoundStamp", typeof(RectTransform), typeof(Image));
            roundStamp = go.GetComponent<Image>();
            roundStamp.raycastTarget = false;
            roundStamp.preserveAspect = true;
            RectTransform rt = (RectTransform)go.transform;
            // Placed under the parent of stickerzParent so that EnableStickerz, which destroys the
            // children of stickerzParent, leaves the stamp alone.
            rt.SetParent(stickerzParent.parent, false); // sibling of stickerzParent
            rt.sizeDelta = new Vector2(StampBox, StampBox);
        }
        roundStampWon = won;
        roundStamp.sprite = sprite;
        RectTransform rtr = (RectTransform)roundStamp.transform;
        // Moved to the end of the sibling list so it comes after the sticker group.
        rtr.SetAsLastSibling();
        // The stamp height is the box scaled by the sprite's aspect, capped at the box. A 200×100
        // sprite gives 2.1, so its centre sits at -6.2 + 1.05 = -5.15; a square or taller sprite
        // gives 4.2 and a centre at -4.1.
        float stampH = StampBox * Mathf.Min(1f, sprite.rect.height / sprite.rect.width); // world height of the sticker
        rtr.localPosition = stickerzParent.localPosition + new Vector3(0f, StampBottom + stampH * 0.5f, 0f);
        rtr.localRotation = Quaternion.Euler(0, 0, won ? 5f : -9f);
        roundStamp.gameObject.SetActive(true);
        stickerzCanvas.gameObject.SetActive(true);
        // A slap still running from an earlier call is cancelled before the scale is set again.
        LeanTween.cancel(roundStamp.gameObject);
        if (slap && !NewUI.FightHud.AnimationsOff)
        {
            // The slap starts at 1.7× and settles to 1 over 0.22 s with an overshoot; when
            // animations are off the stamp appears at once at full size.
            rtr.localScale = Vector3.one * 1.7f;
            LeanTween.scale(roundStamp.gameObject, Vector3.one, 0.22f).setEase(LeanTweenType.easeOutBack);
        }
        else
        {
            rtr.localScale = Vector3.one;
        }
    }

    void HideRoundStamp()
    {
        // Only the stamp is hidden; the stickerz canvas keeps its current state.
        if (roundStamp == null) return;
        LeanTween.cancel(roundStamp.gameObject);
        roundStamp.gameObject.SetActive(false);
    }

    public void RefreshStars()
    {
        // Children are numbered from 1. With LevelMax 4 and level 2 out of six children, the first
        // two are lit, the next two show the off sprite, and the last two are hidden.
        int i = 1;
        foreach (Transform t in starLayout)
        {
            if (displayedLevel >= i)
            {
                t.gameObject.SetActive(true);
                t.GetComponent<SpriteRenderer>().sprite = CommonAssetsMng.Instance.GetStarSprite(card.Rarity, displayedState);
                t.GetComponent<SpriteRenderer>().material = CommonAssetsMng.Instance.GetStarMaterial(displayedState);
            }
            else if (card.LevelMax >= i)
            {
                t.gameObject.SetActive(true);
                t.GetComponent<SpriteRenderer>().sprite = CommonAssetsMng.Instance.GetStarOffSprite();
                t.GetComponent<SpriteRenderer>().material = CommonAssetsMng.Instance.GetStarMaterial("");
            }
            else
            {
                t.gameObject.SetActive(false);
            }
            i++;
        }

        // Setting each star's material replaces any grayscale material, so the sprite grayscale is
        // applied again afterwards.
        ApplySpriteGrayscale(grayscale);
    }

    bool IsHoloILE()
    {
        // True only for serial 1 with a mask URL on the shown evolution; it decides both the holo
        // picture material and the extra mask load.
        return serial == 1 && !string.IsNullOrEmpty(card.GetEvo(displayedLevel).ILEMaskPictureURL);
    }

    /// <summary>
    /// Warms the HTTP/Texture cache for a card's picture (current evo) so a later
    /// RefreshPictures finds it in cache. Same URL/timestamp arithmetic as RefreshPictures.
    /// </summary>
    public void PreloadPicture(int level)
    {
        // Needs a set card and state, so it is only useful after SetCard's callback has run. It
        // uses the level passed in rather than the displayed one.
        if (card == null || displayedState == null || GameMng.Instance == null) return;
        if (level < card.LevelMin || level > card.LevelMax) return;
        var go = gameObject;
        string url = GameMng.Instance.ClientParameters.GetSetCharacterURL(card, level, displayedState.Equals("i"), displayedState.Equals("rp"));
        DateTime epochDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        // The year passed to the loader is the calendar year of TimestampAvailable, read as
        // seconds after the Unix epoch, the same as in RefreshPictures.
        epochDateTime = epochDateTime.AddSeconds(card.TimestampAvailable);
        // No callback is given, so the texture is only fetched and nothing on the card changes.
        TextureAPI.LoadCharacterPictureTexture(go, url, epochDateTime.Year, card.TimestampLastUpdate, null);
    }

    /// <summary>
    /// Get the picture and set it to the right material, apply Parallax effect if needed
    /// </summary>
    public void RefreshPictures()
    {
        // Unity's overloaded == makes this null when the component has been destroyed.
        if (this == null || gameObject == null || cardModel == null || clanSprite == null || displayedState == null) return; // destroyed mid-refresh
        // Taking a new id here means any load still running for an older request will drop its
        // result.
        int req = ++pictureRequestId; // any in-flight previous request is now stale
        pictureApplied = false;
        StopPictureFade();
        // The picture slot is hidden until the new texture arrives and fades in.
        cardModel.GetComponent<Renderer>().materials[2].SetFloat("_Alpha", 0f);
        var go = gameObject;
        string url = GameMng.Instance.ClientParameters.GetSetCharacterURL(card, displayedLevel, displayedState.Equals("i"), displayedState.Equals("rp"));

        DateTime epochDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        epochDateTime = epochDateTime.AddSeconds(card.TimestampAvailable);

        TextureAPI.LoadCharacterPictureTexture(go, url, epochDateTime.Year, card.TimestampLastUpdate, (texture) =>
        {
            // Re-checked when the texture arrives, since SetCard, another refresh or destruction
            // may have happened during the load.
            if (req != pictureRequestId || this == null || gameObject == null || cardModel == null) return; // superseded, or destroyed, while loading
            if (displayedState.Equals("i"))
            {
                // State "i" also gets a certificate number texture for the serial and, for a holo
                // card, a second load for the mask that uses the same request id check.
                cardModel.GetComponent<Renderer>().materials[2].SetTexture("_Number", CommonAssetsMng.Instance.GetCertificateNumber(serial));
                if (IsHoloILE()) TextureAPI.LoadCharacterPictureTexture(gameObject,
                    card.GetEvo(displayedLevel).ILEMaskPictureURL,
                    epochDateTime.Year,
                    card.TimestampLastUpdate,
                    (holoMask) =>
                    {
                        if (req != pictureRequestId || this == null || cardModel == null) return;
                        cardModel.GetComponent<Renderer>().materials[2].SetTexture("_HoloMask", holoMask);
                    });
            }
            // The picture is set after the number and mask request so that pictureApplied is true
            // as soon as the main texture is visible.
            cardModel.GetComponent<Renderer>().materials[2].SetTexture("_Character_Texture", texture);
            pictureApplied = true;
            // The flag is one-shot: it is cleared after use, so only the next picture skips the
            // 0.25 s fade.
            if (InstantNextPicture)
            {
                InstantNextPicture = false;
                StopPictureFade();
                SetPictureAlpha(1f);
            }
            else FadeInPicture();
        });

        Clan currentClan = card.Clan;
        Sprite clanSpriteNow = currentClan != null ? ClansMng.Instance.GetClanSpriteLow(currentClan) : null;
        clanSprite.sprite = clanSpriteNow;
        // While a card is infiltrated, its clan logo shows the infiltrated clan's logo through a glitch material.
        // The default material comes back as soon as InfiltratedClanID reverts to -1.
        if (clanSpriteDefaultMaterial != null && clanSprite.sharedMaterial != clanSpriteDefaultMaterial)
            clanSprite.sharedMaterial = clanSpriteDefaultMaterial; // a previous card might have left the glitch material
        // Only a valid infiltrated clan with an ID above 0 and a sprite gets the glitch material;
        // otherwise the default set just above stays.
        if (card is CardInBattle cib && cib.InfiltratedClanID >= 0)
        {
            Clan mole = ClansMng.Instance.GetClan(cib.InfiltratedClanID);
            Sprite moleSprite = (mole != null && mole.ID > 0) ? ClansMng.Instance.GetClanSpriteLow(mole) : null;
            if (moleSprite != null)
            {
                if (glitchMaterialInstance == null) glitchMaterialInstance = new Material(glitchMaterial);
                glitchMaterialInstance.SetTexture("_GlitchedSprite", moleSprite.texture);
                clanSprite.sharedMaterial = glitchMaterialInstance;
            }
        }

        // Runs last because the clan sprite's material may have just been replaced, and a sprite
        // swapped back here must turn gray again.
        ApplySpriteGrayscale(grayscale);
    }

    void RefreshBans()
    {
        // This is an exact type test, so only an object whose type is CardInBattle itself skips
        // the ban icons.
        if (card.GetType().Equals(typeof(CardInBattle))) return;
        // The icons depend only on the card flags and on the state being something other than "i".
        bool inCollection = !displayedState.Equals("i");
        efcBan.SetActive(inCollection && card.EFCBanned);
        efcMaxEvoBan.SetActive(inCollection && card.EFCMaxEvoBanned);
        efcTempBan.SetActive(inCollection && card.EFCTempBanned);
        efcLowBonus.SetActive(inCollection && card.EFCBonusLow);
        efcHighBonus.SetActive(inCollection && card.EFCBonusHigh);
        tourneyBan.SetActive(inCollection && card.TourneyBanned);
        tourneyMaxEvoBan.SetActive(inCollection && card.TourneyMaxEvoBanned);
    }

    /// <summary>
    /// Show or hide the ban icons.
    /// </summary>
    public void SetBansVisible(bool visible)
    {
        if (card == null) return;
        // Showing runs the same rules as RefreshBans; hiding switches every icon off whatever the
        // card flags.
        if (visible)
        {
            RefreshBans();
        }
        else
        {
            efcBan.SetActive(false);
            efcMaxEvoBan.SetActive(false);
            efcTempBan.SetActive(false);
            efcLowBonus.SetActive(false);
            efcHighBonus.SetActive(false);
            tourneyBan.SetActive(false);
            tourneyMaxEvoBan.SetActive(false);
        }
    }

    public void OnClick()
    {
        if (onClickCb != null) onClickCb(this);
    }

    public void OnLongClick()
    {
        // Without a long-click callback, a long click acts as a normal click.
        if (onLongClickCb != null) onLongClickCb(this);
        else OnClick();
    }
    public void DuringLongClick(float duration)
    {
        if (duringLongClickCb != null) duringLongClickCb(this, duration);
    }

    /// <summary>
    /// Grey out the ability/bonus texts whose pillz requirement is not met
    /// </summary>
    public void RefreshPillzPlayedConditionInVersus()
    {
        // Requires a CardInBattle. It only greys texts whose pillz requirement fails and never
        // sets them back to white; RefreshFightEffects does that.
        if (CardInBattle.Ability.AbilityData != null && !AbilityFeedbackHandler.IsPillzPlayedRequirementMet(BattleMng.Instance.CurrentBattle, CardInBattle.IsPlayerCard, CardInBattle.Ability.AbilityData, CardInBattle.PillzUsed))
        {
            abilityText.color = new Color(0.6f, 0.6f, 0.6f);
        }
        if (CardInBattle.Bonus.AbilityData != null && !AbilityFeedbackHandler.IsPillzPlayedRequirementMet(BattleMng.Instance.CurrentBattle, CardInBattle.IsPlayerCard, CardInBattle.Bonus.AbilityData, CardInBattle.PillzUsed))
        {
            bonusText.color = new Color(0.6f, 0.6f, 0.6f);
        }
    }

    /// <summary>
    /// Refresh every in-battle effect of the card: ability/bonus feedback, played state, veil, round result
    /// </summary>
    public void RefreshFightEffects()
    {
        if (BattleMng.Instance == null || BattleMng.Instance.CurrentBattle == null) return;

        // Requirements met: white text, with the advantage effect only when the ability has
        // in-hand requirements. Not met: grey text and no effect. No ability data: white text and
        // no effect. The bonus below follows the same rules.
        if (CardInBattle.Ability.AbilityData != null)
        {
            if (AbilityFeedbackHandler.IsAbilityInHandRequirementsMet(BattleMng.Instance.CurrentBattle, CardInBattle.InfiltratedClanID, CardInBattle.IsPlayerCard, CardInBattle.Ability.AbilityData, HasBeenPlayedInPreviousRound(), CardInBattle.PillzUsed))
            {
                abilityText.color = Color.white;
                abilityAdvantageEffect.SetActive(AbilityFeedbackHandler.HasInHandRequirements(CardInBattle.Ability.AbilityData));
            }
            else
            {
                abilityAdvantageEffect.SetActive(false);
                abilityText.color = new Color(0.6f, 0.6f, 0.6f);
            }
        }
        else
        {
            abilityAdvantageEffect.SetActive(false);
            abilityText.color = Color.white;
        }

        if (CardInBattle.Bonus.AbilityData != null)
        {
            if (AbilityFeedbackHandler.IsAbilityInHandRequirementsMet(BattleMng.Instance.CurrentBattle, CardInBattle.InfiltratedClanID, CardInBattle.IsPlayerCard, CardInBattle.Bonus.AbilityData, HasBeenPlayedInPreviousRound(), CardInBattle.PillzUsed))
            {
                bonusText.color = Color.white;
                bonusAdvantageEffect.SetActive(AbilityFeedbackHandler.HasInHandRequirements(CardInBattle.Bonus.AbilityData));
            }
            else
            {
                bonusAdvantageEffect.SetActive(false);
                bonusText.color = new Color(0.6f, 0.6f, 0.6f);
            }
        }
        else
        {
            bonusAdvantageEffect.SetActive(false);
            bonusText.color = Color.white;
        }

        // The first call that finds the card played this round records it in playedBounceShown; a
        // call made once it is no longer played clears the flag.
        bool playedNow = HasBeenPlayedThisRound();
        if (playedNow && !playedBounceShown)
        {
            playedBounceShown = true;
            SetPlayedHighlight(true);
        }
        else
        {
            if (!playedNow) playedBounceShown = false;
            SetPlayedHighlight(playedNow);
        }
        pillzUsedBg.SetActive(false);

        // In the new sequence outside the versus and post_round steps, ApplyEmphasis decides the
        // size. Otherwise a played card is DuelScale during the duel, 1.1 when not, and any other
        // card is 1.
        if (EmphasisApplies()) ApplyEmphasis();
        else transform.localScale = playedNow ? Vector3.one * (InDuel() ? DuelScale : PlayedWaitScale) : Vector3.one;

        // A card resting at home (or at the played lift) snaps to its current resting place
        if (moveTweenID == -1)
        {
            Vector3 p = transform.localPosition;
            if (p.sqrMagnitude < 0.001f || (Mathf.Abs(Mathf.Abs(p.y) - PlayIdleLift) < 0.001f && Mathf.Abs(p.x) < 0.001f && Mathf.Abs(p.z) < 0.001f))
            {
                transform.localPosition = RestLocalPosition;
            }
        }

        // A card played this round is drawn above the others.
        GetComponent<UnityEngine.Rendering.SortingGroup>().sortingOrder = HasBeenPlayedThisRound() ? 11 : 0;

        LevitateOnHover levitate = GetComponent<LevitateOnHover>();
        // Once the card was played in a previous round, hover motion is turned off and the
        // component disabled; this happens only once, while it is still enabled.
        if (levitate.enabled && HasBeenPlayedInPreviousRound())
        {
            levitate.SetShouldMoveWhenHovering(false, false);
            levitate.SetShouldRotateWhenHovering(false, false);
            levitate.enabled = false;
        }

        previouslyPlayedEffect.SetActive(PlayedVeilApplies());

        // A card played in a previous round shows its round result and a stamp without the slap;
        // every ability and bonus effect is cleared and both texts go back to white.
        if (HasBeenPlayedInPreviousRound())
        {
            bool won = ((CardInBattle)card).RoundWon;
            winRoundSprite.SetActive(won);
            loseRoundSprite.SetActive(!won);
            ShowRoundStamp(won, false);
            abilityAdvantageEffect.SetActive(false);
            abilityBlockedEffect.SetActive(false);
            abilityProtectedEffect.SetActive(false);
            bonusAdvantageEffect.SetActive(false);
            bonusBlockedEffect.SetActive(false);
            bonusProtectedEffect.SetActive(false);
            abilityText.color = Color.white;
            bonusText.color = Color.white;
        }

        ApplySpentLook();

        // For the "frozn" clan, the angry particles mirror the bonus advantage effect.
        if (card.Clan != null && card.Clan.GetCodename().Equals("frozn"))
        {
            clanAngryParticlesEffect.SetActive(bonusAdvantageEffect.activeSelf);
        }
    }

    public void CheckIfAbilityAndBonusBlocked(bool abilityBlocked, bool bonusBlocked)
    {
        // For an inverted ability, a block counts as an advantage. The text pulses to 2× and back,
        // 0.2 s each way, only when the advantage effect was not on already; otherwise the block
        // is shown normally.
        if (abilityBlocked)
        {
            if (IsAbilityStopAdvantage())
            {
                if (!abilityAdvantageEffect.activeSelf)
                {
                    LeanTween.scale(abilityText.gameObject, Vector3.one * 2f, ReturnPause).setOnComplete(() => LeanTween.scale(abilityText.gameObject, Vector3.one, ReturnPause));
                }
                abilityAdvantageEffect.SetActive(true);
            }
            else BlockAbility();
        }
        if (bonusBlocked)
        {
            if (IsBonusStopAdvantage())
            {
                if (!bonusAdvantageEffect.activeSelf)
                {
                    LeanTween.scale(bonusText.gameObject, Vector3.one * 2f, ReturnPause).setOnComplete(() => LeanTween.scale(bonusText.gameObject, Vector3.one, ReturnPause));
                }
                bonusAdvantageEffect.SetActive(true);
            }
            else BlockBonus();
        }
    }

    public void BlockAbility()
    {
        abilityAdvantageEffect.SetActive(false);
        abilityBlockedEffect.SetActive(true);
    }

    public void SetAbilityPillzCheck(bool show, bool crossed)
    {
        // The group controls visibility; inside it exactly one of crossed and ok is active.
        abilityPillzCheckGroup.SetActive(show);
        abilityPillzCheckCrossed.SetActive(crossed);
        abilityPillzCheckOk.SetActive(!crossed);
    }

    public void ProtectAbility()
    {
        // Protection replaces the blocked effect rather than being added to it.
        abilityBlockedEffect.SetActive(false);
        abilityProtectedEffect.SetActive(true);
    }

    public void BlockBonus()
    {
        bonusAdvantageEffect.SetActive(false);
        bonusBlockedEffect.SetActive(true);
        // Blocking the bonus also stops the angry clan particles that RefreshFightEffects ties to
        // the bonus advantage.
        clanAngryParticlesEffect.SetActive(false);
    }

    public void SetBonusPillzCheck(bool show, bool crossed)
    {
        bonusPillzCheckGroup.SetActive(show);
        bonusPillzCheckCrossed.SetActive(crossed);
        bonusPillzCheckOk.SetActive(!crossed);
    }

    public void ShowPlayerHitCardEffect()
    {
        playerHitCardEffect.SetActive(true);
        ParticleSystem ps = playerHitCardEffect.GetComponent<ParticleSystem>();
        // Stop then Play restarts the particles even when a previous hit is still playing, and the
        // effect is hidden after one main duration.
        ps.Stop();
        ps.Play();
        LeanTween.delayedCall(ps.main.duration, () => playerHitCardEffect.SetActive(false));
    }

    public void ShowOpponentHitCardEffect()
    {
        opponentHitCardEffect.SetActive(true);
        ParticleSystem ps = opponentHitCardEffect.GetComponent<ParticleSystem>();
        ps.Stop();
        ps.Play();
        LeanTween.delayedCall(ps.main.duration, () => opponentHitCardEffect.SetActive(false));
    }

    public bool HasBeenPlayedThisRound()
    {
        // Requires a CardInBattle, because the cast throws otherwise. With LocalRound 3, a card
        // with RoundPlayed 2 counts as played this round.
        return BattleMng.Instance.CurrentBattle.LocalRound - 1 == ((CardInBattle)card).RoundPlayed;
    }

    public bool HasBeenPlayedInPreviousRound()
    {
        // With LocalRound 3, RoundPlayed 0 or 1 counts as played earlier, while RoundPlayed below
        // 0 means not played and is excluded.
        return BattleMng.Instance.CurrentBattle.LocalRound - 1 > ((CardInBattle)card).RoundPlayed && !(((CardInBattle)card).RoundPlayed < 0);
    }

    public bool HasWonRound()
    {
        return ((CardInBattle)card).RoundWon;
    }

    public bool CheckIfShowFury()
    {
        // Fury is shown only when overdose does not replace it. The floating text is skipped while
        // the suspense HUD is active, but the sound always plays.
        bool show = CardInBattle.IsFury && !IsOverdose();
        furyEffect.SetActive(show);
        if (show)
        {
            if (!NewUI.FightHud.SuspenseEnabled || NewUI.FightHud.Current == null)
            {
                FightFXsUI.Instance.SpawnFadingTextFromWorldPosition("FURY", true, FightFXsUI.TEXT_COLOR.HIT_LIFE, damagesText.transform.position, 1f, 3f, true);
            }
            SoundMng.Instance.PlaySFX("fight_fury_*", 1f);
        }
        return show;
    }

    public bool IsOverdose()
    {
        if (CardInBattle.IsFury)
        {
            // Overdose is checked on the side that owns the card, and only for a fury card.
            if (!CardInBattle.IsPlayerCard) return BattleMng.Instance.CurrentBattle.Opponent.HasOverdose();
            return BattleMng.Instance.CurrentBattle.Player.HasOverdose();
        }
        return false;
    }

    public bool CheckIfShowOverdose()
    {
        overdoseEffect.SetActive(IsOverdose());
        if (IsOverdose())
        {
            if (!NewUI.FightHud.SuspenseEnabled || NewUI.FightHud.Current == null)
            {
                FightFXsUI.Instance.SpawnFadingTextFromWorldPosition("OVERDOSE", true, FightFXsUI.TEXT_COLOR.DECREASE, damagesText.transform.position, 1f, 3f, true);
            }
            SoundMng.Instance.PlaySFX("fight_fury_*", 1f);
        }
        return IsOverdose();
    }

    public void HideFury()
    {
        furyEffect.SetActive(false);
        overdoseEffect.SetActive(false);
    }

    public void IncreasePowerByPillz()
    {
        // The current text is parsed as an integer and the base power added: "7" with base power 5
        // becomes "12". A non-numeric text makes the conversion throw.
        powerText.text = (Convert.ToInt32(powerText.text) + card.GetEvo(displayedLevel).Power).ToString();
    }

    // The selected effect stays off whatever the played state
    void SetPlayedHighlight(bool on)
    {
        if (selectedEffect != null) selectedEffect.SetActive(false);
    }

    /// <summary>
    /// Shared by all cards. ApplyEmphasis and the hover methods compare against it to treat the
    /// selected card apart.
    /// </summary>
    public static CardPrefab Selected;

    // DUEL ZOOM (new performance sequence only): the size of the cards at the VS, and the
    // emphasis sizes of the selected and played cards.
    public static float DuelScale = 1.25f;
    /// <summary>
    /// Caps the emphasis size given to the selected card in ApplyEmphasis.
    /// </summary>
    public const float MaxDuelScale = 1.25f;
    public const float MinDuelScale = 0.7f;
    public const float PlayedWaitScale = 1.1f;

    /// <summary>
    /// Return the World-space height of the card (in model space) (used at the last moment to adapt card depth when focusing it and backing to scene)
    /// </summary>
    float CardHeightInModelSpace()
    {
        // Without a BoxCollider the height is 2. Otherwise collider height × own lossy y / model
        // lossy y; for example 4 × 0.5 / 0.25 = 8.
        var col = GetComponent<BoxCollider>();
        if (col == null) return 2f;
        return col.size.y * transform.lossyScale.y / CardModel.transform.lossyScale.y;
    }

    // Resting local position: a card already played this round stays raised
    // until the round resolves. Everything that moves a card home goes through this.
    Vector3 RestLocalPosition
    {
        get
        {
            // A card not played this round rests at the origin. A played player card sits 0.6
            // below it and an opponent card 0.6 above.
            if (!HasBeenPlayedThisRound()) return Vector3.zero;
            bool player = card is CardInBattle c && c.IsPlayerCard;
            return new Vector3(0f, player ? -PlayIdleLift : PlayIdleLift, 0f);
        }
    }

    /// <summary>
    /// -1 means no tween of that kind is running. Each tween's completion resets it, and
    /// RefreshFightEffects reads moveTweenID before snapping a card home.
    /// </summary>
    int moveTweenID = -1;
    int rotateTweenID = -1;

    public void MoveTo(Vector3 destination, float duration, LeanTweenType easing = LeanTweenType.linear)
    {
        // LeanTween.move works on the world position, unlike the local moves further down.
        CardSpring.Stop(gameObject); // the new move replaces any running spring
        if (moveTweenID != -1)
        {
            LeanTween.cancel(moveTweenID);
            moveTweenID = -1;
        }
        moveTweenID = LeanTween.move(gameObject, destination, duration).setEase(easing).setOnComplete(() => { moveTweenID = -1; }).uniqueId;
    }

    public void MoveTo(Vector3 destination, float duration, AnimationCurve easing)
    {
        CardSpring.Stop(gameObject);
        if (moveTweenID != -1)
        {
            LeanTween.cancel(moveTweenID);
            moveTweenID = -1;
        }
        moveTweenID = LeanTween.move(gameObject, destination, duration).setEase(easing).setOnComplete(() => { moveTweenID = -1; }).uniqueId;
    }
    public void RotateTo(Vector3 rotation, float duration, float delay = 0f, LeanTweenType easing = LeanTweenType.linear)
    {
        // The previous rotation is cancelled when the delay ends, not at the time RotateTo is
        // called.
        LeanTween.delayedCall(delay, () =>
        {
            if (rotateTweenID != -1)
            {
                LeanTween.cancel(rotateTweenID);
                rotateTweenID = -1;
            }
            rotateTweenID = LeanTween.rotate(gameObject, rotation, duration).setEase(easing).setOnComplete(() => { rotateTweenID = -1; }).uniqueId;
        });
    }

    // SPRING-DRIVEN SEQUENCE (CardSpring): springs in local space, used by the new performance
    // sequence only; a running move tween is cancelled first.
    public void SpringTo(Vector3 worldTarget, float hz, float damping, float throwSpeed)
    {
        // Only a move tween is cancelled, so a running rotation tween goes on alongside the
        // spring.
        if (moveTweenID != -1)
        {
            LeanTween.cancel(moveTweenID);
            moveTweenID = -1;
        }
        // The spring runs in local space, so the world target is converted into the parent's
        // space.
        Vector3 target = transform.parent != null ? transform.parent.InverseTransformPoint(worldTarget) : worldTarget;
        // the card is thrown along its path to the target
        CardSpring.Get(gameObject).Position(target, hz, damping, null, (target - transform.localPosition) * throwSpeed);
    }

    // Spring back to the resting place with an initial kick; the card rolls along its path and
    // turns to flipY on the same spring.
    public void SpringHome(float hz, float damping, Vector3 kick, float flipY = 0f)
    {
        if (moveTweenID != -1)
        {
            LeanTween.cancel(moveTweenID);
            moveTweenID = -1;
        }
        if (rotateTweenID != -1)
        {
            LeanTween.cancel(rotateTweenID);
            rotateTweenID = -1;
        }
        // Traced: a rest distance of 3 with card width 1 gives pathCards 2, so the rotation
        // stiffness is hz × 1.15 × 0.5. toRest.x = 1.5 gives drift 0.5 and a z spin kick of -80.
        // Rotation damping is never below 0.85.
        Vector3 toRest = RestLocalPosition - transform.localPosition;
        // The width is floored at 0.01 so the divisions below never divide by zero.
        float cardW = Mathf.Max(0.01f, CardWidthLocal());
        float pathCards = toRest.magnitude / (1.5f * cardW); // path length in card widths
        float tilt = hz * 1.15f * Mathf.Clamp(1f / Mathf.Max(1f, pathCards), 0.5f, 1f);
        float drift = Mathf.Clamp(toRest.x / (3f * cardW), -1f, 1f);
        CardSpring.Get(gameObject)
            .Position(RestLocalPosition, hz, damping, null, kick)
            .Rotation(new Vector3(0f, flipY, 0f), tilt, Mathf.Max(0.85f, damping), null, new Vector3(0f, 0f, drift * -160f));
    }

    // Local width of the card (its main collider)
    float CardWidthLocal()
    {
        var col = GetComponent<BoxCollider>();
        // Without a BoxCollider the width falls back to 1.
        return col != null ? col.size.x * transform.localScale.x : 1f;
    }
    public void ResetPosAndRot(float duration, LeanTweenType easing = LeanTweenType.linear, float delay = 0f)
    {
        CardSpring.Stop(gameObject);
        if (moveTweenID != -1)
        {
            LeanTween.cancel(moveTweenID);
            moveTweenID = -1;
        }
        // The position and rotation tweens share the same duration, easing and delay, so both land
        // together at the rest pose.
        moveTweenID = LeanTween.moveLocal(gameObject, RestLocalPosition, duration).setEase(easing).setDelay(delay).setOnComplete(() => { moveTweenID = -1; }).uniqueId;
        if (rotateTweenID != -1)
        {
            LeanTween.cancel(rotateTweenID);
            rotateTweenID = -1;
        }
        rotateTweenID = LeanTween.rotateLocal(gameObject, Vector3.zero, duration).setEase(easing).setDelay(delay).setOnComplete(() => { rotateTweenID = -1; }).uniqueId;
    }
    public void ResetPos(float duration, LeanTweenType easing = LeanTweenType.linear)
    {
        CardSpring.Stop(gameObject);
        if (moveTweenID != -1)
        {
            LeanTween.cancel(moveTweenID);
            moveTweenID = -1;
        }
        moveTweenID = LeanTween.moveLocal(gameObject, RestLocalPosition, duration).setEase(easing).setOnComplete(() => { moveTweenID = -1; }).uniqueId;
    }
    public void Bump()
    {
        // Pushes the card 5 units along local -z and back, 0.33 s each way, with a random tilt of
        // up to 5° per axis. These tweens are not tracked, so MoveTo does not cancel them.
        LeanTween.moveLocal(gameObject, RestLocalPosition + new Vector3(0, 0, -5), 0.33f).setEase(LeanTweenType.easeOutQuart).setOnComplete(() => LeanTween.moveLocal(gameObject, RestLocalPosition, 0.33f).setEase(LeanTweenType.easeInQuart));
        LeanTween.rotateLocal(gameObject, new Vector3(UnityEngine.Random.Range(-5f, 5f), UnityEngine.Random.Range(-5f, 5f), UnityEngine.Random.Range(-5f, 5f)), 0.33f).setEase(LeanTweenType.easeOutQuart).setOnComplete(() => LeanTween.rotateLocal(gameObject, Vector3.zero, 0.33f).setEase(LeanTweenType.easeInQuart));
    }

    public void RaiseRoundPower(int roundPower)
    {
        powerText.text = roundPower.ToString();
        // The colour comes from comparing with the base power of the shown evolution. An increase
        // or equal value uses a black underlay and a decrease a white one; SetMaterialDirty makes
        // the change show.
        if(roundPower > card.GetEvo(displayedLevel).Power)
        {
            powerText.color = FightFXsUI.Instance.IncreaseColor;
            // fontMaterial gives this text its own material instance, so the underlay change does
            // not reach other texts that share the font.
            powerText.fontMaterial.SetColor("_UnderlayColor", Color.black);
            powerText.SetMaterialDirty();
        }
        else if(roundPower == card.GetEvo(displayedLevel).Power)
        {
            powerText.color = FightFXsUI.Instance.NormalColor;
            powerText.fontMaterial.SetColor("_UnderlayColor", Color.black);
            powerText.SetMaterialDirty();
        }
        else
        {
            powerText.color = FightFXsUI.Instance.DecreaseColor;
            powerText.fontMaterial.SetColor("_UnderlayColor", Color.white);
            powerText.SetMaterialDirty();
        }
    }

    public void RaiseRoundDamages(int roundDamages)
    {
        damagesText.text = roundDamages.ToString();
        if(roundDamages > card.GetEvo(displayedLevel).Damages)
        {
            damagesText.color = FightFXsUI.Instance.IncreaseColor;
            damagesText.fontMaterial.SetColor("_UnderlayColor", Color.black);
            damagesText.SetMaterialDirty();
        }
        else if(roundDamages == card.GetEvo(displayedLevel).Damages)
        {
            damagesText.color = FightFXsUI.Instance.NormalColor;
            damagesText.fontMaterial.SetColor("_UnderlayColor", Color.black);
            damagesText.SetMaterialDirty();
        }
        else
        {
            damagesText.color = FightFXsUI.Instance.DecreaseColor;
            damagesText.fontMaterial.SetColor("_UnderlayColor", Color.white);
            damagesText.SetMaterialDirty();
        }
    }

    public void ResetPowerAndDamages()
    {
        powerText.text = card.GetEvo(displayedLevel).Power.ToString();
        damagesText.text = card.GetEvo(displayedLevel).Damages.ToString();
        powerText.color = Color.white;
        powerText.fontMaterial.SetColor("_UnderlayColor", Color.black);
        powerText.SetMaterialDirty();
        damagesText.color = Color.white;
        damagesText.fontMaterial.SetColor("_UnderlayColor", Color.black);
        damagesText.SetMaterialDirty();
        // Clearing the flag means a refresh no longer keeps a battle projection on these texts.
        isProjectionApplied = false;
    }

    public bool IsGrayscale => grayscale;

    // Grayscale: besides the card materials, every sprite of the prefab is swapped to a shared
    // desaturating sprite material while grayscale is on, and restored afterwards.
    static Material spriteGrayMat;
    /// <summary>
    /// Each sprite's material from before grayscale, restored when grayscale turns off.
    /// </summary>
    readonly Dictionary<SpriteRenderer, Material> spriteMatsBeforeGray = new Dictionary<SpriteRenderer, Material>();

    public void SetGrayscaleEffect(bool grayscale)
    {
        this.grayscale = grayscale;
        // A full Refresh is needed because the card materials and the sprite grayscale are both
        // chosen there.
        Refresh();
    }

    void ApplySpriteGrayscale(bool on)
    {
        if (on)
        {
            if (spriteGrayMat == null)
            {
                Shader sh = Shader.Find("Hidden/UR/SpriteGrayscale");
                // Without a supported grayscale shader, grayscale is skipped and sprites keep
                // their materials.
                if (sh == null || !sh.isSupported) return;
                spriteGrayMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave }; // never unloaded with unused assets
            }
            foreach (SpriteRenderer sr in GetComponentsInChildren<SpriteRenderer>(true))
            {
                // Sprites that are already gray are skipped, so the stored original is never
                // overwritten with the gray material.
                if (sr.sharedMaterial == spriteGrayMat) continue;
                spriteMatsBeforeGray[sr] = sr.sharedMaterial;
                sr.sharedMaterial = spriteGrayMat;
            }
        }
        else if (spriteMatsBeforeGray.Count > 0)
        {
            foreach (KeyValuePair<SpriteRenderer, Material> kv in spriteMatsBeforeGray)
            {
                // Only sprites still using the gray material get their old one back; a sprite
                // given another material in the meantime keeps it.
                if (kv.Key != null && kv.Key.sharedMaterial == spriteGrayMat) kv.Key.sharedMaterial = kv.Value;
            }
            spriteMatsBeforeGray.Clear();
        }
    }

    public bool IsAbilityStopAdvantage()
    {
        // The ability counts as an inverted advantage only when its data exists and has IsInverted
        // set.
        return (CardInBattle.Ability.AbilityData != null && CardInBattle.Ability.AbilityData.IsInverted);
    }
    public bool IsBonusStopAdvantage()
    {
        return (CardInBattle.Bonus.AbilityData != null && CardInBattle.Bonus.AbilityData.IsInverted);
    }

    // One pending veil fade at a time; veilAlpha keeps the veil material's original alpha.
    float veilAlpha = -1f; // -1 = none captured yet
    int veilTween = -1;
    // Show the played veil at once.
    public void ForcePreviouslyPlayedEffect()
    {
        previouslyPlayedEffect.SetActive(true);
    }

    // Fade the played veil in, up to its original alpha.
    public void FadeInPreviouslyPlayedEffect(float seconds)
    {
        MeshRenderer mR = previouslyPlayedEffect.GetComponent<MeshRenderer>();
        previouslyPlayedEffect.SetActive(true);
        if (mR == null || seconds <= 0f) return;
        // Reading material gives the veil its own instance, so fading it leaves other veils alone.
        Material mat = mR.material;
        if (veilAlpha < 0f) veilAlpha = mat.color.a;
        // A fade still running is cancelled so two tweens never write the alpha at once.
        if (veilTween != -1) LeanTween.cancel(veilTween);
        Color init = mat.color;
        init.a = 0f;
        mat.color = init;
        veilTween = LeanTween.value(previouslyPlayedEffect, (a) =>
        {
            if (mat != null)
            {
                Color color = mat.color;
                color.a = a;
                mat.color = color;
            }
        }, 0f, veilAlpha, seconds).setEase(LeanTweenType.easeInOutSine).setOnComplete(() => { veilTween = -1; }).uniqueId;
    }

    // Show the played veil only where it applies.
    public void ResetPreviouslyPlayedEffect()
    {
        previouslyPlayedEffect.SetActive(PlayedVeilApplies());
    }

    // Fade out a live veil that no longer applies, then restore the material's original alpha
    public void FadeOutDuelVeil(float seconds)
    {
        // Only a veil that is showing and no longer applies fades out. Without a mesh renderer or
        // a duration, it is hidden at once.
        if (!previouslyPlayedEffect.activeSelf || PlayedVeilApplies()) return;
        MeshRenderer mR = previouslyPlayedEffect.GetComponent<MeshRenderer>();
        if (mR == null || seconds <= 0f) { previouslyPlayedEffect.SetActive(false); return; }
        Material mat = mR.material;
        if (veilAlpha < 0f) veilAlpha = mat.color.a;
        if (veilTween != -1) LeanTween.cancel(veilTween);
        // Starts from the current alpha, so a fade-in cut short fades out smoothly from where it
        // stopped.
        float from = mat.color.a; // continue from wherever the current alpha is
        veilTween = LeanTween.value(previouslyPlayedEffect, (a) =>
        {
            if (mat != null)
            {
                Color color = mat.color;
                color.a = a;
                mat.color = color;
            }
        }, from, 0f, seconds).setEase(LeanTweenType.easeInOutSine).setOnComplete(() =>
        {
            veilTween = -1;
            // The callback may run after the card is destroyed; Unity's overloaded == catches
            // that.
            if (this == null) return;
            previouslyPlayedEffect.SetActive(PlayedVeilApplies());
            // The original alpha is put back after the fade so the next time the veil is shown it
            // is not invisible.
            if (mat != null && veilAlpha >= 0f)
            {
                Color color = mat.color;
                color.a = veilAlpha;
                mat.color = color;
            }
        }).uniqueId;
    }

    bool PlayedVeilApplies()
    {
        // The veil is used only by the older sequence, for cards played in an earlier round.
        return HasBeenPlayedInPreviousRound() && !VersusBattleHandler.NewSequenceEnabled;
    }

    public void DisablePlayedEffect()
    {
        // The emphasis is reset to 1 so that the next ApplyEmphasis or SetDuelScale call restarts
        // from a known size.
        if (emphasisTween != -1) { LeanTween.cancel(emphasisTween); emphasisTween = -1; }
        emphasisScale = 1f;
        SetPlayedHighlight(false);
        previouslyPlayedEffect.SetActive(false);
        pillzUsedBg.SetActive(false);
        winRoundSprite.SetActive(false);
        loseRoundSprite.SetActive(false);
        HideRoundStamp();
        if (VersusBattleHandler.NewSequenceEnabled) SetDuelScale(); // new sequence: a new round starts at the VS zoom
        else transform.localScale = Vector3.one;
        GetComponent<UnityEngine.Rendering.SortingGroup>().sortingOrder = 0;
    }

    /// <summary>
    /// Provide the hover (player side only)
    /// </summary>
    public void EnableHoverEffect(bool s)
    {
        // No hover glow during the duel or on the selected card.
        hoverEffect.SetActive(s && !InDuel() && Selected != this);
    }

    /// <summary>
    /// Provide the hover within decks
    /// </summary>
    public void EnableSelectedInDeckEffect(bool s)
    {
        hoverEffect.SetActive(s);
    }

    /// <summary>
    /// Provide the hover when the player is pillzing
    /// </summary>
    public void EnablePillzingEffect(bool s)
    {
        pillzingEffect.SetActive(s && !InDuel());
    }

    // During the duel (new sequence, versus shown) there is no hover glow and no pillzing glow.
    bool InDuel()
    {
        // True only in the new sequence, on a battle card, while the battle scene is showing the
        // versus.
        return VersusBattleHandler.NewSequenceEnabled && BattleScene.Instance != null && card is CardInBattle && BattleScene.Instance.IsShowingVersus;
    }

    /// <summary>
    /// Turn off the hover and pillzing glows
    /// </summary>
    public void ClearChoiceGlows() {
        if (hoverEffect != null) hoverEffect.SetActive(false);
        if (pillzingEffect != null) pillzingEffect.SetActive(false);
    }

    /// <summary>
    /// Provide the hover; in battle the opponent is told which card is hovered
    /// </summary>
    public void OnHover()
    {
        // In battle the opponent is told the InBattleID of the hovered card. Outside a battle the
        // hover shows immortal/rampage infos instead.
        if (BattleScene.Instance != null && BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null && BattleMng.Instance.CurrentBattle.Opponent != null && this.CardInBattle != null)
        {
            SocketMng.Instance.SendDirectEvent(BattleMng.Instance.CurrentBattle.Opponent.ID, SocketMng.EVENT_TYPE.HOVER_CARD, CardInBattle.InBattleID.ToString());
            // tilt only my own card, only while it has not been played
            if (CardInBattle.IsPlayerCard && CardInBattle.RoundPlayed < 0) GetComponent<CardTilt>()?.SetHovered(true);
            // The glow needs an own unplayed card that is not selected, outside the duel.
            if (hoverEffect != null && this.CardInBattle.IsPlayerCard && this.CardInBattle.RoundPlayed < 0 && Selected != this && !InDuel()) // own unplayed card only
            {
                hoverEffect.SetActive(true);
            }
        }
        else ShowImmortalInfos();

        // For state "i", the ink component is told about the hover in both cases.
        if (GetComponent<ImmortalInk>() != null && displayedState.Equals("i"))
        {
            GetComponent<ImmortalInk>().OnHover();
        }
    }

    void ApplyParallax()
    {
        // Only unique picture materials get parallax, written into the instanced slot 2 after
        // SetCardMaterials.
        if (isUniqueMaterial)
        {
            Material mat = cardModel.GetComponent<Renderer>().materials[2];
            mat.SetFloat("_ParallaxPower", 0.09f);
            mat.SetVector("_PictureTiling", new Vector4(0.9f, 0.9f, 0, 0));
            mat.SetVector("_PictureOffset", new Vector4(0.05f, 0.05f, 0, 0));
        }
    }

    /// <summary>
    /// Remove the hover; in battle the opponent is told the card is no longer hovered
    /// </summary>
    public void OnUnhover()
    {
        if (BattleScene.Instance != null && BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null && BattleMng.Instance.CurrentBattle.Opponent != null && this.CardInBattle != null)
        {
            // The unhover event mirrors OnHover; the tilt is released even when the card was
            // played.
            SocketMng.Instance.SendDirectEvent(BattleMng.Instance.CurrentBattle.Opponent.ID, SocketMng.EVENT_TYPE.UNHOVER_CARD, CardInBattle.InBattleID.ToString());
            if (hoverEffect != null && this.CardInBattle.IsPlayerCard)
            {
                hoverEffect.SetActive(false);
            }
            GetComponent<CardTilt>()?.SetHovered(false);
        }
        else HideImmortalInfos();
        
        if (GetComponent<ImmortalInk>() != null && displayedState.Equals("i"))
        {
            GetComponent<ImmortalInk>().OnUnhover();
        }
    }

    /// <summary>
    /// Show the number of pillz used on the card
    /// </summary>
    public void SetPillzUsed(int p) {
        pillzUsedBg.SetActive(true);
        // For example, 3 shows the pillz sprite followed by a small "x" and "3".
        pillzUsedText.text = "<sprite name=\"pillz\"><size=3>x</size>" + p.ToString();
    }

    Coroutine meteoraTimerCr = null;
    /// <summary>
    /// A little timer refreshing alone without requiring full refresh
    /// </summary>
    System.Collections.IEnumerator MeteoraTimer()
    {
        // Refreshes once a second. It stops when the group is hidden or the release time has
        // passed, or when Refresh stops it.
        while (meteoraTimerGroup.activeSelf && card.NextEvoReleaseTime > AcuteUtils.Timestamp)
        {
            meteoraTimerText.text = BradaRio.GetTimerTextFromTimestamp((long)card.NextEvoReleaseTime, false, 3);
            yield return new WaitForSeconds(1f);
        }
    }

    public void ShowImmortalInfos()
    {
        // For "i" and "rp" the front is swapped to its infos material and the base infos are
        // shown; SetCardMaterials keeps ownership of the instanced slots right. Other states are
        // left as they are.
        if (displayedState.Equals("i"))
        {
            Material[] mats = cardModel.GetComponent<Renderer>().sharedMaterials;
            mats[1] = immortalFrontInfosMaterial;
            SetCardMaterials(mats);
            baseInfosGroup.SetActive(true);

            // Unlike Refresh, this test does not look at SuppressPriceTag.
            if ((!SuppressOwnedCount) && !(card is CardInBattle) && !isInfoCard && ((card is CardInMarket ? card.CollectionData.TotalOwned : card.CollectionData.GetOwnedForLevel(displayedLevel, displayedState)) > 0))
            {
                ownedCountGroup.SetActive(true);
            }
        }
        else if (displayedState.Equals("rp"))
        {
            Material[] mats = cardModel.GetComponent<Renderer>().sharedMaterials;
            mats[1] = rampageFrontInfosMaterial;
            SetCardMaterials(mats);
            baseInfosGroup.SetActive(true);

            if ((!SuppressOwnedCount) && !(card is CardInBattle) && !isInfoCard && ((card is CardInMarket ? card.CollectionData.TotalOwned : card.CollectionData.GetOwnedForLevel(displayedLevel, displayedState)) > 0))
            {
                ownedCountGroup.SetActive(true);
            }
        }
    }

    public void HideImmortalInfos()
    {
        // Restores the plain front and hides the base infos and owned count, matching what Refresh
        // leaves for these states.
        if (displayedState.Equals("i"))
        {
            Material[] mats = cardModel.GetComponent<Renderer>().sharedMaterials;
            mats[1] = immortalFrontMaterial;
            SetCardMaterials(mats);
            baseInfosGroup.SetActive(false);
            ownedCountGroup.SetActive(false);
        }
        else if (displayedState.Equals("rp"))
        {
            Material[] mats = cardModel.GetComponent<Renderer>().sharedMaterials;
            mats[1] = rampageFrontMaterial;
            SetCardMaterials(mats);
            baseInfosGroup.SetActive(false);
            ownedCountGroup.SetActive(false);
        }
    }

    public void ForceBaseAbility()
    {
        // Uses the shown evolution's ability description in place of the battle one.
        abilityText.text = card.GetEvo(displayedLevel).GetCurrentAbility().Description;
    }

    public void ForceFightAbility()
    {
        // Requires a CardInBattle; an empty battle description falls back to the localized
        // no-ability text.
        abilityText.text = (card as CardInBattle).Ability.DescriptionInBattle;
        if (abilityText.text == null || abilityText.text.Equals("")) abilityText.text = T._("No ability");
    }

    public void ForceFightBonus()
    {
        bonusText.text = (card as CardInBattle).Bonus.DescriptionInBattle;
        if (bonusText.text == null || bonusText.text.Equals("")) bonusText.text = T._("No bonus");
    }

    /// <summary>
    /// Show the hazard effect for half a second
    /// </summary>
    public void PlayHazardEffect()
    {
        hazardEffect.SetActive(true);
        LeanTween.delayedCall(0.5f, () =>
        {
            // The effect may be destroyed before the delay ends, so it is checked again before
            // hiding.
            if (hazardEffect != null)
            {
                hazardEffect.SetActive(false);
            }
        });
    }

    public void PlayKateRevealEffect()
    {
        kateRevealEffect.SetActive(true);
        // The reveal effect stays for 3 s before hiding itself.
        LeanTween.delayedCall(3, () =>
        {
            if (kateRevealEffect != null)
            {
                kateRevealEffect.SetActive(false);
            }
        });
    }

    // EMPHASIS SCALE (new sequence only)
    float emphasisScale = 1f;
    int emphasisTween = -1;

    /// <summary>
    /// Scale the card to the duel size (DuelScale)
    /// </summary>
    public void SetDuelScale()
    {
        // Returns when the emphasis already targets DuelScale and is either still tweening or has
        // reached it on x, so repeated calls don't restart the tween.
        if (Mathf.Approximately(emphasisScale, DuelScale) && (EmphasisTweenLive || Mathf.Approximately(transform.localScale.x, DuelScale))) return;
        if (emphasisTween != -1) LeanTween.cancel(emphasisTween);
        emphasisScale = DuelScale;
        // Settles in 0.18 s, without overshoot.
        emphasisTween = LeanTween.scale(gameObject, Vector3.one * DuelScale, 0.18f).setEase(LeanTweenType.easeOutQuad).setOnComplete(() => { emphasisTween = -1; }).uniqueId;
    }

    bool EmphasisTweenLive => emphasisTween != -1 && LeanTween.isTweening(emphasisTween);

    bool EmphasisApplies()
    {
        if (!VersusBattleHandler.NewSequenceEnabled || BattleScene.Instance == null || !(card is CardInBattle)) return false;
        string step = BattleScene.Instance.CurrentStep;
        // Emphasis does not apply during the versus and post_round steps.
        return step != "versus" && step != "post_round";
    }

    /// <summary>
    /// Scale the card for the current moment: the played card at PlayedWaitScale, the selected card at
    /// MaxDuelScale, the others at 0.8 once their side has played or selected, else at 1.
    /// </summary>
    public void ApplyEmphasis()
    {
        Battle battle = BattleMng.Instance != null ? BattleMng.Instance.CurrentBattle : null;
        if (battle == null) return;
        bool player = ((CardInBattle)card).IsPlayerCard;
        bool played = HasBeenPlayedThisRound();
        bool waiting = played || Selected == this;
        // Contrast applies when the card's side has already played this round; on the player's
        // side a selected player card counts too.
        bool contrast = player ? (battle.HasPlayerPlayedThisRound() || (Selected != null && Selected.CardInBattle != null && Selected.CardInBattle.IsPlayerCard)) : battle.HasOpponentPlayedThisRound();
        // Played cards go to 1.1, the selected card to 1.25, cards on a side in contrast to 0.8,
        // and the rest to 1. For example, an unplayed opponent card after the opponent has played
        // becomes 0.8.
        float target = played ? PlayedWaitScale : waiting ? MaxDuelScale : contrast ? 0.8f : 1f;
        if (hoverEffect != null && waiting) hoverEffect.SetActive(false); // the emphasis takes over from the hover glow
        // Same rule as SetDuelScale: a size already reached or landing is not restarted.
        if (Mathf.Approximately(target, emphasisScale) && (EmphasisTweenLive || Mathf.Approximately(transform.localScale.x, target))) return; // same size already reached or landing: no restart
        emphasisScale = target;
        if (emphasisTween != -1) LeanTween.cancel(emphasisTween);
        emphasisTween = LeanTween.scale(gameObject, Vector3.one * target, ReturnPause).setEase(LeanTweenType.easeOutBack).setOnComplete(() => { emphasisTween = -1; }).uniqueId;
        var sg = GetComponent<UnityEngine.Rendering.SortingGroup>();
        // The played or selected card is drawn above the others, one level above the 11
        // RefreshFightEffects gives to played cards.
        if (sg != null) sg.sortingOrder = waiting ? 12 : 0;
    }

    /// <summary>
    /// Spent look (new sequence only): a card played in a previous round turns grayscale;
    /// it goes back to normal once it is no longer played.
    /// </summary>
    void ApplySpentLook()
    {
        if (!VersusBattleHandler.NewSequenceEnabled || !(card is CardInBattle cib)) return;
        // A card back in hand loses the spent flag and its grayscale. SetGrayscaleEffect runs
        // Refresh, which does not call back here, so there is no loop.
        if (cib.RoundPlayed < 0)
        {
            if (spent)
            {
                spent = false;
                if (grayscale) SetGrayscaleEffect(false);
            }
            return;
        }
        if (HasBeenPlayedInPreviousRound()) MarkSpent(); // MarkSpent is idempotent
    }

    bool spent = false;
    /// <summary>
    /// The vertical offset RestLocalPosition applies to a card played this round.
    /// </summary>
    const float PlayIdleLift = 0.6f; // the played card's resting height
    const float ExitSeconds = 0.3f;
    /// <summary>
    /// Also used as the step time of the ability and bonus pulse, the emphasis tween length and the
    /// pause before the spring home.
    /// </summary>
    const float ReturnPause = 0.2f;

    /// <summary>
    /// The spent look: grayscale. Idempotent.
    /// </summary>
    void MarkSpent()
    {
        // spent is set before the grayscale Refresh, so that Refresh keeps the played card's pose.
        spent = true;
        if (!grayscale) SetGrayscaleEffect(true);
    }

    /// <summary>
    /// The card leaves towards exitWorld, turns spent, reappears at reentryWorld with the lost stamp
    /// and springs back home after a short pause.
    /// </summary>
    public void ExitAndReturnSpent(Vector3 exitWorld, Vector3 reentryWorld)
    {
        // Every spring and tween is stopped and levitation disabled so that nothing fights the
        // exit.
        CardSpring.Stop(gameObject);
        if (moveTweenID != -1)
        {
            LeanTween.cancel(moveTweenID);
            moveTweenID = -1;
        }
        if (rotateTweenID != -1)
        {
            LeanTween.cancel(rotateTweenID);
            rotateTweenID = -1;
        }
        var levitate = GetComponent<LevitateOnHover>();
        if (levitate != null) { levitate.SetShouldMoveWhenHovering(false, false); levitate.SetShouldRotateWhenHovering(false, false); levitate.enabled = false; }
        Vector3 exitLocal = transform.parent != null ? transform.parent.InverseTransformPoint(exitWorld) : exitWorld;
        Vector3 backLocal = transform.parent != null ? transform.parent.InverseTransformPoint(reentryWorld) : reentryWorld;
        // A random tilt of up to 14° either way on z is added during the 0.3 s exit.
        LeanTween.rotateLocal(gameObject, new Vector3(0f, 0f, UnityEngine.Random.Range(-14f, 14f)), ExitSeconds).setEase(LeanTweenType.easeInQuad);
        // On arrival the card turns spent, jumps to the re-entry point upright with the lost stamp
        // slapped on, and after 0.2 s springs to its resting place.
        moveTweenID = LeanTween.moveLocal(gameObject, exitLocal, ExitSeconds).setEase(LeanTweenType.easeInQuad).setOnComplete(() =>
        {
            moveTweenID = -1;
            if (this == null) return;
            MarkSpent();
            transform.localPosition = backLocal;
            transform.localRotation = Quaternion.identity;
            ShowRoundStamp(false, true);
            GetComponent<CardTilt>()?.ResetMotion();
            LeanTween.delayedCall(gameObject, ReturnPause, () =>
            {
                if (this == null) return;
                CardSpring.Get(gameObject).Position(RestLocalPosition, 1.7f, 1f, null, null);
            });
        }).uniqueId;
    }

    // The card springs home from a kick (a world vector), shows the lost stamp and turns spent
    public void SendBackSpent(Vector3 worldKick)
    {
        // InverseTransformVector converts the kick's direction and scale into local space without
        // applying the parent's position.
        Vector3 kick = transform.parent != null ? transform.parent.InverseTransformVector(worldKick) : worldKick;
        SpringHome(2.8f, 0.55f, kick, 0f);
        ShowRoundStamp(false, true);
        var levitate = GetComponent<LevitateOnHover>();
        if (levitate != null) { levitate.SetShouldMoveWhenHovering(false, false); levitate.SetShouldRotateWhenHovering(false, false); levitate.enabled = false; } // the spent card no longer levitates
        MarkSpent();
    }

    // The card springs home, shows the won stamp and turns spent
    public void SendHomeSpent()
    {
        // No kick, and a stiffer spring (3.2 instead of 2.8) than SendBackSpent.
        SpringHome(3.2f, 0.55f, Vector3.zero, 0f);
        ShowRoundStamp(true, true);
        var levitate = GetComponent<LevitateOnHover>();
        if (levitate != null) { levitate.SetShouldMoveWhenHovering(false, false); levitate.SetShouldRotateWhenHovering(false, false); levitate.enabled = false; } // same reason as SendBackSpent
        MarkSpent();
    }

    /// <summary>
    /// Turn the card over, face or back
    /// </summary>
    public void Flip()
    {
        // Requires a LevitateOnHover component. All tweens on the object are cancelled and
        // levitation paused during the 0.2 s turn.
        LevitateOnHover lOH = GetComponent<LevitateOnHover>();

        if (lOH.IsFlipped)
        {
            lOH.enabled = false;
            LeanTween.cancel(gameObject);
            LeanTween.rotateLocal(gameObject, Vector3.zero, 0.2f).setOnComplete(() =>
            {
                lOH.enabled = true;
                // IsFlipped changes only when the turn ends, so a Flip called mid-turn still sees
                // the old side.
                lOH.IsFlipped = false;
            });
        }
        else
        {
            lOH.enabled = false;
            LeanTween.cancel(gameObject);
            LeanTween.rotateLocal(gameObject, new Vector3(0, 180f, 0), 0.2f).setOnComplete(() =>
            {
                lOH.enabled = true;
                lOH.IsFlipped = true;
            });
        }
    }

    /// <summary>
    /// -1 until SetCard sets it; SetCard always replaces it, with 0 when no serial applies.
    /// </summary>
    int serial = -1;

    public void SetSerial(int s)
    {
        // Needs displayedState to be set. State "i" redraws the certificate number, "rp" with a
        // positive serial redraws the text, and other states only store the value.
        serial = s;
        if (displayedState.Equals("i"))
        {
            cardModel.GetComponent<Renderer>().materials[2].SetTexture("_Number", CommonAssetsMng.Instance.GetCertificateNumber(serial));
        }
        else if (displayedState.Equals("rp") && serial > 0)
        {
            rampageSerialText.text = "<size=6>#</size>" + serial.ToString();
        }
    }
}
