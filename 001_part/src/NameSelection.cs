/*
 * Drives a name-choice panel with up to three paths: keep the current account name, adopt the name
 * from the login credentials, or type a custom one. Each path saves the name through the account
 * manager where needed and, during setup, marks the name requirement complete. It then advances
 * either the setup flow or to the main menu. Any failure logs a warning and leaves the panel where
 * it is.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

public class NameSelection : MonoBehaviour
{
    [SerializeField] private GameObject existingOption;
    [SerializeField] private GameObject loginOption;
    [SerializeField] private GameObject customOption;
    [SerializeField] private TextMeshProUGUI credentialsNameDisplay;
    [SerializeField] private TextMeshProUGUI customNameLabel;
    [SerializeField] private TextMeshProUGUI existingNameDisplay;
    [SerializeField] private TMP_InputField nameInput;
    private bool inputOpen = false;
    private const string accountNameRequirement = "AccountNameChosen";
    private const string labelClosed = "Enter a Custom Name";
    private const string labelOpen = "Submit Custom Name";

    public void OnEnable()
    {
        ResetOptions();
    }

    /// <summary>
    /// Hides each option whose display text is empty, so SetAccountName and SetCredentialsName must
    /// run before the panel is enabled for their options to appear.
    /// </summary>
    private void ResetOptions()
    {
        inputOpen = false;
        nameInput.gameObject.SetActive(false);

        if(existingNameDisplay.text == "")
        {
            existingOption.SetActive(false);
        } else
        {
            existingOption.SetActive(true);
        }

        if (credentialsNameDisplay.text == "")
        {
            loginOption.SetActive(false);
        } else
        {
            loginOption.SetActive(true);
        }

        customNameLabel.text = labelClosed;
    }

    public void SetAccountName(string existingName)
    {
        existingNameDisplay.text = existingName;
    }

    public void SetCredentialsName(string loginName)
    {
        credentialsNameDisplay.text = loginName;
    }

    /// <summary>
    /// Async void so it can be wired to a UI button; nothing is saved here, and only the setup
    /// requirement is recorded.
    /// </summary>
    public async void KeepExistingPressed()
    {
        if (!await CompleteAccountNameRequirement())
        {
            return;
        }

        NextStep();
    }

    /// <summary>
    /// Saves the credentials name first and records the setup requirement only if that save
    /// succeeds.
    /// </summary>
    public async void UseCredentialsPressed()
    {
        if (!await UpdateName(credentialsNameDisplay.text))
        {
            return;
        }

        if (!await CompleteAccountNameRequirement())
        {
            return;
        }

        NextStep();
    }

    /// <summary>
    /// The first press only reveals the input field and hides the other options; the next press
    /// submits the typed text.
    /// </summary>
    public async void CustomNamePressed()
    {
        if (!inputOpen)
        {
            inputOpen = true;
            existingOption.SetActive(false);
            loginOption.SetActive(false);
            nameInput.gameObject.SetActive(true);
            customNameLabel.text = labelOpen;
        } else
        {
            if (!await UpdateName(nameInput.text))
            {
                return;
            }

            if (!await CompleteAccountNameRequirement())
            {
                return;
            }

            NextStep();
        }
    }

    private void NextStep()
    {
        if (ScriptMGR.Instance.programMGR.SetupMode)
        {
            ScriptMGR.Instance.setupMGR.ProcessNext();
        }
        else
        {
            ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.mainMenuCanvas);
        }
    }

    /// <summary>
    /// Checks the trimmed name. It must not be blank and must have at most 32 text elements, where
    /// a surrogate pair or other multi-unit character counts once. It must also contain no control
    /// characters and no line or paragraph separators.
    /// </summary>
    private bool IsValidName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var normalizedName = name.Trim();

        if (new StringInfo(normalizedName).LengthInTextElements > 32)
        {
            return false;
        }

        foreach (var character in normalizedName)
        {
            var category = char.GetUnicodeCategory(character);

            if (
                char.IsControl(character)
                || category == UnicodeCategory.LineSeparator
                || category == UnicodeCategory.ParagraphSeparator
            )
            {
                return false;
            }
        }

        return true;
    }

    private async Task<bool> UpdateName(string toName)
    {
        if (!IsValidName(toName))
        {
            Debug.LogWarning("First Strike name is not valid.");
            return false;
        }

        // On success the display shows the name as the account manager stored it, not the raw
        // input.
        if (!await ScriptMGR.Instance.accountMGR.UpdateFirstStrikeName(toName))
        {
            Debug.LogWarning(ScriptMGR.Instance.accountMGR.LastError);
            return false;
        }

        SetAccountName(ScriptMGR.Instance.accountMGR.FirstStrikeName);
        return true;
    }

    /// <summary>
    /// Outside setup mode there is no requirement to record, so this step succeeds without any
    /// request.
    /// </summary>
    private async Task<bool> CompleteAccountNameRequirement()
    {
        if (!ScriptMGR.Instance.programMGR.SetupMode)
        {
            return true;
        }

        if (!await ScriptMGR.Instance.accountMGR.CompleteAccountRequirement(accountNameRequirement))
        {
            Debug.LogWarning(ScriptMGR.Instance.accountMGR.LastError);
            return false;
        }

        return true;
    }
}
