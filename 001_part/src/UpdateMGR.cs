/*
 * Runs the update check. Outside the editor it fetches a version file and reads its Version= and
 * URL= values. If the version text differs from Application.version, it downloads the installer
 * into an Updates folder under the application folder with live progress, launches it elevated and
 * quits. The editor, a failed request, a missing value, a failed download or an installer that
 * cannot start each end in SkipUpdate, which hands control to programMGR after two seconds.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

public class UpdateMGR : MonoBehaviour
{
    public void CheckForUpdate()
    {
        if (Application.isEditor)
        {
            ScriptMGR.Instance.updateCanvas.ChangeMessage("Skipping Update in Editor");
            StartCoroutine(SkipUpdate());
            return;
        }
        StartCoroutine(VersionCheck());
    }

    private IEnumerator VersionCheck()
    {
        //Wait at least a little before starting
        yield return new WaitForSeconds(1);

        // The millisecond timestamp query makes each request URL unique, so a cached copy of the
        // version file is not served.
        string checkURI = ScriptMGR.Instance.settingsMGR.appSettings.UpdateVersionUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Debug.Log($"Version check URL: [{checkURI}]");
        using (UnityWebRequest web = UnityWebRequest.Get(checkURI))
        {
            yield return web.SendWebRequest();
            if (web.result != UnityWebRequest.Result.Success)
            {
                ScriptMGR.Instance.telemetryDatabaseMGR.RecordApplicationEvent("UpdateCheckFailed");
                ScriptMGR.Instance.updateCanvas.ChangeMessage("Unable to Confirm Version");
                StartCoroutine(SkipUpdate());
                yield break;
            }

            string content = web.downloadHandler.text;
            var sourceVer = ReadVariable(content, "Version=");
            if (sourceVer == null)
            {
                ScriptMGR.Instance.telemetryDatabaseMGR.RecordApplicationEvent("UpdateCheckFailed");
                ScriptMGR.Instance.updateCanvas.ChangeMessage("Unable to Confirm Version");
                StartCoroutine(SkipUpdate());
                yield break;
            }
            // Plain string inequality: any textual difference, not only a higher version, leads to
            // a download.
            if (Application.version != sourceVer)
            {
                ScriptMGR.Instance.telemetryDatabaseMGR.RecordApplicationEvent("UpdateAvailable");
                var downloadURL = ReadVariable(content, "URL=");
                if (downloadURL == null)
                {
                    ScriptMGR.Instance.updateCanvas.ChangeMessage("Unable to Confirm Version");
                    StartCoroutine(SkipUpdate());
                    yield break;
                }
                // Starts a separate download coroutine; this request is disposed as soon as the
                // using block ends right after.
                DownloadNewVersion(downloadURL, ScriptMGR.Instance.settingsMGR.applicationFolder);
            }
            else
            {
                ScriptMGR.Instance.updateCanvas.ChangeMessage("Confirmed Up-to-date");
                StartCoroutine(SkipUpdate());
            }
        }
    }
    /// <summary>
    /// Returns the text after the first occurrence of the key, cut at the next semicolon or a
    /// repeat of the key and trimmed, or null when the key is absent. Example: "Version=1.4.0
    /// ;URL=a/b.exe" with "Version=" gives "1.4.0".
    /// </summary>
    private string ReadVariable(string content, string parameter)
    {
        var parts = content.Split(parameter);
        return parts.Length > 1 ? parts[1].Split(";")[0].Trim() : null;
    }

    private void DownloadNewVersion(string url, string applicationFolder)
    {
        Debug.LogWarning($"Download url: {url} - applicationFolder: {applicationFolder}");
        string updatesFolder = Path.Combine(applicationFolder, "Updates");
        // Succeeds without change when the folder already exists.
        Directory.CreateDirectory(updatesFolder);

        // Keeps only the last segment of the URL path, with any query dropped: a path ending in
        // /files/Setup.exe?x=1 saves as Setup.exe.
        string fileName = Path.GetFileName(new Uri(url).LocalPath);
        string installerPath = Path.Combine(updatesFolder, fileName);

        StartCoroutine(DownloadInstaller(url, installerPath));
    }

    private IEnumerator DownloadInstaller(string url, string installerPath)
    {
        //Complete stalling for the transition between control panel and download panel.
        var beat = new WaitForEndOfFrame();
        ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.downloadCanvas);
        while (ScriptMGR.Instance.canvasMGR.IsTransitionInProgress())
        {
            yield return beat;
        }
        //Wait another frame for the canvas to render before starting the heavy lifting
        yield return beat;

        using (UnityWebRequest web = UnityWebRequest.Get($"{url}?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"))
        {
            // Streams the body straight to the installer path instead of holding it in memory,
            // while progress is pushed to the download canvas once per frame.
            web.downloadHandler = new DownloadHandlerFile(installerPath);
            var operation = web.SendWebRequest();
            while (!operation.isDone)
            {
                ScriptMGR.Instance.downloadCanvas.SetDownloadProgress(web.downloadProgress);
                yield return null;
            }

            if (web.result != UnityWebRequest.Result.Success)
            {
                ScriptMGR.Instance.telemetryDatabaseMGR.RecordApplicationEvent("UpdateDownloadFailed");
                Debug.LogError($"Failed to download update: {web.error}");
                ScriptMGR.Instance.downloadCanvas.ChangeMessage("Download Unsuccessful");
                StartCoroutine(SkipUpdate());
                yield break;
            }
            ScriptMGR.Instance.telemetryDatabaseMGR.RecordApplicationEvent("UpdateDownloadCompleted");
            // RestartProgram yields a frame before launching, so this using block has ended by
            // then.
            StartCoroutine(RestartProgram(installerPath));
        }
    }
    private IEnumerator SkipUpdate()
    {
        // Scaled-time delay so the status message stays visible before control passes to
        // programMGR.UpdateCompleted.
        yield return new WaitForSeconds(2);
        ScriptMGR.Instance.programMGR.UpdateCompleted();
        yield break;
    }


    private IEnumerator RestartProgram(string installerPath)
    {
        ScriptMGR.Instance.downloadCanvas.SetDownloadProgress(1);
        ScriptMGR.Instance.downloadCanvas.ChangeMessage("Download Complete - Starting Installer");
        // Yields one frame so the completion message can render before the process starts and the
        // app quits.
        yield return null;
        try
        {
            // Shell execution with the runas verb asks Windows to run the installer elevated; the
            // argument string is passed to it unchanged.
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/SILENT /SP- /NORESTART",
                UseShellExecute = true,
                Verb = "runas",
            };
            using (var installerProcess = Process.Start(startInfo))
            {
                if (installerProcess is null)
                {
                    // A null process goes to the general catch below, which reports the start
                    // failure and skips the update.
                    throw new InvalidOperationException("Installer process did not start.");
                }
            }
            // Quits only after the installer process has been started.
            Application.Quit();
            yield break;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            ScriptMGR.Instance.downloadCanvas.ChangeMessage("Update Canceled");
        }
        catch (Exception exception)
        {
            Debug.LogError("Unable to launch update installer: " + exception);
            ScriptMGR.Instance.downloadCanvas.ChangeMessage("Unable to Start Installer");
        }
        // Every failed launch falls through to here and hands over through SkipUpdate.
        StartCoroutine(SkipUpdate());
    }
}
