/*
 * Builds a PlayerAccount from an auth JSON object, and separately fills wildcard counts from an
 * inventory JSON object. The two steps are independent, so inventory can be applied to an account
 * created elsewhere.
 */
namespace MTGAAnalyzer.Parsers;

using MTGAAnalyzer.Models;
using System.Text.Json;

public class AccountExtractor
{
    /// <summary>
    /// Both clientId and screenName must be present, because GetProperty throws when a property is
    /// missing. A JSON null value becomes an empty string.
    /// </summary>
    public PlayerAccount ExtractAccount(
        JsonElement auth)
    {
        var account = new PlayerAccount();

        account.PlayerId =
            auth.GetProperty("clientId").GetString() ?? "";

        account.PlayerName =
            auth.GetProperty("screenName").GetString() ?? "";

        return account;
    }


    /// <summary>
    /// Each wildcard count is copied only when its key is present, so absent keys leave the
    /// account's current values. GetInt32 throws if a present value is not an integer that fits.
    /// </summary>
    public void ExtractInventory(
    PlayerAccount account,
    JsonElement inventory)
    {
        if (inventory.TryGetProperty(
                "WildCardCommons",
                out var commons))
        {
            account.WildCardCommons = commons.GetInt32();
        }

        if (inventory.TryGetProperty(
                "WildCardUnCommons",
                out var uncommons))
        {
            account.WildCardUnCommons = uncommons.GetInt32();
        }

        if (inventory.TryGetProperty(
                "WildCardRares",
                out var rares))
        {
            account.WildCardRares = rares.GetInt32();
        }

        if (inventory.TryGetProperty(
                "WildCardMythics",
                out var mythics))
        {
            account.WildCardMythics = mythics.GetInt32();
        }
    }
}
