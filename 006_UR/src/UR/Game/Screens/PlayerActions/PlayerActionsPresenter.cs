/*
 * Backs a player-actions sheet: finding a player, composing a message and validating a price.
 * Search tries an ID lookup and falls back to a login lookup when no player is found; a hit raises
 * Close and then opens the profile. Messaging helpers turn inbox settings and contact reasons into
 * translation keys. Price input is reduced to its digits and checked against min and max, showing
 * the matching error.
 */
using System;
namespace UR.Game.Screens.PlayerActions
{
public sealed class PlayerActionsPresenter : System.IDisposable
{
    private readonly IPlayerActionsHost host;

    public PlayerActionsSheet Sheet { get; private set; }
    public bool LastPrice { get; private set; }
    public event System.Action<PlayerActionsChange> Changed;

    public static readonly string ErrorKey = T._TAG("Error");
    public static readonly string SearchErrorKey = T._TAG("An error occured while searching for this player");
    public static readonly string NotFoundKey = T._TAG("Player not found");
    public static readonly string PriceTooLowKey = T._TAG("The price is at least {0} Clintz a copy.");
    public static readonly string PriceTooHighKey = T._TAG("This price is too high.");

    public const int MaxMessageLength = 20000;
    public const int MaxNoteLength = 300;

    public PlayerActionsPresenter(IPlayerActionsHost host)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>
    /// LastPrice is reset each time a sheet starts.
    /// </summary>
    public void Begin(PlayerActionsSheet sheet) { Sheet = sheet; LastPrice = false; }
    public void Opened() => Raise(PlayerActionsChange.Opened);
    /// <summary>
    /// Closing clears the sheet without raising any event.
    /// </summary>
    public void Closed() => Sheet = PlayerActionsSheet.None;

    /// <summary>The inbox warning of the composer being opened, or null when the target's inbox is not known (abstain rather than guess).</summary>
    public string InboxWarningKey()
    {
        InboxSettings inbox = host.Inbox;
        // Returns null when the inbox state is unknown, has no open flag, or is open. Otherwise
        // the friends-only setting picks between the two warnings.
        if (!inbox.Known || !inbox.HasInboxOpen || inbox.InboxOpen) return null;
        return inbox.FriendsOnly
            ? T._TAG("Your inbox only accepts messages from your contacts: if this player is not one of them, they will not be able to reply.")
            : T._TAG("Your inbox is closed: this player will not be able to reply to you.");
    }

    /// <summary>Refusal key for messaging. Null when nothing is known.</summary>
    public static string MessagingRefusalKey(bool hasContactSummary, bool contactable, string reason, string ownScope)
    {
        // With a contact summary, a contactable target gives null and anything else maps its
        // reason. Without a summary, only the sender's own "nobody" scope refuses, and it maps as
        // "sender_closed".
        if (hasContactSummary) return contactable ? null : ContactRefusalKey(reason);
        return ownScope == "nobody" ? ContactRefusalKey("sender_closed") : null;
    }

    public static string ContactRefusalKey(string reason)
    {
        switch (reason)
        {
            case "sender_muted": return T._TAG("You can't send messages right now");
            case "sender_closed": return T._TAG("You accept no private messages, so you can't send any either");
            case "sender_friends_only": return T._TAG("You only accept messages from friends, and this player is not your friend");
            case "blacklisted": return T._TAG("This player doesn't accept your messages");
            case "followers_only": return T._TAG("This player only accepts messages from friends (you must follow each other)");
            case "closed": return T._TAG("This player doesn't accept private messages");
            // Null and unrecognised reasons both get this generic key.
            default: return T._TAG("This player can't be messaged right now");
        }
    }

    /// <summary>
    /// Looks only at the sender's own scope, since no contact summary is passed.
    /// </summary>
    public string OwnMessagingRefusalKey() => MessagingRefusalKey(false, false, null, host.MessagingScope);

    /// <summary>The find-a-player search: by ID first, then by login.</summary>
    public void Search(string q) => SearchByID(q);

    private void SearchByID(string q)
    {
        host.FindById(q, (error, player) =>
        {
            // A lookup error ends the search and does not fall back to a login search.
            if (error) { host.ShowError(ErrorKey, SearchErrorKey); return; }
            // A missing player by ID is not an error; the same query is retried as a login.
            if (player == null) { SearchByLogin(q); return; }
            Found(player);
        });
    }

    private void SearchByLogin(string q)
    {
        host.FindByLogin(q, (error, player) =>
        {
            if (error) { host.ShowError(ErrorKey, SearchErrorKey); return; }
            if (player == null) { host.ShowError(ErrorKey, NotFoundKey); return; }
            Found(player);
        });
    }

    private void Found(Player player)
    {
        Raise(PlayerActionsChange.Close);
        host.ShowProfile(player);
    }

    public void Send(string to, string subject, string message, Action onSent)
    {
        // Any empty field returns without sending and without feedback.
        if (to.Length < 1 || subject.Length < 1 || message.Length < 1) return;
        host.SendMessage(subject, message, to, () =>
        {
            // Close is raised only from the host's completion callback, and onSent runs after it.
            Raise(PlayerActionsChange.Close);
            onSent?.Invoke();
        });
    }

    public void ToggleLastPrice() => LastPrice = !LastPrice;

    public PriceVerdict CheckPrice(long price, long min, long max)
    {
        if (price < min) return PriceVerdict.TooLow;
        // The minimum is checked first, and a max of zero or less means no upper limit. Example:
        // min 10 and max 0 make 5 TooLow and 1000000 Ok.
        if (max > 0 && price > max) return PriceVerdict.TooHigh;
        return PriceVerdict.Ok;
    }

    /// <summary>Outputs <paramref name="price"/>; shows the matching error and returns false when it is not allowed.</summary>
    public bool ValidatePrice(string raw, long min, long max, out long price)
    {
        // The parsed price is output even when validation then fails.
        price = ParseDigits(raw);
        switch (CheckPrice(price, min, max))
        {
            case PriceVerdict.TooLow:
                // The too-low message is formatted with the host's MinCedePricePerCopy, not with
                // the min argument.
                host.ShowError(ErrorKey, PriceTooLowKey, host.MinCedePricePerCopy);
                return false;
            case PriceVerdict.TooHigh:
                host.ShowError(ErrorKey, PriceTooHighKey);
                return false;
            default:
                return true;
        }
    }

    public static long ParseDigits(string s)
    {
        var sb = new System.Text.StringBuilder();
        string v = s ?? "";
        for (int i = 0; i < v.Length; i++) if (char.IsDigit(v[i])) sb.Append(v[i]);
        // Example: "1 2a3" keeps "123" and returns 123. Input without digits, or with too many
        // digits to fit a long, returns 0.
        if (sb.Length <= 0 || !long.TryParse(sb.ToString(), out long n)) return 0;
        return n;
    }

    /// <summary>
    /// Gives the current sheet and the LastPrice flag, for example "sheet=None;last=False".
    /// </summary>
    public string Snapshot() => "sheet=" + Sheet + ";last=" + LastPrice;

    private void Raise(PlayerActionsChange c) => Changed?.Invoke(c);
    public void Dispose() => Changed = null;
}
}
