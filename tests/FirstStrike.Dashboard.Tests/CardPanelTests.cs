using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using UnityEngine.Networking;

/// <summary>The main menu's card panel: card of the day, next random card, personal and community ratings.</summary>
[Collection("Dashboard")]
public class CardPanelTests
{
    // Meadow Sentry: its Core Basics printing has a German printing and is not the latest version.
    private const string MeadowSentry = "6255f526-a668-5bd3-a403-d98019e84585";
    private const string MeadowSentryGerman = "a9c88255-3597-52d5-8ff8-8a5d92f50b9d";
    private const string MeadowSentryLatest = "2b42a36c-547b-5e45-aa78-22b1af87aa01";
    /// <summary>
    /// The oracle ID is what bob rates against in the ratings test, so his Mechanics rating lands
    /// on the same card as ann's rating of the printing.
    /// </summary>
    private const string MeadowSentryOracle = "77757e52-5825-5789-8e92-38855820e1ca";

    /// <summary>
    /// The signature is set by bob before ann signs up, so it is already stored when ann's card of
    /// the day is revealed.
    /// </summary>
    [Fact]
    public void TheCardOfTheDayIsRevealedWithItsSignatureAndRatingsInTheChosenLanguageAndOracleVersion()
    {
        using var run = Start(MeadowSentry);
        using HttpClient bob = SignUpElsewhere("bob");
        // While bob is on his initial tier, the API answers 403 to a signature request; only after
        // SetTier makes him Vanguard does the same request succeed.
        Assert.Equal(403, (int)bob.PostAsJsonAsync("api/setVanguardSignature.php", new { catalogId = MeadowSentry }).Result.StatusCode);
        run.SetTier("bob", "Vanguard");
        bob.PostAsJsonAsync("api/setVanguardSignature.php", new { catalogId = MeadowSentry }).Result.EnsureSuccessStatusCode();
        run.SignUpToMainMenu("ann", "Secret#123");

        // The oracle button shows once the flip is complete: a newer printing exists.
        string revealed = run.ShowWhen("button oracleVersionBTN");
        Assert.Contains("image cardDisplay: " + MeadowSentry, revealed);
        Assert.Contains("text signatureHolder: \"bob\"", revealed);

        // Mechanics is rated before the language switch, so the German printing must carry the
        // same 4.0 for the check below to pass.
        run.Commands("press RatingsBar#mechanicsRatings.RecordUserRating 4", "set CardOfTheDay.languages de");
        string german = run.ShowWhen("image cardDisplay: " + MeadowSentryGerman);
        Assert.Contains("text mechanicsRatingsDisplay: \"4.0\"", german);

        run.Commands("press CardOfTheDay.OracleVersionPressed");
        // The button goes once the flip to the latest version is complete.
        string latest = run.ShowWhen("image cardDisplay: " + MeadowSentryLatest, notContaining: "oracleVersionBTN");
        Assert.DoesNotContain("oracleVersionBTN", latest);
    }

    [Fact]
    public void NextShowsARandomCardFromTheCatalog()
    {
        // Start fixes the card of the day, so waiting for it makes sure the reveal is finished
        // before Next is pressed.
        using var run = Start(MeadowSentry);
        run.SignUpToMainMenu("ann", "Secret#123");
        run.ShowWhen("image cardDisplay: " + MeadowSentry);

        run.Commands("press CardOfTheDay.NextCardPressed");
        // One press adds exactly one history row; its CatalogID is the card the panel must then
        // display, whichever card was drawn.
        List<string> history = DashboardRun.Read<string>(run.UserDatabase, "SELECT CatalogID FROM RandomCardHistory");
        Assert.Single(history);
        run.ShowWhen("image cardDisplay: " + history[0]);
    }

    [Fact]
    public void RatingsAreStoredSyncedAndTheCommunityAveragesOfTwoUsersShown()
    {
        using var run = Start(MeadowSentry);
        using HttpClient bob = SignUpElsewhere("bob");
        // Bob rates through the API with a fresh operationID, so his rating is stored in the
        // backend before ann's client starts.
        bob.PostAsJsonAsync("api/submitRating.php", new { ratingType = "Mechanics", targetID = MeadowSentryOracle, rating = 2, operationID = Guid.NewGuid().ToString() })
            .Result.EnsureSuccessStatusCode();
        run.SignUpToMainMenu("ann", "Secret#123");
        // Before ann rates anything, the revealed card shows no ratings display at all, even
        // though bob's rating already exists in the backend.
        Assert.DoesNotContain("RatingsDisplay", run.ShowWhen("image cardDisplay: " + MeadowSentry));

        run.Commands("press RatingsBar#mechanicsRatings.RecordUserRating 4", "press RatingsBar#favoriteRatings.RecordUserRating 5",
            "press RatingsBar#designRatings.RecordUserRating 3");
        // Design is the last of the three presses, so waiting for its display means the earlier
        // two have been shown as well.
        string rated = run.ShowWhen("text designRatingsDisplay: \"3.0\"");

        // Mechanics shows the average of both users.
        Assert.Contains("text mechanicsRatingsDisplay: \"3.0\"", rated);
        // Only ann rated Favorite, so its average is her own 5.0; Mechanics was (2 + 4) / 2 = 3.0
        // from both users.
        Assert.Contains("text favoriteRatingsDisplay: \"5.0\"", rated);
        // Mechanics and Favorite are stored per oracle card in OracleRatings, while Design is
        // stored per printing in VersionRatings.
        Assert.Equal([4], DashboardRun.Read<int>(run.UserDatabase, "SELECT MechanicsRating FROM OracleRatings"));
        Assert.Equal([5], DashboardRun.Read<int>(run.UserDatabase, "SELECT FavoriteRating FROM OracleRatings"));
        Assert.Equal([3], DashboardRun.Read<int>(run.UserDatabase, "SELECT DesignRating FROM VersionRatings"));
        // An empty sync queue shows all three ratings reached the backend.
        Assert.Equal([0], DashboardRun.Read<int>(run.UserDatabase, "SELECT COUNT(*) FROM RatingsSyncQueue"));
        // The 4 stored ratings are bob's one plus ann's three.
        Assert.Equal(4, StoredRatings(run).Count);
    }

    [Fact]
    public void ARatingMadeWhileTheServiceIsDownStaysQueuedAndIsSentWithTheNextRating()
    {
        using var run = Start(MeadowSentry);
        run.SignUpToMainMenu("ann", "Secret#123");
        run.ShowWhen("image cardDisplay: " + MeadowSentry);
        // The current mapping is saved so the service can be brought back at 94 by restoring the
        // exact value.
        string hostMap = Environment.GetEnvironmentVariable(HostMap.Variable);

        // The web API's host answers nothing (a closed port); the rest stays mapped.
        Environment.SetEnvironmentVariable(HostMap.Variable, "firststrike.example=http://127.0.0.1:9," + hostMap);
        // The two-second sleep gives the failed send time to finish, so the rating is left in the
        // queue rather than still being in flight.
        run.Commands("press RatingsBar#mechanicsRatings.RecordUserRating 4", "sleep 2");
        Assert.Equal(["Mechanics"], DashboardRun.Read<string>(run.UserDatabase, "SELECT RatingType FROM RatingsSyncQueue"));
        Assert.Empty(StoredRatings(run));

        Environment.SetEnvironmentVariable(HostMap.Variable, hostMap);
        // This second rating is made after the mapping is restored; it also flushes the queued
        // Mechanics rating, which empties the queue.
        run.Commands("press RatingsBar#favoriteRatings.RecordUserRating 5");
        run.ShowWhen("text favoriteRatingsDisplay: \"5.0\"");
        Assert.Empty(DashboardRun.Read<string>(run.UserDatabase, "SELECT RatingType FROM RatingsSyncQueue"));
        // The names are sorted so the check does not depend on the order in which the queued
        // rating and the new rating were sent.
        Assert.Equal(["Favorite", "Mechanics"], StoredRatings(run).Select(r => r.GetProperty("ratingType").GetString()).Order());
    }

    /// <summary>A started Dashboard on the login screen whose backend has already picked the day's card.</summary>
    private static DashboardRun Start(string cardOfTheDay)
    {
        // Settings must be written by Prepare before the card is fixed and the scene loads; the
        // Dashboard reads them at start.
        var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        // The card file carries today's UTC date, so the backend treats the given catalog ID as
        // today's pick.
        run.FixCardOfTheDay(cardOfTheDay);
        run.StartUntilScreen("loginCanvas");
        return run;
    }

    /// <summary>Another user of the web API, signed in from elsewhere: a client with their bearer token.</summary>
    private static HttpClient SignUpElsewhere(string username)
    {
        // DashboardRun sets the host map to "*=" followed by the backend URL; slicing from index 2
        // leaves only that URL.
        var client = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable(HostMap.Variable)[2..] + "/") };
        HttpResponseMessage signup = client.PostAsJsonAsync("auth/signup", new { username, password = "Secret#123" }).Result;
        // The sign-up response's accessToken becomes the bearer header, so every later call from
        // this client is made as this user.
        string token = signup.Content.ReadFromJsonAsync<JsonElement>().Result.GetProperty("accessToken").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private static List<JsonElement> StoredRatings(DashboardRun run)
    {
        string path = Path.Combine(run.Root, "backend", "Cards", "Ratings.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(path)) : [];
    }

}
