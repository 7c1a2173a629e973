using ProjectOrbitalRing.Patches.Logic.AssemblerModule;

namespace ProjectOrbitalRing.Patches.UI
{
    /// <summary>The assembler window's module slot.</summary>
    internal static class UIAssemblerWindowPatch
    {
        /// <summary>The module button is active for an assembler whose recipe needs a module.</summary>
        internal static bool ShouldModuleButtonActive(ERecipeType recipeType, int recipeId, int speed) =>
            recipeType != ERecipeType.None && AssemblerModulePatches.GetModuleId(recipeId) != 0;
    }
}
