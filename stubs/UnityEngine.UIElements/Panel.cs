// Stand-in for UI Toolkit's panel, layout pass, scheduler and UQuery (engine internals and UQueryExtensions).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.UIElements
{
    /// <summary>A tree of elements shown on screen.</summary>
    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    /// <summary>A panel sized to the screen; each frame it runs scheduled items, lays out its tree and raises geometry and transition events.</summary>
    internal sealed class Panel : IPanel
    {
        private static readonly List<Panel> Panels = new List<Panel>();
        internal VisualElement focused;

        static Panel() => PlayerLoop.FrameUpdate += Update;

        public Panel()
        {
            visualTree = new VisualElement { name = "panel-root" };
            visualTree.SetPanel(this);
            Panels.Add(this);
        }

        public VisualElement visualTree { get; }

        public void Release()
        {
            Panels.Remove(this);
            visualTree.Clear();
        }

        internal static long NowMs => (long)(PlayerLoop.RealtimeSinceStartup * 1000f);

        private static void Update()
        {
            var items = new List<ScheduledItem>();
            foreach (Panel panel in Panels.ToArray())
                Gather(panel.visualTree, items);
            foreach (ScheduledItem item in items)
                item.Tick(NowMs);
            foreach (Panel panel in Panels.ToArray())
                panel.LayoutAndNotify();
        }

        private static void Gather(VisualElement e, List<ScheduledItem> items)
        {
            items.AddRange(e.scheduledItems);
            foreach (VisualElement child in e.HierarchyChildren)
                Gather(child, items);
        }

        /// <summary>Lays out the tree and sends the events; repeats (up to five passes) while handlers change things.</summary>
        internal void LayoutAndNotify()
        {
            for (int pass = 0; pass < 5; pass++)
            {
                Layout.Run(visualTree, Screen.width, Screen.height);
                var changed = new List<(VisualElement element, Rect old)>();
                var transitioned = new List<VisualElement>();
                Collect(visualTree, changed, transitioned);
                if (changed.Count == 0 && transitioned.Count == 0)
                    return;
                foreach ((VisualElement element, Rect old) in changed)
                    Guard(() => element.SendEvent(GeometryChangedEvent.GetPooled(old, element.layout)));
                foreach (VisualElement element in transitioned)
                    Guard(() => element.SendEvent(TransitionEndEvent.GetPooled()));
            }
        }

        private static void Collect(VisualElement e, List<(VisualElement, Rect)> changed, List<VisualElement> transitioned)
        {
            if (e.layout != e.reportedLayout)
            {
                changed.Add((e, e.reportedLayout));
                e.reportedLayout = e.layout;
            }
            if (e.transitionPending)
            {
                e.transitionPending = false;
                transitioned.Add(e);
            }
            foreach (VisualElement child in e.HierarchyChildren)
                Collect(child, changed, transitioned);
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>
    /// A plain flex layout from inline styles: sizes in px or % of the parent; otherwise along the
    /// main axis the content size, grown by flex-grow or shrunk by flex-shrink to fit, and across it
    /// the parent's size (unless align-items/align-self say otherwise); absolute children at
    /// left/top/right/bottom; the others stacked in flex-direction. No wrapping, no style sheets.
    /// </summary>
    internal static class Layout
    {
        public static float Px(StyleLength s, float parentSize) => s.keyword != StyleKeyword.Undefined ? 0f
            : s.value.unit == LengthUnit.Percent ? parentSize * s.value.value / 100f : s.value.value;

        private static bool IsSet(StyleLength s) => s.keyword == StyleKeyword.Undefined;
        private static bool Hidden(VisualElement e) => e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == DisplayStyle.None;
        private static bool Absolute(VisualElement e) => e.style.position.keyword == StyleKeyword.Undefined && e.style.position.value == Position.Absolute;
        private static float Grow(VisualElement e) => e.style.flexGrow.keyword == StyleKeyword.Undefined ? e.style.flexGrow.value : 0f;
        private static float Shrink(VisualElement e) => e.style.flexShrink.keyword == StyleKeyword.Undefined ? e.style.flexShrink.value : 1f;

        private static bool IsRow(VisualElement e) => e.style.flexDirection.keyword == StyleKeyword.Undefined
            && (e.style.flexDirection.value == FlexDirection.Row || e.style.flexDirection.value == FlexDirection.RowReverse);

        private static StyleLength Size(IStyle s, bool horizontal) => horizontal ? s.width : s.height;

        private static float Clamp(IStyle s, bool horizontal, float value, float parentSize)
        {
            StyleLength min = horizontal ? s.minWidth : s.minHeight, max = horizontal ? s.maxWidth : s.maxHeight;
            if (IsSet(max))
                value = Math.Min(value, Px(max, parentSize));
            if (IsSet(min))
                value = Math.Max(value, Px(min, parentSize));
            return Math.Max(0f, value);
        }

        private static float Margins(IStyle s, bool horizontal, float parentSize) => horizontal
            ? Px(s.marginLeft, parentSize) + Px(s.marginRight, parentSize)
            : Px(s.marginTop, parentSize) + Px(s.marginBottom, parentSize);

        public static void Run(VisualElement root, float width, float height)
        {
            root.layout = new Rect(0f, 0f, width, height);
            Children(root);
        }

        /// <summary>The size the element's content needs along one axis (px sizes, measured text, children).</summary>
        private static float Intrinsic(VisualElement e, bool horizontal)
        {
            IStyle s = e.style;
            StyleLength size = Size(s, horizontal);
            if (IsSet(size) && size.value.unit == LengthUnit.Pixel)
                return size.value.value;
            float content = 0f, sum = 0f;
            if (e is TextElement t)
            {
                Vector2 m = t.MeasureTextSize(t.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined);
                content = horizontal ? m.x : m.y;
            }
            foreach (VisualElement child in e.HierarchyChildren)
            {
                if (Hidden(child) || Absolute(child))
                    continue;
                float c = Intrinsic(child, horizontal) + Margins(child.style, horizontal, 0f);
                sum += c;
                content = Math.Max(content, c);
            }
            if (horizontal == IsRow(e))
                content = Math.Max(content, sum);
            float padding = horizontal ? Px(s.paddingLeft, 0f) + Px(s.paddingRight, 0f) : Px(s.paddingTop, 0f) + Px(s.paddingBottom, 0f);
            return Clamp(s, horizontal, content + padding, 0f);
        }

        private static void Children(VisualElement e)
        {
            IStyle s = e.style;
            float w = e.layout.width, h = e.layout.height;
            float pl = Px(s.paddingLeft, w), pt = Px(s.paddingTop, h);
            float cw = w - pl - Px(s.paddingRight, w), ch = h - pt - Px(s.paddingBottom, h);
            bool row = IsRow(e);
            float mainSpace = row ? cw : ch, crossSpace = row ? ch : cw;
            var flow = new List<(VisualElement child, float basis)>();
            float used = 0f, grow = 0f, shrink = 0f;
            foreach (VisualElement child in e.HierarchyChildren)
            {
                if (Hidden(child))
                {
                    Zero(child);
                    continue;
                }
                if (Absolute(child))
                {
                    PlaceAbsolute(child, w, h, pl, pt, cw, ch);
                    continue;
                }
                StyleLength main = Size(child.style, row);
                float basis = Clamp(child.style, row, IsSet(main) ? Px(main, mainSpace) : Intrinsic(child, row), mainSpace);
                flow.Add((child, basis));
                used += basis + Margins(child.style, row, mainSpace);
                grow += Grow(child);
                shrink += Shrink(child) * basis;
            }
            float free = mainSpace - used;
            float cursor = (row ? pl : pt) + (grow > 0f || free <= 0f ? 0f : Offset(s.justifyContent, free));
            // Children are placed in hierarchy order even when flex-direction is row-reverse or
            // column-reverse (IsRow only picks the axis), whereas Unity lays reversed containers
            // out from the far end in reverse order.
            foreach ((VisualElement child, float basis) in flow)
            {
                IStyle c = child.style;
                float size = free > 0f && grow > 0f ? basis + free * Grow(child) / grow
                    : free < 0f && shrink > 0f ? basis + free * Shrink(child) * basis / shrink : basis;
                size = Clamp(c, row, size, mainSpace);
                float crossMargins = Margins(c, !row, crossSpace);
                StyleLength crossStyle = Size(c, !row);
                Align align = c.alignSelf.keyword == StyleKeyword.Undefined && c.alignSelf.value != Align.Auto ? c.alignSelf.value
                    : s.alignItems.keyword == StyleKeyword.Undefined ? s.alignItems.value : Align.Stretch;
                float cross = IsSet(crossStyle) ? Px(crossStyle, crossSpace)
                    : align == Align.Stretch || align == Align.Auto ? crossSpace - crossMargins : Intrinsic(child, !row);
                cross = Clamp(c, !row, cross, crossSpace);
                float crossPos = (row ? pt + Px(c.marginTop, ch) : pl + Px(c.marginLeft, cw))
                    + (align == Align.Center ? (crossSpace - crossMargins - cross) / 2f : align == Align.FlexEnd ? crossSpace - crossMargins - cross : 0f);
                float mainPos = cursor + (row ? Px(c.marginLeft, cw) : Px(c.marginTop, ch));
                cursor = mainPos + size + (row ? Px(c.marginRight, cw) : Px(c.marginBottom, ch));
                child.layout = row ? new Rect(mainPos, crossPos, size, cross) : new Rect(crossPos, mainPos, cross, size);
                Children(child);
                child.OnLayout();
            }
        }

        /// <summary>
        /// Only Center and FlexEnd shift the children in this stub; SpaceBetween, SpaceAround and
        /// any other Justify value place them as FlexStart, while Unity spreads the free space
        /// between or around the items for those values.
        /// </summary>
        private static float Offset(StyleEnum<Justify> justify, float free) => justify.keyword != StyleKeyword.Undefined ? 0f
            : justify.value == Justify.Center ? free / 2f : justify.value == Justify.FlexEnd ? free : 0f;

        private static void PlaceAbsolute(VisualElement child, float w, float h, float pl, float pt, float cw, float ch)
        {
            IStyle c = child.style;
            float width = IsSet(c.width) ? Px(c.width, cw)
                : IsSet(c.left) && IsSet(c.right) ? w - Px(c.left, w) - Px(c.right, w) : Intrinsic(child, true);
            float height = IsSet(c.height) ? Px(c.height, ch)
                : IsSet(c.top) && IsSet(c.bottom) ? h - Px(c.top, h) - Px(c.bottom, h) : Intrinsic(child, false);
            width = Clamp(c, true, width, cw);
            height = Clamp(c, false, height, ch);
            float x = IsSet(c.left) ? Px(c.left, w) : IsSet(c.right) ? w - Px(c.right, w) - width : pl;
            float y = IsSet(c.top) ? Px(c.top, h) : IsSet(c.bottom) ? h - Px(c.bottom, h) - height : pt;
            child.layout = new Rect(x + Px(c.marginLeft, w), y + Px(c.marginTop, h), width, height);
            Children(child);
            child.OnLayout();
        }

        private static void Zero(VisualElement e)
        {
            e.layout = new Rect(0f, 0f, 0f, 0f);
            foreach (VisualElement child in e.HierarchyChildren)
                Zero(child);
        }
    }

    /// <summary>Schedules actions on an element.</summary>
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    /// <summary>A scheduled action: delay, repeat, pause and resume.</summary>
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        IVisualElementScheduledItem ExecuteLater(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        void Pause();
        void Resume();
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private readonly VisualElement element;

        public Scheduler(VisualElement element) => this.element = element;

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent) => new ScheduledItem(element, timerUpdateEvent);
    }

    /// <summary>Runs once its delay has passed (then every interval) while its element is on a panel.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action action;
        private long start, delay, interval, lastRun = -1;
        private Func<bool> until;

        public ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
            Resume();
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public IVisualElementScheduledItem ExecuteLater(long delayMs)
        {
            delay = delayMs;
            lastRun = -1;
            Resume();
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            interval = intervalMs;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            until = stopCondition;
            return this;
        }

        public void Pause()
        {
            isActive = false;
            element.scheduledItems.Remove(this);
        }

        public void Resume()
        {
            start = Panel.NowMs;
            if (!isActive)
                element.scheduledItems.Add(this);
            isActive = true;
        }

        internal void Tick(long now)
        {
            if (!isActive || element.panel == null)
                return;
            if (now < start)
                start = now;
            bool due = lastRun < 0 ? now - start >= delay : now - lastRun >= interval;
            if (!due)
                return;
            if (until != null && until())
            {
                Pause();
                return;
            }
            lastRun = now;
            if (interval <= 0)
                Pause();
            Panel.Guard(action);
        }
    }

    /// <summary>The result of a Query: the matching elements in tree order.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement root;
        private readonly string name;
        private readonly string className;

        public UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root;
            this.name = name;
            this.className = className;
        }

        public List<T> ToList()
        {
            var result = new List<T>();
            UQueryExtensions.Find(root, name, className, result, false);
            return result;
        }

        public T First()
        {
            var result = new List<T>();
            UQueryExtensions.Find(root, name, className, result, true);
            return result.Count > 0 ? result[0] : null;
        }

        public void ForEach(Action<T> action) => ToList().ForEach(action);
    }

    /// <summary>Q and Query: the element itself and its descendants, by type, name and class.</summary>
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, className);

        internal static bool Find<T>(VisualElement e, string name, string className, List<T> result, bool first) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
            {
                result.Add(t);
                if (first)
                    return true;
            }
            foreach (VisualElement child in e.HierarchyChildren)
            {
                if (Find(child, name, className, result, first))
                    return true;
            }
            return false;
        }
    }
}
