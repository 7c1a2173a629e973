/*
 * Adjusts Galactic Scale themes and birth-system generation for OrbitalRing. ModifyTheme rewrites
 * one GSTheme: gas themes get new gas items and speeds, and other themes get new vein data plus
 * per-id water, distribution and type overrides. GalacticScaleBirthSystem hooks the generator
 * through Harmony. A prefix gives the birth planet a barren moon, and a postfix adds planets and a
 * gas giant around the birth star so five resource roles can be filled. ApplyThemes and
 * GetBirthRole both rely on SelectBodies picking the same five bodies: the first re-themes them by
 * role index, and the second reports a body's index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalacticScale;
using HarmonyLib;
using ProjectOrbitalRing.Patches.Logic.AddVein;
using ProjectOrbitalRing.Utils;

namespace ProjectOrbitalRing.Compatibility
{
    internal static class GSThemeModify
    {
        /// <summary>
        /// Gas themes take the early return, so their vein data, water and distribution settings
        /// are left as they are.
        /// </summary>
        internal static void ModifyTheme(ref GSTheme theme)
        {
            if (theme.PlanetType == EPlanetType.Gas)
            {
                ModifyPlanetTheme.GasGiantModify(ref theme.GasItems, ref theme.GasSpeeds);
                return;
            }

            // The id is resolved once and drives both the vein data and the switch below, so a
            // renamed or custom theme is handled like the base theme it resolves to.
            var themeId = GetThemeId(theme);
            ModifyPlanetTheme.ModifyThemeData(
                themeId,
                ref theme.VeinSpot,
                ref theme.VeinCount,
                ref theme.VeinOpacity,
                ref theme.RareVeins,
                ref theme.RareSettings);

            // Only the listed ids get overrides; any other id keeps the values the theme already
            // had.
            switch (themeId)
            {
                case 8:
                    theme.WaterItemId = 1000;
                    theme.Distribute = EThemeDistribute.Interstellar;
                    break;
                case 9:
                    theme.WaterItemId = 6251;
                    theme.Distribute = EThemeDistribute.Interstellar;
                    theme.PlanetType = EPlanetType.Vocano;
                    break;
                case 10:
                    theme.WaterItemId = 6205;
                    theme.WaterHeight = -0.5f;
                    theme.Distribute = EThemeDistribute.Interstellar;
                    break;
                case 13:
                    theme.Distribute = EThemeDistribute.Interstellar;
                    theme.PlanetType = EPlanetType.Vocano;
                    break;
                case 17:
                    theme.WaterItemId = 1007;
                    theme.WaterHeight = 0f;
                    theme.Distribute = EThemeDistribute.Interstellar;
                    theme.Algo = 3;
                    global::GalacticScale.Themes.OceanicJungle.InitMaterials();
                    theme.oceanMat = global::GalacticScale.Themes.OceanicJungle.oceanMat;
                    break;
                case 19:
                    theme.Wind = 8f;
                    theme.Distribute = EThemeDistribute.Default;
                    break;
                case 25:
                    theme.Distribute = EThemeDistribute.Default;
                    break;
            }
        }

        private static int GetThemeId(GSTheme theme)
        {
            // A result of 0 counts as unresolved, and the theme's own LDB id is used instead.
            var resolved = PlanetThemeUtils.ResolveGSThemeId(theme.Name);
            return resolved != 0 ? resolved : theme.LDBThemeId;
        }
    }

    internal static class GalacticScaleBirthSystem
    {
        internal static void PatchGenerator(Harmony harmony, Type generatorType)
        {
            // Without a generator type nothing is patched, including the galaxy patches handed off
            // at the end.
            if (generatorType == null)
            {
                return;
            }

            harmony.Patch(
                AccessTools.Method(generatorType, "AssignMoonOrbits"),
                prefix: new HarmonyMethod(typeof(GalacticScaleBirthSystem), nameof(AssignMoonOrbits_Prefix)));
            harmony.Patch(
                AccessTools.Method(generatorType, "AssignPlanetOrbits"),
                postfix: new HarmonyMethod(typeof(GalacticScaleBirthSystem), nameof(AssignPlanetOrbits_Postfix)));
            GalacticScaleGalaxy.PatchGenerator(harmony, generatorType);
        }

        /// <summary>
        /// Harmony fills the triple-underscore parameters from the generator's private fields. The
        /// prefix acts only for the birth star, and only when the birth planet has no moon with a
        /// Scale other than 10; Scale 10 marks a gas body throughout this class. In that case it
        /// adds one barren moon.
        /// </summary>
        public static void AssignMoonOrbits_Prefix(
            object __instance,
            GSStar star,
            GSStar ___birthStar,
            GSPlanet ___birthPlanet)
        {
            if (star != ___birthStar ||
                ___birthPlanet == null ||
                ___birthPlanet.Moons.Any(body => body.Scale != 10f))
            {
                return;
            }

            // Seeding from star.Seed makes the same star give the same moon size on every
            // generation.
            var random = new GS2.Random(star.Seed);
            // The overload that takes a random source is tried first, then the three-argument one.
            // If neither exists, the exception below stops generation.
            var sizeMethod = AccessTools.Method(
                __instance.GetType(),
                "GetStarMoonSize",
                new[] { typeof(GSStar), typeof(int), typeof(bool), typeof(GS2.Random) });
            object[] args = { star, ___birthPlanet.Radius, false, random };
            if (sizeMethod == null)
            {
                sizeMethod = AccessTools.Method(
                    __instance.GetType(),
                    "GetStarMoonSize",
                    new[] { typeof(GSStar), typeof(int), typeof(bool) });
                args = new object[] { star, ___birthPlanet.Radius, false };
            }
            if (sizeMethod == null)
            {
                throw new MissingMethodException("Unsupported GS moon size method.");
            }

            var radius = (int)sizeMethod.Invoke(__instance, args);
            // MoonCount is read before the moon is added, so a planet with no moons gets a moon
            // named "X - Moon 0".
            var name = ___birthPlanet.Name + " - Moon " + ___birthPlanet.MoonCount;
            var moon = new GSPlanet(
                name,
                "Barren",
                radius,
                -1,
                -1,
                -1,
                -1,
                -1,
                -1,
                -1,
                -1)
            {
                Scale = 1f
            };
            // The host tags tie the new moon to its planet, the same way AddBody tags new planets
            // with their star.
            moon.genData.Set("hosttype", "planet");
            moon.genData.Set("hostname", ___birthPlanet.Name);
            ___birthPlanet.Moons.Add(moon);
        }

        public static void AssignPlanetOrbits_Postfix(
            object __instance,
            GSStar star,
            GSStar ___birthStar,
            GSPlanet ___birthPlanet,
            System.Collections.IDictionary ___starOrbits)
        {
            // A compact star counts here only when it has no gas body at all, and it then gets
            // exactly one extra planet.
            var compactStar = GalacticScaleGalaxy.IsCompactStar(star) &&
                              !star.Bodies.Any(body => body.Scale != 10f);
            var birthSystemToAddBoth = star == ___birthStar &&
                                       ___birthPlanet != null;
            // In the birth system, non-gas bodies other than the birth planet are topped up to
            // three. For example, with two such bodies one planet is added, and with three or more
            // none are.
            var planetsToAdd = birthSystemToAddBoth
                ? Math.Max(0, 3 - star.Bodies.Count(body => body != ___birthPlanet && body.Scale != 10f))
                : compactStar ? 1 : 0;
            var gasToAdd = birthSystemToAddBoth &&
                           !star.Bodies.Any(body => body.Scale == 10f);
            // The birth host is the star-orbiting planet whose bodies include the birth planet, so
            // a birth moon is measured by its parent planet's orbit.
            var birthHost = birthSystemToAddBoth
                ? star.Planets.First(host => host.Bodies.Contains(___birthPlanet))
                : null;
            var outerPlanetToAdd = birthSystemToAddBoth &&
                                   !star.Planets.Any(
                                        host => host.Scale != 10f && host.OrbitRadius > birthHost.OrbitRadius);
            var innerPlanetToAdd = birthSystemToAddBoth &&
                                   !star.Planets.Any(
                                        host => host.Scale != 10f && host.OrbitRadius < birthHost.OrbitRadius);
            // Returning here leaves the generator's orbit list untouched when nothing is missing.
            if (planetsToAdd == 0 && !gasToAdd && !outerPlanetToAdd && !innerPlanetToAdd)
            {
                return;
            }

            var random = new GS2.Random(star.Seed);
            // The orbit list for this star is updated alongside star.Planets so both views agree
            // after bodies are added.
            var orbits = (System.Collections.IList)___starOrbits[star];
            var spacing = GalacticScaleGalaxy.GetPreferences(__instance).GetFloat("orbitSpacing", 0.05f);
            // AddBody places regular additions outside every existing orbit, so any added planet
            // also fills the outer slot. That is why the next check adds an outer planet only when
            // none were added here.
            for (var index = 0; index < planetsToAdd; index++)
            {
                AddBody(star, GetBodySize(__instance, star, false, random), false, orbits, spacing);
            }

            if (outerPlanetToAdd && planetsToAdd == 0)
            {
                AddBody(star, GetBodySize(__instance, star, false, random), false, orbits, spacing);
            }
            if (gasToAdd)
            {
                AddBody(star, GetBodySize(__instance, star, true, random), true, orbits, spacing);
            }
            // The inner planet is added last because placing it may push every existing orbit
            // outward.
            if (innerPlanetToAdd)
            {
                AddBody(star, GetBodySize(__instance, star, false, random), false, orbits, spacing, true);
            }
            // Sorting is needed because an inner body is appended at the end of the list even
            // though its orbit is the smallest.
            star.Planets.Sort((left, right) => left.OrbitRadius.CompareTo(right.OrbitRadius));
        }

        /// <summary>
        /// Size comes from the generator's own size method through reflection, preferring the
        /// overload with a random source.
        /// </summary>
        private static int GetBodySize(object generator, GSStar star, bool gas, GS2.Random random)
        {
            var method = gas
                ? "GetStarGasSize"
                : "GetStarPlanetSize";
            var sizeMethod = AccessTools.Method(generator.GetType(), method, new[] { typeof(GSStar), typeof(GS2.Random) });
            object[] args = { star, random };
            if (sizeMethod == null)
            {
                sizeMethod = AccessTools.Method(generator.GetType(), method, new[] { typeof(GSStar) });
                args = new object[] { star };
            }
            if (sizeMethod == null)
            {
                throw new MissingMethodException("Unsupported GS planet size method: " + method);
            }

            var size = (int)sizeMethod.Invoke(generator, args);
            // When hugeGasGiants is on (the default), a gas size is divided by ten and rounded,
            // e.g. 600 becomes 60. Otherwise every added gas giant gets radius 80. Rocky sizes
            // pass through unchanged.
            return gas
                ? GalacticScaleGalaxy.GetPreferences(generator).GetBool("hugeGasGiants", true)
                    ? UnityEngine.Mathf.RoundToInt(size / 10f)
                    : 80
                : size;
        }

        private static void AddBody(
            GSStar star,
            int radius,
            bool gas,
            System.Collections.IList orbits,
            float spacing,
            bool inner = false)
        {
            // Naming starts at the planet count and steps up until the name is unused. With four
            // planets and planet_4 taken, the new body is planet_5.
            var nameIndex = star.Planets.Count;
            while (star.Planets.Any(planet => planet.Name == "planet_" + nameIndex))
            {
                nameIndex++;
            }

            var body = new GSPlanet(
                "planet_" + nameIndex,
                gas ? "GasGiant" : "Barren",
                radius,
                -1,
                -1,
                -1,
                -1,
                -1,
                -1,
                -1,
                -1)
            {
                Scale = gas ? 10f : 1f
            };
            body.genData.Set("hosttype", "star");
            body.genData.Set("hostname", star.Name);
            // The floor is the larger of 1.1 star radii and minOrbit (defaulting to the star
            // radius). Each host then pushes it to its orbit plus twice its system radius. For
            // example, star radius 0.5 gives 0.55, and a host at 1.0 with system radius 0.1 gives
            // 1.2. With spacing 0.05 and a body system radius of 0.02, the new body sits at 1.29.
            var orbitRadius = Math.Max(star.RadiusAU * 1.1f, (float)star.genData.Get("minOrbit", star.RadiusAU));
            foreach (var host in star.Planets)
            {
                orbitRadius = Math.Max(orbitRadius, host.OrbitRadius + host.SystemRadius * 2);
            }
            body.OrbitRadius = orbitRadius + spacing + body.SystemRadius * 2;
            // The list's element type is the generator's orbit type, read through reflection for
            // its radius and planets fields.
            var radiusType = orbits.GetType().GetGenericArguments()[0];
            if (inner)
            {
                // An inner body starts at the innermost allowed orbit. star.Planets is not empty
                // here, because an inner addition requires a birth host.
                body.OrbitRadius = Math.Max(star.RadiusAU * 1.1f, (float)star.genData.Get("minOrbit", star.RadiusAU)) +
                    spacing + body.SystemRadius * 2;
                var innerEdge = star.Planets.Min(
                    host => host.OrbitRadius - host.SystemRadius * 2);
                // The shift equals the overlap between the new body's outer edge plus spacing and
                // the innermost host's inner edge. If there is no overlap, nothing moves.
                var shift = Math.Max(0, body.OrbitRadius + body.SystemRadius * 2 + spacing - innerEdge);
                if (shift > 0)
                {
                    // Every existing planet moves out by the same shift, and its period is
                    // recalculated so period stays consistent with radius.
                    foreach (var host in star.Planets)
                    {
                        host.OrbitRadius += shift;
                        host.OrbitalPeriod = global::GalacticScale.Utils.CalculateOrbitPeriod(host.OrbitRadius);
                    }

                    var existingRadius = AccessTools.Field(radiusType, "radius");
                    // The generator's orbit records are shifted too, so later orbit assignment
                    // sees the moved radii.
                    foreach (var existingOrbit in orbits)
                    {
                        existingRadius.SetValue(existingOrbit, (float)existingRadius.GetValue(existingOrbit) + shift);
                    }
                }
            }
            body.OrbitalPeriod = global::GalacticScale.Utils.CalculateOrbitPeriod(body.OrbitRadius);
            // The orbit record is built with the body's radius and holds the body in its planets
            // list, matching how the generator's own records pair radius and planets.
            var orbit = Activator.CreateInstance(radiusType, body.OrbitRadius);
            ((GSPlanets)AccessTools.Field(radiusType, "planets").GetValue(orbit)).Add(body);
            orbits.Add(orbit);
            star.Planets.Add(body);
        }

        internal static bool ApplyThemes(GSStar star, GSPlanet birthPlanet)
        {
            // Returns false when the birth planet is absent or orbits another star, so the caller
            // can tell that no roles were applied.
            if (birthPlanet == null || !star.Bodies.Contains(birthPlanet))
            {
                return false;
            }

            var selected = SelectBodies(star, birthPlanet);
            if (selected == null)
            {
                throw new InvalidOperationException(
                    "GS birth system cannot accommodate OrbitalRing resource roles.");
            }
            // The array index is the role number, so selected[0] gets the Lava role and
            // selected[4] the IceGelisol role.
            for (var role = 0; role < selected.Length; role++)
            {
                AssignRole(selected[role], role);
            }
            return true;
        }

        /// <summary>
        /// Returns the body's role index from 0 to 4, or -1 when its star is not the birth system
        /// or the roles cannot be filled.
        /// </summary>
        internal static int GetBirthRole(GSPlanet body)
        {
            var star = GS2.GetGSStar(body.planetData.star);
            var birthPlanet = GSSettings.BirthPlanet;
            if (birthPlanet == null || !star.Bodies.Contains(birthPlanet))
            {
                return -1;
            }

            var selected = SelectBodies(star, birthPlanet);
            return selected == null ? -1 : Array.IndexOf(selected, body);
        }

        private static GSPlanet[] SelectBodies(GSStar star, GSPlanet birthPlanet)
        {
            // A non-gas moon that already resolves to id 11 (the Barren role's id) is preferred,
            // so an existing barren moon needs no re-theme. Otherwise the first non-gas moon is
            // used.
            var birthMoon = birthPlanet.Moons.FirstOrDefault(body =>
                body.Scale != 10f && ResolveTheme(body) == 11) ??
                birthPlanet.Moons.FirstOrDefault(body => body.Scale != 10f);
            var birthHost = star.Planets.First(host => host.Bodies.Contains(birthPlanet));

            // Outer and inner lists hold non-gas planets on either side of the birth host, each
            // sorted from innermost to outermost orbit.
            var outer = star.Planets.Where(
                body => body.Scale != 10f && body.OrbitRadius > birthHost.OrbitRadius)
                .OrderBy(body => body.OrbitRadius).ToList();
            // The outermost outer planet already themed for the ice role is preferred; otherwise
            // the outermost outer planet is used.
            var innerGas = outer.LastOrDefault(body => MatchesRole(body, IceGasRole)) ??
                           outer.LastOrDefault();
            var inner = star.Planets.Where(
                body => body.Scale != 10f && body.OrbitRadius < birthHost.OrbitRadius)
                .OrderBy(body => body.OrbitRadius).ToList();
            // Any missing role makes the selection null, which ApplyThemes turns into an exception
            // and GetBirthRole into -1.
            if (birthMoon == null || innerGas == null || inner.Count < 1 ||
                !star.Bodies.Any(body => body.Scale == 10f))
            {
                return null;
            }
            // The innermost inner planet that already matches the lava role is preferred, falling
            // back to the innermost inner planet.
            var lavaHost = inner.FirstOrDefault(body => MatchesRole(body, LavaRole)) ?? inner[0];
            var sacrificialGas = star.Bodies.First(body => body.Scale == 10f);
            return new[]
            {
                lavaHost,
                birthPlanet,
                birthMoon,
                sacrificialGas,
                innerGas
            };
        }

        private static int ResolveTheme(GSPlanet body)
        {
            return PlanetThemeUtils.ResolveGSThemeId(
                body.Theme,
                GSSettings.ThemeLibrary);
        }

        /// <summary>
        /// A body that already fits its role keeps its current theme, and its vein settings are
        /// left alone.
        /// </summary>
        private static void AssignRole(GSPlanet body, int role)
        {
            if (MatchesRole(body, role))
            {
                return;
            }

            var themeName = ThemeNames[role];
            var smallName = themeName + "smol";
            // Bodies with radius under 50 take the "smol" variant when the library has one;
            // otherwise they keep the full theme name.
            if (body.Radius < 50 &&
                GSSettings.ThemeLibrary.ContainsKey(smallName))
            {
                themeName = smallName;
            }
            if (!GSSettings.ThemeLibrary.ContainsKey(themeName))
            {
                throw new InvalidOperationException("GS theme library is missing " + themeName);
            }

            body.Theme = themeName;
            // Clearing veinSettings keeps vein settings from the old theme from staying attached
            // to the new one.
            body.veinSettings = null;
        }

        private static bool MatchesRole(GSPlanet body, int role)
        {
            // The ice role is matched by theme name, plain or "smol", rather than by resolved id.
            if (role == IceGasRole)
            {
                return body.Theme == ThemeNames[IceGasRole] ||
                       body.Theme == ThemeNames[IceGasRole] + "smol";
            }
            var resolved = ResolveTheme(body);
            // The gas giant role accepts ids 2, 3 or 21, and other roles need their ThemeIds
            // entry. The lava role also needs water item 6251, which ModifyTheme sets for id 9.
            return (role == GasGiantRole ? resolved == 2 || resolved == 3 || resolved == 21 :
                    resolved == ThemeIds[role]) &&
                   (role != LavaRole || body.GsTheme.WaterItemId == 6251);
        }

        /// <summary>
        /// Role numbers index ThemeIds, ThemeNames and the array returned by SelectBodies.
        /// </summary>
        private const int LavaRole = 0;
        private const int GasGiantRole = 3;
        private const int IceGasRole = 4;

        /// <summary>
        /// ThemeIds and ThemeNames are parallel by role, e.g. role 0 pairs id 9 with "Lava".
        /// </summary>
        private static readonly int[] ThemeIds = { 9, 1, 11, 2, 10 };
        private static readonly string[] ThemeNames =
        {
            "Lava", "Mediterranean", "Barren", "GasGiant", "IceGelisol"
        };
    }
}
