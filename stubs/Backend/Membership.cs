// Stand-in for the product's checkout web API (POST /api/createCheckoutSession.php) and the payment page it points to: no payment is ever taken, membership stays unpaid.
using System.Text.Json;

namespace FirstStrike.Backend;

/// <summary>
/// Checkout sessions, stored as &lt;storage&gt;/Checkout/&lt;session id&gt;.json. The checkout address
/// names checkout.stripe.com (the only host the Dashboard opens); FIRSTSTRIKE_HOST_MAP sends that
/// host to this service, which answers the same path with a page saying that payment can't be
/// taken here. Nothing completes a purchase, so no player's tier changes.
/// </summary>
public static class Membership
{
    public static void Map(WebApplication app, string storage, Players players)
    {
        string folder = Directory.CreateDirectory(Path.Combine(storage, "Checkout")).FullName;

        app.MapPost("/api/createCheckoutSession.php", async (HttpRequest request) =>
        {
            Player? player = players.FromBearer(request);
            if (player == null)
            {
                return Accounts.Refuse(401, "Not signed in.");
            }
            CheckoutRequest? body = null;
            try
            {
                body = await JsonSerializer.DeserializeAsync<CheckoutRequest>(request.Body);
            }
            catch (JsonException)
            {
            }
            if (string.IsNullOrWhiteSpace(body?.purchaseCode))
            {
                return Results.Json(new { success = false, error = "A purchase code is required." }, statusCode: 400);
            }

            string sessionId = "cs_standin_" + Guid.NewGuid().ToString("N");
            var session = new { sessionId, playerId = player.PlayerId, body.purchaseCode, createdUtc = DateTime.UtcNow.ToString("O"), paid = false };
            await File.WriteAllTextAsync(Path.Combine(folder, sessionId + ".json"), JsonSerializer.Serialize(session));
            return Results.Json(new { success = true, checkoutSessionId = sessionId, checkoutUrl = "https://checkout.stripe.com/c/pay/" + sessionId, error = "" });
        });

        app.MapGet("/c/pay/{sessionId}", (string sessionId) =>
        {
            string path = Path.Combine(folder, Path.GetFileName(sessionId) + ".json");
            if (!File.Exists(path))
            {
                return Results.NotFound("No such checkout session.");
            }
            return Results.Text(
                "<html><body><h1>Checkout (stand-in)</h1><p>Payment can't be taken here: this is the backend stand-in. " +
                "Nothing is bought and your membership stays unpaid.</p></body></html>", "text/html");
        });
    }

    private sealed class CheckoutRequest
    {
        public string? purchaseCode { get; set; }
    }
}
