/*
 * Extends a Button's color-tint behaviour to any number of extra Graphics, each with its own
 * ColorBlock. Pointer and submit handlers keep flags, and RefreshState combines them with the
 * Button's active and interactable state and the EventSystem selection into one of five states. It
 * then writes that state's color times the multiplier to every listed non-null graphic. Handlers
 * refresh at once and LateUpdate polls every frame; colors are rewritten only when the state
 * changes unless a forced refresh is requested, and nothing is tinted unless the Button's
 * transition is ColorTint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class MultiGraphicButtonTint : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISubmitHandler {
    [Serializable]
    public class GraphicTransition {
        public Graphic     TargetGraphic;
        /// <summary>
        /// Defaults to white in every state with multiplier 1, so a new entry sets its graphic to
        /// plain white until edited.
        /// </summary>
        public ColorBlock  Colors = new ColorBlock{
                    normalColor      = Color.white,
                    highlightedColor = Color.white,
                    pressedColor     = Color.white,
                    selectedColor    = Color.white,
                    disabledColor    = Color.white,
                    colorMultiplier  = 1f,
                    fadeDuration     = 0f
        };
    }

    private enum ButtonState {
        Normal,
        Highlighted,
        Pressed,
        Selected,
        Disabled
    }

    [SerializeField]
    private List<GraphicTransition>     additionalGraphics
                = new List<GraphicTransition>();

    private Button button;
    private bool pointerInside;
    private bool pointerDown;
    private bool submitting;
    /// <summary>
    /// -1 matches no ButtonState, so the next refresh always writes colors.
    /// </summary>
    private int previousState = -1;
    private Coroutine submitRoutine;

    void Awake()        { button = GetComponent<Button>(); }

    void OnEnable() {
        pointerInside   = false;
        pointerDown     = false;
        submitting      = false;
        previousState   = -1;
        StartCoroutine(InitializeColors());
    }

    /// <summary>
    /// Forces a full apply one frame after enabling, regardless of the last state.
    /// </summary>
    private IEnumerator InitializeColors() {
        yield return null;
        previousState = -1;
        RefreshState(true);
    }

    /// <summary>
    /// Clears every flag and the sentinel so no press, hover or submit carries over into the next
    /// enable.
    /// </summary>
    void OnDisable() {
        if (submitRoutine != null) {
            StopCoroutine(submitRoutine);
            submitRoutine = null;
        }
        submitting = false;
        pointerInside = false;
        pointerDown = false;
        previousState = -1;
    }

    /// <summary>
    /// Polling catches changes no handler reports, such as selection moving or interactable
    /// toggling; unchanged states return early.
    /// </summary>
    void LateUpdate()       { RefreshState(false); }

    public void OnPointerEnter(PointerEventData eventData) {
        pointerInside = true;
        RefreshState(false);
    }

    public void OnPointerExit(PointerEventData eventData) {
        pointerInside = false;
        RefreshState(false);
    }

    public void OnPointerDown(PointerEventData eventData) {
        // Only a left press on an interactable button counts, while OnPointerUp clears the flag on
        // any left release, even if the button became non-interactable meanwhile.
        if (eventData.button != PointerEventData.InputButton.Left || !button.IsInteractable()) return;
        pointerDown = true;
        RefreshState(false);
    }

    public void OnPointerUp(PointerEventData eventData) {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        pointerDown = false;
        RefreshState(false);
    }

    public void OnSubmit(BaseEventData eventData) {
        // Restarting the coroutine on repeated submits holds the Pressed look from the latest
        // submit.
        if (!button.IsInteractable() || !button.IsActive()) return;
        if (submitRoutine != null) StopCoroutine(submitRoutine);
        submitRoutine = StartCoroutine(SubmitTransition());
    }

    private IEnumerator SubmitTransition() {
        submitting = true;
        RefreshState(false);
        // Holds Pressed for the Button's own fade duration in unscaled time, so it still ends
        // while the time scale is zero.
        yield return new WaitForSecondsRealtime(button.colors.fadeDuration);
        submitting = false;
        submitRoutine = null;
        RefreshState(false);
    }

    private void RefreshState(bool instant) {
        if (button == null) return;
        if (button.transition != Selectable.Transition.ColorTint) return;

        bool selected = EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject == button.gameObject;
        ButtonState state;
        // Priority runs Disabled, Pressed, Highlighted, Selected, Normal. Example: pressing and
        // then dragging off leaves pointerDown true but pointerInside false, so the graphics show
        // Selected if the button is selected, otherwise Normal.
        if (!button.IsActive() || !button.IsInteractable()) {
            state = ButtonState.Disabled;
        } else if (submitting || (pointerDown && pointerInside)) {
            state = ButtonState.Pressed;
        } else if (pointerInside) {
            state = ButtonState.Highlighted;
        } else if (selected) {
            state = ButtonState.Selected;
        } else {
            state = ButtonState.Normal;
        }
        if (!instant && previousState == (int)state) return;
        previousState = (int)state;

        foreach (GraphicTransition transition in additionalGraphics) {
            if (transition == null || transition.TargetGraphic == null) continue;
            ColorBlock colors = transition.Colors;
            Color color;
            switch (state) {
                case ButtonState.Normal:      color = colors.normalColor; break;
                case ButtonState.Highlighted: color = colors.highlightedColor; break;
                case ButtonState.Pressed:     color = colors.pressedColor; break;
                case ButtonState.Selected:    color = colors.selectedColor; break;
                case ButtonState.Disabled:    color = colors.disabledColor; break;
                default:                      color = Color.white; break;
            }
            // Color multiplication also scales alpha: pressed (0.5, 0.5, 0.5, 1) with multiplier 2
            // gives (1, 1, 1, 2).
            transition.TargetGraphic.color = color * colors.colorMultiplier;
        }
    }
}
