/*
 * Plays the game's audio through five serialized AudioSources (one-shot effects, ambience,
 * weather, music and a pack-opening source) and looks clips up by name in a SoundDB. A '*' in a
 * requested name turns the exact match into a substring match, and one clip is then picked at
 * random. The static Instance, set on construction, gives other code the single manager. While the
 * battle scene is open, PlaySFX and its repeaters are muted unless the sound is a fight or emote
 * sound, and the fight variants skip that filter. Ambience, weather and music each keep a current
 * name, a LeanTween fade id (-1 when idle) and a fade direction, which every play, stop and volume
 * call reads and updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SoundMng : MonoBehaviour
{
    public static SoundMng Instance;
    [SerializeField] private AudioSource sfxSource;
    [SerializeField] private AudioSource ambiencesSource;
    [SerializeField] private AudioSource packOpeningSource;
    [SerializeField] private AudioSource weathersSource;
    [SerializeField] private AudioSource musicsSource;
    [SerializeField] private SoundDB soundDB;
    /// <summary>
    /// Only stored and exposed through the property below; nothing in this class reads or sets it.
    /// </summary>
    private bool hasPlayedWelcomeMusic;

    public bool HasPlayedWelcomeMusic
    {
        get => hasPlayedWelcomeMusic;
        set => hasPlayedWelcomeMusic = value;
    }

    public SoundMng()
    {
        Instance = this;
    }

    // Sounds still heard while the battle scene is open (together with the emote sounds).
    private static readonly HashSet<string> FightSounds = new() {
        "round_start","round_launch1","round_launch2","round_launch3","round_won","round_lost",
        "card","battle_card_set","battle_won","battle_lost","battle_draw","battle_timeup2",
        "timer_low","timer_5seconds","battle_spawning_pillz","battle_player_card","battle_opponent_card",
        "battle_button_play_card","battle_button_pillz","fight_overdose","fight_piment_fury",
        "teambattles_vs","round_hit1","round_hit2","round_hit3","round_sureshot_hit",
        "round_last_damage_on_opponent"
    };
    /// <summary>
    /// Filled on first use by SilentInFight with every non-empty emote SFX name, then reused; being
    /// static, it is shared by all instances.
    /// </summary>
    private static HashSet<string> emoteSounds;

    /// <summary>
    /// Returns true only when the battle scene is open, the name is non-empty, it is not in
    /// FightSounds, it does not start with "fight_fury_" and it is not an emote sound. Outside
    /// battle it returns false without building the emote set.
    /// </summary>
    private static bool SilentInFight(string name)
    {
        if (!BattleMng.Presentation.SceneOpen || string.IsNullOrEmpty(name)) return false;
        if (FightSounds.Contains(name) || name.StartsWith("fight_fury_")) return false;
        if (emoteSounds == null)
        {
            emoteSounds = new HashSet<string>();
            foreach (EmotesConfig.EMOTE e in Enum.GetValues(typeof(EmotesConfig.EMOTE)))
            {
                string sfx = EmotesConfig.GetEmoteSFXName(e);
                if (!string.IsNullOrEmpty(sfx)) emoteSounds.Add(sfx);
            }
        }
        return !emoteSounds.Contains(name);
    }

    /// <summary>
    /// The speed argument is not passed on; only the fight filter and the name lookup apply.
    /// </summary>
    public void PlaySFX(string name, float speed=1)
    {
        if (SilentInFight(name)) return;
        PlayNamed(name, 1f);
    }

    // Battle/fight cues: same lookup on the SFX source, never silenced in fight.
    public void PlayFightSFX(string name)
    {
        PlayNamed(name, 1f);
    }

    /// Battle cue scaled by a 0..1 factor.
    public void PlayFightSFXScaled(string name, float volumeScale)
    {
        PlayNamed(name, Mathf.Clamp01(volumeScale));
    }

    /// <summary>
    /// Plays at most one clip on the shared SFX source as a one-shot, so overlapping calls layer
    /// instead of cutting each other off.
    /// </summary>
    private void PlayNamed(string name, float volumeScale)
    {
        if (string.IsNullOrEmpty(name)) return;
        // The '*' is stripped from anywhere in the name and the rest is matched as a substring,
        // not a prefix. For example, "round_launch*" becomes "round_launch", which matches
        // round_launch1, round_launch2 and round_launch3, and each has a one-in-three chance.
        if (name.Contains("*"))
        {
            List<AudioClip> sfxs = new List<AudioClip>();
            foreach (SoundDB.Sound sound in soundDB.GetSFXs())
                if (sound.Name.Contains(name.Replace("*", string.Empty)))
                    sfxs.Add(sound.SoundFile);
            if (sfxs.Count < 1) return;
            sfxSource.PlayOneShot(sfxs[UnityEngine.Random.Range(0, sfxs.Count)], volumeScale);
            return;
        }
        // An exact request plays the first entry with that name and ignores any later duplicates.
        foreach (SoundDB.Sound sound in soundDB.GetSFXs())
        {
            if (sound.Name.Equals(name))
            {
                sfxSource.PlayOneShot(sound.SoundFile, volumeScale);
                break;
            }
        }
    }

    /// One sample picked across all glob patterns together (e.g. hit1|hit2|hit3|sureshot_hit -> any hit).
    public void PlaySFXAny(params string[] names)
    {
        // Returns early only if every pattern would be silenced in fight, so one fight-listed name
        // is enough to let the pick run over all patterns. An empty array also returns here when
        // in fight, because TrueForAll is true for no elements.
        if (names != null && Array.TrueForAll(names, SilentInFight)) return;
        AudioClip clip = PickClipAcross(names);
        if (clip != null) sfxSource.PlayOneShot(clip);
    }

    /// <summary>
    /// Each sound is tested against the patterns in order and added once on its first match, so a
    /// sound that fits two patterns does not get double weight. For example, "round_hit*" plus
    /// "round_sureshot_hit" gives four candidates at 1/4 each.
    /// </summary>
    private AudioClip PickClipAcross(string[] names)
    {
        if (names == null || names.Length < 1) return null;
        List<AudioClip> clips = new List<AudioClip>();
        foreach (SoundDB.Sound sound in soundDB.GetSFXs())
            foreach (string name in names)
            {
                string core = name.Replace("*", string.Empty);
                // Starred patterns match by substring and plain names by equality, so patterns of
                // both kinds can be mixed in one call.
                if (name.Contains("*") ? sound.Name.Contains(core) : sound.Name.Equals(core))
                {
                    clips.Add(sound.SoundFile);
                    break;
                }
            }
        return clips.Count < 1 ? null : clips[UnityEngine.Random.Range(0, clips.Count)];
    }

    /// <summary>
    /// Shared by RepeatSFXAnyTimed and RepeatSFXTimed, so both repeaters hand the same handle to
    /// Coroutines.SecureStart.
    /// </summary>
    private Coroutine repeatSFXCr;
    public void RepeatSFXAnyTimed(float pauseTime, int quantity, params string[] names)
    {
        Coroutines.SecureStart(RepeatSFXAny(names, pauseTime, quantity), ref repeatSFXCr);
    }

    /// <summary>
    /// Waits pauseTime after every play, including the last one. A quantity of zero or less plays
    /// nothing.
    /// </summary>
    private IEnumerator RepeatSFXAny(string[] names, float pauseTime, int quantity)
    {
        for (int i = 0; i < quantity; i++)
        {
            PlaySFXAny(names);
            yield return new WaitForSeconds(pauseTime);
        }
    }

    /// <summary>
    /// Uses Play on a dedicated clip rather than PlayOneShot, so StopStoppableSFX can cut the sound
    /// off. A new request replaces the clip that is playing. This path does not check the fight
    /// filter.
    /// </summary>
    public void PlayStoppableSFX(string name)
    {
        foreach (SoundDB.Sound sound in soundDB.GetSFXs())
        {
            if (sound.Name.Equals(name))
            {
                // The second AudioSource is added to this GameObject on first use and routed to
                // the same mixer group as sfxSource, so effect-level mixer settings apply to it
                // too.
                if (stoppableSfxSource == null)
                {
                    stoppableSfxSource = gameObject.AddComponent<AudioSource>();
                    stoppableSfxSource.outputAudioMixerGroup = sfxSource.outputAudioMixerGroup;
                    stoppableSfxSource.playOnAwake = false;
                }
                // The volume is copied from sfxSource on every play, so a SetSFXVolume change
                // takes effect from the next stoppable sound on.
                stoppableSfxSource.volume = sfxSource.volume;
                stoppableSfxSource.clip = sound.SoundFile;
                stoppableSfxSource.Play();
                break;
            }
        }
    }
    
    public void StopStoppableSFX()
    {
        if (stoppableSfxSource != null)
            stoppableSfxSource.Stop();
    }

    public void SetSFXVolume(float volume)
    {
        sfxSource.volume = volume;
    }
    
    /// <summary>
    /// Null until the first PlayStoppableSFX finds a matching name, which is why StopStoppableSFX
    /// checks for null.
    /// </summary>
    private AudioSource stoppableSfxSource;

    /// <summary>
    /// An empty string means no ambience is active; the fade-out completion and the unfaded stop
    /// both reset it to empty.
    /// </summary>
    private string currentAmbienceName = "";
    private bool isAmbienceFadeIn = false;
    private int ambienceFadeTweenID = -1;

    private string currentWeatherName = "";
    private bool isWeatherFadeIn = false;
    private int weatherFadeTweenID = -1;

    public void PlayAmbience(string name, bool shouldFade=true, float speed=1)
    {
        // A repeated request with the same name, pattern included, is ignored unless that ambience
        // is fading out, so a playing ambience is not restarted.
        if (currentAmbienceName.Equals(name) && (ambienceFadeTweenID == -1 || isAmbienceFadeIn)) return;
        if (name.Contains("*"))
        {
            List<AudioClip> ambiences = new List<AudioClip>();
            foreach (SoundDB.Sound sound in soundDB.GetAmbiences())
            {
                if (sound.Name.Contains(name.Replace("*", string.Empty)))
                    ambiences.Add(sound.SoundFile);
            }

            if (ambiences.Count < 1) return;

            ambiencesSource.clip = ambiences[UnityEngine.Random.Range(0, ambiences.Count)];
            ambiencesSource.Play();
            currentAmbienceName = name;
            // Cancels any fade and sets the settings volume. With shouldFade, the fade-in that
            // follows then ramps from 0 back up to that level.
            StopAmbienceFade();
            if (shouldFade)
                FadeInOutAmbience(true);
        }
        else
        {
            foreach (SoundDB.Sound sound in soundDB.GetAmbiences())
            {
                if (sound.Name.Equals(name))
                {
                    ambiencesSource.clip = sound.SoundFile;
                    ambiencesSource.Play();
                    currentAmbienceName = name;
                    StopAmbienceFade();
                    if (shouldFade)
                        FadeInOutAmbience(true);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// While a fade is running, the argument is not used: the fade is cancelled and restarted in
    /// the same direction from its endpoint, and the restarted fade reads its level from
    /// SettingsMng.
    /// </summary>
    public void SetAmbienceVolume(float volume)
    {
        if (ambienceFadeTweenID != -1)
        {
            LeanTween.cancel(ambienceFadeTweenID);
            ambienceFadeTweenID = -1;
            FadeInOutAmbience(isAmbienceFadeIn);
        }
        else
        {
            ambiencesSource.volume = volume;
        }
    }

    public void StopAmbience(bool shouldFade=true)
    {
        if (!currentAmbienceName.Equals(""))
        {
            if (shouldFade)
            {
                // A fade-out already in progress is left to finish. A fade-in is cancelled first,
                // because FadeInOutAmbience does nothing while an id is set.
                if (ambienceFadeTweenID != -1 && !isAmbienceFadeIn) return;

                LeanTween.cancel(ambienceFadeTweenID);
                ambienceFadeTweenID = -1;

                FadeInOutAmbience(false);

            }
            else
            {
                ambiencesSource.Stop();
                currentAmbienceName = "";
            }
        }
    }

    private void StopAmbienceFade()
    {
        LeanTween.cancel(ambienceFadeTweenID);
        ambienceFadeTweenID = -1;
        ambiencesSource.volume = SettingsMng.Instance.CurrentAmbienceVolumePercent / 100f;
    }

    /// <summary>
    /// Each fade lasts 1 second. For example, with the ambience setting at 80, fade-in tweens the
    /// volume from 0 to 0.8 and fade-out from 0.8 to 0.
    /// </summary>
    private void FadeInOutAmbience(bool isFadeIn)
    {
        // Allows only one ambience tween at a time, so callers must cancel and reset the id before
        // asking for a new direction.
        if (ambienceFadeTweenID != -1) return;

        if (isFadeIn)
        {
            isAmbienceFadeIn = true;
            ambienceFadeTweenID = LeanTween.value(gameObject, (float value) =>
            {
                ambiencesSource.volume = value;
            }, 0f, SettingsMng.Instance.CurrentAmbienceVolumePercent / 100f, 1f).setOnComplete(() =>
            {
                ambienceFadeTweenID = -1;
            }).uniqueId;
        }
        else
        {
            isAmbienceFadeIn = false;
            ambienceFadeTweenID = LeanTween.value(gameObject, (float value) =>
            {
                ambiencesSource.volume = value;
            }, SettingsMng.Instance.CurrentAmbienceVolumePercent / 100f, 0f, 1f).setOnComplete(() =>
            {
                ambienceFadeTweenID = -1;
                ambiencesSource.Stop();
                currentAmbienceName = "";
            }).uniqueId;
        }
    }

    /// <summary>
    /// Works like PlayAmbience, but on the weather source with its own name, fade id and direction
    /// fields.
    /// </summary>
    public void PlayWeather(string name, bool shouldFade=true, float speed=1)
    {
        if (currentWeatherName.Equals(name) && (weatherFadeTweenID == -1 || isWeatherFadeIn)) return;
        if (name.Contains("*"))
        {
            List<AudioClip> weathers = new List<AudioClip>();
            foreach (SoundDB.Sound sound in soundDB.GetWeathers())
            {
                if (sound.Name.Contains(name.Replace("*", string.Empty)))
                    weathers.Add(sound.SoundFile);
            }

            if (weathers.Count < 1) return;

            weathersSource.clip = weathers[UnityEngine.Random.Range(0, weathers.Count)];
            weathersSource.Play();
            currentWeatherName = name;
            StopWeatherFade();
            if (shouldFade)
                FadeInOutWeather(true);
        }
        else
        {
            foreach (SoundDB.Sound sound in soundDB.GetWeathers())
            {
                if (sound.Name.Equals(name))
                {
                    weathersSource.clip = sound.SoundFile;
                    weathersSource.Play();
                    currentWeatherName = name;
                    StopWeatherFade();
                    if (shouldFade)
                        FadeInOutWeather(true);
                    break;
                }
            }
        }
    }

    public void SetWeatherVolume(float volume)
    {
        if (weatherFadeTweenID != -1)
        {
            LeanTween.cancel(weatherFadeTweenID);
            weatherFadeTweenID = -1;
            FadeInOutWeather(isWeatherFadeIn);
        }
        else
        {
            weathersSource.volume = volume;
        }
    }

    public void StopWeather(bool shouldFade=true)
    {
        if (!currentWeatherName.Equals(""))
        {
            if (shouldFade)
            {
                if (weatherFadeTweenID != -1 && !isWeatherFadeIn) return;

                LeanTween.cancel(weatherFadeTweenID);
                weatherFadeTweenID = -1;

                FadeInOutWeather(false);

            }
            else
            {
                weathersSource.Stop();
                currentWeatherName = "";
            }
        }
    }

    /// <summary>
    /// The weather level comes from the ambience volume setting, the same value used by the weather
    /// fades below.
    /// </summary>
    private void StopWeatherFade()
    {
        LeanTween.cancel(weatherFadeTweenID);
        weatherFadeTweenID = -1;
        weathersSource.volume = SettingsMng.Instance.CurrentAmbienceVolumePercent / 100f;
    }

    private void FadeInOutWeather(bool isFadeIn)
    {
        if (weatherFadeTweenID != -1) return;

        if (isFadeIn)
        {
            isWeatherFadeIn = true;
            weatherFadeTweenID = LeanTween.value(gameObject, (float value) =>
            {
                weathersSource.volume = value;
            }, 0f, SettingsMng.Instance.CurrentAmbienceVolumePercent / 100f, 1f).setOnComplete(() =>
            {
                weatherFadeTweenID = -1;
            }).uniqueId;
        }
        else
        {
            isWeatherFadeIn = false;
            weatherFadeTweenID = LeanTween.value(gameObject, (float value) =>
            {
                weathersSource.volume = value;
            }, SettingsMng.Instance.CurrentAmbienceVolumePercent / 100f, 0f, 1f).setOnComplete(() =>
            {
                weatherFadeTweenID = -1;
                weathersSource.Stop();
                currentWeatherName = "";
            }).uniqueId;
        }
    }

    /// <summary>
    /// State for the music channel. Unlike ambience, the name is cleared as soon as StopMusic is
    /// called, not when the fade ends.
    /// </summary>
    private string currentMusicName = "";
    private bool isMusicFadeIn = false;
    private int musicFadeTweenID = -1;

    // The first home music requested on a given day is always the same song.
    private const string DAILY_FIRST_MUSIC_POOL = "music_home_*";
    private const string DAILY_FIRST_MUSIC_NAME = "music_home_4";
    private const string DAILY_FIRST_MUSIC_KEY = "DAILY_FIRST_MUSIC_DAY";

    /// <summary>
    /// Applies only to the exact pattern "music_home_*". The first call on a calendar day (local
    /// date, formatted yyyy-MM-dd) saves that day and returns music_home_4, and later calls that
    /// day return null. If the clip is missing, nothing is saved, so the next call tries again.
    /// </summary>
    private AudioClip TakeDailyFirstMusic(string pattern)
    {
        if (!pattern.Equals(DAILY_FIRST_MUSIC_POOL)) return null;
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        if (SaveHandler.GetValue<string>(DAILY_FIRST_MUSIC_KEY, "").Equals(today)) return null;
        foreach (SoundDB.Sound sound in soundDB.GetMusics())
        {
            if (sound.Name.Equals(DAILY_FIRST_MUSIC_NAME) && sound.SoundFile != null)
            {
                SaveHandler.SetValue(DAILY_FIRST_MUSIC_KEY, today);
                return sound.SoundFile;
            }
        }
        return null;
    }

    /// <summary>
    /// Resumes only inside the new clip's length. For example, 30 s into the old track with a 120 s
    /// new clip gives 30; 150 s or exactly 0 gives 0.
    /// </summary>
    private static float ResumeTimeFor(AudioClip clip, float time, bool shouldResumeTime)
    {
        if (!shouldResumeTime || clip == null || time <= 0f || time >= clip.length) return 0f;
        return time;
    }

    public void PlayMusic(string name, bool shouldFade = true, bool shouldLoop = true, bool shouldResumeTime = false, float speed = 1)
    {
        // Any request matching the current name is ignored, even during a fade.
        if (currentMusicName.Equals(name)) return;
        if (name.Contains("*"))
        {
            List<AudioClip> musics = new List<AudioClip>();
            foreach (SoundDB.Sound sound in soundDB.GetMusics())
            {
                if (sound.Name.Contains(name.Replace("*", string.Empty)))
                    musics.Add(sound.SoundFile);
            }

            if (musics.Count < 1) return;
            // The position is read before the source is stopped and its clip replaced, so resuming
            // carries the old track's time over to the new clip.
            float currentMusicTime = musicsSource.time;
            AudioClip dailyMusic = TakeDailyFirstMusic(name);
            StopMusicFade();
            musicsSource.Stop();
            // The daily song overrides the random pick, but only when the pattern has at least one
            // candidate, because of the return above.
            musicsSource.clip = dailyMusic != null ? dailyMusic : musics[UnityEngine.Random.Range(0, musics.Count)];
            musicsSource.loop = shouldLoop;
            musicsSource.time = ResumeTimeFor(musicsSource.clip, currentMusicTime, shouldResumeTime);
            musicsSource.Play();
            currentMusicName = name;
            if (shouldFade)
                FadeInOutMusic(true);
        }
        else
        {
            foreach (SoundDB.Sound sound in soundDB.GetMusics())
            {
                if (sound.Name.Equals(name))
                {
                    float currentMusicTime = musicsSource.time;
                    StopMusicFade();
                    musicsSource.Stop();
                    musicsSource.clip = sound.SoundFile;
                    musicsSource.loop = shouldLoop;
                    musicsSource.time = ResumeTimeFor(sound.SoundFile, currentMusicTime, shouldResumeTime);
                    musicsSource.Play();
                    currentMusicName = name;
                    if (shouldFade)
                        FadeInOutMusic(true);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Relies on a non-empty name meaning a clip is assigned. Because StopMusic clears the name
    /// right away, this returns 0 while a fade-out is still audible.
    /// </summary>
    public float GetMusicLength()
    {
        if(!currentMusicName.Equals(""))
            return musicsSource.clip.length;
        return 0f;
    }

    public void SetMusicVolume(float volume)
    {
        if (musicFadeTweenID != -1)
        {
            LeanTween.cancel(musicFadeTweenID);
            musicFadeTweenID = -1;
            FadeInOutMusic(isMusicFadeIn);
        }
        else
        {
            musicsSource.volume = volume;
        }
    }

    public void StopMusic(bool shouldFade = true)
    {
        if (!currentMusicName.Equals(""))
        {
            // Clearing the name first lets the same music be requested again at once, even while
            // this fade-out runs.
            currentMusicName = "";
            if (shouldFade)
            {
                if (musicFadeTweenID != -1 && !isMusicFadeIn) return;

                LeanTween.cancel(musicFadeTweenID);
                musicFadeTweenID = -1;

                FadeInOutMusic(false);
            }
            else
                musicsSource.Stop();
        }
    }

    private void StopMusicFade()
    {
        LeanTween.cancel(musicFadeTweenID);
        musicFadeTweenID = -1;
        musicsSource.volume = SettingsMng.Instance.CurrentMusicVolumePercent / 100f;
    }

    /// <summary>
    /// Music fades take 3 seconds. The this/gameObject checks use Unity's destroyed-object
    /// comparison, so no tween is started on a destroyed manager.
    /// </summary>
    private void FadeInOutMusic(bool isFadeIn)
    {
        if (musicFadeTweenID != -1 || this == null || gameObject == null) return;

        if (isFadeIn)
        {
            isMusicFadeIn = true;
            musicFadeTweenID = LeanTween.value(gameObject, (float value) =>
            {
                musicsSource.volume = value;
            }, 0f, SettingsMng.Instance.CurrentMusicVolumePercent / 100f, 3f).setOnComplete(() =>
            {
                musicFadeTweenID = -1;
            }).uniqueId;
        }
        else
        {
            isMusicFadeIn = false;
            musicFadeTweenID = LeanTween.value(gameObject, (float value) =>
            {
                musicsSource.volume = value;
            }, SettingsMng.Instance.CurrentMusicVolumePercent / 100f, 0f, 3f).setOnComplete(() =>
            {
                musicFadeTweenID = -1;
                // Only the source is stopped here, because StopMusic has already cleared the name.
                musicsSource.Stop();
            }).uniqueId;
        }
    }

    public void RepeatSFXTimed(string sfxName, float pauseTime, int quantity)
    {        
        Coroutines.SecureStart(RepeatSFX(sfxName, pauseTime, quantity), ref repeatSFXCr);        
    }

    /// <summary>
    /// Each repeat goes through PlaySFX, so the fight filter is applied on every play.
    /// </summary>
    private IEnumerator RepeatSFX(string sfxName, float pauseTime, int quantity)
    {
        for (int i = 0; i < quantity; i++)
        {
            PlaySFX(sfxName);
            yield return new WaitForSeconds(pauseTime);
        }
    }


    /// <summary>
    /// Starts the pack-opening source only if it is not already playing, but sets the volume on
    /// every call, so repeated calls can adjust the level. For example, a sound setting of 50 with
    /// volume 0.6 gives 0.5 × 0.6 = 0.3.
    /// </summary>
    public void PlayPackOpening(float volume)
    {
        if(!packOpeningSource.isPlaying)
            packOpeningSource.Play();
        packOpeningSource.volume = SettingsMng.Instance.CurrentSoundVolumePercent / 100f * volume;
    }
    public void StopPackOpening()
    {
        if (packOpeningSource.isPlaying)
            packOpeningSource.Stop();
    }
}
