/*
 * Runs a market popup sheet built with UI Toolkit. A MonoBehaviour singleton waits for the
 * UIDocument root, then lets a platform-chosen composition mount the tree through MountSheet.
 * After that it only repaints the regions named by the MarketPopupChange flags that
 * MarketPopupPresenter raises. Public Show, ShowCardOffers and ShowCede forward to the presenter,
 * whose Opened event slides the sheet in, and Hide animates it out. Mode, offers, pages and cede
 * form values live in the presenter; the view keeps element references, one search debounce handle
 * and the card-offer rows host. Two nested adapters give the presenter loading and actions through
 * MarketHandler, the filters UI and popups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game;
using UR.Game.Screens;
using UR.Game.Screens.MarketPopup;
using VisualElement = UnityEngine.UIElements.VisualElement;

/// <summary>
/// Implements the composition host interface so the platform composition can call back into the
/// private mounting code.
/// </summary>
public class MarketPopupUITKView : MonoBehaviour, IMarketPopupUITKViewCompositionHost {
	/// <summary>
	/// Assigned in Awake, so the last instance to wake overwrites it.
	/// </summary>
	public static MarketPopupUITKView Instance;

	[Header("UI Toolkit")]
	[SerializeField] private UIDocument document;
	/// <summary>
	/// Optional theme sheet; MountSheet adds it only when the root does not already contain it, so
	/// mounting again never stacks duplicates.
	/// </summary>
	[SerializeField] private StyleSheet themeStyleSheet;

	// ── arbre visuel : construit une fois au montage
	private VisualElement root, scrim, sheet, footer;
	private ScrollView body;
	private VisualElement historyTabs;
	private Label histBuyChip, histSellChip;
	/// <summary>
	/// Set only after composition.Mount returns; until then Show, ShowCardOffers, ShowCede, Hide
	/// and change notifications return immediately.
	/// </summary>
	private bool built;

	// l'en-tête se construit une fois ; les rendus d'état le mettent à jour
	// (bascule de classe, pas de reconstruction)
	private Label titleLbl;
	private VisualElement searchBar;
	private TextField searchInput;
	private Label searchPh;
	/// <summary>
	/// Created on the first accepted keystroke and then rescheduled for every later keystroke
	/// rather than recreated.
	/// </summary>
	private IVisualElementScheduledItem searchDebounce;
	private VisualElement openPageBtn;
	// zone de lignes des offres d'une fiche : reconstruite seule,
	// pas tout le corps
	private VisualElement cardOffersRows;

	// état dans le presenter
	private MarketPopupPresenter presenter;

	// composition selon la plateforme
	private IMarketPopupUITKViewComposition composition;
	/// <summary>
	/// Explicit interface implementation keeps MountSheet private while still reachable from the
	/// composition.
	/// </summary>
	void IMarketPopupUITKViewCompositionHost.MountSheet() => MountSheet();

	// ── API publique

	public MarketPopupPresenter Presenter { get { return presenter; } }

	/// <summary>
	/// Builds the presenter and subscribes to it before Start runs, but OnPresenterChanged ignores
	/// every change until built is true.
	/// </summary>
	private void Awake() {
		Instance = this;
		// adaptateurs : lecture des filtres + actions de MarketHandler
		presenter = new MarketPopupPresenter(new MarketPopupData(), new MarketPopupActions(this), 50);
		presenter.Changed += OnPresenterChanged;
		presenter.Opened += Open;
		// composition pour la plateforme courante
		composition = CreateComposition(NewUI.UiPlatforms.Current());
	}

	private void OnDestroy() {
		// The null-conditional keeps destruction from throwing when the presenter was never
		// assigned.
		presenter?.Dispose();
	}

	/// <summary>
	/// Passes this view as the host, which is how the composition gets access to MountSheet.
	/// </summary>
	private IMarketPopupUITKViewComposition CreateComposition(UR.Game.Screens.UiPlatform p) =>
		UR.Game.Screens.UiCompositions.Create<IMarketPopupUITKViewCompositionHost, IMarketPopupUITKViewComposition>(p, this);

	// UIDocument.rootVisualElement : non nul qu'après l'initialisation du
	// panel ; on l'attend avant la construction
	private IEnumerator Start() {
		// Yields one frame per check, because rootVisualElement stays null until the panel is
		// initialised.
		while (document == null || document.rootVisualElement == null)
			yield return null;
		// Mount runs before built is set, so any presenter change raised during mounting is not
		// painted.
		composition.Mount();
		built = true;
	}

	// construction de l'arbre
	private void MountSheet() {
		root = document.rootVisualElement;
    // Clearing first lets a second mount rebuild the tree without keeping the old elements.
    root.Clear();
    if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
      root.styleSheets.Add(themeStyleSheet);
    UR.Bootstrap.PlatformStyles.Add(root);
    root.AddToClassList( "root" );
    root.AddToClassList( "topbar-root" );
    root.AddToClassList( "gp-root" );
		// The closed popup ignores pointer input so it does not block what lies beneath it; Open
		// switches the root to Position and FinishClose switches it back.
		root.pickingMode = PickingMode.Ignore;

		scrim = UITK.E("scrim");
		// Tapping the dimmed backdrop closes the sheet through the same animated path as the close
		// button.
		UITK.OnClick( scrim, Hide );
		root.Add( scrim );

		sheet = UITK.E("sheet gp-sheet msg-sheet");
		sheet.Add( UITK.E("grab") );

    VisualElement head = UITK.E("sh-head");
    VisualElement titleWrap = UITK.E(null);
    titleWrap.style.flexGrow = 1.0f;
    titleLbl = UITK.L("h3", "");
    titleWrap.Add(titleLbl);
    head.Add(titleWrap);

    openPageBtn = UITK.E("mks-open");
    openPageBtn.Add(UITK.L("fa mks-open-ic", "\uf35d"));
    openPageBtn.Add(UITK.L("mks-open-t", T._("Open the page")));
    UITK.OnClick( openPageBtn, presenter.OpenCardPage );
    // Stays hidden until RenderHead sees presenter.SiteModal.
    openPageBtn.style.display = DisplayStyle.None;
    head.Add(openPageBtn);
    head.Add(UITK.CloseBtn( Hide ));
		sheet.Add( head );

    // onglets historique (Achats / Ventes) : affichés par RenderHead
		historyTabs = UITK.E("msg-tabs");
    historyTabs.style.paddingLeft = 16.0f;
    historyTabs.style.paddingRight = 16.0f;
		// These mode strings are the same values RenderHead compares against presenter.Mode to
		// mark the active chip.
		histBuyChip = UITK.Btn( "chip", T._("Purchases"), () => presenter.SwitchHistory( "purchaseshistory" ) );
		histSellChip = UITK.Btn( "chip", T._("Sales"), () => presenter.SwitchHistory( "saleshistory" ) );
		historyTabs.Add( histBuyChip );
		historyTabs.Add( histSellChip );
    historyTabs.style.display = DisplayStyle.None;
		sheet.Add( historyTabs );

		// barre de recherche serveur : cachée par défaut
		searchBar = UITK.E("search mkt-pop-search");
    searchBar.Add( UITK.L( null, "\uf002" ) );
		searchInput = new TextField();
		searchPh = UITK.L( "search-ph", T._("Search a character…") );
		// The placeholder ignores picking so clicks land on the text field; OnSearchTyped and
		// ResetSearch toggle whether it shows.
		searchPh.pickingMode = PickingMode.Ignore;
		searchInput.Add( searchPh );
		// Null values are passed on as an empty string, so the presenter always receives text.
		searchInput.RegisterValueChangedCallback( evt => OnSearchTyped( evt.newValue ?? "" ) );
		TextFieldSubmit.SubmitOnEnter( searchInput );
		searchBar.Add( searchInput );
		var clr = UITK.L( "clr", "\uf00d" );
		// Setting the value notifies, so clearing runs OnSearchTyped with an empty string and can
		// schedule a reload like a normal edit.
		UITK.OnClick( clr, () => searchInput.value = "" );
		searchBar.Add( clr );
    searchBar.style.display = DisplayStyle.None;
		sheet.Add( searchBar );

		// corps défilant, barres de défilement masquées
    var smg = new ScrollView(ScrollViewMode.Vertical);
    smg.verticalScrollerVisibility = ScrollerVisibility.Hidden;
    smg.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
    smg.style.flexGrow = 1.0f;
    // flexGrow 1 with minHeight 0 lets the scroll view shrink inside the sheet, so long content
    // scrolls instead of pushing the footer out.
    smg.style.minHeight = 0;
    smg.contentContainer.AddToClassList( "sheet-content" );
    // Swipe handling on the body uses Hide as its dismiss callback.
    UITK.EnableSheetSwipe( smg, sheet, Hide );
    body = smg;
    sheet.Add( body );

		// pied : pagination
    footer = UITK.E("msg-footer");
    // Hidden until RefreshPager or RenderCede has something to show.
    footer.style.display = DisplayStyle.None;
		sheet.Add( footer );
		root.Add( sheet );
	}

	// ── actions
	public void Show(string displayMode) {
		// Ignored before mounting, since the presenter's repaint requests could not be drawn yet.
		if ( !built ) return;
		presenter.Show( displayMode );
	}

	// Ouvre les offres d'une fiche
	public void ShowCardOffers(CardInMarket c) {
		if ( !built ) return;
		presenter.ShowCardOffers( c );
	}

	// Ouvre directement le formulaire de cession d'une offre
	public void ShowCede(MarketOffer o) {
		if ( !built ) return;
		presenter.ShowCede( o );
	}

	// ── rendu
	// la vue ne fait que peindre les changements que le presenter signale.
	private void OnPresenterChanged(MarketPopupChange c) {
		// Each flag is tested on its own, in this fixed order. When CardOffers and CardOffersRows
		// arrive together, the rows host is created before the rows are rebuilt into it.
		if ( !built ) return;
		if ( (c & MarketPopupChange.SearchReset) != 0 ) ResetSearch();
		if ( (c & MarketPopupChange.Head) != 0 ) RenderHead();
		if ( (c & MarketPopupChange.Cede) != 0 ) RenderCedeState();
		if ( (c & MarketPopupChange.List) != 0 ) {
			// spinner pendant le chargement
			if ( presenter.Loading ) {
				body.Clear();
				body.Add( UITK.L( "empty-note muted", "…" ) );
			}
			else
				Render( presenter.Offers );
		}
		if ( (c & MarketPopupChange.CardOffers) != 0 ) RenderCardOffers();
		if ( (c & MarketPopupChange.CardOffersRows) != 0 ) RenderCardOffersRows();
	}

	private void RenderHead() {
		string displayMode = presenter.Mode;
		bool siteModal = presenter.SiteModal;
		// Modal styling is toggled by class on the existing header elements rather than rebuilding
		// them.
		sheet.EnableInClassList( "mks-modal", siteModal );
		titleLbl.EnableInClassList( "mks-modal-t", siteModal );
		titleLbl.EnableInClassList( "komik", siteModal );

		openPageBtn.style.display = siteModal ? DisplayStyle.Flex : DisplayStyle.None;
    historyTabs.style.display = presenter.IsHistory ? DisplayStyle.Flex : DisplayStyle.None;
		// Chip highlighting only matters in history mode, where the tabs are visible.
		if ( presenter.IsHistory ) {
			histBuyChip.EnableInClassList( "act", displayMode == "purchaseshistory" );
			histSellChip.EnableInClassList( "act", displayMode == "saleshistory" );
		}
    // The title comes from one of three sources: the presenter's card title in "cardoffers", the
    // cede key in "cede", and TitleKey(mode) for every other mode.
    titleLbl.text = displayMode == "cardoffers" ? presenter.CardOffersTitle :
                    displayMode == "cede" ? T._(MarketPopupPresenter.CedeTitleKey) :
                    T._(MarketPopupPresenter.TitleKey(displayMode));
    searchBar.style.display = presenter.SearchVisible ? DisplayStyle.Flex : DisplayStyle.None;
	}

	private void ResetSearch() {
		// Pausing the pending debounce keeps a reset from firing a search for text that was just
		// cleared.
		if ( searchDebounce != null ) searchDebounce.Pause();
		if ( searchInput != null )
			searchInput.SetValueWithoutNotify( "" );
		if ( searchPh != null )
			searchPh.style.display = DisplayStyle.Flex;
	}

	// recherche serveur : chaque frappe relance un délai de 300 ms avant la
	// requête, avec une seule tâche planifiée réutilisée.
	private void OnSearchTyped(string text) {
		// The placeholder updates on every keystroke, even when the presenter then rejects the
		// text.
		if ( searchPh != null ) searchPh.style.display = string.IsNullOrEmpty( text ) ? DisplayStyle.Flex : DisplayStyle.None;
		// A false return from the presenter means no reload is scheduled for this text.
		if ( !presenter.SearchTyped( text ) ) return;
		// Typing "a", "b", "c" quickly calls ExecuteLater(300) three times on the same item, so
		// LoadPage(0) runs once, 300 ms after the last key.
		if ( searchDebounce == null )
			searchDebounce = searchBar.schedule.Execute( () => presenter.LoadPage( 0 ) );
		searchDebounce.ExecuteLater( 300 );
	}

	// Vue tableau hors tactile, ou si la composition l'impose.
	private bool OffersAsTable {
		// True whenever the device is not touch-first; on touch-first devices only the
		// composition's OfferTable setting forces the table.
		get { return composition.OfferTable || !NewUI.UITK.TouchFirst; }
	}

	// Offres d'une fiche : pagination, tendance, puis lignes
	private void RenderCardOffers() {
		var card = presenter.CardForOffers;
		body.Clear();
		// The pager sits at the top of the body, not in the footer, which is why the footer is
		// hidden at the end.
		var pager = UITK.E( "mks-pager mks-pager--modal" );
		body.Add( pager );
    body.Add(MarketView.SiteTrendRow(card));
		// The phone class applies only when the phone layout shows stacked rows, not a table.
		body.contentContainer.EnableInClassList( "mks--phone", UITK.PhoneLayout && !OffersAsTable );
		// Les lignes reçoivent leur hôte ici : RenderCardOffersRows ne fera
		// que les reconstruire.
		cardOffersRows = UITK.E( "mks-rows" );
		// The ellipsis note shows until RenderCardOffersRows fills this host.
		cardOffersRows.Add( UITK.L( "mks-note", "…" ) );
		// Only reached when the composition forces a table on a touch-first device. The table is
		// then wrapped in a drag-scrollable horizontal view so its width can exceed the screen.
		if ( OffersAsTable && NewUI.UITK.TouchFirst ) {
			var hscroll = new ScrollView( ScrollViewMode.Horizontal );
			hscroll.AddToClassList( "mks-hscroll" );
			hscroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
			hscroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
			NewUI.UITK.EnableDragScroll( hscroll );
			// mks-hinner porte la largeur min : en-tête et lignes s'y alignent.
			var table = UITK.E( "mks-hinner" );
			table.Add( MarketView.SiteOfferHeader() );
			table.Add( cardOffersRows );
			hscroll.Add( table );
			body.Add( hscroll );
		} else {
			// Outside touch-first devices, table mode puts the header directly above the rows.
			if ( OffersAsTable ) body.Add( MarketView.SiteOfferHeader() );
			body.Add( cardOffersRows );
		}
		MarketView.SitePager( pager, presenter.CardOffersPage, presenter.CardOffersPages,
			p => { presenter.CardOffersGoTo( p ); body.scrollOffset = Vector2.zero; } );
		footer.style.display = DisplayStyle.None;
	}

	// Reconstruit seulement les lignes d'offres de la fiche : empilées hors
	// vue tableau.
	private void RenderCardOffersRows() {
		var list = cardOffersRows;
		// A rows host without a panel has been detached by a later body rebuild, so nothing is
		// drawn into it.
		if ( list == null || list.panel == null ) return;
		list.Clear();
		List<MarketOffer> offs = presenter.CardOffers;
		// An empty result leaves one note in place of rows.
		if ( offs.Count == 0 ) { list.Add( UITK.L( "mks-note", T._("No offer.") ) ); return; }
		bool stack = !OffersAsTable;
		// Both row builders receive this GameObject; stacked rows are used whenever the table view
		// is off.
		foreach ( var o in offs ) list.Add( stack ? MarketView.SiteOfferStackRow( o, gameObject ) : MarketView.SiteOfferRow( o, gameObject ) );
	}

	private void Render(List<MarketOffer> offers) {
		body.Clear();
    // A null list signals a failed load, which is told apart from an empty list with its own
    // message.
    if ( offers == null ) {
      body.Add(UITK.L( "empty-note muted", T._("Could not load this list. Try again in a moment.")));
			RefreshPager();
			return;
		}
    if (offers.Count == 0) {
      // An empty list reads "No match." only while a server search string is set.
      string empty = presenter.ServerSearch.Length > 0 ? T._("No match.") : T._("Nothing here.") ;
      body.Add( UITK.L("empty-note muted", empty));
		} else {
			// Rows that throw are counted and logged with the mode, so one bad entry cannot lose
			// the rest. With 2 failures the note reads "2 entries could not be displayed."
			int failed = 0;
			foreach (var o in offers) {
				// Une entrée malformée ne fait pas perdre toute la liste
				try { body.Add( OfferRow( o ) ); }
				catch (Exception e) { failed++; Debug.LogError("Market row failed to build (" + presenter.Mode + ")\n" + e); }
			}
			if ( failed > 0 ) body.Add( UITK.L( "empty-note muted", T._("{0} entries could not be displayed.", failed) ) );
			// Manette : focus sur la première action de la liste plutôt que
			// sur la fermeture
			NewUI.UINavMng.FocusInitial(body.Q(null, "btn") ?? body.Q(null, "offer"));
		}
		// The pager is refreshed on the success path and, above, on the failure path.
		RefreshPager();
	}

	// Texte du vendeur ou de l'acheteur d'une ligne
	private string OwnerTextFor( MarketOffer o ) {
		// The presenter returns a translation key and fills owner through the out parameter. An
		// empty key yields no text, and only keys containing {0} get the owner inserted.
		string key = presenter.OwnerKey( o, out string owner );
		if ( key.Length == 0 ) return "";
		return key.Contains( "{0}" ) ? T._( key, owner ) : T._( key );
	}

	private VisualElement OfferRow(MarketOffer o) {
		bool isHist = presenter.IsHistory;
		VisualElement acts = null;
		// Cancel takes precedence over Buy; when neither applies, acts stays null.
		if ( presenter.CanCancel )
			acts = UITK.Btn( "btn sm", T._("Cancel"), () => presenter.Cancel( o ) );
		else if ( presenter.CanBuy )
			acts = MarketView.OfferBuyButton( o, () => presenter.Buy( o ) );
		// Bouton « Céder à… » sur les offres cédables
		if ( presenter.CanCede( o ) ) {
			var acts2 = UITK.E("offer-acts");
			acts2.Add( UITK.Btn( "btn sm primary", T._("Cede to..."), () => presenter.ShowCede( o ) ) );
			acts2.Add( acts );
			acts = acts2;
		}
		// History rows pass 0 as the end time, and a formatted date only when SaleTime is
		// positive. The card action exists only when the offer has a card.
		var row = MarketView.BuildOfferRow( o, OwnerTextFor( o ), isHist ? 0 : o.TimeEnd,
			isHist && o.SaleTime > 0 ? Date( o.SaleTime ) : null, acts,
			o.Card != null ? (Action)(() => MarketView.ShowOfferCard( o )) : null );
		// marque les offres du joueur
		if ( presenter.MarksOwnOffer ) MarketView.MarkOwnOffer( row, o );
		// Raccourci : appui long sur la ligne d'annonce → fiche du personnage
		if ( o.Card != null )
			UITK.OnLongPress(row, () => MarketView.ShowOfferCard( o ), 500);
		// Appui : profil du vendeur ou de l'acheteur
		if ( presenter.ProfileOnTap( o ) )
			UITK.OnClick(row, () => presenter.OpenProfile(o));
		return row;
	}

	// ── Cession : formulaire embarqué
	private void RenderCedeState() {
		// With no offer being ceded, only the footer is cleared. With an offer but no candidates
		// yet, a loading note fills the body and the footer is hidden.
		if ( presenter.CedeOffer == null ) { footer.Clear(); return; }
		if ( presenter.CedeCandidates != null ) RenderCede();
		else { footer.Clear(); footer.style.display = DisplayStyle.None; body.Clear(); body.Add( UITK.L( "empty-note muted", "…" ) ); body.scrollOffset = Vector2.zero; }
	}

	private void RenderCede() {
		var o = presenter.CedeOffer;
		// The form fills the body: a preview row, a note, a name field, candidate chips and a
		// price field. Its buttons go to the footer.
		body.Clear();
    body.Add(MarketView.BuildOfferRow( o, T._("Public"), o.TimeEnd, null, null, null ));
    body.Add(UITK.L( "tiny t3 cede-note", T._("The offer becomes a sale reserved to this player, at the price you agreed on, for {0} more days.", presenter.CedeDays)));

    body.Add(UITK.L( "flt-label", T._("Player")));
    TextField nameField = null;
    List<Label> chips = new List<Label>();
    // A chip is highlighted when its userData name equals presenter.CedeName, so typing a
    // candidate's exact name also lights its chip.
    Action paintChips = () => { foreach (var c in chips) c.EnableInClassList("act", c.userData as string == presenter.CedeName); };
    // Declared before the chip lambdas capture it. A chip tap sets nameField.value with
    // notification, which also runs SetCedeName and paintChips through this callback.
    nameField = CedeField(T._("Nickname"), presenter.CedeName, v => { presenter.SetCedeName(v); paintChips(); });
		Action<string, IEnumerable<MarketHandler.CedeCandidate>> addChips = ( title, list ) => {
			var row = UITK.E("chip-row cede-chips");
			foreach ( var c in list ) {
				// Copied per iteration so each chip's lambda keeps its own name.
				string nm = c.Name;  // capturé par pastille
				var chip = UITK.Btn( "chip", nm, () => {
				presenter.PickCedeName(nm);
				nameField.value = nm;
				paintChips();
			} );
				chip.userData = nm;
				chips.Add( chip );
				row.Add( chip );
			}
			// A candidate list with no entries adds neither its label nor an empty row.
			if ( row.childCount == 0 ) return;
			body.Add( UITK.L( "flt-label", title ) );
			body.Add( row );
		};
		addChips( T._("They asked about it"), presenter.Negotiators );
		addChips( T._("Your contacts"), presenter.Contacts );

		// Prix : fourchette autorisée + prix unitaire d'une offre de lot
		long lo = presenter.MinCedePrice, hi = presenter.MaxCedePrice;
    body.Add(UITK.CurrencyAmount(UITK.Currency.Clintz, T._("Agreed price"), "flt-label", 14));
		// The per-unit note exists only for lot offers; for other offers paintEach does nothing.
		Label each = o.IsLot ? UITK.L("tiny t3", "") : null;
		Action paintEach = () => { if ( each != null ) each.text = T._("Price of the whole lot, i.e. {0} Clintz each", BradaRio.GetCleanNumber(presenter.CedePriceEach)); };
    CedeField(BradaRio.GetCleanNumber(lo) + " – " + BradaRio.GetCleanNumber(hi), presenter.CedePriceText, v => { presenter.SetCedePrice(v); paintEach(); });
		// Painted once at build time so the note is correct before the first edit.
		if ( each != null ) { paintEach(); body.Add( each ); }

    VisualElement fa = UITK.E("flt-actions");
    // The mobile actions class is added only when the composition asks for it.
    if (composition.MobileActions)
      fa.AddToClassList("flt-actions--mob");
    fa.Add(UITK.Btn("btn", T._("Close"), presenter.BackToMySales) );
    fa.Add(UITK.Btn("gbtn", T._("Cede"), presenter.Cede) );
    footer.Add(fa);
    footer.style.display = DisplayStyle.Flex;
		// Gamepad focus starts on the name field.
		NewUI.UINavMng.FocusInitial(nameField);
	}

	/// <summary>
	/// Appends a placeholder-backed input row to the body and returns the field. The placeholder
	/// shows only while the value is empty, and every change passes a non-null string to onChange.
	/// </summary>
	private TextField CedeField(string placeholder, string value, Action<string> onChange) {
    VisualElement row = UITK.E("search gp-input");
    TextField field = new TextField();
    field.value = value ?? "";
    Label ph = UITK.L( "search-ph", placeholder );
    ph.pickingMode = PickingMode.Ignore;
    ph.style.display = string.IsNullOrEmpty(field.value) ? DisplayStyle.Flex : DisplayStyle.None;
		field.Add( ph );
    field.RegisterValueChangedCallback(e => { ph.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None; onChange(e.newValue ?? ""); });
		TextFieldSubmit.SubmitOnEnter( field );
    row.Add(field);
    body.Add(row);
		return field;
	}

	/// <summary>
	/// Formats the timestamp as day/month/year with two-digit day and month.
	/// </summary>
	private static string Date(long ts) {
    return AcuteUtils.GetDateTimeFromTimestamp(ts).ToString("dd/MM/yyyy");
	}

	private void RefreshPager() {
    footer.Clear();
    // When the presenter hides the pager, the footer is emptied and collapsed.
    if (!presenter.PagerVisible) {
      footer.style.display = DisplayStyle.None;
			return;
		}
    footer.style.display = DisplayStyle.Flex;
    VisualElement pager = UITK.E("pager");
    Label prevBtn = UITK.Btn("btn sm", "\u2039", presenter.PrevPage);
    // Page is zero-based: on page 0 the label reads "1" and the previous button is disabled. The
    // next button follows HasNext.
    prevBtn.SetEnabled(presenter.Page > 0);
    pager.Add( prevBtn );
    pager.Add( UITK.L("pager-lbl", (presenter.Page + 1).ToString()));
    Label nextBtn = UITK.Btn("btn sm", "\u203a", presenter.NextPage);
    nextBtn.SetEnabled(presenter.HasNext);
    pager.Add( nextBtn );
    footer.Add(pager);
	}

	// ── ouverture / fermeture
	private void Open() {
		// annule une fermeture en cours
    UITK.CancelClose(sheet);
    root.pickingMode = PickingMode.Position;
    scrim.AddToClassList("on");
    sheet.AddToClassList("on");
    UITK.SheetIn(sheet);
    // Each opening starts at the top of the body.
    body.scrollOffset = Vector2.zero;
	}

	public void Hide() {
		if ( !built ) return;
    // Animates the scrim and sheet out over 240 ms, then FinishClose drops the "on" classes and
    // lets pointer input pass through again.
    UITK.CloseSheet(scrim, sheet, FinishClose, 240);
	}

	private void FinishClose() {
		scrim.RemoveFromClassList( "on" );
		sheet.RemoveFromClassList( "on" );
		root.pickingMode = PickingMode.Ignore;
	}

	// ── Adaptateurs : accès à MarketHandler / MarketFiltersUI pour le
	// presenter, qui ne référence pas ces types.

	private sealed class MarketPopupData : IMarketPopupData {
		private static MarketFiltersUI Filters {
			// Yields null when HomeScene or its MarketView is missing, and each member below then
			// falls back to a default.
			get {
				return HomeScene.Instance != null && HomeScene.Instance.MarketView != null
						   ? HomeScene.Instance.MarketView.FiltersUI
						   : null;
			}
		}

		public void LoadMySales(int page, Action<List<MarketOffer>, bool> done, string search) {
			MarketHandler.LoadMySales(page, done, search);
		}
		public void LoadPrivateSales(int page, Action<List<MarketOffer>, bool> done, string search) {
			MarketHandler.LoadPrivateSales(page, done, search);
		}
		public void GetSalesHistory(int page, Action<List<MarketOffer>, bool> done) {
			MarketHandler.GetSalesHistory(page, done);
		}
		public void GetPurchasesHistory(int page, Action<List<MarketOffer>, bool> done) {
			MarketHandler.GetPurchasesHistory(page, done);
		}
		public void LoadOffers(CardInMarket card, Action<List<MarketOffer>> done, int page, int perPage, string stateFilter, string saleKind, bool hideNegotiable) {
			// Card est la classe de base : passage direct
			MarketHandler.LoadOffers(card, done, page, perPage, stateFilter, saleKind, hideNegotiable);
		}
		public void GetCedeCandidates(MarketOffer o, Action<List<MarketHandler.CedeCandidate>> done) {
			MarketHandler.GetCedeCandidates(o, done);
		}

		/// <summary>
		/// Without filters, offer state and sale kind read "all", negotiable offers are not hidden,
		/// the edition name is empty and every offer matches.
		/// </summary>
		public string OffersStateFilter { get { return Filters != null ? Filters.OffersStateFilter : "all"; } }
		public string SaleKind { get { return Filters != null ? Filters.SaleKind : "all"; } }
		public bool HideNegotiable { get { return Filters != null && Filters.HideNegotiable; } }
		public string ActiveEditionName { get { return Filters != null ? Filters.ActiveEditionName : ""; } }
		public bool OfferMatchesEdition(MarketOffer o) { return Filters == null || Filters.OfferMatchesEdition(o); }
		public int SiteOfferCount(CardInMarket card) { return MarketView.SiteOfferCount(card); }
		public IEnumerable<MarketOffer> InServerOrder(IEnumerable<MarketOffer> offers) { return MarketView.InServerOrder(offers); }

		// plancher de cession : 50 Clintz par exemplaire
		public bool NegotiationOpen { get { return MarketHandler.NegotiationOpen; } }
		/// <summary>
		/// Fixed cede floor per copy; the limits after it come from the client parameters.
		/// </summary>
		public long MinCedePricePerCopy { get { return 50L; } }
		public long MaxSalePrice { get { return GameMng.Instance.ClientParameters.MaxSalePrice; } }
		public int NbDaysExpirationSales { get { return GameMng.Instance.ClientParameters.NbDaysExpirationSales; } }
	}

	// Déclenche les actions de MarketHandler et les retours (profil, page
	// du site, alerte).
	private sealed class MarketPopupActions : IMarketPopupActions {
		private readonly MarketPopupUITKView view;
		public MarketPopupActions(MarketPopupUITKView view) { this.view = view; }

		public void CancelSale(MarketOffer o, Action done) { MarketHandler.CancelSale(o, done); }
		public void BuyOffer(MarketOffer o, Action done) {
			// The view's GameObject and a sound name are passed along with the purchase request.
			MarketHandler.BuyOffer(o, done, view.gameObject, null,
				"slotmachine_bet_plus" );
		}
		public void CedeSale(MarketOffer o, string name, long price, Action done) { MarketHandler.CedeSale(o, name, price, done); }
		/// <summary>
		/// Does nothing when the home scene or its market view is missing.
		/// </summary>
		public void RefreshSalesDots() { if ( HomeScene.Instance != null && HomeScene.Instance.MarketView != null ) HomeScene.Instance.MarketView.RefreshSalesDots(); }

		public void ShowProfile(Player p) { PopupsMng.Instance.ShowProfile(p); }

    public void OpenSitePage(string path) { LinkURL.OpenSitePage(path, false); }
    /// <summary>
    /// Only the title is treated as a translation key; the text is shown exactly as given.
    /// </summary>
    public void Alert(string titleKey, string text) { GenericPopupView.Instance.Show( T._( titleKey ), text, false); }
	}
}
