/*
 * Reads six remodel switches from the BepInEx config, each defaulting to enabled, and exposes them
 * along with two derived helpers.
 */
namespace ProjectOrbitalRing.Rendering;

using BepInEx.Configuration;

internal static class RemodelSettings
{
    internal static bool Structure { get; private set; } = true;
    internal static bool Power { get; private set; } = true;
    internal static bool Accelerator { get; private set; } = true;
    internal static bool AirRail { get; private set; } = true;
    internal static bool RingBraces { get; private set; } = true;
    internal static bool FacilityAttachments { get; private set; } = true;
    internal static bool AnyTrack => Structure || Power || Accelerator;
    /// <summary>
    /// Combines the switches into bit flags: Structure gives 3, Accelerator 4 and Power 8. For
    /// example, Structure and Power on with Accelerator off yields 3 | 8 = 11.
    /// </summary>
    internal static int AttachmentTracks => (Structure ? 3 : 0) | (Accelerator ? 4 : 0) | (Power ? 8 : 0);
    internal static void Configure(ConfigFile config)
    {
        Structure = Bind(config, nameof(Structure), "轨道连接组件改模");
        Power = Bind(config, nameof(Power), "星环电网组件改模");
        Accelerator = Bind(config, nameof(Accelerator), "粒子加速轨道改模");
        AirRail = Bind(config, nameof(AirRail), "空轨改模");
        RingBraces = Bind(config, nameof(RingBraces), "完整环之间的连接支架");
        FacilityAttachments = Bind(config, nameof(FacilityAttachments), "轨道设施接口和环位配套模型");
    }
    /// <summary>
    /// Every key sits in the "Remodels" section with default true. The value is read once when
    /// Configure runs, so later edits to the file are not picked up.
    /// </summary>
    private static bool Bind(ConfigFile config, string key, string description) =>
        config.Bind("Remodels", key, true, "启用" + description + "。重启游戏后生效。").Value;
}
