// Stand-in for the product's account API (https://firststrike.example/api/*.php that AccountMGR and MembershipMGR call): accounts kept with the players, outgoing mails as files under --storage/Mails.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace FirstStrike.Backend;

/// <summary>
/// The First Strike account of a player, stored in the player's file.
/// </summary>
public sealed class Account
{
    public string FirstStrikeUserId { get; set; } = "";
    public string FirstStrikeName { get; set; } = "";
    /// <summary>The verified address; blank until a verification link is followed.</summary>
    public string RecoveryEmail { get; set; } = "";
    public string PendingRecoveryEmail { get; set; } = "";
    public string VerificationToken { get; set; } = "";
    public string PasswordResetToken { get; set; } = "";
    /// <summary>The setup requirements still outstanding, in the order setup walks them.</summary>
    public List<string> Requirements { get; set; } = [];
    public string AccessGroup { get; set; } = "";
    public bool AgeVerified { get; set; }
    public bool AlphaAcknowledged { get; set; }
    public bool DataSharingAcknowledged { get; set; }
}

/// <summary>
/// The account endpoints. Each answers {success, error} plus the account's fields AccountMGR reads;
/// a call without a known bearer token, or before the account is resolved, is refused.
/// </summary>
public static class Accounts
{
    private const string AccountNameChosen = "AccountNameChosen";
    private const string PrivacyPolicyAccepted = "PrivacyPolicyAccepted";
    private const string AlphaQualificationsSubmitted = "AlphaQualificationsSubmitted";

    public static void Map(WebApplication app, string storage, Players players, Func<string, Cards.Signature?> signatureOf)
    {
        string mails = Directory.CreateDirectory(Path.Combine(storage, "Mails")).FullName;

        app.MapPost("/api/resolveAccount.php", (HttpRequest request) =>
        {
            Player? player = players.FromBearer(request);
            if (player == null)
            {
                return Refuse(401, "A signed-in player is required.");
            }
            if (player.Account == null)
            {
                player.Account = new Account
                {
                    FirstStrikeUserId = Guid.NewGuid().ToString("D"),
                    Requirements = [AccountNameChosen, PrivacyPolicyAccepted, AlphaQualificationsSubmitted],
                };
                players.Save();
            }
            return Answer(player.Account);
        });

        app.MapPost("/api/getAccountRequirements.php", (HttpRequest request) =>
            WithAccount(request, players, (account, body) => Answer(account)));

        app.MapPost("/api/completeAccountRequirement.php", (HttpRequest request) =>
            WithAccount(request, players, (account, body) =>
            {
                account.Requirements.Remove(Text(body, "requirementKey"));
                return Answer(account);
            }));

        app.MapPost("/api/submitAlphaQualifications.php", (HttpRequest request) =>
            WithAccount(request, players, (account, body) =>
            {
                account.AccessGroup = Text(body, "accessGroup");
                account.AgeVerified = body?["ageVerified"]?.GetValue<bool>() ?? false;
                account.AlphaAcknowledged = body?["alphaAcknowledged"]?.GetValue<bool>() ?? false;
                account.DataSharingAcknowledged = body?["dataSharingAcknowledged"]?.GetValue<bool>() ?? false;
                if (!account.AgeVerified || !account.AlphaAcknowledged || !account.DataSharingAcknowledged || account.AccessGroup.Length == 0)
                {
                    return Refuse(400, "The age verification, both acknowledgements and an activity level are required.");
                }
                account.Requirements.Remove(PrivacyPolicyAccepted);
                account.Requirements.Remove(AlphaQualificationsSubmitted);
                return Answer(account);
            }));

        app.MapPost("/api/updateFirstStrikeName.php", (HttpRequest request) =>
            WithAccount(request, players, (account, body) =>
            {
                string name = Text(body, "firstStrikeName").Trim();
                if (name.Length == 0)
                {
                    return Refuse(400, "A First Strike name is required.");
                }
                account.FirstStrikeName = name;
                return Answer(account);
            }));

        app.MapPost("/api/requestRecoveryEmailVerification.php", (HttpRequest request) =>
            WithAccount(request, players, (account, body) =>
            {
                string email = Text(body, "email").Trim();
                if (!email.Contains('@'))
                {
                    return Refuse(400, "A valid e-mail address is required.");
                }
                account.PendingRecoveryEmail = email;
                account.VerificationToken = NewToken();
                Mail(mails, email, "Verify your First Strike recovery e-mail",
                    $"Follow this link to verify {email} as your First Strike recovery address:",
                    $"{request.Scheme}://{request.Host}/api/verifyRecoveryEmail.php?token={account.VerificationToken}");
                return Answer(account);
            }));

        app.MapPost("/api/getRecoveryEmailState.php", (HttpRequest request) =>
            WithAccount(request, players, (account, body) => Answer(account)));

        // The link in the verification mail.
        app.MapGet("/api/verifyRecoveryEmail.php", (string? token) =>
        {
            Player? player = players.All().FirstOrDefault(p => token is { Length: > 0 } && p.Account?.VerificationToken == token);
            if (player == null)
            {
                return Results.Text("This verification link is not valid.", statusCode: 404);
            }
            Account account = player.Account!;
            account.RecoveryEmail = account.PendingRecoveryEmail;
            account.PendingRecoveryEmail = "";
            account.VerificationToken = "";
            players.Save();
            return Results.Text($"{account.RecoveryEmail} is now the verified recovery address.");
        });

        // Neither recovery reveals whether an account matched: the answer is the same.
        app.MapPost("/api/requestPasswordReset.php", async (HttpRequest request) =>
        {
            JsonNode? body = await ReadAsync(request);
            string email = Text(body, "email");
            Player? player = players.FindByUsername(Text(body, "userName"));
            if (player?.Account is { } account && Verified(account, email))
            {
                account.PasswordResetToken = NewToken();
                players.Save();
                Mail(mails, account.RecoveryEmail, "Reset your First Strike password",
                    $"Follow this link to set a new password for {player.Username}:",
                    $"{request.Scheme}://{request.Host}/api/resetPassword.php?token={account.PasswordResetToken}");
            }
            return Results.Json(new { success = true });
        });

        // The link in the reset mail: gives the player a new password and shows it once.
        app.MapGet("/api/resetPassword.php", (string? token) =>
        {
            Player? player = players.All().FirstOrDefault(p => token is { Length: > 0 } && p.Account?.PasswordResetToken == token);
            if (player == null)
            {
                return Results.Text("This password reset link is not valid.", statusCode: 404);
            }
            string password = NewToken()[..12];
            player.PasswordHash = Players.Hash(password);
            player.Account!.PasswordResetToken = "";
            players.Save();
            return Results.Text($"The password of {player.Username} is now: {password}");
        });

        app.MapPost("/api/requestUsernameRecovery.php", async (HttpRequest request) =>
        {
            JsonNode? body = await ReadAsync(request);
            string email = Text(body, "email");
            List<string> usernames = players.All().Where(p => p.Account != null && Verified(p.Account, email)).Select(p => p.Username).ToList();
            if (usernames.Count > 0)
            {
                Mail(mails, email.Trim(), "Your First Strike usernames",
                    "The First Strike usernames recoverable with this address:", string.Join(Environment.NewLine, usernames));
            }
            return Results.Json(new { success = true });
        });

        // Billing answers unpaid: the tier is Free unless a test's own call (POST /stub/tier) set another.
        app.MapPost("/api/getMembershipStatus.php", (HttpRequest request) =>
        {
            Player? player = players.FromBearer(request);
            if (player?.Account == null)
            {
                return Refuse(401, "A signed-in First Strike account is required.");
            }
            bool paid = player.Tier is "Gold" or "Vanguard";
            Cards.Signature? signature = signatureOf(player.PlayerId);
            return Results.Json(new
            {
                success = true,
                membershipTier = paid ? "Gold" : "Free",
                vanguardStatus = player.Tier == "Vanguard" ? "Active" : "None",
                canCreateCustomDisplays = paid,
                maxTableRows = paid ? 100 : 20,
                // A Vanguard's signature card (blank until one is set), as setVanguardSignature.php stored it.
                signatureIncluded = player.Tier == "Vanguard",
                signatureOracleId = signature?.signatureOracleId ?? "",
                signatureCatalogId = signature?.signatureCatalogId ?? "",
            });
        });
    }

    /// <summary>Runs the change on the bearer's account and saves it; refused without one.</summary>
    private static async Task<IResult> WithAccount(HttpRequest request, Players players, Func<Account, JsonNode?, IResult> change)
    {
        JsonNode? body = await ReadAsync(request);
        Player? player = players.FromBearer(request);
        if (player?.Account == null)
        {
            return Refuse(401, "A signed-in First Strike account is required.");
        }
        IResult result = change(player.Account, body);
        players.Save();
        return result;
    }

    private static IResult Answer(Account account)
    {
        return Results.Json(new
        {
            success = true,
            firstStrikeUserId = account.FirstStrikeUserId,
            firstStrikeName = account.FirstStrikeName,
            recoveryEmail = account.RecoveryEmail,
            recoveryEmailVerified = account.RecoveryEmail.Length > 0,
            pendingRecoveryEmail = account.PendingRecoveryEmail,
            requirements = account.Requirements.Select(key => new { requirementKey = key, isBlocking = true }),
        });
    }

    /// <summary>A refusal in the shape the Dashboard's managers read (success false, error).</summary>
    internal static IResult Refuse(int status, string message)
    {
        return Results.Json(new { success = false, error = message }, statusCode: status);
    }

    private static bool Verified(Account account, string email)
    {
        return account.RecoveryEmail.Length > 0 && string.Equals(account.RecoveryEmail, email.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writes an outgoing mail as &lt;mails&gt;/&lt;time&gt;-&lt;address&gt;.txt.</summary>
    private static void Mail(string mails, string to, string subject, string text, string link)
    {
        string name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}-{string.Concat(to.Where(c => char.IsLetterOrDigit(c) || c is '@' or '.' or '-' or '_'))}.txt";
        File.WriteAllText(Path.Combine(mails, name), $"To: {to}\nSubject: {subject}\n\n{text}\n{link}\n");
    }

    private static async Task<JsonNode?> ReadAsync(HttpRequest request)
    {
        using StreamReader reader = new(request.Body);
        string body = await reader.ReadToEndAsync();
        try
        {
            return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string Text(JsonNode? body, string name)
    {
        return body?[name] is JsonValue value && value.TryGetValue(out string? text) ? text ?? "" : "";
    }

    private static string NewToken()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    }
}
