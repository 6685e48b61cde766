/*
 * Connects workspace widgets that never reference each other. Register sorts each widget into
 * per-role lists by the interfaces it implements and subscribes to the sources' events. It then
 * replays each source's current card group and selection so receivers start in sync. Hover, click,
 * group and selection events fan out to every receiver of the matching role except the sender,
 * gated by IsSourceEnabledForReceiver. Hovers that have started but not ended are tracked so their
 * previews can be ended on teardown. UnregisterAll detaches every handler and empties every list;
 * Dispose does the same and makes later Register calls throw.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Routes workspace interactions between UI controls without directly coupling
/// widgets to each other. Register the source and receiver controls you allow
/// to communicate.
/// </summary>
public sealed class WorkspaceInteractionRouter : IDisposable
{
    /// <summary>
    /// Per-role registries filled by Register; a widget implementing several interfaces appears in
    /// several of these lists.
    /// </summary>
    private readonly List<ICardGroupReferenceSource> cardGroupSources = new List<ICardGroupReferenceSource>();
    private readonly List<ICardGroupReferenceReceiver> cardGroupReceivers = new List<ICardGroupReferenceReceiver>();
    private readonly List<ICardInteractionSource> cardInteractionSources = new List<ICardInteractionSource>();
    private readonly List<ICardInteractionReceiver> cardInteractionReceivers = new List<ICardInteractionReceiver>();
    /// <summary>
    /// Read only by GetCompatibleSources; no events are routed through this list.
    /// </summary>
    private readonly List<IWorkspaceSource> workspaceSources = new List<IWorkspaceSource>();
    private readonly List<ICardSelectionSource> cardSelectionSources = new List<ICardSelectionSource>();
    private readonly List<ICardSelectionReceiver> cardSelectionReceivers = new List<ICardSelectionReceiver>();
    /// <summary>
    /// Holds the exact lambda subscribed for each selection source, because UnregisterAll must
    /// remove that same delegate instance; a new lambda would not match and the subscription would
    /// stay attached.
    /// </summary>
    private readonly Dictionary<ICardSelectionSource, Action<CardVersion>> cardSelectionHandlers =
        new Dictionary<ICardSelectionSource, Action<CardVersion>>();
    /// <summary>
    /// Hovers entered but not yet exited or cleared, keyed by CardInteraction equality, so a
    /// repeated enter is stored once.
    /// </summary>
    private readonly HashSet<CardInteraction> activeCardHovers = new HashSet<CardInteraction>();
    /// <summary>
    /// Same purpose as cardSelectionHandlers, for card group subscriptions.
    /// </summary>
    private readonly Dictionary<ICardGroupReferenceSource, Action<CardGroupReference>> cardGroupHandlers =
        new Dictionary<ICardGroupReferenceSource, Action<CardGroupReference>>();
    private bool disposed;

    /// <summary>
    /// Raised for every routed selection, null included, before receivers are updated and without
    /// any receiver filtering.
    /// </summary>
    public event Action<ICardSelectionSource, CardVersion> CardSelectionRouted;

    /// <summary>
    /// Replaces the whole previous registration rather than adding to it.
    /// </summary>
    public void Register(IEnumerable<IWorkspaceLayoutItem> widgets)
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(WorkspaceInteractionRouter));
        }

        // Runs before the null check, so Register(null) still tears down the previous registration
        // before throwing.
        UnregisterAll();

        if (widgets == null)
        {
            throw new ArgumentNullException(nameof(widgets));
        }

        // Independent ifs rather than else-if, so a widget that is both source and receiver of a
        // role lands in both lists; routing later skips delivering its own events back to it by
        // reference.
        foreach (var widget in widgets)
        {
            if (widget is ICardGroupReferenceSource source)
            {
                cardGroupSources.Add(source);
            }

            if (widget is ICardGroupReferenceReceiver receiver)
            {
                cardGroupReceivers.Add(receiver);
            }

            if (widget is ICardInteractionSource interactionSource)
            {
                cardInteractionSources.Add(interactionSource);
            }

            if (widget is ICardInteractionReceiver interactionReceiver)
            {
                cardInteractionReceivers.Add(interactionReceiver);
            }

            if (widget is IWorkspaceSource workspaceSource)
            {
                workspaceSources.Add(workspaceSource);
            }

            if (widget is ICardSelectionSource selectionSource)
            {
                cardSelectionSources.Add(selectionSource);
            }

            if (widget is ICardSelectionReceiver selectionReceiver)
            {
                cardSelectionReceivers.Add(selectionReceiver);
            }
        }

        // Interaction events use instance methods, so UnregisterAll can remove them with the same
        // method groups without storing delegates.
        foreach (var source in cardInteractionSources)
        {
            source.CardHoverEntered += RouteCardHoverEntered;
            source.CardHoverExited += RouteCardHoverExited;
            source.CardClicked += RouteCardClicked;
        }

        foreach (var source in cardGroupSources)
        {
            Action<CardGroupReference> handler = reference => RouteCardGroupReference(source, reference);
            cardGroupHandlers.Add(source, handler);
            source.CardGroupReferenceChanged += handler;
        }

        // Replay runs only after every group source is subscribed; null current references are
        // skipped, so receivers are not cleared here.
        foreach (var source in cardGroupSources)
        {
            if (source.CurrentCardGroupReference != null)
            {
                RouteCardGroupReference(source, source.CurrentCardGroupReference);
            }
        }

        foreach (var source in cardSelectionSources)
        {
            // The foreach variable is fresh per iteration, so each lambda routes with its own
            // source.
            Action<CardVersion> handler = cardVersion => RouteCardSelection(source, cardVersion);
            cardSelectionHandlers.Add(source, handler);
            source.CardSelectionChanged += handler;
        }

        // This replay also raises CardSelectionRouted once per source with a non-null current
        // selection.
        foreach (var source in cardSelectionSources)
        {
            if (source.CurrentCardSelection != null)
            {
                RouteCardSelection(source, source.CurrentCardSelection);
            }
        }
    }

    public void UnregisterAll()
    {
        // Must run while cardInteractionReceivers is still populated so open previews get
        // EndPreview; emptying the lists first would leave those previews active. Calling
        // UnregisterAll on an empty router does nothing.
        ClearTransientInteractions();

        foreach (var source in cardInteractionSources)
        {
            source.CardHoverEntered -= RouteCardHoverEntered;
            source.CardHoverExited -= RouteCardHoverExited;
            source.CardClicked -= RouteCardClicked;
        }

        foreach (var subscription in cardGroupHandlers)
        {
            subscription.Key.CardGroupReferenceChanged -= subscription.Value;
        }

        foreach (var subscription in cardSelectionHandlers)
        {
            subscription.Key.CardSelectionChanged -= subscription.Value;
        }

        cardInteractionSources.Clear();
        cardInteractionReceivers.Clear();
        cardGroupHandlers.Clear();
        cardGroupSources.Clear();
        cardGroupReceivers.Clear();
        cardSelectionHandlers.Clear();
        cardSelectionSources.Clear();
        cardSelectionReceivers.Clear();
        workspaceSources.Clear();
    }

    private void RouteCardGroupReference(ICardGroupReferenceSource source, CardGroupReference reference)
    {
        foreach (var receiver in cardGroupReceivers)
        {
            if (ReferenceEquals(source, receiver))
            {
                continue;
            }

            // A null reference bypasses the filter, so clearing reaches disabled receivers too.
            // Example: source A sends null and receiver B has A disabled; B still gets
            // SetCardGroupReference(A, null), but a non-null reference from A would be withheld.
            if (reference == null || IsSourceEnabledForReceiver(receiver, source))
            {
                receiver.SetCardGroupReference(source, reference);
            }
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        UnregisterAll();
    }

    private void RouteCardHoverEntered(CardInteraction interaction)
    {
        // Only interactions whose reported Source is currently registered are routed.
        if (!CanRouteCardInteraction(interaction))
        {
            return;
        }

        // Recorded before notifying so ClearTransientInteractions can end this preview later.
        activeCardHovers.Add(interaction);

        foreach (var receiver in cardInteractionReceivers)
        {
            if (!ReferenceEquals(interaction.Source, receiver) && IsSourceEnabledForReceiver(receiver, interaction.Source))
            {
                receiver.PreviewCard(interaction);
            }
        }
    }

    private void RouteCardHoverExited(CardInteraction interaction)
    {
        if (!CanRouteCardInteraction(interaction))
        {
            return;
        }

        activeCardHovers.Remove(interaction);

        foreach (var receiver in cardInteractionReceivers)
        {
            // No filter check here, so a receiver that disabled the source after the preview began
            // still gets EndPreview.
            if (!ReferenceEquals(interaction.Source, receiver))
            {
                receiver.EndPreview(interaction);
            }
        }
    }

    private void RouteCardClicked(CardInteraction interaction)
    {
        if (!CanRouteCardInteraction(interaction))
        {
            return;
        }

        // Clicks are not tracked in activeCardHovers because they leave no preview to end.
        foreach (var receiver in cardInteractionReceivers)
        {
            if (!ReferenceEquals(interaction.Source, receiver) && IsSourceEnabledForReceiver(receiver, interaction.Source))
            {
                receiver.SelectCard(interaction);
            }
        }
    }

    private bool CanRouteCardInteraction(CardInteraction interaction)
    {
        // The check uses the Source carried by the interaction, not the event sender.
        return interaction != null && interaction.Source != null && cardInteractionSources.Contains(interaction.Source);
    }

    public void ClearTransientInteractions()
    {
        if (activeCardHovers.Count == 0)
        {
            return;
        }

        // The set is copied and cleared before any callback runs, so a receiver that raises hover
        // events from EndPreview cannot modify the collection being enumerated.
        var interactions = new List<CardInteraction>(activeCardHovers);
        activeCardHovers.Clear();

        foreach (var interaction in interactions)
        {
            foreach (var receiver in cardInteractionReceivers)
            {
                if (!ReferenceEquals(interaction.Source, receiver))
                {
                    receiver.EndPreview(interaction);
                }
            }
        }
    }

    /// <summary>
    /// Null receiver or source yields false; a receiver that does not implement
    /// IWorkspaceSourceFilterReceiver accepts every source.
    /// </summary>
    private bool IsSourceEnabledForReceiver(object receiver, IWorkspaceSource source)
    {
        if (receiver == null || source == null)
        {
            return false;
        }

        return !(receiver is IWorkspaceSourceFilterReceiver filterReceiver) ||
            filterReceiver.IsWorkspaceSourceEnabled(source);
    }

    /// <summary>
    /// Returns a new list of registered sources, other than the receiver itself, that pair with it
    /// in at least one role. For example, a receiver implementing only ICardSelectionReceiver gets
    /// only selection sources. The receiver need not be registered, and the result may be empty.
    /// </summary>
    public IReadOnlyList<IWorkspaceSource> GetCompatibleSources(IWorkspaceLayoutItem receiver)
    {
        if (receiver == null)
        {
            throw new ArgumentNullException(nameof(receiver));
        }

        var sources = new List<IWorkspaceSource>();
        foreach (var source in workspaceSources)
        {
            if (ReferenceEquals(source, receiver))
            {
                continue;
            }

            bool compatible =
                (receiver is ICardGroupReferenceReceiver && source is ICardGroupReferenceSource) ||
                (receiver is ICardInteractionReceiver && source is ICardInteractionSource) ||
                (receiver is ICardSelectionReceiver && source is ICardSelectionSource);

            if (compatible)
            {
                sources.Add(source);
            }
        }

        return sources;
    }

    /// <summary>
    /// Pushes the effect of a toggle immediately but stores no enabled state; the filter answer
    /// still comes from the receiver's IsWorkspaceSourceEnabled, so the receiver should reflect the
    /// new state. Registration of either argument is not checked.
    /// </summary>
    public void ApplySourceEnabledState(IWorkspaceLayoutItem receiver, IWorkspaceSource source, bool enabled)
    {
        if (receiver == null)
        {
            throw new ArgumentNullException(nameof(receiver));
        }

        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (enabled)
        {
            // Enabling resends the source's current non-null group and selection; interactions are
            // momentary and are not replayed.
            if (receiver is ICardGroupReferenceReceiver cardGroupReceiver &&
                source is ICardGroupReferenceSource cardGroupSource &&
                cardGroupSource.CurrentCardGroupReference != null)
            {
                cardGroupReceiver.SetCardGroupReference(source, cardGroupSource.CurrentCardGroupReference);
            }

            if (receiver is ICardSelectionReceiver selectionReceiver &&
                source is ICardSelectionSource selectionSource &&
                selectionSource.CurrentCardSelection != null)
            {
                selectionReceiver.SetCardSelection(source, selectionSource.CurrentCardSelection);
            }

            return;
        }

        // Disabling clears each role the pair shares: the interaction source is released, and
        // group and selection are set to null directly rather than through the router's filters.
        if (receiver is ICardInteractionReceiver interactionReceiver && source is ICardInteractionSource)
        {
            interactionReceiver.ClearCardInteractionSource(source);
        }

        if (receiver is ICardGroupReferenceReceiver groupReceiver && source is ICardGroupReferenceSource)
        {
            groupReceiver.SetCardGroupReference(source, null);
        }

        if (receiver is ICardSelectionReceiver selectionClearTarget && source is ICardSelectionSource)
        {
            selectionClearTarget.SetCardSelection(source, null);
        }
    }

    private void RouteCardSelection(ICardSelectionSource source, CardVersion cardVersion)
    {
        // The event fires before receivers are updated, so handlers see the selection before any
        // receiver does.
        CardSelectionRouted?.Invoke(source, cardVersion);

        foreach (var receiver in cardSelectionReceivers)
        {
            if (ReferenceEquals(source, receiver))
            {
                continue;
            }

            // Same null rule as card groups: a cleared selection reaches every other receiver
            // regardless of its filter.
            if (cardVersion == null || IsSourceEnabledForReceiver(receiver, source))
            {
                receiver.SetCardSelection(source, cardVersion);
            }
        }
    }
}
