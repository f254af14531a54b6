using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Faq
{
	/// <summary>
	/// A reference link of a question's reply: a label and an address, either
	/// a site page or an external website.
	/// </summary>
	public sealed class FaqShortcut
	{
		public string Label;
		public string Url;
	}

	/// <summary>
	/// A frequently asked question as the presenter sees it: id, title and the
	/// answer, ready for display.
	/// </summary>
	public sealed class FaqQuestion
	{
		public int Id;
		public string Title;
		public string Answer;
		public List<FaqShortcut> Shortcuts;
	}

	/// <summary>
	/// One section of the grouped FAQ tree.
	/// </summary>
	public sealed class FaqSection
	{
		public string Label;
		public List<int> QuestionIds;
	}

	/// <summary>
	/// One line of the left list: a section header, a question, a link or the
	/// empty notice.
	/// </summary>
	public sealed class FaqEntry
	{
		public FaqEntryKind Kind;
		public string Label;
		public bool LabelIsKey;
		public int QuestionId;
		public string Path;
	}

	/// <summary>
	/// Presenter for the frequently-asked-questions screen: the grouped tree
	/// of questions, the full-text search (active from MinSearchLength
	/// characters, the placeholder while empty), the opened answer and the
	/// site pages a link opens.
	/// </summary>
	public sealed class FaqPresenter : IDisposable
	{
		public const int MinSearchLength = 2;
		public const string RulesPath = "/game/rules/";
		public const string ModesPath = "/game/gamemodes/";

		private readonly IFaqData data;

		public string Search { get; private set; }
		public bool Visible { get; private set; }
		public FaqQuestion Opened { get; private set; }
		public string Error { get; private set; }

		public event Action<FaqChange> Changed;

		public FaqPresenter(IFaqData data)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			this.data = data;
			// Starts empty, so Results shows the tree and the placeholder shows.
			this.Search = "";
		}

		/// <summary>
		/// Open the screen: load the catalogue and show the grouped tree, or
		/// the failure if it never arrived.
		/// </summary>
		public void Open()
		{
			this.Visible = true;
			this.Opened = null;
			// Reopening clears the search and the opened question, so the screen starts at the
			// tree.
			this.Search = "";
			this.Error = null;
			this.Raise(FaqChange.Loading);
			this.data.LoadCatalogue(
				() => this.ShowList(),
				(string err) => {
					this.Error = err;
					this.Raise(FaqChange.Error);
				});
		}

		public void Close()
		{
			this.Visible = false;
		}

		/// <summary>
		/// Back to the list.
		/// </summary>
		public void ShowList()
		{
			this.Opened = null;
			this.Raise(FaqChange.List);
		}

		// ---- Search ----------------------------------------------------------

		/// <summary>
		/// The search text changed: filter the list, or show the tree while
		/// too short.
		/// </summary>
		public void SetSearch(string value)
		{
			// Stored as given. Results and ShowsPlaceholder treat null like empty.
			this.Search = value;
			this.Raise(FaqChange.Results);
		}

		/// <summary>
		/// Nothing searched: the placeholder shows.
		/// </summary>
		public bool ShowsPlaceholder { get { return String.IsNullOrEmpty(this.Search); } }

		/// <summary>
		/// The lines the left list shows right now: the grouped tree and the
		/// site's guides while the search is shorter than MinSearchLength,
		/// otherwise the questions whose title or answer holds the search (or
		/// the empty notice).
		/// </summary>
		public List<FaqEntry> Results()
		{
			List<FaqEntry> results = new List<FaqEntry>();
			// With MinSearchLength 2, a one-letter search still shows the tree.
			if (String.IsNullOrEmpty(this.Search) || this.Search.Length < FaqPresenter.MinSearchLength)
			{
				foreach (FaqSection s in this.data.Sections)
				{
					// Sections without questions get no header.
					if (s.QuestionIds == null || s.QuestionIds.Count == 0)
						continue;
					results.Add(new FaqEntry { Kind = FaqEntryKind.Section, Label = s.Label });
					foreach (int id in s.QuestionIds)
					{
						FaqQuestion q = this.data.GetQuestion(id);
						// Ids the catalogue cannot resolve are skipped.
						if (q != null)
							results.Add(FaqPresenter.QuestionEntry(q));
					}
				}
				// The site's guides.
				results.Add(new FaqEntry { Kind = FaqEntryKind.Section, Label = T._TAG("Game modes"), LabelIsKey = true });
				results.Add(new FaqEntry { Kind = FaqEntryKind.Link, Label = T._TAG("Game rules"), LabelIsKey = true, Path = FaqPresenter.RulesPath });
				results.Add(new FaqEntry { Kind = FaqEntryKind.Link, Label = T._TAG("Game modes"), LabelIsKey = true, Path = FaqPresenter.ModesPath });
				return results;
			}
			foreach (FaqQuestion q in this.data.Questions)
			{
				// Ordinal, case-insensitive substring match on the title or the answer. A question
				// matching both is added once.
				if ((q.Title != null && q.Title.IndexOf(this.Search, StringComparison.OrdinalIgnoreCase) >= 0) ||
					(q.Answer != null && q.Answer.IndexOf(this.Search, StringComparison.OrdinalIgnoreCase) >= 0))
					results.Add(FaqPresenter.QuestionEntry(q));
			}
			// The empty notice appears only in search mode. The tree always ends with the guide
			// links.
			if (results.Count == 0)
				results.Add(new FaqEntry { Kind = FaqEntryKind.Empty, Label = T._TAG("Nothing here."), LabelIsKey = true });
			return results;
		}

		private static FaqEntry QuestionEntry(FaqQuestion q)
		{
			return new FaqEntry { Kind = FaqEntryKind.Question, Label = q.Title, QuestionId = q.Id };
		}

		/// <summary>
		/// Open a question with its answer.
		/// </summary>
		public void OpenQuestion(int id)
		{
			FaqQuestion q = this.data.GetQuestion(id);
			// An unknown id keeps the current question and raises nothing.
			if (q == null)
				return;
			this.Opened = q;
			this.Raise(FaqChange.Question);
		}

		/// <summary>
		/// A link: open its site page.
		/// </summary>
		public void OpenLink(string path)
		{
			this.data.OpenWebPage(path);
		}

		/// <summary>
		/// One entry of a question's reference lists: a site page (relative
		/// path) or an external website (absolute url).
		/// </summary>
		public void OpenShortcut(FaqShortcut shortcut)
		{
			if (shortcut == null || String.IsNullOrEmpty(shortcut.Url))
				return;
			// Anything starting with "http", including https, opens as an external url. Everything
			// else is a site path.
			if (shortcut.Url.StartsWith("http"))
				this.data.OpenUrl(shortcut.Url);
			else
				this.data.OpenWebPage(shortcut.Url);
		}

		/// <summary>
		/// The presenter state as one stable string for self-tests.
		/// </summary>
		public string Snapshot()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("visible=").Append(this.Visible).Append(";search=").Append(this.Search);
			sb.Append(";opened=").Append(this.Opened != null ? this.Opened.Id.ToString() : "-");
			sb.Append(";error=").Append(this.Error ?? "-");
			return sb.ToString();
		}

		private void Raise(FaqChange c)
		{
			Action<FaqChange> h = this.Changed;
			if (h != null)
				h(c);
		}

		public void Dispose()
		{
			this.Changed = null;
		}
	}
}
