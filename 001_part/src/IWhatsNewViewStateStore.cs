/// <summary>
/// Stores, per version string, the What's New view level reached, gated by IsReady.
/// </summary>
public interface IWhatsNewViewStateStore
{
    bool IsReady { get; }

    WhatsNewViewLevel GetViewedLevel(string version);

    void SetViewedLevel(string version, WhatsNewViewLevel viewedLevel);
}
