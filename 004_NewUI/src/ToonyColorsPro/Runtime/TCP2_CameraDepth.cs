/*
 * Adds or removes the depth texture flag on the attached camera whenever the component is enabled
 * or edited, leaving other depth texture flags unchanged.
 */
using UnityEngine;

namespace ToonyColorsPro.Runtime
{
	[ExecuteInEditMode]
	[RequireComponent(typeof(Camera))]
	public class TCP2_CameraDepth : MonoBehaviour
	{
		public bool RenderDepth = true;

		void OnEnable()
		{
			SetCameraDepth();
		}
		
		void OnValidate()
		{
			SetCameraDepth();
		}

		void SetCameraDepth()
		{
			var cam = this.GetComponent<Camera>();
			
			if (RenderDepth)
				cam.depthTextureMode |= DepthTextureMode.Depth;
			else
				cam.depthTextureMode &= ~DepthTextureMode.Depth;
		}
	}
}
