/*
 * Fetches per-card community data, meaning the signature flag and holder, from a web endpoint by
 * OracleID. Results are cached in memory under the normalized GUID string, matched
 * case-insensitively. GetCardInfo returns null on any failure and leaves a message in LastError,
 * which is reset at the start of every call. Failures are not cached, so a later call tries again,
 * and forceRefresh or ClearCache bypasses stored entries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class CardCommunityMGR : MonoBehaviour {
  private const string CardCommunityInfoUrl =
    "https://cards.example/api/getCardCommunityInfo.php";

  private readonly Dictionary<string, CardCommunityInfo> cardInfoCache =
    new(StringComparer.OrdinalIgnoreCase);

  public string LastError { get; private set; } = "";

  public async Task<CardCommunityInfo> GetCardInfo(string oracleID, bool forceRefresh = false) {
    LastError = "";

    if (!Guid.TryParse(oracleID, out Guid parsedOracleID)) {
      LastError = $"Card community lookup received an invalid OracleID: '{oracleID}'.";
      Debug.LogWarning(LastError);
      return null;
    }

    // Rewrites the ID in Guid's default lowercase hyphenated form, so braced or uppercase inputs
    // share one cache key and one request URL.
    oracleID = parsedOracleID.ToString();

    if (!forceRefresh && cardInfoCache.TryGetValue(oracleID, out CardCommunityInfo cachedInfo)) {
      return cachedInfo;
    }

    string requestUrl = CardCommunityInfoUrl
      + "?oracleId=" + UnityWebRequest.EscapeURL(oracleID);
    using UnityWebRequest request = UnityWebRequest.Get(requestUrl);
    // The timeout is in seconds, and a timed-out request ends with a non-success result that is
    // reported below.
    request.timeout = 5;
    UnityWebRequestAsyncOperation operation = request.SendWebRequest();

    while (!operation.isDone) await Task.Yield();

    CardCommunityInfoResponse response = null;
    // The body is parsed before the status check so that an error field sent with a failing HTTP
    // status can become LastError.
    if (!string.IsNullOrWhiteSpace(request.downloadHandler.text)) {
      try {
        response = JsonUtility.FromJson<CardCommunityInfoResponse>(request.downloadHandler.text);
      } catch (ArgumentException ex) {
        LastError = "Card community lookup returned invalid JSON: " + request.downloadHandler.text;
        Debug.LogWarning(LastError);
        Debug.LogWarning(ex.Message);
        return null;
      }
    }

    if (request.result != UnityWebRequest.Result.Success) {
      LastError = response?.error
        ?? $"Card community lookup failed: HTTP {request.responseCode}";
      Debug.LogWarning(LastError);
      return null;
    }

    if (response == null) {
      LastError = "Backend returned an invalid card community response.";
      Debug.LogWarning(LastError);
      return null;
    }

    CardCommunityInfo cardInfo = new CardCommunityInfo(
      response.isSignature,
      response.signatureHolder);
    cardInfoCache[oracleID] = cardInfo;
    return cardInfo;
  }

  [Serializable]
  private class CardCommunityInfoResponse {
    public bool isSignature;
    public string signatureHolder;
    public string error;
  }

  public void ClearCache() {
    cardInfoCache.Clear();
  }
}
