namespace ProjectOrbitalRing.Patches.UI.UIOrbitalRingStorageWindow
{
    /// <summary>Opens the ring storage window from an inspected track; the window is made once.</summary>
    internal static class UIOrbitalRingStorageDetailExpand
    {
        private static UIOrbitalRingStorageWindow window;

        internal static void OpenStorageWindow(UIGame uiGame, int planetId, int ringIndex)
        {
            if (window == null) window = UIOrbitalRingStorageWindow.CreateWindow();
            window.OpenWindow(planetId, ringIndex);
        }
    }
}
