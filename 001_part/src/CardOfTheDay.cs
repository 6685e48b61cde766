/*
 * Drives a card panel that first reveals a daily card and then lets the user flip to random cards,
 * to the latest Oracle version of the shown card, or to a version in a preferred language. Every
 * switch follows one pattern: start the community-info lookup, request the image, and only after
 * the image arrives and the lookup finishes set pendingCommunityInfo and cardShown, then fire an
 * Animator trigger. SwapCardShown then copies cardShown onto the face, loads the personal ratings
 * and picks the signature or plain ending, and CardFlipComplete re-enables the buttons. Community
 * ratings refresh on a 10-second loop and on rating-change events, and a request counter discards
 * stale replies.
 */
using System.Collections;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CardOfTheDay : MonoBehaviour
{
  [SerializeField]
  private Button oracleVersionBTN;

  [SerializeField]
  private Button showNextBTN;

  [SerializeField]
  private GameObject settingsPanel;

  [SerializeField]
  private RatingsBar designRatings;

  [SerializeField]
  private RatingsBar favoriteRatings;

  [SerializeField]
  private RatingsBar mechanicsRatings;

  [SerializeField]
  private RawImage cardDisplay;

  [SerializeField]
  private TextMeshProUGUI signatureHolder;

  [SerializeField]
  private TMP_Dropdown languages;

  [SerializeField]
  private Toggle ratingsAlways;

  /// <summary>
  /// True while the daily card is being fetched; MainMenuOpened checks it together with
  /// cardRevealed so that a second load is not started.
  /// </summary>
  private bool cardLoading;

  private bool cardRevealed;

  /// <summary>
  /// Tracks the CommunityRatingChanged subscription, so MainMenuOpened adds the handler once and
  /// OnDisable removes it only if it was added.
  /// </summary>
  private bool communityRatingsSubscribed;

  /// <summary>
  /// Whether the face currently shows the signature layout; TriggerCardTurn reads it to pick the
  /// start trigger, and SwapCardShown sets it for the next turn.
  /// </summary>
  private bool showingSignature;

  /// <summary>
  /// Community info fetched for the card about to be shown; SwapCardShown reads it to choose the
  /// signature or plain ending.
  /// </summary>
  private CardCommunityInfo pendingCommunityInfo;

  /// <summary>
  /// cardOfDay is the card delivered by the daily manager, displayedCardOfDay is its
  /// preferred-language version, and cardShown is whatever is on the face, which differs from both
  /// after a Next or Oracle press.
  /// </summary>
  private CardVersion cardOfDay;

  private CardVersion cardShown;

  private CardVersion displayedCardOfDay;

  private Coroutine communityRefreshCoroutine;

  /// <summary>
  /// Each ratings request increments this, and so does OnDisable; a reply is applied only if the
  /// counter still equals the value the request took.
  /// </summary>
  private int communityRatingsRequestVersion;

  /// <summary>
  /// Resets the reveal state so the next MainMenuOpened loads the card again; cardOfDay is kept
  /// until that load replaces it.
  /// </summary>
  public void NewCardOfDayDetermined()
  {
    cardRevealed = false;
    showingSignature = false;
    displayedCardOfDay = null;
  }

  public async void MainMenuOpened()
  {
    if (!communityRatingsSubscribed)
    {
      ScriptMGR.Instance.ratingsMGR.CommunityRatingChanged += OnCommunityRatingChanged;
      communityRatingsSubscribed = true;
    }

    // Starts the polling loop only once; OnDisable stops it and clears the reference, so a later
    // call starts it again.
    communityRefreshCoroutine ??= StartCoroutine(CommunityRefreshLoop());

    RefreshLanguageDropdown();
    // A card that is already revealed stays as it is, and a load that is already running is not
    // duplicated.
    if (cardRevealed || cardLoading)
    {
      return;
    }

    cardLoading = true;
    // Shows the card back and locks the buttons during the load; CardFlipComplete is what
    // re-enables them.
    cardDisplay.texture = ScriptMGR.Instance.resourceMGR.cardBack;
    oracleVersionBTN.gameObject.SetActive(false);
    showNextBTN.enabled = false;

    CardOfTheDayMGR cardOfTheDayMGR = ScriptMGR.Instance.cardOfTheDayMGR;
    // A missing manager or a failed refresh leaves cardRevealed false, so opening the menu again
    // retries the load.
    if (cardOfTheDayMGR == null || !await cardOfTheDayMGR.Refresh())
    {
      cardLoading = false;
      if (cardOfTheDayMGR != null)
      {
        Debug.LogWarning("CardOfTheDay: Unable to load Card of the Day: " + cardOfTheDayMGR.LastError);
      }
      return;
    }

    cardOfDay = cardOfTheDayMGR.CurrentCard;
    displayedCardOfDay = ResolvePreferredLanguageVersion(cardOfDay);
    cardShown = displayedCardOfDay;
    // The community lookup starts before the image request so both run at once; the callback
    // awaits the lookup only after the image is in.
    Task<CardCommunityInfo> communityInfoTask = GetCommunityInfo(cardShown);
    ScriptMGR.Instance.cardSourceMGR.RequestImage(cardShown, async (Texture2D image) =>
    {
      if (image == null)
      {
        cardLoading = false;
        Debug.LogWarning("CardOfTheDay: Unable to load the Card of the Day image.");
        return;
      }

      CardCommunityInfo communityInfo = await communityInfoTask;
      cardLoading = false;
      // If the panel was disabled during the wait, nothing is revealed and cardRevealed stays
      // false, so the next opening retries.
      if (!isActiveAndEnabled)
      {
        return;
      }

      pendingCommunityInfo = communityInfo;
      cardRevealed = true;
      StartCoroutine(RevealCard());
    });

  }

  /// <summary>
  /// Both buttons stay locked until the new card's turn completes, and every failure path below
  /// restores them.
  /// </summary>
  public void NextCardPressed()
  {
    oracleVersionBTN.enabled = false;
    showNextBTN.enabled = false;

    // On failure the current card stays on the face and the buttons are restored.
    if (!ScriptMGR.Instance.randomCardMGR.TrySelectNext(out CardVersion nextCardOfDay))
    {
      Debug.LogWarning("CardOfTheDay: Unable to select a local random card: " + ScriptMGR.Instance.randomCardMGR.LastError);
      RefreshOracleVersionButton();
      showNextBTN.enabled = true;
      return;
    }

    CardVersion displayedNextCard = ResolvePreferredLanguageVersion(nextCardOfDay);
    Task<CardCommunityInfo> communityInfoTask = GetCommunityInfo(displayedNextCard);
    ScriptMGR.Instance.cardSourceMGR.RequestImage(displayedNextCard, async (Texture2D image) =>
    {
      if (image == null)
      {
        Debug.LogWarning("CardOfTheDay: Unable to load the local random card image.");
        RefreshOracleVersionButton();
        showNextBTN.enabled = true;
        return;
      }

      pendingCommunityInfo = await communityInfoTask;
      // cardShown changes only once the image and the community info are both ready, so
      // SwapCardShown always gets a fully loaded card.
      cardShown = displayedNextCard;
      TriggerCardTurn();
    });

  }

  /// <summary>
  /// Switches to the latest catalog version for the shown card's Oracle ID; it does nothing when
  /// that version is already shown or when a lookup fails.
  /// </summary>
  public void OracleVersionPressed()
  {
    if (cardShown == null)
    {
      return;
    }

    if (!ScriptMGR.Instance.cardCatalogMGR.TryGetLatestVersionCatalogID(cardShown.CardSource.OracleID, out string latestVersion))
    {
      Debug.LogWarning("CardOfTheDay: Unable to resolve the Oracle version for '" + cardShown.CardSource.CardName + "'.");
      RefreshOracleVersionButton();
      return;
    }

    if (string.Equals(cardShown.CatalogID, latestVersion, System.StringComparison.Ordinal))
    {
      RefreshOracleVersionButton();
      return;
    }

    if (!ScriptMGR.Instance.cardSourceMGR.TryGetVersion(latestVersion, out CardVersion oracleVersion))
    {
      Debug.LogWarning("CardOfTheDay: Unable to load the Oracle version for '" + cardShown.CardSource.CardName + "'.");
      RefreshOracleVersionButton();
      return;
    }

    oracleVersionBTN.enabled = false;
    showNextBTN.enabled = false;
    Task<CardCommunityInfo> communityInfoTask = GetCommunityInfo(oracleVersion);
    ScriptMGR.Instance.cardSourceMGR.RequestImage(oracleVersion, async (Texture2D image) =>
    {
      if (image == null)
      {
        Debug.LogWarning("CardOfTheDay: Unable to load the Oracle version image for '" + cardShown.CardSource.CardName + "'.");
        RefreshOracleVersionButton();
        showNextBTN.enabled = true;
        return;
      }

      pendingCommunityInfo = await communityInfoTask;
      cardShown = oracleVersion;
      TriggerCardTurn();
    });
  }

  /// <summary>
  /// The start trigger depends on the face being turned away. For example, a signature card
  /// flipping to a plain one fires StartWithSig here and EndFlip later in SwapCardShown.
  /// </summary>
  public void TriggerCardTurn()
  {
    if (showingSignature)
    {
      GetComponent<Animator>().SetTrigger("StartWithSig");
    }
    else
    {
      GetComponent<Animator>().SetTrigger("StartFlip");
    }
  }

  /// <summary>
  /// Not called from this class; it applies the cardShown and pendingCommunityInfo that every
  /// switch sets before TriggerCardTurn, and it records showingSignature for the next turn.
  /// </summary>
  public void SwapCardShown()
  {
    cardDisplay.texture = cardShown.Image;
    ScriptMGR.Instance.ratingsMGR.LoadMechanicsRating(cardShown, mechanicsRatings);
    ScriptMGR.Instance.ratingsMGR.LoadFavoriteRating(cardShown, favoriteRatings);
    ScriptMGR.Instance.ratingsMGR.LoadDesignRating(cardShown, designRatings);
    RefreshCommunityRatings();

    if (pendingCommunityInfo != null && pendingCommunityInfo.IsSignature)
    {
      signatureHolder.text = pendingCommunityInfo.SignatureHolder ?? "";
      GetComponent<Animator>().SetTrigger("EndWithSig");
      showingSignature = true;
    }
    else
    {
      signatureHolder.text = "";
      GetComponent<Animator>().SetTrigger("EndFlip");
      showingSignature = false;
    }

  }

  /// <summary>
  /// Not called from this class; it ends the lock that every switch places on the buttons.
  /// </summary>
  public void CardFlipComplete()
  {
    RefreshOracleVersionButton();
    showNextBTN.enabled = true;
  }

  private void RefreshOracleVersionButton()
  {
    // The button appears only when a latest version is known and differs from the shown card; a
    // null cardShown or a failed lookup hides it.
    bool isOutdated = cardShown != null
        && ScriptMGR.Instance.cardCatalogMGR.TryGetLatestVersionCatalogID(cardShown.CardSource.OracleID, out string latestVersion)
        && !string.Equals(cardShown.CatalogID, latestVersion, System.StringComparison.Ordinal);

    oracleVersionBTN.gameObject.SetActive(isOutdated);
    oracleVersionBTN.enabled = isOutdated;
  }

  /// <summary>
  /// Returns null instead of failing when the card, its source or the manager is missing; false
  /// means no forced refresh of the cached info.
  /// </summary>
  private async Task<CardCommunityInfo> GetCommunityInfo(CardVersion cardVersion)
  {
    if (cardVersion == null || cardVersion.CardSource == null)
    {
      return null;
    }

    CardCommunityMGR cardCommunityMGR = ScriptMGR.Instance.cardCommunityMGR;
    if (cardCommunityMGR == null)
    {
      return null;
    }

    return await cardCommunityMGR.GetCardInfo(cardVersion.CardSource.OracleID, false);
  }

  private void RefreshLanguageDropdown()
  {
    // Falls back to en unless the stored setting parses to a defined member; IsDefined rejects a
    // numeric string such as "99", which TryParse would accept.
    LanguageVersion preferredLanguage = LanguageVersion.en;
    UserSettingsMGR userSettingsMGR = ScriptMGR.Instance.userSettingsMGR;
    if (userSettingsMGR != null &&
        System.Enum.TryParse(userSettingsMGR.GetCardOfTheDayLanguage(), ignoreCase: true, out LanguageVersion storedLanguage) &&
        System.Enum.IsDefined(typeof(LanguageVersion), storedLanguage))
    {
      preferredLanguage = storedLanguage;
    }

    // The dropdown index is the enum's integer value, and no change event is sent, so
    // SetPreferredLanguage does not fire again.
    languages.SetValueWithoutNotify((int)preferredLanguage);
  }

  /// <summary>
  /// Returns the preferred-language version when the catalog lists one and it can be loaded; in
  /// every other case it returns sourceCard unchanged.
  /// </summary>
  private CardVersion ResolvePreferredLanguageVersion(CardVersion sourceCard)
  {
    if (sourceCard == null)
    {
      return null;
    }

    UserSettingsMGR userSettingsMGR = ScriptMGR.Instance.userSettingsMGR;
    string preferredLanguage = userSettingsMGR != null
        ? userSettingsMGR.GetCardOfTheDayLanguage()
        : "en";
    if (!ScriptMGR.Instance.cardCatalogMGR.TryGetPreferredLanguageCatalogID(sourceCard.CatalogID, preferredLanguage, out string preferredCatalogID))
    {
      return sourceCard;
    }

    if (string.Equals(sourceCard.CatalogID, preferredCatalogID, System.StringComparison.Ordinal))
    {
      return sourceCard;
    }

    if (!ScriptMGR.Instance.cardSourceMGR.TryGetVersion(preferredCatalogID, out CardVersion preferredVersion))
    {
      return sourceCard;
    }

    return preferredVersion;
  }

  private IEnumerator RevealCard()
  {
    // Pause of half a second between the image arriving and the first turn.
    yield return new WaitForSeconds(0.5f);

    TriggerCardTurn();
  }

  public void OpenCatalogPressed()
  {
    if (cardShown == null)
    {
      return;
    }

    ScriptMGR.Instance.dataStateMGR.OpenCardCatalog(cardShown);
  }

  public void SettingsButtonPressed()
  {
    // Toggles the panel, and when opening it syncs the toggle from settings without firing the
    // toggle's handler.
    bool toOpen = !settingsPanel.gameObject.activeSelf;
    if (toOpen)
    {
      ratingsAlways.SetIsOnWithoutNotify(ScriptMGR.Instance.userSettingsMGR.GetCommunityRatingsAlwaysShow());
    }

    settingsPanel.gameObject.SetActive(toOpen);
  }

  public void SetCommunityRatingsAlwaysShow()
  {
    ScriptMGR.Instance.userSettingsMGR.SetCommunityRatingsAlwaysShow(ratingsAlways.isOn);
  }

  /// <summary>
  /// option is the dropdown index cast to LanguageVersion; if the setting cannot be saved, nothing
  /// else happens.
  /// </summary>
  public void SetPreferredLanguage(int option)
  {
    UserSettingsMGR userSettingsMGR = ScriptMGR.Instance.userSettingsMGR;
    LanguageVersion selectedLanguage = (LanguageVersion)option;
    if (userSettingsMGR == null || !userSettingsMGR.SetCardOfTheDayLanguage(selectedLanguage.ToString()))
    {
      return;
    }

    if (cardOfDay == null)
    {
      return;
    }

    // This must be computed before displayedCardOfDay changes, because only a face still showing
    // the daily card's language version gets replaced. For example, after Next shows a random
    // card, the setting is saved and displayedCardOfDay is updated, but the random card stays on
    // the face.
    bool canReplaceShownCard = cardShown != null &&
        displayedCardOfDay != null &&
        string.Equals(cardShown.CatalogID, displayedCardOfDay.CatalogID, System.StringComparison.Ordinal);
    CardVersion preferredVersion = ResolvePreferredLanguageVersion(cardOfDay);
    displayedCardOfDay = preferredVersion;
    // Also returns when the new language resolves to the version already shown.
    if (!canReplaceShownCard || preferredVersion == null || string.Equals(cardShown.CatalogID, preferredVersion.CatalogID, System.StringComparison.Ordinal))
    {
      return;
    }

    oracleVersionBTN.enabled = false;
    showNextBTN.enabled = false;
    Task<CardCommunityInfo> communityInfoTask = GetCommunityInfo(preferredVersion);
    ScriptMGR.Instance.cardSourceMGR.RequestImage(preferredVersion, async (Texture2D image) =>
    {
      if (image == null)
      {
        Debug.LogWarning("CardOfTheDay: Unable to load the preferred language image for '" + cardOfDay.CardSource.CardName + "'.");
        RefreshOracleVersionButton();
        showNextBTN.enabled = true;
        return;
      }

      pendingCommunityInfo = await communityInfoTask;
      cardShown = preferredVersion;
      TriggerCardTurn();
    });
  }

  private IEnumerator CommunityRefreshLoop()
  {
    while (true)
    {
      yield return new WaitForSeconds(10f);
      // Polls only while a revealed card is on the face and no load is running.
      if (cardRevealed && !cardLoading && cardShown != null)
      {
        RefreshCommunityRatings();
      }
    }
  }

  /// <summary>
  /// Each call takes a fresh request number. If request 1 is still pending when request 2 starts,
  /// the counter is 2 when request 1 returns, so its reply is dropped. A reply is also dropped if
  /// the panel was disabled or the face changed in the meantime.
  /// </summary>
  private async void RefreshCommunityRatings()
  {
    CardVersion requestedCard = cardShown;
    int requestVersion = ++communityRatingsRequestVersion;
    RatingsMGR ratingsMGR = ScriptMGR.Instance.ratingsMGR;
    RatingsMGR.CommunityRatingsResponse response =
        await ratingsMGR.GetCommunityRatings(requestedCard);
    if (!isActiveAndEnabled || requestVersion != communityRatingsRequestVersion || cardShown != requestedCard)
    {
      return;
    }

    ratingsMGR.ApplyCommunityRatings(
        requestedCard,
        response,
        designRatings,
        favoriteRatings,
        mechanicsRatings);
  }

  /// <summary>
  /// Refreshes only when the changed rating belongs to the card on the face.
  /// </summary>
  private void OnCommunityRatingChanged(RatingType ratingType, string targetID)
  {
    if (!isActiveAndEnabled || cardShown == null || cardShown.CardSource == null)
    {
      return;
    }

    // Design ratings are keyed by the default printing's catalog ID. Other rating types are
    // keyed by oracle ID.
    if (ratingType == RatingType.Design)
    {
      if (!ScriptMGR.Instance.cardCatalogMGR.TryGetDefaultPrintingCatalogID(
          cardShown.CatalogID, out string defaultPrintingCatalogID) ||
          !string.Equals(defaultPrintingCatalogID, targetID, System.StringComparison.Ordinal))
      {
        return;
      }
    }
    else if (!string.Equals(cardShown.CardSource.OracleID, targetID, System.StringComparison.Ordinal))
    {
      return;
    }

    RefreshCommunityRatings();
  }

  private void OnDisable()
  {
    if (communityRefreshCoroutine != null)
    {
      StopCoroutine(communityRefreshCoroutine);
      communityRefreshCoroutine = null;
    }

    if (communityRatingsSubscribed)
    {
      ScriptMGR.Instance.ratingsMGR.CommunityRatingChanged -= OnCommunityRatingChanged;
      communityRatingsSubscribed = false;
    }

    // Invalidates any ratings request that is still waiting for its reply.
    communityRatingsRequestVersion++;
  }
}
