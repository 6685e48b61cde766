/*
 * Holds a field's resolved minimum, preferred and maximum widths and its width behavior.
 */
using UnityEngine.UIElements;

public class ResolvedFieldWidth
{
    public float MinWidth { get; set; }
    public float PreferredWidth { get; set; }
    public float MaxWidth { get; set; }
    public PreferredWidthBehavior Behavior { get; set; }
}
