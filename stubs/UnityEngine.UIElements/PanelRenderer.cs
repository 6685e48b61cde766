// Stand-in for UI Toolkit's PanelRenderer component: shows a VisualTreeAsset on its own screen-sized panel.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Builds its root from visualTreeAsset when enabled (a reload) and drops it when disabled.</summary>
    public class PanelRenderer : MonoBehaviour
    {
        /// <summary>Called with the renderer and its new root element.</summary>
        public delegate void UIReloadCallback(PanelRenderer panelRenderer, VisualElement rootElement);

        private readonly List<UIReloadCallback> reloadCallbacks = new List<UIReloadCallback>();
        private VisualTreeAsset asset;
        private Panel panel;

        /// <summary>The UXML the root is built from; a change while enabled reloads the UI.</summary>
        public VisualTreeAsset visualTreeAsset
        {
            get => asset;
            set
            {
                asset = value;
                if (rootVisualElement != null)
                {
                    OnDisable();
                    OnEnable();
                }
            }
        }

        /// <summary>The root built at the last enable; null while disabled.</summary>
        public VisualElement rootVisualElement { get; private set; }

        /// <summary>Calls the callback now if the root exists, and again at every reload.</summary>
        public void RegisterUIReloadCallback(UIReloadCallback callback)
        {
            if (reloadCallbacks.Contains(callback))
                return;
            reloadCallbacks.Add(callback);
            if (rootVisualElement != null)
                callback(this, rootVisualElement);
        }

        public void UnregisterUIReloadCallback(UIReloadCallback callback) => reloadCallbacks.Remove(callback);

        private void OnEnable()
        {
            panel = new Panel();
            rootVisualElement = visualTreeAsset != null ? visualTreeAsset.Instantiate() : new TemplateContainer();
            rootVisualElement.style.position = Position.Absolute;
            rootVisualElement.style.left = 0f;
            rootVisualElement.style.top = 0f;
            rootVisualElement.style.right = 0f;
            rootVisualElement.style.bottom = 0f;
            panel.visualTree.Add(rootVisualElement);
            foreach (UIReloadCallback callback in reloadCallbacks.ToArray())
                callback(this, rootVisualElement);
        }

        private void OnDisable()
        {
            panel?.Release();
            panel = null;
            rootVisualElement = null;
        }
    }
}
