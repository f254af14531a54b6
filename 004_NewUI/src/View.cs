/*
 * Base class for screens whose setup runs as a coroutine on each enable: PreInitialize, then
 * PlayOnEnableAnimations only when menu animations are on, then PostInitializeWithAnimationsDone.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public abstract class View : MonoBehaviour
{
    [Header("Animations parameters")] [SerializeField]
    protected float animationSpeed = 1;
    
    protected bool enableAnimations = true;

    protected void OnEnable()
    {
        // Read again on every enable, so a changed setting applies the next time the view opens.
        enableAnimations = SettingsMng.Instance.CurrentEnableMenuAnimations;
        StartCoroutine(OnEnableCoroutine());
    }

    IEnumerator OnEnableCoroutine()
    {
        yield return PreInitialize();
        if (enableAnimations)
        {
            yield return PlayOnEnableAnimations();
        }

        yield return PostInitializeWithAnimationsDone();
    }
    
    protected virtual IEnumerator PreInitialize()
    {
        yield return null;
    }

    protected virtual IEnumerator PlayOnEnableAnimations()
    {
        yield return null;
    }

    protected virtual IEnumerator PostInitializeWithAnimationsDone()
    {
        yield return null;
    }
}
