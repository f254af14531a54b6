/*
 * Sets up the visual and audio state for a fight that is starting or being re-entered, reading
 * everything from BattleMng.Instance.CurrentBattle and writing it onto BattleScene.Instance and
 * its HUD pieces. Process is the single entry point: it clears the previous fight's HUD state,
 * runs player, card, arena and timer setup in that order, and then schedules three delayed steps.
 * Card dealing and the start-of-fight ability effects are chained through LeanTween callbacks, so
 * much of the work happens after Process returns. Each delayed step first checks that the same
 * fight still owns the scene.
 */
using UnityEngine;
using System.Collections.Generic;
using static BattleConfig;
using static AbilitiesConfig;
using static MissionsConfig;
using UnityEngine.UI;
using static ModesConfig;
using static TrainingMatchesConfig;
using static SeasonsConfig;
using static WeatherConfig;
using NewUI;

public class InitBattleHandler  {
    const float DealStart = 0.5f;   // delay before the first dealt card
    const float DealStep = 0.075f;   // stagger between cards, O1-P1-O2-P2-...

    /// <summary>
    /// Dialogs are fetched asynchronously and assigned only when the callback fires. The delayed
    /// steps then run 1.6 s after the call (load feedback), 2.0 s after (leader blocks and random
    /// abilities) and 2.5 s after (round or result).
    /// </summary>
    public static void Process() {
        // previous fight's result state on the new HUD
        if (FightHud.Current != null) { FightHud.Current.HideResult(); FightHud.Current.HideWaiting(); }
        if (FightFXsUI.Instance != null) FightFXsUI.Instance.ResetCombatFxState();
        NewRoundBattleHandler.ResetTutorialDialogsRound();

        InitPlayers();
        InitCards();
        InitArena();
        InitRoundTimer();

        if(BattleMng.Instance.CurrentBattle.BattleRuleID != ModesConfig.TUTORIAL) {
			if(SettingsMng.Instance.CurrentCharacterDialogsIndex>0) {
				FightDialogsHandler.GetDialogsForBattle((List<CharacterDialogue> dialogs)=> {
					BattleScene.Instance.Dialogs = dialogs;
				});
			}
		}

        // every delayed step checks the fight is still the one that started
        Battle battle = BattleMng.Instance.CurrentBattle;
        BattleScene scene = BattleScene.Instance;
        LeanTween.delayedCall(1.6f, () => {
            if(!IsSameFight(battle, scene)) return;
            if(FightFXsUI.Instance!=null) FightFXsUI.Instance.ShowCombatLoadFeedbacks();
        });
		LeanTween.delayedCall(2.0f, () => {
            if(!IsSameFight(battle, scene)) return;
            CheckOnInitAbilities();
		});
        LeanTween.delayedCall(2.5f, () => {
            if(!IsSameFight(battle, scene)) return;
            // Any status other than NEW_ROUND goes straight to the result flow.
            if(BattleMng.Instance.CurrentBattle.GameStatus==GAMESTATUS.NEW_ROUND) {
                BattleScene.Instance.OnNewRound();
            } else {
                BattleScene.Instance.OnResult();
            }
        });
    }

    // true while the same Battle owns the (still alive) BattleScene
    static bool IsSameFight (Battle battle, BattleScene scene) {
        return battle != null && scene != null
            && BattleScene.Instance == scene
            && BattleMng.Instance != null
            && BattleMng.Instance.CurrentBattle == battle;
    }

    // starts the round timer while a round is running
    static void InitRoundTimer() {
        Battle battle = BattleMng.Instance.CurrentBattle;
        // The timer starts only while a round is running, using the seconds left that the battle
        // reports.
        if(battle==null || battle.GameStatus!=GAMESTATUS.NEW_ROUND || BattleScene.Instance==null) return;
        BattleScene.Instance.TimerUI.LaunchTimer(battle.RoundSecondsLeft);
    }

    static void InitArena () {
		// The EFC ambience follows the local player's league. A league outside 0 to 6 matches no
		// case, so the current ambience is neither replaced nor stopped. Other rule modes stop the
		// ambience.
		if(BattleMng.Instance.CurrentBattle.BattleRuleID==EFC) {
			switch(PlayerMng.Instance.Player.EFCleague) {
				case 0: SoundMng.Instance.PlayAmbience("fight_ambience_dark_corner", true); break;
				case 1: SoundMng.Instance.PlayAmbience("fight_ambience_dark_corner", true); break;
				case 2: SoundMng.Instance.PlayAmbience("fight_ambience_chocomuscle_ring", true); break;
				case 3: SoundMng.Instance.PlayAmbience("fight_ambience_danger_zone", true); break;
				case 4: SoundMng.Instance.PlayAmbience("fight_ambience_efc_tower", true); break;
				case 5: SoundMng.Instance.PlayAmbience("fight_ambience_polit_arena", true); break;
				case 6: SoundMng.Instance.PlayAmbience("fight_ambience_z_palace", true); break;
			}
        } else {
            SoundMng.Instance.StopAmbience();
        }
        // The background comes from the clan that ClanBgID selects. It is tinted for the time of
        // day before being stretched to fit the screen.
        BattleScene.Instance.Background.sprite = ClansMng.Instance.GetClanBackground(ClansMng.Instance.GetClan(BattleMng.Instance.CurrentBattle.ClanBgID));
        BattleScene.Instance.ApplyDaytimeTint();
        BattleScene.Instance.StretchBackgroundToScreen();
        ShowWeather();
        FightFXsUI.Instance.ArenaLightsOff();
	}

    public static void ShowWeather() {
        // All weather objects are hidden first, so at most one stays active after the call.
        HideWeather();
        if(BattleMng.Instance.CurrentBattle.BattleWeather==null) {
            BattleScene.Instance.SetWeatherButton(false);
            return;
        }
        // The visual effect depends on the weather setting, but the sound below and the weather
        // button do not.
        if(SettingsMng.Instance.CurrentFightWeatherIndex>0 && BattleMng.Instance.CurrentBattle.BattleWeather.ID!=WEATHER.NONE) {
            // The enum value minus 2 indexes Weathers, so enum value 2 maps to slot 0. This
            // requires Weathers to be ordered to match the enum.
            BattleScene.Instance.Weathers[(int)BattleMng.Instance.CurrentBattle.BattleWeather.ID-2].SetActive(true);
        }
        BattleScene.Instance.SetWeatherButton(true);
        switch(BattleMng.Instance.CurrentBattle.BattleWeather.ID) {
            case WEATHER.RAIN: case WEATHER.UNSTABLE_WEATHER: SoundMng.Instance.PlayWeather("weather_rain", true); break;
            case WEATHER.MAGNETIC_STORM: SoundMng.Instance.PlayWeather("weather_magneticstorm", true); break;
            case WEATHER.BLIZZARD: SoundMng.Instance.PlayWeather("weather_blizzard", true); break;
            case WEATHER.RADIOACTIVE_CLOUD: SoundMng.Instance.PlayWeather("weather_radioactivecloud", true); break;
            case WEATHER.CYCLONE: SoundMng.Instance.PlayWeather("weather_cyclone", true); break;
            case WEATHER.TORNADO: SoundMng.Instance.PlayWeather("weather_tornado", true); break;
            case WEATHER.FULL_MOON: SoundMng.Instance.PlayWeather("weather_fullmoon", true); break;
		}
    }

    public static void HideWeather () {
        foreach(GameObject go in BattleScene.Instance.Weathers) {
            go.SetActive(false);
        }
    }

	static void InitPlayers () {
		// The sides are assigned before Refresh so that each panel refreshes as the correct side.
		BattleScene.Instance.PlayerInBattleUI.IsPlayer = true;
		BattleScene.Instance.OpponentInBattleUI.IsPlayer = false;

        BattleScene.Instance.PlayerInBattleUI.Refresh();
		BattleScene.Instance.PlayerInBattleUI.AnimateEntry();
        BattleScene.Instance.OpponentInBattleUI.Refresh();
		BattleScene.Instance.OpponentInBattleUI.AnimateEntry();

		// Only team effects addressed to this side's own ID count. Each matching effect overwrites
		// life or pillz rather than adding to it, so the last match wins. For example, a DECREASE
		// of 3 on LIFE_AND_PILLZ gives -3 to both.
		if(BattleMng.Instance.CurrentBattle.Player.TeamBattleEffects!=null) {
			int life = 0;
			int pillz = 0;
			foreach(var TB in BattleMng.Instance.CurrentBattle.Player.TeamBattleEffects) {
				if(TB.ToPlayerID==BattleMng.Instance.CurrentBattle.Player.ID) {
					bool minus = TB.AttributeAction==ATTRIBUTE_ACTION.DECREASE;
					if(TB.AttributeAffected==ATTRIBUTE_AFFECTED.LIFE || TB.AttributeAffected==ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ) {
						life = minus ? -1*TB.Quantity : TB.Quantity;
					}
					if(TB.AttributeAffected==ATTRIBUTE_AFFECTED.PILLZ || TB.AttributeAffected==ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ) {
						pillz = minus ? -1*TB.Quantity : TB.Quantity;
					}
				}
			}
			BattleScene.Instance.PlayerInBattleUI.AddLife(life);
			BattleScene.Instance.PlayerInBattleUI.AddPillz(pillz);
		}
		if(BattleMng.Instance.CurrentBattle.Opponent.TeamBattleEffects!=null) {
			int life = 0;
			int pillz = 0;
			foreach(var TB in BattleMng.Instance.CurrentBattle.Opponent.TeamBattleEffects) {
				if(TB.ToPlayerID==BattleMng.Instance.CurrentBattle.Opponent.ID) {
					bool minus = TB.AttributeAction==ATTRIBUTE_ACTION.DECREASE;
					if(TB.AttributeAffected==ATTRIBUTE_AFFECTED.LIFE || TB.AttributeAffected==ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ) {
						life = minus ? -1*TB.Quantity : TB.Quantity;
					}
					if(TB.AttributeAffected==ATTRIBUTE_AFFECTED.PILLZ || TB.AttributeAffected==ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ) {
						pillz = minus ? -1*TB.Quantity : TB.Quantity;
					}
				}
			}
			BattleScene.Instance.OpponentInBattleUI.AddLife(life);
			BattleScene.Instance.OpponentInBattleUI.AddPillz(pillz);
		}

		// When the fight's Player is the local account, the panel shows the teammate; otherwise it
		// shows the team's player entry. The second argument is the opposing team's spectator for
		// the current opponent.
		if(BattleMng.Instance.CurrentBattle.IsTeamBattle && TeamBattleMng.Instance.CurrentTeam != null && TeamBattleMng.Instance.CurrentTeam.TeamBattle != null) {
			BattleScene.Instance.TeamMateInBattleUI.Show(BattleMng.Instance.CurrentBattle.Player.ID==PlayerMng.Instance.Player.ID ? TeamBattleMng.Instance.CurrentTeam.TeamBattle.GetTeamMateInTeamBattle() : TeamBattleMng.Instance.CurrentTeam.TeamBattle.GetPlayerInTeamBattle(), TeamBattleMng.Instance.CurrentTeam.TeamBattle.GetOpponentTeamSpectator(BattleMng.Instance.CurrentBattle.Opponent.ID));
		} else {
			BattleScene.Instance.TeamMateInBattleUI.Hide();
		}
	}

	static void InitCards () {
        // one CardTilt per card, shared base for the motion spring
        foreach(CardPrefab CP in BattleScene.Instance.PlayerCards) {
            if(CP!=null && CP.GetComponent<CardTilt>()==null) CP.gameObject.AddComponent<CardTilt>();
        }
        foreach(CardPrefab CP in BattleScene.Instance.OpponentCards) {
            if(CP!=null && CP.GetComponent<CardTilt>()==null) CP.gameObject.AddComponent<CardTilt>();
        }

		int index = 0;
		foreach(CardPrefab CP in BattleScene.Instance.PlayerCards) {
			// Cards take characters by slot order, so CharacterList must have at least as many
			// entries as there are card slots.
			CP.SetCard(BattleMng.Instance.CurrentBattle.Player.CharacterList[index], 0, "");
			CP.EnableStickerz(BattleMng.Instance.CurrentBattle.Player);
			CP.OnClickCb = BattleScene.Instance.OnCardClicked;
			// With random abilities, a card starts on its base ability; CheckOnInitAbilities
			// switches it to its fight ability about 2 s later.
			if(AbilityFeedbackHandler.HasRandomAbilities(BattleMng.Instance.CurrentBattle.Player)) {
				CP.ForceBaseAbility();
			}
			AnimateCardInit(CP, false, DealDelay(index, false));
            index++;
		}
		index = 0;
		foreach(CardPrefab CP in BattleScene.Instance.OpponentCards) {
			CP.SetCard(BattleMng.Instance.CurrentBattle.Opponent.CharacterList[index], 0, "");
			CP.EnableStickerz(BattleMng.Instance.CurrentBattle.Opponent);
			CP.OnClickCb = BattleScene.Instance.OnCardClicked;
		    if(AbilityFeedbackHandler.HasRandomAbilities(BattleMng.Instance.CurrentBattle.Opponent)) {
				CP.ForceBaseAbility();
			}
            AnimateCardInit(CP, true, DealDelay(index, true));
            index++;
		}
	}

    // dealt slot order O1, P1, O2, P2...
    static float DealDelay (int index, bool isOpponent) {
        // Player and opponent slots interleave. Opponent 0 deals at 0.5 s, player 0 at 0.575 s,
        // opponent 1 at 0.65 s and player 1 at 0.725 s.
        return DealStart + (index*2 + (isOpponent ? 0 : 1)) * DealStep;
    }

    static void AnimateCardInit (CardPrefab cP, bool isOpponent, float delay) {
        // The spring deal is used only when the new sequence is enabled and the card has a parent,
        // because BelowScreen projects relative to that parent.
        if (VersusBattleHandler.NewSequenceEnabled && cP.transform.parent != null) {
            DealCard(cP, isOpponent, delay);
            return;
        }
		// In the fallback path the card starts 300 units below (player) or above (opponent) its
		// slot. Hover motion is disabled until the slide finishes.
		cP.transform.localPosition = new Vector3(0, isOpponent ? 300 : -300, 0);
		cP.GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(false, true);
		cP.GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(false, true);
        // This adds a side offset on top of the deal delay, so opponent 0 slides at 1.4 s and
        // player 0 at 1.075 s.
        LeanTween.delayedCall((isOpponent ? 0.9f : 0.5f) + delay, () => {
            if(cP==null) return;
			LeanTween.delayedCall(0.25f, () => { SoundMng.Instance.PlaySFXAny("card", "battle_card_set"); });
            // A random tilt of up to 5 degrees plays once and ping-pongs back during the 0.6 s
            // slide.
            LeanTween.rotateLocal(cP.gameObject, new Vector3(0, 0, Random.Range(-5f, 5f)), 0.2f).setEase(LeanTweenType.easeInOutSine).setLoopPingPong(1).setDelay(0.2f);
            LeanTween.moveLocal(cP.gameObject, Vector3.zero, 0.6f).setEase(CustomCurvesMng.Instance.CardSlide).setOnComplete(()=> {
                if(cP==null) return;
				cP.GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(true, true);
				cP.GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(true, true);
				// The position is snapped to zero after the tween so that any easing residue is
				// cleared before hover resumes.
				cP.transform.localPosition = Vector3.zero;
			});
            LeanTween.delayedCall(1f, () => { if(cP==null) return; cP.ShowImmortalInfos(); });
        });
	}

    // Off-screen start position: the ray through a point below the screen's
    // lower edge, projected onto the arena plane.
    static Vector3 BelowScreen (CardPrefab cP) {
        Camera cam = Camera.main;
        Transform arena = cP.transform.parent;
        // Without a main camera, or when the ray misses the plane, the start falls back to 300
        // units below the slot.
        if(cam==null) return new Vector3(0, -300, 0);
        Vector3 screen = cam.WorldToScreenPoint(arena.position);
        // The screen point is horizontally in line with the slot and sits 30% of the screen height
        // below the bottom edge.
        Ray ray = cam.ScreenPointToRay(new Vector3(screen.x, -Screen.height*0.3f, 0f));
        Plane arenaPlane = new Plane(-cam.transform.forward, arena.position);
        float dist;
        if(!arenaPlane.Raycast(ray, out dist)) return new Vector3(0, -300, 0);
        // The hit point is converted to the parent's local space, because the card is positioned
        // with localPosition.
        return arena.InverseTransformPoint(ray.GetPoint(dist));
    }

    // Throws the card from below the screen into its slot with a spring.
    static void DealCard (CardPrefab cP, bool isOpponent, float delay) {
        LevitateOnHover lOH = cP.GetComponent<LevitateOnHover>();
        // Hover is turned off until the spring settles, so hover motion does not compete with the
        // throw.
        lOH.SetShouldMoveWhenHovering(false, true);
        lOH.SetShouldRotateWhenHovering(false, true);

        Vector3 start = BelowScreen(cP);
        Vector3 dealtScale = cP.transform.localScale;
        cP.transform.localPosition = start;
        cP.transform.localRotation = Quaternion.identity;
        cP.transform.localScale = dealtScale;
        // Leftover tilt motion from an earlier fight is cleared before the card is placed at its
        // start.
        cP.GetComponent<CardTilt>()?.ResetMotion();
        // These delayed calls are tied to the card's GameObject, and the null checks skip the work
        // if the card has been destroyed.
        LeanTween.delayedCall(cP.gameObject, delay, () => {
            if(cP==null) return;
            SoundMng.Instance.PlaySFXAny("card", "battle_card_set");
            // A random factor of 0.85 to 1.15 scales both the spring's first parameter and the
            // launch velocity, so each card lands slightly differently.
            float throwScale = Random.Range(0.85f, 1.15f);
            // initial velocity of the throw points back towards the slot
            CardSpring.Get(cP.gameObject).Position(Vector3.zero, 3f*throwScale, 0.62f,
                                                   start, -start * 3.2f * throwScale)
                .OnSettled = () => {
                    if(cP==null) return;
                    lOH.SetShouldMoveWhenHovering(true, true);
                    lOH.SetShouldRotateWhenHovering(true, true);
                };
            LeanTween.delayedCall(cP.gameObject, 1f, () => { if(cP==null) return; cP.ShowImmortalInfos(); });
        });
    }
	
	/// <summary>
	/// A card whose clan codename is "leader" has its ability blocked, with a shine, when its side
	/// holds more than one card of that clan.
	/// </summary>
	static void CheckOnInitAbilities () {
		foreach(CardPrefab CP in BattleScene.Instance.PlayerCards) {
			if(CP.Card.Clan!=null) {
				if(CP.Card.Clan.GetCodename().Equals("leader") && BattleMng.Instance.CurrentBattle.Player.HowManyOfClan(CP.Card.Clan)>1) {
					FightFXsUI.Instance.Shine(CP, FightFXsUI.CardPart.Ability);
					CP.BlockAbility();
				}
			}
		}
		foreach(CardPrefab CP in BattleScene.Instance.OpponentCards) {
			if(CP.Card.Clan!=null) {
				if(CP.Card.Clan.GetCodename().Equals("leader") && BattleMng.Instance.CurrentBattle.Opponent.HowManyOfClan(CP.Card.Clan)>1) {
					FightFXsUI.Instance.Shine(CP, FightFXsUI.CardPart.Ability);
					CP.BlockAbility();
				}
			}
		}

		// Only the first RANDOM_ABILITIES card on each side triggers the sequence; the break stops
		// any later ones.
		if(AbilityFeedbackHandler.HasRandomAbilities(BattleMng.Instance.CurrentBattle.Player)) {
			foreach(CardPrefab cP in BattleScene.Instance.PlayerCards) {
				if(cP.CardInBattle.Ability.AbilityData.SpecialAction==SPECIAL_ACTION.RANDOM_ABILITIES) {
					cP.ForceFightAbility();
					if(FightHud.SuspenseEnabled && FightHud.Enabled && FightHud.Current != null) FightHud.Current.FxStamp(true, T._("Random!"), StampColor.Blue);
					// The card lifts to z -10 over 0.2 s and drops back over 0.1 s. The arena then
					// shakes and the switch spreads to the rest of the hand.
					LeanTween.moveLocalZ(cP.gameObject, -10, 0.2f).setEase(LeanTweenType.easeInOutSine).setOnComplete(()=> {
						LeanTween.moveLocalZ(cP.gameObject, 0, 0.1f).setEase(LeanTweenType.easeInOutSine).setOnComplete(()=> {
							((BattleScene.Instance.ArenaLayout.GetComponentInParent<ShakeThis>())).Shake(0.1f, 0.2f);
							foreach(CardPrefab _cP in BattleScene.Instance.PlayerCards) {
								// The triggering card was already switched above; the other
								// random-ability cards switch here, the rest only after their
								// hazard effect, 0.25 s later.
								if(_cP.CardInBattle.Ability.AbilityData.SpecialAction!=SPECIAL_ACTION.RANDOM_ABILITIES) {
									LeanTween.moveLocalZ(_cP.gameObject, -10, 0.2f).setEase(LeanTweenType.easeInOutSine).setOnComplete(()=> {
										_cP.PlayHazardEffect();
										LeanTween.delayedCall(0.25f,()=> {
											_cP.ForceFightAbility();
											LeanTween.moveLocalZ(_cP.gameObject, 0, 0.2f).setEase(LeanTweenType.easeInOutSine);
										});
									});
								} else {
									// Cards with random abilities, including the triggering one
									// already switched above, switch at once.
									_cP.ForceFightAbility();
								}
							}
						});
					});
					break;
				}
			}
		}
		// The opponent's sequence mirrors the player's; the stamp's false argument marks the
		// opponent side.
		if(AbilityFeedbackHandler.HasRandomAbilities(BattleMng.Instance.CurrentBattle.Opponent)) {
			foreach(CardPrefab cP in BattleScene.Instance.OpponentCards) {
				if(cP.CardInBattle.Ability.AbilityData.SpecialAction==SPECIAL_ACTION.RANDOM_ABILITIES) {
					cP.ForceFightAbility();
					if(FightHud.SuspenseEnabled && FightHud.Enabled && FightHud.Current != null) FightHud.Current.FxStamp(false, T._("Random!"), StampColor.Blue);
					LeanTween.moveLocalZ(cP.gameObject, -10, 0.2f).setEase(LeanTweenType.easeInOutSine).setOnComplete(()=> {
						LeanTween.moveLocalZ(cP.gameObject, 0, 0.1f).setEase(LeanTweenType.easeInOutSine).setOnComplete(()=> {
							((BattleScene.Instance.ArenaLayout.GetComponentInParent<ShakeThis>())).Shake(0.1f, 0.2f);
							foreach(CardPrefab _cP in BattleScene.Instance.OpponentCards) {
								// Cards without random abilities lift, play the hazard effect and
								// switch after 0.25 s, as on the player side.
								if(_cP.CardInBattle.Ability.AbilityData.SpecialAction!=SPECIAL_ACTION.RANDOM_ABILITIES) {
									LeanTween.moveLocalZ(_cP.gameObject, -10, 0.2f).setEase(LeanTweenType.easeInOutSine).setOnComplete(()=> {
										_cP.PlayHazardEffect();
										LeanTween.delayedCall(0.25f,()=> {
											_cP.ForceFightAbility();
											LeanTween.moveLocalZ(_cP.gameObject, 0, 0.2f).setEase(LeanTweenType.easeInOutSine);
										});
									});
								} else {
									_cP.ForceFightAbility();
								}
							}
						});
					});
					break;
				}
			}
		}
	}
}
