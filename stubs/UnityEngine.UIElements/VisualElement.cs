// Stand-in for UI Toolkit's VisualElement: hierarchy, names and classes, style, layout, events, focus and schedule.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>A node of the in-memory UI tree.</summary>
    public class VisualElement : IEventHandler, IResolvedStyle
    {
        /// <summary>How a text measure treats the given size.</summary>
        public enum MeasureMode { Undefined, Exactly, AtMost }

        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly HashSet<string> classes = new HashSet<string>();
        private readonly List<string> classOrder = new List<string>();
        private readonly Dictionary<Type, List<(Delegate key, Action<EventBase> call)>> callbacks = new Dictionary<Type, List<(Delegate, Action<EventBase>)>>();
        private VisualElement hierarchyParent;
        private VisualElement logicalParent;
        private bool enabledSelfValue = true;
        internal bool transitionPending;
        internal readonly List<ScheduledItem> scheduledItems = new List<ScheduledItem>();
        internal Rect reportedLayout = new Rect(0f, 0f, float.NaN, float.NaN);

        public VisualElement()
        {
            style = new InlineStyle(this);
            schedule = new Scheduler(this);
        }

        public string name { get; set; }
        public string tooltip { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }
        public IStyle style { get; }
        public IResolvedStyle resolvedStyle => this;
        public IVisualElementScheduler schedule { get; }
        public IPanel panel { get; private set; }

        /// <summary>Position and size relative to the parent, from the last layout pass (NaN size before it).</summary>
        public Rect layout { get; internal set; } = new Rect(0f, 0f, float.NaN, float.NaN);

        /// <summary>The element's box inside its padding.</summary>
        public Rect contentRect
        {
            get
            {
                float l = Layout.Px(style.paddingLeft, layout.width), t = Layout.Px(style.paddingTop, layout.height);
                // Only padding is taken off here, unlike Unity, which also subtracts the border
                // widths.
                return new Rect(l, t, layout.width - l - Layout.Px(style.paddingRight, layout.width), layout.height - t - Layout.Px(style.paddingBottom, layout.height));
            }
        }

        /// <summary>The layout rectangle in panel coordinates.</summary>
        public Rect worldBound
        {
            get
            {
                Vector2 p = layout.position;
                // Only layout positions are summed, so translate, scale and rotation are ignored,
                // unlike Unity, whose worldBound includes them; WorldToLocal and LocalToWorld
                // inherit this.
                for (VisualElement e = hierarchyParent; e != null; e = e.hierarchyParent)
                    p += e.layout.position;
                return new Rect(p.x, p.y, layout.width, layout.height);
            }
        }

        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public Vector2 LocalToWorld(Vector2 p) => p + worldBound.position;

        // Resolved style: sizes come from the layout, the rest from the inline style.
        DisplayStyle IResolvedStyle.display => style.display.keyword == StyleKeyword.Undefined ? style.display.value : DisplayStyle.Flex;
        float IResolvedStyle.width => layout.width;
        float IResolvedStyle.height => layout.height;
        /// <summary>
        /// Resolved margins here come from the inline style only, unlike Unity, which also applies
        /// stylesheet values.
        /// </summary>
        float IResolvedStyle.marginTop => Layout.Px(style.marginTop, 0f);
        float IResolvedStyle.marginBottom => Layout.Px(style.marginBottom, 0f);
        float IResolvedStyle.marginLeft => Layout.Px(style.marginLeft, 0f);
        float IResolvedStyle.marginRight => Layout.Px(style.marginRight, 0f);

        // ---- Hierarchy ----

        /// <summary>Where Add puts children (the element itself unless a control says otherwise).</summary>
        public virtual VisualElement contentContainer => this;
        public VisualElement parent => logicalParent ?? hierarchyParent;
        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? children[index] : contentContainer[index];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer.Children();
        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child?.hierarchyParent; e != null; e = e.hierarchyParent)
            {
                if (e == this)
                    return true;
            }
            return false;
        }

        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement child)
        {
            // A null child ends in a NullReferenceException here, unlike Unity, which throws
            // ArgumentException.
            VisualElement target = contentContainer;
            if (target != this)
            {
                target.Insert(index, child);
                child.logicalParent = this;
                return;
            }
            if (child.hierarchyParent == this && children.IndexOf(child) < index)
                index--;
            child.RemoveFromHierarchy();
            children.Insert(index, child);
            child.hierarchyParent = this;
            child.logicalParent = null;
            if (panel != null)
                child.SetPanel(panel);
        }

        public void Remove(VisualElement child)
        {
            if (child?.hierarchyParent == null || !contentContainer.children.Contains(child))
                throw new ArgumentException("The element is not a child of this element.");
            child.RemoveFromHierarchy();
        }

        public void RemoveAt(int index) => this[index].RemoveFromHierarchy();

        public void Clear()
        {
            foreach (VisualElement child in Children())
                child.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            if (hierarchyParent == null)
                return;
            hierarchyParent.children.Remove(this);
            hierarchyParent = null;
            logicalParent = null;
            if (panel != null)
                SetPanel(null);
        }

        public void BringToFront() => MoveInParent(int.MaxValue);
        public void SendToBack() => MoveInParent(0);

        public void PlaceBehind(VisualElement sibling) => PlaceNextTo(sibling, 0);
        public void PlaceInFront(VisualElement sibling) => PlaceNextTo(sibling, 1);

        private void PlaceNextTo(VisualElement sibling, int offset)
        {
            if (hierarchyParent == null || sibling.hierarchyParent != hierarchyParent)
                throw new ArgumentException("VisualElements are not siblings");
            hierarchyParent.children.Remove(this);
            hierarchyParent.children.Insert(hierarchyParent.children.IndexOf(sibling) + offset, this);
        }

        private void MoveInParent(int index)
        {
            if (hierarchyParent == null)
                return;
            List<VisualElement> siblings = hierarchyParent.children;
            siblings.Remove(this);
            siblings.Insert(Math.Min(index, siblings.Count), this);
        }

        /// <summary>Adds a child to the element itself, below any content container.</summary>
        internal void HierarchyAdd(VisualElement child)
        {
            children.Add(child);
            child.hierarchyParent = this;
        }

        internal List<VisualElement> HierarchyChildren => children;

        /// <summary>Called after the element's children are laid out.</summary>
        internal virtual void OnLayout()
        {
        }
        internal VisualElement HierarchyParent => hierarchyParent;

        internal void SetPanel(IPanel newPanel)
        {
            if (panel != null && newPanel == null)
                SendToSelf(DetachFromPanelEvent.GetPooled());
            bool attaching = panel == null && newPanel != null;
            panel = newPanel;
            if (attaching)
                SendToSelf(AttachToPanelEvent.GetPooled());
            foreach (VisualElement child in children.ToArray())
                child.SetPanel(newPanel);
        }

        // ---- Classes ----

        public void AddToClassList(string className)
        {
            if (classes.Add(className))
                classOrder.Add(className);
        }

        public void RemoveFromClassList(string className)
        {
            if (classes.Remove(className))
                classOrder.Remove(className);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
                AddToClassList(className);
            else
                RemoveFromClassList(className);
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !classes.Contains(className));
        public bool ClassListContains(string className) => classes.Contains(className);
        public IEnumerable<string> GetClasses() => classOrder.ToArray();

        // ---- Enabled state and focus ----

        public bool enabledSelf => enabledSelfValue;
        public bool enabledInHierarchy => enabledSelfValue && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);
        /// <summary>
        /// Only the flag is stored here, unlike Unity, which also updates the disabled
        /// pseudo-state.
        /// </summary>
        public void SetEnabled(bool value) => enabledSelfValue = value;

        /// <summary>Takes the panel's focus; the element that had it gets a FocusOutEvent.</summary>
        public void Focus()
        {
            // Focusable, enabled and visible are not checked, and no FocusIn or Focus event is
            // sent, unlike Unity, which requires canGrabFocus and sends both.
            if (panel is Panel p && p.focused != this)
            {
                p.focused?.Blur();
                p.focused = this;
            }
        }

        /// <summary>Gives up the focus and sends FocusOutEvent.</summary>
        public void Blur()
        {
            // Only FocusOutEvent is sent, unlike Unity, which also sends BlurEvent.
            if (panel is Panel p && p.focused == this)
            {
                p.focused = null;
                SendEvent(FocusOutEvent.GetPooled());
            }
        }

        // ---- Events ----

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            if (!callbacks.TryGetValue(typeof(TEventType), out var list))
                callbacks[typeof(TEventType)] = list = new List<(Delegate, Action<EventBase>)>();
            if (!list.Exists(c => c.key.Equals(callback)))
                list.Add((callback, e => callback((TEventType)e)));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            if (callbacks.TryGetValue(typeof(TEventType), out var list))
                list.RemoveAll(c => c.key.Equals(callback));
        }

        /// <summary>Dispatches the event to this element and, when it bubbles, to its ancestors; elements off a panel get nothing. A callback's exception is logged.</summary>
        public void SendEvent(EventBase e)
        {
            // Callbacks run at once, even from inside another callback, with no trickle-down phase
            // and with disabled elements included. Unity queues events sent during dispatch,
            // trickles down first and skips disabled elements for most events.
            if (panel == null)
                return;
            e.target ??= this;
            for (VisualElement element = this; element != null; element = e.bubbles ? element.hierarchyParent : null)
            {
                element.Invoke(e);
                if (e.isPropagationStopped)
                    break;
            }
        }

        private void SendToSelf(EventBase e)
        {
            e.target = this;
            Invoke(e);
        }

        private void Invoke(EventBase e)
        {
            if (!callbacks.TryGetValue(e.GetType(), out var list) || list.Count == 0)
                return;
            e.currentTarget = this;
            foreach (var callback in list.ToArray())
            {
                Panel.Guard(() => callback.call(e));
                if (e.isImmediatePropagationStopped)
                    break;
            }
        }

        /// <summary>
        /// Only the type and name are given, unlike Unity, which also appends the layout and world
        /// rectangles.
        /// </summary>
        public override string ToString() => $"{GetType().Name} {name}";
    }
}
