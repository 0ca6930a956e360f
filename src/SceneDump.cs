/*
 * Writes one diagnostic report of the current scene to the probe log. The report covers expansions
 * from the game manager and its database, Expansion components with the objects they toggle,
 * animals, soil plots, item definitions whose prefab carries a sign, root objects with matching
 * names, the map, and the layout under the Barn, Farm and Greenhouse roots. Dump gathers every
 * section into one StringBuilder and logs it once at the end. DumpZones uses DumpTransform for a
 * bounded hierarchy print and ComputeBounds for extents.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OldMarketAutomation
{
    internal static class SceneDump
    {
        /// <summary>
        /// Stops with a short message when no GameManager exists; otherwise every section is
        /// appended before a single LogInfo.
        /// </summary>
        public static void Dump()
        {
            var log = ProbeHooks.Log;
            var sb = new StringBuilder();
            var gm = GameManager.Instance;
            if (gm == null) { log.LogInfo("[SceneDump] no GameManager"); return; }

            sb.AppendLine("[SceneDump] === active expansions ===");
            foreach (var e in gm.GetActiveExpansions())
                sb.AppendLine($"[SceneDump]  active {e.id} {e.title} price={e.price}");

            sb.AppendLine("[SceneDump] === expansion database ===");
            // Each database entry shows its required expansion's title, or "-" when there is none,
            // and whether the game reports it unlocked.
            if (gm.expansionDatabase != null)
                foreach (var e in gm.expansionDatabase)
                    if (e != null) sb.AppendLine($"[SceneDump]  db {e.id} {e.title} price={e.price} req={(e.requiredExpansion != null ? e.requiredExpansion.title : "-")} active={gm.IsExpansionUnlocked(e)}");

            // Passing true also returns components on inactive objects, so locked expansions
            // appear. The search runs twice, once for the count and once for the loop.
            sb.AppendLine($"[SceneDump] === Expansion components ({UnityEngine.Object.FindObjectsOfType<Expansion>(true).Length}) ===");
            foreach (var ex in UnityEngine.Object.FindObjectsOfType<Expansion>(true))
            {
                if (ex == null) continue;
                sb.AppendLine($"[SceneDump]  ex so={(ex.expansionSO != null ? ex.expansionSO.title : "null")} obj={ProbeHooks.PathOf(ex.transform)} pos={ex.transform.position}");
                if (ex.gameObjectsToEnable != null)
                    foreach (var go in ex.gameObjectsToEnable)
                        if (go != null) sb.AppendLine($"[SceneDump]    enable {ProbeHooks.PathOf(go.transform)} active={go.activeSelf} pos={go.transform.position}");
                if (ex.gameObjectsToDisable != null)
                    foreach (var go in ex.gameObjectsToDisable)
                        if (go != null) sb.AppendLine($"[SceneDump]    disable {ProbeHooks.PathOf(go.transform)} active={go.activeSelf}");
            }

            sb.AppendLine("[SceneDump] === animals ===");
            foreach (var a in UnityEngine.Object.FindObjectsOfType<BlockAnimal>(true))
            {
                if (a == null) continue;
                sb.AppendLine($"[SceneDump]  animal {a.blockSO?.itemName} id={a.blockSO?.id} pos={a.transform.position} day={a.dayCounter?.Value}");
            }

            sb.AppendLine("[SceneDump] === dirt ===");
            var dirts = UnityEngine.Object.FindObjectsOfType<BlockDirt>(true);
            sb.AppendLine($"[SceneDump]  dirt count={dirts.Length}");
            // Lists at most the first 30 plots, and null entries still use up a slot.
            for (int i = 0; i < dirts.Length && i < 30; i++)
            {
                var d = dirts[i];
                if (d == null) continue;
                sb.AppendLine($"[SceneDump]  dirt pos={d.transform.position} pos2={d.transform.position} prefab={d.name}");
            }

            sb.AppendLine("[SceneDump] === sign blockSO prefabs ===");
            // FindObjectsOfTypeAll also returns loaded assets not placed in the scene, so every
            // loaded item definition is checked. A sign anywhere in the prefab counts, even on an
            // inactive child.
            foreach (var so in Resources.FindObjectsOfTypeAll<BlockSO>())
            {
                if (so == null || so.prefab == null) continue;
                var sign = so.prefab.GetComponentInChildren<BlockSign>(true);
                if (sign != null) sb.AppendLine($"[SceneDump]  signSO id={so.id} name={so.itemName} prefab={so.prefab.name}");
            }

            sb.AppendLine("[SceneDump] === scene roots matching keywords ===");
            var s = SceneManager.GetActiveScene();
            foreach (var go in s.GetRootGameObjects())
            {
                var n = go.name;
                // This is a case-insensitive substring match on root names only, so "Storeroom" is
                // listed through "room". Children are not searched.
                if (n.IndexOf("barn", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("farm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("animal", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("cellar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("room", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("greenhouse", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("field", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("crop", StringComparison.OrdinalIgnoreCase) >= 0)
                    sb.AppendLine($"[SceneDump]  root {n} pos={go.transform.position} children={go.transform.childCount}");
            }

            sb.AppendLine("[SceneDump] === map ===");
            // The field is looked up whether it is public or not. If it is absent or not a MapSO,
            // the line reports map=null.
            var fm = typeof(GameManager).GetField("mapSO", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var m = fm != null ? fm.GetValue(gm) as MapSO : null;
            sb.AppendLine("[SceneDump]  scene=" + s.name + " map=" + (m != null ? m.id.ToString() + ":" + m.sceneName : "null"));

            sb.AppendLine("[SceneDump] === zone structure ===");
            DumpZones(sb, "Barn");
            DumpZones(sb, "Farm");
            DumpZones(sb, "Greenhouse");

            log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// GameObject.Find returns only active objects, so an inactive zone root is reported as not
        /// found. The method prints the root and three levels below it. It then adds a section for
        /// every object named ObjectsToEnable or ObjectsToDisable anywhere beneath, inactive ones
        /// and the root itself included.
        /// </summary>
        private static void DumpZones(StringBuilder sb, string rootName)
        {
            var go = GameObject.Find(rootName);
            if (go == null) { sb.AppendLine("[SceneDump] zone root " + rootName + " not found"); return; }
            sb.AppendLine($"[SceneDump] zone {rootName} children={go.transform.childCount} pos={go.transform.position}");
            DumpTransform(sb, go.transform, 1, 4);
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                var n = t.name;
                if (n == "ObjectsToEnable" || n == "ObjectsToDisable")
                {
                    int count = 0;
                    var names = new List<string>();
                    // Counts all direct children but names only the first 12, each with its active
                    // flag and position to one decimal.
                    foreach (Transform c in t)
                    {
                        if (count < 12) names.Add($"{c.name}({c.gameObject.activeSelf})@{c.position.x:F1},{c.position.y:F1},{c.position.z:F1}");
                        count++;
                    }
                    var b = ComputeBounds(t.gameObject);
                    sb.AppendLine($"[SceneDump]   zone {ProbeHooks.PathOf(t)} children={count} [{string.Join("; ", names)}] boundsC={b.center} size={b.size}");
                    // Plots and animals are searched in the whole subtree, not just direct
                    // children, and at most 10 of each are printed.
                    var dirt = t.GetComponentsInChildren<BlockDirt>(true);
                    var animals = t.GetComponentsInChildren<BlockAnimal>(true);
                    if (dirt.Length != 0 || animals.Length != 0)
                    {
                        sb.AppendLine($"[SceneDump]     dirt={dirt.Length} animal={animals.Length}");
                        var ld = new List<BlockDirt>(dirt); var la = new List<BlockAnimal>(animals);
                        for (int i = 0; i < ld.Count && i < 10; i++)
                        {
                            var d = ld[i];
                            sb.AppendLine($"[SceneDump]       dirt@{d.transform.position.x:F1},{d.transform.position.y:F1},{d.transform.position.z:F1} active={d.gameObject.activeInHierarchy}");
                        }
                        for (int i = 0; i < la.Count && i < 10; i++)
                        {
                            var a = la[i];
                            sb.AppendLine($"[SceneDump]       animal@{a.transform.position.x:F1},{a.transform.position.y:F1},{a.transform.position.z:F1} active={a.gameObject.activeInHierarchy}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth starts at 1 and indents two spaces per level. Called with maxDepth 4, it prints
        /// four levels: the zone root and three below it. Null component entries are skipped.
        /// </summary>
        private static void DumpTransform(StringBuilder sb, Transform t, int depth, int maxDepth)
        {
            if (depth > maxDepth) return;
            var comps = new List<string>();
            foreach (var c in t.GetComponents<Component>()) if (c != null) comps.Add(c.GetType().Name);
            sb.AppendLine($"[SceneDump]   {new string(' ', depth * 2)}{t.name} act={t.gameObject.activeSelf} pos={t.position.x:F1},{t.position.y:F1},{t.position.z:F1} [{string.Join(",", comps)}]");
            foreach (Transform c in t) DumpTransform(sb, c, depth + 1, maxDepth);
        }

        /// <summary>
        /// Returns a world-space box around all renderers beneath the object, inactive ones
        /// included. With no renderers it is a zero-size box at the object's position.
        /// </summary>
        private static Bounds ComputeBounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            var b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }
    }
}
