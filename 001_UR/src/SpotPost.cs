/*
 * Models a social feed post and the character entry it may carry, both filled from server Data
 * through SetData in their constructors. SpotPost's SetSpecificData turns the nested keys (player,
 * sharing, shared and replied posts, promotion, character, cards, rewards, showcase) into typed
 * objects and then forwards every key to the base handler. Shared and replied posts are SpotPosts
 * built the same way, so one post can hold others. Counters and flags such as Liked, Shared or
 * LikedByMe have setters, so they can be changed after parsing.
 */
using System;
using System.Collections.Generic;

public class CharacterInSpot : ServerObject
{
	// ------------------------
	// Attributs
	// ------------------------
	private int id;
	private int level;
	private string state;
	private int quantity;
	private long minPrice;
	private int serial;

	public int ID { get { return id; } }
	public int Level { get { return level; } }
	public string State { get { return state; } }
	public int Quantity { get { return quantity; } }
	public long MinPrice { get { return minPrice; } }
	public int Serial { get { return serial; } }

	// ------------------------
	// PROPERTIES
	// ------------------------

	// ------------------------
	// BUILDER
	// ------------------------
	public CharacterInSpot(Data data)
	{
		SetData(data);
	}
}

public class SpotPost : ServerObject
{
	// ------------------------
	// Attributs
	// ------------------------
	private int id;
	private int idType;
	private int idRefType;
	private Player player;
	private long dateDay;
	private string text;
	private string img;
	private int replies;
	private bool repliedByMe;
	private int liked;
	private bool likedByMe;
	private int shared;
	private bool sharedByMe;
	private List<Player> sharing;
	private SpotPost sharedActivity;
	private SpotPost repliedActivity;
	private bool shareable;
	private bool likable;
	private bool replyable;
	private bool followable;
	private CharacterInSpot character;
	private string raritiesText;
	private List<Reward> cards;
	private string title;
	private int date;
	private string message;
	private List<Reward> rewards;
	private List<ShowcaseItem> showcase;
	private int promotionID;

	public int ID { get { return id; } }
	/// <summary>
	/// The stored int is cast without a range check, so an id with no matching member still casts
	/// and gives an unnamed enum value.
	/// </summary>
	public SpotConfig.ACTIVITY_TYPE ActivityType { get { return (SpotConfig.ACTIVITY_TYPE)idType; } }
	public SpotConfig.REF_TYPE RefType { get { return (SpotConfig.REF_TYPE)idRefType; } }
	public Player Player { get { return player; } }
	public long DatePost { get { return dateDay; } }
	/// <summary>
	/// Each read replaces HTML non-breaking-space entities with plain spaces; the stored text keeps
	/// the entities.
	/// </summary>
	public string Text { get { return text.Replace("&nbsp;", " "); } }
	public string ImgURL { get { return img; } }
	public int Replies { get { return replies; } set { replies = value; } }
	public bool RepliedByMe { get { return repliedByMe; } }
	public int Liked { get { return liked; } set { liked = value; } }
	public bool LikedByMe { get { return likedByMe; } set { likedByMe = value; } }
	public int Shared { get { return shared; } set { shared = value; } }
	public bool SharedByMe { get { return sharedByMe; } set { sharedByMe = value; } }
	public List<Player> Sharing { get { return sharing; } }
	public SpotPost SharedActivity { get { return sharedActivity; } }
	public SpotPost RepliedActivity { get { return repliedActivity; } }
	public bool Shareable { get { return shareable; } }
	public bool Likable { get { return likable; } }
	public bool Replyable { get { return replyable; } }
	public bool Followable { get { return followable; } }
	public CharacterInSpot Character { get { return character; } }
	public string RaritiesText { get { return raritiesText; } }
	public List<Reward> Cards { get { return cards; } }
	public string Title { get { return title; } }
	public int Date { get { return date; } }
	public string Message { get { return message; } }
	public List<Reward> Rewards { get { return rewards; } }
	public List<ShowcaseItem> Showcase { get { return showcase; } }
	/// <summary>
	/// Counts as promoted only with a positive id; a promotion object without an id leaves
	/// promotionID at 0, which reads as not promoted.
	/// </summary>
	public bool IsPromoted { get { return promotionID > 0; } }
	public bool IsTagged { get; set; }

	// ------------------------
	// PROPERTIES
	// ------------------------

	// ------------------------
	// BUILDER
	// ------------------------
	public SpotPost(Data data)
	{
		SetData(data);
	}

	// ------------------------
	// Fonction substantielles
	// ------------------------
	protected override void SetSpecificData(string key, object value)
	{
		if (key.Equals("player", StringComparison.OrdinalIgnoreCase))
		{
			player = new Player(new Data(value));
		}
		else if (key.Equals("sharing", StringComparison.OrdinalIgnoreCase))
		{
			sharing = new List<Player>();
			// Each row of the list becomes its own Player, in the order the server sent them.
			foreach (object row in value as List<object>)
			{
				sharing.Add(new Player(new Data(row)));
			}
		}
		else if (key.Equals("sharedActivity", StringComparison.OrdinalIgnoreCase))
		{
			// Recursive: the shared post goes through this same constructor, so any posts nested
			// inside it are parsed too.
			sharedActivity = new SpotPost(new Data(value));
		}
		else if (key.Equals("repliedActivity", StringComparison.OrdinalIgnoreCase))
		{
			repliedActivity = new SpotPost(new Data(value));
		}
		else if (key.Equals("promotion", StringComparison.OrdinalIgnoreCase))
		{
			Data promotion = new Data(value);
			// Only the promotion's id is kept; an absent id gives 0.
			promotionID = promotion.Exist("id") ? promotion.Get<int>("id") : 0;
		}
		else if (key.Equals("character", StringComparison.OrdinalIgnoreCase))
		{
			character = new CharacterInSpot(new Data(value));
		}
		else if (key.Equals("cards", StringComparison.OrdinalIgnoreCase))
		{
			cards = new List<Reward>();
			// Cards and rewards are both parsed as Reward objects; each key builds a new list, so
			// a repeated key replaces the earlier one.
			foreach (object item in value as List<object>)
			{
				cards.Add(new Reward(new Data(item)));
			}
		}
		else if (key.Equals("rewards", StringComparison.OrdinalIgnoreCase))
		{
			rewards = new List<Reward>();
			foreach (object item in value as List<object>)
			{
				rewards.Add(new Reward(new Data(item)));
			}
		}
		else if (key.Equals("showcase", StringComparison.OrdinalIgnoreCase))
		{
			showcase = new List<ShowcaseItem>();

			// Each showcase row becomes a ShowcaseItem, in list order.
			foreach (object row in value as List<object>)
			{
				showcase.Add(new ShowcaseItem(new Data(row)));
			}
		}
		// Runs after the branches above, so every key, including those already handled here, also
		// reaches the base handler.
		base.SetSpecificData(key, value);
	}

}
