using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.SlotMachine
{
	/// <summary>
	/// Slot machine flows: bet / auto / bonus state, the spin lifecycle and the
	/// star-and-scatter bonus rules. Headless.
	/// </summary>
	public sealed class SlotMachinePresenter : IDisposable
	{
		/// <summary>
		/// Multiples of the spin's bet. AddWon and IsBigWin use a literal 10 that matches
		/// BigWinMultiplier.
		/// </summary>
		public const int GoodWinMultiplier = 3;
		public const int BigWinMultiplier = 10;
		public const int MegaWinMultiplier = 20;
		public const int SuperMegaWinMultiplier = 40;
		public const int EpicWinMultiplier = 100;
		public const int LegendaryWinMultiplier = 500;

		readonly ISlotMachineServices s;

		public event Action<SlotMachineChange> Changed;

		/// <summary>The spin screen's BACK is only allowed idle.</summary>
		public bool CanBack { get; private set; } = true;

		List<int> availableNudges = new List<int>();

		public SlotMachinePresenter( ISlotMachineServices services )
		{
			// A null services object is refused here, so the rest of the class never checks s for
			// null.
			s = services ?? throw new ArgumentNullException( nameof( services ) );
		}

		public void Dispose( )
		{
			// Dropping every handler means a late callback, such as the bet load, raises nothing
			// after disposal.
			Changed = null;
		}

		void Raise( SlotMachineChange c )
		{
			Changed?.Invoke( c );
		}

		/// <summary>Session stats, one row per player (keyed by <see cref="ISlotMachineServices.PlayerId"/>).</summary>
		SessionStats Stats
		{
			get
			{
				// Stats are looked up under the current player id each time, so changing player
				// switches rows without resetting anything.
				long p = s.PlayerId;
				if( !sessionStatsByPlayer.TryGetValue( p, out SessionStats st ) )
					sessionStatsByPlayer[p] = st = new SessionStats( );
				return st;
			}
		}

		/// <summary>Session stats per player; they survive reopening the screen.</summary>
		static readonly Dictionary<long, SessionStats> sessionStatsByPlayer = new Dictionary<long, SessionStats>( );

		sealed class SessionStats
		{
			public int Spins, FreeSpins, Bonuses, BigWins;
			public long Spent, Won, BestWin, BestWinBet;
		}

		public int SessionSpins => Stats.Spins;
		public long SessionSpent => Stats.Spent;
		public long SessionWon => Stats.Won;
		public int SessionFreeSpins => Stats.FreeSpins;
		public int SessionBonuses => Stats.Bonuses;
		public int SessionBigWins => Stats.BigWins;
		public long SessionBestWin => Stats.BestWin;
		/// <summary>Best gain as a multiple of its own bet (20 = 20×bet).</summary>
		public long SessionBestMultiple => Stats.BestWinBet > 0 ? Stats.BestWin / Stats.BestWinBet : 0;

		/// <summary>Net result of the session: won − spent (negative = lost).</summary>
		public long SessionNet => Stats.Won - Stats.Spent;

		/// <summary>Return to player, percent ( -1 = no bet placed yet ).</summary>
		public double SessionReturn => Stats.Spent > 0 ? Stats.Won * 100.0 / Stats.Spent : -1;

		/// <summary>Credits won; also tracks the best win and the big wins (at least 10× the bet).</summary>
		public void AddWon( long clintz )
		{
			SessionStats st = Stats;
			// Zero and negative amounts still go into Won, but they never touch the best win or
			// the big-win count.
			st.Won += clintz;
			if( clintz <= 0 )
				return;
			if( clintz > st.BestWin )
			{
				st.BestWin = clintz;
				// This records the bet of the spin in flight, so it only holds when AddWon runs
				// before the next BeginSpin.
				st.BestWinBet = SpinBet;
			}
			// With a bet of 50, a win of 500 counts as big.
			if( SpinBet > 0 && clintz >= SpinBet * 10 )
				st.BigWins++;
		}

		public bool Spinning { get; private set; }
		public bool Auto { get; private set; }
		public bool BonusMode { get; private set; }
		public int BonusSpinsLeft { get; private set; }
		public int BonusMultiplier { get; private set; }

		/// <summary>
		/// The bet of the spin in flight, captured when it starts.
		/// </summary>
		public long SpinBet { get; private set; }

		public void Open( )
		{
			if( !s.FaqSeen )
			{
				s.ShowFaq( );
				// Once shown, never again.
				s.MarkFaqSeen( );
			}
		}

		/// <summary>
		/// Each opening starts from a fresh state.
		/// </summary>
		public void ResetForOpen( )
		{
			BonusMode = false;
			Auto = false;
			Spinning = false;
			CanBack = true;
			BonusSpinsLeft = 0;
			// The multiplier rests at 1, not 0, so multiplying a win by it leaves the win
			// unchanged.
			BonusMultiplier = 1;
		}

		public void LoadBets( )
		{
			s.LoadBets( bets =>
			{
				// BetIndex is not reset here, so a shorter list can leave it out of range until a
				// Min, Max or Clamp call.
				Bets = bets;
				Raise( SlotMachineChange.Bet );
			} );
		}

		/// <summary>Closing is refused mid spin; an idle close stops the auto spin.</summary>
		public bool TryClose( )
		{
			// CanBack and Spinning are both checked, since either one alone blocks the close.
			if( !CanBack || Spinning )
				return false;
			Auto = false;
			return true;
		}

		/// <summary>For when the coordinator closes the screen on its own.</summary>
		public void ForceClose( )
		{
			Auto = false;
			Spinning = false;
			CanBack = true;
		}

		/// <summary>Toggles the auto spin.</summary>
		public bool ToggleAuto( )
		{
			Auto = !Auto;
			return Auto;
		}

		public bool CanSpin( )
		{
			// The bet is indexed without a bounds check, so BetIndex must already lie inside Bets.
			return !Spinning && Bets != null && Bets.Count > 0 && Bets[BetIndex] <= s.Clintz;
		}

		/// <summary>Starts a spin (manual or one step of the auto loop) and returns the bet to send.</summary>
		public long BeginSpin( )
		{
			Spinning = true;
			// BACK stays disabled until SpinReady or SpinFailed runs.
			CanBack = false;
			// The bet is frozen for this spin, so later bet changes don't alter its stats or
			// big-win test.
			SpinBet = Bets[BetIndex];
			return SpinBet;
		}

		/// <summary>The server refused the spin: roll back to idle.</summary>
		public void SpinFailed( )
		{
			Spinning = false;
			CanBack = true;
		}

		/// <summary>The whole spin sequence is back at rest.</summary>
		public void SpinReady( )
		{
			Spinning = false;
			CanBack = true;
		}

		/// <summary>Every played spin counts; bonus spins are free, the others spend their bet.</summary>
		public void CountSpin( )
		{
			SessionStats st = Stats;
			st.Spins++;
			// Counts against BonusMode as it stands when called, so call this before ExitBonus on
			// the last free spin.
			if( BonusMode )
				st.FreeSpins++;
			else
				st.Spent += SpinBet;
		}

		/// <summary>A win of at least 10× the spin's bet.</summary>
		public bool IsBigWin( long clintz )
		{
			// With no spin yet, SpinBet is 0, so every win of 0 or more counts.
			return clintz >= SpinBet * 10;
		}

		public List<int> Bets { get; private set; }
		public int BetIndex { get; private set; }

		/// <summary>Greatest affordable bet index (used to pick the opening bet).</summary>
		public int MaxAffordableIndex( )
		{
			long cz = s.Clintz;
			// This assumes Bets ascends. If nothing is affordable, it falls back to index 0 even
			// when that bet exceeds the wallet.
			for( int i = Bets.Count - 1; i >= 0; i-- )
				if( cz >= Bets[i] )
					return i;
			return 0;
		}

		public bool PreviousBet( )
		{
			if( Spinning || Bets == null || BetIndex <= 0 )
				return false;
			BetIndex--;
			return true;
		}

		public bool NextBet( )
		{
			if( Spinning || Bets == null || BetIndex + 1 >= Bets.Count )
				return false;
			BetIndex++;
			return true;
		}

		public bool MaxBet( )
		{
			if( Spinning || Bets == null )
				return false;
			BetIndex = MaxAffordableIndex( );
			return true;
		}

		public bool MinBet( )
		{
			if( Spinning || Bets == null )
				return false;
			BetIndex = 0;
			return true;
		}

		public bool PickBet( int index )
		{
			if( Spinning )
				return false;
			// The index is not range-checked; the caller must pass an index inside Bets.
			BetIndex = index;
			return true;
		}

		/// <summary>
		/// Steps the bet down the ladder, never up, until it fits the wallet.
		/// </summary>
		public void ClampBetToWallet( )
		{
			long cz = s.Clintz;
			// It stops at index 0 even if that bet still exceeds the wallet, so CanSpin can stay
			// false.
			if( Bets[BetIndex] > cz )
				while( BetIndex > 0 && Bets[BetIndex] > cz )
					BetIndex--;
		}

		/// <summary>
		/// Bet indexes offered as quick chips: the round amounts (100 up to 100M) found in the
		/// offer, or else the first and the middle rung.
		/// </summary>
		public List<int> ChipPicks( )
		{
			long[] rounds = { 100, 1000, 10000, 100000, 1000000, 10000000, 100000000 };
			List<int> picks = new List<int>( );
			foreach( long r in rounds )
			{
				// Exact matches only. Bets holds ints, so the 100M rung is the largest that can
				// match.
				int i = Bets.IndexOf( (int)r );
				if( i >= 0 )
					picks.Add( i );
			}
			if( picks.Count == 0 )
			{
				picks.Add( 0 );
				if( Bets.Count > 2 )
					picks.Add( Bets.Count / 2 );
			}
			return picks;
		}

		/// <summary>The chip picker / balance text shorthand.</summary>
		public static string ShortBet( long v )
		{
			if( v >= 1000000000 )
				return ( v / 1e9f ).ToString( "0.##" ) + "B";
			if( v >= 1000000 )
				return ( v / 1e6f ).ToString( "0.##" ) + "M";
			if( v >= 1000 )
				return ( v / 1000f ).ToString( "0.##" ) + "K";
			return v.ToString( );
		}

		/// <summary>
		/// Nudge designs cycle: every design once per cycle in a random order, recycled
		/// forever.
		/// </summary>
		public int NextNudgeDesign( int designs )
		{
			if( availableNudges.Count <= 0 )
			{
				// The count is read only when the pool is empty, so a changed design count takes
				// effect on the next cycle. With 0 designs, First() throws.
				availableNudges = Enumerable.Range( 0, designs ).ToList( );
				Random random = new Random( );
				availableNudges = availableNudges.OrderBy( n => random.Next( ) ).ToList( );
			}
			int design = availableNudges.First( );
			availableNudges.RemoveAt( 0 );
			return design;
		}

		public bool StarsLocked { get; private set; }

		// Special symbols: per-reel gate flags.
		bool hasFirstStar, hasSecondStar, hasFirstScatter, hasSecondScatter, hasThirdScatter;

		static bool Has( List<SlotInMachine> slots, string type )
		{
			return slots.Exists( x => x.Type.Equals( type ) );
		}

		/// <summary>The slots landed on one reel this spin.</summary>
		public static List<SlotInMachine> Reel( SlotSpin spin, int r )
		{
			if( !spin.SlotsByReel.TryGetValue( r, out List<SlotInMachine> slots ) || slots == null )
				return new List<SlotInMachine>( );
			return slots;
		}

		public void ResetSpecials( )
		{
			hasFirstStar = hasSecondStar = hasFirstScatter = hasSecondScatter = hasThirdScatter = StarsLocked = false;
		}

		public void EnterBonus( )
		{
			if( !BonusMode )
				Stats.Bonuses++;
			BonusMode = true;
			BonusMultiplier = 1;
		}

		public bool ExitBonus( )
		{
			bool was = BonusMode;
			BonusMode = false;
			return was;
		}

		/// <summary>
		/// Checks the slots landed on one reel: stars on reels 1 and 5, scatters on reels 2 to 4
		/// in order. In bonus mode a star grants an extra spin, and stars on both reel 1 and
		/// reel 5 lock the star path.
		/// </summary>
		public SlotReelPing OnReelLanded( SlotSpin spin, int reel )
		{
			SlotReelPing ping = default;
			List<SlotInMachine> slots = Reel( spin, reel );

			// Reel 5 is checked for a star only after reel 1 landed one in the same spin;
			// otherwise it does nothing here.
			if( reel == 1 || ( reel == 5 && hasFirstStar ) )
			{
				if( Has( slots, "star" ) )
				{
					ping.Star = true;
					if( reel == 1 )
						hasFirstStar = true;
					else
						hasSecondStar = true;
				}
			}
			else if( reel == 2 ||
			         ( reel == 3 && hasFirstScatter ) ||
			         ( reel == 4 && hasFirstScatter && hasSecondScatter ) )
			{
				if( Has( slots, "scatter" ) )
				{
					ping.Scatter = true;
					if( reel == 2 )
						hasFirstScatter = true;
					else if( reel == 3 )
						hasSecondScatter = true;
					else
						hasThirdScatter = true;
				}
			}

			// This runs independently of the gate above. In bonus mode any star on reel 1 or 5
			// adds a spin until the stars lock.
			if( BonusMode && !StarsLocked )
			{
				if( reel == 1 || reel == 5 )
				{
					if( Has( slots, "star" ) )
					{
						ping.GrantedSpin = true;
						BonusSpinsLeft += 1;
						// The lock is read straight from reel 1's slots, not from hasFirstStar.
						if( reel == 5 && Has( Reel( spin, 1 ), "star" ) )
							StarsLocked = true;
					}
				}
			}

			// Outside bonus mode, a full three-scatter run pre-locks the stars only when both
			// stars also landed. Call ResetSpecials between spins.
			if( !BonusMode && hasFirstScatter && hasSecondScatter && hasThirdScatter )
				StarsLocked = hasFirstStar && hasSecondStar;

			return ping;
		}

		// Bonus spins left: the stored spins minus those that star pings will add back.
		public void SetBonusLeft( List<SlotSpin> spins )
		{
			// Example: 6 stored spins with stars on reel 1 in two of them gives 6 − 2 = 4 left,
			// since the pings add those spins back as the reels land.
			BonusSpinsLeft = spins.Count - PendingStarSpins( spins, StarsLocked );
		}

		/// <summary>Star pings still to come in the given spins, up to the spin that locks the stars.</summary>
		public static int PendingStarSpins( List<SlotSpin> spins, bool starsLocked )
		{
			int n = 0;
			bool locked = starsLocked;
			foreach( SlotSpin ss in spins )
			{
				if( locked )
					break;

				bool star1 = Has( Reel( ss, 1 ), "star" );
				bool star5 = Has( Reel( ss, 5 ), "star" );
				if( star1 )
					n++;
				if( star5 )
					n++;
				// Both stars in one spin lock, so later spins add nothing; that spin's own two
				// pings still count.
				if( star1 && star5 )
					locked = true;
			}
			return n;
		}

		/// <summary>
		/// Changes the bonus multiplier (bonus mode only). Returns whether it actually changed.
		/// </summary>
		public bool SetBonusMultiplier( int value )
		{
			// Outside bonus mode the call is ignored, and EnterBonus resets the multiplier to 1.
			if( !BonusMode || value == BonusMultiplier )
				return false;
			BonusMultiplier = value;
			return true;
		}

		/// <summary>One-line dump of the presenter state.</summary>
		public string Snapshot( )
		{
			StringBuilder b = new StringBuilder( );
			b.Append( "bets=" ).Append( Bets != null ? string.Join( ",", Bets ) : "-" ).Append( ";bet=" ).Append( BetIndex );
			b.Append( ";spinning=" ).Append( Spinning ).Append( ";back=" ).Append( CanBack ).Append( ";auto=" ).Append( Auto );
			b.Append( ";bonus=" ).Append( BonusMode ).Append( ";left=" ).Append( BonusSpinsLeft ).Append( ";mult=" ).Append( BonusMultiplier );
			b.Append( ";spinBet=" ).Append( SpinBet ).Append( ";locked=" ).Append( StarsLocked );
			b.Append( ";stars=" ).Append( hasFirstStar ).Append( ',' ).Append( hasSecondStar );
			b.Append( ";scatters=" ).Append( hasFirstScatter ).Append( ',' ).Append( hasSecondScatter ).Append( ',' ).Append( hasThirdScatter );
			return b.ToString( );
		}
	}
}
