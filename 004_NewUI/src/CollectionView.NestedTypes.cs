using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

public partial class CollectionView : View, ICollectionViewCompositionHost
    {
        // Pro/list grouping: every copy of the same card, counted.
        private class ProGroup { public Card Card; public int Total; public List<CardInCollection> Copies = new(); public CardInCollection Top; }

        // A rendered grid cell and the card handler that drives it.
        private class ScHandler { public VisualElement Cell; public CollectionCardHandlerPrefab Handler; }

        // Sticker tile whose image is loaded once it scrolls into view.
        private sealed class StkPending { public VisualElement Cell; public VisualElement Img; public Sticker Sticker; }

        // Render resources of one sticker effect (source texture, material and target).
        private class StickerFx { public VisualElement Ve; public Texture2D Src; public Material Mat; public RenderTexture Rt; }
    }
