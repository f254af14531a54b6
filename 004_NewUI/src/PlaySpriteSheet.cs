/*
 * Loops the Sprites array on an Image, showing one frame every step seconds, from a coroutine
 * started on enable.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PlaySpriteSheet : MonoBehaviour
{
	[SerializeField]
	private float step;

	private Sprite[] sprites;

	[SerializeField]
	private Image image;

	private Coroutine animateCr;

	public Sprite[] Sprites
	{
		get
		{
			return sprites;
		}
		set
		{
			sprites = value;
		}
	}

	public void OnEnable()
	{
		Coroutines.SecureStart(Animate(), ref animateCr);
	}

	private IEnumerator Animate()
	{
		// The loop ends once the object is destroyed or inactive or Sprites is null; assigning a
		// new Sprites array takes effect at the next pass.
		while ((bool)this && (bool)base.gameObject && base.gameObject.activeSelf && sprites != null)
		{
			Sprite[] array = sprites;
			// An empty array yields one frame per pass, so the loop does not spin without
			// yielding.
			if (array.Length == 0)
			{
				yield return null;
			}
			foreach (Sprite sprite in array)
			{
				if ((bool)image)
				{
					image.sprite = sprite;
				}
				yield return new WaitForSeconds(step);
			}
		}
	}
}
