/*
 * Works out where farm animals can stand inside feeder areas and moves them there. Each species'
 * footprint is read from the blueprint trigger box on its prefab and cached by item id. A Solver
 * holds a bounding rectangle and a growing list of occupied XZ rectangles. Each TryPlace call
 * tries four yaws and picks the free spot with the smallest z, then the smallest x, so repeated
 * calls pack animals row by row. Status methods seed a solver with the animals already present,
 * then plan only the missing animals, largest footprint first. TryRelayoutBarn starts from an
 * empty solver, turns off the animals' colliders, plans a spot for every animal, then moves each
 * one that fits.
 */
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.AI;

namespace OldMarketAutomation
{
    public static class AnimalLayout
    {
        /// <summary>
        /// Minimum clearance, in world units, kept between any two occupied rectangles; every
        /// solver built in this class uses it.
        /// </summary>
        public const float DefaultGap = 0.02f;
        /// <summary>
        /// Distance kept between a footprint and the solver's outer bounds, on both sides of each
        /// axis.
        /// </summary>
        public const float BoundaryInset = 0.02f;

        /// <summary>
        /// Footprints keyed by AnimalSO id and filled lazily by GetFootprint. Failed reads are
        /// stored too, so a prefab without a usable box is inspected only once until ClearCache
        /// runs.
        /// </summary>
        private static readonly Dictionary<long, AnimalFootprint> _cache = new Dictionary<long, AnimalFootprint>();
        /// <summary>
        /// Reflection handle to the non-public instance field animalSO on BlockAnimal; it is null
        /// when the field cannot be found, and GetAnimalSo then returns null for every animal.
        /// </summary>
        private static readonly FieldInfo AnimalSoField = typeof(BlockAnimal).GetField("animalSO", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Returns the species asset behind an animal. A null animal, a missing field handle or any
        /// exception while reading all give null, and every caller skips such animals.
        /// </summary>
        public static AnimalSO GetAnimalSo(BlockAnimal b)
        {
            try
            {
                return b != null && AnimalSoField != null ? AnimalSoField.GetValue(b) as AnimalSO : null;
            }
            catch
            {
                return null;
            }
        }

        public static void ClearCache()
        {
            // After this, every later GetFootprint call re-reads its prefab.
            _cache.Clear();
        }

        /// <summary>
        /// Derives a species' horizontal footprint from the BoxCollider that its prefab's Block
        /// exposes as blueprintTrigger. A null species returns a default footprint with ok false
        /// and is not cached.
        /// </summary>
        public static AnimalFootprint GetFootprint(AnimalSO so)
        {
            if (so == null)
            {
                return new AnimalFootprint();
            }
            AnimalFootprint hit;
            if (_cache.TryGetValue(so.id, out hit))
            {
                return hit;
            }

            AnimalFootprint fp = new AnimalFootprint();
            try
            {
                // The placement mask is stored even when no box is found, but nothing reads it
                // unless ok is true.
                fp.placementMask = so.placementLayerMask;
                if (so.prefab != null)
                {
                    // Looks on the prefab root first, then in its children, including inactive
                    // ones.
                    Block block = so.prefab.GetComponent<Block>();
                    if (block == null)
                    {
                        block = so.prefab.GetComponentInChildren<Block>(true);
                    }
                    if (block != null && block.blueprintTrigger != null)
                    {
                        BoxCollider bc = block.blueprintTrigger;
                        // The size includes the trigger's full lossy scale. For example, collider
                        // size (1, 1, 2) with lossyScale (0.5, 1, 0.5) gives (0.5, 1, 1).
                        fp.size = Vector3.Scale(bc.size, bc.transform.lossyScale);
                        // The box center goes to world space and back into the root's local space,
                        // then is scaled by the root's localScale. This gives an offset from the
                        // root pivot that callers rotate by an instance's rotation.
                        Vector3 worldCenter = bc.transform.TransformPoint(bc.center);
                        Vector3 rootLocal = so.prefab.transform.InverseTransformPoint(worldCenter);
                        fp.centerOffset = Vector3.Scale(rootLocal, so.prefab.transform.localScale);
                        // This is the trigger's rotation relative to the prefab root, so an
                        // instance rotation times localRot gives the box's world rotation.
                        fp.localRot = Quaternion.Inverse(so.prefab.transform.rotation) * bc.transform.rotation;
                        // A footprint narrower than 0.01 in x or z is treated as unreadable.
                        fp.ok = fp.size.x > 0.01f && fp.size.z > 0.01f;
                    }
                }
            }
            catch
            {
                // Any exception leaves ok false, and the partly filled footprint is still cached
                // below.
                fp.ok = false;
            }

            // Stored whether or not ok is set, which is why failures are not retried.
            _cache[so.id] = fp;
            return fp;
        }

        /// <summary>
        /// Sort key for the largest-first ordering: the x times z area of the unrotated footprint.
        /// For example, 0.5 by 1.2 gives 0.6.
        /// </summary>
        public static float FootprintArea(AnimalSO so)
        {
            AnimalFootprint fp = GetFootprint(so);
            if (!fp.ok)
            {
                return 1f; // 无法读取的动物会保守地放置在后面。
            }
            return fp.size.x * fp.size.z;
        }

        /// <summary>
        /// Gives the half-widths along world X and Z of a box with half sizes half, rotated by
        /// worldRot. Each rotated local axis adds its absolute X and Z components. For example, yaw
        /// 90 with half (0.5, 0.3, 1) and no tilt gives hx 1 and hz 0.5.
        /// </summary>
        private static void HalfExtents(Quaternion worldRot, Vector3 half, out float hx, out float hz)
        {
            Vector3 x = worldRot * new Vector3(half.x, 0f, 0f);
            Vector3 y = worldRot * new Vector3(0f, half.y, 0f);
            Vector3 z = worldRot * new Vector3(0f, 0f, half.z);
            hx = Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x);
            hz = Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z);
        }

        /// <summary>
        /// World-space, axis-aligned XZ rectangle taken by one animal. itemId records the species,
        /// but the overlap test never reads it.
        /// </summary>
        private sealed class Box
        {
            public float minX, maxX, minZ, maxZ;
            public long itemId;
        }

        /// <summary>
        /// Builds the occupied rectangle of an animal already in the world from its transform and
        /// its cached footprint. It returns false when the species or the footprint can't be read,
        /// and callers then leave that animal out of the occupied list.
        /// </summary>
        private static bool MakeExistingBox(BlockAnimal an, out Box box, out AnimalSO so)
        {
            box = null;
            so = GetAnimalSo(an);
            if (so == null)
            {
                return false;
            }
            AnimalFootprint fp = GetFootprint(so);
            if (!fp.ok)
            {
                return false;
            }
            Transform t = an.transform;
            // These are the same rotation and offset steps TryPlace uses, so existing and planned
            // rectangles are computed the same way.
            Quaternion wR = t.rotation * fp.localRot;
            Vector3 wC = t.position + t.rotation * fp.centerOffset;
            float hx, hz;
            HalfExtents(wR, fp.size * 0.5f, out hx, out hz);
            box = new Box
            {
                minX = wC.x - hx, maxX = wC.x + hx,
                minZ = wC.z - hz, maxZ = wC.z + hz,
                itemId = so.id
            };
            return true;
        }

        // --- 求解器 -------------------------------------------------------

        private class Solver
        {
            /// <summary>
            /// Bounds that footprint rectangles must stay inside, after the inset. topY sets where
            /// floor rays start: 2 units above it.
            /// </summary>
            public float minX, maxX, minZ, maxZ, topY;
            /// <summary>
            /// Occupied rectangles. The list grows by one on each successful TryPlace, and callers
            /// outside the class also add existing animals to it.
            /// </summary>
            public List<Box> boxes = new List<Box>();
            /// <summary>
            /// Layers that CheckBox treats as solid: every layer except the inventory's
            /// blockIgnoredLayerMask, or all layers when no inventory is given.
            /// </summary>
            public int solidMask;
            public float gap;

            public Solver(float minX, float maxX, float minZ, float maxZ, float topY, PlayerInventory inv, float gap)
            {
                this.minX = minX; this.maxX = maxX;
                this.minZ = minZ; this.maxZ = maxZ;
                this.topY = topY;
                this.gap = gap;
                this.solidMask = inv != null ? ~inv.blockIgnoredLayerMask.value : ~0;
            }

            /// <summary>
            /// Finds one spot for one animal of the species and commits it. Candidate centers come
            /// from the bounds edges, from positions flush against each occupied rectangle on
            /// either side at the gap distance, and from an even grid. A candidate is kept only if
            /// it clears the rectangles, has floor under its pivot and all four corners, and
            /// touches no solid collider.
            /// </summary>
            public bool TryPlace(AnimalSO so, out AnimalPlacement placement)
            {
                placement = new AnimalPlacement();
                if (so == null)
                {
                    return false;
                }
                AnimalFootprint fp = GetFootprint(so);
                if (!fp.ok)
                {
                    return false;
                }

                int floorMask = fp.placementMask.value;
                Vector3 half = fp.size * 0.5f;

                // bestZ and bestX carry across rotations. A later yaw wins only with a strictly
                // smaller z, or an equal z and a smaller x; a full tie keeps the earlier yaw.
                float bestZ = float.MaxValue, bestX = float.MaxValue;
                float foundHx = 0f, foundHz = 0f;
                bool found = false;

                for (int ri = 0; ri < 4; ri++)
                {
                    float yaw = ri * 90f;
                    Quaternion r = Quaternion.Euler(0f, yaw, 0f);
                    // wR is the footprint's world rotation at this yaw. wCenter is the rotated
                    // offset from the pivot to the box center. cx and cz below are box centers,
                    // and the pivot is the center minus wCenter.
                    Quaternion wR = r * fp.localRot;
                    Vector3 wCenter = r * fp.centerOffset;
                    float hx, hz;
                    HalfExtents(wR, half, out hx, out hz);

                    // Range allowed for the box center. For example, bounds 0 to 4 with hx 0.5
                    // allow a center x from 0.52 to 3.48.
                    float minCx = minX + BoundaryInset + hx;
                    float maxCx = maxX - BoundaryInset - hx;
                    float minCz = minZ + BoundaryInset + hz;
                    float maxCz = maxZ - BoundaryInset - hz;
                    // The footprint does not fit inside the bounds at this yaw.
                    if (minCx > maxCx || minCz > maxCz)
                    {
                        continue;
                    }

                    // Candidate values are collected for each axis on its own; the nested loops
                    // below try every x with every z.
                    List<float> xs = new List<float> { minCx, maxCx };
                    List<float> zs = new List<float> { minCz, maxCz };
                    foreach (Box b in boxes)
                    {
                        // These values put the new rectangle exactly one gap away from an existing
                        // one, on its left or right (or in front or behind, for z). OverlapsAny
                        // accepts that distance.
                        xs.Add(b.minX - gap - hx);
                        xs.Add(b.maxX + gap + hx);
                        zs.Add(b.minZ - gap - hz);
                        zs.Add(b.maxZ + gap + hz);
                    }
                    // 除了贴边的候选位置外，再加入均匀网格候选点，便于填充零散空隙。
                    int stepsX = Mathf.Clamp(Mathf.CeilToInt((maxCx - minCx) / 0.2f), 0, 60);
                    // The step count aims for about 0.2 spacing and is capped at 60 here and at 90
                    // for z. For example, a span of 2.96 gives 15 steps about 0.197 apart. Only
                    // the interior points k = 1 to 14 are added, because both ends are already in
                    // the list.
                    for (int k = 1; k < stepsX; k++)
                    {
                        xs.Add(minCx + (maxCx - minCx) * k / stepsX);
                    }
                    int stepsZ = Mathf.Clamp(Mathf.CeilToInt((maxCz - minCz) / 0.2f), 0, 90);
                    for (int k = 1; k < stepsZ; k++)
                    {
                        zs.Add(minCz + (maxCz - minCz) * k / stepsZ);
                    }
                    // After this, each list is in range, sorted ascending and free of near
                    // duplicates, which the early breaks below depend on.
                    FilterSort(xs, minCx, maxCx);
                    FilterSort(zs, minCz, maxCz);

                    // World-space half-axes of the footprint's X and Z sides. The four sign
                    // combinations reach its corners.
                    Vector3 ex = wR * new Vector3(fp.size.x * 0.5f, 0f, 0f);
                    Vector3 ez = wR * new Vector3(0f, 0f, fp.size.z * 0.5f);

                    bool placed = false;
                    for (int iz = 0; iz < zs.Count && !placed; iz++)
                    {
                        float cz = zs[iz];
                        // zs is sorted, so once a row lies past the best z, no later row can win.
                        if (cz > bestZ + 0.0001f)
                        {
                            break;
                        }
                        for (int ix = 0; ix < xs.Count; ix++)
                        {
                            float cx = xs[ix];
                            // In the best row, only an x smaller than bestX can improve on it, and
                            // xs is sorted, so the scan stops.
                            if (cz > bestZ + 0.0001f || (Mathf.Abs(cz - bestZ) <= 0.0001f && cx >= bestX - 0.0001f))
                            {
                                break;
                            }
                            // The cheap rectangle test runs before any raycast.
                            if (OverlapsAny(cx, cz, hx, hz))
                            {
                                continue;
                            }

                            // Turns the box center back into the pivot position, which is where
                            // the floor ray is cast.
                            float gx = cx - wCenter.x;
                            float gz = cz - wCenter.z;
                            RaycastHit hit;
                            // Casts down from 2 units above topY, reaching 14 units, on the
                            // species' placement layers and ignoring triggers. No hit means there
                            // is no usable floor under the pivot.
                            if (!Physics.Raycast(new Vector3(gx, topY + 2f, gz), Vector3.down, out hit, 14f, floorMask, QueryTriggerInteraction.Ignore))
                            {
                                continue;
                            }
                            float hitY = hit.point.y;

                            // Each corner must also hit floor within 0.5 of the pivot's hit
                            // height. This rejects spots that hang over an edge or span a step.
                            bool edgesOk = true;
                            for (int sx = -1; sx <= 1 && edgesOk; sx += 2)
                            {
                                for (int sz = -1; sz <= 1; sz += 2)
                                {
                                    float cornerX = cx + ex.x * sx + ez.x * sz;
                                    float cornerZ = cz + ex.z * sx + ez.z * sz;
                                    RaycastHit eh;
                                    if (!Physics.Raycast(new Vector3(cornerX, topY + 2f, cornerZ), Vector3.down, out eh, 14f, floorMask, QueryTriggerInteraction.Ignore)
                                        || Mathf.Abs(eh.point.y - hitY) > 0.5f)
                                    {
                                        edgesOk = false;
                                        break;
                                    }
                                }
                            }
                            if (!edgesOk)
                            {
                                continue;
                            }

                            // Tests the whole oriented box at its final height, with its center at
                            // hitY + wCenter.y. Any solid collider, triggers included, rejects the
                            // spot.
                            if (Physics.CheckBox(new Vector3(cx, hitY + wCenter.y, cz), half, wR, solidMask, QueryTriggerInteraction.Collide))
                            {
                                continue;
                            }

                            // Setting placed stops the z loop, and this break ends the x loop, so
                            // the search moves on to the next yaw, which can only beat this spot.
                            bestZ = cz; bestX = cx; foundHx = hx; foundHz = hz; found = true;
                            placed = true;
                            // position is the pivot on the floor; the min and max values describe
                            // the center-based rectangle.
                            placement = new AnimalPlacement
                            {
                                position = new Vector3(gx, hitY, gz),
                                yaw = yaw,
                                size = fp.size,
                                itemId = so.id,
                                // 记录与已放置动物相同方式计算的包围盒。
                                minX = cx - hx, maxX = cx + hx,
                                minZ = cz - hz, maxZ = cz + hz
                            };
                            break;
                        }
                    }
                }

                // Only the winning rectangle across all yaws is committed, so the next call avoids
                // it.
                if (found)
                {
                    boxes.Add(new Box
                    {
                        minX = bestX - foundHx, maxX = bestX + foundHx,
                        minZ = bestZ - foundHz, maxZ = bestZ + foundHz,
                        itemId = so.id
                    });
                }
                return found;
            }

            /// <summary>
            /// Overlap test with each occupied rectangle grown by the gap, using strict
            /// comparisons. For example, an occupied maxX of 1 with gap 0.02 and a candidate min of
            /// 1.02 gives 1.02 &lt; 1.02, which is false, so there is no overlap.
            /// </summary>
            private bool OverlapsAny(float cx, float cz, float hx, float hz)
            {
                float bxMin = cx - hx, bxMax = cx + hx;
                float bzMin = cz - hz, bzMax = cz + hz;
                for (int i = 0; i < boxes.Count; i++)
                {
                    Box b = boxes[i];
                    if (bxMin < b.maxX + gap && bxMax > b.minX - gap && bzMin < b.maxZ + gap && bzMax > b.minZ - gap)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Removes values outside min to max (allowing 0.0001 slack), sorts the rest, then
            /// drops any value within 0.001 of its neighbor. Walking backwards means a removal
            /// never shifts the indices still to be visited.
            /// </summary>
            private static void FilterSort(List<float> values, float min, float max)
            {
                for (int i = values.Count - 1; i >= 0; i--)
                {
                    if (values[i] < min - 0.0001f || values[i] > max + 0.0001f)
                    {
                        values.RemoveAt(i);
                    }
                }
                values.Sort();
                for (int i = values.Count - 1; i > 0; i--)
                {
                    if (Mathf.Abs(values[i] - values[i - 1]) < 0.001f)
                    {
                        values.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a solver over one area's bounds, with topY taken from area.max.y. When seeded, it
        /// receives a rectangle for every animal found, not just those inside the area. It returns
        /// null when there is no area or no PlayerInventory.
        /// </summary>
        private static Solver BuildSolver(AreaDef area, bool includeExisting, out PlayerInventory inv)
        {
            inv = UnityEngine.Object.FindObjectOfType<PlayerInventory>();
            if (area == null || inv == null)
            {
                return null;
            }
            Solver s = new Solver(area.min.x, area.max.x, area.min.z, area.max.z, area.max.y, inv, DefaultGap);
            if (includeExisting)
            {
                AddExistingBoxes(s, null);
            }
            return s;
        }

        /// <summary>
        /// Works like BuildSolver but over the domain's merged bounds. Seeding is limited to
        /// animals whose position lies in the domain, and an invalid domain gives null.
        /// </summary>
        private static Solver BuildDomainSolver(BarnDomain domain, bool includeExisting, out PlayerInventory inv)
        {
            inv = UnityEngine.Object.FindObjectOfType<PlayerInventory>();
            if (domain == null || !domain.valid || inv == null)
            {
                return null;
            }
            Solver s = new Solver(domain.minX, domain.maxX, domain.minZ, domain.maxZ, domain.topY, inv, DefaultGap);
            if (includeExisting)
            {
                AddExistingBoxes(s, domain);
            }
            return s;
        }

        private static void AddExistingBoxes(Solver solver, BarnDomain domain)
        {
            // Animals whose footprint can't be read are skipped, so they take up no space in the
            // solver.
            BlockAnimal[] existing = WorldScan.Find<BlockAnimal>(1.5f);
            for (int i = 0; i < existing.Length; i++)
            {
                BlockAnimal an = existing[i];
                if (an == null)
                {
                    continue;
                }
                if (domain != null && !InDomain(domain, an.transform.position))
                {
                    continue;
                }
                Box b;
                AnimalSO so;
                if (MakeExistingBox(an, out b, out so))
                {
                    solver.boxes.Add(b);
                }
            }
        }

        // ------------------------------------------------------------------
        // 畜棚域 = 所有已解锁投喂区域合并后的包围范围，作为一个畜棚处理。
        // ------------------------------------------------------------------

        public static bool TryGetBarnDomain(GameManager gm, out BarnDomain domain)
        {
            // Merges every unlocked feeder area into one bounding rectangle, with topY set to the
            // highest max.y. For example, areas spanning x 0 to 4 and 6 to 10 give minX 0 and maxX
            // 10, which includes the strip between them. Returns false, with valid false, when no
            // area is unlocked.
            domain = new BarnDomain();
            if (gm == null)
            {
                return false;
            }
            List<AreaDef> areas = AutomationStore.GetAreas(WorkerKind.Feeder);
            if (areas == null)
            {
                return false;
            }
            bool any = false;
            for (int i = 0; i < areas.Count; i++)
            {
                AreaDef a = areas[i];
                if (a == null || !a.IsUnlocked(gm))
                {
                    continue;
                }
                domain.areas.Add(a);
                if (!any)
                {
                    domain.minX = a.min.x; domain.maxX = a.max.x;
                    domain.minZ = a.min.z; domain.maxZ = a.max.z;
                    domain.topY = a.max.y;
                    any = true;
                }
                else
                {
                    domain.minX = Mathf.Min(domain.minX, a.min.x);
                    domain.maxX = Mathf.Max(domain.maxX, a.max.x);
                    domain.minZ = Mathf.Min(domain.minZ, a.min.z);
                    domain.maxZ = Mathf.Max(domain.maxZ, a.max.z);
                    domain.topY = Mathf.Max(domain.topY, a.max.y);
                }
            }
            domain.valid = any;
            if (any && domain.areas.Count > 0)
            {
                // The label is the first area's label, plus a localized suffix when more than one
                // area was merged.
                domain.label = domain.areas[0].label + (domain.areas.Count > 1 ? ModLoc.T("suffix.etc") : "");
            }
            return any;
        }

        /// <summary>
        /// Tests only x and z, with 0.02 slack; height is ignored. An invalid or null domain
        /// contains nothing.
        /// </summary>
        public static bool InDomain(BarnDomain domain, Vector3 pos)
        {
            if (domain == null || !domain.valid)
            {
                return false;
            }
            const float slack = 0.02f;
            return pos.x >= domain.minX - slack && pos.x <= domain.maxX + slack
                && pos.z >= domain.minZ - slack && pos.z <= domain.maxZ + slack;
        }

        // 畜棚域内所有现有动物的摆放信息。
        public static List<AnimalPlacement> GetExistingBarnPlacements(GameManager gm)
        {
            // Reports the animals already in the barn as placements. Position and yaw come from
            // each transform, and the rectangle comes from MakeExistingBox. Animals with an
            // unreadable footprint are left out, and a null GameManager or missing domain gives an
            // empty list.
            List<AnimalPlacement> list = new List<AnimalPlacement>();
            if (gm == null)
            {
                return list;
            }
            BarnDomain domain;
            if (!TryGetBarnDomain(gm, out domain))
            {
                return list;
            }
            BlockAnimal[] existing = WorldScan.Find<BlockAnimal>(1.5f);
            for (int i = 0; i < existing.Length; i++)
            {
                BlockAnimal an = existing[i];
                if (an == null || !InDomain(domain, an.transform.position))
                {
                    continue;
                }
                Box b;
                AnimalSO so;
                if (!MakeExistingBox(an, out b, out so))
                {
                    continue;
                }
                AnimalFootprint fp = GetFootprint(so);
                list.Add(new AnimalPlacement
                {
                    position = an.transform.position,
                    yaw = an.transform.eulerAngles.y,
                    size = fp.size,
                    itemId = so.id,
                    minX = b.minX, maxX = b.maxX,
                    minZ = b.minZ, maxZ = b.maxZ
                });
            }
            return list;
        }

        // 所有已配置物种的目标数量，合并到所有被分配为畜棚类型区域中。
        public static Dictionary<long, int> GetBarnTargets(GameManager gm)
        {
            // Adds up the configured counts per species across unlocked feeder areas, skipping
            // counts of zero or less and items that aren't AnimalSO. For example, two areas each
            // asking for 3 of the same id give 6.
            Dictionary<long, int> targets = new Dictionary<long, int>();
            if (gm == null)
            {
                return targets;
            }
            List<AreaDef> areas = AutomationStore.GetAreas(WorkerKind.Feeder);
            if (areas == null)
            {
                return targets;
            }
            for (int i = 0; i < areas.Count; i++)
            {
                AreaDef a = areas[i];
                if (a == null || !a.IsUnlocked(gm))
                {
                    continue;
                }
                List<SpeciesEntry> list = AutomationStore.GetAssignments(WorkerKind.Feeder, a.areaId);
                if (list == null)
                {
                    continue;
                }
                for (int j = 0; j < list.Count; j++)
                {
                    SpeciesEntry e = list[j];
                    if (e == null || e.count <= 0)
                    {
                        continue;
                    }
                    ItemSO item = gm.GetItemById(e.itemId);
                    if (!(item is AnimalSO))
                    {
                        continue;
                    }
                    int cur;
                    targets.TryGetValue(e.itemId, out cur);
                    targets[e.itemId] = cur + e.count;
                }
            }
            return targets;
        }


        // 畜棚域内实际存在的某个物种的动物（或提供 null 则为任意动物）。
        public static int CountExistingInDomain(BarnDomain domain, AnimalSO species)
        {
            // When species is null, every non-null animal in the domain counts, even one whose
            // species can't be read. Otherwise the species asset must match by reference.
            int c = 0;
            if (domain == null || !domain.valid)
            {
                return 0;
            }
            BlockAnimal[] existing = WorldScan.Find<BlockAnimal>(1.5f);
            for (int i = 0; i < existing.Length; i++)
            {
                BlockAnimal an = existing[i];
                if (an == null)
                {
                    continue;
                }
                if (species != null && GetAnimalSo(an) != species)
                {
                    continue;
                }
                if (!InDomain(domain, an.transform.position))
                {
                    continue;
                }
                c++;
            }
            return c;
        }

        // 为 1 只所请求物种的动物找到一个空间——避开所有现有畜棚动物，
        // 并尝试四个朝向。未找到则返回 false。
        public static bool TryFindDenseSpot(BarnDomain domain, AnimalSO so, out Vector3 position, out float yaw)
        {
            // Seeds a new solver with the animals in the domain and takes its first placement. The
            // solver is discarded afterwards, so two calls with no animal added in between return
            // the same spot.
            position = Vector3.zero;
            yaw = 0f;
            if (domain == null || !domain.valid || so == null)
            {
                return false;
            }
            PlayerInventory inv;
            Solver s = BuildDomainSolver(domain, true, out inv);
            if (s == null)
            {
                return false;
            }
            AnimalPlacement placement;
            if (!s.TryPlace(so, out placement))
            {
                return false;
            }
            position = placement.position;
            yaw = placement.yaw;
            return true;
        }

        /// <summary>
        /// Area version. As BuildSolver does, it seeds the solver with every animal found.
        /// </summary>
        public static bool TryFindDenseSpot(AreaDef area, AnimalSO so, out Vector3 position, out float yaw)
        {
            position = Vector3.zero;
            yaw = 0f;
            if (area == null || so == null)
            {
                return false;
            }
            PlayerInventory inv;
            Solver s = BuildSolver(area, true, out inv);
            if (s == null)
            {
                return false;
            }
            AnimalPlacement placement;
            if (!s.TryPlace(so, out placement))
            {
                return false;
            }
            position = placement.position;
            yaw = placement.yaw;
            return true;
        }

        // 整个畜棚当前目标与现有动物的匹配情况。只规划缺失的差量，
        // 已经存在的动物保持在原位。
        public static BarnStatus GetBarnStatus(GameManager gm)
        {
            // Each early return hands back the status with its remaining fields at their defaults.
            BarnStatus status = new BarnStatus();
            if (gm == null)
            {
                return status;
            }
            Dictionary<long, int> targets = GetBarnTargets(gm);
            if (targets.Count == 0)
            {
                return status;
            }
            BarnDomain domain;
            if (!TryGetBarnDomain(gm, out domain))
            {
                return status;
            }

            foreach (KeyValuePair<long, int> kv in targets)
            {
                status.configuredBySpecies[kv.Key] = kv.Value;
                status.configured += kv.Value;
            }
            // GetBarnTargets keeps only positive counts, so this is true whenever there is at
            // least one target.
            status.hasAssignments = status.configured > 0;
            if (!status.hasAssignments)
            {
                return status;
            }

            PlayerInventory inv;
            Solver solver = BuildDomainSolver(domain, true, out inv);
            if (solver == null)
            {
                return status;
            }

            // Counts every readable animal in the domain, including species that have no target.
            // Such animals raise existingTotal but never add to satisfied.
            BlockAnimal[] existing = WorldScan.Find<BlockAnimal>(1.5f);
            for (int i = 0; i < existing.Length; i++)
            {
                BlockAnimal an = existing[i];
                if (an == null)
                {
                    continue;
                }
                AnimalSO so = GetAnimalSo(an);
                if (so == null)
                {
                    continue;
                }
                if (!InDomain(domain, an.transform.position))
                {
                    continue;
                }
                status.existingTotal++;
                int c;
                status.existingBySpecies.TryGetValue(so.id, out c);
                status.existingBySpecies[so.id] = c + 1;
            }

            List<KeyValuePair<long, int>> ordered =
                new List<KeyValuePair<long, int>>(status.configuredBySpecies);
            // Sorts largest footprint first. Each comparison looks the items up again, but
            // FootprintArea answers from the cache after the first read.
            ordered.Sort((a, b) =>
            {
                float aa = FootprintArea(gm.GetItemById(a.Key) as AnimalSO);
                float ba = FootprintArea(gm.GetItemById(b.Key) as AnimalSO);
                return ba.CompareTo(aa); // 最大的优先
            });

            for (int i = 0; i < ordered.Count; i++)
            {
                long itemId = ordered[i].Key;
                int target = ordered[i].Value;
                AnimalSO so = gm.GetItemById(itemId) as AnimalSO;
                if (so == null)
                {
                    continue;
                }
                int exist;
                status.existingBySpecies.TryGetValue(itemId, out exist);
                // For example, target 5 with 2 existing gives need 3. If the solver fits 2, then
                // missing is 1 and satisfied grows by min(5, 2) + 2 = 4. Animals beyond the target
                // count only up to the target.
                int need = Mathf.Max(0, target - exist);
                int placedCount = 0;
                for (int p = 0; p < need; p++)
                {
                    AnimalPlacement placement;
                    if (!solver.TryPlace(so, out placement))
                    {
                        break;
                    }
                    placedCount++;
                    // Each planned placement is also a rectangle inside the solver, so later,
                    // smaller species pack around it.
                    status.planned.Add(placement);
                }
                int missing = need - placedCount;
                status.satisfied += Mathf.Min(target, exist) + placedCount;
                if (missing > 0)
                {
                    status.missingBySpecies[itemId] = missing;
                    status.missingTotal += missing;
                }
            }

            // Set whenever at least one configured animal could not be planned.
            status.over = status.missingTotal > 0;
            return status;
        }

        public static AnimalConfigStatus GetStatus(AreaDef area, GameManager gm)
        {
            // Same steps as GetBarnStatus, but for one area's assignments. Presence is decided by
            // AutomationStore.Contains instead of the domain rectangle, and the solver is seeded
            // with every animal found.
            AnimalConfigStatus status = new AnimalConfigStatus();
            if (area == null || gm == null)
            {
                return status;
            }
            List<SpeciesEntry> assigned = AutomationStore.GetAssignments(WorkerKind.Feeder, area.areaId);
            if (assigned == null || assigned.Count == 0)
            {
                return status;
            }

            // Keeps only entries with a positive count whose item is an AnimalSO, so the planning
            // loop below never meets a null species.
            List<SpeciesEntry> entries = new List<SpeciesEntry>();
            for (int i = 0; i < assigned.Count; i++)
            {
                SpeciesEntry e = assigned[i];
                if (e == null || e.count <= 0)
                {
                    continue;
                }
                ItemSO item = gm.GetItemById(e.itemId);
                if (!(item is AnimalSO))
                {
                    continue;
                }
                entries.Add(e);
                status.configured += e.count;
                status.hasAssignments = true;
            }
            if (!status.hasAssignments)
            {
                return status;
            }

            PlayerInventory inv;
            Solver solver = BuildSolver(area, true, out inv); // 包含现有动物
            if (solver == null)
            {
                return status;
            }

            BlockAnimal[] existing = WorldScan.Find<BlockAnimal>(1.5f);
            for (int i = 0; i < existing.Length; i++)
            {
                BlockAnimal an = existing[i];
                if (an == null)
                {
                    continue;
                }
                AnimalSO so = GetAnimalSo(an);
                if (so == null)
                {
                    continue;
                }
                // In-area test goes through AutomationStore.Contains with the 1.5f argument, not
                // through InDomain.
                if (!AutomationStore.Contains(area, an.transform.position, 1.5f))
                {
                    continue;
                }
                status.existingTotal++;
                int c;
                status.existingBySpecies.TryGetValue(so.id, out c);
                status.existingBySpecies[so.id] = c + 1;
            }

            // 面积大的动物优先放置，使区域能容纳更多动物。
            entries.Sort((a, b) =>
            {
                float aa = FootprintArea(gm.GetItemById(a.itemId) as AnimalSO);
                float ba = FootprintArea(gm.GetItemById(b.itemId) as AnimalSO);
                return ba.CompareTo(aa); // 最大的优先
            });

            for (int i = 0; i < entries.Count; i++)
            {
                SpeciesEntry e = entries[i];
                AnimalSO so = gm.GetItemById(e.itemId) as AnimalSO;
                int exist;
                status.existingBySpecies.TryGetValue(e.itemId, out exist);
                int need = Mathf.Max(0, e.count - exist);
                int placedCount = 0;
                for (int p = 0; p < need; p++)
                {
                    AnimalPlacement placement;
                    if (!solver.TryPlace(so, out placement))
                    {
                        break;
                    }
                    placedCount++;
                    status.planned.Add(placement);
                }
                int missing = need - placedCount;
                status.satisfied += Mathf.Min(e.count, exist) + placedCount;
                if (missing > 0)
                {
                    status.missingBySpecies[e.itemId] = missing;
                    status.missingTotal += missing;
                }
            }

            status.over = status.missingTotal > 0;
            return status;
        }

        // 假定为单一物种，一个区域内最多有多少放置空间。
        public static int MaxSingleSpecies(AreaDef area, AnimalSO so, bool includeExisting)
        {
            // Capacity estimate: places the one species again and again in a fresh solver until it
            // fails, stopping at 100. includeExisting decides whether the current animals take up
            // space. Nothing is moved.
            if (area == null || so == null)
            {
                return 0;
            }
            PlayerInventory inv;
            Solver solver = BuildSolver(area, includeExisting, out inv);
            if (solver == null)
            {
                return 0;
            }
            int count = 0;
            for (int i = 0; i < 100; i++)
            {
                AnimalPlacement p;
                if (!solver.TryPlace(so, out p))
                {
                    break;
                }
                count++;
            }
            return count;
        }

        // 重新整理畜棚域中的全部动物，使其紧密排列（面积大的优先）。
        // 无法排入的动物保持原位并占用其位置。每只能排入的动物都会被移动。
        public static bool TryRelayoutBarn(GameManager gm, out string summary)
        {
            // Every failure path returns false with a user-facing summary, except a null
            // GameManager, which leaves the summary empty.
            summary = "";
            if (gm == null)
            {
                return false;
            }
            BarnDomain domain;
            if (!TryGetBarnDomain(gm, out domain))
            {
                summary = "没有已解锁的畜棚区域";
                return false;
            }

            // Collects the animals in the domain whose species can be read; only these are
            // rearranged.
            BlockAnimal[] all = WorldScan.Find<BlockAnimal>(1.5f);
            List<KeyValuePair<BlockAnimal, AnimalSO>> anims = new List<KeyValuePair<BlockAnimal, AnimalSO>>();
            for (int i = 0; i < all.Length; i++)
            {
                BlockAnimal an = all[i];
                if (an == null || !InDomain(domain, an.transform.position))
                {
                    continue;
                }
                AnimalSO so = GetAnimalSo(an);
                if (so == null)
                {
                    continue;
                }
                anims.Add(new KeyValuePair<BlockAnimal, AnimalSO>(an, so));
            }
            if (anims.Count == 0)
            {
                summary = "畜棚内没有动物";
                return false;
            }

            PlayerInventory inv = UnityEngine.Object.FindObjectOfType<PlayerInventory>();
            if (inv == null)
            {
                summary = "找不到 PlayerInventory";
                return false;
            }

            // Turns off every enabled collider on the animals being rearranged, so CheckBox does
            // not reject spots because of animals that are about to move. Animals whose footprint
            // can't be read never move, so their colliders stay on and keep the others clear of
            // them. Only the colliders turned off here are remembered, so the finally block
            // re-enables exactly those. SyncTransforms pushes the change to the physics scene
            // before any query runs.
            List<Collider> ignored = new List<Collider>();
            for (int i = 0; i < anims.Count; i++)
            {
                if (!GetFootprint(anims[i].Value).ok)
                {
                    continue;
                }
                Collider[] cols = anims[i].Key.GetComponentsInChildren<Collider>(true);
                for (int j = 0; j < cols.Length; j++)
                {
                    Collider c = cols[j];
                    if (c != null && c.enabled)
                    {
                        c.enabled = false;
                        ignored.Add(c);
                    }
                }
            }
            UnityEngine.Physics.SyncTransforms();

            try
            {
                // The solver starts empty, so current positions are ignored unless an animal ends
                // up with no spot.
                Solver solver = new Solver(domain.minX, domain.maxX, domain.minZ, domain.maxZ,
                    domain.topY, inv, DefaultGap);
                // 面积大的优先，使最大的动物获得更宽的连贯区域。
                anims.Sort(delegate(KeyValuePair<BlockAnimal, AnimalSO> x, KeyValuePair<BlockAnimal, AnimalSO> y)
                {
                    // Larger area sorts first.
                    return FootprintArea(y.Value).CompareTo(FootprintArea(x.Value));
                });

                List<KeyValuePair<BlockAnimal, AnimalPlacement>> plan =
                    new List<KeyValuePair<BlockAnimal, AnimalPlacement>>();
                int unplaced = 0;
                HashSet<BlockAnimal> staying = new HashSet<BlockAnimal>();
                List<Box> stayBoxes = new List<Box>();
                for (int i = 0; i < anims.Count; i++)
                {
                    if (staying.Contains(anims[i].Key))
                    {
                        continue;
                    }
                    AnimalPlacement p;
                    // Every animal is planned before any is moved, so the plan depends only on the
                    // solver's rectangles and the scene without these animals' colliders.
                    if (solver.TryPlace(anims[i].Value, out p))
                    {
                        plan.Add(new KeyValuePair<BlockAnimal, AnimalPlacement>(anims[i].Key, p));
                    }
                    else
                    {
                        // 无处可去——保持原地不动并占用其足迹，因此没有其他
                        // 动物会重叠在其上。
                        unplaced++;
                        staying.Add(anims[i].Key);
                        Box b;
                        AnimalSO so;
                        // The unplaced animal's current rectangle is reserved and planning starts
                        // over, so the animals planned before it keep clear of it too. Its
                        // colliders stay off until the finally block.
                        if (MakeExistingBox(anims[i].Key, out b, out so))
                        {
                            stayBoxes.Add(b);
                            solver.boxes.Clear();
                            solver.boxes.AddRange(stayBoxes);
                            plan.Clear();
                            i = -1;
                        }
                    }
                }

                int moved = 0;
                for (int i = 0; i < plan.Count; i++)
                {
                    BlockAnimal an = plan[i].Key;
                    AnimalPlacement p = plan[i].Value;
                    Transform t = an.transform;
                    // Looks for the NavMeshAgent on the root, then in its children. It is warped
                    // first when on a NavMesh so the agent agrees with the new transform; then
                    // position and yaw are set directly.
                    NavMeshAgent ag = t.GetComponent<NavMeshAgent>();
                    if (ag == null)
                    {
                        ag = t.GetComponentInChildren<NavMeshAgent>(true);
                    }
                    if (ag != null && ag.isOnNavMesh)
                    {
                        ag.Warp(p.position);
                    }
                    t.SetPositionAndRotation(p.position, Quaternion.Euler(0f, p.yaw, 0f));
                    moved++;
                }

                // The summary reports how many animals were moved and, when any failed, how many
                // stayed where they were.
                summary = "重新整理畜棚：移动 " + moved + " 只" + (unplaced > 0 ? "（" + unplaced + " 只无法排入，保持原位）" : "");
                Plugin.Log.LogInfo("[Layout] " + summary);
                // Returns true only if at least one animal was moved.
                return moved > 0;
            }
            finally
            {
                // Runs even when planning or moving throws, so the disabled colliders are always
                // turned back on and synced to physics.
                foreach (Collider c in ignored)
                {
                    if (c != null)
                    {
                        c.enabled = true;
                    }
                }
                UnityEngine.Physics.SyncTransforms();
            }
        }
    }
}
