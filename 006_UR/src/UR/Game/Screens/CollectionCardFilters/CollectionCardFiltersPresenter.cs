/*
 * Holds the collection screen's card filter choices, stores them as a pipe-separated string in
 * data.SessionFilters, and turns them into a per-card hide test plus a sort order. The Select,
 * Step, Toggle and range setters change one choice, then ask the host to refilter and raise
 * Changed. ApplyFromSheet and the plain Set methods write the preference string instead. Filter
 * picks cards by clan, runs ShouldDisable on each and sorts the rest. ShouldDisable uses the same
 * edition table (Edition, EditionRarity, EditionState) that builds both edition pickers, so a
 * change to that table affects filtering and picking together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.CollectionCardFilters
{
	/// <summary>
	/// All of the card filtering state and logic: the filter choices, their
	/// persistence, the filter→set predicate, and sorting.
	/// </summary>
	public sealed class CollectionCardFiltersPresenter : IDisposable
	{
		/// <summary>
		/// Label keys in index order: position i is the text for DisplayedEvolutionsIndex == i, so
		/// index 2 ("To evolve only") is the value that ForceToEvolveOnly sets and the last value
		/// StepEvolution reaches before wrapping.
		/// </summary>
		public static readonly string[] EvolutionKeys =
		{
			T._TAG("All evolutions"), T._TAG("Best evolution only"), T._TAG("To evolve only"),
		};

		/// <summary>
		/// Position i labels ActiveBoostIndex == i; ShouldDisable treats 1 as boosted only and 2 as
		/// unboosted only.
		/// </summary>
		public static readonly string[] BoostKeys =
		{
			T._TAG("With and without boost"), T._TAG("With boost only"), T._TAG("Without boost only"),
		};

		/// <summary>
		/// Seven keys matching the seven sort cases 0–6 in Filter; StepSort wraps at 6, so adding a
		/// key here also needs a new case there and a new wrap bound.
		/// </summary>
		public static readonly string[] SortKeys =
		{
			T._TAG("Clan"), T._TAG("Name"), T._TAG("Rarity"), T._TAG("Power"),
			T._TAG("Damages"), T._TAG("Nb. Owned"), T._TAG("Release date"),
		};

		/// <summary>
		/// Six keys matching PassesOwned cases 0–5; StepOwned wraps at 5, and index 0 applies no
		/// owned test.
		/// </summary>
		public static readonly string[] OwnedKeys =
		{
			T._TAG("All"), T._TAG("Owned"), T._TAG("Missing"), T._TAG("Duplicates"),
			T._TAG("Full set"), T._TAG("Missing evolutions"),
		};

		public static readonly string AllEditionsKey = T._TAG("All editions");
		/// <summary>
		/// Format string whose {0} placeholder takes an edition name.
		/// </summary>
		public static readonly string EditionKey = T._TAG("{0} edition");

		/// <summary>
		/// The only index whose EditionState is "i"; EditionDisplayOrder moves it to the end of the
		/// picker list.
		/// </summary>
		private const int ImmortalEdition = 7;

		/// <summary>Highest valid edition index.</summary>
		public const int LastEdition = 16;

		/// <summary>
		/// Index into SortKeys; HasAppliedFilters and AppliedFiltersCount compare against the
		/// literal 1, so this constant and those checks must change together.
		/// </summary>
		public const int DefaultSortIndex = 1; // "Name"
		public const bool DefaultSortDesc = false; // ascending

		public int SortByIndex { get; private set; } = DefaultSortIndex;
		/// <summary>
		/// Initialised from DefaultSortIndex, whose value 1 is "Owned" in OwnedKeys;
		/// ResetFiltersForSheet uses the same constant, and the applied-filter checks treat 1 as
		/// the default.
		/// </summary>
		public int OwnedIndex { get; private set; } = DefaultSortIndex; // "Owned"
		/// <summary>
		/// The power and damages ranges default to 1–9 and the stars range to 1–5. ShouldDisable
		/// treats both bounds as inclusive.
		/// </summary>
		public int PowerMin { get; private set; } = 1;
		public int PowerMax { get; private set; } = 9;
		public int DamagesMin { get; private set; } = 1;
		public int DamagesMax { get; private set; } = 9;
		public int StarsMin { get; private set; } = 1;
		public int StarsMax { get; private set; } = 5;
		public bool ShowCommons { get; private set; } = true;
		public bool ShowUncommons { get; private set; } = true;
		public bool ShowRares { get; private set; } = true;
		public bool ShowLegendaries { get; private set; } = true;
		public bool ShowCollectors { get; private set; } = true;

		public int DisplayedEvolutionsIndex { get; private set; }
		public int ActiveBoostIndex { get; private set; }
		public bool SortByDesc { get; private set; }
		public int EditionIndex { get; private set; }
		public bool CustomClan { get; private set; }
		/// <summary>
		/// Set by SetFactions and read by SetClan and Filter: when no clan is passed, a non-empty
		/// list limits cards to these clan codenames.
		/// </summary>
		private string[] clansCodenames;

		public event Action<CollectionCardFiltersChange> Changed;

		private readonly ICollectionCardFiltersData data;
		private readonly ICollectionCardFiltersHost host;

		public CollectionCardFiltersPresenter(ICollectionCardFiltersData data, ICollectionCardFiltersHost host)
		{
			// Both dependencies are required; a null argument throws at construction rather than
			// on the first filter or refresh.
			this.data = data ?? throw new ArgumentNullException("data");
			this.host = host ?? throw new ArgumentNullException("host");
		}

		/// <summary>The format choice if there are formats, otherwise 0 ("All").</summary>
		public int FormatIndex => data.HasFormats ? data.FormatIndex : 0;

		/// <summary>True when any filter differs from its default, including the active format.</summary>
		public bool HasAppliedFilters()
		{
			// Each check compares one choice with its reset value from ResetFiltersForSheet,
			// stopping at the first difference. Only a format index above 0 counts, and only when
			// formats exist.
			if (data.HasFormats && data.FormatIndex > 0) return true;
			if (DisplayedEvolutionsIndex > 0) return true;
			if (ActiveBoostIndex > 0) return true;
			if (SortByIndex != 1 || SortByDesc) return true; // sort index 1, descending false
			if (OwnedIndex != 1) return true;
			if (EditionIndex > 0) return true;
			if (PowerMin != 1 || PowerMax != 9) return true;
			if (DamagesMin != 1 || DamagesMax != 9) return true;
			if (StarsMin != 1 || StarsMax != 5) return true;
			if (!ShowCommons || !ShowUncommons || !ShowRares || !ShowLegendaries || !ShowCollectors) return true;
			if (CustomClan) return true;
			// A non-empty search text also counts as an applied filter here, as does a custom clan
			// on the line before.
			if (!data.SearchText.Equals("")) return true;
			return false;
		}

		/// <summary>The number of active filters shown next to the title.</summary>
		public int AppliedFiltersCount()
		{
			// One count per filter group, so power 2–9 with damages 1–5 adds 2. Unlike
			// HasAppliedFilters, neither the custom clan nor the search text is counted.
			int count = 0;
			if (data.HasFormats && data.FormatIndex > 0) count++;
			if (DisplayedEvolutionsIndex > 0) count++;
			if (ActiveBoostIndex > 0) count++;
			if (SortByIndex != 1 || SortByDesc) count++; // sort index 1, descending false
			if (OwnedIndex != 1) count++;
			if (EditionIndex > 0) count++;
			if (PowerMin != 1 || PowerMax != 9) count++;
			if (DamagesMin != 1 || DamagesMax != 9) count++;
			if (StarsMin != 1 || StarsMax != 5) count++;
			if (!ShowCommons || !ShowUncommons || !ShowRares || !ShowLegendaries || !ShowCollectors) count++;
			return count;
		}

		/// <summary>Loads the remembered filter choices and applies them.</summary>
		public void LoadPrefs()
		{
			// The stored string is read in the exact field order that SavePrefs writes. If it is
			// null or empty, every current value stays as it is.
			string preferences = data.SessionFilters;
			if (string.IsNullOrEmpty(preferences)) return;
			string[] parts = preferences.Split('|');
			// At least 16 fields are needed; a shorter string is ignored. A 17th field, the
			// collector toggle, is optional and defaults to shown, so a 16-field string still
			// loads.
			if (parts.Length < 16) return;
			try
			{
				DisplayedEvolutionsIndex = int.Parse(parts[0]);
				ActiveBoostIndex = int.Parse(parts[1]);
				SortByIndex = int.Parse(parts[2]);
				// Boolean fields are stored as "1" or "0"; any other text reads as false.
				SortByDesc = parts[3] == "1";
				OwnedIndex = int.Parse(parts[4]);
				EditionIndex = int.Parse(parts[5]);
				PowerMin = int.Parse(parts[6]);
				PowerMax = int.Parse(parts[7]);
				DamagesMin = int.Parse(parts[8]);
				DamagesMax = int.Parse(parts[9]);
				StarsMin = int.Parse(parts[10]);
				StarsMax = int.Parse(parts[11]);
				ShowCommons = parts[12] == "1";
				ShowUncommons = parts[13] == "1";
				ShowRares = parts[14] == "1";
				ShowLegendaries = parts[15] == "1";
				ShowCollectors = parts.Length > 16 ? parts[16] == "1" : true;
			}
			catch (Exception)
			{
				// A field that int.Parse rejects clears the stored string, so the next LoadPrefs
				// returns early until SavePrefs writes a new one.
				data.SessionFilters = null;
			}
		}

		/// <summary>
		/// Writes 17 fields in LoadPrefs order, for example the defaults give
		/// "0|0|1|0|1|0|1|9|1|9|1|5|1|1|1|1|1". The format, search text and clan are not part of
		/// this string.
		/// </summary>
		private void SavePrefs() => data.SessionFilters = string.Join(
			"|",
			DisplayedEvolutionsIndex.ToString(),
			ActiveBoostIndex.ToString(),
			SortByIndex.ToString(),
			SortByDesc ? "1" : "0",
			OwnedIndex.ToString(),
			EditionIndex.ToString(),
			PowerMin.ToString(),
			PowerMax.ToString(),
			DamagesMin.ToString(),
			DamagesMax.ToString(),
			StarsMin.ToString(),
			StarsMax.ToString(),
			ShowCommons ? "1" : "0",
			ShowUncommons ? "1" : "0",
			ShowRares ? "1" : "0",
			ShowLegendaries ? "1" : "0",
			ShowCollectors ? "1" : "0");

		/// <summary>Builds the filter descriptor for this editions-dropdown index.</summary>
		public static EditionSpec Edition(int index) =>
			new EditionSpec
			{
				Rarity = EditionRarity(index),
				State = EditionState(index),
				Meteora = index == 1 || index == 2 || index == 8,
				Leader = index == 1 || index == 2 || index == 9,
				Oculus = index == 1 || index == 2 || index == 10,
				Noel = index == 1 || index == 2 || index == 11,
				Miss = index == 1 || index == 2 || index == 12,
			};

		/// <summary>
		/// Indexes 3–6 and 15 give Collector, 13 gives Legendary, and every other index (including
		/// 0 and out-of-range values) gives Common. ShouldDisable compares card rarity against this
		/// value for 3–6, 13 and 15.
		/// </summary>
		public static RarityConfig.RARITIES EditionRarity(int index)
		{
			// collector editions
			if (index == 3 || index == 4 || index == 5 || index == 6 || index == 15) return RarityConfig.RARITIES.Collector;
			// legendary edition
			if (index == 13) return RarityConfig.RARITIES.Legendary;
			return RarityConfig.RARITIES.Common;
		}

		/// <summary>
		/// Maps an edition index to the card state string it matches; for example, 8 through 13 all
		/// give "m1", and 0, 1 and out-of-range values give "". A non-zero EditionIndex in
		/// ShouldDisable requires card.State to equal this string exactly.
		/// </summary>
		public static string EditionState(int index)
		{
			switch (index)
			{
				case 2:
				case 3:
					return "p";
				case 4:
				case 8:
				case 9:
				case 10:
				case 11:
				case 12:
				case 13:
					return "m1";
				case 5:
					return "m2";
				case 6:
					return "m3";
				case 7:
					return "i";
				case 14:
				case 15:
					return "s";
				case 16:
					return "rp";
				default:
					return "";
			}
		}

		/// <summary>
		/// Gating for the filter dropdown. The skin flags are checked only when the state is "m1",
		/// so indexes 1 and 2 (state "" and "p") pass even though all five flags are set. Example:
		/// index 8 has Meteora and "m1", so it needs "meteora" unlocked; index 13 has "m1" with no
		/// flag but Legendary rarity, so it needs "legendary"; index 16 ("rp") needs "rampage".
		/// </summary>
		private bool IsEditionUnlocked(int index)
		{
			List<string> unlocked = data.UnlockedSkins;
			EditionSpec edition = Edition(index);
			bool isRainbow = edition.State.Equals("m1");
			if (edition.Meteora && isRainbow && !unlocked.Contains("meteora")) return false;
			if (edition.Leader && isRainbow && !unlocked.Contains("leader")) return false;
			if (edition.Oculus && isRainbow && !unlocked.Contains("oculus")) return false;
			if (edition.Noel && isRainbow && !unlocked.Contains("noel")) return false;
			if (edition.Miss && isRainbow && !unlocked.Contains("miss")) return false;
			if (edition.State.Equals("rp") && !unlocked.Contains("rampage")) return false;
			return edition.Rarity != RarityConfig.RARITIES.Legendary || unlocked.Contains("legendary");
		}

		/// <summary>Editions the player can pick, always starting with 0 ("All").</summary>
		public List<int> AvailableEditionIndexes()
		{
			// Index 0 is added without a check, so the list is never empty.
			List<int> indexes = new List<int> { 0 };
			foreach (int index in EditionDisplayOrder())
				if (IsEditionUnlocked(index)) indexes.Add(index);
			return indexes;
		}

		// the order the picker lists editions; the immortal edition comes last
		private static IEnumerable<int> EditionDisplayOrder()
		{
			// Yields 1–6 and 8–16 in order, then 7, so the picker shows every edition once with
			// index 7 last.
			for (int index = 1; index <= LastEdition; index++) if (index != ImmortalEdition) yield return index;
			yield return ImmortalEdition;
		}

		/// <summary>Editions offered by the card-edition selector, in index order.</summary>
		public List<int> SelectorEditionIndexes()
		{
			// Unlike IsEditionUnlocked, the skin flags here apply whatever the state, so indexes 1
			// and 2 appear only when all five skins are unlocked. Index 0 is never included.
			List<string> unlocked = data.UnlockedSkins;
			List<int> indexes = new List<int>();
			for (int i = 1; i <= LastEdition; i++)
			{
				EditionSpec edition = Edition(i);
				if (edition.Meteora && !unlocked.Contains("meteora")) continue;
				if (edition.Leader && !unlocked.Contains("leader")) continue;
				if (edition.Oculus && !unlocked.Contains("oculus")) continue;
				if (edition.Noel && !unlocked.Contains("noel")) continue;
				if (edition.Miss && !unlocked.Contains("miss")) continue;
				if (edition.State.Equals("rp") && !unlocked.Contains("rampage")) continue;
				if (edition.Rarity == RarityConfig.RARITIES.Legendary && !unlocked.Contains("legendary")) continue;
				indexes.Add(i);
			}
			return indexes;
		}

		/// <summary>Copies the filter choices picked in the sheet, then applies them.</summary>
		public void ApplyFromSheet(int starsMn, int starsMx, int pMn, int pMx, int dMn, int dMx,
			bool com, bool unc, bool rar, bool leg, bool col, int edition, int sort, bool desc,
			int owned, int evo, int boost, int format)
		{
			// Copies every value unchecked, so the sheet must pass indexes and ranges that are
			// already valid.
			StarsMin = starsMn;
			StarsMax = starsMx;
			PowerMin = pMn;
			PowerMax = pMx;
			DamagesMin = dMn;
			DamagesMax = dMx;
			ShowCommons = com;
			ShowUncommons = unc;
			ShowRares = rar;
			ShowLegendaries = leg;
			ShowCollectors = col;
			EditionIndex = edition;
			SortByIndex = sort;
			SortByDesc = desc;
			OwnedIndex = owned;
			DisplayedEvolutionsIndex = evo;
			ActiveBoostIndex = boost;
			// The format is passed to data only when formats exist; otherwise the argument is
			// ignored.
			if (data.HasFormats) data.SetFormatIndex(format);
			SavePrefs();
			// Saves and notifies without calling host.ApplyFiltersAndShowCards, so any refilter
			// after the sheet is up to the listener.
			Changed?.Invoke(CollectionCardFiltersChange.Controls);
		}

		public void SetOwnedIndex(int i)
		{
			// The Set methods persist the choice but neither refilter nor raise Changed.
			OwnedIndex = i;
			SavePrefs();
		}

		public void SetSort(int index, bool desc)
		{
			SortByIndex = index;
			SortByDesc = desc;
			SavePrefs();
		}

		public void SetEditionIndex(int i)
		{
			EditionIndex = i;
			SavePrefs();
		}

		/// <summary>
		/// Shows only the cards of one rarity, where a negative value shows all of them.
		/// </summary>
		public void SetRarityOnly(int rarity)
		{
			// 0–4 keep only Commons, Uncommons, Rares, Legendaries or Collectors respectively, and
			// a negative value keeps all five. A value above 4 turns every rarity off, so
			// ShouldDisable then hides every card.
			ShowCommons = rarity == 0 || rarity < 0;
			ShowUncommons = rarity == 1 || rarity < 0;
			ShowRares = rarity == 2 || rarity < 0;
			ShowLegendaries = rarity == 3 || rarity < 0;
			ShowCollectors = rarity == 4 || rarity < 0;
			SavePrefs();
		}

		/// <summary>Resets every filter back to its default, as if the sheet were reopened fresh.</summary>
		public void ResetFiltersForSheet()
		{
			// Does not clear CustomClan, the clan codenames or the search text, so
			// HasAppliedFilters can still be true after a reset.
			if (data.HasFormats) data.ResetFormat();
			DisplayedEvolutionsIndex = 0;
			ActiveBoostIndex = 0;
			SortByIndex = DefaultSortIndex;
			SortByDesc = DefaultSortDesc;
			OwnedIndex = DefaultSortIndex;
			EditionIndex = 0;
			PowerMin = 1;
			PowerMax = 9;
			DamagesMin = 1;
			DamagesMax = 9;
			StarsMin = 1;
			StarsMax = 5;
			ShowCommons = ShowUncommons = ShowRares = ShowLegendaries = ShowCollectors = true;
			SavePrefs();
			Changed?.Invoke(CollectionCardFiltersChange.Controls);
		}

		/// <summary>Switches to evolutions-to-evolve-only.</summary>
		public void ForceToEvolveOnly()
		{
			// Notifies listeners only: it neither saves the choice nor asks the host to refilter.
			DisplayedEvolutionsIndex = 2; // to evolve only
			Changed?.Invoke(CollectionCardFiltersChange.Controls);
		}

		private void Applied()
		{
			// The host refilters first, so Changed handlers see the new choice with the cards
			// already refreshed. This path does not call SavePrefs.
			host.ApplyFiltersAndShowCards();
			Changed?.Invoke(CollectionCardFiltersChange.Controls);
		}

		/// <summary>
		/// Wraps one step past either end: with last 6, 7 becomes 0 and -1 becomes 6. Any value
		/// below 0 goes to last and any value above last goes to 0, so larger steps do not keep
		/// their remainder.
		/// </summary>
		private static int Wrap(int v, int last) => v < 0 ? last : (v > last ? 0 : v);

		public void SelectEvolution(int i)
		{
			DisplayedEvolutionsIndex = i;
			Applied();
		}

		public void StepEvolution(int d)
		{
			DisplayedEvolutionsIndex = Wrap(DisplayedEvolutionsIndex + d, 2);
			Applied();
		}

		public void SelectBoost(int i)
		{
			ActiveBoostIndex = i;
			Applied();
		}

		public void StepBoost(int d)
		{
			ActiveBoostIndex = Wrap(ActiveBoostIndex + d, 2);
			Applied();
		}

		public void SelectSort(int i)
		{
			SortByIndex = i;
			Applied();
		}

		public void StepSort(int d)
		{
			SortByIndex = Wrap(SortByIndex + d, 6);
			Applied();
		}

		public void FlipSortOrder()
		{
			SortByDesc = !SortByDesc;
			Applied();
		}

		public void SelectOwned(int i)
		{
			OwnedIndex = i;
			Applied();
		}

		public void StepOwned(int d)
		{
			OwnedIndex = Wrap(OwnedIndex + d, 5);
			Applied();
		}

		public void SelectEdition(int i)
		{
			EditionIndex = i;
			Applied();
		}

		public void StepEdition(int d)
		{
			// Wraps across all of 0–16, including editions that AvailableEditionIndexes would
			// leave out as locked.
			EditionIndex = Wrap(EditionIndex + d, LastEdition);
			Applied();
		}

		public void SetPower(float min, float max)
		{
			// The slider floats are cast to int, which truncates toward zero, so a value of 3.7
			// becomes 3. The same applies to damages and stars below.
			PowerMin = (int)min;
			PowerMax = (int)max;
			Applied();
		}

		public void SetDamages(float min, float max)
		{
			DamagesMin = (int)min;
			DamagesMax = (int)max;
			Applied();
		}

		public void SetStars(float min, float max)
		{
			StarsMin = (int)min;
			StarsMax = (int)max;
			Applied();
		}

		public void ToggleCommons()
		{
			ShowCommons = !ShowCommons;
			Applied();
		}

		public void ToggleUncommons()
		{
			ShowUncommons = !ShowUncommons;
			Applied();
		}

		public void ToggleRares()
		{
			ShowRares = !ShowRares;
			Applied();
		}

		public void ToggleLegendaries()
		{
			ShowLegendaries = !ShowLegendaries;
			Applied();
		}

		public void ToggleCollectors()
		{
			ShowCollectors = !ShowCollectors;
			Applied();
		}

		/// <summary>Sets the clans codenames.</summary>
		public void SetFactions(string[] codenames) => clansCodenames = codenames;

		/// <summary>Sets whether the faction is a custom one.</summary>
		public void SetClan(Clan clan)
		{
			// CustomClan is true for a non-empty codename list with no clan, or for a clan whose
			// ID is not 0. These are the same conditions that make Filter restrict by clan.
			if (clan is null && clansCodenames != null && clansCodenames.Length > 0) CustomClan = true;
			else if (clan != null && clan.ID != 0) CustomClan = true;
			else CustomClan = false;
		}

		// ---------------------------------------------------------------- predicate

		/// <summary>
		/// Keeps the cards of <paramref name="cards"/> that belong to the clan (or the
		/// clans codenames) and pass the filters, then sorts them.
		/// </summary>
		public List<CardInCollection> Filter(Clan clan, List<CardInCollection> cards)
		{
			List<CardInCollection> filtered = new List<CardInCollection>();
			// The first branch keeps cards whose clan codename is in the list. The second keeps
			// every clan when the clan is null or has ID 0. The third keeps only the matching
			// ClanID. ShouldDisable runs on each card that passes the clan test.
			if (clan is null && clansCodenames != null && clansCodenames.Length > 0)
			{
				foreach (CardInCollection card in cards)
					if (clansCodenames.Contains(card.Card.Clan.GetCodename()) && !ShouldDisable(card))
						filtered.Add(card);
			}
			else if (clan is null || clan.ID == 0)
			{
				foreach (CardInCollection card in cards)
					if (!ShouldDisable(card))
						filtered.Add(card);
			}
			else
			{
				foreach (CardInCollection card in cards.Where(c => c.Card.ClanID == clan.ID))
					if (!ShouldDisable(card))
						filtered.Add(card);
			}

			// sort array
			switch (SortByIndex)
			{
				//0 => Clan
				case 0:
					// LINQ OrderBy is a stable sort, so cards with equal keys keep the order they
					// had in the input; the ThenBy keys break most ties first.
					filtered = SortByDesc ?
						filtered.OrderByDescending(c => c.Card.Clan.Name).ThenByDescending(c => c.Card.Name).ToList()
						: filtered.OrderBy(c => c.Card.Clan.Name).ThenBy(c => c.Card.Name).ToList();
					break;

				// 1 => Name
				case 1:
					filtered = SortByDesc ?
						filtered.OrderByDescending(c => c.Card.Name).ToList()
						: filtered.OrderBy(c => c.Card.Name).ToList();
					break;

				// 2 => Rarity
				case 2:
					filtered = SortByDesc ?
						filtered.OrderByDescending(c => c.Card.Rarity).ToList()
						: filtered.OrderBy(c => c.Card.Rarity).ToList();
					break;

				// 3 => Power
				case 3:
					filtered = SortByDesc ?
						filtered.OrderByDescending(c => c.GetEvo().Power).ToList()
						: filtered.OrderBy(c => c.GetEvo().Power).ToList();
					break;

				// 4 => Damages
				case 4:
					filtered = SortByDesc ?
						filtered.OrderByDescending(c => c.GetEvo().Damages).ToList()
						: filtered.OrderBy(c => c.GetEvo().Damages).ToList();
					break;

				// 5 => Nb. Owned
				case 5:
					// Sorts first by copies at the card's own level and state, then by the card's
					// total owned across all its copies.
					filtered = SortByDesc ?
						filtered.OrderByDescending(c => c.Card.CollectionData.GetOwnedForLevel(c.Level, c.State)).ThenByDescending(c => c.Card.CollectionData.TotalOwned).ToList()
						: filtered.OrderBy(c => c.Card.CollectionData.GetOwnedForLevel(c.Level, c.State)).ThenBy(c => c.Card.CollectionData.TotalOwned).ToList();
					break;

				// 6 => Release date
				case 6:
					// The ID tie-break runs opposite to the timestamp order: newest-first lists
					// same-time cards by ascending ID, and oldest-first lists them by descending
					// ID. A SortByIndex outside 0–6 leaves the filtered cards in input order.
					filtered = SortByDesc ?
						filtered.OrderByDescending(c => c.Card.TimestampAvailable).ThenBy(c => c.Card.ID).ToList()
						: filtered.OrderBy(c => c.Card.TimestampAvailable).ThenByDescending(c => c.Card.ID).ToList();
					break;
			}
			return filtered;
		}

		/// <summary>Whether a card must be hidden given the current filters.</summary>
		public bool ShouldDisable(CardInCollection card)
		{
			// The checks run cheapest first and return as soon as one hides the card. Edition
			// rules come first, then search, owned, ranges, rarity toggles, evolutions and boost.
			EditionSpec edition = Edition(EditionIndex);
			// collector editions: the edition's rarity only
			if (EditionIndex == 3 || EditionIndex == 4 || EditionIndex == 5 || EditionIndex == 6)
				if (card.Card.Rarity != edition.Rarity) return true;
			// legendary edition: legendary cards only
			if (EditionIndex == 13 && card.Card.Rarity != edition.Rarity) return true;
			// Index 14 and 15 share state "s": 14 hides Collector cards and 15 keeps only them.
			if (EditionIndex == 14 && card.Card.Rarity == RarityConfig.RARITIES.Collector) return true;
			if (EditionIndex == 15 && card.Card.Rarity != edition.Rarity) return true;
			// Index 1 has state "", so it matches only cards whose state is the empty string.
			if (EditionIndex != 0 && !card.State.Equals(edition.State)) return true;
			// Applies to indexes 4 and 8–13. Every skin flag must match the edition exactly. For
			// index 8 the card must have IsMeteora and none of the other four; for 4 and 13, which
			// set no flags, the card must have none.
			bool special = EditionIndex > 2 && edition.State.Equals("m1");
			if (special && card.Card.IsMeteora != edition.Meteora) return true;
			if (special && card.Card.IsLeader != edition.Leader) return true;
			if (special && card.Card.IsOculus != edition.Oculus) return true;
			if (special && card.Card.IsNoel != edition.Noel) return true;
			if (special && card.Card.IsMiss != edition.Miss) return true;
			string searched = data.SearchText;
			// The search is a case-insensitive substring match against the card name, clan name,
			// current evolution's ability text and clan bonus text. A card is hidden only if all
			// four miss.
			if (!searched.Equals("") &&
				!card.Card.Name.Contains(searched, StringComparison.OrdinalIgnoreCase) &&
				!card.Card.Clan.Name.Contains(searched, StringComparison.OrdinalIgnoreCase) &&
				!card.GetEvo().GetCurrentAbility().Description.Contains(searched, StringComparison.OrdinalIgnoreCase) &&
				!card.Card.Clan.GetCurrentBonus().Description.Contains(searched, StringComparison.OrdinalIgnoreCase)) return true;
			if (!PassesOwned(card.Card, card.Level, card.State)) return true;
			// All ranges are inclusive: with power 3–5, cards at 3 and 5 pass.
			if (card.GetEvo().Power < PowerMin || card.GetEvo().Power > PowerMax) return true;
			if (card.GetEvo().Damages < DamagesMin || card.GetEvo().Damages > DamagesMax) return true;
			if (card.Level < StarsMin || card.Level > StarsMax) return true;
			if (!ShowCommons && card.Card.Rarity == RarityConfig.RARITIES.Common) return true;
			if (!ShowUncommons && card.Card.Rarity == RarityConfig.RARITIES.Uncommon) return true;
			if (!ShowRares && card.Card.Rarity == RarityConfig.RARITIES.Rare) return true;
			if (!ShowLegendaries && card.Card.Rarity == RarityConfig.RARITIES.Legendary) return true;
			if (!ShowCollectors && card.Card.Rarity == RarityConfig.RARITIES.Collector) return true;

			// displayed evolutions index
			if (DisplayedEvolutionsIndex == 1) // best evolution
			{
				// With OwnedIndex 0 and no copies owned, BestLevel returns LevelMax, so only the
				// top level shows. With another OwnedIndex, BestLevel returns -1 when no level
				// passes, which hides every level of the card.
				if (card.Level != BestLevel(card.Card, card.State)) return true;
			}
			else if (DisplayedEvolutionsIndex == 2) // evolve only
			{
				// Hides cards at or above their max level, leaving only those that can still
				// evolve.
				if (card.Level >= card.Card.LevelMax) return true;
			}

			// active boost index
			if (ActiveBoostIndex == 1) // boosted only
			{
				// Boost status is checked per card ID, so every level and state of the same card
				// is shown or hidden together.
				if (!data.HasActiveBoost(card.Card.ID)) return true;
			}
			else if (ActiveBoostIndex == 2) // unboosted only
			{
				if (data.HasActiveBoost(card.Card.ID)) return true;
			}

			return false;
		}

		// matches the owned filter against the card at its current level and state
		private bool PassesOwned(Card card, int level, string state)
		{
			CollectionData collection = card.CollectionData;
			// Copies at exactly this level and state; most cases below test only this count.
			int owned = collection.GetOwnedForLevel(level, state);
			switch (OwnedIndex)
			{
				case 1: return owned > 0; // owned
				// With an edition chosen, "missing" means no copy at any level of this state; with
				// all editions, it means no copy at all. Example: owning a level-1 normal copy
				// makes a level-3 normal entry fail this case.
				case 2: return EditionIndex != 0 ? OwnedOfState(card, state) <= 0 : collection.TotalOwned <= 0; // not owned
				case 3: return owned > 1; // duplicates
				case 4:
					// Full set ignores the given level: it passes only if every level from
					// LevelMin to LevelMax has at least one copy in this state.
					for (int l = card.LevelMin; l <= card.LevelMax; l++)
						if (collection.GetOwnedForLevel(l, state) <= 0) return false;
					return true; // full set
				// Passes for levels with no copy when some other level of the same state is owned.
				// Index 0 and any unlisted index fall through to true.
				case 5: return owned <= 0 && level <= card.LevelMax && OwnedOfState(card, state) > 0; // missing evolution
			}
			return true; // no owned filter
		}

		private static int OwnedOfState(Card card, string state)
		{
			int owned = 0;
			// Sums the copies of one state across the card's whole level range.
			for (int level = card.LevelMin; level <= card.LevelMax; level++)
				owned += card.CollectionData.GetOwnedForLevel(level, state);
			return owned;
		}

		// the highest level whose copies satisfy the owned filter
		private int BestLevel(Card card, string state)
		{
			// Scans from LevelMax down, so the first level that qualifies is the highest. For
			// example, with LevelMin 1, LevelMax 4, owned copies at 1 and 3, and OwnedIndex 1, the
			// result is 3.
			for (int level = card.LevelMax; level >= card.LevelMin; level--)
				if (OwnedIndex == 0 ? card.CollectionData.GetOwnedForLevel(level, state) > 0 : PassesOwned(card, level, state))
					return level;
			return OwnedIndex == 0 ? card.LevelMax : -1;
		}

		/// <summary>Every applied filter, as text.</summary>
		public string Snapshot()
		{
			// Example with defaults: "evo=0 boost=0 sort=1a owned=1 edition=0 power=1-9
			// damages=1-9 stars=1-5 rarities=CURLX clan=False"; the search text and format are not
			// included.
			StringBuilder s = new StringBuilder();
			s.Append("evo=").Append(DisplayedEvolutionsIndex).Append(" boost=").Append(ActiveBoostIndex);
			s.Append(" sort=").Append(SortByIndex).Append(SortByDesc ? "d" : "a").Append(" owned=").Append(OwnedIndex);
			s.Append(" edition=").Append(EditionIndex);
			s.Append(" power=").Append(PowerMin).Append('-').Append(PowerMax);
			s.Append(" damages=").Append(DamagesMin).Append('-').Append(DamagesMax);
			s.Append(" stars=").Append(StarsMin).Append('-').Append(StarsMax);
			s.Append(" rarities=").Append(ShowCommons ? 'C' : '-').Append(ShowUncommons ? 'U' : '-').Append(ShowRares ? 'R' : '-').Append(ShowLegendaries ? 'L' : '-').Append(ShowCollectors ? 'X' : '-');
			s.Append(" clan=").Append(CustomClan);
			return s.ToString();
		}

		public void Dispose()
		{
			// Removes all subscribers, so any later call that raises Changed notifies no one; the
			// data and host references are kept.
			Changed = null;
		}
	}
}
