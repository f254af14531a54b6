using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The art shared by every view: card stars, rarity and edition icons, their materials, the
/// animated avatar borders, weather icons and the like, set on the manager's object. Art that is
/// not set stays null and the views go without it.
/// </summary>
public class CommonAssetsMng : MonoBehaviour
{
    public static CommonAssetsMng Instance;

    [Header("Stars")]   // by edition, in RarityConfig.STATES order, then the Collector's golden aura and golden savage
    [SerializeField] Sprite[] starSprites;
    [SerializeField] Sprite starOffSprite;
    [SerializeField] Material[] starMaterials;

    [Header("Rarities")]   // by RarityConfig.RARITIES value
    [SerializeField] Sprite[] rarityIcons;
    [SerializeField] Sprite leaderRarityIcon;
    [SerializeField] Sprite oculusRarityIcon;

    [Header("Editions")]   // by edition, as the stars
    [SerializeField] Sprite[] stateIcons;
    [SerializeField] Sprite meteoraIcon, leaderIcon, oculusIcon, noelIcon, missIcon;

    [Header("Border Sprites")]
    public Sprite[] divinityBorderSprites;
    public Sprite[] eternalBorderSprites;
    public Sprite[] supremeBorderSprites;
    public Sprite[] absoluteBorderSprites;
    public Sprite[] ultimateBorderSprites;
    public Sprite[] overniteBorderSprites;
    public Sprite[] immortalBorderSprites;
    public Sprite[] lvl1000BorderSprites;

    [Header("Misc")]
    [SerializeField] Sprite defaultAvatarSprite;
    [SerializeField] Sprite[] weatherIcons;        // by WeatherConfig.WEATHER value
    public Material[] stickerMaterials;  // by sticker shader id
    [SerializeField] Texture2D certificateDigits;  // the ten digits side by side
    [SerializeField] Texture2D pillzTexture;
    [SerializeField] float pillzRainbow;
    [SerializeField] Sprite pillzImg;
    [SerializeField] List<string> hudSkinNames = new List<string>();
    [SerializeField] List<Sprite> hudSkins = new List<Sprite>();

    /// <summary>Derived materials (grayscale copies...) by name, made once.</summary>
    public readonly Dictionary<string, Material> MaterialsCache = new Dictionary<string, Material>();
    readonly Dictionary<int, Texture2D> certificates = new Dictionary<int, Texture2D>();

    public Sprite DefaultAvatarSprite => defaultAvatarSprite;

    void Awake()
    {
        Instance = this;
    }

    static T At<T>(T[] a, int i) where T : class => a != null && i >= 0 && i < a.Length ? a[i] : null;

    // The Collector's prismatic and savage are its golden editions, after the five common ones.
    static int Edition(RarityConfig.RARITIES rarity, string state)
    {
        state = state ?? "";
        if (rarity == RarityConfig.RARITIES.COLLECTOR && (state == "p" || state == "s")) return RarityConfig.STATES.Count + (state == "p" ? 0 : 1);
        return Math.Max(0, RarityConfig.STATES.IndexOf(state));
    }

    public Sprite GetStarSprite(RarityConfig.RARITIES rarity, string state) => At(starSprites, Edition(rarity, state)) ?? At(starSprites, 0);
    public Sprite GetStarOffSprite() => starOffSprite;
    public Material GetStarMaterial(string state) => At(starMaterials, Math.Max(0, RarityConfig.STATES.IndexOf(state ?? "")));

    public Sprite GetRarityIcon(bool leader, bool oculus, RarityConfig.RARITIES rarity)
    {
        if (leader && leaderRarityIcon != null) return leaderRarityIcon;
        if (oculus && oculusRarityIcon != null) return oculusRarityIcon;
        return At(rarityIcons, (int)rarity);
    }

    /// <summary>The edition's icon; a classic card of a special series shows its series.</summary>
    public Sprite GetStateIcon(RarityConfig.RARITIES rarity, string state, bool meteora, bool leader, bool oculus, bool noel, bool miss)
    {
        if (!string.IsNullOrEmpty(state)) return At(stateIcons, Edition(rarity, state));
        return meteora ? meteoraIcon : leader ? leaderIcon : oculus ? oculusIcon : noel ? noelIcon : miss ? missIcon : At(stateIcons, 0);
    }

    /// <summary>The edition's icon for a special edition or series, the rarity's otherwise.</summary>
    public Sprite GetStateOrRarityIcon(RarityConfig.RARITIES rarity, string state, bool meteora, bool leader = false, bool oculus = false, bool noel = false, bool miss = false)
    {
        bool special = !string.IsNullOrEmpty(state) || meteora || leader || oculus || noel || miss;
        return (special ? GetStateIcon(rarity, state, meteora, leader, oculus, noel, miss) : null) ?? GetRarityIcon(leader, oculus, rarity);
    }

    public Sprite GetWeatherIcon(WeatherConfig.WEATHER weather) => At(weatherIcons, (int)weather);
    public Material GetStickerMaterial(int shaderID) => At(stickerMaterials, shaderID);
    public Sprite GetPillzImg() => pillzImg;
    public void GetPillzTexture(Action<Texture2D, float> onReady) => onReady?.Invoke(pillzTexture, pillzRainbow);

    public Sprite GetHUDSkin(string name)
    {
        int i = hudSkinNames.IndexOf(name ?? "");
        return i >= 0 && i < hudSkins.Count ? hudSkins[i] : null;
    }

    /// <summary>The certificate's serial drawn from the digit strip (made once per serial); null without the strip.</summary>
    public Texture2D GetCertificateNumber(int serial)
    {
        if (certificateDigits == null) return null;
        if (certificates.TryGetValue(serial, out var done)) return done;
        string digits = Math.Max(0, serial).ToString();
        int dw = certificateDigits.width / 10, dh = certificateDigits.height;
        var tex = new Texture2D(dw * digits.Length, dh, TextureFormat.RGBA32, false);
        for (int i = 0; i < digits.Length; i++)
            tex.SetPixels(i * dw, 0, dw, dh, certificateDigits.GetPixels((digits[i] - '0') * dw, 0, dw, dh));
        tex.Apply();
        certificates[serial] = tex;
        return tex;
    }
}
