// Stand-in for UnityEngine.UIElements.Experimental (imported by DataManagementUI; no member is called).
namespace UnityEngine.UIElements.Experimental
{
    /// <summary>Easing curves of UI animations.</summary>
    public static class Easing
    {
        public static float Linear(float t) => t;
    }
}
