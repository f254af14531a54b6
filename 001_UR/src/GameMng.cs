using System;
using UnityEngine;

/// <summary>
/// The root component of the first scene. It keeps its object, and the managers that live on it
/// and under it, for the whole program, and sets the game going when the engine starts it: the
/// settings applied at start, then ServerMng.Connect (status check, sign-in, session, Home).
/// It also holds the client parameters of general.config.
/// </summary>
public class GameMng : MonoBehaviour
{
	public static GameMng Instance;

	public GameMng()
	{
		Instance = this;
	}

	/// <summary>
	/// The reply of general.config; null until the session has started.
	/// </summary>
	public ClientParams ClientParameters { get; private set; }

	public event Action<bool> OnClubChatAvailabilityChanged;

	bool clubChatAvailable;
	/// <summary>
	/// Set from the realtime socket; listeners hear only actual changes.
	/// </summary>
	public bool ClubChatAvailable
	{
		get { return clubChatAvailable; }
		set
		{
			if (clubChatAvailable == value) return;
			clubChatAvailable = value;
			if (OnClubChatAvailabilityChanged != null) OnClubChatAvailabilityChanged(value);
		}
	}

	// The first scene holds the managers only: all of its root objects are kept.
	void Awake()
	{
		Instance = this;
		foreach (GameObject root in gameObject.scene.GetRootGameObjects()) DontDestroyOnLoad(root);
	}

	void Start()
	{
		SettingsMng.Instance.ApplySettingsAtStart();
		ServerMng.Instance.Connect();
	}

	public void SetParams(Data data)
	{
		ClientParameters = new ClientParams(data);
		if (DaytimeMng.Instance != null) DaytimeMng.Instance.SetParams(data);
	}
}
