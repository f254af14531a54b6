using System;

namespace UR.Game.Screens.FightFXs
{
	/// <summary>
	/// Pure helpers for the fight's floating effects: perm chips and the
	/// counter readings of a card in play.
	/// </summary>
	public static class FightFXsPresenter
	{
		/// <summary>
		/// The perm effect of an attribute change: pillz rise with dope and
		/// fall with consume, life rises with heal and falls with poison.
		/// </summary>
		public static PermEffect Perm(bool isLife, bool decrease)
		{
			if (!isLife)
				return decrease ? PermEffect.Consume : PermEffect.Dope;
			return decrease ? PermEffect.Poison : PermEffect.Heal;
		}

		/// <summary>
		/// The translation key of the perm chip's sentence; arguments: the
		/// card and the amount.
		/// </summary>
		public static string PermSentenceKey(PermEffect e)
		{
			switch (e)
			{
			case PermEffect.Consume:
				return T._TAG("Consume: {0} loses {1} pillz.");
			case PermEffect.Heal:
				return T._TAG("Heal: {0} gains {1} life.");
			case PermEffect.Poison:
				return T._TAG("Poison: {0} loses {1} life.");
			default:
				return T._TAG("Dope: {0} gains {1} pillz.");
			}
		}

		/// <summary>
		/// The counter's delta reading: '-n' for a decrease, '+n' otherwise.
		/// </summary>
		public static string CounterDelta(string attributeAction, int quantity)
		{
			// Only the exact, case-sensitive "decrease" gives a minus. Any other action reads as a
			// plus.
			return (attributeAction.Equals("decrease") ? "-" : "+") + quantity.ToString();
		}

		/// <summary>
		/// The key of a counter chip: player * 10 + the kind.
		/// </summary>
		public static int ChipKey(bool isPlayer, int kind)
		{
			// Player kind 3 gives 13 and opponent kind 3 gives 3. Keys stay distinct only while
			// kind is between 0 and 9.
			return (isPlayer ? 1 : 0) * 10 + kind;
		}
	}
}
