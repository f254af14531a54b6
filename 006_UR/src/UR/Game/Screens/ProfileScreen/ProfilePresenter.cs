/*
 * Drives the profile screen. Show records the player, works out the self and challenge flags,
 * raises Opened and asks IProfileData to load the profile; its callback then raises Body so the
 * view rebuilds. The follow, pin, mute and blacklist toggles go through IProfileData and refresh
 * the view only while the same player is still shown. Club moderation is a separate path:
 * LoadModeration fetches club settings and fires ModerationReady, ModerationActions picks buttons
 * from the target's grade, and Moderate checks the viewer's club rights before each server call,
 * then reopens the profile.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.ProfileScreen
{
	public sealed class ProfileCapabilities
	{
		public bool FocusOnRender;

		/// <summary>
		/// Gates PinShown: when false, the pin stays hidden even on a friend or an already pinned
		/// player.
		/// </summary>
		public bool CanPin = true;
	}

	/// <summary>
	/// L'ecran Profil.
	/// </summary>
	public sealed class ProfilePresenter : IDisposable
	{
		/// <summary>Les permissions de club.</summary>
		public const string RightInvite = "invite_players";

		public const string RightAccept = "accept_members";

		public const string RightPromoteDemote = "promote_demote";

		public const string RightKick = "kick";

		private readonly IProfileData data;
		private readonly IProfileHost host;

		/// <summary>Le joueur du profil en cours ; <c>null</c> avant l'ouverture.</summary>
		public Player Player { get; private set; }

		public bool IsSelf { get; private set; }

		/// <summary>Le defi possible (pas soi-meme, pas un PNJ).</summary>
		public bool CanChallenge { get; private set; }

		public ProfileTab Tab { get; private set; }

		public ProfileCapabilities Capabilities { get; set; } = new ProfileCapabilities();

		/// <summary>Ce qui a change : Opened, Body, Pane.</summary>
		public event Action<ProfileChange> Changed;

		/// <summary>Les reglages du club sont charges — le panneau de moderation se construit.</summary>
		public event Action<Player> ModerationReady;

		public ProfilePresenter(IProfileData data, IProfileHost host)
		{
			this.data = data ?? throw new ArgumentNullException(nameof(data));
			this.host = host ?? throw new ArgumentNullException(nameof(host));
		}

		/// <summary>
		/// Afficher un profil : la fiche s'ouvre sur l'onglet Vitrine et se reconstruit quand le
		/// profil charge arrive.
		/// </summary>
		public void Show(Player p, bool challenge)
		{
			if (p == null) return;
			Player = p;

			Player me = data.Me;
			// IsSelf needs a known current user; with data.Me null it stays false, and
			// CanChallenge then depends only on the challenge argument and the NPC flag.
			IsSelf = me != null && p.ID == me.ID;
			CanChallenge = challenge && !IsSelf && !p.IsNPC;
			Tab = ProfileTab.Showcase;

			Changed?.Invoke(ProfileChange.Opened);
			data.LoadProfile(Player, () =>
			{
				// Body is skipped while the host reports its settings view as shown, so a load
				// that finishes late does not rebuild over it.
				if (!host.SettingsShown) Changed?.Invoke(ProfileChange.Body);
			});
		}

		/// <summary>
		/// Passes the already derived CanChallenge back in, so a player who could not be challenged
		/// stays that way after a refresh; Tab resets to Showcase.
		/// </summary>
		private void Reshow(Player target) => Show(target, CanChallenge);

		public bool DecksTabShown => IsSelf;

		public void SelectTab(ProfileTab t)
		{
			Tab = t;
			Changed?.Invoke(ProfileChange.Pane);
		}

		/// <summary>
		/// L'epingle ne s'affiche que sur un ami ou un joueur deja epingle.
		/// </summary>
		public bool PinShown => Capabilities.CanPin && Player != null && (Player.IsFriend || data.IsPinned(Player.ID));

		public bool IsPinned => Player != null && data.IsPinned(Player.ID);

		/// <summary>
		/// Le pas-joignable n'est derive que quand la fiche porte le resume de contact.
		/// </summary>
		public bool MessageRefused => Player != null && Player.HasContactSummary && !Player.Contactable;

		/// <summary>
		/// Without a dare summary on the record, being followed stands in for being dareable.
		/// </summary>
		public bool DareShown =>
			Player != null && data.DaresEnabled && (!Player.HasDareSummary ? Player.Followed : Player.Dareable);

		public bool EmotesMuted => Player != null && data.IsEmoteMuted(Player.ID);

		public bool Blacklisted => Player != null && data.IsBlacklisted(Player.ID);

		public void ToggleFollow()
		{
			Player p = Player;
			// Unfollowing also unpins, because PinShown otherwise needs friendship or an existing
			// pin. The local Followed flag changes only in the server callback.
			if (p.Followed)
				data.Unfollow(p, () => { p.Followed = false; data.Unpin(p.ID); Changed?.Invoke(ProfileChange.Body); });
			else
				data.Follow(p, () => { p.Followed = true; Changed?.Invoke(ProfileChange.Body); });
		}

		public void TogglePin()
		{
			data.TogglePin(Player.ID);
			host.PlayPinSound();
			Changed?.Invoke(ProfileChange.Body);
		}

		public void Challenge()
		{
			host.ChallengePlayer(Player);
			host.Hide();
		}

		public void ToggleEmoteMute(Player target, bool muted)
		{
			// muted is the current state, so true unmutes and false mutes.
			if (muted)
				data.UnmuteEmotes(target.ID, () => RefreshIfShowing(target));
			else
				data.MuteEmotes(target.ID, () => RefreshIfShowing(target));
		}

		public void ToggleBlacklist(Player target, bool blacklisted)
		{
			// Leaving the blacklist happens at once; adding someone first goes through a
			// confirmation dialog.
			if (blacklisted)
			{
				data.RemoveFromBlacklist(target.ID, () => RefreshIfShowing(target));
				return;
			}

			host.Confirm(T._TAG("Blacklist"),
				T._TAG("This player will no longer be able to reach you, and you will stop following each other."),
				() => ConfirmBlacklist(target));
		}

		public void ConfirmBlacklist(Player target)
		{
			data.AddToBlacklist(target.ID, () =>
			{
				// Following is cleared locally to match the confirmation text, without reloading
				// the profile.
				target.Followed = false;
				RefreshIfShowing(target);
			});
		}

		private void RefreshIfShowing(Player target)
		{
			// Callbacks for a player who is no longer shown raise nothing.
			if (Player == target) Changed?.Invoke(ProfileChange.Body);
		}

		/// <summary>Les actions de moderation, dans l'ordre des boutons.</summary>
		public List<ModerationAction> ModerationActions(Player target)
		{
			var actions = new List<ModerationAction>();
			// Example outcomes: no club gives Invite; grade 0 gives Accept and Refuse; grade 1
			// gives nothing; grade 2 gives Promote and Kick; grade 3 or 4 gives Promote and
			// Demote; grade 5 and above gives Demote only.
			if (target.Club == null) actions.Add(ModerationAction.Invite);
			else if (target.Club.GradeID == 0)
			{
				actions.Add(ModerationAction.Accept);
				actions.Add(ModerationAction.Refuse);
			}
			else if (target.Club.GradeID > 1)
			{
				if (target.Club.GradeID <= 4) actions.Add(ModerationAction.Promote);
				if (target.Club.GradeID > 2) actions.Add(ModerationAction.Demote);
				if (target.Club.GradeID == 2) actions.Add(ModerationAction.Kick);
			}

			return actions;
		}

		private void Promote(Player target)
		{
			Player me = data.Me;
			if (me == null || me.Club == null || target.Club == null) return;

			// Promoting a grade 4 member works only for the club president, through a confirmation
			// that leads to ConfirmPresidency. For anyone else at grade 4, and for any grade above
			// 4, nothing happens.
			if (target.Club.GradeID == 4 && data.IsClubPresident(me.Club))
			{
				host.Confirm(T._TAG("Warning"), T._TAG("Do you really want to make this player president of the club?"),
					() => ConfirmPresidency(target));
				return;
			}

			if (target.Club.GradeID < 4)
			{
				// Below grade 4, the promote-demote right is required, and the profile is reopened
				// after the call.
				if (!data.HasClubRight(me.Club, RightPromoteDemote))
				{
					host.Alert(T._TAG("Error"), T._TAG("You don't have the permission to promote a player"));
					return;
				}

				data.ClubPromote(target.ID);
				Reshow(target);
			}
		}

		/// <summary>Le bouton de moderation, revalidant les droits a l'action.</summary>
		public void Moderate(ModerationAction a, Player target)
		{
			// Reads data.Me.Club directly, so it expects the conditions of ModerationPossible to
			// hold. Each branch checks the viewer's right again before calling the server; Refuse
			// uses the accept right.
			Club club = data.Me.Club;
			switch (a)
			{
				case ModerationAction.Invite:
					if (!data.HasClubRight(club, RightInvite)) { host.Alert(T._TAG("Error"), T._TAG("You don't have the permission to invite players")); return; }
					data.ClubInvite(target.ID);
					Reshow(target);
					break;
				case ModerationAction.Accept:
					if (!data.HasClubRight(club, RightAccept)) { host.Alert(T._TAG("Error"), T._TAG("You don't have the permission to accept this application")); return; }
					data.ClubAccept(target.ID);
					Reshow(target);
					break;
				case ModerationAction.Refuse:
					if (!data.HasClubRight(club, RightAccept)) { host.Alert(T._TAG("Error"), T._TAG("You don't have the permission to refuse this application")); return; }
					data.ClubKickOrRefuse(target.ID);
					Reshow(target);
					break;
				case ModerationAction.Promote:
					Promote(target);
					break;
				case ModerationAction.Demote:
					if (!data.HasClubRight(club, RightPromoteDemote)) { host.Alert(T._TAG("Error"), T._TAG("You don't have the permission to demote a player")); return; }
					data.ClubDemote(target.ID);
					Reshow(target);
					break;
				case ModerationAction.Kick:
					if (!data.HasClubRight(club, RightKick)) { host.Alert(T._TAG("Error"), T._TAG("You don't have the permission to kick a player")); return; }
					// Kick is the only action that asks for confirmation; ConfirmKick itself does
					// not check the right again.
					host.Confirm(T._TAG("Kick player?"), T._TAG("Do you really want to kick this player from the club?"),
						() => ConfirmKick(target));
					break;
			}
		}

		/// <summary>L'exclusion confirmee.</summary>
		public void ConfirmKick(Player target)
		{
			// Kick and Refuse share the same server call.
			data.ClubKickOrRefuse(target.ID);
			Reshow(target);
		}

		/// <summary>La presidence confirmee.</summary>
		public void ConfirmPresidency(Player target)
		{
			data.ClubPromote(target.ID);
			Reshow(target);
		}

		/// <summary>
		/// Charge les reglages du club, puis annonce que les boutons de moderation peuvent se construire
		/// si la fiche montre toujours le meme joueur.
		/// </summary>
		public void LoadModeration()
		{
			if (!ModerationPossible) return;
			// Captured so the callback can tell whether the profile has moved to another player in
			// the meantime.
			Player target = Player;
			data.LoadClubSettings(data.Me.Club, () =>
			{
				if (Player == target) ModerationReady?.Invoke(target);
			});
		}

		public bool ModerationPossible
		{
			get
			{
				Player me = data.Me;
				// Moderation needs the viewer in a club at grade 2 or higher, and the target
				// either without a club or in the same club.
				if (Player == null || me == null || me.Club == null || me.Club.GradeID < 2) return false;
				return Player.Club == null || Player.Club.ID == me.Club.ID;
			}
		}

		public string Snapshot()
		{
			var b = new System.Text.StringBuilder();
			// Fields are separated by spaces, and the player is written as - when none is set.
			b.Append($"player={(Player != null ? Player.ID.ToString() : "-")}");
			b.Append($" self={IsSelf}");
			b.Append($" challenge={CanChallenge}");
			b.Append($" tab={Tab}");
			b.Append($" pin={Capabilities.CanPin}");
			return b.ToString();
		}

		public void Dispose()
		{
			// Clearing both events means any late LoadProfile or club-settings callback invokes
			// nothing.
			Changed = null;
			ModerationReady = null;
		}
	}
}
