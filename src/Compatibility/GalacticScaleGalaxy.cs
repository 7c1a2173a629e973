/*
 * Harmony patches for the Galactic Scale generator that keep a generated galaxy holding at least
 * one black hole and one neutron star, keep the birth star off those compact types, and retune
 * default orbit ranges, heat classes and theme picks. PatchGenerator looks up each target by name
 * on the given generator type and attaches the postfixes and the GenerateStars prefix.
 * InitForcedStars_Postfix puts "BH" and "NS" on the forced list, and GenerateStars_Prefix then
 * raises the star count to fit that list. The orbit postfixes share values through each star's
 * genData: the maximum-orbit postfix reads the "minOrbit" value that the minimum-orbit postfix
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using GalacticScale;
using SpectrType = ESpectrType;
using StarType = EStarType;
using PlanetTypeName = EPlanetType;
using UnityEngine;
using ProjectOrbitalRing.Utils;

namespace ProjectOrbitalRing.Compatibility
{
    internal static class GalacticScaleGalaxy
    {
        /// <summary>
        /// Every target is found by name on generatorType, so the generator type must declare
        /// methods with these names.
        /// </summary>
        internal static void PatchGenerator(Harmony harmony, Type generatorType)
        {
            harmony.Patch(AccessTools.Method(generatorType, "InitForcedStars"),
                postfix: new HarmonyMethod(typeof(GalacticScaleGalaxy), nameof(InitForcedStars_Postfix)));
            harmony.Patch(AccessTools.Method(generatorType, "GenerateStars"),
                prefix: new HarmonyMethod(typeof(GalacticScaleGalaxy), nameof(GenerateStars_Prefix)),
                postfix: new HarmonyMethod(typeof(GalacticScaleGalaxy), nameof(GenerateStars_Postfix)));
            harmony.Patch(AccessTools.Method(generatorType, "GetStarPlanetCount"),
                postfix: new HarmonyMethod(typeof(GalacticScaleGalaxy), nameof(GetStarPlanetCount_Postfix)));
            harmony.Patch(AccessTools.Method(generatorType, "CalculateThemeHeat"),
                postfix: new HarmonyMethod(typeof(GalacticScaleGalaxy), nameof(CalculateThemeHeat_Postfix)));
            harmony.Patch(AccessTools.Method(generatorType, "CalculateMinimumOrbit"),
                postfix: new HarmonyMethod(typeof(GalacticScaleGalaxy), nameof(CalculateMinimumOrbit_Postfix)));
            harmony.Patch(AccessTools.Method(generatorType, "CalculateMaximumOrbit"),
                postfix: new HarmonyMethod(typeof(GalacticScaleGalaxy), nameof(CalculateMaximumOrbit_Postfix)));
            harmony.Patch(AccessTools.Method(generatorType, "InitThemes"),
                postfix: new HarmonyMethod(typeof(GalacticScaleGalaxy), nameof(InitThemes_Postfix)));
        }

        /// <summary>
        /// Reads a field named "preferences" by reflection on the runtime type of the generator.
        /// </summary>
        internal static GSGenPreferences GetPreferences(object generator)
        {
            FieldInfo field = AccessTools.Field(generator.GetType(), "preferences");
            return (GSGenPreferences)field.GetValue(generator);
        }

        /// <summary>
        /// Default orbit rules apply only when three things hold: the per-type "orbitOverride"
        /// setting is off, genData has no "hasBinary" flag, and the star is not compact. The type
        /// letter comes back through settingsPrefix and is used as the prefix for per-type setting
        /// keys.
        /// </summary>
        static bool UsesDefaultOrbits(object generator, GSStar star, out string settingsPrefix)
        {
            MethodInfo getTypeLetter = AccessTools.Method(generator.GetType(), "GetTypeLetterFromStar");
            settingsPrefix = (string)getTypeLetter.Invoke(generator, new object[] { star });
            return !GetPreferences(generator).GetBool(settingsPrefix + "orbitOverride", false)
                && !star.genData.Get("hasBinary", false)
                && !IsCompactStar(star);
        }

        public static void CalculateMinimumOrbit_Postfix(object __instance, GSStar star, ref float __result)
        {
            if (!UsesDefaultOrbits(__instance, star, out _)) return;

            // The 0.01 floor keeps the width positive even when minHZ lies inside the star radius.
            // Example: minHZ 1.0 and RadiusAU 0.2 give a width of 0.8, so the result is max(0.22,
            // 0.28) = 0.28.
            float hzWidth = Math.Max(0.01f, (float)star.genData.Get("minHZ") - star.RadiusAU);
            __result = Math.Max(star.RadiusAU * 1.1f, star.RadiusAU + hzWidth * 0.1f);
            // Stored so that CalculateMaximumOrbit_Postfix can use it as the inner edge.
            star.genData.Set("minOrbit", __result);
        }

        public static void CalculateThemeHeat_Postfix(GSStar star, float OrbitRadius, ref EThemeHeat __result)
        {
            // Only a Temperate result can be changed, and only to Cold.
            if (__result != EThemeHeat.Temperate) return;
            // This patch gets no generator instance, so it reads the active generator instead.
            object generator = GS2.ActiveGenerator;
            string settingsPrefix;
            if (!UsesDefaultOrbits(generator, star, out settingsPrefix)) return;

            if (GetPreferences(generator).GetBool(settingsPrefix + "hzOverride", false)) return;

            float minHz = (float)star.genData.Get("minHZ");
            float maxHz = (float)star.genData.Get("maxHZ");
            // The outer fifth of the habitable zone becomes Cold. Example: with minHZ 1 and maxHZ
            // 2 the threshold is 1.8, so an orbit at 1.9 turns Cold and one at 1.7 stays
            // Temperate.
            if (OrbitRadius >= maxHz - (maxHz - minHz) * 0.2f)
            {
                __result = EThemeHeat.Cold;
            }
        }

        public static void CalculateMaximumOrbit_Postfix(object __instance, GSStar star, ref float __result)
        {
            if (!UsesDefaultOrbits(__instance, star, out _)) return;

            float innerOrbit = (float)star.genData.Get("minOrbit");
            float hzWidth = Math.Max(0.01f, (float)star.genData.Get("maxHZ") - star.RadiusAU);
            float spacing = GetPreferences(__instance).GetFloat("orbitSpacing", 0.05f);
            // Each planet adds four times its SystemRadius plus twice the spacing. Example: two
            // planets with SystemRadius 0.1 and spacing 0.05 add 0.5 each, for a span of 1.0.
            float planetSpan = star.Planets.Sum(body => body.SystemRadius * 4f + spacing * 2f);
            // The lower bound is the larger of the inner orbit plus the planet span and 1.4
            // habitable-zone widths past the star surface. Mathf.Min caps the result at MaxOrbit,
            // even when that falls below both bounds.
            __result = Mathf.Min(star.MaxOrbit,
                Math.Max(innerOrbit + planetSpan, star.RadiusAU + hzWidth * 1.4f));
            star.genData.Set("maxOrbit", __result);
        }

        public static void InitThemes_Postfix()
        {
            // Both Obsidian themes become Desert with no water item. A theme missing from the
            // library is skipped.
            foreach (string themeName in new[] { "Obsidian", "HotObsidian" })
            {
                if (!GSSettings.ThemeLibrary.TryGetValue(themeName, out GSTheme theme)) continue;

                theme.PlanetType = PlanetTypeName.Desert;
                theme.WaterItemId = 0;
            }
        }

        /// <summary>
        /// Every call to the six-argument Query overload is turned into a static call to
        /// SelectResourceTheme. The library instance already on the stack becomes its first
        /// argument. Call replaces any callvirt because the target is static. If no call is
        /// replaced, patching fails instead of leaving selection unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> SelectPlanetThemes_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo query = AccessTools.Method(typeof(ThemeLibrary), nameof(ThemeLibrary.Query), new[] {
                typeof(GS2.Random), typeof(EThemeType), typeof(EThemeHeat), typeof(int), typeof(EThemeDistribute), typeof(bool)
            });
            MethodInfo select = AccessTools.Method(typeof(GalacticScaleGalaxy), nameof(SelectResourceTheme));
            int replacementCount = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(query))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = select;
                    replacementCount++;
                }
                yield return instruction;
            }
            if (replacementCount == 0)
            {
                throw new InvalidOperationException("Unsupported GS theme selection method.");
            }
        }

        public static string SelectResourceTheme(ThemeLibrary library, GS2.Random random, EThemeType type,
            EThemeHeat heat, int radius, EThemeDistribute distribute, bool habitable)
        {
            List<string> possible = library.Query(type, heat, radius, distribute, habitable);
            // Classic and habitable requests keep a plain uniform pick among names.
            if (type == EThemeType.Classic || habitable) return random.Item(possible);

            // Names that resolve to the same theme id form one group, and a name resolving to id 0
            // forms its own group. A group is picked first, then a name inside it, so each id gets
            // an equal chance. Example: three names for id 5 and one for id 7 give each id 1/2,
            // not 3/4 and 1/4.
            List<List<string>> groups = possible.GroupBy(name =>
            {
                int id = PlanetThemeUtils.ResolveGSThemeId(name, library);
                return id == 0 ? name : id.ToString();
            }).Select(group => group.ToList()).ToList();
            return random.Item(random.Item(groups));
        }

        public static void InitForcedStars_Postfix(List<string> ____forcedStars)
        {
            // The Contains checks stop repeated calls from adding duplicates.
            if (!____forcedStars.Contains("BH")) ____forcedStars.Add("BH");
            if (!____forcedStars.Contains("NS")) ____forcedStars.Add("NS");
        }

        public static void GenerateStars_Prefix(ref int starCount, List<string> ____forcedStars)
        {
            // The count is at least 3 and at least one more than the forced stars, leaving room
            // for a regular birth star. Example: 4 forced stars give a minimum of 5.
            starCount = Math.Max(starCount, Math.Max(3, ____forcedStars.Count + 1));
        }

        public static void GenerateStars_Postfix(object __instance, ref GSStar ___birthStar)
        {
            // Fallback when no "starSizeMulti" preference is set.
            const float defaultNonBinarySizeMultiplier = 10f;
            GSGenPreferences preferences = GetPreferences(__instance);
            List<GSStar> stars = GSSettings.Stars;

            if (IsCompactStar(___birthStar))
            {
                // Main-sequence stars are tried first, then any non-decorative star that is not
                // compact.
                List<GSStar> habitableSelection = stars
                    .Where(star => !star.Decorative && star.Type == StarType.MainSeqStar)
                    .ToList();
                if (habitableSelection.Count == 0)
                {
                    habitableSelection = stars.Where(star => !star.Decorative && !IsCompactStar(star)).ToList();
                }

                if (habitableSelection.Count == 0)
                {
                    // The only stars are compact, so one whose type has another non-decorative
                    // star is converted, and both compact types stay present.
                    GSStar template = stars.FirstOrDefault(star =>
                        IsCompactStar(star) && stars.Count(other => !other.Decorative && other.Type == star.Type) > 1);
                    if (template == null)
                    {
                        throw new InvalidOperationException(
                            "GS galaxy cannot accommodate a regular birth star and both compact star types.");
                    }

                    // The replacement takes the template's seed, name, position, companion,
                    // MaxOrbit and genData, but it becomes a spectral-A main-sequence star with no
                    // planets.
                    GSStar regularReplacement = new GSStar(template.Seed, template.Name,
                        SpectrType.A, StarType.MainSeqStar, new GSPlanets())
                    {
                        position = template.position,
                        BinaryCompanion = template.BinaryCompanion,
                        MaxOrbit = template.MaxOrbit
                    };
                    foreach (KeyValuePair<string, Val> pair in template.genData) regularReplacement.genData.Set(pair.Key, pair.Value);
                    regularReplacement.radius *= preferences.GetFloat("starSizeMulti", defaultNonBinarySizeMultiplier);
                    // It replaces the template in the same list slot.
                    stars[stars.IndexOf(template)] = regularReplacement;
                    habitableSelection.Add(regularReplacement);
                }

                // Seeded from GSSettings.Seed, so the same galaxy seed picks the same birth star.
                ___birthStar = new GS2.Random(GSSettings.Seed).Item(habitableSelection);
                ProjectOrbitalRing.LogWarning("OrbitalRing birth system assigned to " + ___birthStar.Name + " (" + ___birthStar.Type + ").");
            }

            // Copied into a local because lambdas cannot capture a ref parameter.
            GSStar birthStar = ___birthStar;
            foreach (StarType type in new[] { StarType.BlackHole, StarType.NeutronStar })
            {
                if (stars.Any(star => !star.Decorative && star.Type == type)) continue;

                // The last regular star that is neither the birth star nor in a binary is
                // converted. On the second pass the star converted on the first pass is compact,
                // so a different star is taken.
                GSStar secondaryTemplate = stars.LastOrDefault(star =>
                    star != birthStar && !star.Decorative && !IsCompactStar(star)
                    && string.IsNullOrEmpty(star.BinaryCompanion));
                GSStar primary = secondaryTemplate ?? ___birthStar ?? stars.FirstOrDefault();
                if (primary == null) throw new InvalidOperationException("GS galaxy has no primary star.");

                GSStar companion = new GSStar(primary.Seed, primary.Name,
                    SpectrType.X, type, new GSPlanets())
                {
                    position = primary.position
                };
                float companionSizeMultiplier = preferences.GetFloat("starSizeMulti", defaultNonBinarySizeMultiplier);
                // A black hole is scaled only when the multiplier is below 2.01, while a neutron
                // star is always scaled.
                if (type != StarType.BlackHole || companionSizeMultiplier < 2.01f)
                {
                    companion.radius *= companionSizeMultiplier;
                }
                // A converted star keeps its list slot. An appended companion shares the primary's
                // position and gets a " BH" or " NS" suffix so its name differs.
                if (secondaryTemplate != null) stars[stars.IndexOf(secondaryTemplate)] = companion;
                else { companion.Name = primary.Name + (type == StarType.BlackHole ? " BH" : " NS"); stars.Add(companion); }
            }
        }

        internal static bool IsCompactStar(GSStar star)
        {
            // Null and decorative stars never count as compact.
            return star != null && !star.Decorative
                && (star.Type == StarType.BlackHole || star.Type == StarType.NeutronStar);
        }

        public static void GetStarPlanetCount_Postfix(GSStar star, ref int __result)
        {
            // Compact stars always get at least one planet.
            if (IsCompactStar(star)) __result = Math.Max(1, __result);
        }

    }
}
