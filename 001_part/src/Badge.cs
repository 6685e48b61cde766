/*
 * A hoverable UI badge that shows one design as earned or unearned by recoloring its frame, its
 * star and either a logo image or a star-color image, taking every color from
 * ScriptMGR.Instance.resourceMGR. Awake paints the unearned look at once, using whatever
 * assignedBadge holds at that moment. AssignBadge only stores the design and repaints nothing, so
 * SetBadgeEarned or SetBadgeUnearned must run after it for the new design to show. On hover, the
 * badge passes itself to the badges canvas.
 */
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;

public class Badge : MonoBehaviour, IPointerEnterHandler
{
    /// <summary>
    /// Only SetBadgeEarned and SetBadgeUnearned change this, so it reflects whichever of the two
    /// ran last.
    /// </summary>
    public bool IsEarned { get; private set; }
    [SerializeField] private GameObject arrow;
    [SerializeField] private Image badgeFrame;
    [SerializeField] private Image badgeLogo;
    [SerializeField] private Image badgeStar;
    [SerializeField] private Image badgeStarColor;
    /// <summary>
    /// Picks the branch in both switches; a value outside the listed designs falls to default and
    /// leaves the logo and star visibility as they were.
    /// </summary>
    public BadgeDesign assignedBadge;
    public string displayedTitle;
    public string displayedConditions;
    public string displayedDescription;

    public void Awake()
    {
        SetBadgeUnearned();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Hands this whole badge to the badges canvas on each pointer enter; what is shown from it
        // is decided there.
        ScriptMGR.Instance.badgesCanvas.DisplayDetails(this);
    }

    public void AssignBadge(BadgeDesign type)
    {
        assignedBadge = type;
    }

    public void SetBadgeEarned()
    {
        IsEarned = true;
        // The frame and star take the full color in every case, including logo designs, where
        // SetLogoON hides the star anyway.
        badgeFrame.color = ScriptMGR.Instance.resourceMGR.fullColor;
        badgeStar.color = ScriptMGR.Instance.resourceMGR.fullColor;
        // Logo designs (Verified, Gold, Vanguard) show the logo and tint it. Rated designs show
        // the star pair and tint only badgeStarColor, leaving badgeStar at the frame color.
        switch (assignedBadge)
        {
            case BadgeDesign.Verified:
                SetLogoON();
                badgeLogo.color = ScriptMGR.Instance.resourceMGR.whiteOn;
                break;
            case BadgeDesign.Gold:
                SetLogoON();
                badgeLogo.color = ScriptMGR.Instance.resourceMGR.goldOn;
                break;
            case BadgeDesign.Vanguard:
                SetLogoON();
                badgeLogo.color = ScriptMGR.Instance.resourceMGR.redOn;
                break;
            case BadgeDesign.RatedCommon:
                SetStarON();
                badgeStarColor.color = ScriptMGR.Instance.resourceMGR.blackOn;
                break;
            case BadgeDesign.RatedUncommon:
                SetStarON();
                badgeStarColor.color = ScriptMGR.Instance.resourceMGR.silverOn;
                break;
            case BadgeDesign.RatedRare:
                SetStarON();
                badgeStarColor.color = ScriptMGR.Instance.resourceMGR.goldOn;
                break;
            case BadgeDesign.RatedMythic:
                SetStarON();
                badgeStarColor.color = ScriptMGR.Instance.resourceMGR.mythicOn;
                break;
            default:
                break;
        }
    }
    public void SetBadgeUnearned()
    {
        IsEarned = false;
        // This mirrors SetBadgeEarned branch for branch, using fadeColor and the Off variant of
        // each color.
        badgeFrame.color = ScriptMGR.Instance.resourceMGR.fadeColor;
        badgeStar.color = ScriptMGR.Instance.resourceMGR.fadeColor;
        switch (assignedBadge)
        {
            case BadgeDesign.Verified:
                SetLogoON();
                badgeLogo.color = ScriptMGR.Instance.resourceMGR.whiteOff;
                break;
            case BadgeDesign.Gold:
                SetLogoON();
                badgeLogo.color = ScriptMGR.Instance.resourceMGR.goldOff;
                break;
            case BadgeDesign.Vanguard:
                SetLogoON();
                badgeLogo.color = ScriptMGR.Instance.resourceMGR.redOff;
                break;
            case BadgeDesign.RatedCommon:
                SetStarON();
                badgeStarColor.color = ScriptMGR.Instance.resourceMGR.blackOff;
                break;
            case BadgeDesign.RatedUncommon:
                SetStarON();
                badgeStarColor.color = ScriptMGR.Instance.resourceMGR.silverOff;
                break;
            case BadgeDesign.RatedRare:
                SetStarON();
                badgeStarColor.color = ScriptMGR.Instance.resourceMGR.goldOff;
                break;
            case BadgeDesign.RatedMythic:
                SetStarON();
                badgeStarColor.color = ScriptMGR.Instance.resourceMGR.mythicOff;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// SetLogoON and SetStarON are exclusive: one enables the logo and disables both star images,
    /// and the other does the reverse.
    /// </summary>
    void SetLogoON()
    {
        badgeLogo.gameObject.SetActive(true);
        badgeStar.gameObject.SetActive(false);
        badgeStarColor.gameObject.SetActive(false);
    }
    void SetStarON()
    {
        badgeLogo.gameObject.SetActive(false);
        badgeStar.gameObject.SetActive(true);
        badgeStarColor.gameObject.SetActive(true);
    }
    public void SetArrow(bool on)
    {
        // arrow is already a GameObject, so .gameObject returns the same object.
        arrow.gameObject.SetActive(on);
    }
}
