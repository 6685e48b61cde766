/*
 * A workspace source that raises events when a card is hovered, unhovered or clicked.
 */
using System;

public interface ICardInteractionSource : IWorkspaceSource
{
    event Action<CardInteraction> CardHoverEntered;

    event Action<CardInteraction> CardHoverExited;

    event Action<CardInteraction> CardClicked;
}
