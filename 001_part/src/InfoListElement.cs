/*
 * Holds rows in an inner container so rows can be added, cleared and counted without touching the
 * list's own children.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class InfoListElement : VisualElement
{
    private readonly VisualElement rowsContainer;

    public InfoListElement()
    {
        AddToClassList("info-list");

        rowsContainer = new VisualElement();
        rowsContainer.AddToClassList("info-list-rows");
        Add(rowsContainer);
    }

    public void AddRow(InfoPanelElement row)
    {
        rowsContainer.Add(row);
    }

    public void ClearRows()
    {
        rowsContainer.Clear();
    }

    public int RowCount => rowsContainer.childCount;
}
