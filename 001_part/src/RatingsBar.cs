/*
 * Drives a row of star widgets for one rating type of a bound card. It shows a community average
 * as partial highlights plus one-decimal text, shows the user's own rating as colored stars, and
 * forwards a clicked star value to ratingsMGR according to ratingType. BindCard resets the
 * display, so the previous card's values do not carry over.
 */
using TMPro;
using UnityEngine;

public class RatingsBar : MonoBehaviour
{
    [SerializeField] private RatingsStar[] stars;
    [SerializeField] private RatingType ratingType;
    [SerializeField] private TextMeshProUGUI ratingDisplay;
    private CardVersion? boundCard;

    public void BindCard(CardVersion cardVersion)
    {
        boundCard = cardVersion;
        ClearRatings();
    }

    public void ClearRatings()
    {
        ratingDisplay.text = string.Empty;
        for (int i = 0; i < stars.Length; i++)
        {
            stars[i].SetHighlight(0f);
            stars[i].SetColor(false);
        }
    }

    public void SetCommunityRating(float rating)
    {
        ratingDisplay.text = rating.ToString("F1");
        for (int i = 0; i < stars.Length; i++)
        {
            if (rating <= i)
            {
                stars[i].SetHighlight(0f);
            }
            else if (rating >= i + 1)
            {
                stars[i].SetHighlight(1f);
            }
            else
            {
                // Only the star that holds the fractional part gets a partial fill. For example, a
                // rating of 3.4 over five stars fills stars 0 to 2, fills star 3 at 0.4, leaves
                // star 4 empty and displays "3.4".
                stars[i].SetHighlight(rating - (float)System.Math.Floor(rating));
            }
        }
    }
    public void RecordUserRating(int star)
    {
        // Values outside 1 to 5 are dropped whatever stars.Length is; a ratingType with no case
        // below is ignored silently.
        if (boundCard == null || star < 1 || star > 5)
        {
            return;
        }

        switch (ratingType)
        {
            case RatingType.Mechanics:
                ScriptMGR.Instance.ratingsMGR.RecordMechanicsRating(boundCard, this, star);
                break;
            case RatingType.Favorite:
                ScriptMGR.Instance.ratingsMGR.RecordFavoriteRating(boundCard, this, star);
                break;
            case RatingType.Design:
                ScriptMGR.Instance.ratingsMGR.RecordDesignRating(boundCard, this, star);
                break;
        }
    }

    public void SetUserRating(int rating)
    {
        for (int i = 0; i < stars.Length; i++)
        {
            // A rating of 3 colors stars 0 to 2; zero or a negative value clears every star.
            if (rating > i)
            {
                stars[i].SetColor(true);
            }
            else
            {
                stars[i].SetColor(false);
            }
        }
    }
}
