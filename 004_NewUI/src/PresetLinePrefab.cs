/*
 * Shows one saved deck preset as an expandable line. Refresh fills the header from the Preset.
 * OnClick toggles a bottom zone listing the preset's cards, fetching them through PresetsHandler
 * the first time if CharactersData is empty. Delete also goes through PresetsHandler after a
 * confirmation popup, and copy runs only when no characters are missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PresetLinePrefab : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI nameText = null;
    [SerializeField] Transform clansLayout = null;
    [SerializeField] TextMeshProUGUI cardsCountText = null;
    [SerializeField] TextMeshProUGUI starsCountText = null;
    [SerializeField] TextMeshProUGUI powerCountText = null;
    [SerializeField] TextMeshProUGUI damagesCountText = null;
    [SerializeField] TextMeshProUGUI dateText = null;
    [SerializeField] TextMeshProUGUI formatText = null;
    [SerializeField] TextMeshProUGUI cantCopyText = null;
    [SerializeField] GameObject deleteBtn = null;

    [SerializeField] GameObject bottomZone = null;
    [SerializeField] TextMeshProUGUI descriptionText = null;
    [SerializeField] Transform cardsLayout = null;
    [SerializeField] GameObject cardUIPrefab = null;

    Preset preset;

    /// <summary>
    /// Set while a GetPreset request is pending, so repeated taps do not send a second request.
    /// </summary>
    bool isLoadingBottomZone = false;

    #region Public methods
    public void SetPreset(Preset p)
    {
        preset = p;
        Refresh();
    }

    public void Refresh()
    {
        nameText.text = "<color=white>" + preset.Name + "</color> " + T._("by") + " " + preset.Player.Name;

        // Old clan icons are destroyed before rebuilding; Unity removes them at the end of the
        // frame.
        foreach (Transform t in clansLayout)
            Destroy(t.gameObject);
        List<int> clansID = new List<int>();

        // Each distinct clan gets one icon, in first-seen order, so ClanIDs of 3, 3, 5 give two
        // icons.
        foreach (int id in preset.ClanIDs)
        {
            if (!clansID.Contains(id))
            {
                clansID.Add(id);
                // A bare Image object is built as a template, cloned under the layout, then
                // destroyed. The clone is put on the UI layer.
                GameObject clanIconTemplate = new GameObject("Image-ClanIcon", typeof(Image));
                GameObject clanIcon = Instantiate(clanIconTemplate, clansLayout, false);
                Destroy(clanIconTemplate);
                clanIcon.layer = LayerMask.NameToLayer("UI");
                clanIcon.GetComponent<Image>().sprite = ClansMng.Instance.GetClanSprite(ClansMng.Instance.GetClan(id), false);
            }
        }

        cardsCountText.text = preset.TotalCharacters.ToString();
        starsCountText.text = preset.StarSum.ToString();
        powerCountText.text = preset.PowerSum.ToString();
        damagesCountText.text = preset.DamageSum.ToString();
        // The creation timestamp is formatted in the current culture, and each space is widened to
        // five spaces.
        dateText.text = AcuteUtils.GetDateTimeFromTimestamp(preset.DateCreated).ToString(CultureInfo.CurrentCulture)
            .Replace(" ", "     ");
        // A missing format or an empty format name shows a dash. Red marks a preset that is no
        // longer compatible.
        formatText.text = (preset.DeckFormat == null || string.IsNullOrEmpty(preset.DeckFormat.Name)) ?
            "-" : preset.DeckFormat.Name;
        formatText.color = preset.IsStillCompatible ? Color.white : Color.red;

        cantCopyText.gameObject.SetActive(preset.MissingCharacters != null && preset.MissingCharacters.Count > 0);
        deleteBtn.SetActive(preset.Player.ID == PlayerMng.Instance.Player.ID);
    }
    #endregion

    #region Private methods
    public void OnClick()
    {
        // A tap on an open line only closes it.
        if (bottomZone.activeSelf)
        {
            bottomZone.SetActive(false);
            return;
        }

        if (preset.CharactersData == null || preset.CharactersData.Count <= 0)
        {
            if (isLoadingBottomZone)
                return;

            isLoadingBottomZone = true;
            // The callback relies on GetPreset having filled CharactersData before ShowBottomZone
            // reads it.
            PresetsHandler.GetPreset(preset, () =>
            {
                isLoadingBottomZone = false;
                ShowBottomZone();
            });
        }
        else
        {
            ShowBottomZone();
        }
    }

    public void ShowBottomZone()
    {
        bottomZone.SetActive(true);
        descriptionText.text = preset.Description;

        foreach (Transform t in cardsLayout)
            Destroy(t.gameObject);

        // Each entry is a dictionary with id, level and state keys. The id selects the card in
        // CollectionCards, and the level and state are passed to the card view.
        foreach (Dictionary<string, object> data in preset.CharactersData)
        {
            Card c = CardsDB.Instance.CollectionCards[Convert.ToInt32(data["id"])];
            Instantiate(cardUIPrefab, cardsLayout, false).GetComponent<CardUIPrefab>().SetCard(c,
                Convert.ToInt32(data["level"]), data["state"].ToString(), false);
        }
    }

    public void OnDelete()
    {
        GenericPopupView.Instance.Show(T._("Delete preset"), T._("Are you sure you want to delete this preset?"),
            () =>
            {
                // The row destroys itself only once the deletion callback runs.
                PresetsHandler.DeletePreset(preset.ID, () =>
                {
                    Destroy(gameObject);
                });
            }, null);
    }

    public void OnCopy()
    {
        // Missing characters block the copy. Their names are joined with ", ", so IDs 12 and 40
        // give the two card names with a comma between them, and the list is shown in an error
        // popup.
        if (preset.MissingCharacters != null && preset.MissingCharacters.Count > 0)
        {
            string cardsName = "";

            foreach (int id in preset.MissingCharacters)
            {
                if (!string.IsNullOrEmpty(cardsName))
                {
                    cardsName += ", ";
                    cardsName += CardsDB.Instance.CollectionCards[id].Name;
                }
                else
                    cardsName += CardsDB.Instance.CollectionCards[id].Name;
            }

            GenericPopupView.Instance.Show(T._("Error"), T._("You can't copy this preset, you're missing {0}",
                cardsName), false);
            return;
        }

        PresetsHandler.CopyPreset(preset.ID, (deckID) =>
        {
            GenericPopupView.Instance.Show(T._("Success"), T._("Preset succesfully copied!"), false);
        }, null, null);
    }
    #endregion
}
