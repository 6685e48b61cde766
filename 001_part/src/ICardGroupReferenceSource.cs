/*
 * A workspace source that exposes its current card group reference and raises an event when it
 * changes.
 */
using System;

public interface ICardGroupReferenceSource : IWorkspaceSource
{
    CardGroupReference CurrentCardGroupReference { get; }

    event Action<CardGroupReference> CardGroupReferenceChanged;
}
