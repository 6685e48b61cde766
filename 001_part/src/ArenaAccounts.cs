/*
 * Builds one toggle per available account from a prefab, plus a separate "none" toggle. Turning on
 * an account toggle turns off "none", and turning on "none" turns off every account toggle.
 * Submitting passes the checked accounts to the setup manager.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ArenaAccounts : MonoBehaviour
{
    [SerializeField] GameObject toggleList;
    [SerializeField] GameObject togglePrefab;
    [SerializeField] Toggle noneToggle;

    /// <summary>
    /// Maps each created toggle back to the account it represents; SubmitPressed reads it to
    /// collect the checked accounts.
    /// </summary>
    Dictionary<ToggleControl, AccountSummary> accountOptions;

    void ResetList()
    {
        if (accountOptions != null)
            foreach (var toggle in accountOptions.Keys)
            {
                // The list is rebuilt from scratch each time, so toggles from an earlier
                // population are destroyed first.
                Destroy(toggle.gameObject);
            }

        accountOptions = new Dictionary<ToggleControl, AccountSummary>();

        // Turned off without notification so NoneSelected does not run during a rebuild.
        noneToggle.SetIsOnWithoutNotify(false);
    }

    public void PopulateList(List<AccountSummary> availableAccounts)
    {
        ResetList();

        foreach (var account in availableAccounts)
        {
            ToggleControl newToggle = Instantiate(togglePrefab, toggleList.transform).GetComponent<ToggleControl>();
            newToggle.label.text = account.PlayerName;

            // Unassigned accounts start checked and assigned ones start unchecked.
            if (account.IsAssigned)
                newToggle.toggle.isOn = false;
            else
                newToggle.toggle.isOn = true;
            
            
            // The listener is added after isOn is set, so setting the initial state does not call
            // AccountSelected.
            newToggle.toggle.onValueChanged.AddListener(AccountSelected);

            accountOptions.Add(newToggle, account);
        }
    }

    public void NoneSelected(bool selected)
    {
        if (!selected) 
            return;

        foreach (var toggle in accountOptions.Keys)
        {
            // Each account toggle turned off here calls AccountSelected(false), which returns at
            // once.
            toggle.toggle.isOn = false;
        }
    }

    void AccountSelected(bool selected)
    {
        if (!selected)
            return;

        // Turned off without notification so NoneSelected does not run again.
        noneToggle.SetIsOnWithoutNotify(false);
    }

    public void SubmitPressed()
    {
        List<AccountSummary> selected = new List<AccountSummary>();
        foreach (var account in accountOptions.Keys)
        {
            if (account.toggle.isOn == true)
                selected.Add(accountOptions[account]);
        }

        // If user didn't select any - make sure the "none" toggle is on
        if (selected.Count > 0 || noneToggle.isOn)
            ScriptMGR.Instance.setupMGR.CompleteArenaAccountsReview(selected);
    }
}
