/*
 * Caches card sources and versions that are read on demand from a read-only SQLite catalog, and
 * downloads card images through a throttled queue driven from Update. The lookups normalize GUID
 * ids, check in-memory dictionaries, and query the catalog only on a miss, so later lookups of the
 * same catalog ID return the cached CardVersion instance. Image requests are keyed by catalog ID
 * or by a per-face key, so callers asking for the same image share one download. Requests are
 * queued by priority, started at most four at a time, and retried across fallback URLs until one
 * decodes or the list is used up. Initialize must succeed after the card catalog is ready, and
 * disabling or destroying the component cancels outstanding downloads and completes their
 * callbacks with null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

#region CardSourceMGR Class

/// <summary>
/// Manager for card source and card version information in the game
/// </summary>
public class CardSourceMGR : MonoBehaviour
{
    /// <summary>
    /// Caps the downloads in flight, and also how many new downloads one Update may start.
    /// </summary>
    private const int ImageDownloadLimit = 4;
    /// <summary>
    /// Passed to UnityWebRequest.timeout, which is measured in seconds.
    /// </summary>
    private const int ImageDownloadTimeoutSeconds = 30;

    /// <summary>
    /// Only successful arena resolutions are stored, so an unknown arena ID is looked up in the
    /// catalog again on each call.
    /// </summary>
    private readonly Dictionary<long, CardVersion> arenaVersions = new();
    /// <summary>
    /// Keys are normalized GUID strings, and the case-insensitive comparer also matches other
    /// casings of the same ID.
    /// </summary>
    private readonly Dictionary<string, CardSource> cardSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CardVersion> cardVersions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds decoded face textures under keys shaped like "{CatalogID}:face:{index}". Only
    /// successful downloads are stored, and OnDestroy destroys them.
    /// </summary>
    private readonly Dictionary<string, Texture2D> faceImages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds requests whose WebRequest has been sent, and Update polls them each frame. A request
    /// is in this list only while its WebRequest is non-null.
    /// </summary>
    private readonly List<CardImageRequest> activeImageRequests = new();
    /// <summary>
    /// Both queues can hold stale entries. A request upgraded to high priority stays in the normal
    /// queue as well, and requests that were completed or restarted stay too.
    /// TryDequeueImageRequest discards these entries as it meets them.
    /// </summary>
    private readonly Queue<CardImageRequest> highPriorityImageQueue = new();
    private readonly Queue<CardImageRequest> normalImageQueue = new();
    /// <summary>
    /// Keeps one live request per key, so concurrent callers share one download and all of them
    /// receive the callback. Completion removes the entry.
    /// </summary>
    private readonly Dictionary<string, CardImageRequest> imageRequests = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set while CancelImageRequests runs. It rejects new requests, and it blocks a nested cancel
    /// started from inside a callback.
    /// </summary>
    private bool cancellingImageRequests;
    /// <summary>
    /// Captured in Initialize. Each catalog lookup opens its own short read-only connection to this
    /// path.
    /// </summary>
    private string catalogPath;

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Ready the manager to read card sources from the active card catalog
    /// </summary>
    public void Initialize()
    {
        // If an earlier call failed, IsInitialized is still false, so the call can be retried once
        // the catalog is ready.
        if (IsInitialized)
            return;

        CardCatalogMGR cardCatalog = ScriptMGR.Instance.cardCatalogMGR;
        if (cardCatalog == null || !cardCatalog.IsInitialized || string.IsNullOrWhiteSpace(cardCatalog.ActiveCatalogPath))
        {
            Debug.LogError("CardSourceMGR: The card catalog must be initialized before card sources can be loaded.");
            return;
        }

        catalogPath = cardCatalog.ActiveCatalogPath;
        IsInitialized = true;

        Debug.Log("CardSourceMGR: Ready to load card sources and versions.");
    }

    /// <summary>
    /// Start an image download for the given version without blocking card text or data lookups.
    /// </summary>
    public void RequestImage(CardVersion cardVersion, Action<Texture2D> onCompleted = null, bool highPriority = false)
    {
        // Every rejection still invokes the callback with null, so callers handle failure through
        // the same path as success.
        if (!IsInitialized || !isActiveAndEnabled || cancellingImageRequests || cardVersion == null)
        {
            InvokeImageCallback(onCompleted, null);
            return;
        }

        // Only the instance cached in cardVersions is accepted, because completion writes Image
        // onto that object. A separate object with the same CatalogID would never see the
        // downloaded texture.
        if (!cardVersions.TryGetValue(cardVersion.CatalogID, out CardVersion registeredVersion) ||
            !ReferenceEquals(cardVersion, registeredVersion))
        {
            Debug.LogWarning("CardSourceMGR: Request an image using a CardVersion obtained from this manager.");
            InvokeImageCallback(onCompleted, null);
            return;
        }

        // A cached image is handed over synchronously, so the callback runs before this method
        // returns.
        if (cardVersion.Image != null)
        {
            InvokeImageCallback(onCompleted, cardVersion.Image);
            return;
        }

        // Two calls for the same version share one request: the first creates and queues it, and
        // the second only appends its callback below.
        if (!imageRequests.TryGetValue(cardVersion.CatalogID, out CardImageRequest imageRequest))
        {
            imageRequest = new CardImageRequest(cardVersion, cardVersion.CatalogID, highPriority);
            imageRequests.Add(cardVersion.CatalogID, imageRequest);

            if (highPriority)
                highPriorityImageQueue.Enqueue(imageRequest);
            else
                normalImageQueue.Enqueue(imageRequest);
        }
        else if (highPriority && !imageRequest.IsHighPriority && imageRequest.WebRequest == null)
        {
            // A queued request can be upgraded only before its download starts. The old entry
            // stays in the normal queue, and TryDequeueImageRequest later skips it because
            // IsHighPriority is now true.
            imageRequest.IsHighPriority = true;
            highPriorityImageQueue.Enqueue(imageRequest);
        }

        // Downloads start and finish only inside Update, so a callback added here is always
        // attached before the request completes.
        if (onCompleted != null)
            imageRequest.Callbacks.Add(onCompleted);
    }

    /// <summary>
    /// Start an image download for the requested face without blocking card text or data lookups.
    /// </summary>
    public void RequestFaceImage(CardVersion cardVersion, int faceIndex, Action<Texture2D> onCompleted = null, bool highPriority = false)
    {
        if (!IsInitialized || !isActiveAndEnabled || cancellingImageRequests || cardVersion == null || faceIndex < 0)
        {
            InvokeImageCallback(onCompleted, null);
            return;
        }

        if (!cardVersions.TryGetValue(cardVersion.CatalogID, out CardVersion registeredVersion) ||
            !ReferenceEquals(cardVersion, registeredVersion))
        {
            Debug.LogWarning("CardSourceMGR: Request a face image using a CardVersion obtained from this manager.");
            InvokeImageCallback(onCompleted, null);
            return;
        }

        // The face index is part of the key. Each face is therefore cached and deduplicated apart
        // from the other faces and from the whole-card image, which uses the bare CatalogID as its
        // key.
        string faceKey = $"{cardVersion.CatalogID}:face:{faceIndex}";
        // Unity's overloaded null check also treats destroyed textures as missing, so those are
        // downloaded again.
        if (faceImages.TryGetValue(faceKey, out Texture2D faceImage) && faceImage != null)
        {
            InvokeImageCallback(onCompleted, faceImage);
            return;
        }

        if (!imageRequests.TryGetValue(faceKey, out CardImageRequest imageRequest))
        {
            imageRequest = new CardImageRequest(cardVersion, faceKey, highPriority, faceIndex);
            imageRequests.Add(faceKey, imageRequest);

            if (highPriority)
                highPriorityImageQueue.Enqueue(imageRequest);
            else
                normalImageQueue.Enqueue(imageRequest);
        }
        else if (highPriority && !imageRequest.IsHighPriority && imageRequest.WebRequest == null)
        {
            imageRequest.IsHighPriority = true;
            highPriorityImageQueue.Enqueue(imageRequest);
        }

        if (onCompleted != null)
            imageRequest.Callbacks.Add(onCompleted);
    }

    /// <summary>
    /// Each frame runs two phases. It first collects finished downloads, then fills the download
    /// slots that are free.
    /// </summary>
    private void Update()
    {
        if (!IsInitialized)
            return;

        int activeIndex = 0;
        // The index advances only past unfinished requests. Finishing a request removes it from
        // the list, which shifts the next one into the same index. The loop also stops if a
        // callback disables the component.
        while (activeIndex < activeImageRequests.Count && isActiveAndEnabled)
        {
            CardImageRequest activeRequest = activeImageRequests[activeIndex];
            if (!activeRequest.WebRequest.isDone)
                activeIndex++;
            else
                FinishImageDownload(activeRequest);
        }

        int startedDownloads = 0;
        // Both limits apply. With 3 downloads active, only 1 more can start this frame.
        while (startedDownloads < ImageDownloadLimit &&
               activeImageRequests.Count < ImageDownloadLimit &&
               isActiveAndEnabled &&
               TryDequeueImageRequest(out CardImageRequest queuedRequest))
        {
            startedDownloads++;
            StartImageDownload(queuedRequest);
        }
    }

    /// <summary>
    /// High-priority requests always take precedence over normal-priority
    /// requests.
    /// </summary>
    private bool TryDequeueImageRequest(out CardImageRequest imageRequest)
    {
        // Stale entries are dropped as they are dequeued, so the high-priority queue is fully
        // served before normal requests.
        while (highPriorityImageQueue.Count > 0)
        {
            CardImageRequest candidate = highPriorityImageQueue.Dequeue();
            if (IsPendingImageRequest(candidate))
            {
                imageRequest = candidate;
                return true;
            }
        }

        while (normalImageQueue.Count > 0)
        {
            CardImageRequest candidate = normalImageQueue.Dequeue();
            // Entries upgraded to high priority are skipped here, because their copy in the
            // high-priority queue serves them.
            if (!candidate.IsHighPriority && IsPendingImageRequest(candidate))
            {
                imageRequest = candidate;
                return true;
            }
        }

        imageRequest = null;
        return false;
    }
    /// <summary>
    /// A request is pending only if it has not started and is still the registered request for its
    /// key. This rejects queue entries whose request has already completed or been replaced by a
    /// newer request for the same key.
    /// </summary>
    private bool IsPendingImageRequest(CardImageRequest imageRequest)
    {
        return imageRequest != null &&
               imageRequest.WebRequest == null &&
               imageRequests.TryGetValue(imageRequest.RequestKey, out CardImageRequest currentRequest) &&
               ReferenceEquals(imageRequest, currentRequest);
    }

    private void StartImageDownload(CardImageRequest imageRequest)
    {
        try
        {
            // URLs are resolved on the first start and then kept, so each retry continues through
            // the same list.
            if (imageRequest.ImageURLs == null)
            {
                if (imageRequest.FaceIndex.HasValue)
                {
                    if (!ScriptMGR.Instance.cardCatalogMGR.TryReadFaceImageURLs(
                            imageRequest.CardVersion.CatalogID,
                            imageRequest.FaceIndex.Value,
                            out List<string> faceImageURLs))
                    {
                        Debug.LogWarning($"CardSourceMGR: No face image URLs are available for CatalogID '{imageRequest.CardVersion.CatalogID}', face {imageRequest.FaceIndex.Value}.");
                        CompleteImageRequest(imageRequest, null);
                        return;
                    }

                    imageRequest.ImageURLs = faceImageURLs;
                }
                else if (!ScriptMGR.Instance.cardCatalogMGR.TryReadDefaultImageURL(
                             imageRequest.CardVersion.CatalogID,
                             out string imageURL))
                {
                    Debug.LogWarning($"CardSourceMGR: No default image URL is available for '{imageRequest.CardVersion.CardSource.CardName}'.");
                    CompleteImageRequest(imageRequest, null);
                    return;
                }
                else
                {
                    // A single default URL still goes through the list logic, so one failure ends
                    // the request with null.
                    imageRequest.ImageURLs = new List<string> { imageURL };
                }
            }

            // Guards requests whose list is empty, which would otherwise index past its end.
            if (imageRequest.ImageURLIndex >= imageRequest.ImageURLs.Count)
            {
                CompleteImageRequest(imageRequest, null);
                return;
            }

            string currentImageURL = imageRequest.ImageURLs[imageRequest.ImageURLIndex];
            // Only absolute http or https URLs are fetched. Any other URL skips to the next entry
            // without a network call.
            if (!Uri.TryCreate(currentImageURL, UriKind.Absolute, out Uri imageUri) ||
                (imageUri.Scheme != Uri.UriSchemeHttps && imageUri.Scheme != Uri.UriSchemeHttp))
            {
                Debug.LogWarning($"CardSourceMGR: Invalid image URL for CatalogID '{imageRequest.CardVersion.CatalogID}'.");
                AdvanceImageRequest(imageRequest);
                return;
            }

            // Passing true requests a non-readable texture, so Unity does not keep a CPU-side copy
            // of the pixels.
            imageRequest.WebRequest = UnityWebRequestTexture.GetTexture(currentImageURL, true);
            imageRequest.WebRequest.SetRequestHeader("User-Agent", "FirstStrike/" + Application.version);
            imageRequest.WebRequest.SetRequestHeader("Accept", "image/png");
            imageRequest.WebRequest.timeout = ImageDownloadTimeoutSeconds;
            imageRequest.WebRequest.SendWebRequest();
            // The request joins the active list only after the send starts. An exception before
            // this point advances to the next URL instead.
            activeImageRequests.Add(imageRequest);
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"CardSourceMGR: Unable to start the image download for CatalogID '{imageRequest.CardVersion.CatalogID}': {exception.Message}");
            AdvanceImageRequest(imageRequest);
        }
    }

    private void FinishImageDownload(CardImageRequest imageRequest)
    {
        Texture2D image = null;

        try
        {
            if (imageRequest.WebRequest.result == UnityWebRequest.Result.Success)
            {
                image = DownloadHandlerTexture.GetContent(imageRequest.WebRequest);
                if (image != null)
                {
                    image.name = imageRequest.CardVersion.CatalogID;
                    image.wrapMode = TextureWrapMode.Clamp;
                }
                else
                    Debug.LogWarning($"CardSourceMGR: The image download for CatalogID '{imageRequest.CardVersion.CatalogID}' produced no texture.");
            }
            else
            {
                Debug.LogWarning($"CardSourceMGR: Image download failed for CatalogID '{imageRequest.CardVersion.CatalogID}' (HTTP {imageRequest.WebRequest.responseCode}): {imageRequest.WebRequest.error}");
            }
        }
        catch (Exception exception)
        {
            // A texture decoded before the failure is destroyed so it does not leak.
            if (image != null)
            {
                Destroy(image);
                image = null;
            }

            Debug.LogWarning($"CardSourceMGR: Unable to decode the image for CatalogID '{imageRequest.CardVersion.CatalogID}': {exception.Message}");
        }

        // Any failed or empty result moves on to the next URL rather than completing right away.
        if (image != null)
            CompleteImageRequest(imageRequest, image);
        else
            AdvanceImageRequest(imageRequest);
    }

    /// <summary>
    /// Disposes the current web request, moves to the next URL, and requeues at the same priority.
    /// Example: with 2 URLs, a failure at index 0 requeues at index 1. A second failure makes the
    /// index 2, which is at least 2, so the request completes with null.
    /// </summary>
    private void AdvanceImageRequest(CardImageRequest imageRequest)
    {
        activeImageRequests.Remove(imageRequest);
        if (imageRequest.WebRequest != null)
        {
            imageRequest.WebRequest.Dispose();
            imageRequest.WebRequest = null;
        }

        imageRequest.ImageURLIndex++;
        if (imageRequest.ImageURLs == null || imageRequest.ImageURLIndex >= imageRequest.ImageURLs.Count)
        {
            CompleteImageRequest(imageRequest, null);
            return;
        }

        if (imageRequest.IsHighPriority)
            highPriorityImageQueue.Enqueue(imageRequest);
        else
            normalImageQueue.Enqueue(imageRequest);
    }

    /// <summary>
    /// All tracking is removed before the callbacks run, so a callback that requests the same key
    /// again starts a new request instead of attaching to this finished one.
    /// </summary>
    private void CompleteImageRequest(CardImageRequest imageRequest, Texture2D image)
    {
        activeImageRequests.Remove(imageRequest);
        imageRequests.Remove(imageRequest.RequestKey);
        if (imageRequest.WebRequest != null)
        {
            imageRequest.WebRequest.Dispose();
            imageRequest.WebRequest = null;
        }

        if (imageRequest.FaceIndex.HasValue)
        {
            // One face is one cache leaf: repeated requests for a cached face
            // return immediately.
            if (image != null)
                faceImages[imageRequest.RequestKey] = image;
        }
        else
        {
            // A failure stores null here, so a later RequestImage for this version starts a new
            // download.
            imageRequest.CardVersion.Image = image;
        }

        foreach (Action<Texture2D> callback in imageRequest.Callbacks)
            InvokeImageCallback(callback, image);

        // Clearing the list releases the callback references once they have been invoked.
        imageRequest.Callbacks.Clear();
    }

    private void InvokeImageCallback(Action<Texture2D> callback, Texture2D image)
    {
        try
        {
            callback?.Invoke(image);
        }
        catch (Exception exception)
        {
            // Keep one widget callback from cancelling notifications for the
            // other widgets awaiting the same downloaded image.
            Debug.LogException(exception, this);
        }
    }


    /// <summary>
    /// Works on a copy of the request list, because CompleteImageRequest removes entries from
    /// imageRequests while the loop runs.
    /// </summary>
    private void CancelImageRequests()
    {
        if (cancellingImageRequests)
            return;

        cancellingImageRequests = true;

        List<CardImageRequest> remainingImageRequests = new(imageRequests.Values);
        highPriorityImageQueue.Clear();
        normalImageQueue.Clear();

        foreach (CardImageRequest imageRequest in remainingImageRequests)
        {
            try
            {
                if (imageRequest.WebRequest != null)
                {
                    // A download that already succeeded has a texture no one will receive, so that
                    // texture is destroyed rather than leaked.
                    if (imageRequest.WebRequest.isDone &&
                        imageRequest.WebRequest.result == UnityWebRequest.Result.Success)
                    {
                        Texture2D cancelledTexture = DownloadHandlerTexture.GetContent(imageRequest.WebRequest);
                        if (cancelledTexture != null)
                            Destroy(cancelledTexture);
                    }

                    // The request is aborted, and CompleteImageRequest below then disposes it and
                    // notifies its callbacks with null.
                    imageRequest.WebRequest.Abort();
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"CardSourceMGR: Unable to finish cancelling the image request for CatalogID '{imageRequest.CardVersion.CatalogID}': {exception.Message}");
            }

            CompleteImageRequest(imageRequest, null);
        }

        cancellingImageRequests = false;
    }

    /// <summary>
    /// RequestImage also refuses requests while the component is disabled, so no request is queued
    /// until it is enabled again.
    /// </summary>
    private void OnDisable()
    {
        CancelImageRequests();
    }

    private void OnDestroy()
    {
        // Cleared first so that Update and the lookup methods stop working during teardown.
        IsInitialized = false;
        CancelImageRequests();

        // Destroys the textures but leaves the CardVersion objects in the caches, with their Image
        // set to null.
        foreach (CardVersion cardVersion in cardVersions.Values)
        {
            if (cardVersion.Image != null)
            {
                Destroy(cardVersion.Image);
                cardVersion.Image = null;
            }
        }

        foreach (Texture2D faceImage in faceImages.Values)
        {
            if (faceImage != null)
                Destroy(faceImage);
        }

        faceImages.Clear();
    }


    /// <summary>
    /// Attempt to get a card version from the given arenaID
    /// </summary>
    public bool TryGetArenaVersion(long arenaID, out CardVersion cardVersion)
    {
        cardVersion = null;

        // IDs of zero or less are rejected without a catalog query.
        if (!IsInitialized || arenaID <= 0)
            return false;

        if (arenaVersions.TryGetValue(arenaID, out cardVersion))
            return true;

        if (!ScriptMGR.Instance.cardCatalogMGR.TryResolveArenaCatalogID(arenaID, out string catalogID))
            return false;

        if (!TryGetVersion(catalogID, out cardVersion))
            return false;

        arenaVersions.Add(arenaID, cardVersion);
        return true;
    }

    /// <summary>
    /// Attempt to look up or obtain existing CardSource information associated with the given OracleID
    /// </summary>
    public bool TryGetSource(string oracleID, out CardSource cardSource)
    {
        cardSource = null;

        // Guid.ToString() yields the lowercase hyphenated form, so different spellings of the same
        // GUID share one cache key.
        if (!IsInitialized || !Guid.TryParse(oracleID, out Guid parsedOracleID))
            return false;

        oracleID = parsedOracleID.ToString();

        if (cardSources.TryGetValue(oracleID, out cardSource))
            return true;

        try


        {
            using SQLite.SQLiteConnection connection = new SQLite.SQLiteConnection(
                catalogPath,
                SQLite.SQLiteOpenFlags.ReadOnly,
                storeDateTimeAsTicks: false);

            // Parameterized query that reads the card's row by OracleID.
            List<CardSourceRecord> records = connection.Query<CardSourceRecord>(
                "SELECT OracleID, CardName FROM LatestVersions WHERE OracleID = ? LIMIT 1", oracleID);

            // A missing row is not cached, so the next call queries the catalog again.
            if (records.Count == 0)
                return false;

            CardSourceRecord record = records[0];
            cardSource = new CardSource(record.OracleID, record.CardName);
            cardSources.Add(oracleID, cardSource);
            return true;
        }
        catch (Exception exception)
        {
            cardSource = null;
            Debug.LogError($"CardSourceMGR: Unable to load OracleID '{oracleID}': {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Attempt to lookup or obtain existing CardVersion information associated with the given catalogID
    /// </summary>
    public bool TryGetVersion(string catalogID, out CardVersion cardVersion)
    {
        cardVersion = null;

        if (!IsInitialized || !Guid.TryParse(catalogID, out Guid parsedCatalogID))
            return false;

        // Normalized the same way as OracleIDs, so that cardVersions and imageRequests agree on
        // keys.
        catalogID = parsedCatalogID.ToString();

        if (cardVersions.TryGetValue(catalogID, out cardVersion))
            return true;

        try
        {
            CardVersionRecord record;

            // This connection is closed before TryGetSource opens its own.
            using (SQLite.SQLiteConnection connection = new SQLite.SQLiteConnection(
                       catalogPath,
                       SQLite.SQLiteOpenFlags.ReadOnly,
                       storeDateTimeAsTicks: false))
            {
                List<CardVersionRecord> records = connection.Query<CardVersionRecord>(
                    "SELECT CatalogID, OracleID FROM AllVersions WHERE CatalogID = ? LIMIT 1",
                    catalogID);

                if (records.Count == 0)
                    return false;

                record = records[0];
            }

            // A version is cached only after its owning source resolves. An orphaned OracleID
            // makes the lookup fail.
            if (!TryGetSource(record.OracleID, out CardSource source))
                return false;

            cardVersion = source.GetOrCreateVersion(record.CatalogID);
            cardVersions.Add(catalogID, cardVersion);
            return true;
        }
        catch (Exception exception)
        {
            cardVersion = null;
            Debug.LogError($"CardSourceMGR: Unable to load CatalogID '{catalogID}': {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Row shape for the card-source query, with columns mapped to properties by name.
    /// </summary>
    private class CardSourceRecord
    {
        public string OracleID { get; set; }
        public string CardName { get; set; }
    }

    private class CardVersionRecord
    {
        public string CatalogID { get; set; }
        public string OracleID { get; set; }
    }

    /// <summary>
    /// Tracks one image fetch. It is queued while WebRequest is null and active while WebRequest is
    /// set, and it is removed from every collection when it completes.
    /// </summary>
    private class CardImageRequest
    {
        public CardImageRequest(CardVersion cardVersion, string requestKey, bool highPriority,
                                int? faceIndex = null)
        {
            CardVersion = cardVersion;
            FaceIndex = faceIndex;
            IsHighPriority = highPriority;
            RequestKey = requestKey;
        }

        /// <summary>
        /// Either the bare CatalogID or the per-face key; this is the key used in imageRequests and
        /// faceImages.
        /// </summary>
        public string RequestKey { get; }

        public CardVersion CardVersion { get; }

        public bool IsHighPriority { get; set; }

        public List<Action<Texture2D>> Callbacks { get; } = new();

        public UnityWebRequest WebRequest { get; set; }

        /// <summary>
        /// Null means the whole-card image, which is stored on CardVersion.Image. Otherwise the
        /// face texture goes into faceImages.
        /// </summary>
        public int? FaceIndex { get; }

        public List<string> ImageURLs { get; set; }

        /// <summary>
        /// Position in ImageURLs. AdvanceImageRequest increments it after each failed attempt.
        /// </summary>
        public int ImageURLIndex { get; set; }
    }
}

#endregion
