/*
 * Shows one pill slot in a box, greyed on demand, and reports its Index to the slot callback when
 * clicked.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using DG.Tweening;

public class PillzInBoxPrefab : MonoBehaviour
{
    [SerializeField] Image pillzImg = null;
    [SerializeField] Material grayMat = null;
    [SerializeField] GameObject onFury = null;

    int index;
    Action<int> onSlot;

    public Image PillzImg { get { return pillzImg; } }
    public GameObject OnFury { get { return onFury; } }

    public int Index
    {
        get { return index; }
        set { index = value; }
    }

    public Action<int> OnSlot
    {
        // Setting a callback enables the Button component only when the callback is non-null, so
        // slots without a handler ignore taps.
        set
        {
            onSlot = value;
            GetComponent<Button>().enabled = onSlot != null;
        }
    }

    public void OnEnable()
    {
        // Reassigns the pill sprite each time the object is enabled.
        pillzImg.sprite = CommonAssetsMng.Instance.GetPillzImg();
    }

    public void SetGray()
    {
        pillzImg.material = grayMat;
    }

    #region Buttons click
    public void OnClick()
    {
        onSlot?.Invoke(index);
    }
    #endregion
}
