/*
 * Raises the _Intensity of this renderer's material by 0.005 each frame from 0 until it reaches
 * 10, about 2000 frames. It then writes the value once more and disables itself.
 */
using UnityEngine;

public class CloudIntensifier : MonoBehaviour {

    private static readonly int intensityProperty = Shader.PropertyToID("_Intensity");

    private float intensity = 0.0f;
    private Material material;

    void Update() {
        if (material == null) {
            // Renderer.material gives this object its own material instance, fetched on the first
            // Update.
            material = GetComponent<Renderer>().material;
        }
        if (this.intensity < 10f) {
            this.intensity += 0.005f;
            material.SetFloat(intensityProperty, this.intensity);
        } else {
            material.SetFloat(intensityProperty, this.intensity);
            enabled = false;
        }
    }

}
