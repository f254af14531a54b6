/*
 * Immutable records describe the course's steps, chapters and clans, and a presenter holds the
 * popup's state: whether it is showing, the chapter index, the frame index and whether the demo
 * runs. Each state change updates fields and then calls Flush, which merges any Demo bit left
 * pending by StopDemoInternal and raises Changed once with the combined flags. The presenter keeps
 * no clock: an outside scheduler calls DemoTick to advance the demo. Static clan, team and chapter
 * tables plus pure helpers (Team, BonusActive, RoundBoard) give the view what to draw for a given
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.TutorialBasics
{
    /// <summary>
    /// One stop of the "Basics" course: an icon, a title, a description, and a
    /// note shown beside it.
    /// </summary>
    public sealed class TutStep
    {
        public readonly TutIcon Icon;
        public readonly string Title, Desc, Note;
        public TutStep(TutIcon icon, string title, string desc, string note)
        {
            Icon = icon; Title = title; Desc = desc; Note = note;
        }
    }

    /// <summary>
    /// One chapter: a tab (icon + title), a lead line and its step list. Ids are
    /// stable: the view styles by them.
    /// </summary>
    public sealed class TutChapter
    {
        public readonly string Id, Tab, Lead;
        public readonly TutIcon TabIcon;
        /// <summary>
        /// Stored as given, not copied; its length sets the frame range that SetFrame, DemoTick and
        /// Snapshot read through Current.
        /// </summary>
        public readonly TutStep[] Steps;
        public TutChapter(string id, TutIcon tabIcon, string tab, string lead, TutStep[] steps)
        {
            Id = id; TabIcon = tabIcon; Tab = tab; Lead = lead; Steps = steps;
        }
    }

    /// <summary>A clan: codename, name and bonus line.</summary>
    public sealed class TutClan
    {
        public readonly string Codename, Name, Bonus;
        public TutClan(string codename, string name, string bonus)
        {
            Codename = codename; Name = name; Bonus = bonus;
        }
    }

    /// <summary>
    /// The "Basics" course as a host of its own: chapter tabs, the active chapter
    /// with its step chips, prev/next, a demo that walks the frames, and the
    /// six-clan list.
    /// </summary>
    public sealed class TutorialBasicsPresenter : IDisposable
    {
        /// <summary>
        /// Interval between DemoTick calls; nothing in the presenter waits on it, so the caller
        /// applies it.
        /// </summary>
        public const long DemoStepMs = 4000;

        readonly ITutorialBasicsHost host;

        /// <summary>
        /// Change bits set by StopDemoInternal and merged into the next Flush, so a demo stop is
        /// reported in the same event as the change that caused it.
        /// </summary>
        TutorialBasicsChange pending;

        public bool Showing { get; private set; }
        /// <summary>
        /// Index into ChapterList; SetChapter rejects out-of-range values, so Current never indexes
        /// past the array.
        /// </summary>
        public int Chapter { get; private set; }
        public int Frame { get; private set; }
        public bool DemoRunning { get; private set; }

        public event Action<TutorialBasicsChange> Changed;

        public TutorialBasicsPresenter(ITutorialBasicsHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public IReadOnlyList<TutChapter> Chapters => ChapterList;
        public TutChapter Current => ChapterList[Chapter];
        public bool HasPrevChapter => Chapter > 0;
        public bool IsLastChapter => Chapter == ChapterList.Length - 1;
        /// <summary>
        /// With Frame 2, step 2 is on, steps 0 and 1 are done, and later steps are neither.
        /// </summary>
        public bool StepOn(int i) => i == Frame;
        public bool StepDone(int i) => i < Frame;

        /// <summary>
        /// Opens on the first chapter, on its first frame.
        /// </summary>
        public void Show()
        {
            // Reported on every Show, including when the popup is already showing.
            host.ScreenView();
            // Marks Demo as pending, so the flush below raises Opened|Chapter|Frame|Demo.
            StopDemoInternal();
            Chapter = 0;
            Frame = 0;
            Showing = true;
            Flush(TutorialBasicsChange.Opened | TutorialBasicsChange.Chapter | TutorialBasicsChange.Frame);
        }

        /// <summary>
        /// Closes the popup. True when it was showing.
        /// </summary>
        public bool Hide()
        {
            // A second Hide returns false and raises nothing.
            if (!Showing) return false;
            Showing = false;
            StopDemoInternal();
            Flush(TutorialBasicsChange.Closed);
            return true;
        }

        /// <summary>Moving to another chapter resets the frame.</summary>
        public void SetChapter(int i)
        {
            // The demo stops before the range check, so a rejected index still stops it;
            // Flush(None) then raises just the pending Demo bit.
            StopDemoInternal();
            if (i < 0 || i >= ChapterList.Length) { Flush(TutorialBasicsChange.None); return; }
            Chapter = i;
            Frame = 0;
            Flush(TutorialBasicsChange.Chapter | TutorialBasicsChange.Frame);
        }

        /// <summary>
        /// On the last chapter this asks for index 5 of 5, and on the first PrevChapter asks for
        /// -1; both are rejected without moving but still raise Demo.
        /// </summary>
        public void NextChapter() => SetChapter(Chapter + 1);
        public void PrevChapter() => SetChapter(Chapter - 1);

        /// <summary>Jumps to a step of the active chapter, clamped (frame = max(0, min(i, last))).</summary>
        public void SetFrame(int i)
        {
            StopDemoInternal();
            var last = Current.Steps.Length - 1;
            // Example: the "card" chapter has 6 steps, so last is 5; SetFrame(9) gives 5 and
            // SetFrame(-3) gives 0.
            Frame = Math.Max(0, Math.Min(i, last));
            Flush(TutorialBasicsChange.Frame);
        }

        /// <summary>Restarts at frame 0 and walks the chapter's frames — Frame only (never chapter).</summary>
        public void PlayDemo()
        {
            StopDemoInternal();
            Frame = 0;
            DemoRunning = true;
            // Demo is set pending by the stop above and passed again here, so one event carries
            // both Frame and Demo.
            Flush(TutorialBasicsChange.Frame | TutorialBasicsChange.Demo);
        }

        /// <summary>
        /// One demo step: the next frame, or stop on the chapter's last one. The
        /// DemoStepMs delay between ticks is the scheduler's job.
        /// </summary>
        public void DemoTick()
        {
            // Ticks before PlayDemo or after the demo stops change nothing and raise nothing.
            if (!DemoRunning) return;
            // Example: "deck" has 4 steps, so three ticks walk frames 0 to 3 and the fourth stops
            // the demo, raising only Demo.
            if (Frame < Current.Steps.Length - 1) { Frame++; Flush(TutorialBasicsChange.Frame); }
            else { StopDemoInternal(); Flush(TutorialBasicsChange.None); }
        }

        /// <summary>
        /// Sets the pending Demo bit even when no demo was running, so every flush after a call
        /// here reports Demo.
        /// </summary>
        void StopDemoInternal()
        {
            DemoRunning = false;
            pending |= TutorialBasicsChange.Demo;
        }

        void Flush(TutorialBasicsChange c)
        {
            // Pending bits are taken once and cleared, so they are never raised twice.
            c |= pending;
            pending = TutorialBasicsChange.None;
            // A flush with no bits raises no event.
            if (c != TutorialBasicsChange.None) Changed?.Invoke(c);
        }

        // ------------------------------------------------------------------
        // Data (the six clans, team frames, chapters) and the pure rules the view stands on.
        // ------------------------------------------------------------------

        public static readonly TutClan[] Clans = new[]
        {
            new TutClan("allstars",    "All Stars",     T._TAG("-2 Opp. Power, Min 1")),
            new TutClan("montana",     "Montana",       T._TAG("-12 Opp. Attack, Min 8")),
            new TutClan("bangers",     "Bangers",       T._TAG("+2 Power")),
            new TutClan("pussycats",   "Pussycats",     T._TAG("Opp. Damage halved")),
            new TutClan("fangpiclang", "Fang Pi Clang", T._TAG("+2 Damage")),
            new TutClan("gheist",      "GHEIST",        T._TAG("Opp. Ability cancelled")),
        };

        // Team composition per drawn frame.
        static readonly Dictionary<int, int[]> Teams = new Dictionary<int, int[]>
        {
            { 1, new[]{0,1,2,3} },   // drawing 1: 4 different clans
            { 2, new[]{0,0,1,2} },   // drawing 2: clan 0 ×2 -> its bonus activates
            { 3, new[]{0,0,1,1} },   // drawing 3: clans 0 and 1 ×2 -> both bonus active
        };

        /// <summary>
        /// Array order is chapter order: index 0 opens first and the last index ends the course.
        /// </summary>
        static readonly TutChapter[] ChapterList = new[]
        {
            new TutChapter("card", TutIcon.Card, T._TAG("Your card"), T._TAG("Before playing, look closely at your cards: they hold <b>5 key infos</b>. Tap the pins."), new[]
            {
                new TutStep(TutIcon.Star, T._TAG("The stars"), T._TAG("Current level and max level of the character."), T._TAG("Aamir is <b>level 1</b> out of <b>3 max</b>: he will gain stars as he evolves.")),
                new TutStep(TutIcon.Power, T._TAG("The power"), T._TAG("Its ability to beat an opponent."), T._TAG("Power <b>3</b>: this is what gets multiplied by your Pillz to form the attack.")),
                new TutStep(TutIcon.Damage, T._TAG("The damage"), T._TAG("The damage dealt if it wins."), T._TAG("Damage <b>4</b>: the Life the opponent loses if Aamir wins the round.")),
                new TutStep(TutIcon.Ability, T._TAG("The ability"), T._TAG("The effect specific to the card."), T._TAG("Here the ability is <b>unlocked at level 3</b>: Aamir still has to evolve to use it!")),
                new TutStep(TutIcon.Bonus, T._TAG("The clan bonus"), T._TAG("The effect shared by the whole clan."), T._TAG("Bonus <b>-2 Opp. Power, Min 1</b>: it activates as soon as <b>2 characters of the same clan</b> are in your team of 4. It applies <b>after</b> the ability.")),
                new TutStep(TutIcon.Flag, T._TAG("The clan"), T._TAG("The emblem in the top left corner."), T._TAG("The emblem identifies the character's <b>clan</b> — it is what determines the bonus.")),
            }),
            new TutChapter("deck", TutIcon.Deck, T._TAG("Your deck"), T._TAG("To play you need a <b>deck</b>: a team of <b>8 characters</b>. Like a bus carrying them around!"), new[]
            {
                new TutStep(TutIcon.Deck, T._TAG("A deck = a bus"), T._TAG("A team of 8 characters travelling together."), T._TAG("Your deck is a bus carrying <b>8 characters</b>.")),
                new TutStep(TutIcon.Swords, T._TAG("Off to the arena"), T._TAG("Your bus is going to meet other teams."), T._TAG("Your bus heads to the arena to meet other teams, who came by bus too.")),
                new TutStep(TutIcon.Shuffle, T._TAG("4 characters step out"), T._TAG("The system draws 4 at random, on each side."), T._TAG("When an opponent takes up your challenge, <b>the system draws 4 characters at random</b> from your deck… and 4 from theirs.")),
                new TutStep(TutIcon.Heart, T._TAG("12 life points"), T._TAG("Protect yours, take theirs down."), T._TAG("Your goal: <b>protect your 12 life points</b> while reducing your opponent's.")),
            }),
            new TutChapter("clan", TutIcon.Flag, T._TAG("The clans"), T._TAG("Every clan has <b>its own bonus</b>. It still has to activate…"), new[]
            {
                new TutStep(TutIcon.Bonus, T._TAG("Every clan has its bonus"), T._TAG("A signature effect, specific to the clan."), T._TAG("Every clan of Clint City has <b>its own bonus</b> — that is its signature.")),
                new TutStep(TutIcon.Ban, T._TAG("Alone, no bonus"), T._TAG("An isolated character activates nothing."), T._TAG("Here the 4 characters come from different clans: <b>no bonus activates</b>.")),
                new TutStep(TutIcon.Check, T._TAG("2 of the same clan = active"), T._TAG("You need at least two."), T._TAG("As soon as <b>2 characters of the same clan</b> meet in your <b>team of 4</b>, their bonus <b>activates</b>.")),
                new TutStep(TutIcon.Swords, T._TAG("2 clans, 2 bonuses"), T._TAG("The classic build: 4 + 4 in the deck."), T._TAG("With <b>2 clans</b> evenly spread across your 8 characters, you keep <b>both bonuses active</b> whatever the draw.")),
                new TutStep(TutIcon.Wand, T._TAG("And it gets deeper…"), T._TAG("Abilities, counters, bluff."), T._TAG("Abilities cancelling each other, bonuses being countered, bluffing on Pillz… you will learn as you go — and that is where a <b>wild strategy</b> takes place!")),
            }),
            new TutChapter("round", TutIcon.Swords, T._TAG("The round"), T._TAG("A round pits two characters against each other. Here is <b>exactly</b> how it unfolds."), new[]
            {
                new TutStep(TutIcon.User, T._TAG("Each side sends a character"), T._TAG("One each, facing the opposing character."), T._TAG("Each player sends a character to face the opponent's — one each.")),
                new TutStep(TutIcon.Pillz, T._TAG("Pillz are wagered"), T._TAG("Secret until the clash: bluff is king."), T._TAG("Each player wagers their Pillz <b>in secret</b>. You only have <b>12 for the whole match</b>: bluffing matters a lot.")),
                new TutStep(TutIcon.Swords, T._TAG("The attack score"), T._TAG("Power × Pillz = attack."), T._TAG("Scubb: 6 × 3 = <b>18</b> · Crazy Carlo: 7 × 3 = <b>21</b>. The higher the score, the better your odds.")),
                new TutStep(TutIcon.Ability, T._TAG("Ability then bonus"), T._TAG("The ability first, the clan bonus after."), T._TAG("The <b>ability</b> applies, <b>then</b> the <b>clan bonus</b> — with a <b>2nd All Stars in his team of 4</b>, Crazy Carlo would have activated his!")),
                new TutStep(TutIcon.Damage, T._TAG("The winner deals its damage"), T._TAG("The biggest attack wins."), T._TAG("21 > 18: Crazy Carlo thrashes Scubb and takes <b>5 life points</b> off him.")),
                new TutStep(TutIcon.Fury, T._TAG("Fury"), T._TAG("3 extra Pillz for +2 damage."), T._TAG("You can spend <b>3 extra Pillz</b> to trigger Fury: <b>+2 damage</b>… if the round is won!")),
            }),
            new TutChapter("match", TutIcon.Trophy, T._TAG("The match"), T._TAG("Repeat the operation <b>four times in a row</b>. And then?"), new[]
            {
                new TutStep(TutIcon.Repeat, T._TAG("4 rounds in a row"), T._TAG("Four duels, then we count."), T._TAG("A match is <b>4 rounds</b> back to back.")),
                new TutStep(TutIcon.Trophy, T._TAG("The victory"), T._TAG("The most life points wins."), T._TAG("At the end, <b>whoever has the most life points</b> wins.")),
                new TutStep(TutIcon.Skull, T._TAG("The K.O."), T._TAG("Dropping to zero = immediate defeat."), T._TAG("If a player drops to <b>zero</b> during the match, they lose by <b>K.O.</b>")),
                new TutStep(TutIcon.Wand, T._TAG("XP evolves your characters"), T._TAG("The more you play, the more you earn."), T._TAG("<b>The more you play, the more XP you earn</b> — and you spread it <b>as you like</b> to evolve the characters of your choice.")),
                new TutStep(TutIcon.Clintz, T._TAG("Your rewards"), T._TAG("Clintz, battle points, XP…"), T._TAG("Clintz, battle points and XP every game — but that is only the <b>minimum wage</b>: packs, cards and items add up on top!")),
                new TutStep(TutIcon.Bullseye, T._TAG("Your goals"), T._TAG("Grade and level."), T._TAG("<b>Raise your Grade</b> by collecting characters, and <b>level up</b> by playing to unlock <b>features</b> and <b>unique gifts</b>.")),
            }),
        };

        /// <summary>The clan indexes of the team of 4 for a frame (empty when the frame has none).</summary>
        public static int[] Team(int frame)
            => Teams.TryGetValue(frame, out var t) ? t : new int[0];

        /// <summary>2+ characters of the clan in the team — the bonus activates.</summary>
        public static bool BonusActive(int[] team, int clanIndex)
        {
            // Counts how often the clan appears in the team. Example: Team(2) is {0,0,1,2}, so
            // clan 0 counts 2 and is active, while clan 1 counts 1 and is not; an empty team from
            // an unknown frame gives false.
            var count = 0;
            foreach (var l in team) if (l == clanIndex) count++;
            return count >= 2;
        }

        /// <summary>
        /// The board of the example round: Crazy Carlo thrashes Scubb 21 > 18.
        /// Pillz 3 shows from the round's second frame.
        /// </summary>
        public static void RoundBoard(int frame, out string pillz, out string mine, out string theirs,
            out string carloExtra, out string scubbExtra)
        {
            // Frames match the steps of the "round" chapter: frame 0 shows dashes only, and frame
            // 1 reveals the wager of 3.
            pillz = frame >= 1 ? "3" : "–";
            // Both attack scores appear together from frame 2 (6×3=18 and 7×3=21).
            mine = frame >= 2 ? "21" : "–";
            theirs = frame >= 2 ? "18" : "–";
            var won = frame >= 4;
            // Frame 3 only highlights Carlo, and from frame 4 the result is shown on both sides.
            carloExtra = won ? " win" : frame == 3 ? " hi" : "";
            scubbExtra = won ? " lose" : "";
        }

        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("open=").Append(Showing ? 1 : 0);
            sb.Append(";chapter=").Append(Current.Id).Append('#').Append(Chapter);
            // The frame is shown against the step count, not the last index, e.g. "frame=0/6" on
            // the first card step.
            sb.Append(";frame=").Append(Frame).Append('/').Append(Current.Steps.Length);
            sb.Append(";demo=").Append(DemoRunning ? 1 : 0);
            return sb.ToString();
        }

        /// <summary>
        /// Only subscribers are dropped; state stays, so later calls still work but notify no one.
        /// </summary>
        public void Dispose() => Changed = null;
    }
}
