/*
 * Sorts battle rules into play-screen buckets, decides whether each mode is shown, locked or
 * enterable, and routes the choice to navigation. CollectModes fills PvE (ordered Rift, Tutorial,
 * then others), PvP and Events, and ExtractFavourites then moves pinned rules into Favs.
 * ModeFeature maps a mode to the pass feature that gates its visibility and locking. Level bounds
 * add further locks, each with its own message. LaunchMode chains the pass check, the slot
 * shortcut, the level gate, the events shortcut and the room choice.
 */
using System.Collections.Generic;
namespace UR.Game.Screens.PlayScreen
{
public sealed class PlayModeBuckets
{
    public readonly List<BattleRule> Favs = new List<BattleRule>();
    public readonly List<BattleRule> Pve = new List<BattleRule>();
    public readonly List<BattleRule> Pvp = new List<BattleRule>();
    public readonly List<BattleRule> Events = new List<BattleRule>();
    public readonly List<BattleRule> Other = new List<BattleRule>();
}

public sealed class PlayPresenter
{
    /// <summary>
    /// Event ids are kept out of Pvp and are looked up one by one, in this order, to fill Events.
    /// </summary>
    public static readonly int[] EventModeIds = { ModesConfig.EVENTS, ModesConfig.COLISEUM, ModesConfig.TEAM_DRAFT };

    private readonly IPlayData data;
    private readonly IPlayNavigation nav;

    public PlayPresenter(IPlayData data, IPlayNavigation nav)
    {
        this.data = data ?? throw new System.ArgumentNullException(nameof(data));
        this.nav = nav ?? throw new System.ArgumentNullException(nameof(nav));
    }

    public bool Unlocked(PassFeature f) => data.Unlocked(f);

    public static bool IsEventMode(int id) => System.Array.IndexOf(EventModeIds, id) >= 0;
    public static bool IsPvE(int id) => id == ModesConfig.RIFT || id == ModesConfig.TUTORIAL || id == ModesConfig.TRAINING;

    /// <summary>
    /// Rift sorts as 0, Tutorial as 1 and every other PvE mode as 2.
    /// </summary>
    public static int PveOrder(int id)
    {
        if (id == ModesConfig.RIFT) return 0;
        return id == ModesConfig.TUTORIAL ? 1 : 2;
    }

    /// <summary>
    /// Any id not listed falls back to Livres, so ordinary PvP modes map to Livres too.
    /// </summary>
    public static PassFeature ModeFeature(long id)
    {
        if (id == ModesConfig.TUTORIAL) return PassFeature.TutoSolo;
        if (id == ModesConfig.TRAINING) return PassFeature.TRAINING;
        if (id == ModesConfig.RIFT) return PassFeature.RIFT;
        if (id == ModesConfig.EVENTS) return PassFeature.EVENTS;
        if (id == ModesConfig.SLOT) return PassFeature.SLOT_MACHINE;
        return PassFeature.Livres;
    }

    /// <summary>
    /// Tutorial is always shown. Rift, Events and Slot need Livres unlocked, and every other mode,
    /// Training included, is shown regardless.
    /// </summary>
    public bool ModeVisible(long id)
    {
        PassFeature f = ModeFeature(id);
        if (f == PassFeature.TutoSolo) return true;
        bool gate = f == PassFeature.RIFT || f == PassFeature.EVENTS || f == PassFeature.SLOT_MACHINE;
        return !gate || data.Unlocked(PassFeature.Livres);
    }

    public PlayModeBuckets CollectModes()
    {
        var b = new PlayModeBuckets();
        foreach (BattleRule rule in data.BattleRules)
        {
            // Hidden rules are dropped first. Event ids match neither branch, so this loop adds
            // them nowhere.
            if (!ModeVisible(rule.ID)) continue;
            if (IsPvE(rule.ID)) b.Pve.Add(rule);
            else if (!IsEventMode(rule.ID)) b.Pvp.Add(rule);
        }
        // List.Sort is not stable, so rules sharing the key 2 may change their relative order.
        b.Pve.Sort((x, y) => PveOrder(x.ID).CompareTo(PveOrder(y.ID)));

        foreach (int id in EventModeIds)
        {
            if (!ModeVisible(id)) continue;
            BattleRule rule = data.GetBattleRule(id);
            // When no live rule exists but the host has a background for the id, a bare
            // BattleRule(id) stands in; otherwise the id is skipped.
            if (rule != null) b.Events.Add(rule);
            else if (data.HasBackground(id)) b.Events.Add(new BattleRule(id));
        }
        return b;
    }

    /// <summary>Moves the pinned modes out of their buckets into Favs, in bucket order.</summary>
    public void ExtractFavourites(PlayModeBuckets b)
    {
        // Favs receives PvE pins first, then PvP, Events and Other, appended after anything
        // already in Favs.
        foreach (var list in new[] { b.Pve, b.Pvp, b.Events, b.Other })
        {
            b.Favs.AddRange(list.FindAll(r => IsPinned(r.ID)));
            list.RemoveAll(r => IsPinned(r.ID));
        }
    }

    public bool IsPinned(long id) => data.IsPinned(id);
    public void TogglePin(long id) => data.TogglePin(id);

    /// <summary>Room to enter a mode with: the first level-allowed open room, else the first level-allowed one, else the first.</summary>
    public Room JoinableRoom(BattleRule br)
    {
        // A null rule or a rule with no rooms yields null.
        if (br == null || br.Rooms == null || br.Rooms.Count == 0) return null;
        int level = data.PlayerLevelOrZero;
        foreach (Room r in br.Rooms) if (r.IsLevelAllowed(level) && !r.IsUpcoming) return r;
        foreach (Room r in br.Rooms) if (r.IsLevelAllowed(level)) return r;
        return br.Rooms[0];
    }

    /// <summary>
    /// A mode is locked if the player's level is out of range or its pass feature is locked.
    /// </summary>
    public bool IsLocked(BattleRule br) => !LevelFits(br) || PassLockReason(br.ID) != null;

    public bool LevelFits(BattleRule br)
    {
        int level = data.PlayerLevel;
        // A MaxLevel of zero or less means no upper bound. Example: MinLevel 5 with MaxLevel 0
        // fails at level 3 and passes at level 10.
        return br.MinLevel <= level && (br.MaxLevel <= 0 || level <= br.MaxLevel);
    }

    public string PassLockReason(long id)
    {
        PassFeature f = ModeFeature(id);
        // TutoSolo is never pass-locked. Other features return null when unlocked, else the host's
        // reason.
        return f == PassFeature.TutoSolo || data.Unlocked(f) ? null : data.LockReason(f);
    }

    /// <summary>
    /// Checks in priority order: pass reason, then a minimum such as "Level 5+", then the maximum,
    /// then a generic Locked label.
    /// </summary>
    public string ModeLockLabel(BattleRule br)
    {
        string pass = PassLockReason(br.ID);
        if (pass != null) return pass;
        if (br.MinLevel > data.PlayerLevel) return data.Text(T._TAG("Level"), null) + " " + br.MinLevel + "+";
        if (br.MaxLevel > 0 && br.MaxLevel < data.PlayerLevel) return data.Text(T._TAG("Up to level {0}"), br.MaxLevel);
        return data.Text(T._TAG("Locked"), null);
    }

    /// <summary>
    /// Uses the same priority as ModeLockLabel, but returns null when nothing blocks the mode.
    /// </summary>
    public string ModeGateMessage(BattleRule mode)
    {
        string pass = PassLockReason(mode.ID);
        if (pass != null) return pass;
        if (mode.MinLevel > data.PlayerLevel) return data.Text(T._TAG("This mode is locked until you reach level {0}!"), mode.MinLevel);
        if (mode.MaxLevel > 0 && mode.MaxLevel < data.PlayerLevel) return data.Text(T._TAG("This mode is reserved for players up to level {0}"), mode.MaxLevel);
        return null;
    }

    public bool PassGates(BattleRule br)
    {
        PassFeature f = ModeFeature(br.ID);
        // If navigation refuses the feature, this returns false before any level message is built.
        if (f != PassFeature.TutoSolo && !nav.RequireUnlocked(f)) return false;
        string gate = ModeGateMessage(br);
        if (gate != null)
        {
            nav.Alert(data.Text(T._TAG("Wait!"), null), gate);
            return false;
        }
        return true;
    }

    /// <summary>Reason a mode cannot be entered right now, or null.</summary>
    public string ModeClosedReason(BattleRule br)
    {
        // Events and Grindhouse count as closed when they have no live rule. Coliseum and Team
        // Draft are also closed while their scheduled room has not opened.
        if (br.ID == ModesConfig.EVENTS && data.GetBattleRule(br.ID) == null)
            return data.Text(T._TAG("No event running right now."), null);
        if (br.ID == ModesConfig.GRINDHOUSE && data.GetBattleRule(br.ID) == null) return data.Text(T._TAG("Not running right now"), null);
        if (br.ID == ModesConfig.COLISEUM || br.ID == ModesConfig.TEAM_DRAFT)
        {
            if (data.GetBattleRule(br.ID) == null) return data.Text(T._TAG("Not running right now"), null);
            string opens = ModeOpeningText(br);
            if (opens != null) return opens;
        }
        return null;
    }

    /// <summary>
    /// Events stays enterable even with a closed reason, since LaunchMode sends it to the events
    /// screen rather than to a room.
    /// </summary>
    public static bool ModeEnterable(BattleRule br, string closed) => closed == null || br.ID == ModesConfig.EVENTS;

    public string ModeOpeningText(BattleRule br)
    {
        Room r = br?.ScheduledRoom;
        // Null when there is no scheduled room or when it has already started.
        if (r == null || !r.IsUpcoming) return null;
        return data.Text(T._TAG("Opens in"), null) + " " + data.Timer(r.SecondsUntilStart);
    }

    public void LaunchMode(BattleRule mode)
    {
        PassFeature feature = ModeFeature(mode.ID);
        if (feature != PassFeature.TutoSolo && !nav.RequireUnlocked(feature)) return;

        // Slot goes to its screen before the level gate, so its MinLevel and MaxLevel do not
        // apply.
        if (mode.ID == ModesConfig.SLOT) { nav.Slot(); return; }
        string gate = ModeGateMessage(mode);
        if (gate != null) { nav.Alert(data.Text(T._TAG("Wait!"), null), gate); return; }
        if (mode.ID == ModesConfig.EVENTS) { nav.Events(); return; }
        // JoinableRoom can return null when the mode has no rooms, and that null is passed to
        // navigation.
        nav.Room(JoinableRoom(mode));
    }

    /// <summary>
    /// Returns null for any id without a rules page, and OpenRules passes that on unchanged.
    /// </summary>
    public static string ModeRulesPath(int id)
    {
        if (id == ModesConfig.TOURNEY) return "/game/gamemodes/?gamemode=tourney&section=introduction";
        if (id == ModesConfig.EVENTS) return "/game/gamemodes/?gamemode=events&section=introduction";
        if (id == ModesConfig.COLISEUM) return "/game/gamemodes/?gamemode=coliseum&section=introduction";
        if (id == ModesConfig.GRINDHOUSE) return "/game/gamemodes/?gamemode=grindhouse&section=introduction";
        return null;
    }

    public void OpenRules(int id) => nav.OpenSitePage(ModeRulesPath(id));

    public void Back()
    {
        // The stored last battle rule is cleared before returning home.
        data.ClearLastBattleRule();
        nav.Home();
    }

    public void Rift() => nav.Rift();
    public void Events() => nav.Events();
    public void Rankings() => nav.Rankings();

    public void MoreInfos() => nav.OpenSitePage("/game/rules/?question=191");

    /// <summary>
    /// Produces a line such as "fav=1,2;pve=;pvp=3;events=;other=;", with an empty list after "="
    /// for an empty bucket and a trailing semicolon.
    /// </summary>
    public string Snapshot(PlayModeBuckets b)
    {
        var sb = new System.Text.StringBuilder();
        void Part(string k, List<BattleRule> l)
        {
            sb.Append(k).Append('=');
            for (int i = 0; i < l.Count; i++) { if (i > 0) sb.Append(','); sb.Append(l[i].ID); }
            sb.Append(';');
        }
        Part("fav", b.Favs); Part("pve", b.Pve); Part("pvp", b.Pvp); Part("events", b.Events); Part("other", b.Other);
        return sb.ToString();
    }
}
}
