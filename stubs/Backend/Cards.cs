// Stand-in for the card service (https://cards.example/api/*.php and its card images) and the web API's ratings and signature endpoints: card of the day, community info, ratings, Vanguard signatures.
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace FirstStrike.Backend;

/// <summary>
/// The card endpoints. The card of the day is drawn from the shipped catalog
/// (Data/FirstStrikeCardCatalog.db beside the program); ratings, signatures and the day's pick are
/// kept under &lt;folder&gt; as JSON files.
/// </summary>
public sealed class Cards
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private static readonly string[] RatingTypes = ["Mechanics", "Favorite", "Design"];

    private readonly string folder;
    private readonly string catalog;
    private readonly Players players;
    private readonly object gate = new();
    private readonly List<Rating> ratings;
    private readonly HashSet<string> operations;
    private readonly Dictionary<string, Signature> signatures;

    public Cards(string folder, string catalog, Players players)
    {
        this.folder = Directory.CreateDirectory(folder).FullName;
        this.catalog = catalog;
        this.players = players;
        ratings = Load<List<Rating>>("Ratings.json") ?? [];
        operations = Load<HashSet<string>>("Operations.json") ?? [];
        signatures = Load<Dictionary<string, Signature>>("Signatures.json") ?? [];
    }

    /// <summary>Maps the endpoints; the instance answers SignatureOf for the membership status.</summary>
    public static Cards Map(WebApplication app, string storage, Players players)
    {
        Cards cards = new(Path.Combine(storage, "Cards"), Path.Combine(AppContext.BaseDirectory, "Data", "FirstStrikeCardCatalog.db"), players);
        app.MapGet("/api/getCardOfTheDay.php", cards.CardOfTheDay);
        app.MapGet("/api/getCardCommunityInfo.php", cards.CommunityInfo);
        app.MapPost("/api/submitRating.php", cards.SubmitRatingAsync);
        app.MapPost("/api/getCommunityRatings.php", cards.CommunityRatingsAsync);
        app.MapPost("/api/setVanguardSignature.php", cards.SetSignatureAsync);
        // Every card image is the one blank placeholder.
        string placeholder = Path.Combine(AppContext.BaseDirectory, "static", "CardPlaceholder.png");
        app.MapGet("/images/{**path}", () => Results.File(placeholder, "image/png"));
        return cards;
    }

    /// <summary>The signature card a player set (for the membership status), or null.</summary>
    public Signature? SignatureOf(string playerId)
    {
        lock (gate)
        {
            return signatures.GetValueOrDefault(playerId);
        }
    }

    /// <summary>
    /// {"catalogId": ...}: one default printing (not a token) a UTC day, in turn through the
    /// catalog; the day's pick is kept in CardOfTheDay.json.
    /// </summary>
    private IResult CardOfTheDay()
    {
        DateTime day = DateTime.UtcNow.Date;
        string today = day.ToString("yyyy-MM-dd");
        lock (gate)
        {
            DayPick? pick = Load<DayPick>("CardOfTheDay.json");
            if (pick == null || pick.date != today)
            {
                List<string> candidates = Query(
                    "SELECT av.CatalogID FROM AllVersions av JOIN SetInfo s ON s.SetID = av.SetID " +
                    "WHERE av.IsDefault = 1 AND s.SetType <> 'token' ORDER BY av.CatalogID");
                if (candidates.Count == 0)
                {
                    return Accounts.Refuse(500, "The card catalog has no card to show.");
                }
                int days = (int)(day - DateTime.UnixEpoch).TotalDays;
                pick = new DayPick { date = today, catalogId = candidates[days % candidates.Count] };
                Save("CardOfTheDay.json", pick);
            }
            return Results.Json(new { pick.catalogId });
        }
    }

    /// <summary>{"isSignature", "signatureHolder"}: whether a Vanguard chose the card as signature, and who.</summary>
    private IResult CommunityInfo(string? oracleId)
    {
        if (!Guid.TryParse(oracleId, out Guid id))
        {
            return Accounts.Refuse(400, "An oracleId is required.");
        }
        List<string> holders;
        lock (gate)
        {
            holders = signatures.Where(s => s.Value.signatureOracleId == id.ToString())
                .Select(s => players.Find(s.Key)?.Username ?? "").Where(n => n.Length > 0).ToList();
        }
        return Results.Json(new { isSignature = holders.Count > 0, signatureHolder = string.Join(", ", holders) });
    }

    /// <summary>
    /// Stores the signed-in player's rating (one per kind and target, replacing an earlier one) and
    /// echoes the operationID; an operationID already processed is acknowledged without applying it again.
    /// </summary>
    private async Task<IResult> SubmitRatingAsync(HttpRequest request)
    {
        Player? player = players.FromBearer(request);
        if (player == null)
        {
            return Accounts.Refuse(401, "Not signed in.");
        }
        RatingSubmission? submission = await ReadAsync<RatingSubmission>(request);
        if (submission == null || !RatingTypes.Contains(submission.ratingType) || !Guid.TryParse(submission.targetID, out Guid target)
            || submission.rating < 1 || submission.rating > 5 || !Guid.TryParse(submission.operationID, out Guid operation))
        {
            return Accounts.Refuse(400, "A rating needs a ratingType, targetID, rating (1 to 5) and operationID.");
        }
        lock (gate)
        {
            if (operations.Add(operation.ToString()))
            {
                ratings.RemoveAll(r => r.playerId == player.PlayerId && r.ratingType == submission.ratingType && r.targetId == target.ToString());
                ratings.Add(new Rating { playerId = player.PlayerId, ratingType = submission.ratingType!, targetId = target.ToString(), rating = submission.rating });
                Save("Ratings.json", ratings);
                Save("Operations.json", operations);
            }
        }
        return Results.Json(new { success = true, processed = true, submission.operationID });
    }

    /// <summary>
    /// The averages of all players' ratings: Mechanics and Favorite of the oracleID, Design of the
    /// catalogID (the default printing); 0 where nobody rated.
    /// </summary>
    private async Task<IResult> CommunityRatingsAsync(HttpRequest request)
    {
        if (players.FromBearer(request) == null)
        {
            return Accounts.Refuse(401, "Not signed in.");
        }
        RatingsRequest? query = await ReadAsync<RatingsRequest>(request);
        if (query == null || !Guid.TryParse(query.oracleID, out Guid oracle) || !Guid.TryParse(query.catalogID, out Guid printing))
        {
            return Accounts.Refuse(400, "An oracleID and a catalogID are required.");
        }
        lock (gate)
        {
            float Average(string type, Guid target) =>
                (float)ratings.Where(r => r.ratingType == type && r.targetId == target.ToString()).Select(r => r.rating).DefaultIfEmpty(0).Average();
            return Results.Json(new
            {
                success = true,
                mechanics = Average("Mechanics", oracle),
                favorite = Average("Favorite", oracle),
                design = Average("Design", printing)
            });
        }
    }

    /// <summary>Sets the signed-in Vanguard's signature card (a catalog printing); refused for other tiers.</summary>
    private async Task<IResult> SetSignatureAsync(HttpRequest request)
    {
        Player? player = players.FromBearer(request);
        if (player == null)
        {
            return Accounts.Refuse(401, "Not signed in.");
        }
        if (player.Tier != "Vanguard")
        {
            return Accounts.Refuse(403, "Only a Vanguard member can set a signature card.");
        }
        SignatureRequest? body = await ReadAsync<SignatureRequest>(request);
        if (body == null || !Guid.TryParse(body.catalogId, out Guid printing))
        {
            return Accounts.Refuse(400, "A catalogId is required.");
        }
        string? oracle = Query("SELECT OracleID FROM AllVersions WHERE CatalogID = $id", printing.ToString()).FirstOrDefault();
        if (oracle == null)
        {
            return Accounts.Refuse(404, "The card is not in the catalog.");
        }
        Signature signature = new() { signatureOracleId = oracle, signatureCatalogId = printing.ToString() };
        lock (gate)
        {
            signatures[player.PlayerId] = signature;
            Save("Signatures.json", signatures);
        }
        return Results.Json(new { success = true, signature.signatureOracleId, signature.signatureCatalogId });
    }

    private List<string> Query(string sql, string? id = null)
    {
        using SqliteConnection connection = new($"Data Source={catalog};Mode=ReadOnly");
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        if (id != null)
        {
            command.Parameters.AddWithValue("$id", id);
        }
        List<string> values = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            values.Add(reader.GetString(0));
        }
        return values;
    }

    private T? Load<T>(string name) where T : class
    {
        string path = Path.Combine(folder, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
    }

    private void Save(string name, object value)
    {
        File.WriteAllText(Path.Combine(folder, name), JsonSerializer.Serialize(value, Indented));
    }

    private static async Task<T?> ReadAsync<T>(HttpRequest request) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(request.Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public sealed class Signature
    {
        public string signatureOracleId { get; set; } = "";
        public string signatureCatalogId { get; set; } = "";
    }

    private sealed class DayPick
    {
        public string date { get; set; } = "";
        public string catalogId { get; set; } = "";
    }

    private sealed class Rating
    {
        public string playerId { get; set; } = "";
        public string ratingType { get; set; } = "";
        public string targetId { get; set; } = "";
        public int rating { get; set; }
    }

    private sealed class RatingSubmission
    {
        public string? ratingType { get; set; }
        public string? targetID { get; set; }
        public int rating { get; set; }
        public string? operationID { get; set; }
    }

    private sealed class RatingsRequest
    {
        public string? oracleID { get; set; }
        public string? catalogID { get; set; }
    }

    private sealed class SignatureRequest
    {
        public string? catalogId { get; set; }
    }
}
