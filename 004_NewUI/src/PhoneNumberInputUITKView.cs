/*
 * Runs a modal UI Toolkit sheet that asks for a phone number to enable two-factor authentication,
 * with a country selector, a text field and Cancel/Ok buttons. Awake builds the presenter around
 * the nested host and picks a platform-specific composition; Start waits for the document, then
 * Build styles the root and lets the composition mount, which calls back into AddScrim and
 * AddSheet. User actions go to the presenter, which raises Changed with flags that
 * OnPresenterChanged turns into updates of the field, the country display and visibility. Show and
 * Hide do nothing until Build has run.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.PhoneNumberInput;
using UnityEngine.UIElements;

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System;
using TMPro;
using NewUI;

public class PhoneNumberInputUITKView : MonoBehaviour , IPhoneNumberInputUITKViewCompositionHost
{
    /// <summary>
    /// Reassigned in every Awake, so the most recently awakened view is the one referenced.
    /// </summary>
    public static PhoneNumberInputUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    VisualElement root, scrim, sheet;
    VisualElement flagImg;
    Label prefixLbl;
    TextField phoneInput;
    /// <summary>
    /// Set only at the end of Build; it guards every path that touches the element fields, which
    /// are null before then.
    /// </summary>
    bool built;

    // Presentation
    IPhoneNumberInputUITKViewComposition composition;

    /// <summary>
    /// Explicit implementations let the composition reach the private builders. Root children stack
    /// in the order they are added, so the sheet draws above the scrim only if it is added after
    /// it.
    /// </summary>
    void IPhoneNumberInputUITKViewCompositionHost.AddScrim() => AddScrim();
    void IPhoneNumberInputUITKViewCompositionHost.AddSheet() => AddSheet();

    // Logic
    PhoneNumberInputPresenter presenter;
    public PhoneNumberInputPresenter Presenter => presenter;

    void Awake()
    {
        Instance = this;
        presenter = new PhoneNumberInputPresenter(new PhoneNumberHost());
        // Subscribed before any Show, so no presenter change can be missed.
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }

    void OnDestroy() => presenter?.Dispose();

    IPhoneNumberInputUITKViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IPhoneNumberInputUITKViewCompositionHost, IPhoneNumberInputUITKViewComposition>(p, this);

    /// <summary>
    /// Polls once per frame until the document and its root element exist, then builds exactly
    /// once.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        root = document.rootVisualElement;
        // Clearing first means Build replaces whatever the document held instead of appending to
        // it.
        root.Clear();
        // The Contains check keeps the theme from being added twice to the same root.
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed the root ignores pointer input so it does not block UI beneath it; Open
        // switches this to Position and FinishClose restores it.
        root.pickingMode = PickingMode.Ignore;

        composition.Mount();
        built = true;
    }

    void AddScrim()
    {
        scrim = UITK.E("scrim");
        // A click on the dimmed area outside the sheet counts as Cancel.
        UITK.OnClick(scrim, presenter.Cancel);
        root.Add(scrim);
    }

    void AddSheet()
    {
        sheet = UITK.E("sheet gp-sheet");
        sheet.Add(UITK.E("grab"));
        sheet.Add(UITK.L("gp-title komik center", T._("Enable 2FA")));

        var content = UITK.E("gp-content");
        content.Add(Seg(T._("Enter your phone number to receive the two-factor authentication codes.")));

        // Country + phone row
        var row = UITK.E("dlg-phone-row");
        var country = UITK.E("dlg-country");
        flagImg = UITK.E("dlg-flag"); flagImg.pickingMode = PickingMode.Ignore;
        country.Add(flagImg);
        prefixLbl = UITK.L("dlg-prefix", "");
        country.Add(prefixLbl);
        country.Add(UITK.L("cv", "\uf078"));
        UITK.OnClick(country, presenter.SelectCountry);
        row.Add(country);

        var pbox = UITK.E("search dlg-num");
        phoneInput = new TextField { value = "" };
        var ph = UITK.L("search-ph", T._("Phone number"));
        ph.pickingMode = PickingMode.Ignore;
        phoneInput.Add(ph);
        // The placeholder label is visible only while the text is empty, and every edit is
        // forwarded to the presenter.
        phoneInput.RegisterValueChangedCallback(e =>
        {
            ph.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
            presenter.SetInput(e.newValue);
        });
        TextFieldSubmit.SubmitOnEnter(phoneInput, presenter.Ok); //Hit Enter to submit.
        pbox.Add(phoneInput);
        row.Add(pbox);
        content.Add(row);
        sheet.Add(content);

        var btns = UITK.E("gp-btns");
        btns.Add(UITK.Btn("btn sm", T._("Cancel"), presenter.Cancel));
        btns.Add(UITK.Btn("btn sm primary", T._("Ok"), presenter.Ok));
        sheet.Add(btns);

        UITK.MarkSheetModal(sheet);
        root.Add(sheet);
    }

    private static Label Seg(string s) { var l = new Label(s) { enableRichText = true }; UITK.AddClasses(l, "gp-content-seg tiny center muted"); return l; }

    public void Show(Action<string> validate, Action cancel)
    {
        if (!built) return;
        presenter.Show(validate, cancel);
        UINavMng.FocusInitial(phoneInput);
    }
    public void Hide()
    {
        if (!built) return;
        presenter.Hide();
    }

    void OnPresenterChanged(PhoneNumberChange change)
    {
        if (!built) return;
        // Flags are tested bitwise, so a single event can update the field, the country and the
        // visibility together.
        if ((change & PhoneNumberChange.Input) != 0) phoneInput.value = presenter.Input;
        if ((change & PhoneNumberChange.Country) != 0) RefreshCountry();
        if ((change & PhoneNumberChange.Visible) != 0)
        {
            // The close animates first; the "on" classes and root picking are reset only when
            // FinishClose runs as its callback.
            if (presenter.Visible) Open(); else UITK.CloseSheet(scrim, sheet, FinishClose, 240);
        }
    }

    /// <summary>
    /// Loads the current country's flag image from Resources and updates the prefix label.
    /// </summary>
    private void RefreshCountry()
    {
        // The sprite path uses the upper-cased ISO code, so "de" loads "Flags/DE". If no sprite is
        // found the previous flag stays while the prefix still updates.
        var sp = Resources.Load<Sprite>("Flags/" + presenter.CountryIso.ToUpperInvariant());
        if (sp != null) { flagImg.style.backgroundImage = new StyleBackground(sp); flagImg.style.unityBackgroundScaleMode = UnityEngine.ScaleMode.ScaleToFit; }
        prefixLbl.text = "(" + presenter.CountryPrefix + ")";
    }

    void Open() { UITK.CancelClose(sheet); root.pickingMode = PickingMode.Position; scrim.AddToClassList("on"); sheet.AddToClassList("on"); UITK.SheetIn(sheet); }
    void FinishClose() { scrim.RemoveFromClassList("on"); sheet.RemoveFromClassList("on"); root.pickingMode = PickingMode.Ignore; }

    /// <summary>The presenter's host back into the real nav / popup managers.</summary>
    private sealed class PhoneNumberHost : IPhoneNumberHost
    {
        /// <summary>
        /// Indexes handed to the presenter refer to positions in PhoneCountryCodes.PhoneCountries;
        /// an out-of-range index throws there.
        /// </summary>
        public int CountryCount => PhoneCountryCodes.PhoneCountries.Count;

        public string CountryIso(int index) => PhoneCountryCodes.PhoneCountries[index].Iso;

        public string CountryPrefix(int index) => PhoneCountryCodes.PhoneCountries[index].Prefix;

        /// <summary>
        /// This is the two-letter language code of the current culture, such as "en", not a region
        /// code.
        /// </summary>
        public string LocaleIso => CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        public void PickCountry(int current, Action<int> picked)
        {
            // Labels combine name and prefix; Dictionary.Add throws if two countries produce the
            // same label.
            var options = new Dictionary<string, Sprite>();
            foreach (var country in PhoneCountryCodes.PhoneCountries)
                options.Add(country.Name + " (" + country.Prefix + ")", Resources.Load<Sprite>("Flags/" + country.Iso.ToUpperInvariant()));
            GenericSelectorPopup.Instance.ShowOptions(options, current, selected => picked(selected));
        }

        /// <summary>
        /// Both keys are translated through T._ before the popup shows them.
        /// </summary>
        public void ShowError(string titleKey, string textKey) => GenericPopupView.Instance.Show(T._(titleKey), T._(textKey), false);
    }
}
