/*
 * Serializable data shapes for a feedback submission and the success-or-error reply it receives.
 */
using System;

[Serializable]
public class FeedbackForm
{
    public int feedbackShare;
    public string appVersion;
    public string feedbackCategory;
    public string feedbackContent;
    public string feedbackSignature;
}

[Serializable]
public class FeedbackResponse
{
    public bool success;
    public string error;
}
