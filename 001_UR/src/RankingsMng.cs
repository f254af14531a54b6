/*
 * Loads ranking names and ranking pages from the server and caches them. LoadRankings replaces the
 * list of ranking names. LoadRankingData and LoadRankingDataPage both store their response in
 * rankingsData under the ranking name, so each entry holds the page fetched most recently. The
 * first asks for page 0 with 100 rows. The second asks for a chosen page with 20 rows and reports
 * whether that page came back full. GetShortRanking returns its lines straight to the caller
 * without caching. After a server error none of these methods calls its callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RankingsMng : MonoBehaviour {

	#region Singleton

	public static RankingsMng Instance;
	/// <summary>
	/// Instance is assigned in the constructor, so it points at the most recently constructed
	/// component.
	/// </summary>
	public RankingsMng() {
		Instance = this;
	}

	#endregion

	private List<string> rankings = new List<string>();
	public List<string> Rankings { get { return rankings; } }
	
	/// <summary>
	/// Stays null until the first successful ranking load creates it.
	/// </summary>
	private Dictionary<string, RankingData> rankingsData;
	public Dictionary<string, RankingData> RankingsData { get { return rankingsData; } }

	/// <summary>
	/// On error the previous names stay and the callback is never called; it is also skipped when
	/// caller has been destroyed.
	/// </summary>
	public void LoadRankings(GameObject caller, System.Action onRankingsLoaded) {
        API.DoSingleApiCall(new APICall("rankings.list", null, (Data data, ErrorsData errors) => {
			if(errors != null && errors.HasErrors())
				return;

			// The list is rebuilt from the response, not appended to, so names dropped on the
			// server disappear.
			rankings = new List<string>();
			foreach(object obj in data.Get("rankings") as List<object>) {
				rankings.Add(obj.ToString());
			}

			if(caller != null && onRankingsLoaded != null) {
				onRankingsLoaded();
			}
		}));
	}

	public void LoadRankingData(GameObject caller, string ranking, Action onRankingLoaded) {
        // Always page 0 with 100 rows; any page cached earlier for this ranking is overwritten.
        API.DoSingleApiCall(new APICall("rankings.get", new Dictionary<string, object> { { "ranking", ranking }, { "page", 0 }, { "nbPerPage", 100 } },
            (Data data, ErrorsData errors) => {
			if(errors != null && errors.HasErrors())
				return;

			if(rankingsData == null)
				rankingsData = new Dictionary<string, RankingData>();

			// Replacing rather than merging means the entry holds only the page fetched last.
			if(rankingsData.ContainsKey(ranking))
				rankingsData[ranking] = new RankingData(data);
			else
				rankingsData.Add(ranking, new RankingData(data));

			if(caller != null && onRankingLoaded != null) {
				onRankingLoaded();
			}
        }));
	}

	public void LoadRankingDataPage(GameObject caller, int page, string ranking, Action<bool> onRankingLoaded) {
		// Pages hold 20 rows; the 20 in the callback check below must match nbPerPage.
		API.DoSingleApiCall(new APICall("rankings.get", new Dictionary<string, object> { { "ranking", ranking }, { "page", page }, { "nbPerPage", 20 } },
			(Data data, ErrorsData errors) => {
			if(errors != null && errors.HasErrors()) {
				return;
			}

			if(rankingsData == null)
				rankingsData = new Dictionary<string, RankingData>();

			if(rankingsData.ContainsKey(ranking))
				rankingsData[ranking] = new RankingData(data);
			else
				rankingsData.Add(ranking, new RankingData(data));

			if(caller != null && onRankingLoaded != null) {
				// Reports true when the page came back full: 20 rows gives true, 13 gives false. A
				// last page of exactly 20 also reports true.
				onRankingLoaded(rankingsData[ranking] != null && rankingsData[ranking].RankedPlayers != null && rankingsData[ranking].RankedPlayers.Count >= 20);
			}
		}));
	}

	/// <summary>
	/// Lines are handed to the callback without caching; on error the callback is never called.
	/// </summary>
	public void GetShortRanking(string ranking, Action<List<ResultRankingLine>> onRankingLoaded) {
        API.DoSingleApiCall(new APICall("rankings.getShort", new Dictionary<string, object> { { "ranking", ranking } },
            (Data data, ErrorsData errors) => {
				if(errors != null && errors.HasErrors()) {
					return;
				}

			List<ResultRankingLine> rankingLines = new List<ResultRankingLine>();
				foreach(object obj in data.Get("ranking") as List<object>){
                    rankingLines.Add(new ResultRankingLine(new Data(obj)));
				}

				if(onRankingLoaded != null)
					onRankingLoaded(rankingLines);
			}));
	}
}
