using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

public class PlayerInRiftUI : MonoBehaviour
	{
		private int oldLives;
		private int oldShield;

		/// <summary>The life the Rift HUD bar is currently drawing.</summary>
		public int UITKDisplayLife { get; private set; } = -1;
		/// <summary>The life bar maximum the Rift HUD is currently drawing.</summary>
		public int UITKDisplayMax { get; private set; } = 1;

		/// <summary>Refreshes the player's Rift life / shield display from the current Rift state.</summary>
		public void RefreshPlayerInfos()
		{
			// Despite the name, this holds the life to display, raised by the value of a MASTER
			// perk from the last opponent.
			int damages = RiftMng.Instance.CurrentRift.PlayerLives;
			if (RiftMng.Instance.CurrentRift.LastOpponentPerk != null && RiftMng.Instance.CurrentRift.LastOpponentPerk.ID == (int)RiftConfig.PERK.MASTER)
			{
				damages += RiftMng.Instance.CurrentRift.LastOpponentPerk.Value;
			}
			// Becomes the life that HitPlayer subtracts from.
			oldLives = damages;
			UITKDisplayLife = damages;
			UITKDisplayMax = RiftMng.Instance.CurrentRift.PlayerMaxLives;
			// Only shield gains show floating text here, since HitPlayer shows the losses. The
			// first call measures against 0.
			int diffShield = RiftMng.Instance.CurrentRift.PlayerShield - oldShield;
			if (diffShield > 0)
			{
				RiftFXsUI.Instance.SpawnShieldText("+" + diffShield, true, RiftFXsUI.TEXT_COLOR.INCREASE, true);
			}
			oldShield = RiftMng.Instance.CurrentRift.PlayerShield;
		}

		/// <summary>Applies incoming Rift damage to the player's shield then life.</summary>
		public void HitPlayer(int damages, bool ignoreShield = false)
		{
			// Works on cached values. The shield absorbs damage first and the rest goes to life.
			// Example: shield 5, damage 8 shows "-5" on the shield and "-3" on life.
			int dbgShield = oldShield;
			int dbgLives = oldLives;

			if (dbgShield > 0 && !ignoreShield)
			{
				SoundMng.Instance.PlaySFX("rift_hit_shield");
				// Damage equal to the shield empties it and leaves 0 damage, so no life text
				// appears.
				if (dbgShield > damages)
				{
					dbgShield -= damages;
					RiftFXsUI.Instance.SpawnShieldText("-" + damages, true, RiftFXsUI.TEXT_COLOR.HIT_LIFE, false);
					oldShield = dbgShield;
					return;
				}

				damages -= dbgShield;
				RiftFXsUI.Instance.SpawnShieldText("-" + dbgShield, true, RiftFXsUI.TEXT_COLOR.HIT_LIFE, false);
				oldShield = 0;
			}
			else
			{
				SoundMng.Instance.PlaySFX("rift_hit_lifeonly");
			}

			if (damages > 0)
			{
				dbgLives -= damages;
				// Displayed life never drops below 0.
				if (dbgLives < 0)
				{
					dbgLives = 0;
				}

				RiftFXsUI.Instance.SpawnBarText("-" + damages, true, RiftFXsUI.TEXT_COLOR.HIT_LIFE, false);
				UITKDisplayLife = dbgLives;
				UITKDisplayMax = RiftMng.Instance.CurrentRift.PlayerMaxLives;
			}
		}

		/// <summary>World position of the Rift HUD player life bar.</summary>
		public Vector3 GetLifeBarWorldPos()
		{
			// Fixed fallback position used while no Rift HUD exists.
			return NewUI.RiftHud.Current != null ? NewUI.RiftHud.Current.BarWorld3D(true) : new Vector3(0f, 0f, 20f);
		}

		/// <summary>Bumps the player's Rift life bar in the Rift HUD.</summary>
		public void BounceLife() { if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.BumpLife(true); }
	}
