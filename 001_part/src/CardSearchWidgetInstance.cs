/*
 * Implements a card search panel in UI Toolkit. It reads its filter choices from the catalog
 * manager and builds a query from a name field plus colour, rarity, set, set-type, format,
 * card-type and keyword filters, then shows the results as pages of buttons. Picking a result
 * resolves it through the card source manager, stores it as the selection, and raises events that
 * carry the card and a group of all its printings; "Display Matches" publishes the current page as
 * a group instead. Filter handlers call UpdateClearButtonState and UpdateSearchAttention. The
 * second compares a JSON snapshot of the current criteria with the one last searched, to decide
 * whether the search button should call for attention. Set-type preferences are written back to
 * the settings object after each change, and Dispose unhooks the handlers and drops all event
 * subscribers and the selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One object fills several roles at once: layout item, card-group source and card-selection
/// source. SelectResult, SelectCard, ResetSearch and DisplayTheseMatches raise the events behind
/// those roles.
/// </summary>
public class CardSearchWidgetInstance : IWorkspaceLayoutItem, ICardGroupReferenceSource, IWorkspaceSource, ICardSelectionSource, IDisposable
{
    /// <summary>
    /// Order matters. When the last colour is switched off, the "none left" fallback turns on the
    /// next code in this array, wrapping from C back to W. In ALL mode, C cannot be on together
    /// with any other code.
    /// </summary>
    private static readonly string[] ColorCodes = { "W", "U", "B", "R", "G", "C" };

    /// <summary>
    /// Set once the current page has been pushed out as the card group through Display Matches.
    /// While it is set, each newly displayed page republishes the matches. A reset without clearing
    /// the selection falls back to the printings group of the selected card.
    /// </summary>
    private bool displayingSearchMatches;
    private bool disposed;
    /// <summary>
    /// Query of the last successful search, or null when there is no result set. Paging changes its
    /// PageNumber in place, and its PageSize sets the page count.
    /// </summary>
    private CardCatalogMGR.CardSearchQuery activeSearchQuery;
    /// <summary>
    /// 0 means All Sets. A value n above 0 selects availableSets[n - 1]. The set popup options and
    /// BuildSearchQuery use the same offset of one.
    /// </summary>
    private int selectedSetIndex;
    /// <summary>
    /// Match count reported by the last page fetch. ChangeSearchPage uses it to bound the page
    /// number.
    /// </summary>
    private int totalSearchMatches;
    private List<CardCatalogMGR.CardSearchSetOption> availableSets = new();
    private List<CardCatalogMGR.CardSearchTypeOption> availableCardTypeKeywords = new();
    private List<CardSearchResult> currentSearchPage = new();
    private List<string> availableCardTypeCategories = new();
    private List<string> availableFormats = new();
    private List<string> availableRarities = new();
    /// <summary>
    /// Null stands for the "All Types" category in the card type popup, so no category narrows the
    /// keyword list.
    /// </summary>
    private string selectedCardTypeCategory;
    private readonly Button cardTypeFilter;
    private readonly Button cardTypePopupClose;
    private readonly Button clearNameButton;
    private readonly Button displayMatchesButton;
    private readonly Button executeSearchButton;
    private readonly Button nextPageButton;
    private readonly Button previousPageButton;
    private readonly Button resetSearchButton;
    private readonly Button setFilter;
    private readonly Button setPopupClose;
    private readonly Button setTypesExpand;
    private readonly Button setTypesIncludeAll;
    private readonly Button setTypesRemoveAll;
    private readonly CardCatalogMGR cardCatalogMGR;
    private readonly CardSourceMGR cardSourceMGR;
    private readonly DropdownField formatFilter;
    private readonly FirstStrikeWidgetButton clearButtonVisual;
    private readonly FirstStrikeWidgetButton displayMatchesButtonVisual;
    private readonly FirstStrikeWidgetButton nextButtonVisual;
    private readonly FirstStrikeWidgetButton previousButtonVisual;
    private readonly FirstStrikeWidgetButton searchButtonVisual;
    private readonly Label pageIndicator;
    private readonly Label searchResultsCount;
    private readonly Label selectedCardName;
    private readonly ScrollView cardTypePopupScroll;
    private readonly ScrollView resultsScroll;
    private readonly ScrollView setPopupScroll;
    private readonly ScrollView setTypeScroll;
    private readonly TextField cardTypePopupSearch;
    private readonly TextField searchField;
    private readonly TextField setPopupSearch;
    private readonly Toggle setTypesInList;
    private readonly Toggle setTypesInResults;
    private readonly VisualElement cardTypeFilterRows;
    private readonly VisualElement cardTypePopup;
    private readonly VisualElement cardTypePopupCategories;
    private readonly VisualElement cardTypePopupOptions;
    private readonly VisualElement colorOptions;
    private readonly VisualElement rarityOptions;
    private readonly VisualElement results;
    private readonly VisualElement setPopup;
    private readonly VisualElement setPopupOptions;
    private readonly VisualElement setTypeOptions;
    private readonly WidgetHeader widgetHeader;
    private readonly VisualElement colorMatchMode;
    private readonly Dictionary<string, Toggle> colorToggles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Toggle> rarityToggles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Toggle> setTypeToggles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set types the user switched off, compared case-insensitively. The constructor loads them
    /// from Settings, and SaveSetTypePreferences writes them back, sorted, after each change.
    /// </summary>
    private readonly HashSet<string> disabledSetTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> availableKeywords = new();
    private readonly List<string> availableSetTypes = new();
    private readonly List<string> selectedKeywords = new();
    private readonly List<string> selectedCardTypeKeywords = new();
    /// <summary>
    /// ANY/ALL choices. BuildSearchQuery sends a true value only when more than one item of that
    /// kind is selected.
    /// </summary>
    private bool matchAllCardTypes;
    private bool matchAllColors;
    private bool matchAllKeywords;
    /// <summary>
    /// Set after a failed search. It keeps the search button's attention effect on even when the
    /// criteria equal the last applied snapshot, so a retry is still prompted.
    /// </summary>
    private bool lastSearchFailed;
    private readonly VisualElement keywordPopup;
    private readonly VisualElement keywordPopupOptions;
    private readonly ScrollView keywordPopupScroll;
    private readonly TextField keywordPopupSearch;
    private readonly Button keywordPopupClose;
    private readonly Button keywordFilter;
    private readonly VisualElement keywordFilterRows;
    /// <summary>
    /// JSON snapshot of the criteria at the last successful search or reset. UpdateSearchAttention
    /// compares the current criteria against it.
    /// </summary>
    private string lastAppliedSearchCriteria;


    public event Action<CardVersion> CardSelectionChanged;

    public WorkspaceItemConfig ItemConfig { get; }
    public WorkspaceItem WorkspaceItem { get; }
    public VisualElement Root { get; }
    public CardSearchWorkspaceSettings Settings { get; }
    public Button SettingsButton => widgetHeader.SettingsButton;
    /// <summary>
    /// Handler that outside code attaches to the settings button. Dispose detaches it from the
    /// button's clicked event if one is set.
    /// </summary>
    public Action SettingsButtonClicked { get; set; }
    public CardSource SelectedCardSource { get; private set; }
    public CardVersion SelectedCardVersion { get; private set; }
    public string SourceId => ItemConfig.ItemId;
    public string SourceName => "Card Search";
    public CardGroupReference CurrentCardGroupReference { get; private set; }
    public WorkspaceItemSizeRequest SizeRequest { get; } = new WorkspaceItemSizeRequest();
    public CardVersion CurrentCardSelection => SelectedCardVersion;
    public event Action<CardGroupReference> CardGroupReferenceChanged;
    public event Action<CardSearchWidgetInstance> SelectionChanged;
    public CardSearchWidgetInstance(
        WorkspaceItemConfig itemConfig,
        WorkspaceItem workspaceItem,
        VisualElement root,
        CardSearchWorkspaceSettings settings,
        CardCatalogMGR cardCatalogMGR,
        CardSourceMGR cardSourceMGR,
        Material buttonAttentionMaterial,
        Texture2D buttonBackgroundTexture)
    {
        // Each dependency is checked up front, so a null argument fails with ArgumentNullException
        // before any UI element is touched.
        ItemConfig = itemConfig ?? throw new ArgumentNullException(nameof(itemConfig));
        WorkspaceItem = workspaceItem ?? throw new ArgumentNullException(nameof(workspaceItem));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.cardCatalogMGR = cardCatalogMGR ?? throw new ArgumentNullException(nameof(cardCatalogMGR));
        this.cardSourceMGR = cardSourceMGR ?? throw new ArgumentNullException(nameof(cardSourceMGR));
        if (root == null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        // The given element is used when it is itself the widget. Otherwise the widget is looked
        // up among its descendants; if that lookup misses, Root is null and the required-element
        // check below rejects it.
        Root = root.name == "card-search-widget" ? root : root.Q<VisualElement>("card-search-widget");
        widgetHeader = new WidgetHeader(Root);
        widgetHeader.SetTitle("Card Search");
        widgetHeader.SetSettingsTooltip("Card Search Settings");
        // Creates header settings when none exist, so the header always has something to apply and
        // the same object is what ApplySettings uses later.
        Settings.Header ??= new WidgetHeaderSettings();
        widgetHeader.ApplySettings(Settings.Header);
        selectedCardName = Root?.Q<Label>("selected-card-name");
        searchField = Root?.Q<TextField>("search-field");
        clearNameButton = Root?.Q<Button>("clear-name-button");
        colorOptions = Root?.Q<VisualElement>("color-options");
        colorMatchMode = Root?.Q<VisualElement>("color-match-mode");
        setFilter = Root?.Q<Button>("set-filter");
        setPopup = Root?.Q<VisualElement>("set-popup");
        setPopupOptions = Root?.Q<VisualElement>("set-popup-options");
        setPopupScroll = Root?.Q<ScrollView>("set-popup-scroll");
        setPopupSearch = Root?.Q<TextField>("set-popup-search");
        setPopupClose = Root?.Q<Button>("set-popup-close");
        cardTypeFilter = Root?.Q<Button>("card-type-filter");
        cardTypePopup = Root?.Q<VisualElement>("card-type-popup");
        cardTypePopupClose = Root?.Q<Button>("card-type-popup-close");
        cardTypePopupSearch = Root?.Q<TextField>("card-type-popup-search");
        cardTypePopupCategories = Root?.Q<VisualElement>("card-type-popup-categories");
        cardTypePopupScroll = Root?.Q<ScrollView>("card-type-popup-scroll");
        cardTypePopupOptions = Root?.Q<VisualElement>("card-type-popup-options");
        cardTypeFilterRows = Root?.Q<VisualElement>("card-type-filter-rows");
        keywordFilter = Root?.Q<Button>("keyword-filter");
        keywordPopup = Root?.Q<VisualElement>("keyword-popup");
        keywordPopupClose = Root?.Q<Button>("keyword-popup-close");
        keywordPopupSearch = Root?.Q<TextField>("keyword-popup-search");
        keywordPopupScroll = Root?.Q<ScrollView>("keyword-popup-scroll");
        keywordPopupOptions = Root?.Q<VisualElement>("keyword-popup-options");
        keywordFilterRows = Root?.Q<VisualElement>("keyword-filter-rows");
        setTypesExpand = Root?.Q<Button>("set-types-expand");
        setTypesInList = Root?.Q<Toggle>("set-types-in-list");
        setTypesInResults = Root?.Q<Toggle>("set-types-in-results");
        setTypesIncludeAll = Root?.Q<Button>("set-types-include-all");
        setTypesRemoveAll = Root?.Q<Button>("set-types-remove-all");
        setTypeScroll = Root?.Q<ScrollView>("set-type-scroll");
        setTypeOptions = Root?.Q<VisualElement>("set-type-options");
        rarityOptions = Root?.Q<VisualElement>("rarity-options");
        // The format dropdown is swapped in place for the custom dropdown type. If the field is
        // not found, the null result is caught by the required-element check that follows.
        formatFilter = ReplaceWithFirstStrikeDropdown(Root, "format-filter");
        executeSearchButton = Root?.Q<Button>("execute-search-button");
        resetSearchButton = Root?.Q<Button>("reset-search-button");
        searchResultsCount = Root?.Q<Label>("search-results-count");
        previousPageButton = Root?.Q<Button>("previous-page-button");
        nextPageButton = Root?.Q<Button>("next-page-button");
        pageIndicator = Root?.Q<Label>("page-indicator");
        displayMatchesButton = Root?.Q<Button>("return-to-results-button");
        results = Root?.Q<VisualElement>("results");
        resultsScroll = Root?.Q<ScrollView>("results-scroll");
        // Every element in this list must exist. If any is missing, construction stops with an
        // ArgumentException before any handler has been registered.
        if (Root == null ||
            selectedCardName == null ||
            searchField == null ||
            resultsScroll == null ||
            results == null ||
            colorOptions == null ||
            setFilter == null ||
            rarityOptions == null ||
            executeSearchButton == null ||
            searchResultsCount == null ||
            previousPageButton == null ||
            nextPageButton == null ||
            pageIndicator == null ||
            setPopup == null ||
            setPopupOptions == null ||
            setPopupScroll == null ||
            setPopupSearch == null ||
            setTypesIncludeAll == null ||
            setTypesRemoveAll == null ||
            setTypesExpand == null ||
            setTypeScroll == null ||
            setTypeOptions == null ||
            clearNameButton == null ||
            resetSearchButton == null ||
            setPopupClose == null ||
            displayMatchesButton == null ||
            cardTypeFilter == null ||
            cardTypePopup == null ||
            cardTypePopupClose == null ||
            cardTypePopupSearch == null ||
            cardTypePopupCategories == null ||
            cardTypePopupScroll == null ||
            cardTypePopupOptions == null ||
            colorMatchMode == null ||
            cardTypeFilterRows == null ||
            setTypesInResults == null ||
            setTypesInList == null ||
            formatFilter == null ||
            keywordFilter == null || keywordPopup == null || keywordPopupClose == null || keywordPopupSearch == null || keywordPopupScroll == null || keywordPopupOptions == null || keywordFilterRows == null)
        {
            throw new ArgumentException("CardSearchWidget.uxml is missing a required named element.", nameof(root));
        }

        // The reset button hosts a widget-button template. Its own text is blanked so only the
        // template shows, and a missing template is rejected explicitly here.
        resetSearchButton.text = string.Empty;
        resetSearchButton.AddToClassList("first-strike-widget-button-host");
        VisualElement clearButtonElement = resetSearchButton.Q<VisualElement>("first-strike-widget-button");
        if (clearButtonElement == null)
        {
            throw new ArgumentException("CLEAR button is missing its FirstStrikeWidgetButton template.", nameof(root));
        }

        clearButtonVisual = new FirstStrikeWidgetButton(clearButtonElement);
        clearButtonVisual.SetText("Clear", "Reset Filters");

        searchButtonVisual = new FirstStrikeWidgetButton(executeSearchButton.Q<VisualElement>("first-strike-widget-button"));
        searchButtonVisual.SetText("Search", "Using Selected Filters");
        // Only the search button gets the attention effect. UpdateSearchAttention switches it on
        // while the filters differ from the last search or that search failed.
        searchButtonVisual.ConfigureAttentionEffect(buttonAttentionMaterial, buttonBackgroundTexture);

        previousButtonVisual = new FirstStrikeWidgetButton(previousPageButton.Q<VisualElement>("first-strike-widget-button"));
        previousButtonVisual.SetText("Previous", "Results Page");

        displayMatchesButtonVisual = new FirstStrikeWidgetButton(displayMatchesButton.Q<VisualElement>("first-strike-widget-button"));
        displayMatchesButtonVisual.SetText("Display Matches", "To Linked Multi-Card Viewer");

        nextButtonVisual = new FirstStrikeWidgetButton(nextPageButton.Q<VisualElement>("first-strike-widget-button"));
        nextButtonVisual.SetText("Next", "Results Page");

        clearNameButton.text = string.Empty;
        clearNameButton.tooltip = "Clear card name";
        clearNameButton.style.backgroundImage = new StyleBackground(ScriptMGR.Instance.resourceMGR.closeButton);
        setPopupClose.text = string.Empty;
        setPopupClose.tooltip = "Close Set selection";
        setPopupClose.style.backgroundImage = new StyleBackground(ScriptMGR.Instance.resourceMGR.closeButton);
        cardTypePopupClose.text = string.Empty;
        cardTypePopupClose.tooltip = "Close Card Type selection";
        cardTypePopupClose.style.backgroundImage = new StyleBackground(ScriptMGR.Instance.resourceMGR.closeButton);
        // Results, filters and the popups below scroll sideways only; their vertical scrollers are
        // hidden.
        resultsScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
        resultsScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        ScrollView filtersScroll = Root.Q<ScrollView>("filters-scroll");
        filtersScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
        filtersScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        searchField.RegisterValueChangedCallback(OnSearchChanged);
        clearNameButton.clicked += ClearCardName;
        searchField.textEdition.placeholder = "Any Card Name";
        searchField.textEdition.hidePlaceholderOnFocus = false;
        // The "empty" class tracks whether a text field is blank. This line and each text-change
        // handler keep it in step with the value.
        searchField.EnableInClassList("first-strike-text-field--empty", string.IsNullOrWhiteSpace(searchField.value));
        // Order matters. InitializeFilterChoices fills availableRarities and availableSetTypes,
        // which PopulateRarityOptions and PopulateSetTypeOptions read next.
        InitializeFilterChoices();
        PopulateRarityOptions();
        PopulateColorOptions();
        PopulateColorMatchMode();
        // If this read fails, the card type lists stay empty. The popup then offers only "All
        // Types" and the "No matching card types found." note.
        if (cardCatalogMGR.TryReadSearchCardTypeOptions(out List<string> categoryOptions, out List<CardCatalogMGR.CardSearchTypeOption> cardTypeOptions))
        {
            availableCardTypeCategories = categoryOptions;
            availableCardTypeKeywords = cardTypeOptions;
        }

        if (cardCatalogMGR.TryReadSearchKeywordOptions(out List<string> keywordOptions))
        {
            availableKeywords.AddRange(keywordOptions);
        }
        // Saved disabled types are trimmed, and blank entries dropped, before the set-type toggles
        // are built. That way the toggles start out showing the saved state.
        disabledSetTypes.Clear();
        if (Settings.DisabledSetTypes != null)
        {
            foreach (string setType in Settings.DisabledSetTypes)
            {
                if (!string.IsNullOrWhiteSpace(setType))
                {
                    disabledSetTypes.Add(setType.Trim());
                }
            }
        }

        // SetValueWithoutNotify keeps construction from running the mode handlers, which would
        // otherwise save settings straight back.
        setTypesInList.SetValueWithoutNotify(Settings.FilterSetListByType);
        setTypesInResults.SetValueWithoutNotify(Settings.FilterResultsBySetType);
        // The set-type list starts collapsed; ToggleSetTypeFilters shows and hides it.
        setTypeScroll.style.display = DisplayStyle.None;
        setTypeScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
        setTypeScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        PopulateSetTypeOptions();
        UpdateSetButtonLabel();
        setTypesExpand.clicked += ToggleSetTypeFilters;
        setTypesIncludeAll.clicked += IncludeAllSetTypes;
        setTypesRemoveAll.clicked += RemoveAllSetTypes;
        formatFilter.RegisterValueChangedCallback(OnFilterChanged);
        setPopup.style.display = DisplayStyle.None;
        setPopupScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
        setPopupScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        setPopupSearch.textEdition.placeholder = "Filter by set name or tag...";
        setPopupSearch.textEdition.hidePlaceholderOnFocus = false;
        setPopupSearch.EnableInClassList("first-strike-text-field--empty", string.IsNullOrWhiteSpace(setPopupSearch.value));
        setFilter.clicked += ToggleSetPopup;
        setPopupClose.clicked += CloseSetPopup;
        cardTypePopupSearch.RegisterValueChangedCallback(OnCardTypePopupSearchChanged);
        setPopupSearch.RegisterValueChangedCallback(OnSetPopupSearchChanged);
        setTypesInList.RegisterValueChangedCallback(OnSetTypeListModeChanged);
        setTypesInResults.RegisterValueChangedCallback(OnSetTypeResultsModeChanged);
        executeSearchButton.clicked += ExecuteSearch;
        resetSearchButton.clicked += ClearSearch;
        UpdateClearButtonState();
        cardTypePopup.style.display = DisplayStyle.None;
        cardTypePopupScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
        cardTypePopupScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        cardTypePopupSearch.textEdition.placeholder = "Search card type keywords...";
        cardTypePopupSearch.textEdition.hidePlaceholderOnFocus = false;
        cardTypePopupSearch.EnableInClassList("first-strike-text-field--empty", true);
        cardTypeFilter.clicked += ToggleCardTypePopup;
        cardTypePopupClose.clicked += CloseCardTypePopup;

        keywordPopup.style.display = DisplayStyle.None;
        keywordPopupScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
        keywordPopupScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        keywordPopupSearch.textEdition.placeholder = "Search keywords...";
        keywordPopupSearch.textEdition.hidePlaceholderOnFocus = false;
        keywordPopupSearch.EnableInClassList("first-strike-text-field--empty", true);
        keywordPopupClose.text = string.Empty;
        keywordPopupClose.tooltip = "Close Keyword selection";
        keywordPopupClose.style.backgroundImage = new StyleBackground(ScriptMGR.Instance.resourceMGR.closeButton);
        keywordFilter.clicked += ToggleKeywordPopup;
        keywordPopupClose.clicked += CloseKeywordPopup;
        keywordPopupSearch.RegisterValueChangedCallback(OnKeywordPopupSearchChanged);
        previousPageButton.clicked += PreviousSearchPage;
        nextPageButton.clicked += NextSearchPage;
        displayMatchesButton.clicked += DisplayTheseMatches;
        // Paging and Display Matches stay off until a search succeeds and DisplaySearchPage
        // enables them.
        displayMatchesButton.SetEnabled(false);
        previousPageButton.SetEnabled(false);
        nextPageButton.SetEnabled(false);
        pageIndicator.text = string.Empty;
        SizeRequest.FitToPreferredSize = true;
        // Baseline snapshot of the default filters. With lastSearchFailed false,
        // UpdateSearchAttention finds no difference and leaves the search button's effect off at
        // startup.
        lastAppliedSearchCriteria = CaptureSearchCriteria();
        UpdateSearchAttention();
    }

    /// <summary>
    /// Swaps a named DropdownField for a FirstStrikeDropdownField at the same child index, copying
    /// the name, tooltip and USS classes. Choices and value are not carried over, so
    /// InitializeFilterChoices sets them afterwards. Returns null when the field or its parent is
    /// missing.
    /// </summary>
    private static FirstStrikeDropdownField ReplaceWithFirstStrikeDropdown(VisualElement root, string name)
    {
        DropdownField original = root?.Q<DropdownField>(name);
        if (original == null || original.parent == null)
        {
            return null;
        }
        VisualElement parent = original.parent;
        // The index is read before removal, so Insert puts the replacement back in the original
        // sibling position.
        int index = parent.IndexOf(original);
        var replacement = new FirstStrikeDropdownField
        {
            name = original.name,
            tooltip = original.tooltip
        };

        foreach (string className in original.GetClasses())
        {
            replacement.AddToClassList(className);
        }

        parent.Remove(original);
        parent.Insert(index, replacement);
        return replacement;
    }

    /// <summary>
    /// Loads sets, formats and rarities from the catalog. If the read fails, the lists keep their
    /// earlier contents (empty at construction) and the format dropdown offers only "All Formats".
    /// In both cases the set and format filters are reset to their "no filter" entry.
    /// </summary>
    private void InitializeFilterChoices()
    {
        var formatChoices = new List<string> { "All Formats" };
        if (cardCatalogMGR.TryReadSearchFilterOptions(
            out List<CardCatalogMGR.CardSearchSetOption> setOptions,
            out List<string> formatOptions,
            out List<string> rarityOptionValues))
        {
            availableSets = setOptions;
            availableFormats = formatOptions;
            availableRarities = rarityOptionValues;
            // Known rarities go in game order, and ties among the rest are broken by name,
            // ignoring case. For example, [rare, special, common] sorts to common (0), rare (2),
            // special (5).
            availableRarities.Sort((a, b) =>
            {
                int order = RarityOrder(a).CompareTo(RarityOrder(b));
                return order != 0 ? order : StringComparer.OrdinalIgnoreCase.Compare(a, b);
            });
            availableSetTypes.Clear();
            // Collects distinct set types from the sets, trimmed and compared case-insensitively,
            // so the first spelling seen wins. The result is then sorted, ignoring case.
            var seenSetTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CardCatalogMGR.CardSearchSetOption set in availableSets)
            {
                string setType = set.SetType?.Trim();
                if (!string.IsNullOrEmpty(setType) && seenSetTypes.Add(setType))
                {
                    availableSetTypes.Add(setType);
                }
            }
            availableSetTypes.Sort(StringComparer.OrdinalIgnoreCase);

            // Dropdown index i above 0 maps to availableFormats[i - 1], because "All Formats"
            // takes index 0. BuildSearchQuery relies on this offset.
            foreach (string format in availableFormats)
            {
                formatChoices.Add(format);
            }
        }

        selectedSetIndex = 0;
        setFilter.text = "All Sets";
        formatFilter.choices = formatChoices;
        formatFilter.index = 0;
    }

    /// <summary>
    /// Ranks the known lowercase names 0 to 4. Any other value, including a different
    /// capitalisation, ranks 5 and is ordered by the name comparison.
    /// </summary>
    private static int RarityOrder(string value) => value switch
    {
        "common" => 0, "uncommon" => 1, "rare" => 2, "mythic" => 3, "bonus" => 4, _ => 5,
    };

    /// <summary>
    /// Builds one toggle per rarity, all switched on; all on means no rarity filter. Each handler
    /// makes sure at least one toggle stays on.
    /// </summary>
    private void PopulateRarityOptions()
    {
        rarityOptions.Clear();
        rarityToggles.Clear();
        foreach (string rarity in availableRarities)
        {
            // "mythic" gets a tooltip of its own; other values are title-cased, so "uncommon"
            // becomes "Uncommon". The toggle text is the first letter in upper case, so "uncommon"
            // shows "U".
            string title = rarity == "mythic" ? "Mythic Rare" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(rarity);
            var toggle = new Toggle { text = rarity[..1].ToUpperInvariant(), tooltip = title };
            toggle.AddToClassList("card-search-widget__set-type-mode");
            toggle.AddToClassList("card-search-widget__rarity-option");
            toggle.AddToClassList($"card-search-widget__rarity--{rarity}");
            toggle.SetValueWithoutNotify(true);
            // Runs after the toggle's value has changed, so the scan below already sees this
            // toggle as off.
            toggle.RegisterValueChangedCallback(evt =>
            {
                if (!evt.newValue)
                {
                    bool anyIncluded = false;
                    foreach (Toggle item in rarityToggles.Values)
                    {
                        if (item.value) { anyIncluded = true; break; }
                    }

                    // No rarity left on: the next rarity in sorted order is forced on, wrapping at
                    // the end. With [common, uncommon, rare, mythic], switching off "mythic" while
                    // it is the only one on gives index 3, (3 + 1) % 4 = 0, so "common" turns on.
                    if (!anyIncluded)
                    {
                        int index = availableRarities.IndexOf(rarity);
                        string replacement = availableRarities[(index + 1) % availableRarities.Count];
                        rarityToggles[replacement].SetValueWithoutNotify(true);
                    }
                }
                UpdateClearButtonState();
                UpdateSearchAttention();
            });
            rarityToggles.Add(rarity, toggle);
            rarityOptions.Add(toggle);
        }
    }

    /// <summary>
    /// Returns null, meaning "do not filter", when no rarities are known or all are on; otherwise
    /// it returns the ones switched on. With four rarities and "rare" off, the result is [common,
    /// uncommon, mythic].
    /// </summary>
    private List<string> GetIncludedRarities()
    {
        if (availableRarities.Count == 0)
        {
            return null;
        }

        var rarities = new List<string>();
        foreach (string rarity in availableRarities)
        {
            if (rarityToggles[rarity].value) rarities.Add(rarity);
        }
        return rarities.Count == availableRarities.Count ? null : rarities;
    }

    private void ResetRarityToggles()
    {
        foreach (Toggle toggle in rarityToggles.Values)
        {
            toggle.SetValueWithoutNotify(true);
        }
    }

    /// <summary>
    /// Builds one toggle per colour code, with a tooltip from the code's colour name. All start on,
    /// which GetIncludedColors reads as no colour filter.
    /// </summary>
    private void PopulateColorOptions()
    {
        colorOptions.Clear();
        colorToggles.Clear();
        foreach (string color in ColorCodes)
        {
            var toggle = new Toggle { text = color, tooltip = color switch { "W" => "White", "U" => "Blue", "B" => "Black", "R" => "Red", "G" => "Green", _ => "Colorless" } };
            toggle.AddToClassList("card-search-widget__set-type-mode");
            toggle.AddToClassList("card-search-widget__rarity-option");
            toggle.AddToClassList("card-search-widget__color-option");
            toggle.AddToClassList($"card-search-widget__color--{color.ToLowerInvariant()}");
            toggle.SetValueWithoutNotify(true);
            toggle.RegisterValueChangedCallback(evt =>
            {
                // In ALL mode, colourless and coloured codes exclude each other. Turning on C
                // switches every other colour off, and turning on any colour switches C off.
                if (evt.newValue && matchAllColors)
                {
                    if (color == "C")
                    {
                        foreach (string otherColor in ColorCodes)
                        {
                            if (otherColor != "C") colorToggles[otherColor].SetValueWithoutNotify(false);
                        }
                    }
                    else
                    {
                        colorToggles["C"].SetValueWithoutNotify(false);
                    }
                }
                if (!evt.newValue)
                {
                    bool anyIncluded = false;
                    foreach (Toggle item in colorToggles.Values)
                    {
                        if (item.value) { anyIncluded = true; break; }
                    }

                    // No colour left on: the next code in ColorCodes is forced on. For example,
                    // with only G on, switching G off gives index 4, (4 + 1) % 6 = 5, so C turns
                    // on.
                    if (!anyIncluded)
                    {
                        int index = Array.IndexOf(ColorCodes, color);
                        string replacement = ColorCodes[(index + 1) % ColorCodes.Length];
                        colorToggles[replacement].SetValueWithoutNotify(true);
                    }
                }
                UpdateClearButtonState();
                UpdateSearchAttention();
            });
            colorToggles.Add(color, toggle);
            colorOptions.Add(toggle);
        }
    }

    /// <summary>
    /// Returns null when all six codes are on, so no colour filter is sent. Otherwise it returns
    /// the codes that are on, in ColorCodes order.
    /// </summary>
    private List<string> GetIncludedColors()
    {
        var colors = new List<string>();
        foreach (string code in ColorCodes)
        {
            if (colorToggles[code].value) colors.Add(code);
        }
        return colors.Count == ColorCodes.Length ? null : colors;
    }

    private void ResetColorToggles()
    {
        foreach (Toggle toggle in colorToggles.Values)
        {
            toggle.SetValueWithoutNotify(true);
        }
    }
    /// <summary>
    /// Opening one popup closes the card type and keyword popups. It also clears the set search
    /// text, so the list always opens unfiltered.
    /// </summary>
    private void ToggleSetPopup()
    {
        if (setPopup.style.display.value == DisplayStyle.Flex)
        {
            CloseSetPopup();
            return;
        }

        CloseCardTypePopup();
        CloseKeywordPopup();
        setPopupSearch.SetValueWithoutNotify(string.Empty);
        setPopupSearch.EnableInClassList("first-strike-text-field--empty", true);
        PopulateSetPopup();
        setPopup.style.display = DisplayStyle.Flex;
        setPopup.BringToFront();
        PositionSetPopup();
    }

    private void CloseSetPopup()
    {
        setPopup.style.display = DisplayStyle.None;
    }

    private void ToggleCardTypePopup()
    {
        // Closing the card type popup also closes the keyword popup. Opening it closes only the
        // set popup, and its search text is cleared first.
        if (cardTypePopup.style.display.value == DisplayStyle.Flex) { CloseCardTypePopup(); CloseKeywordPopup(); return; }
        CloseSetPopup();
        cardTypePopupSearch.SetValueWithoutNotify(string.Empty);
        cardTypePopupSearch.EnableInClassList("first-strike-text-field--empty", true);
        PopulateCardTypePopup();
        cardTypePopup.style.display = DisplayStyle.Flex;
        cardTypePopup.BringToFront();
        PositionCardTypePopup();
    }
    /// <summary>
    /// Mirrors ToggleSetPopup for keywords. It closes the other two popups, clears the search text,
    /// rebuilds the options, then positions the popup over the body row.
    /// </summary>
    private void ToggleKeywordPopup()
    {
        if (keywordPopup.style.display.value == DisplayStyle.Flex)
        {
            CloseKeywordPopup();
            return;
        }

        CloseSetPopup();
        CloseCardTypePopup();
        keywordPopupSearch.SetValueWithoutNotify(string.Empty);
        keywordPopupSearch.EnableInClassList("first-strike-text-field--empty", true);
        PopulateKeywordPopup();
        keywordPopup.style.display = DisplayStyle.Flex;
        keywordPopup.BringToFront();
        PositionFilterPopup(keywordPopup);
    }

    private void CloseKeywordPopup()
    {
        keywordPopup.style.display = DisplayStyle.None;
    }

    private void OnKeywordPopupSearchChanged(ChangeEvent<string> evt)
    {
        keywordPopupSearch.EnableInClassList("first-strike-text-field--empty", string.IsNullOrWhiteSpace(evt.newValue));
        PopulateKeywordPopup();
    }

    /// <summary>
    /// Keyword selection is case-insensitive, so "Flying" and "flying" count as the same entry.
    /// </summary>
    private bool IsKeywordSelected(string keyword)
    {
        return selectedKeywords.Exists(value => string.Equals(value, keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Removes the keyword if present and adds it otherwise. It then rebuilds the chip rows below
    /// the filter button and refreshes the button states.
    /// </summary>
    private void ToggleKeyword(string keyword)
    {
        int index = selectedKeywords.FindIndex(value => string.Equals(value, keyword, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            selectedKeywords.RemoveAt(index);
        }
        else
        {
            selectedKeywords.Add(keyword);
        }

        PopulateKeywordFilterRows();
        UpdateClearButtonState();
        UpdateSearchAttention();
    }

    /// <summary>
    /// Rebuilds every option on each open and each keystroke. The search text must appear somewhere
    /// in the keyword, ignoring case; an empty search shows all keywords.
    /// </summary>
    private void PopulateKeywordPopup()
    {
        keywordPopupOptions.Clear();
        string filter = keywordPopupSearch.value?.Trim() ?? string.Empty;
        foreach (string keyword in availableKeywords)
        {
            if (filter.Length > 0 && keyword.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            var option = new Button();
            var name = new Label(keyword);
            name.AddToClassList("card-search-widget__set-option-name");
            option.Add(name);
            var selected = new Label("SELECTED · CLICK TO REMOVE");
            selected.AddToClassList("card-search-widget__card-type-selected-tag");
            option.Add(selected);
            // A click toggles the keyword and updates only this button's selected class. The list
            // is not rebuilt, so the scroll position is kept.
            option.clicked += () =>
            {
                ToggleKeyword(keyword);
                option.EnableInClassList("card-search-widget__set-option--selected", IsKeywordSelected(keyword));
            };
            option.AddToClassList("card-search-widget__set-option");
            option.AddToClassList("card-search-widget__card-type-keyword");
            option.EnableInClassList("card-search-widget__set-option--selected", IsKeywordSelected(keyword));
            keywordPopupOptions.Add(option);
        }

        // If no option passed the filter, a note is shown instead of an empty list.
        if (keywordPopupOptions.childCount == 0)
        {
            keywordPopupOptions.Add(new Label("No matching keywords found."));
        }

        // Each rebuild scrolls back to the top, so the filtered list starts at its first match.
        keywordPopupScroll.scrollOffset = Vector2.zero;
    }
    private void CloseCardTypePopup()
    {
        cardTypePopup.style.display = DisplayStyle.None;
    }

    private void PositionCardTypePopup()
    {
        PositionFilterPopup(cardTypePopup);
    }

    private void PositionSetPopup()
    {
        PositionFilterPopup(setPopup);
    }

    private void OnCardTypePopupSearchChanged(ChangeEvent<string> evt)
    {
        cardTypePopupSearch.EnableInClassList("first-strike-text-field--empty", string.IsNullOrWhiteSpace(evt.newValue));
        PopulateCardTypeKeywords();
    }

    /// <summary>
    /// Places a popup from the top of the body row to the bottom of the widget, less 8 px, with
    /// both values clamped at 0. For example, Root spanning y 100 to 500 and the body starting at
    /// 160 gives top 60 and height 332. Nothing moves if the body row is missing.
    /// </summary>
    private void PositionFilterPopup(VisualElement popup)
    {
        VisualElement bodyRow = Root.Q<VisualElement>("card-search-body");
        if (bodyRow == null)
        {
            return;
        }

        popup.style.top = Mathf.Max(0f, bodyRow.worldBound.yMin - Root.worldBound.yMin);
        popup.style.height = Mathf.Max(0f, Root.worldBound.yMax - bodyRow.worldBound.yMin - 8f);
    }

    /// <summary>
    /// Rebuilds the category pills, with "All Types" (null) first, then the keyword list under the
    /// current category.
    /// </summary>
    private void PopulateCardTypePopup()
    {
        cardTypePopupCategories.Clear();
        AddCardTypeCategory(null, "All Types");
        foreach (string category in availableCardTypeCategories)
        {
            AddCardTypeCategory(category, category);
        }

        PopulateCardTypeKeywords();
    }

    private void AddCardTypeCategory(string category, string label)
    {
        // A click stores the category and rebuilds the whole popup, so the highlighted pill moves.
        // The search text is left as it is and still filters the keywords.
        var button = new Button(() =>
        {
            selectedCardTypeCategory = category;
            PopulateCardTypePopup();
        });
        button.text = label;
        button.AddToClassList("card-search-widget__set-type-pill");
        button.AddToClassList("card-search-widget__card-type-category");
        // When no category is chosen, string.Equals(null, null) is true, so the "All Types" pill
        // is the one highlighted.
        button.EnableInClassList("card-search-widget__card-type-category--selected",
            string.Equals(selectedCardTypeCategory, category, StringComparison.OrdinalIgnoreCase));
        cardTypePopupCategories.Add(button);
    }

    private void PopulateCardTypeKeywords()
    {
        cardTypePopupOptions.Clear();
        string filter = cardTypePopupSearch.value?.Trim() ?? string.Empty;
        foreach (CardCatalogMGR.CardSearchTypeOption option in availableCardTypeKeywords)
        {
            // Under a chosen category, an option stays if its own keyword equals the category or
            // any of its Categories does (ignoring case). The category keyword therefore shows up
            // in its own list.
            if (!string.IsNullOrEmpty(selectedCardTypeCategory) &&
                !string.Equals(option.Keyword, selectedCardTypeCategory, StringComparison.OrdinalIgnoreCase))
            {
                bool include = false;
                foreach (string category in option.Categories)
                {
                    if (string.Equals(category, selectedCardTypeCategory, StringComparison.OrdinalIgnoreCase))
                    {
                        include = true; break;
                    }
                }
                if (!include)
                {
                    continue;
                }
            }

            // The search text must appear somewhere in the keyword, ignoring case; an empty search
            // keeps every option that passed the category step.
            if (filter.Length == 0 || option.Keyword.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var keywordButton = new Button();
                var keywordName = new Label(option.Keyword);
                keywordName.AddToClassList("card-search-widget__set-option-name");
                keywordButton.Add(keywordName);
                var selectedTag = new Label("SELECTED · CLICK TO REMOVE");
                selectedTag.AddToClassList("card-search-widget__card-type-selected-tag");
                keywordButton.Add(selectedTag);
                // A click toggles the card type and restyles only this button, leaving the list
                // and its scroll position as they are.
                keywordButton.clicked += () =>
                {
                    ToggleCardTypeKeyword(option.Keyword);
                    keywordButton.EnableInClassList("card-search-widget__set-option--selected", IsCardTypeSelected(option.Keyword));
                };
                keywordButton.EnableInClassList("card-search-widget__set-option--selected", IsCardTypeSelected(option.Keyword));
                keywordButton.AddToClassList("card-search-widget__set-option");
                keywordButton.AddToClassList("card-search-widget__card-type-keyword");
                cardTypePopupOptions.Add(keywordButton);
            }
        }

        if (cardTypePopupOptions.childCount == 0) cardTypePopupOptions.Add(new Label("No matching card types found."));
        cardTypePopupScroll.scrollOffset = Vector2.zero;
    }

    private void OnSetPopupSearchChanged(ChangeEvent<string> evt)
    {
        setPopupSearch.EnableInClassList("first-strike-text-field--empty", string.IsNullOrWhiteSpace(evt.newValue));
        PopulateSetPopup();
    }

    /// <summary>
    /// Copies the disabled set types into a new sorted list and stores both mode toggles on
    /// Settings. It then asks the workspace manager to save this item's settings.
    /// </summary>
    private void SaveSetTypePreferences()
    {
        Settings.DisabledSetTypes = new List<string>(disabledSetTypes);
        Settings.DisabledSetTypes.Sort(StringComparer.OrdinalIgnoreCase);
        Settings.FilterSetListByType = setTypesInList.value;
        Settings.FilterResultsBySetType = setTypesInResults.value;
        ScriptMGR.Instance.workspaceMGR.SaveItemSettings(ItemConfig, Settings);
    }

    /// <summary>
    /// Gives each set-type toggle one of three states: off when disabled, active when enabled and
    /// applied to results, or overridden when enabled but not applied. A chosen set, or In Results
    /// turned off, keeps the types from being applied. The tooltip gives the reason, with the set
    /// override checked first.
    /// </summary>
    private void UpdateSetTypeVisualStates()
    {
        bool selectedSetOverrides = selectedSetIndex > 0;
        bool activeForSearch = !selectedSetOverrides && setTypesInResults.value;
        foreach (KeyValuePair<string, Toggle> entry in setTypeToggles)
        {
            VisualElement item = entry.Value;
            bool enabled = !disabledSetTypes.Contains(entry.Key);
            item.EnableInClassList("card-search-widget__set-type--off", !enabled);
            item.EnableInClassList("card-search-widget__set-type--active", enabled && activeForSearch);
            item.EnableInClassList("card-search-widget__set-type--overridden", enabled && !activeForSearch);
            item.tooltip = !enabled ? "SetType disabled."
                : selectedSetOverrides ? "Enabled, but the selected Set overrides SetType filtering."
                : !setTypesInResults.value ? "Enabled, but In Results is turned off."
                : "Enabled for search results.";
        }
    }

    /// <summary>
    /// Builds one toggle per known set type. Each starts on unless the type is in disabledSetTypes,
    /// and each handler keeps disabledSetTypes in step with its toggle.
    /// </summary>
    private void PopulateSetTypeOptions()
    {
        setTypeOptions.Clear();
        setTypeToggles.Clear();
        foreach (string setType in availableSetTypes)
        {
            var toggle = new Toggle { text = setType };
            toggle.AddToClassList("card-search-widget__set-type-mode");
            toggle.AddToClassList("card-search-widget__set-type-option");
            toggle.SetValueWithoutNotify(!disabledSetTypes.Contains(setType));
            // After each flip, the visual states, the set button label and the search attention
            // are refreshed. A visible list-filtered popup is rebuilt, and the preferences are
            // saved.
            toggle.RegisterValueChangedCallback(evt =>
            {
                if (evt.newValue)
                {
                    disabledSetTypes.Remove(setType);
                }
                else
                {
                    disabledSetTypes.Add(setType);
                }

                UpdateSetTypeVisualStates();
                UpdateSetButtonLabel();
                UpdateSearchAttention();
                RefreshSetListForSetTypeChanges();
                SaveSetTypePreferences();
            });
            setTypeToggles.Add(setType, toggle);
            setTypeOptions.Add(toggle);
        }

        UpdateSetTypeVisualStates();
    }

    /// <summary>
    /// Clears every disabled type and switches the toggles on without firing their handlers. It
    /// then runs the same refresh and save steps once.
    /// </summary>
    private void IncludeAllSetTypes()
    {
        disabledSetTypes.Clear();
        foreach (Toggle toggle in setTypeToggles.Values)
        {
            toggle.SetValueWithoutNotify(true);
        }

        UpdateSetTypeVisualStates();
        UpdateSetButtonLabel();
        UpdateSearchAttention();
        RefreshSetListForSetTypeChanges();
        SaveSetTypePreferences();
    }

    /// <summary>
    /// Disables every known type and switches the toggles off without firing their handlers. With
    /// In Results on and no set chosen, UpdateSetButtonLabel then shows the "No Set Types Selected"
    /// warning.
    /// </summary>
    private void RemoveAllSetTypes()
    {
        foreach (KeyValuePair<string, Toggle> entry in setTypeToggles)
        {
            disabledSetTypes.Add(entry.Key);
            entry.Value.SetValueWithoutNotify(false);
        }

        UpdateSetTypeVisualStates();
        UpdateSetButtonLabel();
        UpdateSearchAttention();
        RefreshSetListForSetTypeChanges();
        SaveSetTypePreferences();
    }

    /// <summary>
    /// Reads the current display state to flip the list's visibility, and changes the expander text
    /// to match.
    /// </summary>
    private void ToggleSetTypeFilters()
    {
        bool visible = setTypeScroll.style.display.value == DisplayStyle.Flex;
        setTypeScroll.style.display = visible ? DisplayStyle.None : DisplayStyle.Flex;
        setTypesExpand.text = visible ? "Show Set Type Filters" : "Hide Set Type Filters";
    }

    /// <summary>
    /// List mode only changes which sets the popup offers, so a visible popup is rebuilt and the
    /// choice is saved. The search query is left unchanged.
    /// </summary>
    private void OnSetTypeListModeChanged(ChangeEvent<bool> evt)
    {
        if (setPopup.style.display.value == DisplayStyle.Flex) PopulateSetPopup();
        SaveSetTypePreferences();
    }

    /// <summary>
    /// Results mode changes the query through GetIncludedSetTypesForResults, so the toggle states,
    /// the label and the search attention are refreshed before saving.
    /// </summary>
    private void OnSetTypeResultsModeChanged(ChangeEvent<bool> evt)
    {
        UpdateSetTypeVisualStates();
        UpdateSetButtonLabel();
        UpdateSearchAttention();
        SaveSetTypePreferences();
    }

    /// <summary>
    /// Set-type changes alter the popup only when In List is on and the popup is showing; otherwise
    /// nothing is rebuilt.
    /// </summary>
    private void RefreshSetListForSetTypeChanges()
    {
        if (setTypesInList.value && setPopup.style.display.value == DisplayStyle.Flex)
        {
            PopulateSetPopup();
        }
    }

    /// <summary>
    /// Rebuilds the set list. "All Sets" appears only when the search is empty or is part of the
    /// words "All Sets". Each set passes the set-type check first, then must match the search in
    /// its name or its code.
    /// </summary>
    private void PopulateSetPopup()
    {
        setPopupOptions.Clear();
        string filter = setPopupSearch.value?.Trim() ?? string.Empty;
        if (filter.Length == 0 || "All Sets".IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            AddSetPopupOption(0, "—", "All Sets");
        }

        for (int index = 0; index < availableSets.Count; index++)
        {
            CardCatalogMGR.CardSearchSetOption set = availableSets[index];
            // With In List on, sets of a disabled type are hidden. A set with no type is checked
            // as an empty string, which only a disabled empty entry would match.
            if (setTypesInList.value && disabledSetTypes.Contains(set.SetType?.Trim() ?? string.Empty))
            {
                continue;
            }

            if (filter.Length > 0 &&
                (set.SetName?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) ?? -1) < 0 &&
                (set.SetCode?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
            {
                continue;
            }

            // Passing index + 1 keeps the option's index equal to selectedSetIndex, even when
            // earlier sets were skipped.
            AddSetPopupOption(index + 1, $"[{set.SetCode?.ToUpperInvariant()}]", set.SetName);
        }

        if (setPopupOptions.childCount == 0)
        {
            setPopupOptions.Add(new Label("No matching sets found."));
        }

        setPopupScroll.scrollOffset = Vector2.zero;
    }

    /// <summary>
    /// Builds a clickable row of code tag and name that selects the set at this index. The row is
    /// highlighted when it is the current selection.
    /// </summary>
    private void AddSetPopupOption(int index, string tag, string name)
    {
        var option = new Button(() => SelectSet(index));
        option.AddToClassList("card-search-widget__set-option");
        option.EnableInClassList("card-search-widget__set-option--selected", index == selectedSetIndex);

        var tagLabel = new Label(tag);
        tagLabel.AddToClassList("card-search-widget__set-option-tag");
        var nameLabel = new Label(name);
        nameLabel.AddToClassList("card-search-widget__set-option-name");
        option.Add(tagLabel);
        option.Add(nameLabel);
        setPopupOptions.Add(option);
    }

    /// <summary>
    /// The label is chosen in order. A chosen set shows its code and name. With In Results off it
    /// reads All Sets. Otherwise the text depends on how many set types are enabled, and the
    /// warning class is added only in the zero case.
    /// </summary>
    private void UpdateSetButtonLabel()
    {
        setFilter.RemoveFromClassList("card-search-widget__set-filter--warning");
        if (selectedSetIndex > 0 && selectedSetIndex <= availableSets.Count)
        {
            CardCatalogMGR.CardSearchSetOption set = availableSets[selectedSetIndex - 1];
            setFilter.text = $"[{set.SetCode.ToUpperInvariant()}] {set.SetName}";
        }
        else if (!setTypesInResults.value)
        {
            setFilter.text = "All Sets";
        }
        else
        {
            int enabledCount = 0;
            string singleEnabledType = null;
            foreach (string setType in availableSetTypes)
            {
                if (!disabledSetTypes.Contains(setType))
                {
                    enabledCount++;
                    singleEnabledType = setType;
                }
            }

            // With no set types known, 0 equals 0 and the label reads "All Sets" rather than the
            // warning.
            if (enabledCount == availableSetTypes.Count)
            {
                setFilter.text = "All Sets";
            }
            else if (enabledCount == 0)
            {
                setFilter.text = "No Set Types Selected";
                setFilter.AddToClassList("card-search-widget__set-filter--warning");
            }
            else if (enabledCount == 1)
            {
                // A single enabled type is made readable: for example "core_set" becomes "core
                // set", title-cased to "Core Set", giving "All Core Set Sets".
                string label = singleEnabledType.Replace('_', ' ');
                label = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(label.ToLowerInvariant());
                setFilter.text = $"All {label} Sets";
            }
            else
            {
                setFilter.text = $"All Sets matching {enabledCount} types";
            }
        }

    }
    /// <summary>
    /// Choosing "All Sets" (0) keeps the popup open and rebuilds it so the highlight moves. Any
    /// other set closes it. The set-type states change too, because a chosen set overrides them.
    /// </summary>
    private void SelectSet(int index)
    {
        selectedSetIndex = index;
        UpdateSetButtonLabel();
        UpdateSetTypeVisualStates();
        if (index == 0)
        {
            PopulateSetPopup();
        }
        else
        {
            CloseSetPopup();
        }
        UpdateClearButtonState();
        UpdateSearchAttention();
    }

    /// <summary>
    /// The reset button is enabled when any filter differs from its default, when results exist or
    /// the last search failed, or when a card is selected. Set-type toggles are not part of this
    /// check. The clear-name button is only restyled, not disabled.
    /// </summary>
    private void UpdateClearButtonState()
    {
        bool filtersChanged = !string.IsNullOrEmpty(searchField.value) ||
            selectedSetIndex != 0 ||
            GetIncludedColors() != null ||
            GetIncludedRarities() != null ||
            formatFilter.index != 0 ||
            selectedCardTypeKeywords.Count > 0 ||
            selectedKeywords.Count > 0;
        // A failed search is detected through the "Search Failed" label text, so renaming that
        // text changes this check.
        bool hasResultsToClear = activeSearchQuery != null || searchResultsCount.text == "Search Failed";
        resetSearchButton.SetEnabled(filtersChanged || hasResultsToClear || SelectedCardVersion != null);
        clearNameButton.EnableInClassList("card-search-widget__clear-name--empty", string.IsNullOrWhiteSpace(searchField.value));
    }

    private void OnFilterChanged(ChangeEvent<string> evt)
    {
        UpdateClearButtonState();
        UpdateSearchAttention();
    }

    private void ClearSearch()
    {
        ResetSearch(true);
    }

    /// <summary>
    /// Returns every filter to its default and drops the result set. With clearSelection true, it
    /// also drops the selection and notifies listeners only if something was actually set. With
    /// false, the selection is kept, and if the matches were on display the group switches back to
    /// the printings of the selected card.
    /// </summary>
    private void ResetSearch(bool clearSelection)
    {
        if (disposed)
        {
            return;
        }

        bool wasDisplayingSearchMatches = displayingSearchMatches;
        searchField.SetValueWithoutNotify(string.Empty);
        searchField.EnableInClassList("first-strike-text-field--empty", true);
        selectedSetIndex = 0;
        UpdateSetTypeVisualStates();
        UpdateSetButtonLabel();
        setPopupSearch.SetValueWithoutNotify(string.Empty);
        setPopupSearch.EnableInClassList("first-strike-text-field--empty", true);
        CloseSetPopup();
        CloseCardTypePopup();
        CloseKeywordPopup();
        // The mode flag is reset before PopulateColorMatchMode, so ANY is the one drawn as
        // selected.
        matchAllColors = false;
        ResetColorToggles();
        PopulateColorMatchMode();
        ResetRarityToggles();
        formatFilter.index = 0;
        selectedCardTypeKeywords.Clear();
        PopulateCardTypeFilterRows();
        selectedCardTypeKeywords.Clear();
        selectedKeywords.Clear();
        matchAllKeywords = false;
        PopulateKeywordFilterRows();
        matchAllCardTypes = false;
        PopulateCardTypeFilterRows();
        activeSearchQuery = null;
        currentSearchPage.Clear();
        totalSearchMatches = 0;
        results.Clear();
        searchResultsCount.text = "No Search Results";
        pageIndicator.text = string.Empty;
        previousPageButton.SetEnabled(false);
        nextPageButton.SetEnabled(false);
        displayMatchesButton.SetEnabled(false);
        displayingSearchMatches = false;

        if (clearSelection)
        {
            // Flags are read before clearing, so listeners are not told about a change that did
            // not happen. The card events fire first, then the group event with null.
            bool selectionChanged = SelectedCardSource != null || SelectedCardVersion != null;
            bool groupChanged = CurrentCardGroupReference != null;
            SelectedCardSource = null;
            SelectedCardVersion = null;
            CurrentCardGroupReference = null;
            selectedCardName.text = string.Empty;
            if (selectionChanged)
            {
                SelectionChanged?.Invoke(this);
                CardSelectionChanged?.Invoke(null);
            }
            if (selectionChanged || groupChanged)
            {
                CardGroupReferenceChanged?.Invoke(null);
            }
        }
        else if (wasDisplayingSearchMatches)
        {
            // The matches group built from this page is no longer valid once results are cleared,
            // so listeners get the printings group, or null with no selection.
            CurrentCardGroupReference = SelectedCardSource != null ? BuildPrintingGroup(SelectedCardSource) : null;
            CardGroupReferenceChanged?.Invoke(CurrentCardGroupReference);
        }

        // The defaults become the new baseline, so the search button calms down until a filter
        // changes again.
        lastAppliedSearchCriteria = CaptureSearchCriteria();
        lastSearchFailed = false;
        UpdateSearchAttention();
        UpdateClearButtonState();
    }

    /// <summary>
    /// Returns null, meaning no set-type filter, when a set is chosen, In Results is off, or
    /// nothing is disabled. Otherwise it lists the enabled types in sorted order. With all types
    /// disabled the list is empty rather than null.
    /// </summary>
    private List<string> GetIncludedSetTypesForResults()
    {
        if (selectedSetIndex > 0 || !setTypesInResults.value || disabledSetTypes.Count == 0)
        {
            return null;
        }

        var includedTypes = new List<string>();
        foreach (string setType in availableSetTypes)
        {
            if (!disabledSetTypes.Contains(setType))
            {
                includedTypes.Add(setType);
            }
        }

        return includedTypes;
    }

    /// <summary>
    /// Builds a page-one query from the current filters. "All" choices map to null, so no filter is
    /// applied for them.
    /// </summary>
    private CardCatalogMGR.CardSearchQuery BuildSearchQuery()
    {
        int membershipLimit = ScriptMGR.Instance.membershipMGR.ResolveMaximumQueryResults();
        // The page size is the setting clamped between 1 and the membership limit. For example,
        // RecordLimit 500 with a limit of 100 gives 100, and RecordLimit 0 gives 1.
        int maxRecords = Mathf.Clamp(Settings.RecordLimit, 1, membershipLimit);
        // MatchAllColors compares a nullable count. With all six colours on, GetIncludedColors
        // returns null, null > 1 is false, and ANY is sent even if ALL is selected.
        return new CardCatalogMGR.CardSearchQuery
        {
            CardName = searchField.value,
            SetID = selectedSetIndex > 0 && selectedSetIndex <= availableSets.Count ? availableSets[selectedSetIndex - 1].SetID : null,
            IncludedColors = GetIncludedColors(),
            IncludedRarities = GetIncludedRarities(),
            LegalFormat = formatFilter.index > 0 && formatFilter.index <= availableFormats.Count ? availableFormats[formatFilter.index - 1] : null,
            IncludedSetTypes = GetIncludedSetTypesForResults(),
            PageNumber = 1,
            PageSize = maxRecords,
            IncludedCardTypes = selectedCardTypeKeywords.Count > 0 ? new List<string>(selectedCardTypeKeywords) : null,
            MatchAllCardTypes = selectedCardTypeKeywords.Count > 1 && matchAllCardTypes,
            IncludedKeywords = selectedKeywords.Count > 0 ? new List<string>(selectedKeywords) : null,
            MatchAllKeywords = selectedKeywords.Count > 1 && matchAllKeywords,
            MatchAllColors = matchAllColors && GetIncludedColors()?.Count > 1,
        };
    }

    /// <summary>
    /// Snapshot of the criteria used to detect pending changes. The name is trimmed and the page
    /// number and size are zeroed, so trailing spaces, paging and a changed record limit do not
    /// count as changes.
    /// </summary>
    private string CaptureSearchCriteria()
    {
        CardCatalogMGR.CardSearchQuery query = BuildSearchQuery();
        query.CardName = query.CardName?.Trim();
        query.PageNumber = 0;
        query.PageSize = 0;
        return JsonSerializer.Serialize(query);
    }

    /// <summary>
    /// The attention effect shows when the last search failed or the current snapshot differs from
    /// the last applied one, compared as exact strings.
    /// </summary>
    private void UpdateSearchAttention()
    {
        if (disposed)
        {
            return;
        }

        bool hasPendingChanges = lastSearchFailed ||
            !string.Equals(lastAppliedSearchCriteria, CaptureSearchCriteria(), StringComparison.Ordinal);
        searchButtonVisual.SetAttentionEffect(hasPendingChanges);
    }

    /// <summary>
    /// Runs the query from page one. On failure, the old results and activeSearchQuery stay, and
    /// only the count label and the failed flag change. On success, the query becomes the active
    /// one and its snapshot the new baseline.
    /// </summary>
    private void ExecuteSearch()
    {
        if (disposed)
        {
            return;
        }

        CardCatalogMGR.CardSearchQuery query = BuildSearchQuery();
        if (!cardCatalogMGR.TrySearchCards(query, out List<CardSearchResult> searchResults, out int matchCount))
        {
            searchResultsCount.text = "Search Failed";
            lastSearchFailed = true;
            UpdateSearchAttention();
            return;
        }

        // The query is stored before DisplaySearchPage, which reads its PageSize and PageNumber.
        activeSearchQuery = query;
        lastAppliedSearchCriteria = CaptureSearchCriteria();
        lastSearchFailed = false;
        UpdateSearchAttention();
        UpdateClearButtonState();
        DisplaySearchPage(searchResults, matchCount);
    }

    /// <summary>
    /// A single colour code maps to its own class. Blank or null means colourless, and anything
    /// else, such as "WU", is drawn as gold.
    /// </summary>
    private string GetSearchResultColorClass(string colors)
    {
        return colors?.Trim().ToUpperInvariant() switch
        {
            "W" => "card-search-widget__result--white",
            "U" => "card-search-widget__result--blue",
            "B" => "card-search-widget__result--black",
            "R" => "card-search-widget__result--red",
            "G" => "card-search-widget__result--green",
            "" or null => "card-search-widget__result--colorless",
            _ => "card-search-widget__result--gold"
        };
    }

    /// <summary>
    /// Shows one page of results and updates the count label, page indicator and paging buttons. A
    /// result set of exactly one card is selected automatically. Otherwise, if the matches were on
    /// display, the new page is republished as the group.
    /// </summary>
    private void DisplaySearchPage(List<CardSearchResult> pageResults, int matchCount)
    {
        currentSearchPage = pageResults;
        totalSearchMatches = matchCount;
        searchResultsCount.text = matchCount == 1 ? "1 Match Found" : $"{matchCount:N0} Matches Found";
        // For example, 250 matches with a page size of 100 gives ceil(2.5) = 3 pages. Page 1 then
        // disables Previous and enables Next. Zero matches give 0 pages, an empty indicator, and
        // both buttons off.
        int totalPages = Mathf.CeilToInt(matchCount / (float)activeSearchQuery.PageSize);
        pageIndicator.text = totalPages > 0 ? $"Page {activeSearchQuery.PageNumber} of {totalPages}" : string.Empty;
        previousPageButton.SetEnabled(activeSearchQuery.PageNumber > 1);
        nextPageButton.SetEnabled(activeSearchQuery.PageNumber < totalPages);
        results.Clear();
        foreach (CardSearchResult result in currentSearchPage)
        {
            var item = new Button(() => SelectResult(result));
            item.text = result.CardName;
            item.AddToClassList("card-search-widget__result");
            item.AddToClassList(GetSearchResultColorClass(result.Colors));
            results.Add(item);
        }

        ApplyResultSpacing();
        displayMatchesButton.SetEnabled(currentSearchPage.Count > 0);
        // Auto-selection clears displayingSearchMatches through SelectResult, so the else branch
        // is deliberately skipped for that case.
        if (matchCount == 1 && currentSearchPage.Count == 1)
        {
            SelectResult(currentSearchPage[0]);
        }
        else if (displayingSearchMatches && matchCount > 0)
        {
            DisplayTheseMatches();
        }
    }

    private void PreviousSearchPage() { ChangeSearchPage(-1); }
    private void NextSearchPage() { ChangeSearchPage(1); }

    /// <summary>
    /// Steps one page forward or back within 1 to the page count, and ignores requests outside it
    /// or when no search is active. The page number is changed on the active query before fetching,
    /// and restored if the fetch fails.
    /// </summary>
    private void ChangeSearchPage(int direction)
    {
        if (disposed || activeSearchQuery == null)
        {
            return;
        }

        int totalPages = Mathf.CeilToInt(totalSearchMatches / (float)activeSearchQuery.PageSize);
        int newPage = activeSearchQuery.PageNumber + direction;
        if (newPage < 1 || newPage > totalPages)
        {
            return;
        }

        int previousPage = activeSearchQuery.PageNumber;
        activeSearchQuery.PageNumber = newPage;
        if (!cardCatalogMGR.TrySearchCards(activeSearchQuery, out List<CardSearchResult> searchResults, out int matchCount))
        {
            activeSearchQuery.PageNumber = previousPage;
            searchResultsCount.text = "Search Failed";
            return;
        }

        DisplaySearchPage(searchResults, matchCount);
    }

    /// <summary>
    /// Assigning value, rather than using SetValueWithoutNotify, fires OnSearchChanged, which
    /// resets or re-runs the search.
    /// </summary>
    private void ClearCardName()
    {
        if (!disposed)
        {
            searchField.value = string.Empty;
        }
    }

    /// <summary>
    /// Each edit of the name field runs a search right away, unless the field is blank and every
    /// filter is at its default.
    /// </summary>
    private void OnSearchChanged(ChangeEvent<string> evt)
    {
        searchField.EnableInClassList("first-strike-text-field--empty", string.IsNullOrWhiteSpace(evt.newValue));
        UpdateClearButtonState();

        // With nothing to search for, the results are cleared but the selection is kept
        // (ResetSearch(false)).
        if (string.IsNullOrWhiteSpace(evt.newValue) &&
            selectedSetIndex == 0 &&
            GetIncludedColors() == null &&
            GetIncludedRarities() == null &&
            formatFilter.index == 0 &&
            selectedCardTypeKeywords.Count == 0 &&
            selectedKeywords.Count == 0)
        {
            ResetSearch(false);
            return;
        }

        ExecuteSearch();
    }

    /// <summary>
    /// A name-only search that uses the catalog's text overload. It clears the list, and for a
    /// blank name or a failed search leaves it empty. It does not touch paging, counts or
    /// activeSearchQuery.
    /// </summary>
    private void RefreshResults(string searchText)
    {
        results.Clear();
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return;
        }

        int membershipLimit = ScriptMGR.Instance.membershipMGR.ResolveMaximumQueryResults();
        // The same 1-to-membership-limit clamp as BuildSearchQuery.
        int maxRecords = Math.Clamp(Settings.RecordLimit, 1, membershipLimit);
        if (!cardCatalogMGR.TrySearchCards(searchText, maxRecords, out List<CardSearchResult> searchResults))
        {
            return;
        }

        foreach (CardSearchResult result in searchResults)
        {
            var item = new Button(() => SelectResult(result));
            item.text = result.CardName;
            item.AddToClassList("card-search-widget__result");
            item.AddToClassList(GetSearchResultColorClass(result.Colors));
            results.Add(item);
        }

        ApplyResultSpacing();
    }

    /// <summary>
    /// Turns the current page into a one-section group, with one entry per result. Results the
    /// source manager cannot resolve become placeholder entries showing the card name and "Card not
    /// found". The group id includes this widget's id and the page number, so each page gets its
    /// own id.
    /// </summary>
    private CardGroupReference BuildSearchMatchesGroup()
    {
        var entries = new List<CardGroupEntry>();
        foreach (CardSearchResult row in currentSearchPage)
        {
            if (cardSourceMGR.TryGetVersion(row.CatalogID, out CardVersion version))
            {
                entries.Add(new CardGroupEntry(version, 1));
            }
            else
            {
                entries.Add(new CardGroupEntry(null, 1, $"{row.CardName}\nCard not found"));
            }
        }

        var section = new CardGroupSection("matches", "Matches", entries);
        return new CardGroupReference(
            $"search:{SourceId}:page:{activeSearchQuery.PageNumber}",
            $"Search Results — Page {activeSearchQuery.PageNumber}",
            new[] { section });
    }

    /// <summary>
    /// Publishes the current page as the card group and marks it as displayed, so later page
    /// changes republish it. It does nothing without an active search.
    /// </summary>
    private void DisplayTheseMatches()
    {
        if (disposed || activeSearchQuery == null)
        {
            return;
        }

        displayingSearchMatches = true;
        CurrentCardGroupReference = BuildSearchMatchesGroup();
        CardGroupReferenceChanged?.Invoke(CurrentCardGroupReference);
    }

    /// <summary>
    /// Builds a group of every printing that the catalog reports for the card's OracleID.
    /// Unresolved printings become placeholders showing their catalog id. Returns null when there
    /// is no card source or the versions cannot be read.
    /// </summary>
    private CardGroupReference BuildPrintingGroup(CardSource cardSource)
    {
        if (cardSource == null || !cardCatalogMGR.TryReadVersions(cardSource.OracleID, out List<CardCatalogMGR.CardVersionRecord> catalogVersions))
        {
            return null;
        }

        var entries = new List<CardGroupEntry>();
        foreach (CardCatalogMGR.CardVersionRecord catalogVersion in catalogVersions)
        {
            if (cardSourceMGR.TryGetVersion(catalogVersion.CatalogID, out CardVersion version))
            {
                entries.Add(new CardGroupEntry(version, 1));
            }
            else
            {
                entries.Add(new CardGroupEntry(null, 1, $"Catalog card {catalogVersion.CatalogID}\nCard not found"));
            }
        }

        var section = new CardGroupSection("printings", "Printings", entries);
        return new CardGroupReference(
            "oracle:" + cardSource.OracleID,
            cardSource.CardName + " — All Printings",
            new[] { section });
    }

    /// <summary>
    /// Selects a result only if its catalog id resolves to a card version; otherwise the click is
    /// ignored. The matches display ends, the printings group replaces it, and the selection and
    /// group events fire in that order.
    /// </summary>
    private void SelectResult(CardSearchResult result)
    {
        if (result == null || !cardSourceMGR.TryGetVersion(result.CatalogID, out CardVersion cardVersion))
        {
            return;
        }

        SelectedCardVersion = cardVersion;
        SelectedCardSource = cardVersion.CardSource;
        displayingSearchMatches = false;
        CurrentCardGroupReference = BuildPrintingGroup(SelectedCardSource);
        selectedCardName.text = SelectedCardSource.CardName;
        UpdateClearButtonState();
        SelectionChanged?.Invoke(this);
        CardSelectionChanged?.Invoke(CurrentCardSelection);
        CardGroupReferenceChanged?.Invoke(CurrentCardGroupReference);
    }

    /// <summary>
    /// Runs once: later calls return early. It drops every event subscriber, the selection, and the
    /// handler registrations, and clears the generated toggles and result buttons. Methods that
    /// check `disposed` then do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        searchField.UnregisterValueChangedCallback(OnSearchChanged);
        clearNameButton.clicked -= ClearCardName;
        widgetHeader.Dispose();
        if (SettingsButtonClicked != null)
        {
            SettingsButton.clicked -= SettingsButtonClicked;
            SettingsButtonClicked = null;
        }

        SelectionChanged = null;
        CardGroupReferenceChanged = null;
        CardSelectionChanged = null;
        SelectedCardSource = null;
        SelectedCardVersion = null;
        CurrentCardGroupReference = null;
        displayMatchesButton.clicked -= DisplayTheseMatches;
        executeSearchButton.clicked -= ExecuteSearch;
        resetSearchButton.clicked -= ClearSearch;
        previousPageButton.clicked -= PreviousSearchPage;
        nextPageButton.clicked -= NextSearchPage;
        setFilter.clicked -= ToggleSetPopup;
        setPopupClose.clicked -= CloseSetPopup;
        setPopupSearch.UnregisterValueChangedCallback(OnSetPopupSearchChanged);
        cardTypeFilter.clicked -= ToggleCardTypePopup;
        cardTypePopupClose.clicked -= CloseCardTypePopup;
        formatFilter.UnregisterValueChangedCallback(OnFilterChanged);
        setTypesInList.UnregisterValueChangedCallback(OnSetTypeListModeChanged);
        setTypesInResults.UnregisterValueChangedCallback(OnSetTypeResultsModeChanged);
        cardTypePopupSearch.UnregisterValueChangedCallback(OnCardTypePopupSearchChanged);
        keywordFilter.clicked -= ToggleKeywordPopup;
        keywordPopupClose.clicked -= CloseKeywordPopup;
        keywordPopupSearch.UnregisterValueChangedCallback(OnKeywordPopupSearchChanged);
        results.Clear();
        clearButtonVisual.Dispose();
        searchButtonVisual.Dispose();
        previousButtonVisual.Dispose();
        displayMatchesButtonVisual.Dispose();
        nextButtonVisual.Dispose();
        setTypesExpand.clicked -= ToggleSetTypeFilters;
        setTypesIncludeAll.clicked -= IncludeAllSetTypes;
        setTypesRemoveAll.clicked -= RemoveAllSetTypes;
        rarityOptions.Clear();
        rarityToggles.Clear();
        setTypeOptions.Clear();
        setTypeToggles.Clear();
        colorOptions.Clear();
        colorToggles.Clear();
    }

    /// <summary>
    /// Public entry point for outside code to set the selection directly. It follows the same steps
    /// as SelectResult, and returns false when disposed or given null.
    /// </summary>
    public bool SelectCard(CardVersion cardVersion)
    {
        if (disposed || cardVersion == null)
        {
            return false;
        }

        SelectedCardVersion = cardVersion;
        SelectedCardSource = cardVersion.CardSource;
        displayingSearchMatches = false;
        CurrentCardGroupReference = BuildPrintingGroup(SelectedCardSource);
        selectedCardName.text = SelectedCardSource.CardName;
        UpdateClearButtonState();
        SelectionChanged?.Invoke(this);
        CardSelectionChanged?.Invoke(CurrentCardSelection);
        CardGroupReferenceChanged?.Invoke(CurrentCardGroupReference);
        return true;
    }
    /// <summary>
    /// Puts the spacing below each result except the last. The default is 2, and a negative
    /// override is clamped to 0.
    /// </summary>
    private void ApplyResultSpacing()
    {
        float spacing = Mathf.Max(0f, Settings.ResultSpacingOverride ?? 2f);
        for (int index = 0; index < results.childCount; index++)
        {
            results[index].style.marginBottom = index < results.childCount - 1 ? spacing : 0f;
        }
    }

    /// <summary>
    /// Re-applies the header settings, then refreshes the results under the current settings. An
    /// active search re-runs from page one, so a new record limit takes effect. Otherwise a
    /// name-only refresh fills the list.
    /// </summary>
    public void ApplySettings()
    {
        if (disposed)
        {
            return;
        }

        Settings.Header ??= new WidgetHeaderSettings();
        widgetHeader.ApplySettings(Settings.Header);
        if (activeSearchQuery != null)
        {
            ExecuteSearch();
            return;
        }

        RefreshResults(searchField.value);
    }
    /// <summary>
    /// Card type selection is case-insensitive, like the keyword list.
    /// </summary>
    private bool IsCardTypeSelected(string keyword)
    {
        return selectedCardTypeKeywords.Exists(value => string.Equals(value, keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds or removes the card type, rebuilds the chip rows, and refreshes the reset button and
    /// the search attention.
    /// </summary>
    private void ToggleCardTypeKeyword(string keyword)
    {
        int index = selectedCardTypeKeywords.FindIndex(value => string.Equals(value, keyword, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            selectedCardTypeKeywords.RemoveAt(index);
        }
        else
        {
            selectedCardTypeKeywords.Add(keyword);
        }

        PopulateCardTypeFilterRows();
        UpdateClearButtonState();
        UpdateSearchAttention();
    }

    /// <summary>
    /// Does nothing when the mode is unchanged. Otherwise it redraws the rows so the ANY/ALL
    /// highlight moves.
    /// </summary>
    private void ChangeCardTypeMatchMode(bool matchAll)
    {
        if (matchAllCardTypes == matchAll) return;
        matchAllCardTypes = matchAll;
        PopulateCardTypeFilterRows();
        UpdateSearchAttention();
    }

    /// <summary>
    /// Rebuilds one removable row per selected card type. The ANY/ALL row appears only with two or
    /// more selected, matching the query, which ignores the mode below two.
    /// </summary>
    private void PopulateCardTypeFilterRows()
    {
        cardTypeFilterRows.Clear();
        foreach (string keyword in selectedCardTypeKeywords)
        {
            var row = new VisualElement();
            row.AddToClassList("card-search-widget__card-type-row");

            var name = new Label(keyword);
            name.AddToClassList("card-search-widget__card-type-row-name");
            var remove = new Button(() => ToggleCardTypeKeyword(keyword)) { text = "×", tooltip = "Remove " + keyword + " filter" };
            remove.AddToClassList("card-search-widget__card-type-row-remove");
            row.Add(name);
            row.Add(remove);
            cardTypeFilterRows.Add(row);
        }

        if (selectedCardTypeKeywords.Count >= 2)
        {
            var modeRow = new VisualElement();
            modeRow.AddToClassList("card-search-widget__card-type-mode-row");

            var label = new Label("Match");
            label.AddToClassList("card-search-widget__card-type-mode-label");
            var any = new Button(() => ChangeCardTypeMatchMode(false)) { text = "ANY", tooltip = "Match cards containing any selected Card Type keyword." };
            var all = new Button(() => ChangeCardTypeMatchMode(true)) { text = "ALL", tooltip = "Match cards containing every selected Card Type keyword." };
            any.AddToClassList("card-search-widget__card-type-mode-option");
            all.AddToClassList("card-search-widget__card-type-mode-option");
            any.EnableInClassList("card-search-widget__card-type-mode--selected", !matchAllCardTypes);
            all.EnableInClassList("card-search-widget__card-type-mode--selected", matchAllCardTypes);

            modeRow.Add(label);
            modeRow.Add(any);
            modeRow.Add(all);
            cardTypeFilterRows.Add(modeRow);
        }

    }

    /// <summary>
    /// Does nothing when the mode is unchanged. Otherwise it redraws the keyword rows so the
    /// highlight moves.
    /// </summary>
    private void ChangeKeywordMatchMode(bool matchAll)
    {
        if (matchAllKeywords == matchAll) return;
        matchAllKeywords = matchAll;
        PopulateKeywordFilterRows();
        UpdateSearchAttention();
    }

    /// <summary>
    /// Same layout as the card type rows. Each × removes its keyword, and the mode row appears from
    /// two keywords up.
    /// </summary>
    private void PopulateKeywordFilterRows()
    {
        keywordFilterRows.Clear();
        foreach (string keyword in selectedKeywords)
        {
            var row = new VisualElement();
            row.AddToClassList("card-search-widget__card-type-row");

            var name = new Label(keyword);
            name.AddToClassList("card-search-widget__card-type-row-name");
            var remove = new Button(() => ToggleKeyword(keyword)) { text = "×", tooltip = "Remove " + keyword + " filter" };
            remove.AddToClassList("card-search-widget__card-type-row-remove");
            row.Add(name);
            row.Add(remove);
            keywordFilterRows.Add(row);
        }

        if (selectedKeywords.Count >= 2)
        {
            var modeRow = new VisualElement();
            modeRow.AddToClassList("card-search-widget__card-type-mode-row");

            var label = new Label("Match");
            label.AddToClassList("card-search-widget__card-type-mode-label");
            var any = new Button(() => ChangeKeywordMatchMode(false)) { text = "ANY", tooltip = "Match cards containing any selected keyword." };
            var all = new Button(() => ChangeKeywordMatchMode(true)) { text = "ALL", tooltip = "Match cards containing every selected keyword." };
            any.AddToClassList("card-search-widget__card-type-mode-option");
            all.AddToClassList("card-search-widget__card-type-mode-option");
            any.EnableInClassList("card-search-widget__card-type-mode--selected", !matchAllKeywords);
            all.EnableInClassList("card-search-widget__card-type-mode--selected", matchAllKeywords);

            modeRow.Add(label);
            modeRow.Add(any);
            modeRow.Add(all);
            keywordFilterRows.Add(modeRow);
        }
    }

    /// <summary>
    /// Switching to ALL while C is on together with any colour switches C off, to keep the ALL-mode
    /// rule. For example, W, U and C on becomes W and U. A lone C is left on.
    /// </summary>
    private void ChangeColorMatchMode(bool matchAll)
    {
        if (matchAllColors == matchAll)
        {
            return;
        }

        matchAllColors = matchAll;
        if (matchAllColors && colorToggles["C"].value)
        {
            foreach (string color in ColorCodes)
            {
                if (color != "C" && colorToggles[color].value)
                {
                    colorToggles["C"].SetValueWithoutNotify(false);
                    break;
                }
            }
        }
        PopulateColorMatchMode();
        UpdateClearButtonState();
        UpdateSearchAttention();
    }

    /// <summary>
    /// Redraws the colour ANY/ALL buttons with the selection from matchAllColors. Unlike the other
    /// two mode rows, this one is always shown.
    /// </summary>
    private void PopulateColorMatchMode()
    {
        colorMatchMode.Clear();
        var label = new Label("Match");
        label.AddToClassList("card-search-widget__card-type-mode-label");
        var any = new Button(() => ChangeColorMatchMode(false)) { text = "ANY", tooltip = "Match cards containing any selected color." };
        var all = new Button(() => ChangeColorMatchMode(true)) { text = "ALL", tooltip = "Match cards containing every selected color." };
        any.AddToClassList("card-search-widget__card-type-mode-option");
        all.AddToClassList("card-search-widget__card-type-mode-option");
        any.EnableInClassList("card-search-widget__card-type-mode--selected", !matchAllColors);
        all.EnableInClassList("card-search-widget__card-type-mode--selected", matchAllColors);
        colorMatchMode.Add(label);
        colorMatchMode.Add(any);
        colorMatchMode.Add(all);
    }
}
