using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.Presets
{
	/// <summary>Les parametres d'une page de la liste.</summary>
	public sealed class PresetsQuery
	{
		public int Page;
		public string SortBy;
		public string OrderBy;
		public int Clan1;
		public int Clan2;
		public int Format;
		public int Player;
	}
	/// <summary>
	/// La liste des decks des autres. Le tri est servi par le serveur ou fait localement sur les
	/// lignes chargees.
	/// </summary>
	public sealed class PresetsPresenter : IDisposable
	{
		/// <summary>
		/// Page size the server is expected to use.
		/// </summary>
		public const int PerPage = 25;

		/// <summary>Les libelles des filtres.</summary>
		public static readonly string AnyoneKey = T._TAG("Created by anyone"),
			MeKey = T._TAG("Created by me"),
			Clan1Key = T._TAG("Clan 1"),
			Clan2Key = T._TAG("Clan 2"),
			AllFormatsKey = T._TAG("All formats");

		private readonly IPresetsData data;
		private readonly IPresetsNav nav;
		private Preset copyTarget;
		private int generation;

		public int Page { get; private set; }

		public int Clan1 { get; private set; }

		public int Clan2 { get; private set; }

		public int Format { get; private set; }

		public bool Mine { get; private set; }

		public bool HasMore { get; private set; }

		public bool Loading { get; private set; } = false;

		/// <summary>null le temps du chargement des filtres.</summary>
		public List<DeckFormat> Formats { get; private set; }


		public string LoadError { get; private set; }

		public bool Copying { get; private set; }

		/// <summary>
		/// Les lignes chargees — la recherche et le tri local s'appliquent par-dessus.
		/// </summary>
		public List<Preset> Rows { get; } = new List<Preset>();

		/// <summary>Le mot de recherche du champ.</summary>
		public string Query { get; private set; } = "";

		public PresetsCol SortCol { get; private set; } = PresetsCol.Date;

		public bool SortDesc { get; private set; } = true;

		public event Action<PresetsChange> Changed;

		public PresetsPresenter(IPresetsData data, IPresetsNav nav)
		{
			this.data = data ?? throw new ArgumentNullException(nameof(data));
			this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
		}


		private void Raise(PresetsChange c) => Changed?.Invoke(c);

		/// <summary>
		/// Les filtres charges au besoin, puis la premiere page demandee.
		/// </summary>
		public void Opened()
		{
			// Filters are raised at once, before the formats arrive, so the view can show them
			// empty, and again when they load.
			if (Formats == null)
				data.LoadFormats(f =>
				{
					Formats = f;
					Raise(PresetsChange.Filters);
				});
			Raise(PresetsChange.Filters);
			Reload();
		}


		public void Publish()
		{
			nav.HideModal();
			nav.ShowPublish();
		}

		public void SetQuery(string q)
		{
			Query = q ?? "";
			Raise(PresetsChange.Table);
		}

		/// <summary>
		/// Le libelle d'un bouton de clan ; <c>null</c> quand aucun clan n'est choisi.
		/// </summary>
		public string ClanLabel(int slot)
		{
			int id = slot == 1 ? Clan1 : Clan2;
			// Clan id 0 means no clan chosen.
			return id == 0 ? null : data.ClanName(id);
		}

		/// <summary>
		/// Ouvrir le picker : l'indice selectionne est 1-base, 0 pour « tous ».
		/// </summary>
		public void PickClan(int slot)
		{
			List<Clan> clans = data.Clans ?? new List<Clan>();
			int current = slot == 1 ? Clan1 : Clan2;
			int index = 0;
			for (int i = 0; i < clans.Count; i++)
				if (clans[i].ID == current) index = i + 1;
			nav.ChooseClan(slot, slot == 1 ? Clan1Key : Clan2Key, clans, index);
		}

		public void ClanPicked(int slot, List<Clan> offered, int i)
		{
			// Index 0 clears the clan; otherwise index i maps to offered[i - 1].
			int id = i == 0 ? 0 : offered[i - 1].ID;
			if (slot == 1) Clan1 = id;
			else Clan2 = id;
			Reload();
		}

		public void PickCreator() => nav.ChooseCreator(Mine ? 1 : 0);

		public void CreatorPicked(int i)
		{
			// Creator choice 1 means "me", matching PickCreator's index.
			Mine = i == 1;
			Reload();
		}

		/// <summary>
		/// Une nouvelle selection de format recharge ; la meme valeur ne fait rien.
		/// </summary>
		public void PickFormat(int id)
		{
			if (Format == id) return;
			Format = id;
			Reload();
		}

		/// <summary>
		/// Les formats sans l'entree « aucun choix » (-99).
		/// </summary>
		public List<DeckFormat> ChipFormats()
		{
			var list = new List<DeckFormat>();
			if (Formats != null)
				foreach (DeckFormat f in Formats)
					if (f.ID != -99) list.Add(f);
			return list;
		}

		/// <summary>
		/// Le tri envoye au serveur pour la colonne triee.
		/// </summary>
		public string ServerSort()
		{
			switch (SortCol)
			{
				case PresetsCol.Name: return "name";
				case PresetsCol.Format: return "room";
				case PresetsCol.Likes: return "score";
				default: return "date";
			}
		}

		/// <summary>
		/// Every column except Stars, Power and Damage is sorted by the server; changing such a
		/// sort reloads.
		/// </summary>
		public bool ServerSorted => SortCol == PresetsCol.Name || SortCol == PresetsCol.Format
			|| SortCol == PresetsCol.Likes || SortCol == PresetsCol.Date;

		/// <summary>
		/// Vider et recharger depuis la page 0.
		/// </summary>
		public void Reload()
		{
			Rows.Clear();
			Page = 0;
			HasMore = false;
			generation++;
			Loading = false;
			Raise(PresetsChange.Filters | PresetsChange.Loading);
			LoadNext();
		}

		/// <summary>
		/// Charger la page suivante. La page n'avance que sur succes.
		/// </summary>
		public void LoadNext()
		{
			// Only one request is in flight at a time; a call during loading is dropped, not
			// queued.
			if (Loading) return;
			Loading = true;
			int gen = generation;

			var query = new PresetsQuery
			{
				Page = Page, Clan1 = Clan1, Clan2 = Clan2, Format = Format,
				SortBy = ServerSorted ? ServerSort() : "date",
				OrderBy = ServerSorted && !SortDesc ? "asc" : "desc",
				Player = Mine ? data.MyPlayerId : 0,
			};
			data.List(query, (list, hasNext, error) =>
			{
				if (gen != generation) return; // a newer reload has replaced this request
				// Loading is cleared before the alive check so a later screen can load again.
				Loading = false;
				if (!nav.TableAlive) return; // l'ecran est parti pendant l'aller-retour
				if (error != null)
				{
					LoadError = error;
					Raise(PresetsChange.Error);
					return;
				}
				if (list != null)
					foreach (Preset p in list)
						if (!Rows.Exists(r => r.ID == p.ID)) Rows.Add(p);
				HasMore = hasNext;
				// Page advances only on success; an error leaves it for a retry of the same page.
				Page++;
				Raise(PresetsChange.Table);
			});
		}

		/// <summary>
		/// Les lignes a montrer : la recherche puis, hors tri serveur, le tri local par colonne.
		/// </summary>
		public List<Preset> Visible()
		{
			IEnumerable<Preset> rows = Rows;
			if (!string.IsNullOrEmpty(Query))
				rows = rows.Where(p => (p.Name ?? "").IndexOf(Query, StringComparison.OrdinalIgnoreCase) >= 0
					|| (p.Player != null && (p.Player.Name ?? "").IndexOf(Query, StringComparison.OrdinalIgnoreCase) >= 0));

			if (!ServerSorted)
			{
				// Stars and Power sort by their sums; any other local column falls back to
				// DamageSum.
				Func<Preset, int> key = SortCol == PresetsCol.Stars ? (Func<Preset, int>) (p => p.StarSum)
					: SortCol == PresetsCol.Power ? (Func<Preset, int>) (p => p.PowerSum)
					: (p => p.DamageSum);
				rows = SortDesc ? rows.OrderByDescending(key) : rows.OrderBy(key);
			}
			return rows.ToList();
		}

		public void SortBy(PresetsCol col)
		{
			if (SortCol == col) SortDesc = !SortDesc;
			else { SortCol = col; SortDesc = col != PresetsCol.Name && col != PresetsCol.Format; }
			if (ServerSorted) Reload(); else Raise(PresetsChange.Table);
		}

		/// <summary>
		/// Le decalage du Nieme dessin, en ms.
		/// </summary>
		public static long DealDelayMs(int i)
		{
			// The delay grows 16 ms per index and stops at index 20: 0 gives 20 ms, 5 gives 100,
			// 20 or more gives 340.
			return 20 + Math.Min(i, 20) * 16;
		}

		public void OpenAuthor(Player author)
		{
			nav.HideModal();
			nav.ShowProfile(author);
		}

		public void OpenPreset(Preset p)
		{
			nav.HideModal();
			nav.OpenPreset(p);
		}

		public void Like(Preset p, Action<int, bool> done)
		{
			data.Like(p.ID, done);
		}

		/// <summary>
		/// Copier le deck : les personnages manquants sont signales, sinon le nom est demande.
		/// </summary>
		public void Copy(Preset p)
		{
			// Cards without a name are left out of the listed missing characters.
			if (p.MissingCharacters != null && p.MissingCharacters.Count > 0)
			{
				var names = new List<string>();
				foreach (int cid in p.MissingCharacters)
				{
					string n = data.CardName(cid);
					if (n != null) names.Add(n);
				}

				nav.Alert(T._TAG("Missing characters"),
					T._TAG("You don't own: {0}"), string.Join(", ", names));
				return;
			}

			// A new copy cannot start while one is being sent.
			if (Copying) return;

			copyTarget = p;
			nav.AskDeckName(p.Name);
		}

		/// <summary>Le nom saisi : la copie part vers le serveur.</summary>
		public void DeckNamed(string name)
		{
			if (Copying) return;
			Copying = true;
			// Copying is cleared on both success and failure so another copy can start.
			data.Copy(copyTarget.ID, name, () => { Copying = false; nav.Copied(); }, () => { Copying = false; });
		}

		/// <summary>
		/// La date d'une ligne : « Aujourd'hui » / « Hier » (cles, <paramref name="isKey"/> vrai),
		/// sinon la date courte.
		/// </summary>
		public static string WhenText(long ts, DateTime today, Func<long, DateTime> toDate, out bool isKey)
		{
			isKey = false;
			// A non-positive timestamp means no date and gives an empty string.
			if (ts <= 0) return "";
			DateTime d = toDate(ts);
			isKey = true;
			// Compared against today's date as passed in, so today must carry no time of day.
			if (d.Date == today) return T._TAG("Today");
			if (d.Date == today.AddDays(-1)) return T._TAG("Yesterday");
			isKey = false;
			return d.ToString("dd/MM/yy");
		}

		public string Snapshot()
		{
			var b = new StringBuilder();
			b.Append("rows=").Append(Rows.Count).Append(";page=").Append(Page).Append(";more=").Append(HasMore);
			b.Append(";clans=").Append(Clan1).Append(',').Append(Clan2).Append(";format=").Append(Format).Append(";mine=").Append(Mine);
			b.Append(";query=").Append(Query).Append(";sort=").Append(SortCol).Append(SortDesc ? " desc" : " asc");
			b.Append(";loading=").Append(Loading).Append(";copying=").Append(Copying);
			return b.ToString();
		}

		public void Dispose() => Changed = null;
	}
}
