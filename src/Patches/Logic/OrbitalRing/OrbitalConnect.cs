namespace ProjectOrbitalRing.Patches.Logic.OrbitalRing
{
    internal static class OrbitalConnect
    {
        /// <summary>A track chain was built or relinked: the planet's ring data is read again.</summary>
        internal static void OnBeltBuiltPostPatch(ref PlanetFactory factory, int beltEntityId) =>
            OrbitalStationManager.Instance.MarkChanged(factory.planetId);
    }
}
