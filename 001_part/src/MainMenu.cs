/*
 * Runs menu-open work each time the main menu is shown and keeps a new-badge notice panel in step
 * with user settings. OnEnable subscribes RefreshNewBadgeNotice to the settings change event, and
 * OnDisable unsubscribes, guarding against a missing manager. The panel shows only when settings
 * report an earned badge that has a design. Dismissing clears the stored notice, and opening
 * passes that design to the badges canvas.
 */
using UnityEngine;
using TMPro;

public class MainMenu : MonoBehaviour
{
    [SerializeField]
    private GameObject noticePanel;

    [SerializeField]
    private MenuPanel whatsNewBTN;

    [SerializeField]
    private TextMeshProUGUI noticeMessage;

    private void OnEnable()
    {
        ScriptMGR.Instance.userSettingsMGR.NewBadgeNoticeChanged += RefreshNewBadgeNotice;
        ScriptMGR.Instance.cardOfTheDay.MainMenuOpened();
        ScriptMGR.Instance.whatsNewMGR.RefreshUnseenState();
        whatsNewBTN.ToggleHighlight(ScriptMGR.Instance.whatsNewMGR.HasUnseenItems);
        ScriptMGR.Instance.badgesCanvas.InitializeNewBadgeNotice();
        // Called directly so the panel matches current settings on open, not only after the next
        // change event.
        RefreshNewBadgeNotice();
    }

    private void OnDisable()
    {
        if (ScriptMGR.Instance != null && ScriptMGR.Instance.userSettingsMGR != null)
        {
            ScriptMGR.Instance.userSettingsMGR.NewBadgeNoticeChanged -= RefreshNewBadgeNotice;
        }
    }

    public void SetNewBadgeNotice()
    {
        noticeMessage.text = "You've earned a new badge!";
        noticePanel.SetActive(true);
    }

    public void RefreshNewBadgeNotice()
    {
        if (!ScriptMGR.Instance.userSettingsMGR.TryGetNewBadgeNotice(out bool earnedNewBadge, out BadgeDesign? earnedDesign))
        {
            noticePanel.SetActive(false);
            return;
        }

        if (earnedNewBadge && earnedDesign.HasValue)
        {
            SetNewBadgeNotice();
            return;
        }

        noticePanel.SetActive(false);
    }

    public void DismissNewBadgeNotice()
    {
        // The panel is hidden only if the settings accept the cleared notice.
        if (ScriptMGR.Instance.userSettingsMGR.SetNewBadgeNotice(null))
        {
            noticePanel.SetActive(false);
        }
    }

    public void ShowNewBadgeNotice()
    {
        if (!ScriptMGR.Instance.userSettingsMGR.TryGetNewBadgeNotice(out bool earnedNewBadge, out BadgeDesign? earnedDesign) || !earnedDesign.HasValue)
        {
            return;
        }

        ScriptMGR.Instance.badgesCanvas.OpenWithBadge(earnedDesign.Value);
    }
}
