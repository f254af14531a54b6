/*
 * On Start, fetches the pillz texture and rainbow value from CommonAssetsMng and writes them into
 * the particle renderer's shared material, so every renderer using that material changes with it.
 */
using UnityEngine;

public class PillzInVS : MonoBehaviour
{
	[SerializeField]
	protected ParticleSystemRenderer pillzParticlesRenderer;

	public void Start()
	{
		Material pillzMat = pillzParticlesRenderer.sharedMaterial;
		CommonAssetsMng.Instance.GetPillzTexture(delegate(Texture2D texture, float rainbow)
		{
			pillzMat.SetTexture("_Texture", texture);
			pillzMat.SetFloat("_Rainbow", rainbow);
			pillzParticlesRenderer.sharedMaterial = pillzMat;
		});
	}
}
