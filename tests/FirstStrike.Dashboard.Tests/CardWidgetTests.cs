/*
 * Drives a running Dashboard through text commands and checks the text dump of the screen that
 * each command batch returns. Each test owns one DashboardRun, which `using` disposes at the end.
 * Start signs up with Arena integration off. The deck test prepares its own run so it can append a
 * log entry before the app starts. Between cuts the dump into one widget's section by marker text,
 * and Images and Buttons pull quoted names from those sections, so the assertions depend on the
 * dump's line format and section order.
 */
using SQLite;

/// <summary>The workspace's card widgets: card search, card info, card viewer, multi-card viewer, and "open in catalog".</summary>
[Collection("Dashboard")]
public class CardWidgetTests
{
    /// <summary>
    /// These GUIDs are the texture names the dump shows for each card's image; the deck test
    /// compares the viewer's image order against them.
    /// </summary>
    private const string HarborLookout = "cd3c2ab4-ff3f-5ef7-a145-ba0cffea9307";
    private const string EmberWhelp = "1ffffc07-ee48-5e66-9195-d85670e376bb";
    private const string SparkVolley = "c39dc7ad-73e6-5fc5-8793-5fa92aa35edc";
    private const string AshenRaider = "0cad5386-709b-539d-83d0-e5e5125e0964";
    private const string IronLantern = "26fc30de-8502-5afc-8ca7-47998034a505";

    [Fact]
    public void AFilteredSearchFindsTheRightCardsAndTheChosenOneFillsCardInfoAndTheViewer()
    {
        using var run = Start();

        string named = run.Commands("press DataStateMGR.OpenToolsAndResources", "sleep 1", "set HistoricalDataUI search-field Harbor", "show");
        // The count text is matched exactly as the widget prints it, quotes included.
        Assert.Contains("search-results-count: \"2 Matches Found\"", named);
        Assert.Contains("Button: \"Harbor Spirit\"", named);

        // Flying cards legal in standard: the token Harbor Spirit is not.
        string filtered = run.Commands("set HistoricalDataUI search-field \"\"", "click HistoricalDataUI keyword-filter",
            "click HistoricalDataUI keyword-popup-options/Flying", "click HistoricalDataUI keyword-popup-close",
            "set HistoricalDataUI format-filter standard", "click HistoricalDataUI execute-search-button", "show");
        Assert.Contains("search-results-count: \"3 Matches Found\"", filtered);
        // The results section runs from the results element up to "page-row", so later buttons,
        // such as the pager's, are not counted.
        string results = Between(filtered, "VisualElement results", "page-row");
        // Buttons keeps dump order, so this also pins down the order of the results, not only
        // which cards were found.
        Assert.Equal(["Ember Whelp", "Harbor Lookout", "Lantern Keeper // Lantern Wraith"], Buttons(results));

        run.Commands("click HistoricalDataUI \"Harbor Lookout\"");
        // ShowWhen is given the image text, since the image appears only some time after the
        // click.
        string shown = run.ShowWhen("image \"" + HarborLookout + "\"");
        Assert.Contains("selected-card-name: \"Harbor Lookout\"", shown);
        // Scoping to the card widget means an image with this name elsewhere in the dump would not
        // satisfy the check.
        Assert.Contains("card-image = image \"" + HarborLookout + "\"", Between(shown, "card-widget", "card-info-widget"));
        string info = Between(shown, "card-info-items", "focus-layer");
        foreach (string text in new[] { "Bright Harbor", "Creature — Human Scout", "1 / 3", "Bo Lindqvist", "Standard: Legal", "Harbor Spirit" })
        {
            Assert.Contains($"\"{text}\"", info);
        }

        // With power turned off in the card info settings, the toughness is shown alone and named.
        string toughness = run.Commands("click HistoricalDataUI card-info-widget/widget-header-settings-button", "sleep 1",
            "set HistoricalDataUI Power off", "click HistoricalDataUI done-button", "sleep 1", "show");
        // With power hidden, the "1 / 3" stat line becomes the single labelled toughness value.
        Assert.Contains("\"Toughness: 3\"", Between(toughness, "card-info-items", "focus-layer"));

        // Clear resets the filters and takes the selection back from the linked widgets.
        string cleared = run.Commands("click HistoricalDataUI reset-search-button", "show");
        Assert.Contains("format-filter = \"All Formats\"", cleared);
        // CardViewerDefault is the image the viewer shows with no card selected.
        Assert.Contains("card-image = image \"CardViewerDefault\"", cleared);
        Assert.Contains("card-info-empty: \"Select a card to see its details.\"", cleared);
    }

    [Fact]
    public void TheMultiCardViewerShowsADeckTheAnalyzerStoredAndTheSearchMatchesSentToIt()
    {
        using var run = new DashboardRun();
        run.Prepare();
        const string summary = "{\"DeckId\":\"deck-red\",\"Name\":\"Red Sparks\",\"Attributes\":[{\"name\":\"Format\",\"value\":\"Standard\"}],\"DeckTileId\":90004,\"IsNetDeck\":false}";
        const string cards = "{\"MainDeck\":[{\"cardId\":90004,\"quantity\":4},{\"cardId\":90103,\"quantity\":4},{\"cardId\":90002,\"quantity\":2}],"
            + "\"Sideboard\":[{\"cardId\":90104,\"quantity\":1}],\"CommandZone\":[],\"Companions\":[]}";
        // The StartHook entry carries the deck summary and its cards: main deck 4 + 4 + 2 = 10 and
        // sideboard 1, which gives the 11 images waited for below.
        File.AppendAllText(run.ArenaLog, "[UnityCrossThreadLogger]<== StartHook(0001)\n{\"InventoryInfo\":{\"WildCardCommons\":1,\"WildCardUnCommons\":1,\"WildCardRares\":1,\"WildCardMythics\":1},\"DeckSummaries\":["
            + summary + "],\"Decks\":{\"deck-red\":" + cards + "}}\n[UnityCrossThreadLogger]1/15/2025 7:00:05 PM\n");
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");
        string database = Path.Combine(run.DataPath, "Database", "FirstStrike.db");
        // Polls up to 180 times, one command sleep apart, until DeckCards has a row for deck-red.
        // Without this wait, the deck could be missing from the settings dropdown.
        for (int i = 0; i < 180 && !DeckStored(database); i++)
        {
            run.Commands("sleep 1");
        }

        run.Commands("press DataStateMGR.OpenToolsAndResources", "press WorkspaceMGR.AddMultiCardViewerWidget", "sleep 1",
            "click HistoricalDataUI deck-widget/widget-header-settings-button", "sleep 1", "click HistoricalDataUI \"View cards from a deck\"",
            "set HistoricalDataUI \"Select a deck\" \"Red Sparks\"", "click HistoricalDataUI done-button");
        // Each card's placeholder gives way to its image once the image has come.
        string deck = Between(run.ShowWhen(shown => shown.Contains("deck-widget") && Images(Between(shown, "deck-widget", "focus-layer")).Count == 11), "deck-widget", "focus-layer");
        Assert.Contains("Main Deck (10)", deck);
        Assert.Contains("Sideboard (1)", deck);
        // The order differs from the order the log lists the cards in, so it pins down how the
        // viewer arranges them; the single Iron Lantern after the main deck's ten is the sideboard
        // card.
        Assert.Equal([AshenRaider, AshenRaider, EmberWhelp, EmberWhelp, EmberWhelp, EmberWhelp, SparkVolley, SparkVolley, SparkVolley, SparkVolley, IronLantern],
            Images(deck));
        // Single fails unless exactly one saved workspace file mentions deck-red, so the chosen
        // deck must be persisted once.
        string workspace = Directory.GetFiles(Path.Combine(SettingsStore.SettingsFolder, "Workspaces"), "*.json", SearchOption.AllDirectories)
            .Select(File.ReadAllText).Single(text => text.Contains("deck-red"));
        Assert.Contains("\"DeckId\": \"deck-red\"", workspace);
        Assert.Contains("\"LocalSource\": \"deck\"", workspace);

        // With a search entered, returning to results sends the two matches to the viewer in place
        // of the deck's sections.
        string matches = run.Commands("set HistoricalDataUI search-field Harbor", "click HistoricalDataUI return-to-results-button", "show");
        string viewer = Between(matches, "deck-widget", "focus-layer");
        Assert.Contains("Matches (2)", viewer);
        Assert.DoesNotContain("Main Deck", viewer);
    }

    [Fact]
    public void OpenInCatalogFromTheMainMenuSelectsTheCardOfTheDayInTheSearch()
    {
        using var run = Start(EmberWhelp);
        run.ShowWhen("image cardDisplay: " + EmberWhelp);

        run.Commands("press CardOfTheDay.OpenCatalogPressed");
        string shown = run.ShowWhen("card-image = image \"" + EmberWhelp + "\"");
        // Index 1 is the text after the first "> show" echo, whose first line names the active
        // screen.
        Assert.StartsWith("screen: dataCanvas", shown.Split("> show")[1].Trim());
        Assert.Contains("selected-card-name: \"Ember Whelp\"", shown);
        Assert.Contains("\"Flying, haste\"", Between(shown, "card-info-items", "focus-layer"));
    }

    /// <summary>A Dashboard signed up to the main menu (no Arena integration); the backend has picked the day's card when one is given.</summary>
    private static DashboardRun Start(string cardOfTheDay = null)
    {
        var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        // Without a card, the backend's own choice of the day's card is left as it is.
        if (cardOfTheDay != null)
        {
            run.FixCardOfTheDay(cardOfTheDay);
        }
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");
        return run;
    }

    /// <summary>The texture names of the shown images, in order.</summary>
    private static List<string> Images(string shown) =>
        shown.Split('\n').Where(line => line.Contains("card-image = image")).Select(line => line.Split('"')[1]).ToList();

    /// <summary>The part of the shown screen from the first mark to the next mark after it.</summary>
    private static string Between(string shown, string from, string to)
    {
        int start = shown.IndexOf(from, StringComparison.Ordinal);
        // A missing start mark fails the test with a message naming that mark.
        Assert.True(start >= 0, $"{from} is not shown");
        // The end mark is searched for only after the start, so earlier copies of it are ignored.
        // Without one, the rest of the dump is returned.
        int end = shown.IndexOf(to, start, StringComparison.Ordinal);
        return end < 0 ? shown[start..] : shown[start..end];
    }

    /// <summary>
    /// Trims indentation, keeps lines that start with Button: " and returns the label; for example,
    /// Button: "Ember Whelp" gives Ember Whelp.
    /// </summary>
    private static List<string> Buttons(string shown) =>
        shown.Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith("Button: \"")).Select(line => line.Split('"')[1]).ToList();

    /// <summary>
    /// Opens the database read-only on each call. Any SQLiteException, as when the file or table
    /// does not exist yet, counts as not stored so that polling goes on.
    /// </summary>
    private static bool DeckStored(string database)
    {
        try
        {
            using var connection = new SQLiteConnection(database, SQLiteOpenFlags.ReadOnly);
            return connection.ExecuteScalar<int>("SELECT COUNT(*) FROM DeckCards WHERE DeckId = 'deck-red'") > 0;
        }
        catch (SQLiteException)
        {
            return false;
        }
    }
}
