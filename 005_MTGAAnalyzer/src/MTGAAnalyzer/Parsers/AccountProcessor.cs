/*
 * Turns auth and inventory blocks into stored account data, and copes with an inventory block
 * arriving before the account is known. An inventory block seen with no active account is parked
 * in a temporary PlayerAccount. The next auth block creates the active account and saves it, then
 * copies the parked wildcard counts onto it and updates the inventory. Later inventory blocks
 * apply directly to the active account. Any exception is printed and reported as false.
 */
namespace MTGAAnalyzer.Parsers;

using MTGAAnalyzer.Models;
using MTGAAnalyzer.Services;
using System.Text.Json;

public class AccountProcessor
{
    private readonly AccountExtractor extractor;

    private readonly AccountRepository repository;

    /// <summary>
    /// Set by each auth block and kept for later inventory blocks; a new auth block replaces it.
    /// </summary>
    private PlayerAccount? activeAccount;

    /// <summary>
    /// Holds wildcard counts only. A second early inventory block replaces the first rather than
    /// merging with it.
    /// </summary>
    private PlayerAccount? pendingInventory;

    public AccountProcessor(
        AccountRepository repository)
    {
        extractor =
            new AccountExtractor();

        this.repository =
            repository;
    }

    public bool ProcessAuthBlock(
        JsonElement auth)
    {
        try
        {
            activeAccount =
                extractor.ExtractAccount(auth);

            bool accountSaved =
                repository.SaveAccount(activeAccount);

            bool inventorySaved = false;

            if (pendingInventory != null)
            {
                CopyInventory(
                    pendingInventory,
                    activeAccount);

                pendingInventory = null;

                inventorySaved =
                    repository.UpdateInventory(
                        activeAccount);
            }

            // True when either the account save or the deferred inventory update reported success.
            return accountSaved || inventorySaved;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return false;
        }
    }

    public bool ProcessInventoryBlock(
        JsonElement inventory)
    {
        try
        {
            if (activeAccount == null)
            {
                pendingInventory = new PlayerAccount();

                extractor.ExtractInventory(
                    pendingInventory,
                    inventory);

                return false;
            }

            extractor.ExtractInventory(
                activeAccount,
                inventory);

            return repository.UpdateInventory(
                activeAccount);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return false;
        }
    }
    private static void CopyInventory(
    PlayerAccount source,
    PlayerAccount destination)
    {
        destination.WildCardCommons =
            source.WildCardCommons;

        destination.WildCardUnCommons =
            source.WildCardUnCommons;

        destination.WildCardRares =
            source.WildCardRares;

        destination.WildCardMythics =
            source.WildCardMythics;
    }
}
