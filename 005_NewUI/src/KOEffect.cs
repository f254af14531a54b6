/*
 * Base class for knockout effects. The inspector supplies the particle GameObject and koDuration,
 * which is exposed read-only, and subclasses implement ShowEffect.
 */
using UnityEngine;

public abstract class KOEffect : MonoBehaviour {   

	[SerializeField] protected GameObject koGameObject;
	[SerializeField] protected float koDuration;
    public float KODuration { get { return koDuration; } }

    public abstract void ShowEffect(SpriteRenderer affectedCard, bool isTargetPlayer);
}
