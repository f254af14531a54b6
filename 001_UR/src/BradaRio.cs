using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Bradario functions implementation
/// </summary>
public class BradaRio : MonoBehaviour
{
    /// <summary>
    /// Number culture names indexed by language index
    /// </summary>
    private static readonly string[] NumberCultureNames = { "en-US", "fr-FR", "es-ES", "pt-PT", "de-DE", "it-IT", "ja-JP", "ko-KR", "nl-NL", "pl-PL", "ru-RU", "zh-CN", "zh-TW" };

    /// <summary>
    /// Cached number culture for current language index
    /// </summary>
    private static CultureInfo numberCulture;

    /// <summary>
    /// Language index numberCulture was built for
    /// </summary>
    private static int numberCultureIndex = -1;

    /// <summary>
    /// Get money number
    /// </summary>
    /// <param name="number">Money number</param>
    /// <param name="size">Money number size</param>
    /// <returns>Money number</returns>
    public static string GetMoneyNumber(long number, float size)
    {
        // Each tier divides by its unit and truncates through the float overload, so 1,999,999
        // gives 1 M. Below 10,000 the full number is shown: 9,999 stays as it is, but 10,000
        // becomes 10 K.
        if (number >= 1000000000000000)
            return GetCleanNumber(number / 1000000000000000.0f) + "<size=" + size + ">Q</size>";                   // Quadrillions
        else if (number >= 1000000000000)
            return GetCleanNumber(number / 1000000000000.0f) + "<size=" + size + ">T</size>";                   // Trillions
        else if (number >= 1000000000)
            return GetCleanNumber(number / 1000000000.0f) + "<size=" + size + ">B</size>";                      // Billions
        else if (number >= 1000000)
            return GetCleanNumber(number / 1000000.0f) + "<size=" + size + ">M</size>";                         // Millions
        else if (number >= 10000)
            return GetCleanNumber(number / 1000.0f) + "<size=" + size + ">K</size>";                            // Thousands
        else
            return GetCleanNumber(number);
    }

    /// <summary>
    /// Get clean integer number
    /// </summary>
    /// <param name="number">Number</param>
    /// <returns>Clean number string</returns>
    public static string GetCleanNumber(int number)
    {
        return GetCleanNumber((long)number);
    }

    /// <summary>
    /// Get clean number from float
    /// </summary>
    /// <param name="number">Number</param>
    /// <returns>Clean number string</returns>
    public static string GetCleanNumber(float number)
    {
        // The cast truncates toward zero, so 2.9 shows as 2.
        return GetCleanNumber((long)number);
    }

    /// <summary>
    /// Number formatting culture matching the current UI language
    /// </summary>
    /// <returns>Number formatting culture</returns>
    public static CultureInfo NumberCulture()
    {
        // Without a settings manager, index 1 is used, which picks fr-FR from the table; indices
        // out of range fall back to en-US.
        int index = (SettingsMng.Instance != null) ? SettingsMng.Instance.CurrentLanguageIndex : 1;
        if (index < 0 || index >= NumberCultureNames.Length)
            index = 0;

        // The culture is rebuilt only when the language index changes.
        if (numberCulture == null || index != numberCultureIndex)
        {
            try
            {
                numberCulture = new CultureInfo(NumberCultureNames[index]);
            }
            catch (CultureNotFoundException)
            {
                // Where the culture data is missing, formatting falls back to the invariant
                // culture instead of throwing.
                numberCulture = CultureInfo.InvariantCulture;
            }
            numberCultureIndex = index;
        }

        return numberCulture;
    }

    /// <summary>
    /// Formats a unix timestamp as clock hour plus date in the local time zone
    /// </summary>
    /// <param name="timestamp">Unix timestamp</param>
    /// <returns>Clock hour, preceded by day in case of different date</returns>
    public static string GetLocalHour(long timestamp)
    {
        DateTime localDate = DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
        string hour = localDate.ToString("t", NumberCulture());

        // The day name is added only when the timestamp falls on a different local date than
        // today, whether earlier or later.
        if (localDate.Date != DateTime.Now.Date)
            return localDate.ToString("dddd", NumberCulture()) + " " + hour;
        else
            return hour;
    }

    /// <summary>
    /// Get clean number from long
    /// </summary>
    /// <param name="number">Number</param>
    /// <returns>Clean number string</returns>
    public static string GetCleanNumber(long number)
    {
        // N0 adds the culture's group separators and no decimals, so 1234567 is "1,234,567" in
        // en-US and "1.234.567" in de-DE.
        return number.ToString("N0", NumberCulture());
    }

    /// <summary>
    /// Suffixes for thousands, millions, billions and trillions
    /// </summary>
    private static readonly string[] AbbrevSuffixes = { "", "K", "M", "B", "T" };

    /// <summary>
    /// Get short number with suffix for large values, keeping one decimal
    /// below 100 and none from 100 on
    /// </summary>
    /// <param name="number">Number</param>
    /// <param name="threshold">Number where short numbers start</param>
    /// <returns>Short number string</returns>
    public static string GetShortNumber(long number, long threshold = 10000)
    {
        long abs = number < 0 ? -number : number;
        // Values below the threshold, and always those below 1000, print in full with the
        // invariant culture, so they get no group separator.
        if (abs < threshold || abs < 1000)
            return number.ToString(CultureInfo.InvariantCulture);

        double value = abs;
        int index = 0;
        // Rounding before the test moves values that would display as 1000 up to the next suffix.
        // For example, 999,960 would be 999.96 K, which rounds to 1000, so it becomes 1 M. T is
        // the last suffix.
        while (index < AbbrevSuffixes.Length - 1 && System.Math.Round(value, 1) >= 1000)
        {
            value /= 1000;
            index++;
        }

        // For example, 12,345 gives 12.3K and 123,456 gives 123K.
        string formatted = value.ToString(value >= 100 ? "0" : "0.#", NumberCulture());

        return (number < 0 ? "-" : "") + formatted + AbbrevSuffixes[index];
    }

    /// <summary>
    /// Removes known HTML tags from text into a readeable format
    /// </summary>
    /// <param name="html">Html input</param>
    /// <returns>String with text and without tags</returns>
    public static string HTMLToString(string html)
    {
        // Only these exact lowercase tag forms are replaced.
        string text = html.Replace("<br>", "\n").Replace("<br />", "\n")
            .Replace("<p>", "").Replace("</p>", "")
            .Replace("<div>", "").Replace("</div>", "");

        // Each anchor is replaced by its inner text.
        return Regex.Replace(text, @"<a\b[^>]+>([^<]*(?:(?!</a)<[^<]*)*)</a>", "$1");
    }

    /// <summary>
    /// Anchor regex shared by the link-aware converters; attributes match per
    /// quoted value, and the three href forms keep their own capture
    /// </summary>
    private static readonly Regex AnchorRegex = new Regex(
        @"<a\b(?:[^>""']|""[^""]*""|'[^']*')*?\bhref\s*=\s*(?:""(?<dq>[^""]*)""|'(?<sq>[^']*)'|(?<bare>[^\s>]+))(?:[^>""']|""[^""]*""|'[^']*')*>(?<text>.*?)</a\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// Site player profile href, capturing the player id
    /// </summary>
    private static readonly Regex PlayerHrefRegex = new Regex(
        @"^(?:https?://[^/]+)?(?:/[a-z]{2}(?:_[a-z]{2})?)?/player/\?(?:[^#]*&)?id_player=(\d+)",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Removes known HTML tags into a readeable format, keeping the links
    /// </summary>
    /// <param name="html">Html input</param>
    /// <returns>String with text and without tags</returns>
    public static string HTMLToStringWithLinks(string html)
    {
        string text = html;
        text = text.Replace("<br>", "\n").Replace("<br />", "\n");
        text = text.Replace("<p>", "").Replace("</p>", "");
        text = text.Replace("<div>", "").Replace("</div>", "");

        return AnchorRegex.Replace(text, m =>
        {
            // Only one of the three href groups can match, so the first group that succeeded holds
            // the value.
            string href = m.Groups["dq"].Success ? m.Groups["dq"].Value
                : m.Groups["sq"].Success ? m.Groups["sq"].Value : m.Groups["bare"].Value;
            string label = m.Groups["text"].Value;

            // Player profile links become in-game player links. The title is the label with tags,
            // entities and double quotes removed, so it cannot end the link attribute.
            Match playerHref = PlayerHrefRegex.Match(WebUtility.HtmlDecode(href ?? "").Trim());
            if (playerHref.Success)
            {
                string title = WebUtility.HtmlDecode(Regex.Replace(label, "<[^>]*>", "")).Replace("\"", "");
                return "<link=\"player:" + playerHref.Groups[1].Value + ":" + title + "\"><color=#FEAD01>" + label + "</color></link>";
            }

            // Any other href becomes a URL link, or plain label text when no url can be resolved.
            string resolved = ResolveSiteHref(href);
            return (resolved == null) ? label : "<link=\"URL:" + resolved + "\"><color=#FBC300>" + label + "</color></link>";
        });
    }

    /// <summary>
    /// Resolves a server text href into an absolute site url: entity escapes
    /// decoded, scheme-relative and root-relative resolved against
    /// ServerConfig.WEBSITE_URL; javascript: and anchor-only
    /// destinations return null so the anchor text stays plain.
    /// </summary>
    /// <param name="href">Href attribute value</param>
    /// <returns>Absolute url, or null when the link should stay plain text</returns>
    private static string ResolveSiteHref(string href)
    {
        string url = WebUtility.HtmlDecode(href ?? "").Trim();
        // Empty, fragment-only and javascript targets return null, so the label stays plain text.
        if (url.Length == 0 || url.StartsWith("#") || url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            return null;

        // Scheme-relative urls get https. Anything without a scheme is treated as relative to the
        // website, so "news/1" becomes WEBSITE_URL plus "/news/1".
        if (url.StartsWith("//"))
            url = "https:" + url;
        else if (!Regex.IsMatch(url, @"^[a-z][a-z0-9+.-]*:", RegexOptions.IgnoreCase))
            url = ServerConfig.WEBSITE_URL.TrimEnd('/') + (url.StartsWith("/") ? url : "/" + url);

        // Quotes and spaces are percent-encoded so the url cannot close the link attribute.
        return url.Replace("\"", "%22").Replace(" ", "%20");
    }

    /// <summary>
    /// Formats url text into tag formated url
    /// </summary>
    /// <param name="html">Html input</param>
    /// <returns>String with text and without url</returns>
    public static string ParseHTMLLinks(string html)
    {
        // Trailing sentence punctuation is spared so links in prose do not
        // swallow the period into the link target
        return Regex.Replace(html, @"(?<![=""':/>\w])https?://[^\s<>""]+", delegate (Match m)
        {
            // Urls preceded by =, a quote, a colon, a slash, > or a word character are skipped,
            // which leaves href values and existing link targets alone.
            string url = m.Value;
            string trailing = "";
            while (url.Length > 0 && ".,;:!?)".IndexOf(url[url.Length - 1]) >= 0)
            {
                trailing = url[url.Length - 1] + trailing;
                url = url.Substring(0, url.Length - 1);
            }

            return "<link=\"URL:" + url + "\"><color=#FBC300>" + url + "</color></link>" + trailing;
        });
    }

    /// <summary>
    /// Gets a timer text from a timestamp
    /// </summary>
    /// <param name="timestamp">Expiration timestamp</param>
    /// <param name="fullText">Use full name texts for hour, minutes and seconds instead of it's initial sign</param>
    /// <param name="customSize">If the size that the timer should have when done in script, -1 if unusable</param>
    /// <param name="includeDays">True to also show days, for timers that run for days and above</param>
    /// <param name="largestUnitOnly">True to show only the largest remaining unit (days, hours, minutes or seconds)</param>
    /// <returns>Timer countdown formatted string</returns>
    public static string GetTimerTextFromTimestamp(long timestamp, bool fullText = false, int customSize = -1, bool includeDays = false, bool largestUnitOnly = false)
    {
        // A timestamp already past gives a negative count, so the result is empty.
        return GetTimerTextFromSecondsLeft(timestamp - AcuteUtils.Timestamp, fullText, customSize, includeDays, largestUnitOnly);
    }

    /// <summary>
    /// Sanity cap, in seconds, for time left display
    /// </summary>
    private const long TIMER_SANE_MAX_SECONDS = 315360000; // ~10 years

    /// <summary>
    /// Gets a timer text from an amount of seconds
    /// </summary>
    /// <param name="seconds">Seconds left</param>
    /// <param name="fullText">Use full name texts for hour, minutes and seconds instead of it's initial sign</param>
    /// <param name="customSize">If the size that the timer should have when done in script, -1 if unusable</param>
    /// <param name="includeDays">True to also show days, for timers that run for days and above</param>
    /// <param name="largestUnitOnly">True to show only the largest remaining unit (days, hours, minutes or seconds)</param>
    /// <returns>Timer countdown formatted string</returns>
    public static string GetTimerTextFromSecondsLeft(long seconds, bool fullText = false, int customSize = -1, bool includeDays = false, bool largestUnitOnly = false)
    {
        // Expired times and times beyond about ten years give an empty string.
        if (seconds <= 0 || seconds > TIMER_SANE_MAX_SECONDS)
            return "";

        // For example, 3725 s splits into 1 h, 2 min and 5 s.
        int hoursLeft = (int)(seconds / 3600);
        int minutesLeft = (int)((seconds / 60) - (hoursLeft * 60));
        int secondsLeft = (int)(seconds - (minutesLeft * 60) - (hoursLeft * 3600));
        string text = "";

        if (largestUnitOnly)
        {
            int value;
            string unit;
            if (includeDays && hoursLeft >= 24)
            {
                // Integer division already floors the day count.
                value = Mathf.FloorToInt(hoursLeft / 24);
                unit = GetDayText(fullText, fullText ? " " : "");
            }
            else if (hoursLeft > 0)
            {
                value = hoursLeft;
                unit = GetHourText(fullText, fullText ? " " : "");
            }
            else if (minutesLeft > 0)
            {
                value = minutesLeft;
                unit = GetMinuteText(fullText, fullText ? " " : "");
            }
            else
            {
                value = seconds > 0 ? secondsLeft : 0;
                unit = GetSecondText(fullText, fullText ? " " : "");
            }

            return (customSize >= 0)
                ? value + "<size=" + customSize + ">" + unit + "</size>"
                : value + unit;
        }

        // The day view drops minutes. For example, 90000 s is 25 h, shown as 1 day and 01 hours in
        // short form.
        if (includeDays && hoursLeft >= 24)
        {
            int daysLeft = Mathf.FloorToInt(hoursLeft / 24);
            hoursLeft -= daysLeft * 24;

            // Exact whole days show only the day part.
            if (hoursLeft > 0)
            {
                if (customSize >= 0)
                    text = "" + daysLeft + "<size=" + customSize + ">" + GetDayText(fullText, fullText ? " " : "") + "</size> " + ((hoursLeft > 9 || fullText) ? hoursLeft.ToString() : "0" + hoursLeft) + "<size=" + customSize + ">" + GetHourText(fullText, fullText ? " " : "") + "</size>";
                else
                    text = "" + daysLeft + GetDayText(fullText, fullText ? " " : "", " ") + ((hoursLeft > 9 || fullText) ? hoursLeft.ToString() : "0" + hoursLeft) + GetHourText(fullText, fullText ? " " : "");
            }
            else
            {
                if (customSize >= 0)
                    text = daysLeft + "<size=" + customSize + ">" + GetDayText(fullText, fullText ? " " : "") + "</size>";
                else
                    text = daysLeft + GetDayText(fullText, fullText ? " " : "");
            }

            return text;
        }

        // The hour view drops seconds. Under an hour, minutes and seconds are shown. Values are
        // padded to two digits unless fullText is set.
        if (hoursLeft > 0)
        {
            if (customSize >= 0)
                text = ((hoursLeft > 9 || fullText) ? hoursLeft.ToString() : "0" + hoursLeft) + "<size=" + customSize + ">" + GetHourText(fullText, fullText ? " " : "") + "</size> " + ((minutesLeft > 9 || fullText) ? minutesLeft.ToString() : "0" + minutesLeft) + "<size=" + customSize + ">" + GetMinuteText(fullText, fullText ? " " : "") + "</size>";
            else
                text = ((hoursLeft > 9 || fullText) ? hoursLeft.ToString() : "0" + hoursLeft) + GetHourText(fullText, fullText ? " " : "", " ") + ((minutesLeft > 9 || fullText) ? minutesLeft.ToString() : "0" + minutesLeft) + GetMinuteText(fullText, fullText ? " " : "");

            return text;
        }

        if (customSize >= 0)
            text = ((minutesLeft > 9 || fullText) ? minutesLeft.ToString() : "0" + minutesLeft) + "<size=" + customSize + ">" + GetMinuteText(fullText, fullText ? " " : "") + "</size> " + ((secondsLeft > 9 || fullText) ? secondsLeft.ToString() : "0" + secondsLeft) + "<size=" + customSize + ">" + GetSecondText(fullText, fullText ? " " : "", " ") + "</size>";
        else
            text = ((minutesLeft > 9 || fullText) ? minutesLeft.ToString() : "0" + minutesLeft) + GetMinuteText(fullText, fullText ? " " : "", " ") + ((secondsLeft > 9 || fullText) ? secondsLeft.ToString() : "0" + secondsLeft) + GetSecondText(fullText, fullText ? " " : "", " ");

        return text;
    }

    /// <summary>
    /// Seconds between countdown text refreshes; the display stops changing
    /// every second once more than a minute is left
    /// </summary>
    /// <param name="secondsLeft">Seconds left until the timer expires</param>
    /// <returns>Milliseconds to wait before refreshing the countdown text</returns>
    public static long GetTimerRefreshMs(long secondsLeft)
    {
        // Refreshes every second during the last minute. Above that, it waits until the 60-second
        // mark, but at most 30 s: 75 s left waits 15 s.
        if (secondsLeft <= 60)
            return 1000;

        long remaining = secondsLeft - 60;
        return (remaining < 30 ? remaining : 30) * 1000;
    }

    /// <summary>
    /// Gets day text in different versions
    /// </summary>
    /// <param name="full">Full text</param>
    /// <param name="beforeText">Before text</param>
    /// <param name="afterText">After text</param>
    /// <returns>Day text</returns>
    public static string GetDayText(bool full, string beforeText = "", string afterText = "")
    {
        // The short form is the first character of the translated word.
        return "" + beforeText + (full ? T._("days") : T._("days")[0].ToString()) + afterText;
    }

    /// <summary>
    /// Gets hour text in different versions
    /// </summary>
    /// <param name="full">Full text</param>
    /// <param name="beforeText">Before text</param>
    /// <param name="afterText">After text</param>
    /// <returns>Hour text</returns>
    public static string GetHourText(bool full, string beforeText = "", string afterText = "")
    {
        return "" + beforeText + (full ? T._("hours") : T._("hours")[0].ToString()) + afterText;
    }

    /// <summary>
    /// Gets minute text in different versions
    /// </summary>
    /// <param name="full">Full text</param>
    /// <param name="beforeText">Before text</param>
    /// <param name="afterText">After text</param>
    /// <returns>Minute text</returns>
    public static string GetMinuteText(bool full, string beforeText = "", string afterText = "")
    {
        return "" + beforeText + (full ? T._("minutes") : T._("minutes")[0].ToString()) + afterText;
    }

    /// <summary>
    /// Gets second text in different versions
    /// </summary>
    /// <param name="full">Full text</param>
    /// <param name="beforeText">Before text</param>
    /// <param name="afterText">After text</param>
    /// <returns>Second text</returns>
    public static string GetSecondText(bool full, string beforeText = "", string afterText = "")
    {
        return "" + beforeText + (full ? T._("seconds") : T._("seconds")[0].ToString()) + afterText;
    }

    /// <summary>
    /// Gets ranking position string
    /// </summary>
    /// <param name="pos">Ranking position</param>
    /// <returns>Ranking position string</returns>
    public static string GetRankText(long pos)
    {
        // Positions above 20 are reduced to their last digit, so 22 gives "nd" and 101 gives "st".
        // Positions 11 to 20 fall through to "th".
        if (pos > 20)
            pos %= 10;

        switch (pos - 1)
        {
            case 0: return "st";
            case 1: return "nd";
            case 2: return "rd";
        }

        return "th";
    }

    /// <summary>
    /// Encode a string into base64
    /// </summary>
    /// <param name="plainText">Plain text</param>
    /// <returns>String encoded as base64</returns>
    public static string Base64Encode(string plainText)
    {
        var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        string encoded = System.Convert.ToBase64String(plainTextBytes);

        return encoded;
    }

    /// <summary>
    /// Decodes a string into base64
    /// </summary>
    /// <param name="base64Text">Base64 encoded string</param>
    /// <returns>String decoded as text</returns>
    public static string Base64Decode(string base64Text)
    {
        // Payloads may carry urlsafe characters, stray punctuation, spaces
        // or missing padding; normalize before decoding
        string cleaned = base64Text.Replace(' ', '+').Replace('-', '+').Replace('_', '/')
            .Replace(".", string.Empty).Replace("!", string.Empty).Replace("?", string.Empty).Replace(",", string.Empty);
        // Pads to a multiple of four; a length of 6 becomes 8 with two '='.
        cleaned = cleaned.PadRight(4 * ((cleaned.Length + 3) / 4), '=');

        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(cleaned));
        }
        catch
        {
            // Unconvertible payloads are returned as cleaned text instead of
            // throwing up the whole parsing pipeline
            return cleaned;
        }
    }

    /// <summary>
    /// All tag links share this color. The target is inserted as given, so callers pass parts that
    /// are already stripped or numeric.
    /// </summary>
    private static string LinkTag(string target, string label)
    {
        return "<link=\"" + target + "\"><color=#FEAD01>" + label + "</color></link>";
    }

    /// <summary>
    /// Encodes a label so it is shown as plain text inside a link
    /// </summary>
    /// <param name="label">Decoded tag label</param>
    /// <returns>Inert label text</returns>
    private static string EscapeLabel(string label)
    {
        // HTML-encoding keeps decoded label text from opening rich-text tags. An encoded less-than
        // later survives entity decoding only inside noparse.
        return WebUtility.HtmlEncode(label ?? "");
    }

    /// <summary>
    /// Strips the quote characters an attribute value would need escaping for
    /// before carrying names into link attribute values
    /// </summary>
    private static string AttributeSafe(string text)
    {
        // Removes these characters entirely rather than escaping them.
        return Regex.Replace(text ?? "", "[\"<>&]", "");
    }

    /// <summary>
    /// Tagging tokens; labels carry their base64, keeping every delimiter
    /// character out of free-form payloads
    /// </summary>
    private static readonly Regex TagTokenRegex = new Regex(
        // the negative lookbehind keeps tokens embedded in a word out of reach
        @"(?<![A-Za-z0-9_])(?:forummessage:(?<msg>\d+):(?<id>\d+):(?<label>[A-Za-z0-9+/=_\-]*)|(?<type>player|guild|mission|tutorial|character|clan|publicpreset|event|spotpost|forumsubject|showcase|deckformat):(?<id>[^\s:]*):(?<label>[A-Za-z0-9+/=_\-]*))");

    public static string GenerateLinksWithTag(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;

        // Labels are base64, so free text cannot hold the colon delimiters. An id that does not
        // parse as a long leaves only the label.
        s = TagTokenRegex.Replace(s, delegate (Match m)
        {
            string decoded = Base64Decode(m.Groups["label"].Value);
            string label = EscapeLabel(decoded);
            string id = m.Groups["id"].Value;
            if (!long.TryParse(id, out var recordId))
                return label;

            if (m.Groups["msg"].Success)
                return LinkTag("forummessage:" + m.Groups["msg"].Value + ":" + id, label);

            switch (m.Groups["type"].Value)
            {
                case "player":
                    // The target carries the decoded name so the detail page
                    // can show it while the profile request runs
                    string targetName = PlayerNames.ForDisplay(decoded);
                    return LinkTag("player:" + id + ":" + AttributeSafe(targetName), EscapeLabel(targetName));
                case "guild":
                    return EscapeLabel(PlayerNames.ForDisplay(decoded));
                case "character":
                    return LinkTag("card:" + id, label);
                case "clan":
                    // Ids beyond the int range cannot name a clan, so they stay as the plain
                    // label.
                    Clan clan = recordId <= int.MaxValue && ClansMng.Instance != null ? ClansMng.Instance.GetClan((int)recordId) : null;
                    if (clan == null || string.IsNullOrEmpty(clan.Name))
                        return label;

                    // Clan tokens stay plain text with the clan name
                    return EscapeLabel(clan.Name);
                case "spotpost":
                case "forumsubject":
                case "showcase":
                    return LinkTag(m.Groups["type"].Value + ":" + id, label);
                default:
                    // missions, tutorials and the rest: plain text
                    return label;
            }
        });

        // A numeric tagging block equal to the current player's id shows that player's name; other
        // numeric ids show the raw number. Replace swaps every identical occurrence at once.
        foreach (Match match in Regex.Matches(s, @"(?=\[tagging])\[tagging](.*?)\[/tagging]").Cast<Match>().ToList())
        {
            long id = 0;
            if (long.TryParse(match.Groups[1].Value, out id))
            {
                if (id == PlayerMng.Instance.Player.ID)
                    s = s.Replace(match.Value, PlayerMng.Instance.Player.Name);
                else
                    s = s.Replace(match.Value, match.Groups[1].Value);
            }
        }

        // Order matters for prefixes: goldensavage comes before golden and savage. knightblaze
        // maps to knight, and snowy reuses cold.
        s = s
            .Replace("icon:clintz", "<sprite name=clintz>")
            .Replace("icon:credits", "<sprite name=credits>")
            .Replace("icon:xp", "<sprite name=xp>")
            .Replace("icon:prismatic", "<sprite name=prismatic>")
            .Replace("icon:common", "<sprite name=common>")
            .Replace("icon:uncommon", "<sprite name=uncommon>")
            .Replace("icon:rare", "<sprite name=rare>")
            .Replace("icon:legendary", "<sprite name=legendary>")

            .Replace("icon:leader", "<sprite name=leader>")
            .Replace("icon:oculus", "<sprite name=oculus>")
            .Replace("icon:collector", "<sprite name=collector>")
            .Replace("icon:mythic", "<sprite name=mythic>")
            .Replace("icon:andromeda", "<sprite name=andromeda>")
            .Replace("icon:arcade", "<sprite name=arcade>")
            .Replace("icon:cold", "<sprite name=cold>")
            .Replace("icon:frost", "<sprite name=frost>")
            .Replace("icon:glam", "<sprite name=glam>")
            .Replace("icon:goldensavage", "<sprite name=goldensavage>")
            .Replace("icon:golden", "<sprite name=golden>")
            .Replace("icon:immortal", "<sprite name=immortal>")
            .Replace("icon:knightblaze", "<sprite name=knight>")
            .Replace("icon:sapphire", "<sprite name=sapphire>")
            .Replace("icon:snowy", "<sprite name=cold>")
            .Replace("icon:void", "<sprite name=void>")
            .Replace("icon:wonder", "<sprite name=wonder>")

            .Replace("icon:savage", "<sprite name=savage>")
            .Replace("icon:rampage", "<sprite name=rampage>");

        // Mentions come first, then anchors, then bare urls (the lookbehind skips urls already
        // inside link targets), and entities are decoded last so decoded text is not read as HTML
        // again.
        return DecodeEntitiesKeepingTagsInert(ParseHTMLLinks(HTMLToStringWithLinks(CheckCharactersAndClansMentions(s).Replace("&nbsp;", " "))));
    }

    /// <summary>
    /// Private use codepoint that holds encoded less-than signs while the
    /// other entities are decoded, so they cannot open rich text tags; it is
    /// restored inside a noparse block afterwards
    /// </summary>
    private const char LtPlaceholder = '\uE000';

    private static readonly Regex LtEntityRegex = new Regex(@"&(?:lt|#0*60|#x0*3c);", RegexOptions.IgnoreCase);

    private static string DecodeEntitiesKeepingTagsInert(string s)
    {
        // Stray placeholder characters are removed first, so only encoded less-than signs end up
        // wrapped; "&lt;b&gt;" then shows a literal "<b>".
        s = LtEntityRegex.Replace(
            s.Replace(LtPlaceholder.ToString(), ""),
            LtPlaceholder.ToString());
        return WebUtility.HtmlDecode(s)
            .Replace(LtPlaceholder.ToString(), "<noparse><</noparse>");
    }

    /// <summary>
    /// Longest-name mention regex over the loaded cards and clans, rebuilt
    /// only when the card or clan count changes
    /// </summary>
    private static Regex mentionRegex;

    /// <summary>
    /// Formatted link targets per mention name
    /// </summary>
    private static Dictionary<string, string> mentionTargets;

    /// <summary>
    /// Card plus clan count the cache was built for
    /// </summary>
    private static int mentionCount = 0;

    /// <summary>
    /// Check all characters or clans
    /// </summary>
    /// <param name="s">String</param>
    /// <returns>String with character names marked with #</returns>
    public static string CheckCharactersAndClansMentions(string s)
    {
        // The card/clan sweep below only runs when the text can actually
        // hold a mention
        if (string.IsNullOrEmpty(s) || s.IndexOf('#') < 0)
            return s;

        // The cache is rebuilt whenever the combined card and clan count differs from the last
        // build.
        if (mentionRegex == null || mentionCount != CardsDB.Instance.CollectionCards.Count + ClansMng.Instance.Clans.Count)
        {
            mentionTargets = new Dictionary<string, string>();

            foreach (KeyValuePair<int, Card> pair in CardsDB.Instance.CollectionCards)
            {
                // The first card with a given name wins, and a clan is added only when no card
                // already uses its name.
                if (!string.IsNullOrEmpty(pair.Value.Name) && !mentionTargets.ContainsKey(pair.Value.Name))
                    mentionTargets[pair.Value.Name] = "card:" + pair.Value.ID;
            }

            foreach (Clan clan in ClansMng.Instance.Clans)
            {
                if (!string.IsNullOrEmpty(clan.Name) && !mentionTargets.ContainsKey(clan.Name))
                    mentionTargets[clan.Name] = "clan:" + clan.ID;
            }

            // Longest names win in prefix situations
            List<string> names = new List<string>(mentionTargets.Keys);
            // Sorting longest first makes the alternation prefer "#Fire Lord" over "#Fire".
            names.Sort(delegate (string x, string y) { return y.Length.CompareTo(x.Length); });
            // Names are escaped so regex characters in them match literally. With no names, the
            // regex stays null and text is returned unchanged.
            mentionRegex = (names.Count == 0) ? null : new Regex("#(" + string.Join("|", names.ConvertAll(Regex.Escape)) + ")");
            mentionCount = CardsDB.Instance.CollectionCards.Count + ClansMng.Instance.Clans.Count;
        }

        if (mentionRegex == null)
            return s;

        return mentionRegex.Replace(s, delegate (Match m)
        {
            // The matched name always comes from the key set, so the lookup cannot miss.
            return "<link=\"" + mentionTargets[m.Groups[1].Value] + "\"><color=#FEAD01>#" + m.Groups[1].Value + "</color></link>";
        });
    }

    /// <summary>
    /// Converts a level text into a displayable level text
    /// </summary>
    /// <param name="level">Card level</param>
    /// <returns>Level text</returns>
    public static string ToDisplayedLevel(int level)
    {
        return level.ToString();
    }

    /// <summary>
    /// Embolden text with the hauser shiny font
    /// </summary>
    /// <param name="s">Any string</param>
    /// <returns>String with html tags for the original one with emphasis</returns>
    public static string ApplyHauserGlow(string s)
    {
        return "<font=\"Hauser\" material=\"Hauser-Glow\">" + s + "</font>";
    }

    /// <summary>
    /// Replaces rarity placeholders with sprite tags
    /// </summary>
    /// <param name="text">Text with rarity placeholders</param>
    /// <returns>Text with rarity sprites</returns>
    public static string SetIconsForRarities(string text)
    {
        string localizedText = text;

        // Only these lowercase placeholders are replaced.
        localizedText = localizedText.Replace("{c}", "<sprite name=common>");
        localizedText = localizedText.Replace("{u}", "<sprite name=uncommon>");
        localizedText = localizedText.Replace("{r}", "<sprite name=rare>");

        return localizedText;
    }

}
