// Stand-in helper (no Unity counterpart): input a user would give, sent as UI Toolkit events, for the start program and tests.
namespace UnityEngine.UIElements.StandIn
{
    /// <summary>Sends the events of a click, a key press and pointer moves to an element on a panel.</summary>
    public static class UIInput
    {
        /// <summary>A left click: Button raises clicked, Toggle flips.</summary>
        public static void Click(VisualElement element) => element.SendEvent(new ClickEvent { target = element });

        public static void KeyDown(VisualElement element, KeyCode keyCode) => element.SendEvent(new KeyDownEvent { target = element, keyCode = keyCode });

        public static void PointerEnter(VisualElement element) => element.SendEvent(new PointerEnterEvent { target = element });

        public static void PointerLeave(VisualElement element) => element.SendEvent(new PointerLeaveEvent { target = element });
    }
}
