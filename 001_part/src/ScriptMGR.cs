/*
 * Keeps one scene-wide registry of manager and canvas components, reachable through the static
 * Instance. Other scripts reach each other through these fields rather than searching the scene.
 * Awake claims Instance if it is empty. Start then settles which ScriptMGR keeps running and
 * destroys the game object of any other.
 */
using UnityEngine;

public class ScriptMGR : MonoBehaviour
{
    /// <summary>
    /// Static, so it is shared by all instances and outlives a destroyed ScriptMGR until
    /// reassigned.
    /// </summary>
    public static ScriptMGR Instance;

    /// <summary>
    /// Public fields of a MonoBehaviour are serialized, so these references come from the
    /// inspector, and any left unassigned stay null.
    /// </summary>
    public AccountMGR accountMGR;
    public AccountSettingsCanvas accountSettingsCanvas;
    public AnalyzerMGR analyzerMGR;
    public ArenaAccounts arenaAccounts;
    public AuthenticationMGR authenticationMGR;
    public BadgesCanvas badgesCanvas;
    public CanvasMGR canvasMGR;
    public CardCatalogMGR cardCatalogMGR;
    public CardCommunityMGR cardCommunityMGR;
    public CardOfTheDay cardOfTheDay;
    public CardOfTheDayMGR cardOfTheDayMGR;
    public CardSourceMGR cardSourceMGR;
    public CollectorMGR collectorMGR;
    public DatabaseMGR databaseMGR;
    public DatabaseQueryMGR databaseQueryMGR;
    public DataHeader dataHeader;
    public DataStateMGR dataStateMGR;
    public DataTableDefinitionMGR dataTableDefinitionMGR;
    public DataTableRowProviderMGR dataTableRowProviderMGR;
    public DisplayMGR displayMGR;
    public DownloadCanvas downloadCanvas;
    public HistoricalDataUI historicalDataUI;
    public InfoDisplayDefinitions infoDisplayDefinitions;
    public LoginCanvas loginCanvas;
    public MatchInfoPanelAdapter matchInfoPanelAdapter;
    public MatchTableQueryFactory matchTableQueryFactory;
    public MembershipMGR membershipMGR;
    public NameSelection nameSelection;
    public ProfileMGR profileMGR;
    public ProgramMGR programMGR;
    public RandomCardMGR randomCardMGR;
    public RatingsMGR ratingsMGR;
    public ReferenceDataMGR referenceDataMGR;
    public ResourceMGR resourceMGR;
    public SettingsMGR settingsMGR;
    public SettingsSwitcher settingsSwitcher;
    public SetupMGR setupMGR;
    public SetupStateMGR setupStateMGR;
    public StripeCheckoutMGR stripeCheckoutMGR;
    public TableValueFormatMGR tableValueFormatMGR;
    public TelemetryDatabaseMGR telemetryDatabaseMGR;
    public TutorialMGR tutorialMGR;
    public UpdateCanvas updateCanvas;
    public UpdateMGR updateMGR;
    public UserDatabaseMGR userDatabaseMGR;
    public UserSettingsMGR userSettingsMGR;
    public WhatsNewMGR whatsNewMGR;
    public WhatsNewViewStateStore whatsNewViewStateStore;
    public WorkspaceMGR workspaceMGR;

    /// <summary>
    /// Instance is first set in Awake, so every Start sees it; other scripts' Awake may still see it
    /// as null.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    private void Start()
    {
        // Instance is reset to whatever FindAnyObjectByType returns, which need not be the object
        // Awake stored. If it returns another ScriptMGR, this one destroys its own game object.
        Instance = FindAnyObjectByType<ScriptMGR>();
        if (Instance == null || Instance == this)
        {
            Instance = this;
            return;
        }

        Destroy(gameObject);
    }
}
