// Stand-in for the sign-in service's accounts (POST /auth/*, which Unity.Services.Authentication calls): players, passwords and tokens, kept under --storage/Players.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FirstStrike.Backend;

/// <summary>
/// One player of the sign-in service, stored as &lt;folder&gt;/&lt;PlayerId&gt;.json.
/// </summary>
public sealed class Player
{
    public string PlayerId { get; set; } = "";
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string SessionToken { get; set; } = "";

    /// <summary>"Free" until a test's own call (POST /stub/tier) sets "Gold" or "Vanguard".</summary>
    public string Tier { get; set; } = "Free";

    /// <summary>The First Strike account (Accounts.cs), null until resolveAccount creates it.</summary>
    public Account? Account { get; set; }
}

/// <summary>
/// The players, loaded from &lt;folder&gt; at start and written back by Save.
/// </summary>
public sealed class Players
{
    private readonly string folder;
    private readonly List<Player> all = [];

    public Players(string folder)
    {
        this.folder = Directory.CreateDirectory(folder).FullName;
        foreach (string path in Directory.GetFiles(this.folder, "*.json"))
        {
            all.Add(JsonSerializer.Deserialize<Player>(File.ReadAllText(path))!);
        }
    }

    /// <summary>The player of "Authorization: Bearer &lt;access token&gt;", or null.</summary>
    public Player? FromBearer(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        const string prefix = "Bearer ";
        if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string token = header[prefix.Length..].Trim();
        return FindFirst(p => token.Length > 0 && p.AccessToken == token);
    }

    public Player? Find(string playerId)
    {
        return FindFirst(p => p.PlayerId == playerId);
    }

    /// <summary>Usernames are matched without regard to case.</summary>
    public Player? FindByUsername(string username)
    {
        return FindFirst(p => string.Equals(p.Username, username, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A snapshot of every player.</summary>
    public List<Player> All()
    {
        lock (all)
        {
            return [.. all];
        }
    }

    /// <summary>Writes every player to its file.</summary>
    public void Save()
    {
        lock (all)
        {
            foreach (Player player in all)
            {
                File.WriteAllText(Path.Combine(folder, player.PlayerId + ".json"), JsonSerializer.Serialize(player, Indented));
            }
        }
    }

    /// <summary>
    /// Maps the sign-in service (the shapes the sign-in stand-in posts and reads) and the test-only
    /// tier route.
    /// </summary>
    public static void Map(WebApplication app, Players players)
    {
        app.MapPost("/auth/signup", players.SignUpAsync);
        app.MapPost("/auth/signin", players.SignInAsync);
        app.MapPost("/auth/session", players.SessionAsync);
        app.MapPost("/auth/update-password", players.UpdatePasswordAsync);
        app.MapPost("/stub/tier", players.SetTierAsync);
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private Player? FindFirst(Func<Player, bool> match)
    {
        lock (all)
        {
            return all.FirstOrDefault(match);
        }
    }

    private async Task<IResult> SignUpAsync(HttpRequest request)
    {
        Credentials credentials = await ReadAsync(request);
        // Sign-up here takes any non-empty password and any non-blank username, while Unity
        // Authentication's username and password sign-up refuses a password that is not 8 to 30
        // characters with an uppercase letter, a lowercase letter, a digit and a symbol.
        if (string.IsNullOrWhiteSpace(credentials.username) || string.IsNullOrEmpty(credentials.password))
        {
            return Refuse(400, "A username and a password are required.");
        }
        Player player;
        lock (all)
        {
            if (FindByUsername(credentials.username) != null)
            {
                return Refuse(409, "Username is already taken.");
            }
            player = new Player
            {
                PlayerId = Guid.NewGuid().ToString("N"),
                Username = credentials.username.Trim(),
                PasswordHash = Hash(credentials.password),
            };
            all.Add(player);
        }
        return Session(player);
    }

    private async Task<IResult> SignInAsync(HttpRequest request)
    {
        Credentials credentials = await ReadAsync(request);
        Player? player = FindByUsername(credentials.username ?? "");
        if (player == null || player.PasswordHash != Hash(credentials.password ?? ""))
        {
            return Refuse(401, "Invalid username or password.");
        }
        return Session(player);
    }

    private async Task<IResult> SessionAsync(HttpRequest request)
    {
        Credentials credentials = await ReadAsync(request);
        string token = credentials.sessionToken ?? "";
        Player? player = FindFirst(p => token.Length > 0 && p.SessionToken == token);
        if (player == null)
        {
            return Refuse(401, "Invalid session token.");
        }
        return Session(player);
    }

    private async Task<IResult> UpdatePasswordAsync(HttpRequest request)
    {
        Credentials credentials = await ReadAsync(request);
        Player? player = FromBearer(request);
        if (player == null)
        {
            return Refuse(401, "Not signed in.");
        }
        if (player.PasswordHash != Hash(credentials.password ?? ""))
        {
            return Refuse(401, "The current password is wrong.");
        }
        if (string.IsNullOrEmpty(credentials.newPassword))
        {
            return Refuse(400, "A new password is required.");
        }
        player.PasswordHash = Hash(credentials.newPassword);
        Save();
        return Results.Json(new { playerId = player.PlayerId, accessToken = player.AccessToken, sessionToken = player.SessionToken });
    }

    /// <summary>Test-only: POST /stub/tier with form or query username and tier (Free, Gold or Vanguard).</summary>
    private async Task<IResult> SetTierAsync(HttpRequest request)
    {
        string? username = request.Query["username"];
        string? tier = request.Query["tier"];
        if (request.HasFormContentType)
        {
            IFormCollection form = await request.ReadFormAsync();
            username ??= form["username"];
            tier ??= form["tier"];
        }
        Player? player = FindByUsername(username ?? "");
        if (player == null || tier is not ("Free" or "Gold" or "Vanguard"))
        {
            return Results.BadRequest("A known username and a tier of Free, Gold or Vanguard are required.");
        }
        player.Tier = tier;
        Save();
        return Results.Json(new { username = player.Username, tier = player.Tier });
    }

    /// <summary>A new access token for the player (and a session token on the first sign-in), saved, in the shape the sign-in stand-in reads.</summary>
    private IResult Session(Player player)
    {
        // The access token is a random hex string that stays valid until the player's next sign-in
        // replaces it, while Unity Authentication gives out a JWT access token that expires after
        // an hour.
        player.AccessToken = NewToken();
        if (player.SessionToken.Length == 0)
        {
            player.SessionToken = NewToken();
        }
        Save();
        return Results.Json(new { playerId = player.PlayerId, accessToken = player.AccessToken, sessionToken = player.SessionToken });
    }

    private static IResult Refuse(int status, string message)
    {
        return Results.Json(new { error = message }, statusCode: status);
    }

    private static async Task<Credentials> ReadAsync(HttpRequest request)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<Credentials>(request.Body) ?? new Credentials();
        }
        catch (JsonException)
        {
            return new Credentials();
        }
    }

    private static string NewToken()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    }

    internal static string Hash(string password)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    }

    private sealed class Credentials
    {
        public string? username { get; set; }
        public string? password { get; set; }
        public string? newPassword { get; set; }
        public string? sessionToken { get; set; }
    }
}
