/*
 * Builds the contents of a card-info panel. It clears a container and then adds one
 * CardInfoItemElement for each visible item in the settings list whose ItemId it recognises, in
 * the order of that list. When the requested face exists, Render reads the per-face fields from
 * it: name, flavor text, artist, casting cost, type, official text and power/toughness. Otherwise
 * it uses the card-level values. Set, rarity, release date, languages, legalities, keywords,
 * related cards and colors always come from the card. Each Add helper leaves out its whole item
 * when there is nothing to show, so no label is left standing alone. Tags for additional sets,
 * languages and related cards can pass a catalog ID to onCardSelected when clicked.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine.UIElements;

public class CardInfoContentRenderer
{
    /// <summary>
    /// An ItemId that matches no case in the switch falls through and adds nothing. Settings
    /// entries are never changed here.
    /// </summary>
    public void Render(
        VisualElement container,
        CardInfoData data,
        CardInfoWorkspaceSettings settings,
        int faceIndex = 0,
        Action<string> onCardSelected = null)
    {
        if (container == null)
        {
            return;
        }

        // The container is cleared before data and settings are checked, so passing a null card
        // empties the panel instead of leaving the previous card's items on screen.
        container.Clear();

        if (data == null || settings?.Items == null)
        {
            return;
        }

        // An out-of-range faceIndex gives a null face, and every item then uses the card-level
        // fields. Examples are index 1 on a card with one face, or any index when Faces is null.
        CardInfoFaceData face = data.Faces != null && faceIndex >= 0 && faceIndex < data.Faces.Count
            ? data.Faces[faceIndex]
            : null;

        // The output follows the order of settings.Items, not the order of the switch. Two visible
        // entries with the same ItemId each produce their own element.
        foreach (CardInfoItemSettings item in settings.Items)
        {
            if (item == null || !item.Visible)
            {
                continue;
            }

            switch (item.ItemId)
            {
                case "CardName":
                    AddTextItem(container, "Card Name", face != null ? face.CardName : data.CardName, item);
                    break;

                case "Set":
                    AddSet(container, data, item);
                    break;

                case "AdditionalSets":
                    AddAdditionalSets(container, data, item, onCardSelected);
                    break;

                case "Rarity":
                    AddRarity(container, data.Rarity, item);
                    break;

                case "FlavorText":
                    AddTextItem(container, "Flavor Text", face != null ? face.FlavorText : data.FlavorText, item, true);
                    break;

                case "ArtistName":
                    AddTextItem(container, "Artist Name", face != null ? face.ArtistName : data.ArtistName, item);
                    break;

                case "ReleaseDate":
                    // Release date has no per-face value and is always read from the card.
                    AddTextItem(container, "Release Date", data.ReleaseDate, item);
                    break;

                case "CastingCost":
                    AddCastingCost(container, face != null ? face.CastingCost : data.CastingCost, item);
                    break;

                case "TypeClassification":
                    AddTextItem(container, "Type Classification", face != null ? face.TypeClassification : data.TypeClassification, item);
                    break;

                case "OfficialText":
                    AddTextItem(container, "Official Text", face != null ? face.OfficialText : data.OfficialText, item, true);
                    break;

                case "PowerToughness":
                    AddPowerToughness(container, data, face, item);
                    break;

                case "Languages":
                    AddLanguages(container, data, item, onCardSelected);
                    break;

                case "FormatLegality":
                    AddFormatLegalities(container, data, item);
                    break;

                case "Keywords":
                    AddKeywords(container, data, item);
                    break;

                case "RelatedCards":
                    AddRelatedCards(container, data, item, onCardSelected);
                    break;

                case "ColorsAndConnection":
                    AddColorsAndConnection(container, data, item);
                    break;
            }
        }
    }

    /// <summary>
    /// Null or whitespace-only values return before any element is created. fullWidth is passed as
    /// true only for the long texts: flavor text and official text.
    /// </summary>
    private void AddTextItem(VisualElement container, string label, string value, CardInfoItemSettings config, bool fullWidth = false)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        CardInfoItemElement item = new CardInfoItemElement(label, config.ShowLabel);
        item.AddText(value, fullWidth);
        container.Add(item);
    }

    /// <summary>
    /// Set name and set code each have their own toggle. The item is added if either one survives,
    /// with the name as text followed by the code as an upper-cased tag.
    /// </summary>
    private void AddSet(VisualElement container, CardInfoData data, CardInfoItemSettings config)
    {
        bool hasName = config.ShowSetName && !string.IsNullOrWhiteSpace(data.SetName);
        bool hasCode = config.ShowSetCode && !string.IsNullOrWhiteSpace(data.SetCode);
        if (!hasName && !hasCode)
        {
            return;
        }

        CardInfoItemElement item = new CardInfoItemElement("Set", config.ShowLabel);
        if (hasName)
        {
            item.AddText(data.SetName);
        }
        if (hasCode)
        {
            item.AddTag(data.SetCode.ToUpperInvariant());
        }

        container.Add(item);
    }

    private void AddAdditionalSets(
        VisualElement container,
        CardInfoData data,
        CardInfoItemSettings config,
        Action<string> onCardSelected)
    {
        if (data.AdditionalSets == null || data.AdditionalSets.Count == 0)
        {
            return;
        }

        // The count in the header is the full list length, including entries skipped below. A list
        // of three with one entry missing its set code reads "(3)" but shows two tags.
        CardInfoItemElement item = new CardInfoItemElement(
            $"Additional Sets ({data.AdditionalSets.Count})",
            config.ShowLabel);

        foreach (CardInfoAdditionalSetData set in data.AdditionalSets)
        {
            if (set == null || string.IsNullOrWhiteSpace(set.CatalogID) || string.IsNullOrWhiteSpace(set.SetCode))
            {
                continue;
            }

            // The ID is copied into a local so the click handler holds this string, not the set
            // object whose property would be read at click time.
            string catalogID = set.CatalogID;
            VisualElement tag = item.AddTag(
                set.SetCode.ToUpperInvariant(),
                onClicked: onCardSelected != null ? () => onCardSelected(catalogID) : null);
            // The tooltip falls back to the raw, non-upper-cased code when the set has no name.
            tag.tooltip = string.IsNullOrWhiteSpace(set.SetName) ? set.SetCode : set.SetName;
        }

        // If every entry was skipped, the item has no tags and is dropped instead of showing an
        // empty header.
        if (item.Values.childCount > 0)
        {
            container.Add(item);
        }
    }

    private void AddRarity(VisualElement container, string rarity, CardInfoItemSettings config)
    {
        if (string.IsNullOrWhiteSpace(rarity))
        {
            return;
        }

        // The variant picks the tag style. Common and any unlisted rarity get null. For example,
        // "Rare" lower-cases to "rare" and maps to "gold".
        string variant = rarity.ToLowerInvariant() switch
        {
            "uncommon" => "silver",
            "rare" => "gold",
            "mythic" => "mythic",
            _ => null
        };
        // Only the first character is upper-cased and the rest is kept as given. So "uncommon"
        // becomes "Uncommon", "RARE" stays "RARE", and "mythic" in any case becomes "Mythic Rare".
        string displayLabel = rarity.ToLowerInvariant() == "mythic"
            ? "Mythic Rare"
            : char.ToUpperInvariant(rarity[0]) + rarity.Substring(1);

        CardInfoItemElement item = new CardInfoItemElement("Rarity", config.ShowLabel);
        item.AddTag(displayLabel, variant);
        container.Add(item);
    }

    private void AddPowerToughness(
        VisualElement container,
        CardInfoData data,
        CardInfoFaceData face,
        CardInfoItemSettings config)
    {
        // When a face exists, its values replace the card's completely. If that face's values are
        // empty, the item is skipped even when the card itself has values.
        string power = face != null ? face.Power : data.Power;
        string toughness = face != null ? face.Toughness : data.Toughness;
        bool hasPower = config.ShowPower && !string.IsNullOrWhiteSpace(power);
        bool hasToughness = config.ShowToughness && !string.IsNullOrWhiteSpace(toughness);

        if (!hasPower && !hasToughness)
        {
            return;
        }

        CardInfoItemElement item = new CardInfoItemElement("Power / Toughness", config.ShowLabel);
        // Example: power "2" and toughness "3" give "2 / 3". With ShowToughness off, the same card
        // gives "Power: 2".
        if (hasPower && hasToughness)
        {
            item.AddText($"{power} / {toughness}");
        }
        else if (hasPower)
        {
            item.AddText($"Power: {power}");
        }
        else
        {
            item.AddText($"Toughness: {toughness}");
        }

        container.Add(item);
    }

    private void AddLanguages(
        VisualElement container,
        CardInfoData data,
        CardInfoItemSettings config,
        Action<string> onCardSelected)
    {
        if (data.Languages.Count == 0)
        {
            return;
        }

        CardInfoItemElement item = new CardInfoItemElement("Languages", config.ShowLabel);
        foreach (CardInfoLanguageData language in data.Languages)
        {
            if (string.IsNullOrWhiteSpace(language.Language))
            {
                continue;
            }

            // The tag for the card's own language, compared ignoring case, gets the "selected"
            // variant.
            bool selected = string.Equals(language.Language, data.Language, StringComparison.OrdinalIgnoreCase);
            string catalogID = language.CatalogID;
            // A language with no catalog ID, or no callback at all, gets a tag with no click
            // handler.
            item.AddTag(
                language.Language.ToUpperInvariant(),
                selected ? "selected" : null,
                string.IsNullOrWhiteSpace(catalogID) || onCardSelected == null
                    ? null
                    : () => onCardSelected(catalogID));
        }

        if (item.Values.childCount > 0)
        {
            container.Add(item);
        }
    }

    private void AddKeywords(VisualElement container, CardInfoData data, CardInfoItemSettings config)
    {
        if (data.Keywords.Count == 0)
        {
            return;
        }

        CardInfoItemElement item = new CardInfoItemElement("Keywords", config.ShowLabel);
        foreach (string keyword in data.Keywords)
        {
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // Keywords are trimmed but not de-duplicated, so repeated keywords produce
                // repeated tags.
                item.AddTag(keyword.Trim());
            }
        }

        if (item.Values.childCount > 0)
        {
            container.Add(item);
        }
    }

    private void AddFormatLegalities(VisualElement container, CardInfoData data, CardInfoItemSettings config)
    {
        if (data.FormatLegalities.Count == 0)
        {
            return;
        }

        CardInfoItemElement item = new CardInfoItemElement("Format Legality", config.ShowLabel);
        foreach (CardInfoFormatData formatLegality in data.FormatLegalities)
        {
            if (string.IsNullOrWhiteSpace(formatLegality.Format) || string.IsNullOrWhiteSpace(formatLegality.Legality))
            {
                continue;
            }

            // The trimmed, lower-cased value is used only to choose the variant. The displayed
            // text comes from FormatDisplayText on the original value. For example, "not_legal"
            // gives "negative" and shows as "Not legal". "restricted" gives "gold". Unlisted
            // values get no variant.
            string legality = formatLegality.Legality.Trim().ToLowerInvariant();
            string variant = legality switch
            {
                "legal" => "positive",
                "not_legal" => "negative",
                "banned" => "negative",
                "restricted" => "gold",
                _ => null
            };
            string format = FormatDisplayText(formatLegality.Format);
            string legalityDisplay = FormatDisplayText(formatLegality.Legality);
            // Example: format "commander" with legality "banned" shows "Commander: Banned" in the
            // negative style.
            item.AddTag($"{format}: {legalityDisplay}", variant);
        }

        if (item.Values.childCount > 0)
        {
            container.Add(item);
        }
    }

    private void AddRelatedCards(
        VisualElement container,
        CardInfoData data,
        CardInfoItemSettings config,
        Action<string> onCardSelected)
    {
        if (data.RelatedCards == null || data.RelatedCards.Count == 0)
        {
            return;
        }

        CardInfoItemElement item = new CardInfoItemElement("Related Cards", config.ShowLabel);
        foreach (CardInfoRelatedCardData relatedCard in data.RelatedCards)
        {
            if (relatedCard == null || string.IsNullOrWhiteSpace(relatedCard.CatalogID))
            {
                continue;
            }

            // A related card without a name still gets a clickable tag, because only the catalog
            // ID is required.
            string cardName = string.IsNullOrWhiteSpace(relatedCard.CardName)
                ? "Unknown Related Card"
                : relatedCard.CardName.Trim();
            string catalogID = relatedCard.CatalogID;
            VisualElement tag = item.AddTag(
                cardName,
                onClicked: onCardSelected != null ? () => onCardSelected(catalogID) : null);
            // The tooltip puts the component on the first line and the catalog ID on the second.
            // With no component it shows the ID alone.
            tag.tooltip = string.IsNullOrWhiteSpace(relatedCard.Component)
                ? relatedCard.CatalogID
                : $"{relatedCard.Component}\n{relatedCard.CatalogID}";
        }

        if (item.Values.childCount > 0)
        {
            container.Add(item);
        }
    }

    private void AddColorsAndConnection(VisualElement container, CardInfoData data, CardInfoItemSettings config)
    {
        // Only null hides a part. An empty string still shows, and AddColorTags turns it into a
        // "Colorless" tag.
        bool showColors = config.ShowColors && data.Colors != null;
        bool showConnection = config.ShowConnection && data.ColorConnection != null;
        if (!showColors && !showConnection)
        {
            return;
        }

        CardInfoItemElement item = new CardInfoItemElement("Colors / Color Identity", config.ShowLabel);
        if (showColors)
        {
            // The "Colors:" and "Color Identity:" captions are added only when both groups are
            // shown, to tell the two sets of tags apart.
            if (showConnection)
            {
                item.AddText("Colors:");
            }
            AddColorTags(item, data.Colors);
        }
        if (showConnection)
        {
            if (showColors)
            {
                item.AddText("Color Identity:");
            }
            AddColorTags(item, data.ColorConnection);
        }

        container.Add(item);
    }

    /// <summary>
    /// Callers pass a non-null value. The input is either split into one tag per color letter or
    /// kept whole as a single tag.
    /// </summary>
    private void AddColorTags(CardInfoItemElement item, string value)
    {
        // Any value that is empty after trimming, such as "" or "  ", becomes a single "Colorless"
        // tag.
        string normalized = value.Trim().ToUpperInvariant();
        if (normalized.Length == 0)
        {
            item.AddTag("Colorless", "colorless");
            return;
        }

        // If any character is not W, U, B, R or G, the whole trimmed value is shown as one tag in
        // its original case. For example, "W/U" becomes a single tag "W/U".
        foreach (char symbol in normalized)
        {
            if ("WUBRG".IndexOf(symbol) < 0)
            {
                item.AddTag(value.Trim());
                return;
            }
        }

        // seen removes repeated letters and keeps the order of first appearance. For example,
        // "gwg" upper-cases to "GWG" and gives tags G then W.
        string seen = string.Empty;
        foreach (char symbol in normalized)
        {
            if (seen.IndexOf(symbol) >= 0)
            {
                continue;
            }

            seen += symbol;
            string variant = symbol switch
            {
                'W' => "white",
                'U' => "blue",
                'B' => "black",
                'R' => "red",
                'G' => "green",
                _ => null
            };
            string display = symbol switch
            {
                'W' => "White",
                'U' => "Blue",
                'B' => "Black",
                'R' => "Red",
                'G' => "Green",
                _ => string.Empty
            };
            // The tag shows the letter, and the full color name is set as its tooltip.
            VisualElement tag = item.AddTag(symbol.ToString(), variant);
            tag.tooltip = display;
        }
    }

    /// <summary>
    /// Splits a cost string into brace-delimited mana symbols, shown as tags, and the literal text
    /// around them, shown as text, in their original order.
    /// </summary>
    private void AddCastingCost(VisualElement container, string cost, CardInfoItemSettings config)
    {
        if (string.IsNullOrWhiteSpace(cost))
        {
            return;
        }

        // The pattern matches a brace pair holding at least one non-brace character. A cost with
        // no such pair, like "3G" or "{}", falls back to a plain text item.
        MatchCollection symbols = Regex.Matches(cost, @"\{([^{}]+)\}");
        if (symbols.Count == 0)
        {
            AddTextItem(container, "Casting Cost", cost, config);
            return;
        }

        CardInfoItemElement item = new CardInfoItemElement("Casting Cost", config.ShowLabel);
        // offset marks the end of the previous match, so text before and between symbols is
        // emitted in order. Example: "{2}{G}{G}" gives tags 2, G and G. "{1} or more" gives tag 1
        // and then the tail text "or more".
        int offset = 0;
        foreach (Match match in symbols)
        {
            string text = cost.Substring(offset, match.Index - offset).Trim();
            if (text.Length > 0)
            {
                item.AddText(text);
            }

            // The symbol is trimmed and upper-cased, so "{ g }" becomes G and gets the green
            // style.
            string symbol = match.Groups[1].Value.Trim().ToUpperInvariant();
            string variant = symbol switch
            {
                "W" => "white",
                "U" => "blue",
                "B" => "black",
                "R" => "red",
                "G" => "green",
                "C" => "colorless",
                _ => null
            };
            VisualElement tag = item.AddTag(symbol, variant);
            tag.AddToClassList("card-info-widget__mana-symbol");
            // Any symbol outside the six single-letter mana colors has no variant and gets the
            // generic class. Examples are "2", "X" and "W/U". Symbols longer than two characters,
            // like "W/U", also get the compact class.
            if (variant == null)
            {
                tag.AddToClassList("card-info-widget__mana-symbol--generic");
            }
            if (symbol.Length > 2)
            {
                tag.AddToClassList("card-info-widget__mana-symbol--compact");
            }
            tag.tooltip = symbol switch
            {
                "W" => "White Mana",
                "U" => "Blue Mana",
                "B" => "Black Mana",
                "R" => "Red Mana",
                "G" => "Green Mana",
                "C" => "Colorless Mana",
                _ => $"Mana: {symbol}"
            };
            offset = match.Index + match.Length;
        }

        // Text after the last symbol is kept as a trailing text piece.
        string tail = cost.Substring(offset).Trim();
        if (tail.Length > 0)
        {
            item.AddText(tail);
        }

        container.Add(item);
    }

    /// <summary>
    /// Returns an empty string for null or whitespace. Otherwise it trims, turns underscores and
    /// hyphens into spaces, and upper-cases only the first character. For example, "not_legal"
    /// becomes "Not legal" and "pre-modern" becomes "Pre modern".
    /// </summary>
    private string FormatDisplayText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string spaced = value.Trim().Replace('_', ' ').Replace('-', ' ');
        return char.ToUpperInvariant(spaced[0]) + spaced.Substring(1);
    }
}
