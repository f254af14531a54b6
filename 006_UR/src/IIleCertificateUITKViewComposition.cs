/*
 * Pairs an IleCertificate composition, which returns a host element, places the sheet and animates
 * in, with a host exposing Root and Sheet elements.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IIleCertificateUITKViewComposition
{
    UiPlatform Kind { get; }
    VisualElement Host();
    void PlaceSheet();
    void AnimateIn();
}

public interface IIleCertificateUITKViewCompositionHost
{
    VisualElement Root { get; }
    VisualElement Sheet { get; }
}
