using System;
using System.Collections.Generic;

/// <summary>
/// The deck formats (deckformats.get), loaded once and shared by the play, room, market and
/// collection screens. Requests made during the load wait for it.
/// </summary>
public static class DeckFormatsCache
{
	static List<DeckFormat> formats;
	static List<Action<List<DeckFormat>>> waiters;

	public static void Load(Action<List<DeckFormat>> done)
	{
		if (formats != null) { if (done != null) done(formats); return; }
		if (waiters != null) { if (done != null) waiters.Add(done); return; }
		waiters = new List<Action<List<DeckFormat>>>();
		if (done != null) waiters.Add(done);
		CollectionHandler.GetAllDeckFormats(list =>
		{
			formats = list;
			var w = waiters;
			waiters = null;
			foreach (var cb in w) cb(formats);
		});
	}

	/// <summary>
	/// Whether one of the format's rules keeps the card out of its decks; no format excludes nothing.
	/// </summary>
	public static bool Excludes(DeckFormat format, CardInMarket card)
	{
		if (format == null || format.Criterias == null || card == null) return false;
		return format.Criterias.Exists(c => c.ExcludesCard(card));
	}
}
