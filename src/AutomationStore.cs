/*
 * Static home of the automation settings. The config lives in memory and is written as JSON to the
 * BepInEx config folder; per-slot saves and the host's sync replace it through ReplaceConfig. The
 * store also derives the work areas from the scene: one per barn, farm or greenhouse Expansion,
 * bounded by the renderers it switches on, plus a base area for the Barn and Farm roots. Feeder
 * counts are kept in config.barn and grower counts in config.farm, keyed by area id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.AI;

namespace OldMarketAutomation
{
    /// <summary>Where workers put harvests; the number is AutomationConfig.destination.</summary>
    public enum HarvestDestination { Room = 0, Cellar = 1 }

    public static class AutomationStore
    {
        private const string FileName = "OldMarketAutomation_automation.json";
        /// <summary>Plots in one grower area, matching the panel's 8×2 grid.</summary>
        private const int GrowerCells = 16;
        /// <summary>Side of one animal cell, in metres.</summary>
        private const float CellSize = 1f;
        private const long BaseBarnId = 1;
        private const long BaseFarmId = 2;

        private static AutomationConfig _config;
        private static readonly Dictionary<WorkerKind, List<AreaDef>> _areas = new Dictionary<WorkerKind, List<AreaDef>>();
        /// <summary>
        /// Earliest time an empty scan is repeated, so a scene without areas is not searched on
        /// every call.
        /// </summary>
        private static float _emptyRetryAt;

        private static string FilePath => Path.Combine(Paths.ConfigPath, FileName);

        /// <summary>The live config; the first access loads it from disk.</summary>
        public static AutomationConfig Config
        {
            get
            {
                if (_config == null)
                {
                    ReloadFromDisk();
                }
                return _config;
            }
        }

        /// <summary>Writes the config to disk and queues a broadcast to clients.</summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Config, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Store] save failed: " + ex.Message);
            }
            ModSync.OnLocalConfigChanged();
        }

        /// <summary>A null config becomes a fresh default one. Nothing is written.</summary>
        public static void ReplaceConfig(AutomationConfig config)
        {
            if (config == null)
            {
                config = new AutomationConfig();
            }
            // JSON holding an explicit null overrides the initializers, so the lists are restored.
            if (config.barn == null) config.barn = new List<AreaEntry>();
            if (config.farm == null) config.farm = new List<AreaEntry>();
            if (config.animalModes == null) config.animalModes = new List<AnimalModeEntry>();
            _config = config;
        }

        /// <summary>A missing or unreadable file gives the default config.</summary>
        public static void ReloadFromDisk()
        {
            AutomationConfig loaded = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    loaded = JsonConvert.DeserializeObject<AutomationConfig>(File.ReadAllText(FilePath));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Store] load failed: " + ex.Message);
            }
            ReplaceConfig(loaded);
        }

        // ------------------------------------------------------------------ counts

        /// <summary>Feeder counts live in barn, grower counts in farm; other kinds have none.</summary>
        private static List<AreaEntry> EntriesFor(WorkerKind kind)
        {
            if (kind == WorkerKind.Feeder) return Config.barn;
            if (kind == WorkerKind.Grower) return Config.farm;
            return null;
        }

        private static AreaEntry FindEntry(WorkerKind kind, long areaId)
        {
            List<AreaEntry> list = EntriesFor(kind);
            if (list == null)
            {
                return null;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].areaId == areaId) return list[i];
            }
            return null;
        }

        /// <summary>
        /// Adds delta to the item's count in the area. A count that reaches zero or less is
        /// removed, and so is an area left without items; for example -1000 clears the item.
        /// </summary>
        public static void ChangeCount(WorkerKind kind, long areaId, long itemId, int delta)
        {
            List<AreaEntry> list = EntriesFor(kind);
            if (list == null)
            {
                return;
            }
            AreaEntry area = FindEntry(kind, areaId);
            if (area == null)
            {
                if (delta <= 0) return;
                area = new AreaEntry { areaId = areaId };
                list.Add(area);
            }
            if (area.species == null) area.species = new List<SpeciesEntry>();
            SpeciesEntry entry = null;
            for (int i = 0; i < area.species.Count; i++)
            {
                if (area.species[i] != null && area.species[i].itemId == itemId)
                {
                    entry = area.species[i];
                    break;
                }
            }
            if (entry == null)
            {
                if (delta <= 0) return;
                entry = new SpeciesEntry { itemId = itemId };
                area.species.Add(entry);
            }
            entry.count += delta;
            if (entry.count <= 0)
            {
                area.species.Remove(entry);
            }
            if (area.species.Count == 0)
            {
                list.Remove(area);
            }
        }

        /// <summary>Raises the item's count until the area's 16 grower cells are all used.</summary>
        public static void MaxCount(WorkerKind kind, long areaId, long itemId)
        {
            int room = GrowerCells - TotalCount(kind, areaId);
            if (room > 0)
            {
                ChangeCount(kind, areaId, itemId, room);
            }
        }

        /// <summary>A copy of the area's entries, in assignment order; empty rather than null.</summary>
        public static List<SpeciesEntry> GetAssignments(WorkerKind kind, long areaId)
        {
            AreaEntry area = FindEntry(kind, areaId);
            return area != null && area.species != null ? new List<SpeciesEntry>(area.species) : new List<SpeciesEntry>();
        }

        public static int GetCount(WorkerKind kind, long areaId, long itemId)
        {
            List<SpeciesEntry> list = GetAssignments(kind, areaId);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].itemId == itemId) return Mathf.Max(0, list[i].count);
            }
            return 0;
        }

        public static int TotalCount(WorkerKind kind, long areaId)
        {
            int total = 0;
            List<SpeciesEntry> list = GetAssignments(kind, areaId);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].count > 0) total += list[i].count;
            }
            return total;
        }

        public static bool IsAssigned(WorkerKind kind, long areaId, long itemId)
        {
            return GetCount(kind, areaId, itemId) > 0;
        }

        /// <summary>True when any area of the kind asks for at least one item.</summary>
        public static bool HasAnyAssignment(WorkerKind kind)
        {
            List<AreaEntry> list = EntriesFor(kind);
            if (list == null)
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && TotalCount(kind, list[i].areaId) > 0) return true;
            }
            return false;
        }

        /// <summary>True when an area of the kind around pos has the item assigned.</summary>
        public static bool IsConfigured(WorkerKind kind, Vector3 pos, long itemId)
        {
            List<AreaDef> areas = GetAreas(kind);
            for (int i = 0; i < areas.Count; i++)
            {
                if (Contains(areas[i], pos, MarginFor(kind)) && IsAssigned(kind, areas[i].areaId, itemId)) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ modes and destination

        /// <summary>0 harvests the animal's products, 1 slaughters it; unknown ids give 0.</summary>
        public static int GetAnimalMode(long itemId)
        {
            List<AnimalModeEntry> modes = Config.animalModes;
            for (int i = 0; i < modes.Count; i++)
            {
                if (modes[i] != null && modes[i].itemId == itemId) return modes[i].mode;
            }
            return 0;
        }

        public static void SetAnimalMode(long itemId, int mode)
        {
            List<AnimalModeEntry> modes = Config.animalModes;
            for (int i = 0; i < modes.Count; i++)
            {
                if (modes[i] != null && modes[i].itemId == itemId)
                {
                    modes[i].mode = mode;
                    return;
                }
            }
            modes.Add(new AnimalModeEntry { itemId = itemId, mode = mode });
        }

        /// <summary>The cellar only while it is chosen and unlocked; any other value is the room.</summary>
        public static HarvestDestination EffectiveDestination
        {
            get
            {
                return Config.destination == (int)HarvestDestination.Cellar && IsCellarUnlocked(GameManager.Instance)
                    ? HarvestDestination.Cellar
                    : HarvestDestination.Room;
            }
        }

        /// <summary>True when an expansion whose title starts with "cellar" is unlocked.</summary>
        public static bool IsCellarUnlocked(GameManager gm)
        {
            if (gm == null || gm.expansionDatabase == null)
            {
                return false;
            }
            try
            {
                for (int i = 0; i < gm.expansionDatabase.Count; i++)
                {
                    ExpansionSO e = gm.expansionDatabase[i];
                    if (e != null && e.title != null && e.title.StartsWith("cellar", StringComparison.Ordinal) && gm.IsExpansionUnlocked(e)) return true;
                }
            }
            catch
            {
                // A failing unlock check counts as locked, as in AreaDef.IsUnlocked.
            }
            return false;
        }

        // ------------------------------------------------------------------ areas

        /// <summary>
        /// Areas of the kind, base area first and then expansions by id. The list is cached until
        /// InvalidateAreas, which each world load calls; only feeders and growers have areas.
        /// </summary>
        public static List<AreaDef> GetAreas(WorkerKind kind)
        {
            if (_areas.Count == 0 || (_areas[WorkerKind.Feeder].Count == 0 && _areas[WorkerKind.Grower].Count == 0
                && Time.unscaledTime >= _emptyRetryAt))
            {
                BuildAreas();
            }
            List<AreaDef> list;
            return _areas.TryGetValue(kind, out list) ? list : new List<AreaDef>();
        }

        /// <summary>Drops the cached areas, so the next GetAreas scans the scene again.</summary>
        public static void InvalidateAreas()
        {
            _areas.Clear();
        }

        private static void BuildAreas()
        {
            List<AreaDef> feeder = new List<AreaDef>();
            List<AreaDef> grower = new List<AreaDef>();
            Expansion[] exps = UnityEngine.Object.FindObjectsOfType<Expansion>(true);
            // Several components may share one expansion, so areas are merged by its id.
            Dictionary<long, AreaDef> byId = new Dictionary<long, AreaDef>();
            for (int i = 0; i < exps.Length; i++)
            {
                Expansion ex = exps[i];
                if (ex == null || ex.expansionSO == null || ex.expansionSO.title == null) continue;
                string title = ex.expansionSO.title;
                bool barn = title.StartsWith("barn", StringComparison.Ordinal);
                bool greenhouse = title.StartsWith("greenhouse", StringComparison.Ordinal);
                if (!barn && !greenhouse && !title.StartsWith("farm", StringComparison.Ordinal)) continue;
                Bounds b;
                if (!TryGetBounds(ex.gameObjectsToEnable, out b)) continue;
                AreaDef a;
                if (byId.TryGetValue(ex.expansionSO.id, out a))
                {
                    b.Encapsulate(a.min);
                    b.Encapsulate(a.max);
                }
                else
                {
                    a = new AreaDef
                    {
                        areaId = ex.expansionSO.id,
                        kind = barn ? WorkerKind.Feeder : WorkerKind.Grower,
                        expansion = ex.expansionSO,
                        isGreenhouse = greenhouse
                    };
                    byId[a.areaId] = a;
                    (barn ? feeder : grower).Add(a);
                }
                a.center = b.center;
                a.min = b.min;
                a.max = b.max;
            }
            feeder.Sort((x, y) => x.areaId.CompareTo(y.areaId));
            grower.Sort((x, y) => x.areaId.CompareTo(y.areaId));
            // Levels count up by id within barns, farms and greenhouses separately.
            int barnLv = 0, farmLv = 0, greenLv = 0;
            for (int i = 0; i < feeder.Count; i++)
            {
                feeder[i].label = ModLoc.F("area.barn", ++barnLv);
            }
            for (int i = 0; i < grower.Count; i++)
            {
                grower[i].label = grower[i].isGreenhouse ? ModLoc.F("area.greenhouse", ++greenLv) : ModLoc.F("area.farm", ++farmLv);
            }
            AddBase(feeder, "Barn", WorkerKind.Feeder, BaseBarnId, exps);
            AddBase(grower, "Farm", WorkerKind.Grower, BaseFarmId, exps);
            _areas[WorkerKind.Feeder] = feeder;
            _areas[WorkerKind.Grower] = grower;
            _emptyRetryAt = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// The always-unlocked area of a zone root: its active renderers that no expansion
        /// switches on. Nothing is added when the root is missing or has no such renderer.
        /// </summary>
        private static void AddBase(List<AreaDef> list, string rootName, WorkerKind kind, long id, Expansion[] exps)
        {
            GameObject root = GameObject.Find(rootName);
            if (root == null)
            {
                return;
            }
            Renderer[] rs = root.GetComponentsInChildren<Renderer>();
            bool has = false;
            Bounds b = new Bounds();
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null || IsExpansionContent(rs[i].transform, exps)) continue;
                if (!has) { b = rs[i].bounds; has = true; }
                else b.Encapsulate(rs[i].bounds);
            }
            if (!has)
            {
                return;
            }
            list.Insert(0, new AreaDef
            {
                areaId = id,
                label = ModLoc.T("area.base"),
                kind = kind,
                baseUnlocked = true,
                isBase = true,
                center = b.center,
                min = b.min,
                max = b.max
            });
        }

        private static bool IsExpansionContent(Transform t, Expansion[] exps)
        {
            for (int i = 0; i < exps.Length; i++)
            {
                if (exps[i] == null || exps[i].gameObjectsToEnable == null) continue;
                foreach (GameObject go in exps[i].gameObjectsToEnable)
                {
                    if (go != null && (t == go.transform || t.IsChildOf(go.transform))) return true;
                }
            }
            return false;
        }

        /// <summary>Box around every renderer under the objects, inactive ones included.</summary>
        private static bool TryGetBounds(List<GameObject> objects, out Bounds bounds)
        {
            bounds = new Bounds();
            bool has = false;
            if (objects == null)
            {
                return false;
            }
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] == null) continue;
                Renderer[] rs = objects[i].GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < rs.Length; j++)
                {
                    if (rs[j] == null) continue;
                    if (!has) { bounds = rs[j].bounds; has = true; }
                    else bounds.Encapsulate(rs[j].bounds);
                }
            }
            return has;
        }

        /// <summary>
        /// Tests x and z only, with the bounds grown by margin on every side; height is ignored.
        /// </summary>
        public static bool Contains(AreaDef area, Vector3 pos, float margin)
        {
            return area != null
                && pos.x >= area.min.x - margin && pos.x <= area.max.x + margin
                && pos.z >= area.min.z - margin && pos.z <= area.max.z + margin;
        }

        /// <summary>Animals may stand a little past the floor's edge; plots sit on it.</summary>
        private static float MarginFor(WorkerKind kind)
        {
            return kind == WorkerKind.Feeder ? 1.5f : 0.1f;
        }

        /// <summary>The first area of the kind containing pos, or null.</summary>
        public static AreaDef FindAreaAt(WorkerKind kind, Vector3 pos)
        {
            List<AreaDef> areas = GetAreas(kind);
            for (int i = 0; i < areas.Count; i++)
            {
                if (Contains(areas[i], pos, MarginFor(kind))) return areas[i];
            }
            return null;
        }

        /// <summary>
        /// The unlocked area with the most assigned items, the first one on ties. With requireField
        /// only areas that have assignments count.
        /// </summary>
        public static AreaDef GetPreferredArea(WorkerKind kind, bool requireField)
        {
            GameManager gm = GameManager.Instance;
            List<AreaDef> areas = GetAreas(kind);
            AreaDef best = null;
            int bestCount = -1;
            for (int i = 0; i < areas.Count; i++)
            {
                AreaDef a = areas[i];
                if (a == null || !a.IsUnlocked(gm)) continue;
                int n = TotalCount(kind, a.areaId);
                if (requireField && n <= 0) continue;
                if (n > bestCount)
                {
                    best = a;
                    bestCount = n;
                }
            }
            return best;
        }

        /// <summary>The navmesh point nearest the area's centre, searched up to 10 m past its corners.</summary>
        public static bool TryGetNavPoint(AreaDef area, out Vector3 point)
        {
            point = Vector3.zero;
            if (area == null)
            {
                return false;
            }
            float radius = area.Size.magnitude * 0.5f + 10f;
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(area.center, out hit, radius, NavMesh.AllAreas))
            {
                return false;
            }
            point = hit.position;
            return true;
        }

        // ------------------------------------------------------------------ animal cells

        /// <summary>Whole 1 m cells that fit in the area's ground footprint.</summary>
        public static int AreaCells(AreaDef area)
        {
            if (area == null)
            {
                return 0;
            }
            return Mathf.Max(0, Mathf.FloorToInt(area.Size.x / CellSize)) * Mathf.Max(0, Mathf.FloorToInt(area.Size.y / CellSize));
        }

        /// <summary>Cells covered by the species' footprint, rounded up; 1 when it can't be read.</summary>
        public static int AnimalCells(AnimalSO so)
        {
            AnimalFootprint fp = AnimalLayout.GetFootprint(so);
            if (!fp.ok)
            {
                return 1;
            }
            return Mathf.Max(1, Mathf.CeilToInt(fp.size.x / CellSize) * Mathf.CeilToInt(fp.size.z / CellSize));
        }

        /// <summary>Cells the area's assigned animals need; items that are not animals are skipped.</summary>
        public static int UsedAnimalCells(AreaDef area, GameManager gm)
        {
            if (area == null || gm == null)
            {
                return 0;
            }
            int used = 0;
            List<SpeciesEntry> list = GetAssignments(WorkerKind.Feeder, area.areaId);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == null || list[i].count <= 0) continue;
                AnimalSO so = gm.GetItemById(list[i].itemId) as AnimalSO;
                if (so == null) continue;
                used += list[i].count * AnimalCells(so);
            }
            return used;
        }

        /// <summary>The species' footprint size, centre offset and placement mask from AnimalLayout.</summary>
        public static bool TryGetAnimalFootprint(AnimalSO so, out Vector3 size, out Vector3 centerOffset, out LayerMask mask)
        {
            AnimalFootprint fp = AnimalLayout.GetFootprint(so);
            size = fp.size;
            centerOffset = fp.centerOffset;
            mask = fp.placementMask;
            return fp.ok;
        }

        /// <summary>A free spot for one animal in the area, clear of the animals already there.</summary>
        public static bool TryFindFreeAnimalSpot(AreaDef area, AnimalSO so, out Vector3 spot)
        {
            float yaw;
            return AnimalLayout.TryFindDenseSpot(area, so, out spot, out yaw);
        }
    }
}
