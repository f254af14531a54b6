/*
 * One node in the skill tree UI. SetSkill stores the skill and its unlock flags, and Refresh
 * darkens the icon while the skill is locked and shows lightning when it is unlockable but still
 * locked. OnClick scrolls the parent ScrollRect to this node and opens the skill panel with
 * OnUnlockClick as its unlock callback. A successful unlock reloads the rift player, then
 * refreshes the home skill display.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

public class RiftSkillPrefab : MonoBehaviour
{
	[Header("ID (Important, skill with same ID will be set")]
	[SerializeField] private int skillID = 0;

	[Header("Elements")]
	[SerializeField] private Image skillImg = null;
	[SerializeField] private Image priceImg = null;

	[Header("More Infos Zone")]
	[SerializeField] private GameObject moreInfosGroup = null;
	[SerializeField] private TextMeshProUGUI titleText = null;
	[SerializeField] private TextMeshProUGUI descText = null;

	[Header("Sprites")]
	[SerializeField] private Sprite redLock = null;
	[SerializeField] private Sprite greenLock = null;
	[SerializeField] private Sprite unlockedIcon = null;
	[SerializeField] private Sprite grayBtn = null;
	[SerializeField] private Sprite yellowBtn = null;

	[Header("FXs")]
	[SerializeField] private GameObject lightningFX = null;

	private RiftSkill skill = null;
	private bool isUnlocked = false;
	private bool isUnlockable = false;

	#region Raw
	public int SkillID { get => skillID; }

	public RiftSkill Skill { get => skill; }

	public bool IsUnlocked { get => isUnlocked; }

	public void SetSkill(RiftSkill rS, bool unlocked, bool unlockable)
	{
		skill = rS;
		isUnlocked = unlocked;
		isUnlockable = unlockable;
		Refresh();
	}

	private void Refresh()
	{
		// Locked skills are tinted near-black at 0.1 per channel rather than hidden.
		skillImg.color = isUnlocked ? Color.white : new Color(0.1f, 0.1f, 0.1f, 1f);
		skillImg.sprite = RiftConfig.GetSkillIcon(skill);
		lightningFX.SetActive(isUnlockable && !IsUnlocked);
	}

	#endregion

	public void OnClick()
	{
		MoveViewToSkill(null);
		Scene3DUi.Instance.ShowRiftSkill(skill, OnUnlockClick, isUnlocked, isUnlockable);
	}

    /// <summary>
    /// The skill is unlocked only when it is locked and unlockable. A locked skill whose parent is
    /// already unlocked but which is not unlockable gets the skill-point popup instead. Every other
    /// case does nothing.
    /// </summary>
    public void OnUnlockClick()
    {
        if (!isUnlocked && isUnlockable)
        {
            RiftMng.Instance.UnlockSkill(skill.ID, () =>
            {
                RiftMng.Instance.GetRiftPlayer(() => { Scene3DUi.Instance.RefreshHomeRiftSkills(); });
            });
        }
        else if (RiftMng.Instance.RiftPlayer.UnlockedSkillsIDs.Contains(skill.ParentID) && !isUnlocked)
        {
            Popups.Instance.Show(T._("Wait a minute"), T._("You don't have enough skill points to unlock this skill"), false);
        }
    }

    /// <summary>
    /// Does nothing while the effect is already active, for example on an unlockable node.
    /// Otherwise it flashes the effect for 1 s.
    /// </summary>
    public void ShowLightingEffect()
    {
        if (lightningFX.activeSelf == false)
        {
            LeanTween.cancel(lightningFX);
            lightningFX.SetActive(true);

            LeanTween.delayedCall(lightningFX, 1f, () =>
            {
                lightningFX.SetActive(false);
            });
        }
    }

	/// <summary>
	/// Needs a ScrollRect among the parents. It tweens the content from its current position to the
	/// snap position from AcuteUtils over 0.15 s, or 0.01 s when already there. It then waits
	/// another 0.01 s before calling onComplete, which may be null.
	/// </summary>
	private void MoveViewToSkill(System.Action onComplete)
	{
		GameObject content = GetComponentInParent<ScrollRect>().content.gameObject;
		Vector2 currentPos = content.transform.localPosition;
		Vector2 targetPos = AcuteUtils.GetContentSnapPosTo(GetComponentInParent<ScrollRect>(), GetComponent<RectTransform>());

		// Cancelling stops an earlier scroll tween from fighting this one.
		LeanTween.cancel(content);
		LeanTween.value(content, (value) =>
		{
			content.transform.localPosition = value;
		}, currentPos, targetPos, currentPos == targetPos ? 0.01f : 0.15f).setEase(LeanTweenType.easeInOutQuad).setOnComplete(() =>
		{
			LeanTween.delayedCall(content, 0.01f, () =>
			{
				if (onComplete != null)
					onComplete();
			});
		});
	}

}
