using System;

namespace UR.Game.Screens.PhoneNumberInput
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum PhoneNumberChange
    {
        /// <summary>
        /// The bits combine, so one pass can set the country and the input together.
        /// </summary>
        None    = 0,
        Country = 1 << 0,  // detectCountry — the flag icon + the preview prefix
        Input   = 1 << 1,  // the digits field read-back (sanitized raw value)
        /// <summary>
        /// Raise this before the popup opens, not after.
        /// </summary>
        Visible = 1 << 2,  // RequireVisible — set before the popup opens
    }

    // The seam to the rest of the app (phone_number.js getRequestedCountry,
    // getLocation, runAlertPopup, openPopupSelectCountry).
    public interface IPhoneNumberHost
    {
        /// <summary>
        /// Valid indexes for CountryIso and CountryPrefix run from 0 to CountryCount - 1.
        /// </summary>
        int CountryCount { get; }                  // f.Qg() — CsvCountries.csv select_countries order
        string CountryIso(int index);              // l[i][1] — "XX"
        /// <summary>
        /// The prefix includes its "+", as in the example.
        /// </summary>
        string CountryPrefix(int index);           // l[i][2] — "+33"
        // Why LocaleIso is a seam: without it the init test races the locale
        // manager's Any.Init coroutine, which is non-deterministic per suite.
        string LocaleIso { get; }                  // navigator.language.replace("-", "_")
        // The selector popup (openPopupSelectCountry — the shared select country
        // window; depends on UrSettings_Window.html being registered in ClassRegistry)
        // and its onSelected seam — the host runs the popup and invokes picked(index);
        // empty index = closed without a pick.
        void PickCountry(int current, Action<int> picked);
        /// <summary>
        /// The title and text are both localization keys.
        /// </summary>
        void ShowError(string titleKey, string textKey);   // t() then e() — the native alert, like other screens
    }
}
