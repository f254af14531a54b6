using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using DG.Tweening;

/// <summary>
/// Arena backdrop quad. Each frame it scales itself to the smallest uniform size that keeps
/// all four frame corners of the main camera on the quad (aspect-agnostic), and re-projects
/// the lane path characters so their feet land back on the painted paths at the new scale.
/// </summary>
[RequireComponent(typeof(MeshRenderer))]
public class RiftArena2D : MonoBehaviour
	{
		[SerializeField] private Texture2D art;

		// Lane path follow: each lane character's X is re-projected so its FEET land back on
		// the painted path at the current scale. laneU is the path's normal U across the
		// character band (0 = left road edge, 1 = right road edge), laneOffsetX the lateral
		// push toward that edge, in world units at the authored scale.
		[SerializeField] private Transform[] laneFollowers = new Transform[0];
		[SerializeField] private float[] laneU = new float[0];
		[SerializeField] private float[] laneOffsetX = new float[0];

		private Vector3 authoredScale;

		private void Awake()
		{
			// Captured once before any LateUpdate, so each frame scales from the authored size and
			// the scale does not compound.
			authoredScale = transform.localScale;
		}

		private void Start()
		{
			MaterialPropertyBlock block = new MaterialPropertyBlock();
			if (art != null)
			{
				block.SetTexture("_MainTex", art);
			}

			bool isNight = DaytimeMng.Instance != null && !DaytimeMng.Instance.IsDay();
			block.SetColor("_Color", isNight ? NIGHT_TINT : Color.white);
			GetComponent<MeshRenderer>().SetPropertyBlock(block);
		}

		private void LateUpdate()
		{
			Camera cam = Camera.main;
			if (cam == null)
			{
				return;
			}

			Vector3 center = transform.position;
			Plane plane = new Plane(Vector3.up, center);
			// The quad lies on a horizontal plane, so its local height is measured against world Z
			// offsets.
			float halfW = authoredScale.x * 0.5f;
			float halfH = authoredScale.y * 0.5f;

			// The frame corners, projected onto the quad's plane, tell exactly how much the
			// current camera sees horizontally / vertically — so the backdrop always covers,
			// whatever the aspect.
			float need = 1f;
			// Need starts at 1, so the backdrop never shrinks below its authored size. Example: a
			// corner 12 units out in X with halfW 10 gives need 1.2, then 1.212 after overscale.
			foreach (Vector2 corner in CORNERS)
			{
				Ray ray = cam.ViewportPointToRay(new Vector3(corner.x, corner.y, 0f));
				// Corners whose rays miss the plane do not affect the scale.
				if (plane.Raycast(ray, out float dist))
				{
					Vector3 off = ray.GetPoint(dist) - center;
					need = Mathf.Max(need, Mathf.Abs(off.x) / halfW, Mathf.Abs(off.z) / halfH);
				}
			}

			// Overscale by 1% so the corners clear any residual subpixel mismatch.
			if (need > 1f)
			{
				need *= 1.01f;
			}

			// Depth keeps its authored value. Only width and height grow.
			transform.localScale = new Vector3(authoredScale.x * need, authoredScale.y * need, authoredScale.z);

			float arenaW = authoredScale.x * need;
			// laneU and laneOffsetX must hold at least as many entries as laneFollowers.
			for (int i = 0; i < laneFollowers.Length; i++)
			{
				if (laneFollowers[i] == null)
				{
					continue;
				}
				Vector3 p = laneFollowers[i].position;
				// Example: laneU 0.25, arenaW 40 and offset 1 put the follower at center.x - 10 +
				// 1. Only X changes.
				p.x = center.x + (laneU[i] - 0.5f) * arenaW + laneOffsetX[i];
				laneFollowers[i].position = p;
			}
		}

		// Tint applied to the backdrop at night.
		private static readonly Color NIGHT_TINT = new Color(0.55f, 0.62f, 0.88f, 1f);

		private static readonly Vector2[] CORNERS = new Vector2[]
		{
			new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
		};
	}
