/*
 * Renders a rift perk as a 3D object with a sprite, a rarity material and a label, and animates
 * its first child for hover, select, drag and portal exit or entry. SetPerk stores the perk and
 * runs Refresh, which builds the label from the sign, value, affect and position helpers. Every
 * motion acts on transform.GetChild(0). Two tween IDs and isAnimating coordinate these motions:
 * hover is ignored while isAnimating is set, and select, drag and both arena moves set it.
 * Deselect, CancelDrag and OnEnterArena clear it only when their tween completes. OnClick forwards
 * the perk to RiftScene unless it belongs to the opponent.
 */
using UnityEngine;
using DG.Tweening;
using TMPro;

public class RiftPerkPrefab : MonoBehaviour
{
	[Header("Infos")]
	[SerializeField] private SpriteRenderer perkSprite = null;
	[SerializeField] private Renderer perkRenderer = null;
	[SerializeField] private TextMeshPro perkText = null;

	[Header("Resources")]
	[SerializeField] private Sprite[] perksSprites = null;
	/// <summary>
	/// Indexed by Rarity plus 5 in prismatic mode, so each prismatic material sits five slots after
	/// its normal one. For example, rarity 3 in prismatic mode uses index 8.
	/// </summary>
	[SerializeField] private Material[] perksRaritiesMats = null;
	/// <summary>
	/// Replaces the sprite of perk ID 10 when the player's leader global ability affects
	/// PLAYER_ARCADE_FIGHT.
	/// </summary>
	[SerializeField] private Sprite alternativeArcadeSprite = null;

	[Header("Effects Prefabs")]
	[SerializeField] private GameObject portalEffectPrefab = null;
	[SerializeField] private GameObject legendaryPortalEffectPrefab = null;
	[SerializeField] private GameObject opponentPortalEffectPrefab = null;

	private RiftPerk perk = null;
	/// <summary>
	/// A value of -1 means no tracked tween is running. The value is cleared after each cancel so
	/// the same ID is never cancelled twice.
	/// </summary>
	private int hoverTweenID = -1;
	private int selectTweenID = -1;
	private bool isOpponentPerk = false;
	/// <summary>
	/// While true, OnHover and OnUnhover return at once, so a hover lift cannot fight a select,
	/// drag or arena animation.
	/// </summary>
	private bool isAnimating = false;

	#region Raw
	public RiftPerk Perk { get => perk; }

	public void SetPerk(RiftPerk p, bool opponentPerk = false)
	{
		perk = p;
		isOpponentPerk = opponentPerk;
		Refresh();
	}

	public string Label
	{
		get
		{
			if (perkText != null)
				return perkText.text;
			else
				return "";
		}
	}


	public void Refresh()
	{
		perkSprite.sprite = perksSprites[perk.ID];
		// Renderer.materials hands back an array that must be assigned back to the renderer, which
		// is why the edited array is reassigned on the next line.
		Material[] mats = perkRenderer.materials;
		mats[0] = perksRaritiesMats[perk.Rarity + (RiftMng.Instance.CurrentRift.PrismaticMode ? 5 : 0)];
		perkRenderer.materials = mats;

		// IDs 10 and 11 show only the affect text, with no sign, value or position.
		if (perk.ID == 10)
		{
			if (RiftMng.Instance.CurrentRift.PlayerLeaderBonusGlobalAbility != null && RiftMng.Instance.CurrentRift.PlayerLeaderBonusGlobalAbility.Affects == RiftConfig.BONUS_AFFECTS.PLAYER_ARCADE_FIGHT)
				perkSprite.sprite = alternativeArcadeSprite;
			perkText.GetComponent<Translatable>().X_Start(GetPerkAffect()).Translate();
		}
		else if (perk.ID == 11)
		{
			perkText.GetComponent<Translatable>().X_Start(GetPerkAffect()).Translate();
		}
		else
		{
			// Sign, value, affect and position are joined with spaces. For example,
			// RD_HP_REMOVE_OPPONENT with a value of 5 gives "-5 Opp. Health points " followed by
			// an empty position.
			perkText.GetComponent<Translatable>().X_Start(GetPerkPlusMinus()).X_Add(RiftMng.Instance.CurrentRift.PrismaticMode ? perk.PrismaticValue.ToString() : perk.Value.ToString()).X_Add(" ").X_Add(GetPerkAffect()).X_Add(" ").X_Add(GetPerkAffectPosition()).Translate();
		}

	}

	/// <summary>
	/// Any ID with no listed case falls to the default and reads "Unknown Perk".
	/// </summary>
	private string GetPerkAffect()
	{
		switch ((RiftConfig.PERK_TYPE)perk.ID)
		{
			case RiftConfig.PERK_TYPE.UNKNOWN: default: return T._("Unknown Perk");
			case RiftConfig.PERK_TYPE.LD_STAR_REWARD_UP: return T._("Dimensional shards");
			case RiftConfig.PERK_TYPE.LD_STAR_EVOLUTION_UP_PLAYER: return T._("Stars");
			case RiftConfig.PERK_TYPE.LD_STAR_EVOLUTION_UP_OPPONENT: return T._("Stars");
			case RiftConfig.PERK_TYPE.LD_ENERGY_UP_PLAYER: return "<sprite name=\"pillz\">";
			case RiftConfig.PERK_TYPE.LD_ENERGY_UP_OPPONENT: return "<sprite name=\"pillz\">";
			case RiftConfig.PERK_TYPE.RD_HP_HEAL_PLAYER: return T._("Health points");
			case RiftConfig.PERK_TYPE.RD_HP_REMOVE_OPPONENT: return T._("Opp. Health points");
			case RiftConfig.PERK_TYPE.RD_HP_UP_PLAYER: return T._("Max. health points");
			case RiftConfig.PERK_TYPE.RD_SHIELD_ADD_PLAYER: return T._("Shield points");
			case RiftConfig.PERK_TYPE.LEGENDARY_BOSS_ARCADE_PORTAL:
				if (RiftMng.Instance.CurrentRift.PlayerLeaderBonusGlobalAbility != null && RiftMng.Instance.CurrentRift.PlayerLeaderBonusGlobalAbility.Affects == RiftConfig.BONUS_AFFECTS.PLAYER_ARCADE_FIGHT)
					return T._("Arcade's secret way");
				// The portal name follows the same leader check that Refresh uses to swap the
				// sprite.
				return T._("Arcade's way");
			case RiftConfig.PERK_TYPE.LEGENDARY_SECRET_WAY: return T._("Into the shadows");
		}
	}

	/// <summary>
	/// Only the star and energy perks name a target: "to a card" for the player versions and
	/// "randomly spread" for the opponent versions. Every other perk returns an empty string,
	/// including LEGENDARY_SECRET_WAY through the default.
	/// </summary>
	private string GetPerkAffectPosition()
	{
		switch ((RiftConfig.PERK_TYPE)perk.ID)
		{
			case RiftConfig.PERK_TYPE.UNKNOWN: default: return "";
			case RiftConfig.PERK_TYPE.LD_STAR_REWARD_UP: return "";
			case RiftConfig.PERK_TYPE.LD_STAR_EVOLUTION_UP_PLAYER: return T._("to a card");
			case RiftConfig.PERK_TYPE.LD_STAR_EVOLUTION_UP_OPPONENT: return T._("randomly spread");
			case RiftConfig.PERK_TYPE.LD_ENERGY_UP_PLAYER: return T._("to a card");
			case RiftConfig.PERK_TYPE.LD_ENERGY_UP_OPPONENT: return T._("randomly spread");
			case RiftConfig.PERK_TYPE.RD_HP_HEAL_PLAYER: return "";
			case RiftConfig.PERK_TYPE.RD_HP_REMOVE_OPPONENT: return "";
			case RiftConfig.PERK_TYPE.RD_HP_UP_PLAYER: return "";
			case RiftConfig.PERK_TYPE.RD_SHIELD_ADD_PLAYER: return "";
			case RiftConfig.PERK_TYPE.LEGENDARY_BOSS_ARCADE_PORTAL: return "";
		}
	}

	/// <summary>
	/// RD_HP_REMOVE_OPPONENT is the only perk with "-", and the boss arcade portal has no sign.
	/// Everything else, including the default, gets "+".
	/// </summary>
	private string GetPerkPlusMinus()
	{
		switch ((RiftConfig.PERK_TYPE)perk.ID)
		{
			case RiftConfig.PERK_TYPE.UNKNOWN: default: return "+";
			case RiftConfig.PERK_TYPE.LD_STAR_REWARD_UP: return "+";
			case RiftConfig.PERK_TYPE.LD_STAR_EVOLUTION_UP_PLAYER: return "+";
			case RiftConfig.PERK_TYPE.LD_STAR_EVOLUTION_UP_OPPONENT: return "+";
			case RiftConfig.PERK_TYPE.LD_ENERGY_UP_PLAYER: return "+";
			case RiftConfig.PERK_TYPE.LD_ENERGY_UP_OPPONENT: return "+";
			case RiftConfig.PERK_TYPE.RD_HP_HEAL_PLAYER: return "+";
			case RiftConfig.PERK_TYPE.RD_HP_REMOVE_OPPONENT: return "-";
			case RiftConfig.PERK_TYPE.RD_HP_UP_PLAYER: return "+";
			case RiftConfig.PERK_TYPE.RD_SHIELD_ADD_PLAYER: return "+";
			case RiftConfig.PERK_TYPE.LEGENDARY_BOSS_ARCADE_PORTAL: return "";
		}
	}
	#endregion

	/// <summary>
	/// Picks an SFX name per perk type, and unknown IDs play nothing. The boss portal chooses its
	/// sound with the same arcade-fight leader check as Refresh.
	/// </summary>
	public void PlayPerkSound()
	{
		switch ((RiftConfig.PERK_TYPE)perk.ID)
		{
			case RiftConfig.PERK_TYPE.UNKNOWN: default: break;
			case RiftConfig.PERK_TYPE.LD_STAR_REWARD_UP: SoundMng.Instance.PlaySFX("rift_perk_reward_up"); break;
			case RiftConfig.PERK_TYPE.LD_STAR_EVOLUTION_UP_PLAYER: SoundMng.Instance.PlaySFX("rift_perk_evolve"); break;
			case RiftConfig.PERK_TYPE.LD_STAR_EVOLUTION_UP_OPPONENT: SoundMng.Instance.PlaySFX("rift_perk_evolve"); break;
			case RiftConfig.PERK_TYPE.LD_ENERGY_UP_PLAYER: SoundMng.Instance.PlaySFX("rift_perk_power_up"); break;
			case RiftConfig.PERK_TYPE.LD_ENERGY_UP_OPPONENT: SoundMng.Instance.PlaySFX("rift_perk_power_up"); break;
			case RiftConfig.PERK_TYPE.RD_HP_HEAL_PLAYER: SoundMng.Instance.PlaySFX("rift_perk_hp_heal"); break;
			case RiftConfig.PERK_TYPE.RD_HP_REMOVE_OPPONENT: SoundMng.Instance.PlaySFX("rift_perk_hp_down"); break;
			case RiftConfig.PERK_TYPE.RD_HP_UP_PLAYER: SoundMng.Instance.PlaySFX("rift_perk_hp_up"); break;
			case RiftConfig.PERK_TYPE.RD_SHIELD_ADD_PLAYER: SoundMng.Instance.PlaySFX("rift_perk_shield_up"); break;
			case RiftConfig.PERK_TYPE.LEGENDARY_BOSS_ARCADE_PORTAL:
				if (RiftMng.Instance.CurrentRift.PlayerLeaderBonusGlobalAbility != null && RiftMng.Instance.CurrentRift.PlayerLeaderBonusGlobalAbility.Affects == RiftConfig.BONUS_AFFECTS.PLAYER_ARCADE_FIGHT)
					SoundMng.Instance.PlaySFX("rift_perk_arcade");
				else
					SoundMng.Instance.PlaySFX("rift_perk_ld");
				break;
		}
	}
	#region Events callback
	public void OnClick()
	{
		if (isOpponentPerk)
			return;

		RiftScene.Instance.OnPerkClicked(this);
	}

	/// <summary>
	/// Cancels any earlier hover tween so two tweens never drive the child at once, then lifts the
	/// child to z -1 over 0.15 s.
	/// </summary>
	public void OnHover()
	{
		if (isAnimating)
			return;
		if (hoverTweenID > -1)
		{
			LeanTween.cancel(hoverTweenID);
			hoverTweenID = -1;
		}
		hoverTweenID = LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0, 0, -1f), 0.15f).setEase(LeanTweenType.easeOutQuad).uniqueId;
	}

	/// <summary>
	/// Returns the child to z 0 using the same cancel-then-tween pattern as OnHover.
	/// </summary>
	public void OnUnhover()
	{
		if (isAnimating)
			return;
		if (hoverTweenID > -1)
		{
			LeanTween.cancel(hoverTweenID);
			hoverTweenID = -1;
		}
		hoverTweenID = LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0, 0, 0), 0.15f).setEase(LeanTweenType.easeInQuad).uniqueId;
	}

	/// <summary>
	/// Sets isAnimating before moving, so hover stops reacting, then lifts the child further, to z
	/// -4.
	/// </summary>
	public void OnSelect()
	{
		isAnimating = true;
		if (hoverTweenID > -1)
		{
			LeanTween.cancel(hoverTweenID);
			hoverTweenID = -1;
		}
		if (selectTweenID > -1)
		{
			LeanTween.cancel(selectTweenID);
			selectTweenID = -1;
		}
		selectTweenID = LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0, 0, -4f), 0.15f).setEase(LeanTweenType.easeOutQuad).uniqueId;
	}

	/// <summary>
	/// isAnimating is cleared only in the completion callback, so hover stays disabled until the
	/// child is back at z 0.
	/// </summary>
	public void OnDeselect()
	{
		if (hoverTweenID > -1)
		{
			LeanTween.cancel(hoverTweenID);
			hoverTweenID = -1;
		}
		if (selectTweenID > -1)
		{
			LeanTween.cancel(selectTweenID);
			selectTweenID = -1;
		}
		selectTweenID = LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0, 0, 0), 0.15f).setEase(LeanTweenType.easeInQuad).setOnComplete(()=>{ isAnimating = false; }).uniqueId;
	}

	/// <summary>
	/// LeanTween.cancel(go) stops every tween on the child, including untracked ones, before it
	/// scales up to 1.09 on x and y.
	/// </summary>
	public void BeginDrag()
	{
		isAnimating = true;

		if (hoverTweenID > -1)
		{
			LeanTween.cancel(hoverTweenID);
			hoverTweenID = -1;
		}
		if (selectTweenID > -1)
		{
			LeanTween.cancel(selectTweenID);
			selectTweenID = -1;
		}
		GameObject go = transform.GetChild(0).gameObject;
		LeanTween.cancel(go);

		LeanTween.scale(go, new Vector3(1.09f, 1.09f, 1), 0.12f)
			.setEase(LeanTweenType.easeOutQuad);
	}

	/// <summary>
	/// Converts the point on the drag plane into this transform's local space and pins z to -6 so
	/// the card floats in front. Each call overwrites the position and sets the tilt as a rotation
	/// about z.
	/// </summary>
	public void UpdateDrag(Vector3 planeWorldPos, float tiltDeg)
	{
		Vector3 local = transform.InverseTransformPoint(planeWorldPos);
		local.z = -6f;
		transform.GetChild(0).localPosition = local;

		transform.GetChild(0).localRotation = Quaternion.Euler(0f, 0f, tiltDeg);
	}

	/// <summary>
	/// Position, rotation and scale tween back to their rest values. isAnimating is cleared when
	/// the scale tween finishes.
	/// </summary>
	public void CancelDrag()
	{
		GameObject go = transform.GetChild(0).gameObject;
		LeanTween.cancel(go);

		LeanTween.moveLocal(go, Vector3.zero, 0.18f)
			.setEase(LeanTweenType.easeOutQuad);

		LeanTween.rotateLocal(go, Vector3.zero, 0.15f)
			.setEase(LeanTweenType.easeOutQuad);

		LeanTween.scale(go, Vector3.one, 0.15f)
			.setOnComplete(() => { isAnimating = false; });
	}

	/// <summary>
	/// Leaves isAnimating set, so hover stays off after the perk leaves.
	/// </summary>
	public void OnExitArena()
	{
		isAnimating = true;
		if (hoverTweenID > -1)
		{
			LeanTween.cancel(hoverTweenID);
			hoverTweenID = -1;
		}
		if (selectTweenID > -1)
		{
			LeanTween.cancel(selectTweenID);
			selectTweenID = -1;
		}

		// A random delay of 0 to 0.5 s staggers the perks. The this == null checks skip callbacks
		// that fire after the object has been destroyed. The child moves to z 1.5 and, 0.13 s
		// later, shrinks to zero over 0.2 s.
		LeanTween.delayedCall(Random.Range(0f,0.5f), () => {
			if (this == null)
				return;

			SpawnPortalEffect();

			// Zoom into portal
			LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0, 0, 1.5f), 0.33f).setEase(LeanTweenType.easeOutQuad);
			LeanTween.delayedCall(0.13f, () => {
				if (this == null)
					return;
				LeanTween.scale(transform.GetChild(0).gameObject, Vector3.zero, 0.2f);
			});
		});
	}

	public void OnEnterArena()
	{

		isAnimating = true;
		if (hoverTweenID > -1)
		{
			LeanTween.cancel(hoverTweenID);
			hoverTweenID = -1;
		}
		if (selectTweenID > -1)
		{
			LeanTween.cancel(selectTweenID);
			selectTweenID = -1;
		}

        // Start in the same "portal exit" pose as OnExitArena
        this.transform.GetChild(0).localPosition = new Vector3(0, 0, 1.5f);
        this.transform.GetChild(0).localScale = new Vector3(0f, 0f, 0f);
        // Tilted back 90 degrees on x, which the rotate tween later undoes.
        this.transform.GetChild(0).localRotation = Quaternion.Euler(new Vector3(-90f, 0f, 0f));

		// After a random 0 to 0.5 s delay and a further 0.2 s, the child grows to full scale while
		// rushing to z -10 over 0.5 s. It then straightens and settles at z 0 with an overshooting
		// ease over 0.75 s before isAnimating is cleared.
		LeanTween.delayedCall(Random.Range(0f, 0.5f), () => {
			if (this == null)
				return;

			SpawnPortalEffect();

			LeanTween.delayedCall(0.2f, () => {
				if (this == null)
					return;

				LeanTween.scale(transform.GetChild(0).gameObject, Vector3.one, 0.2f);
				LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0, 0, -10f), 0.5f).setEase(LeanTweenType.easeInOutQuad)
					.setOnComplete(() => {
						if (this == null)
							return;

						LeanTween.rotateLocal(transform.GetChild(0).gameObject, Vector3.zero, 0.2f);
						LeanTween.moveLocal(transform.GetChild(0).gameObject, new Vector3(0, 0, 0), 0.75f)
							.setEase(LeanTweenType.easeInOutBack)
							.setOnComplete(() => { isAnimating = false; });
					});
			});
		});
    }

    private void SpawnPortalEffect()
	{
		SoundMng.Instance.PlaySFX(isOpponentPerk ? "rift_vortex_opponent" : "rift_vortex");

		// Ask the HUD to mask this area with a glitch; higher rarities get a larger radius.
		if (NewUI.RiftHud.Current != null)
		{
			// Only a player perk of rarity 4 or 5 gets the larger radius: 180 instead of 140.
			bool heavy = !isOpponentPerk && perk != null && (perk.Rarity == 4 || perk.Rarity == 5);
			NewUI.RiftHud.Current.ShowGlitchAt(transform.position, heavy ? 180f : 140f);
		}
	}
	#endregion
}
