/*
 * Fills one player row in a followers list with avatar, name, level, grade, flag and club, and
 * opens the player's profile on request. SetPlayer stores the player and an optional follow
 * callback; OnFollow runs the callback when there is one and otherwise does nothing.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;


public class FollowerPrefab : MonoBehaviour
{
    //PROPS
    // n/a

    //ELEMENTS
    [Header("Elements")]
    [SerializeField] private TextMeshProUGUI playerName;
    [SerializeField] private TextMeshProUGUI playerRank;
    [SerializeField] private TextMeshProUGUI playerLevel;
    [SerializeField] private TextMeshProUGUI playerClub;
    [SerializeField] private Image playerFlagImg;
    [SerializeField] private AvatarPrefab avatarPrefab;

    //VARIABLES
    private Player player;
    private Action onFollow;

    //ACCESSORS
    public Player Player { get { return player; } }

    //METHODS
    public void SetPlayer(Player p, Action followCb = null)
    {
        player = p;
        onFollow = followCb;
        Refresh();
    }
    private void Refresh()
    {
        #region Avatar
        avatarPrefab.SetPlayer(player);
        ImageAPI.LoadImage(this.gameObject, player.PictureURL, avatarPrefab.AvatarImg);
        #endregion

        playerName.text = player.Name;
        // Levels of 1000 and up get the glow treatment, so a level of 1200 shows its 'Lvl' label
        // glowing.
        playerLevel.text = player.LevelNumber >= 1000
            ? BradaRio.ApplyHauserGlow("Lvl " + player.DisplayedLevel) : "Lvl " + player.DisplayedLevel;
        playerRank.text = player.Grade;

        // Flags are loaded from Resources by upper-case country code; when no sprite is found the
        // image is made fully transparent.
        playerFlagImg.sprite = Resources.Load<Sprite>("Flags/" + player.Country.ToUpperInvariant());
        if (playerFlagImg.sprite == null)
            playerFlagImg.color = new Color(1, 1, 1, 0);

        // NPCs show an empty club label, players in a club show its name, and everyone else shows
        // 'No club' through T_Start.
        if (player.IsNPC) playerClub.GetComponent<Translatable>().X_Start("").Translate();
        else if (player.Club != null) playerClub.GetComponent<Translatable>().X_Start(player.Club.Name).Translate();
        else playerClub.GetComponent<Translatable>().T_Start("No club").Translate();
    }
    public void OnFollow()
    {
        if (onFollow != null)
        {
            onFollow.Invoke();
            return;
        }
    }
    //Callbacks
    public void OpenProfile()
    {
        ProfileUITKView.Instance.Show(player);
    }
}
