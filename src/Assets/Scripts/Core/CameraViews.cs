namespace WeTank
{
    /// <summary>
    /// Names and kinds of the camera views.
    /// </summary>
    public static class CameraViews
    {
        /// <summary>A short upper-case name; "?" for a value outside the enum.</summary>
        public static string Label(CameraView view)
        {
            int index = (int)view;
            return index >= 0 && index < HudPauseMenu.ViewLabels.Length ? HudPauseMenu.ViewLabels[index] : "?";
        }

        /// <summary>Every view but the top-down overview is 3D (Enter toggles between the two kinds).</summary>
        public static bool Is3D(CameraView view)
        {
            return view != CameraView.Overview;
        }
    }
}
