/*
 * Three small visual behaviours. ThunderLight flashes a light at random intervals with an optional
 * sound. TranslateAndRotate moves and spins its object every frame. VanishCharacter raises a
 * shader fade value on a card's character material as the viewing angle grows.
 */
using UnityEngine;

public class ThunderLight : MonoBehaviour
{
    [SerializeField] private Light thunderLight;
    [SerializeField] private string thunderSoundName = "";

    private Coroutine spawnThunderCr;

    protected void OnEnable()
    {
        // The loop is started from OnEnable and stopped from OnDisable through the stored handle.
        Coroutines.SecureStart(SpawnThunder(), ref spawnThunderCr);
    }

    protected void OnDisable()
    {
        Coroutines.SecureStop(ref spawnThunderCr);
    }

    private System.Collections.IEnumerator SpawnThunder()
    {
        while (gameObject.activeInHierarchy)
        {
            // Waits 0.5 to 10 s, then shows the light for 0.1 s at a random tilt of 25 to 155
            // degrees on x and z.
            yield return new WaitForSeconds(Random.Range(.5f, 10f));

            thunderLight.transform.localRotation = Quaternion.Euler(new Vector3(Random.Range(25f, 155f), 0f, Random.Range(25f, 155f)));
            thunderLight.gameObject.SetActive(true);

            // An empty name means no sound.
            if (!thunderSoundName.Equals(""))
            {
                SoundMng.Instance.PlaySFX(thunderSoundName, 1f);
            }

            yield return new WaitForSeconds(.1f);
            thunderLight.gameObject.SetActive(false);
        }
    }
}

public class TranslateAndRotate : MonoBehaviour
{
    [SerializeField] private Vector3 translationVector = Vector3.zero;
    [SerializeField] private Vector3 rotationVector = Vector3.zero;
    [SerializeField] private bool useDeltaTime = true;

    protected void Update()
    {
        // With useDeltaTime the vectors are rates per second; without it they apply once per
        // frame, so speed follows frame rate.
        transform.localPosition += translationVector * (useDeltaTime ? Time.deltaTime : 1f);
        transform.localRotation *= Quaternion.Euler(rotationVector * (useDeltaTime ? Time.deltaTime : 1f));
    }
}

public class VanishCharacter : MonoBehaviour
{
    [SerializeField] private Renderer cardRenderer;

    private static readonly int decoloIntensityCharacter = Shader.PropertyToID("_DecoloIntensityCharacter");

    private float vanishIntensity;
    private Material characterMaterial;

    private Camera mainCamera;

    private void Update()
    {
        if (mainCamera == null)
        {
            mainCamera = Camera.main;

            if (mainCamera == null)
            {
                return;
            }
        }

        if (characterMaterial == null)
        {
            // Renderer.materials returns per-renderer instances, so changing slot 2 affects only
            // this card; it is fetched once and cached.
            characterMaterial = cardRenderer.materials[2];
        }

        // Grows exponentially with the angle between the camera's and the card's forward axes: 0°
        // gives 0.15, 10° about 0.79, and from about 14.3° the value is capped at 1.6.
        vanishIntensity = 0.15f * Mathf.Pow(1.18f, Vector3.Angle(mainCamera.transform.forward, transform.forward));

        if (vanishIntensity > 1.6f)
        {
            vanishIntensity = 1.6f;
        }

        characterMaterial.SetFloat(decoloIntensityCharacter, vanishIntensity);
    }
}
