/*
 * Collects a phone number with a country prefix. Show stores the validate and cancel callbacks,
 * clears the input, selects the country matching the host locale and raises change flags. Ok
 * rejects input that has no digits; otherwise it hides the panel and passes prefix plus input to
 * validate. Cancel hides the panel and then calls cancel.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
namespace UR.Game.Screens.PhoneNumberInput
{
public sealed class PhoneNumberInputPresenter : IDisposable
{
    /// <summary>
    /// An index into the host's country list, used until a locale match or a pick replaces it.
    /// </summary>
    public const int DefaultCountry = 231;

    public static readonly string ErrorTitleKey = T._TAG("Error");
    public static readonly string InvalidNumberKey = T._TAG("Please enter a valid phone number to enable 2FA");

    private readonly IPhoneNumberHost host;
    private Action<string> onValidate;
    private Action onCancel;

    public int Country { get; private set; } = DefaultCountry;
    public string Input { get; private set; } = "";
    public bool Visible { get; private set; }
    public string CountryIso => host.CountryIso(Country);
    public string CountryPrefix => host.CountryPrefix(Country);
    public event Action<PhoneNumberChange> Changed;

    public PhoneNumberInputPresenter(IPhoneNumberHost host)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public void Show(Action<string> validate, Action cancel)
    {
        onValidate = validate;
        onCancel = cancel;
        Input = "";
        SetCountryByLocale();
        Visible = true;
        Changed?.Invoke(PhoneNumberChange.Country | PhoneNumberChange.Input | PhoneNumberChange.Visible);
    }

    private void SetCountryByLocale()
    {
        // A null locale becomes an empty string, and the comparison ignores case.
        string locale = (host.LocaleIso ?? "").ToLowerInvariant();
        // The first matching index wins. With no match, Country keeps its current value, which is
        // not reset to DefaultCountry.
        for (int i = 0; i < host.CountryCount; i++)
        {
            if (host.CountryIso(i).ToLowerInvariant().Equals(locale)) { Country = i; break; }
        }
    }

    /// <summary>
    /// No Changed event is raised here, and a null value becomes an empty string.
    /// </summary>
    public void SetInput(string value) => Input = value ?? "";

    public void SelectCountry() => host.PickCountry(Country, OnCountryPicked);

    public void OnCountryPicked(int index)
    {
        Country = index;
        Changed?.Invoke(PhoneNumberChange.Country);
    }

    public void Ok()
    {
        // Only requires at least one digit: input "ab1" passes. The number sent keeps Input
        // exactly as typed, including any non-digit characters.
        if (Regex.Replace(Input, @"[^0-9]", "").Length <= 0)
        {
            host.ShowError(ErrorTitleKey, InvalidNumberKey);
            return;
        }
        // The callback is copied before Hide, so a listener reacting to the Visible change, for
        // example by disposing, cannot clear it before it runs.
        Action<string> validate = onValidate;
        string number = CountryPrefix + Input;
        Hide();
        validate?.Invoke(number);
    }

    public void Cancel()
    {
        // Captured before Hide for the same reason as in Ok.
        Action cancel = onCancel;
        Hide();
        cancel?.Invoke();
    }

    public void Hide()
    {
        Visible = false;
        Changed?.Invoke(PhoneNumberChange.Visible);
    }

    public string Snapshot()
    {
        var sb = new StringBuilder();
        sb.Append("visible=").Append(Visible).Append("|country=").Append(Country).Append("|input=").Append(Input);
        return sb.ToString();
    }

    public void Dispose()
    {
        Changed = null;
        onValidate = null;
        onCancel = null;
    }
}
}
