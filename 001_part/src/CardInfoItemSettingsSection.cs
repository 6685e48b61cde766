/*
 * Builds the "Show Item" settings panel for the card info widget as a reorderable ListView whose
 * source is settings.Items itself. Its recycled rows each edit one CardInfoItemSettings in place.
 * A row's toggles write straight to the bound item and then call onChanged, and dragging a row to
 * a new place also calls onChanged, so the caller hears of every edit. Toggles do nothing until
 * Bind has given the row an item. Three item ids get two extra toggles, each mapped to its own
 * flag.
 */
using System;
using UnityEngine.UIElements;

public sealed class CardInfoItemSettingsSection : WidgetSettingsSection
{
    /// <summary>
    /// Used for both the ListView's fixed item height and its total height, so the two stay in
    /// step.
    /// </summary>
    private const float RowHeight = 36f;

    private readonly CardInfoWorkspaceSettings settings;
    private readonly Action onChanged;

    public override string Title => "Show Item";

    public CardInfoItemSettingsSection(
        CardInfoWorkspaceSettings settings,
        Action onChanged)
    {
        this.settings = settings;
        this.onChanged = onChanged;
    }

    public override VisualElement CreateElement()
    {
        VisualElement root = new VisualElement();
        root.AddToClassList("widget-settings-section");

        Label title = new Label(Title);
        title.AddToClassList("widget-settings-section-title");
        root.Add(title);

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        root.Add(content);

        ListView listView = new ListView();
        // The list is bound by reference, so drag-reordering rearranges settings.Items itself, and
        // that is how the chosen order is kept.
        listView.itemsSource = settings.Items;
        listView.fixedItemHeight = RowHeight;
        listView.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
        listView.reorderable = true;
        listView.reorderMode = ListViewReorderMode.Animated;
        listView.selectionType = SelectionType.None;
        listView.showBorder = false;
        listView.showAlternatingRowBackgrounds = AlternatingRowBackground.None;
        listView.horizontalScrollingEnabled = false;
        // The ListView creates rows and reuses them for different items, so all per-item state is
        // set in Bind rather than here.
        listView.makeItem = () => new CardInfoSettingsRow(onChanged);
        listView.bindItem = (element, index) =>
        {
            ((CardInfoSettingsRow)element).Bind(settings.Items[index]);
        };
        // Sized to show every row without scrolling: for example, 16 items at 36 px give 576 px.
        // The height is computed only once, here.
        listView.style.height = settings.Items.Count * RowHeight;
        listView.AddToClassList("advanced-column-settings-content");
        // Fires after a drag moves an item, so a new order counts as a change.
        listView.itemIndexChanged += (_, _) => onChanged?.Invoke();
        content.Add(listView);

        return root;
    }

    /// <summary>
    /// One recycled row: the name on the left, then fixed-width columns holding the two extra
    /// toggles, the label toggle and the show toggle, in that order from left to right.
    /// </summary>
    private sealed class CardInfoSettingsRow : VisualElement
    {
        private readonly Label nameLabel;
        private readonly Toggle itemToggle;
        private readonly Toggle labelToggle;
        private readonly Toggle extraOne;
        private readonly Toggle extraTwo;
        private readonly Action onChanged;
        /// <summary>
        /// The item this row currently edits. It is null until the first Bind, and every toggle
        /// callback returns early while it is null.
        /// </summary>
        private CardInfoItemSettings config;
        /// <summary>
        /// Setters for the two flags that the bound item's extra toggles stand for. They are null
        /// for items that have no extras.
        /// </summary>
        private Action<bool> extraOneChanged;
        private Action<bool> extraTwoChanged;

        public CardInfoSettingsRow(Action onChanged)
        {
            this.onChanged = onChanged;
            AddToClassList("advanced-column-settings-row");
            style.justifyContent = Justify.FlexStart;
            style.paddingRight = 6;

            nameLabel = new Label();
            nameLabel.pickingMode = PickingMode.Ignore;
            // The name takes whatever width the toggle columns leave, but never less than 150 px,
            // and is cut off with an ellipsis. Bind puts the full name in its tooltip.
            nameLabel.style.flexGrow = 1;
            nameLabel.style.flexShrink = 1;
            nameLabel.style.minWidth = 150;
            nameLabel.style.marginLeft = 4;
            nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
            nameLabel.style.overflow = Overflow.Hidden;
            nameLabel.style.textOverflow = TextOverflow.Ellipsis;
            Add(nameLabel);

            itemToggle = CreateToggle("Show", 96f);
            labelToggle = CreateToggle("Label", 96f);
            extraOne = CreateToggle(string.Empty, 96f);
            extraTwo = CreateToggle(string.Empty, 96f);

            itemToggle.tooltip = "Show or hide this entire item.";
            labelToggle.tooltip = "Show or hide the item's label.";
            itemToggle.RegisterValueChangedCallback(evt =>
            {
                if (config == null)
                {
                    return;
                }

                config.Visible = evt.newValue;
                // Visible controls whether the other toggles are enabled, so their state is
                // refreshed before listeners are told.
                RefreshEnabledState();
                this.onChanged?.Invoke();
            });
            labelToggle.RegisterValueChangedCallback(evt =>
            {
                if (config == null)
                {
                    return;
                }

                config.ShowLabel = evt.newValue;
                this.onChanged?.Invoke();
            });
            extraOne.RegisterValueChangedCallback(evt =>
            {
                // Also skips when the bound item has no extras, since then no setter was assigned.
                if (config == null || extraOneChanged == null)
                {
                    return;
                }

                extraOneChanged(evt.newValue);
                this.onChanged?.Invoke();
            });
            extraTwo.RegisterValueChangedCallback(evt =>
            {
                if (config == null || extraTwoChanged == null)
                {
                    return;
                }

                extraTwoChanged(evt.newValue);
                this.onChanged?.Invoke();
            });

            // Columns are added in a different order from the one the toggles were created in,
            // which puts Show at the far right.
            Add(CreateToggleColumn(extraOne, 104f));
            Add(CreateToggleColumn(extraTwo, 104f));
            Add(CreateToggleColumn(labelToggle, 104f));
            Add(CreateToggleColumn(itemToggle, 104f));
        }

        /// <summary>
        /// Points this row at a new item. Values are set without notify, so binding is not counted
        /// as an edit and onChanged is not raised. The extras are first cleared and hidden because
        /// the row may have shown another item's extras. Only Set, ColorsAndConnection and
        /// PowerToughness turn them back on: for example, Set shows Name, bound to ShowSetName, and
        /// Code, bound to ShowSetCode.
        /// </summary>
        public void Bind(CardInfoItemSettings newConfig)
        {
            config = newConfig;
            string displayName = GetDisplayName(config.ItemId);
            nameLabel.text = displayName;
            nameLabel.tooltip = displayName;
            itemToggle.SetValueWithoutNotify(config.Visible);
            labelToggle.SetValueWithoutNotify(config.ShowLabel);
            extraOneChanged = null;
            extraTwoChanged = null;
            extraOne.style.display = DisplayStyle.None;
            extraTwo.style.display = DisplayStyle.None;

            switch (config.ItemId)
            {
                case "Set":
                    ConfigureExtra(
                        extraOne,
                        "Name",
                        config.ShowSetName
                    );
                    ConfigureExtra(
                        extraTwo,
                        "Code",
                        config.ShowSetCode
                    );
                    // These lambdas read the config field when they are called, so they always
                    // write to whichever item is bound at that moment.
                    extraOneChanged = value => config.ShowSetName = value;
                    extraTwoChanged = value => config.ShowSetCode = value;
                    break;
                case "ColorsAndConnection":
                    ConfigureExtra(
                        extraOne,
                        "Colors",
                        config.ShowColors
                    );
                    ConfigureExtra(
                        extraTwo,
                        "Identity",
                        config.ShowConnection
                    );
                    extraOneChanged = value => config.ShowColors = value;
                    extraTwoChanged = value => config.ShowConnection = value;
                    break;
                case "PowerToughness":
                    ConfigureExtra(
                        extraOne,
                        "Power",
                        config.ShowPower
                    );
                    ConfigureExtra(
                        extraTwo,
                        "Toughness",
                        config.ShowToughness
                    );
                    extraOneChanged = value => config.ShowPower = value;
                    extraTwoChanged = value => config.ShowToughness = value;
                    break;
            }

            // Runs last so that the newly shown extras also follow the item's Visible flag.
            RefreshEnabledState();
        }

        private void ConfigureExtra(
            Toggle toggle,
            string label,
            bool value)
        {
            toggle.label = label;
            toggle.tooltip = "Show or hide " + label + ".";
            toggle.SetValueWithoutNotify(value);
            // Undoes the None display set at the start of Bind.
            toggle.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// When an item is hidden, its label and extra toggles are disabled, but Show stays enabled
        /// so the item can be switched back on. Requires config to be set.
        /// </summary>
        private void RefreshEnabledState()
        {
            labelToggle.SetEnabled(config.Visible);
            extraOne.SetEnabled(config.Visible);
            extraTwo.SetEnabled(config.Visible);
        }

        private static VisualElement CreateToggleColumn(Toggle toggle, float width)
        {
            // A fixed 104 px column: 8 px of left padding plus the 96 px toggle, so the columns
            // line up from row to row.
            VisualElement column = new VisualElement
            {
                style =
                {
                    width = width,
                    minWidth = width,
                    maxWidth = width,
                    flexGrow = 0,
                    flexShrink = 0,
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    paddingLeft = 8
                }
            };

            column.Add(toggle);
            return column;
        }

        private static Toggle CreateToggle(string label, float width)
        {
            Toggle toggle = new Toggle(label);
            toggle.AddToClassList("column-settings-toggle");
            toggle.style.width = width;
            toggle.style.minWidth = width;
            toggle.style.maxWidth = width;
            toggle.style.flexGrow = 0;
            toggle.style.flexShrink = 0;
            // Fixes the caption at 52 px of the 96 px toggle, leaving 44 px for the checkbox, so
            // every toggle lines up whatever its text.
            toggle.labelElement.style.width = 52;
            toggle.labelElement.style.minWidth = 52;
            toggle.labelElement.style.maxWidth = 52;
            toggle.labelElement.style.flexGrow = 0;
            toggle.labelElement.style.flexShrink = 0;
            return toggle;
        }

        /// <summary>
        /// Maps known ids to readable names. Any other id is shown unchanged.
        /// </summary>
        private static string GetDisplayName(string itemId)
        {
            switch (itemId)
            {
                case "CardName":
                    return "Card Name";
                case "Set":
                    return "Set";
                case "AdditionalSets":
                    return "Additional Sets";
                case "Rarity":
                    return "Rarity";
                case "FlavorText":
                    return "Flavor Text";
                case "ArtistName":
                    return "Artist Name";
                case "ReleaseDate":
                    return "Release Date";
                case "Languages":
                    return "Languages";
                case "CastingCost":
                    return "Casting Cost";
                case "ColorsAndConnection":
                    return "Colors / Color Identity";
                case "TypeClassification":
                    return "Type Classification";
                case "FormatLegality":
                    return "Format Legality";
                case "Keywords":
                    return "Keywords";
                case "RelatedCards":
                    return "Related Cards";
                case "OfficialText":
                    return "Official Text";
                case "PowerToughness":
                    return "Power / Toughness";
                default:
                    return itemId;
            }
        }
    }
}
