using UnityEngine;

/// <summary>
/// The losing card recoils under each card shot and springs back to its place.
/// </summary>
public class CardKnockback : MonoBehaviour
{
    const float KickSpeed = 6f;

    private Vector3 restLocal;
    private Vector3 kickLocal;

    public static CardKnockback Begin(GameObject card, Vector3 away)
    {
        CardKnockback k = card.GetComponent<CardKnockback>();
        if (k == null) k = card.AddComponent<CardKnockback>();
        k.restLocal = card.transform.localPosition;
        k.kickLocal = card.transform.parent != null ? card.transform.parent.InverseTransformDirection(away) : away;
        return k;
    }

    public void Hit()
    {
        CardSpring.Get(gameObject).Position(restLocal, 3f, 0.5f, null, kickLocal * KickSpeed);
    }

    /// <summary>The card is left where it is, for whatever moves it next.</summary>
    public void End()
    {
        CardSpring.Stop(gameObject);
        Destroy(this);
    }
}
