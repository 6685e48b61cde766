/*
 * Starts a paid checkout: it posts a purchase code with the user's bearer token, checks the
 * returned URL and opens it in the browser. After the browser opens, focus changes are tracked:
 * once the app has lost focus and then regained it, membership polling runs once. Three flags
 * block overlapping checkouts and mark which stage is pending.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class StripeCheckoutMGR : MonoBehaviour
{
    /// <summary>
    /// JsonUtility serializes public fields of [Serializable] classes, so these are fields whose
    /// names match the JSON keys.
    /// </summary>
    [Serializable]
    private class CheckoutRequest
    {
        public string purchaseCode;
    }

    [Serializable]
    private class CheckoutResponse
    {
        public bool success;
        public string checkoutSessionId;
        public string checkoutUrl;
        public string error;
    }

    private const string CheckoutUrl = "https://firststrike.example/api/createCheckoutSession.php";

    /// <summary>
    /// Set once the checkout page is opened, and cleared only after focus is lost and then
    /// regained.
    /// </summary>
    private bool checkoutAwaitingReturn;
    private bool checkoutLostFocus;
    private bool checkoutRequestInProgress;

    /// <summary>
    /// async void: the caller cannot await it, so every exception after the checks is caught and
    /// logged inside.
    /// </summary>
    public async void StartCheckout(string purchaseCode)
    {
        // Refuses a new checkout while a request is running or a previous page is still awaiting
        // return.
        if (checkoutRequestInProgress || checkoutAwaitingReturn)
        {
            Debug.LogWarning("A Stripe Checkout session is already in progress.");
            return;
        }

        if (string.IsNullOrWhiteSpace(purchaseCode))
        {
            Debug.LogWarning("A Stripe purchase code is required.");
            return;
        }

        AuthenticationMGR authenticationMGR = ScriptMGR.Instance.authenticationMGR;
        AccountMGR accountMGR = ScriptMGR.Instance.accountMGR;
        MembershipMGR membershipMGR = ScriptMGR.Instance.membershipMGR;

        // Needs a loaded account, a sign-in with a token, and loaded membership; otherwise it only
        // logs.
        if (!accountMGR.IsAccountLoaded || !authenticationMGR.IsSignedIn || string.IsNullOrWhiteSpace(authenticationMGR.AccessToken) || !membershipMGR.IsLoaded)
        {
            Debug.LogWarning("Stripe Checkout requires a signed-in account with loaded membership status.");
            return;
        }

        // Set before the try so the finally clears it on every exit, including early returns and
        // exceptions.
        checkoutRequestInProgress = true;
        try
        {

        CheckoutRequest request = new CheckoutRequest
        {
            purchaseCode = purchaseCode
        };
        string json = JsonUtility.ToJson(request);

        using UnityWebRequest webRequest = new UnityWebRequest(CheckoutUrl, "POST");
        webRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
        webRequest.downloadHandler = new DownloadHandlerBuffer();
        webRequest.SetRequestHeader("Content-Type", "application/json");
        webRequest.SetRequestHeader("Authorization", "Bearer " + authenticationMGR.AccessToken);

        UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();
        // Task.Yield returns control between checks, so the request is polled without blocking the
        // frame.
        while (!operation.isDone)
        {
            await Task.Yield();
        }

        // Failed requests log the HTTP code and body; no page opens and no focus tracking starts.
        if (webRequest.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning($"Stripe Checkout failed: HTTP {webRequest.responseCode} - {webRequest.downloadHandler.text}");
            return;
        }

        CheckoutResponse response;
        try
        {
            response = JsonUtility.FromJson<CheckoutResponse>(webRequest.downloadHandler.text);
        }
        catch (ArgumentException ex)
        {
            Debug.LogWarning("Stripe Checkout returned invalid JSON: " + ex.Message);
            return;
        }

        if (response == null || !response.success || string.IsNullOrWhiteSpace(response.checkoutUrl))
        {
            Debug.LogWarning("Stripe Checkout failed: " + (((response != null) ? response.error : null) ?? "Invalid response."));
            return;
        }

        // Only an absolute https URL whose host is exactly checkout.stripe.com is opened; http,
        // other hosts and subdomains are refused.
        if (!Uri.TryCreate(response.checkoutUrl, UriKind.Absolute, out Uri checkoutUri) || checkoutUri.Scheme != Uri.UriSchemeHttps || checkoutUri.Host != "checkout.stripe.com")
        {
            Debug.LogWarning("Stripe Checkout returned an unexpected URL.");
            return;
        }

        // Only request rechecking after the Checkout app loses and later regains focus.
        // Returning immediately after opening Stripe would read the server's pre-payment membership.
        checkoutAwaitingReturn = true;
        checkoutLostFocus = false;

        Debug.Log($"Stripe Checkout session created for {purchaseCode}.");
        Application.OpenURL(response.checkoutUrl);
        }
        catch (Exception ex)
        {
            Debug.LogError("Stripe Checkout request failed: " + ex.Message);
        }
        finally
        {
            checkoutRequestInProgress = false;
        }
    }

    /// <summary>
    /// Sequence: the page opens, focus is lost (flag set), focus returns (both flags cleared), and
    /// polling starts once. A focus gain with no loss before it is ignored and leaves the wait in
    /// place.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!checkoutAwaitingReturn)
        {
            return;
        }

        if (!hasFocus)
        {
            checkoutLostFocus = true;
            return;
        }

        if (!checkoutLostFocus)
        {
            return;
        }

        checkoutAwaitingReturn = false;
        checkoutLostFocus = false;
        CheckMembershipAfterCheckout();
    }

    /// <summary>
    /// Runs detached from OnApplicationFocus, so polling errors are caught here and logged instead
    /// of escaping.
    /// </summary>
    private async void CheckMembershipAfterCheckout()
    {
        try
        {
            bool changed = await ScriptMGR.Instance.membershipMGR.PollForMembershipChange();
            if (changed)
            {
                Debug.Log("Membership change detected after Stripe Checkout.");
            }
            else
            {
                Debug.Log("Checkout membership polling ended without detecting a change.");
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Checkout membership polling failed: " + ex.Message);
        }
    }
}
