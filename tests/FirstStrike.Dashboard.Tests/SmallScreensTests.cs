/*
 * Drives the dashboard through scripted commands and checks the text that "show" prints for the
 * small screens: What's New, feedback, the settings and tutorial pickers, and exit. Each test owns
 * one DashboardRun in a using block. The run is prepared, started until the login canvas and,
 * where a menu is needed, signed up to the main menu, in that order, before any screen command.
 * Commands takes "press", "set", "wait", "sleep" and "show" lines and returns their combined
 * output, which the assertions search. The xUnit collection keeps these tests from running in
 * parallel with the others in "Dashboard".
 */
using System.Text.Json.Nodes;

/// <summary>What's New, feedback, the pickers with back, About, the privacy policy, the monitor button and exit.</summary>
[Collection("Dashboard")]
public class SmallScreensTests
{
    /// <summary>
    /// The line "show" prints for a button cover with this tint. The test finds it on the main menu
    /// while What's New holds entries the account has not seen, and no longer finds it once they
    /// have been viewed.
    /// </summary>
    private const string Highlight = "image buttonCover: #FFC83CFF";

    [Fact]
    public void WhatsNewHighlightIsClearedAfterViewingAndStaysClearedOnTheNextStart()
    {
        // A fresh account has seen no What's New entry, so the highlight is expected right after
        // sign-up.
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");
        Assert.Contains(Highlight, run.Commands("show"));

        // The first visit lists the entries under the unseen header. "Small Fixes" is left out
        // until the all-toggle is switched on on the next line.
        string list = run.Commands("press CanvasMGR.NextCanvas whatsNewCanvas", "wait whatsNewCanvas 10", "show");
        Assert.Contains("text sectionHeaderUnseen: \"Not seen yet\"", list);
        Assert.Contains("\"Card of the Day\"", list);
        Assert.DoesNotContain("\"Small Fixes\"", list);
        Assert.Contains("\"Small Fixes\"", run.Commands("set WhatsNewCanvas.allToggle on", "show"));
        // Leaving the screen with Back is what clears the highlight on the main menu.
        Assert.DoesNotContain(Highlight, run.Commands("press CanvasMGR.BackButtonPressed", "wait mainMenuCanvas 10", "show"));

        // Starting again within the same run keeps the account and its data, so the login is
        // continued rather than signed up anew.
        run.StartUntilScreen("loginCanvas");
        Assert.DoesNotContain(Highlight, run.Commands("press LoginCanvas.ContinuePressed", "wait mainMenuCanvas 20", "show"));
        string again = run.Commands("press CanvasMGR.NextCanvas whatsNewCanvas", "wait whatsNewCanvas 10", "show");
        // The all-toggle's state outlives the restart, and the entries viewed before now sit under
        // the "Seen before" header.
        Assert.Contains("toggle allToggle: on", again);
        Assert.Contains("text sectionHeaderPrevious: \"Seen before\"", again);
    }

    [Fact]
    public void FeedbackIsStoredByTheBackendAndAnEmptyOneIsRefused()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        run.StartUntilScreen("loginCanvas");
        run.SignUpToMainMenu("ann", "Secret#123");
        // The backend writes each accepted feedback as one file in this folder.
        string folder = Path.Combine(run.Root, "backend", "Feedback");

        // The form is submitted while still empty. The one-second sleep gives the backend time to
        // write a file before the folder is checked.
        string refused = run.Commands("press CanvasMGR.NextCanvas feedbackCanvas", "wait feedbackCanvas 10",
            "press FeedbackMGR.SubmitForm", "sleep 1", "show");
        Assert.Contains("text feedbackStatus: \"Please enter your feedback before submitting.\"", refused);
        // An empty folder shows that the refused form never reached the backend.
        Assert.Empty(Directory.GetFiles(folder));

        // A filled form is accepted, and acceptance returns to the main menu.
        Assert.Contains("ok: mainMenuCanvas", run.Commands("press FeedbackMGR.ChangeType Bug", "press FeedbackMGR.ChangeShare 1",
            "set FeedbackMGR.feedbackInput \"The match table is great.\"", "set FeedbackMGR.signatureInput Ann",
            "press FeedbackMGR.SubmitForm", "wait mainMenuCanvas 10"));
        // Assert.Single fails unless exactly one file was stored.
        JsonNode stored = JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(folder))));
        Assert.Equal("ann", (string)stored["username"]);
        // The exact string is compared, so the property order and the unindented form of
        // ToJsonString matter as well as the values. The category, share value and signature come
        // from the commands above.
        Assert.Equal("{\"feedbackShare\":1,\"appVersion\":\"1.0.0\",\"feedbackCategory\":\"Bug\",\"feedbackContent\":\"The match table is great.\",\"feedbackSignature\":\"Ann\"}",
            stored["form"].ToJsonString());
    }

    [Fact]
    public void PickersOpenTheirScreensAndBackReturns()
    {
        using var run = new DashboardRun();
        run.Prepare(arenaIntegration: false);
        // No sign-up is needed, because both pickers work from the login canvas.
        run.StartUntilScreen("loginCanvas");

        // Choosing an option in the settings dropdown opens that option's screen.
        Assert.Contains("text policyText: \"Privacy Policy (placeholder)", run.Commands("set SettingsSwitcher.settingsOptions \"Privacy Policy\"", "wait privacyPolicy 10", "show"));
        Assert.Contains("ok: arenaTroubleshooting", run.Commands("set TutorialMGR.tutorialOptions \"Arena Troubleshooting\"", "wait arenaTroubleshooting 10"));
        Assert.Contains("text versionDisplay: \"Version 1.0.0\"", run.Commands("set TutorialMGR.tutorialOptions About", "wait aboutPage 10", "show"));
        // Back returns to the screen opened before About, not to the login canvas.
        Assert.Contains("ok: arenaTroubleshooting", run.Commands("press CanvasMGR.BackButtonPressed", "wait arenaTroubleshooting 10"));
        Assert.Contains("button switchMonitorButton (disabled)", run.Commands("set SettingsSwitcher.settingsOptions Display", "wait displaySettings 10", "show"));

        // ExitProgram is expected only to raise the player loop's quit flag, which the next line
        // reads.
        run.Commands("press ProgramMGR.ExitProgram");
        Assert.True(UnityEngine.StandIn.PlayerLoop.QuitRequested);
    }
}
