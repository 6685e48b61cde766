/*
 * A workspace source exposing its current card version selection plus a change event.
 */
using System;

public interface ICardSelectionSource : IWorkspaceSource
{
    CardVersion CurrentCardSelection { get; }

    event Action<CardVersion> CardSelectionChanged;
}
