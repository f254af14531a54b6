/*
 * Wraps each club and club-war server action in one API call, built from a method name and a props
 * dictionary and passed to API.DoSingleApiCall with a delegate that receives Data and ErrorsData.
 * Most actions show the first error message in a popup and stop, while the list and load calls for
 * clubs, members and settings return silently. Membership changes reload the player through
 * PlayerMng with Views.Social.ClubzHost, then refresh the club view only when it is shown. List
 * calls turn each raw entry into a model object and pass on a flag derived from the entry count.
 * HasPlayerRight and IsPlayerPresident answer permission checks locally from the cached player's
 * club and grade.
 */
using System.Collections.Generic;
using UnityEngine;

public class ClubHandler
{
	/// <summary>
	/// Asks for one page of 10 clubs in the given sort. The bool passed on is true when the page
	/// held any club, so an empty page marks the end. On error the callback is not called at all.
	/// </summary>
	public static void GetClubList(int page, string sortBy, string orderBy, System.Action<List<Club>, bool> onClubListLoaded)
	{
		Dictionary<string, object> props = new Dictionary<string, object>();
		var methodName = "clubs.list";
		props.Add("page", page);
		props.Add("nbPerPage", 10);
		props.Add("sortBy", sortBy);
		props.Add("orderBy", orderBy);

		// errors may be null on success, so the guard checks it before calling HasErrors.
		var apiCall =  new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				return;
			}

			List<Club> clubs = new List<Club>();
			// The as cast gives null when clubsList is absent or not a list, and foreach over null
			// throws.
			foreach (object club in data.Get("clubsList") as List<object>)
			{
				clubs.Add(new Club(new Data(club)));
			}

			onClubListLoaded?.Invoke(clubs, clubs.Count > 0);

		}, null, false);

		API.DoSingleApiCall(apiCall);
	}

    /// <summary>
    /// On success the player is reloaded before onClubCreated runs, so the caller finds the new
    /// club on PlayerMng's player.
    /// </summary>
    public static void CreateClub(string name, string description, System.Action onClubCreated)
	{
		var methodName = "clubs.create";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("name", name);
		props.Add("description", description);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message, false);
				return;
			}

			PlayerMng.Instance.LoadPlayer(Views.Social.ClubzHost, () => {
				onClubCreated?.Invoke();
			}, false);
			
		}, null, false));
	}

	/// <summary>
	/// Applying reloads the player, then refreshes the club view if it is shown; the caller gets no
	/// callback.
	/// </summary>
	public static void ApplyToClub(int clubID)
	{
		var methodName = "clubs.apply";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("clubID", clubID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			PlayerMng.Instance.LoadPlayer(Views.Social.ClubzHost, () => {
				if (Views.Social.ClubzShown)
				{
					Views.Social.ReloadClub();
				}
			}, false);

		}, null, false));
	}

	/// <summary>
	/// Unlike the membership calls, inviting does not reload the player; it only refreshes a shown
	/// club view.
	/// </summary>
	public static void InviteToClub(int playerID)
	{
		var methodName = "clubs.invite";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("playerID", playerID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			if (Views.Social.ClubzShown)
			{
				Views.Social.ReloadClub();
			}

		}, null, false));
	}

	/// <summary>
	/// Same shape as InviteToClub: an error popup on failure, otherwise a refresh of the club view
	/// when it is shown.
	/// </summary>
	public static void Promote(int playerID)
	{
		var methodName = "clubs.promote";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("playerID", playerID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			if (Views.Social.ClubzShown)
			{
				Views.Social.ReloadClub();
			}

		}, null, false));
	}

	/// <summary>
	/// Mirrors Promote with the clubs.demote method.
	/// </summary>
	public static void Demote(int playerID)
	{
		var methodName = "clubs.demote";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("playerID", playerID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			if (Views.Social.ClubzShown)
			{
				Views.Social.ReloadClub();
			}

		}, null, false));
	}

	/// <summary>
	/// Accepting follows ApplyToClub: the player is reloaded first, then a shown club view is
	/// refreshed.
	/// </summary>
	public static void AcceptToClub(int playerID)
	{
		var methodName = "clubs.accept";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("playerID", playerID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			PlayerMng.Instance.LoadPlayer(Views.Social.ClubzHost, () => {
				if (Views.Social.ClubzShown)
				{
					Views.Social.ReloadClub();
				}
			}, false);

		}, null, false));
	}

	/// <summary>
	/// One server method, clubs.kick, serves both removing a member and refusing an applicant; only
	/// playerID is sent.
	/// </summary>
	public static void KickOrRefuse(int playerID)
	{
		var methodName = "clubs.kick";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("playerID", playerID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}
			
			PlayerMng.Instance.LoadPlayer(Views.Social.ClubzHost, () => {
				if (Views.Social.ClubzShown)
				{
					Views.Social.ReloadClub();
				}
			}, false);

		}, null, false));
	}

	/// <summary>
	/// Sends no props, and its error popup passes true where the other error popups here pass
	/// false.
	/// </summary>
	public static void LeaveClub()
	{
		var methodName = "clubs.leave";

		API.DoSingleApiCall(new APICall(methodName, null, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, true);
				return;
			}

			// Clearing Club on the cached player makes HasPlayerRight and IsPlayerPresident return
			// false at once, before the reload finishes.
			PlayerMng.Instance.Player.Club = null;
			
			PlayerMng.Instance.LoadPlayer(Views.Social.ClubzHost, () => {
				if (Views.Social.ClubzShown)
				{
					Views.Social.ReloadClub();
				}
			}, false);

		}, null, false));
	}

	/// <summary>
	/// Writes the reply's club section into the given Club even when caller is gone. onClubLoaded
	/// runs only while caller is non-null, and a destroyed Unity object compares equal to null.
	/// </summary>
	public static void LoadClubData(GameObject caller, Club club, System.Action onClubLoaded)
	{
		var methodName = "clubs.get";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("id", club.ID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				return;
			}

			club.SetData(data.GetData("club"));
			if (caller == null)
			{
				return;
			}

			onClubLoaded?.Invoke();
		}, null, false));
	}

	/// <summary>
	/// Each page of 20 members replaces club.ClubMembers instead of appending to it. The bool is
	/// true when the page held any member.
	/// </summary>
	public static void LoadClubMembers(Club club, int page, string sortBy, string orderBy, System.Action<bool> onClubMembersLoaded)
	{
		var methodName = "clubs.members";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("clubID", club.ID);
		props.Add("page", page);
		props.Add("nbPerPage", 20);
		props.Add("sortBy", sortBy);
		props.Add("orderBy", orderBy);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				return;
			}

			club.ClubMembers = new List<ClubMember>();
			foreach (object member in data.Get("clubMembers") as List<object>)
			{
				club.ClubMembers.Add(new ClubMember(new Data(member)));
			}
			
			onClubMembersLoaded?.Invoke(data.Exist("clubMembers") && data.Get<List<object>>("clubMembers").Count > 0);

		}, null, false));
	}

	/// <summary>
	/// Unlike LoadClubData, the whole reply is handed to SetData, not a nested club section.
	/// </summary>
	public static void LoadSettings(Club club, System.Action onClubSettingsLoaded)
	{
		var methodName = "clubs.options";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("id", club.ID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				return;
			}

			club.SetData(data);

			onClubSettingsLoaded?.Invoke();
			
		}, null, false));
	}

	/// <summary>
	/// The setters from here through ToggleBonus each send one value and show the first error on
	/// failure. On success nothing happens on the client: no local Club field is changed and no
	/// callback runs.
	/// </summary>
	public static void SetRecruitment(bool recruitment)
	{
		var methodName = "clubs.setRecruitment";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("recruitment", recruitment);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}
		}, null, false));
	}

	public static void SetRecruitmentLevel(int minLevel)
	{
		var methodName = "clubs.setRecruitmentLevel";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("minLevel", minLevel);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}
		}, null, false));
	}

	public static void SetDescription(string description)
	{
		var methodName = "clubs.setDescription";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("description", description);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}
		}, null, false));
	}

	/// <summary>
	/// Expects the image already Base64-encoded; it is sent under the fileInBase64 key.
	/// </summary>
	public static void SetPicture(string pictureAsBase64)
	{
		var methodName = "clubs.setPicture";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("fileInBase64", pictureAsBase64);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

		}, null, false));
	}

	public static void SetCountry(string countryCode)
	{
		var methodName = "clubs.setCountry";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("countryCode", countryCode);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

		}, null, false));
	}

	/// <summary>
	/// Only the text is sent; no club ID is included.
	/// </summary>
	public static void SendMessage(string message)
	{
		var methodName = "clubs.sendMessage";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("message", message);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

		}, null, false));
	}

	/// <summary>
	/// Only the grade and the right's name are sent, not a new value, so each call flips the
	/// current state; two calls in a row cancel out.
	/// </summary>
	public static void ToggleRight(int gradeID, string right)
	{
		var methodName = "clubs.toggleRight";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("gradeID", gradeID);
		props.Add("right", right);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

		}, null, false));
	}

	/// <summary>
	/// Flips one bonus by effect ID, the same way ToggleRight flips a right.
	/// </summary>
	public static void ToggleBonus(int effectID)
	{
		var methodName = "clubs.toggleBonus";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("effectID", effectID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

		}, null, false));
	}

	#region ClubHandler_ClubWar

	/// <summary>
	/// onParticipationSet runs only after the server accepted the change.
	/// </summary>
	public static void SetWarParticipation(int playerID, bool isParticipating, System.Action onParticipationSet)
	{
		var methodName = "clubs.setWarParticipation";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("playerID", playerID);
		props.Add("isParticipating", isParticipating);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			onParticipationSet?.Invoke();
			
		}, null, false));
	}

	/// <summary>
	/// Asks for one page of 10 wars. The bool is true only when the page came back full, which
	/// hints that another page may follow. For example, 10 entries give true and 7 give false,
	/// unlike GetClubList, which only checks for an empty page.
	/// </summary>
	public static void GetClubWarsList(int page, System.Action<List<ClubWar>, bool> onListReceived)
	{
		var methodName = "clubwars.list";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("page", page);
		props.Add("nbPerPage", 10);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			List<ClubWar> clubWars = new List<ClubWar>();
			foreach (object clubWar in data.Get("clubWarsList") as List<object>)
			{
				clubWars.Add(new ClubWar(new Data(clubWar)));
			}

			onListReceived?.Invoke(clubWars, clubWars.Count >= 10);
		}, null, false));
	}

	/// <summary>
	/// Reads the history key and uses the same full-page rule as GetClubWarsList.
	/// </summary>
	public static void GetClubWarsHistoryList(int page, System.Action<List<ClubWarHistory>, bool> onListReceived)
	{
		var methodName = "clubwars.history";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("page", page);
		props.Add("nbPerPage", 10);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}


			List<ClubWarHistory> clubWars = new List<ClubWarHistory>();
			foreach (object clubWar in data.Get("history") as List<object>)
			{
				clubWars.Add(new ClubWarHistory(new Data(clubWar)));
			}

			onListReceived?.Invoke(clubWars, clubWars.Count >= 10);
			
		}, null, false));
	}

	/// <summary>
	/// The argument is sent as id, and the reply's clubWar section becomes the ClubWar handed to
	/// onWarReceived.
	/// </summary>
	public static void GetClubWar(int clubID, System.Action<ClubWar> onWarReceived)
	{
		var methodName = "clubwars.get";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("id", clubID);

		API.DoSingleApiCall(new APICall(methodName, props, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			ClubWar clubWar = new ClubWar(data.GetData("clubWar"));

			onWarReceived?.Invoke(clubWar);

		}, null, false));
	}

	/// <summary>
	/// Starting, stopping and forfeiting send no props and call back only on success.
	/// </summary>
	public static void StartWar(System.Action onWarStarted)
	{
		var methodName = "clubwars.start";

		API.DoSingleApiCall(new APICall(methodName, null, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			onWarStarted?.Invoke();
		}, null, false));
	}
	
	public static void StopWar(System.Action onWarStopped)
	{
		var methodName = "clubwars.stop";

		API.DoSingleApiCall(new APICall(methodName, null, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			onWarStopped?.Invoke();
		}, null, false));
	}
	
	public static void ForfeitWar(System.Action onForfeit)
	{
		var methodName = "clubwars.forfeit";

		API.DoSingleApiCall(new APICall(methodName, null, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			onForfeit?.Invoke();
		}, null, false));
	}
	
	/// <summary>
	/// FaceOffs is built from the whole reply, not from a nested section.
	/// </summary>
	public static void GetFaceOffs(System.Action<FaceOffs> onFaceOffsReceived)
	{
		var methodName = "clubwars.faceOffs";

		API.DoSingleApiCall(new APICall(methodName, null, delegate(Data data, ErrorsData errors) {
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.GetErrors()[0].Message, false);
				return;
			}

			FaceOffs faceOffs = new FaceOffs(data);
			
			onFaceOffsReceived?.Invoke(faceOffs);
		}, null, false));
	}

	#endregion

	/// <summary>
	/// Returns true only when the player belongs to this club by ID, has a grade above 1, the
	/// club's RightsByGrade map is loaded, and either the player is president or that grade's list
	/// holds the right. Grade 3 with an invite right gives true for invite and false for anything
	/// else, while grade 1 gives false without reading the rights. A president still gets false
	/// while RightsByGrade is null, because that check runs first.
	/// </summary>
	public static bool HasPlayerRight(Club club, string right)
	{
		if (PlayerMng.Instance.Player.Club == null || PlayerMng.Instance.Player.Club.ID != club.ID)
		{
			return false;
		}
		
		if (PlayerMng.Instance.Player.Club.GradeID <= 1)
		{
			return false;
		}

		if (club.RightsByGrade == null)
		{
			return false;
		}

		if (IsPlayerPresident(club))
		{
			// President has all rights
			return true;
		}

		if (!club.RightsByGrade.TryGetValue(PlayerMng.Instance.Player.Club.GradeID, out List<string> rights))
		{
			return false;
		}

		return rights.Contains(right);
	}

	/// <summary>
	/// Grade 5 and any higher grade count as president, checked against the cached player's club,
	/// which LeaveClub clears.
	/// </summary>
	public static bool IsPlayerPresident(Club club)
	{
		if (PlayerMng.Instance.Player.Club == null || PlayerMng.Instance.Player.Club.ID != club.ID)
		{
			return false;
		}
		
		// 5 = President
		return PlayerMng.Instance.Player.Club.GradeID >= 5;
	}

}
