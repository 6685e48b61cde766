// Stand-in for the UI Toolkit controls the Dashboard uses: TextElement, Label, Button, Image, fields, sliders, ScrollView, ListView, TemplateContainer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum CollectionVirtualizationMethod { FixedHeight, DynamicHeight }
    public enum ListViewReorderMode { Simple, Animated }
    public enum SelectionType { None, Single, Multiple }
    public enum AlternatingRowBackground { None, ContentOnly, All }

    /// <summary>An element that shows text.</summary>
    public class TextElement : VisualElement
    {
        private string textValue = "";

        public virtual string text { get => textValue; set => textValue = value ?? ""; }
        public bool enableRichText { get; set; } = true;

        /// <summary>Plain measure: characters × font size × 0.6 wide, lines × font size × 1.2 high (rich-text tags left out).</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            string plain = textToMeasure ?? "";
            if (enableRichText)
                plain = Regex.Replace(plain, "<[^>]*>", "");
            float fontSize = style.fontSize.keyword == StyleKeyword.Undefined ? style.fontSize.value.value : 12f;
            string[] lines = plain.Split('\n');
            int longest = 0;
            foreach (string line in lines)
                longest = Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.6f, lines.Length * fontSize * 1.2f);
        }
    }

    /// <summary>A text label.</summary>
    public class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text) => this.text = text;
    }

    /// <summary>A button; a ClickEvent on an enabled button raises clicked.</summary>
    public class Button : TextElement
    {
        public event Action clicked;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(e =>
            {
                if (enabledInHierarchy && OwnsClick(this, e))
                    clicked?.Invoke();
            });
        }

        /// <summary>False when the click was meant for a button or toggle nested inside this control.</summary>
        internal static bool OwnsClick(VisualElement control, EventBase e)
        {
            for (var element = e.target as VisualElement; element != null && element != control; element = element.HierarchyParent)
            {
                if (element is Button || element is Toggle)
                    return false;
            }
            return true;
        }
    }

    /// <summary>Shows a texture.</summary>
    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    /// <summary>The root of an instantiated UXML file.</summary>
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) => this.templateId = templateId;

        public string templateId { get; }
    }

    /// <summary>A labelled control holding a value; setting the value on a panel sends ChangeEvent.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType fieldValue;

        protected BaseField(string label)
        {
            labelElement = new Label(label ?? "");
            labelElement.AddToClassList("unity-base-field__label");
            HierarchyAdd(labelElement);
        }

        public Label labelElement { get; }
        public string label { get => labelElement.text; set => labelElement.text = value; }

        public virtual TValueType value
        {
            get => fieldValue;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(fieldValue, value))
                    return;
                TValueType previous = fieldValue;
                SetValueWithoutNotify(value);
                if (panel != null && !EqualityComparer<TValueType>.Default.Equals(previous, fieldValue))
                    SendEvent(ChangeEvent<TValueType>.GetPooled(previous, fieldValue));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => fieldValue = newValue;

        /// <summary>Same as the INotifyValueChanged extension, callable inside subclasses.</summary>
        public bool RegisterValueChangedCallback(EventCallback<ChangeEvent<TValueType>> callback)
        {
            RegisterCallback(callback);
            return true;
        }

        /// <summary>Same as the INotifyValueChanged extension, callable inside subclasses.</summary>
        public bool UnregisterValueChangedCallback(EventCallback<ChangeEvent<TValueType>> callback)
        {
            UnregisterCallback(callback);
            return true;
        }
    }

    /// <summary>Placeholder settings of a text field.</summary>
    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    /// <summary>A text input field.</summary>
    public class TextField : BaseField<string>, ITextEdition
    {
        public TextField() : this(null) { }

        public TextField(string label) : base(label) => SetValueWithoutNotify("");

        public int maxLength { get; set; } = -1;
        public bool isDelayed { get; set; }
        public bool isReadOnly { get; set; }
        public bool multiline { get; set; }
        public string text => value;
        public ITextEdition textEdition => this;
        public string placeholder { get; set; }
        public bool hidePlaceholderOnFocus { get; set; }

        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? "");
    }

    /// <summary>A check box; a ClickEvent flips its value.</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }

        public Toggle(string label) : base(label)
        {
            RegisterCallback<ClickEvent>(e =>
            {
                if (enabledInHierarchy && Button.OwnsClick(this, e))
                    OnClicked();
            });
        }

        private Label textElement;

        /// <summary>The text beside the check mark, a Label inside the toggle (as in Unity).</summary>
        public string text
        {
            get => textElement?.text;
            set
            {
                if (textElement == null)
                {
                    textElement = new Label();
                    textElement.AddToClassList("unity-toggle__text");
                    HierarchyAdd(textElement);
                }
                textElement.text = value;
            }
        }

        internal virtual void OnClicked() => value = !value;
    }

    /// <summary>One choice of a RadioButtonGroup.</summary>
    public class RadioButton : Toggle
    {
        internal RadioButtonGroup group;
        internal int index;

        /// <summary>
        /// Unity's RadioButton turns itself on when clicked, even outside a group. This stub only
        /// writes the index into the group that RadioButtonGroup.choices assigned.
        /// </summary>
        internal override void OnClicked() => group.value = index;
    }

    /// <summary>A set of choices of which one is selected (value is its index, -1 for none).</summary>
    public class RadioButtonGroup : BaseField<int>
    {
        private readonly List<string> choiceList = new List<string>();

        public RadioButtonGroup() : this(null) { }

        public RadioButtonGroup(string label, List<string> radioButtonChoices = null) : base(label)
        {
            SetValueWithoutNotify(-1);
            choices = radioButtonChoices;
        }

        public IEnumerable<string> choices
        {
            get => choiceList;
            set
            {
                foreach (VisualElement child in HierarchyChildren.ToArray())
                {
                    if (child is RadioButton)
                        child.RemoveFromHierarchy();
                }
                choiceList.Clear();
                choiceList.AddRange(value ?? Array.Empty<string>());
                for (int i = 0; i < choiceList.Count; i++)
                    HierarchyAdd(new RadioButton { text = choiceList[i], group = this, index = i, name = choiceList[i] });
                SetValueWithoutNotify(this.value);
            }
        }

        public override void SetValueWithoutNotify(int newValue)
        {
            base.SetValueWithoutNotify(newValue);
            foreach (VisualElement child in HierarchyChildren)
            {
                if (child is RadioButton button)
                    button.SetValueWithoutNotify(button.index == newValue);
            }
        }
    }

    /// <summary>A drop-down list of strings; its text element shows the value.</summary>
    public class DropdownField : BaseField<string>
    {
        /// <summary>
        /// Unity's DropdownField opens a menu of its choices on a click. This stub registers no
        /// click handling, so the choice changes only through value, index or
        /// SetValueWithoutNotify.
        /// </summary>
        private readonly TextElement textElement = new TextElement();

        public DropdownField() : this(null, null, -1) { }
        public DropdownField(string label) : this(label, null, -1) { }
        public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }

        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            textElement.AddToClassList("unity-base-popup-field__text");
            HierarchyAdd(textElement);
            this.choices = choices ?? new List<string>();
            SetValueWithoutNotify(defaultIndex >= 0 && defaultIndex < this.choices.Count ? this.choices[defaultIndex] : null);
        }

        public List<string> choices { get; set; }
        public string text => textElement.text;

        public int index
        {
            get => value == null ? -1 : choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            textElement.text = newValue;
        }
    }

    /// <summary>A slider between lowValue and highValue.</summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize) : base(label)
        {
            lowValue = start;
            highValue = end;
            this.direction = direction;
            this.pageSize = pageSize;
            var dragger = new VisualElement();
            dragger.AddToClassList("unity-base-slider__dragger");
            var border = new VisualElement();
            border.AddToClassList("unity-base-slider__dragger-border");
            HierarchyAdd(dragger);
            HierarchyAdd(border);
            SetValueWithoutNotify(start);
        }

        public TValueType lowValue { get; set; }
        public TValueType highValue { get; set; }
        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }
        /// <summary>
        /// This is only stored. When it is true, Unity's slider adds a text field for its value;
        /// this stub adds no element for it.
        /// </summary>
        public bool showInputField { get; set; }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            bool reversed = lowValue.CompareTo(highValue) > 0;
            TValueType min = reversed ? highValue : lowValue, max = reversed ? lowValue : highValue;
            base.SetValueWithoutNotify(newValue.CompareTo(min) < 0 ? min : newValue.CompareTo(max) > 0 ? max : newValue);
        }
    }

    /// <summary>A float slider.</summary>
    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { }
    }

    /// <summary>An int slider.</summary>
    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { }
    }

    /// <summary>A scroll bar; highValue is how far the content can scroll.</summary>
    public class Scroller : VisualElement
    {
        public float lowValue { get; set; }
        public float highValue { get; set; }
        /// <summary>
        /// Unity's Scroller keeps its value on an inner slider that holds it between lowValue and
        /// highValue. Here the value is stored as given; ScrollView.OnLayout clamps the offset
        /// before writing it.
        /// </summary>
        public float value { get; set; }
    }

    /// <summary>A scrollable area: contentViewport holds contentContainer, which children are added to.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement content = new VisualElement { name = "unity-content-container" };
        private ScrollerVisibility horizontalVisibility, verticalVisibility;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.style.overflow = Overflow.Hidden;
            contentViewport.style.flexGrow = 1f;
            content.style.flexShrink = 0f;
            contentViewport.HierarchyAdd(content);
            HierarchyAdd(contentViewport);
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            verticalScroller.style.position = Position.Absolute;
            verticalScroller.style.right = 0f;
            verticalScroller.style.top = 0f;
            verticalScroller.style.bottom = 0f;
            verticalScroller.style.width = 13f;
            HierarchyAdd(verticalScroller);
            horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
            horizontalScroller.style.position = Position.Absolute;
            horizontalScroller.style.left = 0f;
            horizontalScroller.style.right = 0f;
            horizontalScroller.style.bottom = 0f;
            horizontalScroller.style.height = 13f;
            HierarchyAdd(horizontalScroller);
            horizontalScrollerVisibility = ScrollerVisibility.Auto;
            verticalScrollerVisibility = ScrollerVisibility.Auto;
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public Vector2 scrollOffset { get; set; }

        /// <summary>Auto and Hidden hide the scroller (the stand-in never needs one); AlwaysVisible shows a 13 px bar.</summary>
        public ScrollerVisibility horizontalScrollerVisibility
        {
            get => horizontalVisibility;
            set
            {
                horizontalVisibility = value;
                horizontalScroller.style.display = value == ScrollerVisibility.AlwaysVisible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>Auto and Hidden hide the scroller (the stand-in never needs one); AlwaysVisible shows a 13 px bar.</summary>
        public ScrollerVisibility verticalScrollerVisibility
        {
            get => verticalVisibility;
            set
            {
                verticalVisibility = value;
                verticalScroller.style.display = value == ScrollerVisibility.AlwaysVisible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>Grows the content to its children, sets the scrollers' ranges and shifts the content by scrollOffset.</summary>
        internal override void OnLayout()
        {
            float width = content.layout.width, height = content.layout.height;
            foreach (VisualElement child in content.HierarchyChildren)
            {
                if (mode != ScrollViewMode.Vertical)
                    width = Math.Max(width, child.layout.xMax + Layout.Px(child.style.marginRight, 0f));
                if (mode != ScrollViewMode.Horizontal)
                    height = Math.Max(height, child.layout.yMax + Layout.Px(child.style.marginBottom, 0f));
            }
            horizontalScroller.highValue = Math.Max(0f, width - contentViewport.layout.width);
            verticalScroller.highValue = Math.Max(0f, height - contentViewport.layout.height);
            float x = Math.Min(Math.Max(scrollOffset.x, 0f), horizontalScroller.highValue);
            float y = Math.Min(Math.Max(scrollOffset.y, 0f), verticalScroller.highValue);
            horizontalScroller.value = x;
            verticalScroller.value = y;
            content.layout = new Rect(-x, -y, width, height);
        }
    }

    /// <summary>A list built from itemsSource with makeItem and bindItem (all items, no virtualisation).</summary>
    public class ListView : VisualElement
    {
        private readonly ScrollView scrollView = new ScrollView();

        public ListView()
        {
            HierarchyAdd(scrollView);
            RegisterCallback<AttachToPanelEvent>(_ => RefreshItems());
        }

        /// <summary>
        /// Unity's ListView refreshes when itemsSource is assigned. In this stub, assigning it
        /// builds nothing until RefreshItems or Rebuild is called or the view is attached to a
        /// panel.
        /// </summary>
        public IList itemsSource { get; set; }
        public float fixedItemHeight { get; set; } = 22f;
        public CollectionVirtualizationMethod virtualizationMethod { get; set; }
        public bool reorderable { get; set; }
        public ListViewReorderMode reorderMode { get; set; }
        /// <summary>
        /// Unity's ListView starts at Single. This stub defaults to None, the enum's first member,
        /// and only stores the setting without ever selecting anything.
        /// </summary>
        public SelectionType selectionType { get; set; }
        public bool showBorder { get; set; }
        public AlternatingRowBackground showAlternatingRowBackgrounds { get; set; }
        public bool horizontalScrollingEnabled { get; set; }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public event Action<int, int> itemIndexChanged;

        /// <summary>Makes and binds one element per item.</summary>
        public void RefreshItems()
        {
            scrollView.Clear();
            if (itemsSource == null || makeItem == null)
                return;
            for (int i = 0; i < itemsSource.Count; i++)
            {
                VisualElement item = makeItem();
                item.style.height = fixedItemHeight;
                scrollView.Add(item);
                bindItem?.Invoke(item, i);
            }
        }

        /// <summary>
        /// In Unity, RefreshItems rebinds the existing elements and only Rebuild makes new ones. In
        /// this stub both clear the scroll view and call makeItem again for every item.
        /// </summary>
        public void Rebuild() => RefreshItems();

        /// <summary>Moves an item in itemsSource (what a drag does), raises itemIndexChanged and refreshes.</summary>
        public void MoveItem(int index, int newIndex)
        {
            object item = itemsSource[index];
            itemsSource.RemoveAt(index);
            itemsSource.Insert(newIndex, item);
            itemIndexChanged?.Invoke(index, newIndex);
            RefreshItems();
        }
    }
}
