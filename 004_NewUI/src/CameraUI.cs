using UnityEngine;

/// <summary>Sits on the camera that renders the canvas UI; Instance is that camera (null when the
/// scene has none, which the screen-point helpers read as an overlay canvas).</summary>
public class CameraUI : MonoBehaviour
{
    public static Camera Instance { get; private set; }

    void Awake()
    {
        Instance = GetComponent<Camera>();
    }

    void OnDestroy()
    {
        if (Instance != null && Instance == GetComponent<Camera>()) Instance = null;
    }
}
