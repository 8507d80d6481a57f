// Stand-in for RhinoCommon's StatusBar (Rhino.UI): the progress meter is not shown anywhere.
namespace Rhino.UI
{
    public static class StatusBar
    {
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) => 1;
        public static int UpdateProgressMeter(string label, int position, bool absolute) => 1;
        public static int UpdateProgressMeter(int position, bool absolute) => 1;
        public static void HideProgressMeter() { }
    }
}
