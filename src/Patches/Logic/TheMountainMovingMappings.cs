namespace ProjectOrbitalRing.Patches.Logic
{
    /// <summary>
    /// Which ore an item is stored as in a ring's storage, and which item a QianKun item converts to.
    /// No file of this version names a mapping: every item is stored as itself.
    /// </summary>
    internal static class TheMountainMovingMappings
    {
        internal static int GetOreId(int itemId) => itemId;

        internal static int GetQianKunItemId(int itemId) => itemId;
    }
}
