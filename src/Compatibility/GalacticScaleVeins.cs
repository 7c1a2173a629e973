/*
 * Adds missing resource types to Galactic Scale planets in two phases. InitializePlanetResources
 * runs once per planet, guarded by a flag in genData, and rewrites the planet's vein settings from
 * its theme, the birth-system rules and its star type, calling generator methods that
 * BindGenerationMethods must bind by reflection first. EnsureGeneratedResources runs once veins
 * exist: it recomputes the required types, skips those already present, and places each missing
 * group by random sampling on the terrain. All groups on a planet share one seeded random source
 * and one attempt budget, and placement keeps new nodes apart from existing and already planned
 * ones.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectOrbitalRing.Compatibility;

internal static class GalacticScaleVeins
{
    /// <summary>
    /// Stored in the planet's genData; once it is true, InitializePlanetResources returns at once,
    /// so the settings are never edited twice.
    /// </summary>
    private const string ResourcesInitializedKey = "OrbitalRingResourcesInitialized";
    /// <summary>
    /// These three delegates stay null until BindGenerationMethods has run, so the generation paths
    /// fail if they are called before binding.
    /// </summary>
    private static Action<int, EVeinType, UnityEngine.Vector3, PlanetData> initializeGroup;
    private static Action<int, EVeinType, UnityEngine.Vector3, short, PlanetData> addVein;
    private static InitializeResources initializeResources;
    /// <summary>
    /// Height queries shared by every group placed on one planet; once they are spent, every later
    /// point search fails without sampling.
    /// </summary>
    private const int PlanetPlacementBudget = 65536;
    /// <summary>
    /// Number of fresh group centres tried for one type before that type is given up and a warning
    /// is logged.
    /// </summary>
    private const int GroupPlacementAttempts = 64;
    /// <summary>
    /// Per-point sample limit in TryFindResourcePoint; the shared planet budget can stop it sooner.
    /// </summary>
    private const int NodePlacementAttempts = 4096;
    /// <summary>
    /// Minimum distance between ordinary vein nodes, in world units.
    /// </summary>
    private const float VeinNodeSpacing = 2.1f;
    /// <summary>
    /// Wider distance used whenever the new point or the existing vein is a single-point resource.
    /// </summary>
    private const float ExtractorSpacing = 6f;

    internal static void BindGenerationMethods(Type algorithms)
    {
        // Parameter types must match exactly; the out arrays of the theme initializer are matched
        // as by-ref types through MakeByRefType.
        initializeGroup = Bind<Action<int, EVeinType, UnityEngine.Vector3, PlanetData>>(algorithms, "InitializeVeinGroup", typeof(int), typeof(EVeinType), typeof(UnityEngine.Vector3), typeof(PlanetData));
        addVein = Bind<Action<int, EVeinType, UnityEngine.Vector3, short, PlanetData>>(algorithms, "AddVeinToPlanet", typeof(int), typeof(EVeinType), typeof(UnityEngine.Vector3), typeof(short), typeof(PlanetData));
        initializeResources = Bind<InitializeResources>(algorithms, "InitializeFromThemeProto", typeof(global::GalacticScale.GSPlanet), typeof(ThemeProto), typeof(int[]).MakeByRefType(), typeof(float[]).MakeByRefType(), typeof(float[]).MakeByRefType());
    }

    private static T Bind<T>(Type algorithms, string name, params Type[] parameters) where T : Delegate
    {
        // Searches both public and non-public static methods with the exact parameter list; a null
        // type gives a null method through the null-conditional call, which then throws below.
        var method = algorithms?.GetMethod(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, parameters, null);
        // Only static void methods are accepted; CreateDelegate still throws if the signature does
        // not fit the delegate type T.
        return method != null && method.IsStatic && method.ReturnType == typeof(void)
            ? (T)Delegate.CreateDelegate(typeof(T), method)
            : throw new MissingMethodException("Unsupported GS resource generation method: " + name);
    }

    /// <summary>
    /// GS2W is chosen when either the planet's settings or its theme's settings name it; any other
    /// value becomes GS2.
    /// </summary>
    private static string GetPlacementAlgorithm(global::GalacticScale.GSPlanet body, global::GalacticScale.GSVeinSettings settings) => settings.Algorithm == "GS2W" || body.GsTheme.VeinSettings.Algorithm == "GS2W" ? "GS2W" : "GS2";

    internal static void InitializePlanetResources(global::GalacticScale.GSPlanet body, bool birthStar)
    {
        if (body.genData.Get(ResourcesInitializedKey, false)) return;

        // Cloned so that removing and adding entries never changes the theme's shared settings
        // when the planet has none of its own.
        var settings = (body.veinSettings ?? body.GsTheme.VeinSettings).Clone();
        settings.Algorithm = GetPlacementAlgorithm(body, settings);
        bool allowRares = AllowsRareResources(birthStar);
        // Removes the whole enum range from Diamond to Mag, which relies on those types being
        // declared contiguously.
        if (!allowRares) settings.VeinTypes.RemoveAll(vein => vein.type >= EVeinType.Diamond && vein.type <= EVeinType.Mag);
        if (GetResourceTheme(body) is { } theme && theme.PlanetType != EPlanetType.Gas)
        {
            // Works on a copy whose RareSettings array is cloned, so overwriting chance slots
            // below leaves the real theme unchanged.
            var rareTheme = new ThemeProto { VeinSpot = theme.VeinSpot, VeinCount = theme.VeinCount, VeinOpacity = theme.VeinOpacity, RareVeins = theme.RareVeins, RareSettings = (float[])theme.RareSettings.Clone() };
            for (int i = 0; i < rareTheme.RareVeins.Length; i++)
            {
                // RareSettings holds four values per rare vein: slot 0 is read for the birth star,
                // slot 1 otherwise, and slot 3 is richness. Copying the relevant slot into both,
                // e.g. 0.5 and 0.2 becoming 0.5 and 0.5 for a birth star, makes the generator see
                // one chance whichever slot it reads.
                float forcedSetting = rareTheme.RareSettings[i * 4 + (birthStar ? 0 : 1)];
                rareTheme.RareSettings[i * 4] = rareTheme.RareSettings[i * 4 + 1] = forcedSetting;
            }

            // Produces per-type spot, count and richness arrays indexed by EVeinType value.
            initializeResources(body, rareTheme, out var spots, out var counts, out var richness);
            // Marks every type whose figures the birth-galaxy rules changed.
            var forced = ApplyBirthResources(body, birthStar, spots, counts, richness);
            // Starts at Iron, so the None slot at index 0 is never added.
            for (int type = (int)EVeinType.Iron; type < spots.Length; type++)
            {
                if (spots[type] <= 0) continue;
                // Rare-range types are skipped when rares are disallowed, unless the birth rules
                // forced them in.
                if (!allowRares && type is >= (int)EVeinType.Diamond and <= (int)EVeinType.Mag && !forced[type]) continue;
                // A forced type drops any existing entries, so the generator's changed figures
                // replace them below.
                if (forced[type]) settings.VeinTypes.RemoveAll(vein => (int)vein.type == type);
                int rareIndex = Array.IndexOf(rareTheme.RareVeins, type);
                // A type counts as forced-rare when birth rules forced it, or when it is a rare
                // vein at or after Stalagmite whose chance slot is at least 1.
                bool forcedRare = forced[type] || (type >= (int)EVeinType.Stalagmite && rareIndex >= 0 && rareTheme.RareSettings[rareIndex * 4 + (birthStar ? 0 : 1)] >= 1f);
                if (forcedRare)
                {
                    // Entries without vein definitions are dropped and the remaining ones are made
                    // non-rare, so a forced type is always generated.
                    settings.VeinTypes.RemoveAll(vein => (int)vein.type == type && vein.veins.Count == 0);
                    foreach (var vein in settings.VeinTypes.Where(vein => (int)vein.type == type)) vein.rare = false;
                }
                // Types that still have an entry keep it; only absent types are added from the
                // generator's figures.
                if (settings.VeinTypes.Any(vein => (int)vein.type == type)) continue;

                // True for unforced Diamond–Mag rare types whose theme VeinSpot entry is zero or
                // absent; VeinSpot is offset by one, hence type - 1. The value is passed as the
                // rare argument.
                bool drillOnly = !forcedRare && type is >= (int)EVeinType.Diamond and <= (int)EVeinType.Mag && rareTheme.RareVeins.Contains(type) &&
                    (type > rareTheme.VeinSpot.Length || rareTheme.VeinSpot[type - 1] == 0);
                AddMissingResourceType(settings, (EVeinType)type, spots[type], GetNodeCount(counts[type]), richness[type], drillOnly);
            }
        }

        // Added last, so a star resource is only appended when no entry of that type with vein
        // definitions survived the steps above.
        if (allowRares) AddStarResources(settings, body.planetData.star.type);
        body.veinSettings = settings;
        body.genData.Set(ResourcesInitializedKey, true);
    }

    private static ThemeProto GetResourceTheme(global::GalacticScale.GSPlanet body)
    {
        // An id of 0 means the theme did not resolve; null then makes callers skip theme
        // resources.
        int id = Utils.PlanetThemeUtils.ResolveGSThemeId(body.Theme, global::GalacticScale.GSSettings.ThemeLibrary);
        return id == 0 ? null : LDB.themes.Select(id);
    }

    /// <summary>
    /// Non-birth stars always allow rares; for the birth star the result is the
    /// noRaresStartingSystem preference, false by default.
    /// </summary>
    private static bool AllowsRareResources(bool birthStar) =>
        !birthStar || GalacticScaleGalaxy.GetPreferences(global::GalacticScale.GS2.ActiveGenerator).GetBool("noRaresStartingSystem", false);

    private static bool[] ApplyBirthResources(global::GalacticScale.GSPlanet body, bool birthStar, int[] spots, float[] counts, float[] richness)
    {
        // Returned all false when the star is not the birth star or the birth role is negative.
        bool[] forced = new bool[spots.Length];
        int galaxyRole = birthStar ? GalacticScaleBirthSystem.GetBirthRole(body) : -1;
        if (galaxyRole < 0) return forced;
        // Snapshots before ApplyBirthGalaxyVeins edits the arrays in place, so a type counts as
        // forced when any of its three values changed; index 0 stays false.
        var oldSpots = (int[])spots.Clone();
        var oldCounts = (float[])counts.Clone();
        var oldRichness = (float[])richness.Clone();
        Patches.Logic.AddVein.AddVeinPatches.ApplyBirthGalaxyVeins(body.Radius, galaxyRole, true, spots, counts, richness);
        for (int i = 1; i < spots.Length; i++) forced[i] = spots[i] != oldSpots[i] || counts[i] != oldCounts[i] || richness[i] != oldRichness[i];
        return forced;
    }

    private static global::GalacticScale.GSVeinSettings GetRequiredResources(global::GalacticScale.GSPlanet body, EStarType starType, bool birthStar)
    {
        // A fresh settings object describing what the planet should have; the caller compares it
        // with placed veins and never stores it.
        var settings = new global::GalacticScale.GSVeinSettings { VeinTypes = new global::GalacticScale.GSVeinTypes() };
        if (GetResourceTheme(body) is { } theme && theme.PlanetType != EPlanetType.Gas) AddThemeResources(settings, theme, body, birthStar);
        AddStarResources(settings, starType);
        return settings;
    }

    private static void AddThemeResources(global::GalacticScale.GSVeinSettings settings, ThemeProto theme, global::GalacticScale.GSPlanet body, bool birthStar)
    {
        // Slot 0 stays unused: theme arrays are copied one slot to the right, so theme entry k
        // lands in slot k + 1, and at most 20 entries are copied.
        const int resourceCount = 21;
        var spots = new int[resourceCount];
        var counts = new float[resourceCount];
        var opacities = new float[resourceCount];
        Array.Copy(theme.VeinSpot, 0, spots, 1, Math.Min(theme.VeinSpot.Length, resourceCount - 1));
        Array.Copy(theme.VeinCount, 0, counts, 1, Math.Min(theme.VeinCount.Length, resourceCount - 1));
        Array.Copy(theme.VeinOpacity, 0, opacities, 1, Math.Min(theme.VeinOpacity.Length, resourceCount - 1));
        // The forced flags are ignored here; only the in-place changes to the three arrays matter.
        ApplyBirthResources(body, birthStar, spots, counts, opacities);
        settings.Algorithm = "GS2";
        for (int rare = 0; rare < theme.RareVeins.Length; rare++)
        {
            int type = theme.RareVeins[rare];
            // Rare types that already have regular spots are added by the loop below instead.
            if (spots[type] > 0) continue;
            // Slot 3 serves as both richness and node count, e.g. 0.4 gives GetNodeCount of 10.
            float richness = theme.RareSettings[rare * 4 + 3];
            bool forced = theme.RareSettings[rare * 4 + (birthStar ? 0 : 1)] >= 1f;
            if (forced) AddMissingResourceType(settings, (EVeinType)type, 1, GetNodeCount(richness), richness, false);
        }
        // Every type with nonzero spots is added; types already added above are kept, because
        // AddMissingResourceType skips existing entries.
        for (int type = (int)EVeinType.Iron; type < resourceCount; type++)
        {
            if (spots[type] != 0)
                AddMissingResourceType(settings, (EVeinType)type, spots[type], GetNodeCount(counts[type]), opacities[type], false);
        }
    }

    /// <summary>把 GS 资源单位量变成最终脚本实际筛选的节点随机数上限。</summary>
    private static int GetNodeCount(float count) => Math.Max(1, (int)(count * 25f));

    private static void AddStarResources(global::GalacticScale.GSVeinSettings settings, EStarType starType)
    {
        // Black holes and neutron stars get Mag at richness 0.3; white dwarfs get Diamond and
        // Fractal at 1 and Grat at 0.3; other star types add nothing.
        if (starType is EStarType.BlackHole or EStarType.NeutronStar) EnsureStarResource(settings, EVeinType.Mag, 0.3f);
        else if (starType == EStarType.WhiteDwarf)
        {
            EnsureStarResource(settings, EVeinType.Diamond, 1f);
            EnsureStarResource(settings, EVeinType.Fractal, 1f);
            EnsureStarResource(settings, EVeinType.Grat, 0.3f);
        }
    }

    private static void EnsureStarResource(global::GalacticScale.GSVeinSettings settings, EVeinType type, float richness)
    {
        // Adds a one-spot, 18-node, non-rare entry only when no entry of this type has at least
        // one vein definition.
        if (!settings.VeinTypes.Any(vein => vein.type == type && vein.veins.Count > 0))
            settings.VeinTypes.Add(global::GalacticScale.GSVeinType.Generate(type, 1, 1, richness, richness, 18, 18, false));
    }

    /// <summary>GS2/GS2W 按资源单位数量创建节点集合，所必需的稀有资源缺匹配类型时必须补入。</summary>
    private static void AddMissingResourceType(global::GalacticScale.GSVeinSettings settings, EVeinType type, int spots, int count, float richness, bool rare = false)
    {
        // Single-point types are always generated with one node, whatever count is passed.
        bool drillOnly = IsSinglePoint(type);
        // The first entry for a type wins; later calls for the same type change nothing.
        if (settings.VeinTypes.Any(vein => vein.type == type)) return;
        if (spots <= 0) return;

        settings.VeinTypes.Add(global::GalacticScale.GSVeinType.Generate(type, spots, spots, richness, richness,
            drillOnly ? 1 : count, drillOnly ? 1 : count, rare));
    }

    /// <summary>
    /// These three types are placed as one extractor point and always use the wider spacing.
    /// </summary>
    internal static bool IsSinglePoint(EVeinType type) => type is EVeinType.Oil or EVeinType.FireIceCave or EVeinType.FractalCrystalField;

    public static void EnsureGeneratedResources(global::GalacticScale.GSPlanet gsPlanet)
    {
        // Returns without changes when planet data or vein settings are missing, or when Scale
        // equals 10.
        if (gsPlanet?.planetData?.data == null || gsPlanet.Scale == 10 || gsPlanet.veinSettings == null) return;

        var planet = gsPlanet.planetData;
        var existing = new HashSet<EVeinType>();
        var occupied = new List<VeinData>();
        // A pool slot holds a live vein only when its id equals its index; slot 0 is skipped.
        for (int id = 1; id < planet.data.veinCursor; id++)
        {
            var vein = planet.data.veinPool[id];
            if (vein.id != id) continue;
            occupied.Add(vein);
            existing.Add(vein.type);
        }

        const int resourceCount = 21;
        // The star counts as the birth star when its bodies include the birth planet.
        bool birthStar = global::GalacticScale.GS2.GetGSStar(planet.star).Bodies.Contains(global::GalacticScale.GSSettings.BirthPlanet);
        bool allowRares = AllowsRareResources(birthStar);
        var birthSpots = new int[resourceCount];
        // Only the spot array is kept, so a rare type that the birth rules forced in can pass the
        // rare filter below.
        ApplyBirthResources(gsPlanet, birthStar, birthSpots, new float[resourceCount], new float[resourceCount]);
        var requiredResources = GetRequiredResources(gsPlanet, planet.star.type, birthStar);
        // Seeded from the planet seed, so the same planet gets the same placement on every run.
        var placementRandom = new Random(gsPlanet.Seed ^ 1330792275);
        int placementBudget = PlanetPlacementBudget;
        // Grouping by type handles each required type once, even when several entries share it.
        foreach (var requirement in requiredResources.VeinTypes.Where(vein => vein.type != EVeinType.None).GroupBy(vein => vein.type))
        {
            var type = requirement.Key;
            if (!allowRares && type >= EVeinType.Diamond && type <= EVeinType.Mag && birthSpots[(int)type] == 0) continue;
            if (existing.Contains(type)) continue;

            // Takes the planet's own non-rare definition with the largest node count.
            var definition = gsPlanet.veinSettings.VeinTypes.Where(vein => vein.type == type && !vein.rare).SelectMany(vein => vein.veins).OrderByDescending(vein => vein.count).FirstOrDefault();
            bool starResource = (planet.star.type is EStarType.BlackHole or EStarType.NeutronStar && type == EVeinType.Mag) ||
                (planet.star.type == EStarType.WhiteDwarf && type is EVeinType.Diamond or EVeinType.Fractal or EVeinType.Grat);
            // Star resources may be absent from the planet's settings, so they fall back to the
            // required entry's definition.
            if (definition == null && starResource) definition = requirement.SelectMany(vein => vein.veins).OrderByDescending(vein => vein.count).FirstOrDefault();
            if (definition == null) continue;

            int requiredSpots = IsSinglePoint(type) ? 1 : Math.Max(1, definition.count);
            int requiredAmount = GetRequiredAmount(planet, type, definition.richness);
            UnityEngine.Vector3 normal = UnityEngine.Vector3.zero;
            List<UnityEngine.Vector3> positions = null;
            // Under GS2W any finite height is accepted; under GS2 a point must lie at or above the
            // planet radius.
            float minimumHeight = gsPlanet.veinSettings.Algorithm == "GS2W" ? 0f : planet.radius;
            for (int attempt = 0; attempt < GroupPlacementAttempts; attempt++)
            {
                // A zero centre samples the whole sphere and checks only existing veins; if no
                // centre is found, no attempt remains for this type.
                if (!TryFindResourcePoint(planet, type, UnityEngine.Vector3.zero, requiredSpots, minimumHeight, occupied, null, placementRandom, ref placementBudget, out var center)) break;
                normal = center.normalized;
                // Plans every node around the centre; on failure a new centre is tried.
                if (TryPlanResourceNodes(planet, type, normal, requiredSpots, minimumHeight, occupied, placementRandom, ref placementBudget, out positions)) break;
                positions = null;
            }
            if (positions == null)
            {
                ProjectOrbitalRing.LogWarning($"Cannot place missing {type} resources on {planet.name} (theme {gsPlanet.Theme}, radius {planet.radius}, maximum terrain height {planet.data.heightData.Max() * 0.01f}, remaining attempts {placementBudget}). Terrain placement attempt limit reached.");
                continue;
            }
            // The new group is appended; the group index is passed as a short, hence the capacity
            // check.
            int groupIndex = planet.veinGroups.Length;
            if (groupIndex > short.MaxValue) throw new InvalidOperationException("GS resource group capacity exceeded.");
            Array.Resize(ref planet.veinGroups, groupIndex + 1);
            initializeGroup(groupIndex - 1, type, normal, planet);
            foreach (var position in positions)
            {
                planet.data.EraseVegetableAtPoint(position);
                // The cursor is read before addVein so the new vein can be fetched back and later
                // points keep clear of it.
                int vein = planet.data.veinCursor;
                addVein(requiredAmount, type, position, (short)(groupIndex - 1), planet);
                occupied.Add(planet.data.veinPool[vein]);
            }
            // Throws when fewer nodes landed in the group than planned.
            if (planet.veinGroups[groupIndex].count < requiredSpots) throw new InvalidOperationException("GS resource group does not satisfy its generation plan.");
        }
    }

    /// <summary>
    /// All or nothing: if any point fails, the caller discards the partial list.
    /// </summary>
    private static bool TryPlanResourceNodes(PlanetData planet, EVeinType type, UnityEngine.Vector3 center, int count, float minimumHeight,
        List<VeinData> occupied, Random random, ref int placementBudget, out List<UnityEngine.Vector3> planned)
    {
        planned = new List<UnityEngine.Vector3>();
        for (int index = 0; index < count; index++)
        {
            // Each point is also checked against the points already planned for this group.
            if (!TryFindResourcePoint(planet, type, center, count, minimumHeight, occupied, planned, random, ref placementBudget, out var point)) return false;
            planned.Add(point);
        }
        return true;
    }

    private static int GetRequiredAmount(PlanetData planet, EVeinType type, float richness)
    {
        bool singlePoint = IsSinglePoint(type);
        // A multiplier of 99.5 or more returns a fixed very large amount for ordinary types.
        if (!singlePoint && DSPGame.GameDesc.resourceMultiplier >= 99.5f) return 1_000_000_000;
        // E.g. richness 0.5 and coefficient 1 give 50000; a single-point type doubles it to
        // 100000, while an ordinary type at multiplier 2 also ends at 100000.
        int amount = UnityEngine.Mathf.RoundToInt(Math.Max(0, richness) * 100_000f * planet.star.resourceCoef);
        if (singlePoint) amount *= 2;
        amount = Math.Max(20, amount);
        if (!singlePoint) amount = UnityEngine.Mathf.RoundToInt(amount * DSPGame.GameDesc.resourceMultiplier);
        return Math.Max(1, amount);
    }

    private static bool TryFindResourcePoint(PlanetData planet, EVeinType type, UnityEngine.Vector3 center, int count, float minimumHeight,
        List<VeinData> occupied, List<UnityEngine.Vector3> planned, Random random, ref int placementBudget, out UnityEngine.Vector3 result)
    {
        bool singlePoint = IsSinglePoint(type);
        float spacing = singlePoint ? ExtractorSpacing : VeinNodeSpacing;
        // Picks an axis that is not parallel to the centre, so both cross products are non-zero.
        UnityEngine.Vector3 seed = Math.Abs(center.y) < 0.9f ? UnityEngine.Vector3.up : UnityEngine.Vector3.right;
        UnityEngine.Vector3 tangentU = UnityEngine.Vector3.Cross(center, seed).normalized;
        UnityEngine.Vector3 tangentV = UnityEngine.Vector3.Cross(center, tangentU).normalized;
        // Search radius in radians grows with the square root of the node count: 9 nodes at
        // spacing 2.1 on radius 200 give 2.1 × 4 / 200 = 0.042.
        float angularRadius = spacing * (UnityEngine.Mathf.Sqrt(count) + 1f) / planet.radius;
        for (int attempt = 0; attempt < NodePlacementAttempts && placementBudget > 0; attempt++)
        {
            placementBudget--;
            UnityEngine.Vector3 direction;
            if (center == UnityEngine.Vector3.zero)
            {
                // A uniform height in [-1, 1] with a uniform angle spreads directions evenly over
                // the sphere's surface.
                float y = (float)(random.NextDouble() * 2 - 1);
                double angle = random.NextDouble() * Math.PI * 2;
                float r = UnityEngine.Mathf.Sqrt(1 - y * y);
                direction = new UnityEngine.Vector3(r * (float)Math.Cos(angle), y, r * (float)Math.Sin(angle));
            }
            else if (attempt == 0) direction = center;
            else
            {
                double angle = random.NextDouble() * Math.PI * 2;
                // The square root spreads samples evenly over a disk in the tangent plane before
                // the result is normalized back onto the sphere.
                float distance = (float)Math.Sqrt(random.NextDouble()) * angularRadius;
                direction = (center + distance * ((float)Math.Cos(angle) * tangentU + (float)Math.Sin(angle) * tangentV)).normalized;
            }
            float height = planet.data.QueryHeight(direction);
            // Rejected samples still use up the shared budget.
            if (float.IsNaN(height) || float.IsInfinity(height) || height < minimumHeight) continue;
            // Scaling the unit direction by the queried height puts the point on the terrain
            // surface.
            var position = direction * height;

            bool overlap = false;
            foreach (var vein in occupied)
            {
                // Extractor spacing applies when either the new point or the existing vein is
                // single-point.
                float threshold = singlePoint || IsSinglePoint(vein.type) ? ExtractorSpacing : spacing;
                if ((position - vein.pos).sqrMagnitude < threshold * threshold) { overlap = true; break; }
            }
            if (!overlap && planned != null)
            {
                foreach (var other in planned)
                {
                    // Planned points of the same group use only this type's own spacing.
                    if ((position - other).sqrMagnitude < spacing * spacing) { overlap = true; break; }
                }
            }
            if (overlap) continue;
            result = position;
            return true;
        }
        result = UnityEngine.Vector3.zero;
        return false;
    }

    /// <summary>
    /// A custom delegate is needed because Action cannot express the three out parameters of the
    /// theme initializer.
    /// </summary>
    private delegate void InitializeResources(global::GalacticScale.GSPlanet planet, ThemeProto theme, out int[] spots, out float[] counts, out float[] richness);
}
