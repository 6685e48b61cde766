/*
 * Asks a web endpoint which catalog printing is the card of the day, then resolves that ID against
 * the active card catalog into CurrentCard. Refresh returns true on success. On any failure it
 * returns false, records a message in LastError, and leaves the previous CurrentCard unchanged.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class CardOfTheDayMGR : MonoBehaviour {
  private const string CardOfTheDayUrl =
    "https://cards.example/api/getCardOfTheDay.php";
  
  public CardVersion CurrentCard { get; private set; }
  public string LastError { get; private set; } = "";

  public async Task<bool> Refresh() {
    LastError = "";
    // The current millisecond timestamp is added as a query parameter, giving each request a
    // distinct URL so that a cached response is not reused.
    string requestUrl = CardOfTheDayUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    using UnityWebRequest request = UnityWebRequest.Get(requestUrl);
    UnityWebRequestAsyncOperation operation = request.SendWebRequest();

    while (!operation.isDone) await Task.Yield();

    CardOfTheDayResponse response = null;
    // Parsing happens before the status check so that a backend error message sent with a failing
    // status can be reported.
    if (!string.IsNullOrWhiteSpace(request.downloadHandler.text)) {
      try {
        response = JsonUtility.FromJson<CardOfTheDayResponse>(request.downloadHandler.text);
      } catch (ArgumentException ex) {
        LastError = "Card of the Day returned invalid JSON: " + request.downloadHandler.text;
        Debug.LogWarning(LastError);
        Debug.LogWarning(ex.Message);
        return false;
      }
    }

    if (request.result != UnityWebRequest.Result.Success) {
      LastError = response?.error ?? $"Card of the Day request failed: HTTP {request.responseCode}";
      Debug.LogWarning(LastError);
      return false;
    }

    if (response == null || string.IsNullOrWhiteSpace(response.catalogId)) {
      LastError = response?.error ?? "Backend returned an invalid Card of the Day response.";
      Debug.LogWarning(LastError);
      return false;
    }

    CardSourceMGR cardSourceMGR = ScriptMGR.Instance.cardSourceMGR;
    // The ID must exist in the card source manager's catalog, and an unknown ID is reported as a
    // failure rather than creating a new version.
    if (cardSourceMGR == null || !cardSourceMGR.TryGetVersion(response.catalogId, out CardVersion cardVersion)) {
      LastError = $"Card of the Day CatalogID '{response.catalogId}' was not found in the active card catalog.";
      Debug.LogWarning(LastError);
      return false;
    }

    CurrentCard = cardVersion;
    Debug.Log($"Card of the Day loaded. CatalogID: {CurrentCard.CatalogID}");
    return true;
  }

  [Serializable]
  private class CardOfTheDayResponse {
    public string catalogId;
    public string error;
  }
}
