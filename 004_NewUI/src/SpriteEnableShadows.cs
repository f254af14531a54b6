/*
 * Turns on shadow casting for this object's renderer whenever it is enabled, in the editor as
 * well.
 */
using UnityEngine;
using UnityEngine.Rendering;

[ExecuteInEditMode]
public class SpriteEnableShadows : MonoBehaviour
{
	protected void OnEnable()
	{
		GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.On;
	}
}
