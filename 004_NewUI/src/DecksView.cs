/*
 * Presents the decks screen as a thin view over DecksPresenter: its public deck operations and
 * properties forward to the presenter. The nested DecksServices adapter gives the presenter deck
 * loading, selection, popups, site links and the collection screen's deckbuilder. The constructor
 * registers the static Instance and builds the presenter, and Awake creates and mounts the
 * platform composition, whose host hook here does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UR.Game.Screens;
using UR.Game.Screens.Decks;

public class DecksView : MonoBehaviour, IDecksViewCompositionHost {
   public static DecksView Instance;

   [SerializeField]
   private Transform decksLayout;

   // The presenter owns the deck decision logic.
   private readonly DecksPresenter presenter;
   private IDecksViewComposition composition;

   void IDecksViewCompositionHost.MountNothing() { MountNothing(); }

   public Transform DecksLayout => decksLayout;
   public DecksPresenter Presenter => presenter;

   /// <summary>Loaded server decks — presenter-owned.</summary>
   public Dictionary<int, Deck> LoadedDecks { get => presenter.LoadedDecks; set => presenter.LoadedDecks = value; }
   /// <summary>True once the server deck list has loaded.</summary>
   public bool AreDecksLoaded => presenter.AreDecksLoaded;

   /// <summary>
   /// Reads and writes go straight to the presenter; the view keeps no selection state of its own.
   /// </summary>
   public int SelectedDeckIndex { get => presenter.SelectedDeckIndex; set => presenter.SelectedDeckIndex = value; }

   public DecksView() {
      Instance = this;
      // The services keep a reference back to this view so that GetDecks can hand this GameObject
      // to CollectionHandler.
      presenter = new DecksPresenter(new DecksServices(this));
   }

   // --- IDecksServices adapters ---
   private sealed class DecksServices : IDecksServices {
      private readonly DecksView view;
      public DecksServices(DecksView view) { this.view = view; }
      public bool SiteLinks => false;
      public void OpenSiteCollection() { LinkURL.OpenSitePage("/collection/", false); }
      public void GetDecks(Action<List<Deck>> done) { CollectionHandler.GetDecks(view.gameObject, done, null, -1L); }
      public void RefreshPinnedFormat() {
         // Each step from HomeScene to CollectionView to FormatsUI is null-checked, so the refresh
         // is skipped when the collection screen isn't present.
         var fuits = HomeScene.Instance != null && HomeScene.Instance.CollectionView != null
            ? HomeScene.Instance.CollectionView.FormatsUI : null;
         if (fuits != null) fuits.RefreshPinnedFormat();
      }
      public int MaxDecks => PlayerMng.Instance.Player.MaxDecks;
      public void AlertTooManyDecks(int max) {
         // The count fills {0}, so a max of 5 reads "You already have 5 or more decks".
         GenericPopupView.Instance.Show(T._("Wait!"), T._("You already have {0} or more decks", max), false);
      }
      public void EditSelectedDeck() {
         // This path requires HomeScene.Instance and its CollectionView to exist; only the
         // filters, formats and deckbuilder parts are optional.
         var cui = HomeScene.Instance.CollectionView;
         var fui = cui.FiltersUI;
         if (fui != null && fui.FormatsUI != null) fui.FormatsUI.ReloadDecksFormats();
         var dui = cui.DeckbuilderUI;
         if (dui != null) { dui.RefreshDeckCards(); dui.OnDeckbuilder(true); }
      }
      public void EditNewDeck() {
         // This is the same opening sequence as EditSelectedDeck, but without the formats reload
         // or null checks, so DeckbuilderUI must already exist.
         HomeScene.Instance.CollectionView.DeckbuilderUI.RefreshDeckCards();
         HomeScene.Instance.CollectionView.DeckbuilderUI.OnDeckbuilder(true);
      }
      public void SelectDeck(Deck deck, Action done) { CollectionHandler.SelectDeck(deck, done); }
      public void ShowAutoDeck() { DeckToolsUITKView.Instance.ShowAutoDeck(null); }
   }

   private IDecksViewComposition CreateComposition(UiPlatform p) {
      return UiCompositions.Create<IDecksViewCompositionHost, IDecksViewComposition>(p, this);
   }

   void Awake() {
      // Awake runs after the constructor has built the presenter, so the composition can rely on
      // Presenter being set.
      composition = CreateComposition(NewUI.UiPlatforms.Current());
      composition.Mount();
   }



   private void MountNothing() { }

   // ---------------------------------------------------------------
   //  Deck operations delegate to the presenter
   // ---------------------------------------------------------------
   public void Show() { }
   public void Hide() { }

   public void LoadDecks() { presenter.LoadDecks(); }

   public void OnDeckEdit(Deck deck) { presenter.EditDeck(deck); }

   public void OnNewDeckClicked() { presenter.NewDeck(); }

   public void AddDeck(Deck deck) { presenter.AddDeck(deck); }

   public int GetCardCountInCurrentDeck(int cardID, int level, string state) { return presenter.GetCardCountInCurrentDeck(cardID, level, state); }

   public void OnAutodeck() { presenter.AutoDeck(); }
}
