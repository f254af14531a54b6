/*
 * Tracks the horizontal pointer position relative to the screen centre. It feeds that position to
 * the parallax layers that register here. Each frame, Update eases the static Offset toward the
 * position, normalised to -1..1 by half the screen width. When the raw pixel position has changed,
 * it pushes that raw value to every registered ParallaxObject. The list ignores duplicate adds and
 * removals of unknown objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ParallaxMng : MonoBehaviour {
    #region Singleton

    private const float FOLLOW_SECONDS = 0.6f;

    private float inputPosX;

    public static ParallaxMng Instance;
    public ParallaxMng() {
		Instance = this;
	}

    #endregion

    // Eased horizontal input, normalized by half the screen width.
    public static float Offset { get; private set; }

    private List<ParallaxObject> parallaxObjects = new List<ParallaxObject>();

    private void Update() {
        float posX = GetPosX();
        // Frame-rate independent exponential easing on unscaled time, so it still moves while the
        // game is paused. At 60 fps alpha is about 1 - e^-0.083 ≈ 0.08, and after 0.6 s about 95%
        // of the gap is closed (e^-3 ≈ 0.05).
        float alpha = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 3f / FOLLOW_SECONDS);
        float halfWindow = Screen.width / 2f;
        // The width guard avoids dividing by zero when the screen width reports 0.
        Offset = Mathf.Lerp(Offset, halfWindow > 0f ? posX / halfWindow : 0f, alpha);

        // Layers are refreshed only when the raw position changes, and they receive pixels, not
        // the eased Offset.
        if(inputPosX != posX) {
            inputPosX = posX;
            UpdateParallaxObjects();
        }
    }

    // Maps mouse X (0..width) onto an offset centered on the screen.
    private float GetPosX() {
        // On mobile with no finger down, the position snaps to the centre (0).
        if(Application.isMobilePlatform && Input.touchCount == 0)
            return 0;

        // For a 1080-pixel-wide screen, mouse x 1500 clamps to 1080 and yields +540, and x 0
        // yields -540.
        float mouse = Mathf.Clamp(Input.mousePosition.x, 0, Screen.width);
        return mouse - Screen.width / 2f;
    }

    public void AddParallaxObject(ParallaxObject pObj) {
        if(!parallaxObjects.Contains(pObj)) {
            parallaxObjects.Add(pObj);
        }
    }

    public void RemoveParallaxObject(ParallaxObject pObj) {
        if(parallaxObjects.Contains(pObj)) {
            parallaxObjects.Remove(pObj);
        }
    }

    public void UpdateParallaxObjects() {
		foreach (ParallaxObject pObj in parallaxObjects) {
            pObj.Refresh(inputPosX);
        }
	}
}
