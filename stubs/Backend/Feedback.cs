// Stand-in for the product's feedback intake (https://firststrike.example/api/processFeedback.php).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FirstStrike.Backend;

/// <summary>
/// processFeedback.php: the signed-in player's feedback form (FeedbackForm JSON), stored as
/// &lt;storage&gt;/Feedback/&lt;received&gt;-&lt;id&gt;.json with the player and the time it came in.
/// Answers {"success": bool, "error": string} (FeedbackResponse).
/// </summary>
public static class Feedback
{
    public static void Map(WebApplication app, string storage, Players players)
    {
        string folder = Directory.CreateDirectory(Path.Combine(storage, "Feedback")).FullName;
        app.MapPost("/api/processFeedback.php", (HttpRequest request) => SubmitAsync(request, folder, players));
        app.MapGet("/stub/feedback", () => Results.Text(
            "[" + string.Join(",", Directory.GetFiles(folder, "*.json").Order().Select(File.ReadAllText)) + "]", "application/json"));
    }

    private static async Task<IResult> SubmitAsync(HttpRequest request, string folder, Players players)
    {
        Player? player = players.FromBearer(request);
        if (player == null)
        {
            return Answer(false, "Your session has expired. Please sign in again.", StatusCodes.Status401Unauthorized);
        }

        JsonObject? form;
        try
        {
            form = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
        }
        catch (JsonException)
        {
            form = null;
        }
        if (form == null)
        {
            return Answer(false, "The feedback form could not be read.", StatusCodes.Status400BadRequest);
        }
        if (string.IsNullOrWhiteSpace(form["feedbackContent"]?.GetValue<string>()))
        {
            return Answer(false, "Please enter your feedback before submitting.", StatusCodes.Status400BadRequest);
        }

        DateTime received = DateTime.UtcNow;
        JsonObject stored = new()
        {
            ["playerId"] = player.PlayerId,
            ["username"] = player.Username,
            ["receivedUtc"] = received.ToString("O"),
            ["form"] = form
        };
        await File.WriteAllTextAsync(Path.Combine(folder, $"{received:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json"), stored.ToJsonString());
        return Answer(true, "", StatusCodes.Status200OK);
    }

    private static IResult Answer(bool success, string error, int status) =>
        Results.Json(new { success, error }, JsonSerializerOptions.Default, statusCode: status);
}
