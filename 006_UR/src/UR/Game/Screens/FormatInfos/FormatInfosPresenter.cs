using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.FormatInfos
{
	/// <summary>
	/// Presenter for the format-information panel: the title and criteria of
	/// a deck format.  Criteria flagged with an error are the ones the format
	/// reports as broken.
	/// </summary>
	public sealed class FormatInfosPresenter : IDisposable
	{
		public IReadOnlyList<FormatCriterion> Criteria { get { return this.criteria; } }
		public string Title { get; private set; } = "";

		public event Action<FormatInfosChange> Changed;

		private readonly List<FormatCriterion> criteria = new List<FormatCriterion>();

		/// <summary>
		/// Refresh the panel for a format.  False if there is no format to
		/// show (nothing is raised then).
		/// </summary>
		public bool Show(DeckFormat df)
		{
			if (df == null)
				return false;
			this.Title = df.Name;
			// Cleared before refilling, so a second Show replaces the previous format's criteria
			// instead of appending to them.
			this.criteria.Clear();
			if (df.Criterias != null)
			{
				foreach (Criteria c in df.Criterias)
				{
					// A criterion is marked broken only when its Name appears in the format's
					// Errors. A null Errors marks none.
					this.criteria.Add(new FormatCriterion {
						Description = c.Description,
						Error = df.Errors != null && df.Errors.Contains(c.Name)
					});
				}
			}
			this.Raise(FormatInfosChange.Opened);
			return true;
		}

		/// <summary>
		/// The panel content as a stable one-line string (title, then one
		/// mark per criterion: x for a failing one, v for one that holds) for
		/// self-tests.
		/// </summary>
		public string Snapshot()
		{
			StringBuilder sb = new StringBuilder("'").Append(this.Title).Append('\'');
			foreach (FormatCriterion c in this.criteria)
				sb.Append(c.Error ? " x" : " v");
			return sb.ToString();
		}

		private void Raise(FormatInfosChange c)
		{
			// The handler is copied first, so a subscriber removed between the check and the call
			// cannot leave a null to invoke.
			Action<FormatInfosChange> h = this.Changed;
			if (h != null)
				h(c);
		}

		public void Dispose()
		{
			this.Changed = null;
		}
	}
}
