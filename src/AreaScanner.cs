/*
 * Finds farm dirt blocks and animal blocks in the loaded scene, groups each kind into clusters by
 * distance, and keeps the result in the shared Areas list. Scan rebuilds that list and writes it
 * as JSON to the BepInEx config folder. Describe and TryGetStation read the list, scanning first
 * when it is empty.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace OldMarketAutomation
{
    public static class AreaScanner
    {
        /// <summary>
        /// Largest distance from a group's current centroid at which a block still joins that
        /// group; anything farther starts a new group.
        /// </summary>
        private const float ClusterDistance = 20f;

        /// <summary>
        /// Result of the last scan. Scan clears and refills this same instance and returns it, so a
        /// caller's reference changes on the next scan.
        /// </summary>
        public static List<AreaInfo> Areas = new List<AreaInfo>();

        public static List<AreaInfo> Scan()
        {
            // Clearing first means each scan replaces the list. If neither block type exists, the
            // list stays empty, and Describe and TryGetStation rescan on every call.
            Areas.Clear();
            var dirts = Object.FindObjectsOfType<BlockDirt>();
            AddCluster(WorkerKind.Grower, ModLoc.T("tab.farm"), dirts);
            var animals = Object.FindObjectsOfType<BlockAnimal>();
            AddCluster(WorkerKind.Feeder, ModLoc.T("tab.barn"), animals);
            WritePlan();
            return Areas;
        }

        /// <summary>
        /// Builds the JSON by hand as one object per area. The comma is left off after the last
        /// entry so the array stays valid.
        /// </summary>
        public static void WritePlan()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("{\n  \"areas\": [\n");
                for (int i = 0; i < Areas.Count; i++)
                {
                    var a = Areas[i];
                    // Coordinates use invariant culture with up to three decimals, so 1.5 never
                    // becomes 1,5 under other locales, and 2.0 is written as 2.
                    sb.Append("    {\"label\":\"").Append(a.Label)
                        .Append("\",\"kind\":\"").Append(a.Kind)
                        .Append("\",\"count\":").Append(a.Count)
                        .Append(",\"center\":[").Append(a.Center.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(",").Append(a.Center.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(",").Append(a.Center.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append("]")
                        .Append(",\"min\":[").Append(a.Min.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(",").Append(a.Min.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(",").Append(a.Min.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append("]")
                        .Append(",\"max\":[").Append(a.Max.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(",").Append(a.Max.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(",").Append(a.Max.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append("]")
                        .Append("}").Append(i == Areas.Count - 1 ? "\n" : ",\n");
                }
                sb.Append("  ]\n}\n");
                var dir = BepInEx.Paths.ConfigPath;
                // Nothing is written when the config path is empty. Any I/O exception is caught
                // and logged, so a scan never fails because of the file.
                if (!string.IsNullOrEmpty(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "OldMarketAutomation_plan.json"), sb.ToString());
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"WritePlan failed: {ex.Message}"); }
        }

        /// <summary>
        /// An empty array yields the origin instead of dividing by zero.
        /// </summary>
        private static Vector3 Center(Object[] objs)
        {
            Vector3 c = Vector3.zero;
            for (int i = 0; i < objs.Length; i++) c += ((Component)objs[i]).transform.position;
            return objs.Length > 0 ? c / objs.Length : Vector3.zero;
        }

        /// <summary>
        /// Works greedily in one pass. Each block joins the nearest group by centroid if that
        /// centroid is within ClusterDistance, and otherwise founds a new group, so the result
        /// depends on input order. For blocks at x = 0, 15 and 30, the first starts group A. The
        /// second is 15 away, so it joins and the centroid moves to 7.5. The third is 22.5 away, so
        /// it starts group B.
        /// </summary>
        private static void AddCluster(WorkerKind kind, string label, Object[] objs)
        {
            if (objs == null || objs.Length == 0) return;
            var groups = new List<List<Object>>();
            for (int i = 0; i < objs.Length; i++)
            {
                var c = (Component)objs[i];
                // Unity's overloaded null check also skips destroyed objects.
                if (c == null) continue;
                var p = c.transform.position;
                List<Object> best = null;
                float bestDist = float.MaxValue;
                for (int g = 0; g < groups.Count; g++)
                {
                    var d = Vector3.Distance(Center(groups[g].ToArray()), p);
                    if (d < bestDist) { bestDist = d; best = groups[g]; }
                }
                if (best != null && bestDist <= ClusterDistance) best.Add(objs[i]);
                else groups.Add(new List<Object> { objs[i] });
            }
            for (int gi = 0; gi < groups.Count; gi++)
            {
                var g = groups[gi];
                var center = Center(g.ToArray());
                // The bounds start at opposite extremes, so the first member sets both min and
                // max.
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < g.Count; i++)
                {
                    var p = ((Component)g[i]).transform.position;
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                Areas.Add(new AreaInfo
                {
                    Kind = kind,
                    Label = label,
                    Center = center,
                    Count = g.Count,
                    Min = min,
                    Max = max
                });
            }
        }

        /// <summary>
        /// Size reports only the horizontal X by Z extent.
        /// </summary>
        public static string Describe()
        {
            if (Areas.Count == 0) Scan();
            var sb = new StringBuilder();
            sb.AppendLine($"[Area] {Areas.Count} cluster(s):");
            for (int i = 0; i < Areas.Count; i++)
            {
                var a = Areas[i];
                sb.AppendLine($"  {a.Label} #{i}: count={a.Count} center=({a.Center.x:0.0},{a.Center.y:0.0},{a.Center.z:0.0}) size=({a.Max.x - a.Min.x:0.0}x{a.Max.z - a.Min.z:0.0})");
            }
            return sb.ToString();
        }

        public static bool TryGetStation(WorkerKind kind, out Vector3 station)
        {
            station = Vector3.zero;
            if (Areas.Count == 0) Scan();
            AreaInfo best = null;
            for (int i = 0; i < Areas.Count; i++)
                if (Areas[i].Kind == kind && (best == null || Areas[i].Count > best.Count)) best = Areas[i];
            if (best == null) return false;
            // Snaps the center to a navmesh point within 15 units so the station is reachable. If
            // no point is found, the raw center is still returned as success.
            if (NavMesh.SamplePosition(best.Center, out var hit, 15f, NavMesh.AllAreas))
            {
                station = hit.position;
                return true;
            }
            station = best.Center;
            return true;
        }
    }
}
