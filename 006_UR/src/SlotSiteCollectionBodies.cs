/*
 * Two sealed classes hold UI Toolkit element references and an open callback, one for a collection
 * toolbar and one for a market toolbar, and contain no logic of their own.
 */
using UnityEngine;
using UnityEngine.UIElements;

public sealed class CollectionSiteToolbar
{
    public VisualElement Panel;
    public VisualElement FoldRow;
    public VisualElement SearchRow;
    public VisualElement Selects;
    public VisualElement ViewsRow;
    public VisualElement DeckToggle;
    public VisualElement RarityRow;
    public VisualElement More;
    public VisualElement MoreHead;
    public VisualElement ClanSelect;
    /// <summary>
    /// Stays null until assigned, and invoking it while unset throws a NullReferenceException.
    /// </summary>
    public System.Action OpenFilterSheet;
}

public sealed class MarketSiteToolbar
{
    public VisualElement Host;
    public VisualElement SearchRow;
    public VisualElement Selects;
    public VisualElement Row2;
    public VisualElement More;
    public VisualElement Body;
    public VisualElement Reset;
    public string MoreTitle;
    /// <summary>
    /// Like OpenFilterSheet, it is null until assigned.
    /// </summary>
    public System.Action OpenBody;
}
