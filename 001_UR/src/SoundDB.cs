using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's sounds, set up as an asset in four lists (effects, ambiences, weathers, musics);
/// SoundMng finds a sound by its name.
/// </summary>
[CreateAssetMenu(fileName = "SoundDB", menuName = "DB/SoundDB")]
public class SoundDB : ScriptableObject
{
	[Serializable]
	public class Sound
	{
		[SerializeField] private string name;
		[SerializeField] private AudioClip soundFile;

		public string Name { get { return name; } }
		public AudioClip SoundFile { get { return soundFile; } }
	}

	[SerializeField] private List<Sound> sfxs = new List<Sound>();
	[SerializeField] private List<Sound> ambiences = new List<Sound>();
	[SerializeField] private List<Sound> weathers = new List<Sound>();
	[SerializeField] private List<Sound> musics = new List<Sound>();

	public List<Sound> GetSFXs() { return sfxs; }
	public List<Sound> GetAmbiences() { return ambiences; }
	public List<Sound> GetWeathers() { return weathers; }
	public List<Sound> GetMusics() { return musics; }
}
