// Members that the 004d views call and the stand-ins lacked (the lead reconciles).
using UnityEngine;

public partial class LeanTween
{
    public static void cancel(RectTransform rect) => cancel(rect != null ? rect.gameObject : null);
}
