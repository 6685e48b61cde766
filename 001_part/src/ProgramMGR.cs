/*
 * Runs the application's startup chain, one stage per completion callback. Start prepares
 * telemetry and checks for an update. UpdateCompleted initializes user data, starts authentication
 * in the background, loads reference data and starts the collector. CollectorCompleted chooses a
 * setup canvas, the analyzer or the login path from settings and collector status. OpenLoginCanvas
 * waits for authentication, resolves the account, runs account setup and then shows the login
 * canvas.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;

public class ProgramMGR : MonoBehaviour
{
    /// <summary>
    /// Command value passed to ShowWindow to minimize the window.
    /// </summary>
    private const int SW_MINIMIZE = 6;

    /// <summary>
    /// Keeps the authentication task started in UpdateCompleted so OpenLoginCanvas awaits that one
    /// run. It stays null if user data failed to initialize first.
    /// </summary>
    private Task authenticationInitializationTask;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    public bool SetupMode { get; private set; }

    private void Start()
    {
        ScriptMGR.Instance.telemetryDatabaseMGR.PrepareDatabase();
        ScriptMGR.Instance.updateMGR.CheckForUpdate();
    }

    public void UpdateCompleted()
    {
        // On failure the chain stops here, so the collector is never started from this path.
        if (!ScriptMGR.Instance.userDatabaseMGR.Initialize())
        {
            ScriptMGR.Instance.updateCanvas.ChangeMessage("Unable to Initialize User Data");
            return;
        }

        // Not awaited here, so authentication runs while reference data loads.
        authenticationInitializationTask = ScriptMGR.Instance.authenticationMGR.Initialize();
        ScriptMGR.Instance.updateCanvas.ChangeMessage("Loading Reference Data");
        ScriptMGR.Instance.cardCatalogMGR.Initialize();
        ScriptMGR.Instance.cardSourceMGR.Initialize();
        ScriptMGR.Instance.referenceDataMGR.Initialize();
        ScriptMGR.Instance.whatsNewMGR.Initialize();
        ScriptMGR.Instance.telemetryDatabaseMGR.Initialize();
        ScriptMGR.Instance.updateCanvas.ChangeMessage("Checking Data Collector");
        ScriptMGR.Instance.collectorMGR.StartCollector();
    }

    public void CollectorCompleted()
    {
        ScriptMGR.Instance.settingsMGR.LoadSettings();
        AppSettings settings = ScriptMGR.Instance.settingsMGR.appSettings;
        CollectorStatus collectorStatus = CollectorStatusManager.Load();
        // Checks run in order: integration off goes to login, no Arena goes to one canvas, missing
        // detailed logs goes to another, and only when all pass does the collector setting pick
        // between the analyzer and login.
        if (!settings.ArenaIntegrationEnabled)
        {
            // The returned task is discarded, but OpenLoginCanvas catches its own exceptions, so
            // failures are logged.
            OpenLoginCanvas();
            return;
        }

        if (!collectorStatus.ArenaAvailable)
        {
            ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.arenaNotDetected);
            return;
        }

        if (!collectorStatus.DetailedLogsEnabled)
        {
            ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.arenaSetup);
            return;
        }

        if (settings.CollectorEnabled)
        {
            ScriptMGR.Instance.analyzerMGR.StartAnalyzer();
        }
        else
        {
            OpenLoginCanvas();
        }
    }

    public void AnalyzerCompleted()
    {
        OpenLoginCanvas();
    }

    public void ExitProgram()
    {
        Application.Quit();
    }

    private async Task OpenLoginCanvas()
    {
        ScriptMGR.Instance.updateCanvas.ChangeMessage("Setting Up Account");

        try
        {
            if (authenticationInitializationTask != null)
            {
                // A task that has already finished returns at once, and a faulted one rethrows
                // into the catch below.
                await authenticationInitializationTask;
            }
            else
            {
                await ScriptMGR.Instance.authenticationMGR.Initialize();
            }

            if (ScriptMGR.Instance.authenticationMGR.IsSignedIn)
            {
                bool accountResolved = await ScriptMGR.Instance.accountMGR.ResolveAccount();
                if (accountResolved)
                {
                    // The account name is set only when resolution and account-specific setup both
                    // succeed.
                    accountResolved = await LoginCompleted();
                }
                if (accountResolved)
                {
                    ScriptMGR.Instance.nameSelection.SetAccountName(ScriptMGR.Instance.accountMGR.FirstStrikeName);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"ProgramMGR: Account setup failed: {ex}");
        }

        // Reached on success and failure alike, so the login canvas always opens after this
        // method.
        ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.loginCanvas);
    }

    /// <summary>
    /// The work is synchronous and wrapped in completed tasks. It gives false when no account is
    /// loaded, the default historical source cannot be ensured, or setup throws.
    /// </summary>
    public Task<bool> LoginCompleted()
    {
        AccountMGR accountMGR = ScriptMGR.Instance.accountMGR;
        if (!accountMGR.IsAccountLoaded || string.IsNullOrWhiteSpace(accountMGR.FirstStrikeUserID))
        {
            Debug.LogWarning("ProgramMGR: Cannot initialize account-specific services without a resolved First Strike account.");
            return Task.FromResult(false);
        }

        try
        {
            if (!ScriptMGR.Instance.userDatabaseMGR.TryEnsureDefaultHistoricalSource(accountMGR.FirstStrikeUserID))
            {
                Debug.LogError("ProgramMGR: " + ScriptMGR.Instance.userDatabaseMGR.LastError);
                return Task.FromResult(false);
            }

            ScriptMGR.Instance.workspaceMGR.InitializeForAccount(accountMGR.FirstStrikeUserID);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Debug.LogError($"ProgramMGR: Post-login initialization failed: {ex}");
            return Task.FromResult(false);
        }
    }

    public void BeginSetup()
    {
        SetupMode = true;
    }

    public void CompleteSetup()
    {
        SetupMode = false;
    }

    // -- Custom Methods -- //

    public void MinimizeProgram()
    {
        // A zero handle means no active window on this thread, and then nothing is minimized.
        IntPtr handle = GetActiveWindow();
        if (handle != IntPtr.Zero)
        {
            ShowWindow(handle, SW_MINIMIZE);
        }
    }
}
