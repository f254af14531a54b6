/*
 * Shows a player's avatar inside a frame chosen from the player's frame name: either a static
 * border sprite or an animated sprite sequence, with a particle shine on some frames. The local
 * player's frame is applied each time the object is enabled, and other players' frames are applied
 * through SetPlayer. ForceBorder previews a named frame on the local player. A click callback can
 * be attached and is run by OnClick.
 */
using UnityEngine;
using UnityEngine.UI;

public class AvatarPrefab : MonoBehaviour
{
    [Header("Components")]
    [SerializeField] Image borderImg;
    [SerializeField] Image avatarImg;
    [SerializeField] PlaySpriteSheet animatedBorderImg;
    [Header("Border Sprites")]
    [SerializeField] Sprite baseBorderSprite;
    [SerializeField] Sprite purpleBorderSprite;
    [Header("Shine")]
    [SerializeField] GameObject shineParticles;
    [Header("Is other player")]
    [SerializeField] bool isOtherPlayer = false;
    /// <summary>
    /// Null until SetOnClick is called; OnClick does nothing while it stays null.
    /// </summary>
    private System.Action onClick = null;

    public Image AvatarImg => avatarImg;

    private void OnEnable()
    {
        if (!isOtherPlayer)
        {
            RefreshBorder(PlayerMng.Instance.Player);
        }
    }

    public void SetPlayer(Player p)
    {
        RefreshBorder(p);
    }

    /// <summary>
    /// The name is matched against the case labels exactly as given, with no lowercasing, so it
    /// must already be lowercase; a null or empty name uses the local player's own frame instead.
    /// </summary>
    public void ForceBorder(string border)
    {
        RefreshBorder(PlayerMng.Instance.Player, border);
    }

    private void RefreshBorder(Player player, string forcedBorder = null)
    {
        // Both border objects are hidden first so that only the one the switch turns back on
        // remains; without this, going from an animated frame to a static one would leave the
        // animation showing.
        animatedBorderImg.gameObject.SetActive(false);
        borderImg.gameObject.SetActive(false);
        // The player's frame name is lowercased so that stored names match in any case; a name
        // with no case label, including an empty one, falls to the plain base border.
        switch (string.IsNullOrEmpty(forcedBorder) ? player.AvatarFrame.ToLowerInvariant() : forcedBorder)
        {
            case "divinity":
                animatedBorderImg.Sprites = CommonAssetsMng.Instance.divinityBorderSprites;
                animatedBorderImg.gameObject.SetActive(true);
                shineParticles.SetActive(false);
                break;
            case "eternal":
                animatedBorderImg.Sprites = CommonAssetsMng.Instance.eternalBorderSprites;
                animatedBorderImg.gameObject.SetActive(true);
                shineParticles.SetActive(false);
                break;
            case "supreme":
                animatedBorderImg.Sprites = CommonAssetsMng.Instance.supremeBorderSprites;
                animatedBorderImg.gameObject.SetActive(true);
                shineParticles.SetActive(false);
                break;
            case "absolute":
                animatedBorderImg.Sprites = CommonAssetsMng.Instance.absoluteBorderSprites;
                animatedBorderImg.gameObject.SetActive(true);
                shineParticles.SetActive(false);
                break;
            case "ultimate":
                animatedBorderImg.Sprites = CommonAssetsMng.Instance.ultimateBorderSprites;
                animatedBorderImg.gameObject.SetActive(true);
                shineParticles.SetActive(false);
                break;
            // These five names share one sprite sequence and, with immortal, are the only frames
            // that turn the shine particles on.
            case "overlord" :
            case "transcendent" :
            case "transcendant" :
            case "cosmic" :
            case "infinite":
                animatedBorderImg.Sprites = CommonAssetsMng.Instance.overniteBorderSprites;
                animatedBorderImg.gameObject.SetActive(true);
                shineParticles.SetActive(true);
                break;
            case "immortal":
                animatedBorderImg.Sprites = CommonAssetsMng.Instance.immortalBorderSprites;
                animatedBorderImg.gameObject.SetActive(true);
                shineParticles.SetActive(true);
                break;
            case "lvl1000":
                animatedBorderImg.Sprites = CommonAssetsMng.Instance.lvl1000BorderSprites;
                animatedBorderImg.gameObject.SetActive(true);
                shineParticles.SetActive(false);
                break;
            case "legend":
                borderImg.gameObject.SetActive(true);
                borderImg.sprite = purpleBorderSprite;
                shineParticles.SetActive(false);
                break;
            default:
                borderImg.gameObject.SetActive(true);
                borderImg.sprite = baseBorderSprite;
                shineParticles.SetActive(false);
                break;
        }
    }

    public void SetOnClick(System.Action click)
    {
        onClick = click;
    }

    public void OnClick()
    {
        if (onClick != null)
        {
            onClick();
        }
    }
}
