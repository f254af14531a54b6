using System;

namespace UR.Game.Screens.TeamEmotes
{
    /// <summary>
    /// Who decides what about team emotes. No view code: the sending, the
    /// animations and the sound live behind <see cref="ITeamEmotesHost"/>.
    /// </summary>
    public sealed class TeamEmotesPresenter : IDisposable
    {
        /// <summary>The number of emotes.</summary>
        public const int EmoteCount = 26;

        /// <summary>How long a send gates the next one.</summary>
        public const float CooldownSeconds = 3f;

        readonly ITeamEmotesHost host;

        // state: the view's gates
        public bool OnCooldown { get; private set; }
        public bool AnimatingLayout { get; private set; }

        /// <summary>The bubble the view must raise, in slot 1 or 2.</summary>
        public TeamEmoteBubble PendingBubble { get; private set; }

        /// <summary>One event per change, with what it concerns: the view repaints
        /// that part instead of the whole thing.</summary>
        public event Action<TeamEmotesChange> Changed;

        /// <summary>
        /// The host is required; every decision reads from it.
        /// </summary>
        public TeamEmotesPresenter(ITeamEmotesHost host)
        {
            this.host = host ?? throw new ArgumentNullException("host");
        }

        /// <summary>Our emote: shown here, then sent to every other team member.</summary>
        public void Send(EmotesConfig.EMOTE emote, bool inFight)
        {
            // On cooldown, or without a team, nothing is shown and nothing is sent.
            if (OnCooldown || !host.HasTeam || host.TeamPlayers == null)
                return;

            // The cooldown is armed before showing and sending, so a send triggered from a Changed
            // handler is already blocked.
            StartCooldown();
            Show(emote, fromSocket: false, inFight: inFight);

            // our send goes to every other member
            foreach (var p in host.TeamPlayers)
            {
                // Skip ourselves; our own emote was already shown locally just above.
                if (p.ID == host.MyId)
                    continue;
                host.SendTeammateEmote(p.ID, emote);
            }
        }

        /// <summary>The cooldown side of a send.</summary>
        public void StartCooldown()
        {
            OnCooldown = true;
            Raise(TeamEmotesChange.Cooldown);
        }

        /// <summary>Called by the view once the wait is over.</summary>
        public void CooldownEnded()
        {
            // No Changed is raised here; the view already knows the wait is over.
            OnCooldown = false;
        }

        /// <summary>Where an emote lands once it is known whose it is.</summary>
        public void Show(EmotesConfig.EMOTE emote, bool fromSocket, bool inFight)
        {
            if (!host.HasTeam)
                return;

            if (inFight && host.CombatHudOn)
            {
                // ours over our own side, theirs over the partner's
                var ally = Sender(fromSocket);
                // True places the bubble on our own side. The level is 0 when no matching member
                // is found.
                host.ShowHudBubble(!fromSocket, emote, ally != null ? ally.LevelNumber : 0);
                PlaySfx(emote);
                return;
            }
            if (!inFight && host.TeamBattleViewOn)
            {
                var ally = Sender(fromSocket);
                host.ShowTeamBattleEmote(!fromSocket, emote, ally != null ? ally.LevelNumber : 0);
                PlaySfx(emote);
                return;
            }

            // Lobby: slot 1 or 2, by whose emote it is
            var players = host.TeamPlayers;
            // The lobby path indexes players 0 and 1, so the team list must hold two entries. In a
            // fight, which one is first comes from the host.
            bool firstIsMe = (inFight ? host.BattlePlayerIsMe : players[0].ID == host.MyId);
            // firstIsMe=true with fromSocket=false gives slot 1; the same with fromSocket=true
            // gives slot 2, the partner.
            bool senderIsFirst = firstIsMe != fromSocket;
            PendingBubble = new TeamEmoteBubble {
                Slot = senderIsFirst ? 1 : 2,
                Emote = emote,
                Sender = players[senderIsFirst ? 0 : 1],
            };
            Raise(TeamEmotesChange.Bubble);
        }

        /// <summary>The team member whose side an emote belongs on.</summary>
        Player Sender(bool fromSocket)
        {
            foreach (var p in host.TeamPlayers)
            {
                bool isMe = p.ID == host.MyId;
                // For a socket emote this returns the first member who is not me; otherwise it
                // returns me.
                if (fromSocket ? !isMe : isMe)
                    return p;
            }
            return null;
        }

        void PlaySfx(EmotesConfig.EMOTE emote)
        {
            var sfx = host.EmoteSfx(emote);
            if (!string.IsNullOrEmpty(sfx))
                host.PlaySfx(sfx);
        }

        /// <summary>The gate of the buttons moving back in. False: it cannot,
        /// nothing is done by the caller either.</summary>
        public bool BeginShowLayout()
        {
            // Showing is also blocked during the cooldown; hiding is blocked only by a running
            // animation.
            if (AnimatingLayout || OnCooldown)
                return false;
            AnimatingLayout = true;
            return true;
        }

        public bool BeginHideLayout()
        {
            if (AnimatingLayout)
                return false;
            AnimatingLayout = true;
            return true;
        }

        /// <summary>Never left armed: a forgotten flag keeps both gates shut.</summary>
        public void LayoutAnimated()
        {
            AnimatingLayout = false;
        }

        /// <summary>The state as text, in a fixed order.</summary>
        public string Snapshot()
        {
            return "cooldown=" + OnCooldown
                 + ";animating=" + AnimatingLayout
                 + ";bubble=" + PendingBubble.Slot + ":" + PendingBubble.Emote;
        }

        void Raise(TeamEmotesChange c)
        {
            var h = Changed;
            if (h != null)
                h(c);
        }

        public void Dispose()
        {
            // Only the listeners are dropped; the host is left untouched.
            Changed = null;
        }
    }
}
