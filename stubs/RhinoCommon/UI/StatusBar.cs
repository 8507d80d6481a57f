// Stand-in for RhinoCommon's Rhino.UI.StatusBar: the progress meter is display, and plain (nothing shown).
namespace Rhino.UI
{
    public static class StatusBar
    {
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) => 1;
        public static int UpdateProgressMeter(int position, bool absolute) => 1;
        public static void HideProgressMeter() { }
    }
}
