/*
 * Static shortcut that resolves the IScene3DUi service on every access.
 */
using UnityEngine;
using DG.Tweening;
using TMPro;
using UnityEngine.UI;

public static class Scene3DUi { public static IScene3DUi Instance { get { return Services.Get<IScene3DUi>(); } } }
