/*
 * Writes diagnostic reports about the running game to a dedicated BepInEx log source, and tags
 * each report with a bracketed section name. Install subscribes to Unity's scene-loaded event. On
 * each load the handler logs the state of the main menu and the EventSystem and the Harmony patch
 * counts, closes the automation panel, notifies the storage chest and makes sure one persistent
 * ticker object exists. The remaining internal methods are separate on-demand dumps that read live
 * objects through FindObjectsOfType, private fields through reflection, and area, assignment and
 * layout data from AutomationStore and AnimalLayout. Two dumps act on the scene: TryClickLocalized
 * invokes a button's handlers, and LayoutTest switches animal colliders off and then back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using BepInEx.Logging;
using Unity.Netcode;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace OldMarketAutomation
{
    /// <summary>
    /// Static holder whose only state is the installed flag, so every probe reads the live scene
    /// again on each call and keeps nothing between calls.
    /// </summary>
    internal static class ProbeHooks
    {
        /// <summary>
        /// Shared by the scene hook and every dump; report lines carry a section tag such as
        /// [Probe], [Vendor] or [Diag] so related output can be filtered out of a mixed log.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("OMAProbe");
        /// <summary>
        /// Guards Install so that repeated calls subscribe OnSceneLoaded only once; a second
        /// subscription would write every scene-load report twice.
        /// </summary>
        private static bool installed;

        /// <summary>
        /// sceneLoaded fires only for loads that happen after subscription, so the scene already
        /// open when Install runs is not reported by the hook.
        /// </summary>
        internal static void Install()
        {
            if (installed) return;
            installed = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo("[Probe] sceneLoaded hook installed");
        }

        /// <summary>
        /// Builds a root-first, slash-separated hierarchy path by walking up the parents and
        /// prepending each name; e.g. a child Panel under Canvas gives Canvas/Panel. A null
        /// transform yields an empty string, which is what a parentless object's parent prints as
        /// in DiagLog.
        /// </summary>
        internal static string PathOf(Transform t)
        {
            var sb = new StringBuilder();
            while (t != null)
            {
                // The separator is inserted only once something is already in the builder, so the
                // result has no leading or trailing slash.
                if (sb.Length > 0) sb.Insert(0, '/');
                sb.Insert(0, t.name);
                t = t.parent;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Handler for each scene load after Install. The whole body sits in one try, so a failure
        /// is logged as an error rather than thrown out of the event. The panel and chest calls
        /// have their own try blocks, so a failure in either still lets EnsureTicker run.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // roots counts the loaded scene's root objects; active names the active scene,
                // which can be a different scene when loads are additive.
                Log.LogInfo($"[Probe] sceneLoaded name={scene.name} mode={mode} buildIndex={scene.buildIndex} roots={scene.GetRootGameObjects().Length} active={SceneManager.GetActiveScene().name} frame={Time.frameCount}");

                // FindObjectsOfTypeAll also returns inactive objects and objects outside any
                // scene, such as prefab assets, which is why each entry's scene name and validity
                // are printed next to it.
                var menus = Resources.FindObjectsOfTypeAll<MainMenu>();
                Log.LogInfo($"[Probe] MainMenu count={menus.Length}");
                foreach (var m in menus)
                {
                    if (m == null) continue;
                    Log.LogInfo($"[Probe] MainMenu obj={PathOf(m.transform)} activeInHierarchy={m.gameObject.activeInHierarchy} enabled={m.enabled} scene={m.gameObject.scene.name} valid={m.gameObject.scene.IsValid()}");
                }
                var es = EventSystem.current;
                Log.LogInfo($"[Probe] EventSystem={(es != null ? PathOf(es.transform) : "null")} scene={(es != null ? es.gameObject.scene.name : "-")}");

                // Looks up MainMenu.Start and Update through reflection, public or not, and
                // reports how many Harmony prefixes and postfixes are attached; GetPatchInfo
                // returns null for an unpatched method, which prints as zero of each.
                foreach (var name in new[] { "Start", "Update" })
                {
                    var method = typeof(MainMenu).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    var info = method != null ? Harmony.GetPatchInfo(method) : null;
                    Log.LogInfo($"[Probe] MainMenu.{name} method={method != null} postfixes={(info != null ? info.Postfixes.Count : 0)} prefixes={(info != null ? info.Prefixes.Count : 0)}");
                }

                // automation panel
                try { AutomationPanel.Close(); } catch { }

                // chest
                try { ModStorageChest.OnSceneLoaded(); } catch (Exception ex) { Log.LogWarning("[Chest] scene hook failed: " + ex.Message); }

                // Runs after every load, so the persistent ticker is present whichever scene comes
                // up.
                EnsureTicker();
            }
            catch (Exception e) { Log.LogError("[Probe] OnSceneLoaded failed: " + e); }
        }

        /// <summary>
        /// Keeps the ticker to one instance: the object is marked DontDestroyOnLoad, so after the
        /// first creation the lookup finds it again on later loads and returns early.
        /// </summary>
        internal static void EnsureTicker()
        {
            if (UnityEngine.Object.FindObjectOfType<ProbeTicker>() != null) return;
            var go = new GameObject("OMA.Ticker");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ProbeTicker>();
            go.AddComponent<DebugProbe>();
            Log.LogInfo("[Probe] ticker created");
        }

        /// <summary>
        /// Writes one compact status line: for each MainMenu instance its path, activity, enabled
        /// flag and panelSlots state, then the listener counts of the first menu's buttonSlot1,
        /// mouse position, focus, time scale and button totals. The private fields are looked up
        /// through reflection on every call.
        /// </summary>
        internal static void TickLog()
        {
            var menus = Resources.FindObjectsOfTypeAll<MainMenu>();
            var sb = new StringBuilder();
            foreach (var m in menus)
            {
                if (m == null) continue;
                if (sb.Length > 0) sb.Append("; ");
                // Menus are joined with "; " and each reads path act=… en=… scene=… panelSlots=….
                sb.Append(PathOf(m.transform)).Append(" act=").Append(m.gameObject.activeInHierarchy)
                  .Append(" en=").Append(m.enabled)
                  .Append(" scene=").Append(m.gameObject.scene.name);
                // panelSlots is read by name; a missing field, or a value that is not a
                // GameObject, prints as null, otherwise ACTIVE or inactive by hierarchy activity.
                var panelSlotsField = typeof(MainMenu).GetField("panelSlots", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                var panelSlots = panelSlotsField != null ? panelSlotsField.GetValue(m) as GameObject : null;
                sb.Append(" panelSlots=").Append(panelSlots != null ? (panelSlots.activeInHierarchy ? "ACTIVE" : "inactive") : "null");
            }
            // Only active objects are returned here. The line prints the raw count and then the
            // subset that is also active in the hierarchy and interactable, e.g. buttons=12/5.
            var buttonsRaw = UnityEngine.Object.FindObjectsOfType<Button>();
            var usableCount = buttonsRaw.Count(b => b.gameObject.activeInHierarchy && b.interactable);
            // Vector3.zero stands in when no mouse device is present.
            var mouse = UnityEngine.InputSystem.Mouse.current != null ? (Vector3)UnityEngine.InputSystem.Mouse.current.position.ReadValue() : Vector3.zero;
            // slot button handler dump
            string slotDump = "";
            // Listener counts come from the first menu in the array only. Because the array comes
            // from FindObjectsOfTypeAll, that menu may be an inactive or asset instance.
            var mm = menus.FirstOrDefault();
            if (mm != null)
            {
                var bs = typeof(MainMenu).GetField("buttonSlot1", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                var btn = bs != null ? bs.GetValue(mm) as Button : null;
                if (btn != null)
                {
                    // Listeners added in code are not exposed by UnityEvent's public API. The
                    // private m_Calls invocation list and its m_RuntimeCalls list are therefore
                    // read through reflection, and a missing field on either step reports the
                    // count as -1. Persistent, inspector-assigned listeners come from the public
                    // count.
                    var mCallsField = typeof(UnityEventBase).GetField("m_Calls", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    var mCalls = mCallsField != null ? mCallsField.GetValue(btn.onClick) : null;
                    var rtField = mCalls != null ? mCalls.GetType().GetField("m_RuntimeCalls", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) : null;
                    var rt = rtField != null ? rtField.GetValue(mCalls) as System.Collections.IList : null;
                    slotDump = $" slot1Calls={(rt != null ? rt.Count : -1)} persistent={btn.onClick.GetPersistentEventCount()}";
                }
            }
            Log.LogInfo($"[Tick] scene={SceneManager.GetActiveScene().name} t={Time.unscaledTime:F1} ts={Time.timeScale} frame={Time.frameCount} mouse={mouse} focused={Application.isFocused} menus={menus.Length}[{sb}]{slotDump} buttons={buttonsRaw.Length}/{usableCount}");
        }

        /// <summary>
        /// Finds the first active, interactable button whose first child TMP_Text contains any of
        /// the given fragments, logs it, invokes its onClick and stops. string.Contains is ordinal
        /// and case-sensitive, and an empty fragment matches any text. Passing no fragments matches
        /// nothing and ends with the "no matching button" line.
        /// </summary>
        internal static void TryClickLocalized(params string[] needles)
        {
            foreach (var b in UnityEngine.Object.FindObjectsOfType<Button>())
            {
                if (!b.gameObject.activeInHierarchy || !b.interactable) continue;
                var txt = b.GetComponentInChildren<TMP_Text>();
                if (txt == null) continue;
                if (!needles.Any(n => txt.text.Contains(n))) continue;
                Log.LogInfo("[Probe] invoking Button '" + txt.text + "' at " + PathOf(b.transform) + " persistent=" + b.onClick.GetPersistentEventCount());
                // Invoke calls persistent and runtime listeners directly, with no pointer event or
                // EventSystem involved.
                b.onClick.Invoke();
                return;
            }
            Log.LogInfo("[Probe] no matching button found");
        }

        // ---------- vendor / shop scan for the buy-mode feature ----------
        internal static void VendorLog()
        {
            // Vendor report, built in independent sections: gardeners and their stock, NPCs (first
            // 80), purchasables (first 200), distinct animal species with feed and footprint,
            // footprints of species assigned to areas, and a name-based object survey. Each
            // section has its own try, so one failure logs a warning and the later sections still
            // run.
            var gm = GameManager.Instance;
            if (gm == null) { Log.LogWarning("[Vendor] no GameManager"); return; }
            Log.LogInfo($"[Vendor] scene={SceneManager.GetActiveScene().name} coins={ModEmployees.GetCoins(gm)}");
            try
            {
                // Passing true includes inactive objects, so vendors in disabled parts of the
                // scene are listed as well.
                var gs = UnityEngine.Object.FindObjectsOfType<Gardener>(true);
                Log.LogInfo($"[Vendor] gardeners={gs.Length}");
                for (int gi = 0; gi < gs.Length; gi++)
                {
                    var g = gs[gi];
                    var sb = new StringBuilder();
                    if (g.items != null)
                        for (int i = 0; i < g.items.Count; i++)
                        {
                            var it = g.items[i];
                            if (it == null) continue;
                            // Each item prints as type#id:name:basePrice, and null entries are
                            // skipped.
                            sb.Append($"{it.GetType().Name}#{it.id}:{it.itemName}:{it.basePrice}; ");
                        }
                    Log.LogInfo($"[Vendor] gardener[{gi}] name={g.name} pos={g.transform.position.ToString("F1")} root={PathOf(g.transform)} desc={g.GetDescription()} items=[{sb}]");
                }
            }
            catch (Exception e) { Log.LogWarning("[Vendor] gardeners failed: " + e.Message); }
            try
            {
                var npcs = UnityEngine.Object.FindObjectsOfType<NPC>(true);
                Log.LogInfo($"[Vendor] npcs={npcs.Length}");
                // Caps the NPC dump at 80 entries to bound the log size; the count line above
                // still gives the full total.
                for (int i = 0; i < npcs.Length && i < 80; i++)
                {
                    var n = npcs[i];
                    var so = n.NPCSO;
                    // Dump all string fields on NPCSO to find the vendor type.
                    var sb = new StringBuilder();
                    if (so != null)
                    {
                        // Reflects over the instance fields of the runtime type and prints every
                        // non-empty string value by field name. Non-string fields become null
                        // through the as-cast and are skipped, and GetFields does not return
                        // private fields declared on base types.
                        var fs = so.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        for (int f = 0; f < fs.Length; f++)
                        {
                            var v = fs[f].GetValue(so) as string;
                            if (v != null && v.Length > 0) sb.Append(fs[f].Name + "='" + v + "'; ");
                        }
                        sb.Append($"id={so.id}; ");
                    }
                    Log.LogInfo($"[Vendor] npc[{i}] name={n.name} pos={n.transform.position.ToString("F1")} root={PathOf(n.transform)} so={so?.name} [{sb}]");
                }
            }
            catch (Exception e) { Log.LogWarning("[Vendor] npcs failed: " + e.Message); }
            try
            {
                // Purchasables without an item definition are skipped. price is the purchasable's
                // own GetPrice shown next to the definition's basePrice.
                var buys = UnityEngine.Object.FindObjectsOfType<Purchasable>(true);
                Log.LogInfo($"[Vendor] purchasables={buys.Length}");
                for (int i = 0; i < buys.Length && i < 200; i++)
                {
                    var p = buys[i];
                    if (p == null) continue;
                    var it = p.itemSO;
                    if (it == null) continue;
                    Log.LogInfo($"[Vendor] purch[{i}] {it.GetType().Name}#{it.id} name={it.itemName} base={it.basePrice} price={p.GetPrice()} pos={p.transform.position.ToString("F1")} root={PathOf(p.transform)}");
                }
            }
            catch (Exception e) { Log.LogWarning("[Vendor] purchasables failed: " + e.Message); }
            try
            {
                var anims = UnityEngine.Object.FindObjectsOfType<BlockAnimal>(true);
                // Reports each AnimalSO once: HashSet.Add returns false for a species already
                // seen, so the position printed belongs to the first block found for that species.
                var seen = new HashSet<AnimalSO>();
                for (int i = 0; i < anims.Length; i++)
                {
                    var b = anims[i];
                    var so = b != null ? b.blockSO as AnimalSO : null;
                    if (so == null || !seen.Add(so)) continue;
                    Log.LogInfo($"[Vendor] animalso {so.itemName}#{so.id} base={so.basePrice} feed={(b.feed != null ? b.feed.itemName + "#" + b.feed.id + " base=" + b.feed.basePrice : "null")} pos={b.transform.position.ToString("F1")}");
                    LogFootprint(so);
                }
            }
            catch (Exception e) { Log.LogWarning("[Vendor] animalso failed: " + e.Message); }
            // footprints of assigned species (cat/hen may not be in the scene)
            try
            {
                // Covers species assigned with a positive count to unlocked feeder and grower
                // areas. Items that are not AnimalSO, such as seeds, are skipped, and a species
                // that is both placed and assigned prints its footprint twice.
                foreach (var kind in new[] { WorkerKind.Feeder, WorkerKind.Grower })
                {
                    var areas = AutomationStore.GetAreas(kind);
                    for (int ai = 0; ai < areas.Count; ai++)
                    {
                        var a = areas[ai];
                        if (a == null || !a.IsUnlocked(gm)) continue;
                        var lst = AutomationStore.GetAssignments(kind, a.areaId);
                        if (lst == null) continue;
                        for (int li = 0; li < lst.Count; li++)
                        {
                            var e = lst[li];
                            if (e == null || e.count <= 0) continue;
                            var it = gm.GetItemById(e.itemId);
                            if (it is AnimalSO anso) LogFootprint(anso);
                        }
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("[Vendor] footprints failed: " + e.Message); }
            // general scene survey for named vendors the typed lists may have missed
            try
            {
                // Matches lower-cased object names that contain any of the listed fragments,
                // inactive objects included, and stops after 120 matches. n counts the matches, so
                // the header shows how many were listed. Each match's component list includes its
                // own Transform.
                var all = UnityEngine.Object.FindObjectsOfType<Transform>(true);
                var sb = new StringBuilder();
                int n = 0;
                for (int i = 0; i < all.Length; i++)
                {
                    var t = all[i];
                    if (t == null) continue;
                    var nm = t.name.ToLowerInvariant();
                    if (!(nm.Contains("npc") || nm.Contains("shop") || nm.Contains("vendor") || nm.Contains("seller") || nm.Contains("stall") || nm.Contains("feed"))) continue;
                    if (n >= 120) break; n++;
                    var cs = t.GetComponents<Component>();
                    var cn = new StringBuilder();
                    for (int k = 0; k < cs.Length; k++) if (cs[k] != null) { cn.Append(cs[k].GetType().Name); cn.Append(','); }
                    sb.Append($"{t.name}@{t.position.ToString("F1")}({PathOf(t)})[{cn}]; ");
                }
                Log.LogInfo($"[Vendor] named objects ({n}): " + sb);
            }
            catch (Exception e) { Log.LogWarning("[Vendor] named objects failed: " + e.Message); }
        }

        // ---------- Stores container dump ----------
        internal static void StoresLog()
        {
            // Lists the children of the object named Stores: for each store, up to 30 child names
            // with their child counts, up to 40 entries under its Props child with their
            // components other than Transform, and up to 30 descendants that carry an Animator or
            // a SkinnedMeshRenderer. GameObject.Find sees only active objects, so an inactive
            // Stores root reads as not found.
            var stores = GameObject.Find("Stores");
            if (stores == null) { Log.LogWarning("[Stores] Stores not found"); return; }
            Log.LogInfo($"[Stores] pos={stores.transform.position.ToString("F1")} children={stores.transform.childCount}");
            for (int i = 0; i < stores.transform.childCount; i++)
            {
                var c = stores.transform.GetChild(i);
                var sb = new StringBuilder();
                for (int j = 0; j < c.childCount && j < 30; j++)
                {
                    var ch = c.GetChild(j);
                    sb.Append($"{ch.name}({ch.childCount}); ");
                }
                Log.LogInfo($"[Stores] store '{c.name}' pos={c.position.ToString("F1")} children=[{sb}]");
                // Props contents with their components
                var props = c.Find("Props");
                if (props != null)
                {
                    var pp = new StringBuilder();
                    for (int j = 0; j < props.childCount && j < 40; j++)
                    {
                        var ch = props.GetChild(j);
                        var cs = ch.GetComponents<Component>();
                        var cn = new StringBuilder();
                        for (int k = 0; k < cs.Length; k++) if (cs[k] != null && !(cs[k] is Transform)) { cn.Append(cs[k].GetType().Name); cn.Append(','); }
                        pp.Append($"{ch.name}@{ch.position.ToString("F1")}[{cn}]; ");
                    }
                    Log.LogInfo($"[Stores]   {c.name}/Props=[{pp}]");
                }
                // characters inside store: anything with an animator or skinned mesh
                var all = c.GetComponentsInChildren<Transform>(true);
                // GetComponentsInChildren includes the store transform itself and inactive
                // descendants. The loop ends after 30 character entries, not after 30 transforms.
                var characters = new StringBuilder();
                int characterCount = 0;
                for (int j = 0; j < all.Length && characterCount < 30; j++)
                {
                    var t = all[j];
                    if (t == null) continue;
                    var an = t.GetComponent<Animator>();
                    var sk = t.GetComponent<SkinnedMeshRenderer>();
                    if (an == null && sk == null) continue;
                    characterCount++;
                    // anim shows the controller's name, none when the Animator has no controller,
                    // and - when there is no Animator.
                    characters.Append(PathOf(t) + "@" + t.position.ToString("F1") + "[anim=" + (an != null ? (an.runtimeAnimatorController != null ? an.runtimeAnimatorController.name : "none") : "-") + ",sk=" + (sk != null ? "y" : "n") + "]; ");
                }
                Log.LogInfo($"[Stores]   {c.name} characters({characterCount})=[{characters}]");
            }
        }

        /// <summary>
        /// Logs the placement footprint from the trigger referenced by the prefab's Block. The
        /// trigger's size is multiplied per axis by its world scale; e.g. size (2,1,3) with lossy
        /// scale (0.5,1,1) gives (1.00,1.00,3.00). The center shown is the trigger transform's
        /// local position, and placementLayerMask prints as its raw bit value.
        /// </summary>
        private static void LogFootprint(AnimalSO so)
        {
            try
            {
                // A missing definition, prefab, Block or trigger each produces its own "no …" line
                // instead of a footprint.
                if (so == null || so.prefab == null) { Log.LogInfo($"[Vendor] footprint {(so != null ? so.itemName : "null")}: no prefab"); return; }
                var bl = so.prefab.GetComponent<Block>();
                var col = bl != null ? bl.blueprintTrigger : null;
                if (col == null) { Log.LogInfo($"[Vendor] footprint {so.itemName}: no blueprintTrigger"); return; }
                var size = Vector3.Scale(col.size, col.transform.lossyScale);
                var center = col.transform.localPosition;
                Log.LogInfo($"[Vendor] footprint {so.itemName}#{so.id} size=({size.x:F2},{size.y:F2},{size.z:F2}) centerLocal={center.ToString("F2")} layerMask={so.placementLayerMask.value}");
            }
            catch (Exception e) { Log.LogWarning("[Vendor] footprint failed: " + e.Message); }
        }

        // ---------- survey what the current scene's stuff looks like ----------
        private static long GrowerNvLong(object obj, string field)
        {
            // Reads a private NetworkVariable<long> field of the object's runtime type by name and
            // returns its Value, or -999 when the field is missing or holds another type. GetField
            // with these flags does not search private fields of base classes.
            var f = obj.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var nv = f != null ? f.GetValue(obj) as Unity.Netcode.NetworkVariable<long> : null;
            return nv != null ? nv.Value : -999L;
        }

        private static int GrowerNvInt(object obj, string field)
        {
            // Same lookup for NetworkVariable<int>, again returning -999 when the field cannot be
            // read.
            var f = obj.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var nv = f != null ? f.GetValue(obj) as Unity.Netcode.NetworkVariable<int> : null;
            return nv != null ? nv.Value : -999;
        }

        private static bool GrowerNvBool(object obj, string field)
        {
            // Bool variant: a missing field reads as false, so it cannot be told apart from a
            // variable that holds false.
            var f = obj.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var nv = f != null ? f.GetValue(obj) as Unity.Netcode.NetworkVariable<bool> : null;
            return nv != null && nv.Value;
        }

        /// <summary>
        /// Grower report: for each grower area its assignments as idxcount, its bounds and the
        /// nearest walkable point; then every dirt block with its seed, day counter, watered flag
        /// and containing grower area; then each ModWorker's private _action and _state values.
        /// Everything is in one try, so a failure stops the rest of the output and logs the full
        /// exception.
        /// </summary>
        internal static void GrowerDiag()
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null) return;
                var areas = AutomationStore.GetAreas(WorkerKind.Grower);
                for (int ai = 0; ai < areas.Count; ai++)
                {
                    var a = areas[ai];
                    if (a == null) continue;
                    var lst = AutomationStore.GetAssignments(WorkerKind.Grower, a.areaId);
                    var sb = new StringBuilder();
                    for (int i = 0; lst != null && i < lst.Count; i++)
                    {
                        var e = lst[i];
                        if (e == null || e.count <= 0) continue;
                        sb.Append(e.itemId).Append("x").Append(e.count).Append(" ");
                    }
                    // The sample point is the midpoint of min and max; e.g. min (0,0,0) and max
                    // (10,2,4) give (5,1,2). SamplePosition searches 60 units over all navmesh
                    // areas (-1), and d is the distance from the midpoint to the point found.
                    var center = (a.min + a.max) * 0.5f;
                    string navInfo = "none";
                    if (UnityEngine.AI.NavMesh.SamplePosition(center, out var hit, 60f, -1))
                        navInfo = $"{hit.position.ToString("F1")} d={UnityEngine.Vector3.Distance(hit.position, center):0.0}";
                    Log.LogInfo($"[GrowerDiag] area {a.label} id={a.areaId} unlocked={a.IsUnlocked(gm)} min={a.min.ToString("F1")} max={a.max.ToString("F1")} nav={navInfo} assigns=[{sb}]");
                }
                var dirts = UnityEngine.Object.FindObjectsOfType<BlockDirt>(true);
                Log.LogInfo($"[GrowerDiag] dirts={dirts.Length}");
                for (int j = 0; j < dirts.Length; j++)
                {
                    var d = dirts[j];
                    if (d == null) continue;
                    var area = AutomationStore.FindAreaAt(WorkerKind.Grower, d.transform.position);
                    // A seed id with no matching SeedSO prints just the id, and -999 means the
                    // field was not found.
                    var sid = GrowerNvLong(d, "currentSeed");
                    var seed = gm.GetItemById(sid) as SeedSO;
                    Log.LogInfo($"[GrowerDiag] dirt active={d.gameObject.activeInHierarchy} pos={d.transform.position.ToString("F2")} gh={d.greenhouse} seed={sid}{(seed != null ? "(" + seed.itemName + ")" : "")} day={GrowerNvInt(d, "dayCounter")} watered={GrowerNvBool(d, "isWatered")} area={(area != null ? area.label : "null")}");
                }
                var workers = UnityEngine.Object.FindObjectsOfType<ModWorker>();
                for (int i = 0; i < workers.Length; i++)
                {
                    var w = workers[i];
                    if (w == null) continue;
                    // The field lookups use the static ModWorker type, so each worker gets the
                    // same result; a missing field prints ?.
                    var fa = typeof(ModWorker).GetField("_action", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    var fs = typeof(ModWorker).GetField("_state", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    Log.LogInfo($"[GrowerDiag] worker {w.EmployeeSO?.title} pos={w.transform.position.ToString("F1")} action={(fa != null ? fa.GetValue(w) : "?")} state={(fs != null ? fs.GetValue(w) : "?")}");
                }
            }
            catch (Exception e) { Log.LogWarning("[GrowerDiag] failed: " + e); }
        }

        /// <summary>
        /// Broad scene diagnosis: expansions and their unlock state, expansion components with
        /// selected title prefixes, children of the Barn, Farm and Greenhouse roots, the Cellar
        /// hierarchy and Freezer-tagged zones, dirt and animal counts, configured areas, seed and
        /// feed stock, workers, and a navmesh reachability study. The first survey sections each
        /// have their own try. The counts, area listing and worker list run outside any try, so an
        /// exception there reaches the caller.
        /// </summary>
        internal static void DiagLog()
        {
            var gm = GameManager.Instance;
            if (gm == null) { Log.LogWarning("[Diag] no GameManager"); return; }
            Log.LogInfo($"[Diag] scene={SceneManager.GetActiveScene().name} coins={ModEmployees.GetCoins(gm)} server={gm.IsServer}");
            try
            {
                var exps = gm.expansionDatabase;
                var sb = new StringBuilder();
                if (exps != null)
                    for (int i = 0; i < exps.Count; i++)
                    {
                        var e = exps[i];
                        if (e == null) continue;
                        // Each entry reads title#id:unlocked, using GameManager's own unlock
                        // check.
                        sb.Append($"{e.title}#{e.id}:{gm.IsExpansionUnlocked(e)}; ");
                    }
                Log.LogInfo($"[Diag] expansions: {sb}");
            }
            catch (Exception e) { Log.LogWarning("[Diag] expansions failed: " + e.Message); }
            // expansion component scan: which areas have components enabling content
            try
            {
                var exps = UnityEngine.Object.FindObjectsOfType<Expansion>(true);
                var sb = new StringBuilder();
                for (int i = 0; i < exps.Length; i++)
                {
                    var ex = exps[i];
                    if (ex == null || ex.expansionSO == null) continue;
                    var n = ex.expansionSO.title ?? "";
                    // Keeps only expansions whose title starts with one of the four prefixes.
                    // StartsWith(string) is case- and culture-sensitive, and a null title becomes
                    // empty and is skipped. en and dis count the objects listed to enable and
                    // disable.
                    if (!(n.StartsWith("barn") || n.StartsWith("farm") || n.StartsWith("greenhouse") || n.StartsWith("cellar"))) continue;
                    int en = ex.gameObjectsToEnable != null ? ex.gameObjectsToEnable.Count : 0;
                    int dis = ex.gameObjectsToDisable != null ? ex.gameObjectsToDisable.Count : 0;
                    sb.Append($"{n}@{ex.transform.position.ToString("F1")} en={en} dis={dis}; ");
                }
                Log.LogInfo($"[Diag] expansion components: {sb}");
            }
            catch (Exception e) { Log.LogWarning("[Diag] expansion components failed: " + e.Message); }
            // root-level interesting objects of known zones
            try
            {
                // GameObject.Find returns only active objects, so an inactive root reads as not
                // found. Of the first 60 children, those whose names contain Floor, Level or Dirt
                // in any letter case are listed.
                foreach (var key in new[] { "Barn", "Farm", "Greenhouse" })
                {
                    var go = GameObject.Find(key);
                    if (go == null) { Log.LogInfo($"[Diag] root {key}: not found (active scene)"); continue; }
                    var sb = new StringBuilder();
                    for (int i = 0; i < go.transform.childCount && i < 60; i++)
                    {
                        var c = go.transform.GetChild(i);
                        if (c == null) continue;
                        var nm = c.name;
                        // report barn area or containment-ish names
                        if (nm.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) < 0
                            && nm.IndexOf("Level", StringComparison.OrdinalIgnoreCase) < 0
                            && nm.IndexOf("Dirt", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        sb.Append($"{nm}(act={c.gameObject.activeInHierarchy},pos={c.position.ToString("F1")}); ");
                    }
                    Log.LogInfo($"[Diag] root {key}: pos={go.transform.position.ToString("F1")} childCount={go.transform.childCount} interesting=[{sb}]");
                }
            }
            catch (Exception e) { Log.LogWarning("[Diag] roots failed: " + e.Message); }
            // Cellar root structure + freezer zone tag
            try
            {
                var cellar = GameObject.Find("Cellar");
                if (cellar != null)
                {
                    Log.LogInfo($"[Diag] Cellar root pos={cellar.transform.position.ToString("F2")} rot={cellar.transform.eulerAngles} childCount={cellar.transform.childCount}");
                    // Enumerates every direct child of Cellar and up to 12 grandchildren of each,
                    // with world positions to two decimals.
                    foreach (Transform c in cellar.transform)
                    {
                        Log.LogInfo($"[Diag]  Cellar child {PathOf(c)} pos={c.position.ToString("F2")} active={c.gameObject.activeInHierarchy} children={c.childCount}");
                        for (int i = 0; i < c.childCount && i < 12; i++)
                        {
                            var g = c.GetChild(i);
                            Log.LogInfo($"[Diag]    Cellar grandchild {PathOf(g)} pos={g.position.ToString("F2")} active={g.gameObject.activeInHierarchy}");
                        }
                    }
                }
                else Log.LogInfo("[Diag] Cellar root not found");
                GameObject[] zones;
                // FindGameObjectsWithTag throws when the tag is not defined in the project, so
                // that case is treated as no zones.
                try { zones = GameObject.FindGameObjectsWithTag("Freezer"); }
                catch { zones = new GameObject[0]; }
                for (int i = 0; i < zones.Length; i++)
                {
                    var z = zones[i];
                    if (z == null) continue;
                    // The bounds start at the zone position with zero size only as a placeholder:
                    // the first collider replaces them outright, so the pivot is not pulled into
                    // the union unless a collider covers it. With no colliders the output says
                    // none.
                    var b = new Bounds(z.transform.position, Vector3.zero);
                    var hasBounds = false;
                    foreach (var col in z.GetComponentsInChildren<Collider>(true))
                    {
                        if (col == null) continue;
                        if (!hasBounds) { b = col.bounds; hasBounds = true; }
                        else b.Encapsulate(col.bounds);
                    }
                    Log.LogInfo($"[Diag] freezer zone {PathOf(z.transform)} pos={z.transform.position.ToString("F2")} active={z.activeInHierarchy} colliders={z.GetComponentsInChildren<Collider>(true).Length} bounds={(hasBounds ? (b.center.ToString("F2") + " size=" + b.size.ToString("F2")) : "none")}");
                }
            }
            catch (Exception e) { Log.LogWarning("[Diag] cellar dump failed: " + e.Message); }
            // Without the includeInactive argument only active objects are found, so these counts
            // cover enabled objects only. The listings after the count line are capped at 12 dirts
            // and at 8 each of block dirts and animals.
            var dirts = UnityEngine.Object.FindObjectsOfType<Dirt>();
            var bdirts = UnityEngine.Object.FindObjectsOfType<BlockDirt>();
            var animals = UnityEngine.Object.FindObjectsOfType<BlockAnimal>();
            Log.LogInfo($"[Diag] Dirt(active)={dirts.Length} BlockDirt={bdirts.Length} BlockAnimal={animals.Length}");
            for (int i = 0; i < dirts.Length && i < 12; i++)
            {
                if (dirts[i] == null) continue;
                // A dirt without a parent prints an empty parent path.
                Log.LogInfo($"[Diag] dirt[{i}] pos={dirts[i].transform.position.ToString("F1")} parent={PathOf(dirts[i].transform.parent)}");
            }
            for (int i = 0; i < bdirts.Length && i < 8; i++)
            {
                if (bdirts[i] == null) continue;
                Log.LogInfo($"[Diag] blockdirt[{i}] pos={bdirts[i].transform.position.ToString("F1")}");
            }
            for (int i = 0; i < animals.Length && i < 8; i++)
            {
                if (animals[i] == null) continue;
                Log.LogInfo($"[Diag] animal[{i}] pos={animals[i].transform.position.ToString("F1")}");
            }
            // Invalidation runs before the cellar check and before every area query in the rest of
            // DiagLog.
            AutomationStore.InvalidateAreas();
            Log.LogInfo($"[Diag] cellarUnlocked={AutomationStore.IsCellarUnlocked(gm)} effDest={AutomationStore.EffectiveDestination}");
            foreach (var kind in new[] { WorkerKind.Feeder, WorkerKind.Grower })
            {
                var areas = AutomationStore.GetAreas(kind);
                Log.LogInfo($"[Diag] areas {kind}: {areas.Count}");
                for (int i = 0; i < areas.Count; i++)
                {
                    var a = areas[i];
                    // A failed TryGetNavPoint prints no-nav. Assignments with a count of zero or
                    // less are omitted, and an id with no known item prints as the raw id.
                    var nav = AutomationStore.TryGetNavPoint(a, out var np) ? np.ToString("F1") : "no-nav";
                    var sb = new StringBuilder();
                    var lst = AutomationStore.GetAssignments(kind, a.areaId);
                    if (lst != null)
                        for (int j = 0; j < lst.Count; j++)
                        {
                            var e = lst[j];
                            if (e == null || e.count <= 0) continue;
                            var it = gm.GetItemById(e.itemId);
                            sb.Append($"{it?.itemName ?? e.itemId.ToString()}x{e.count}; ");
                        }
                    Log.LogInfo($"[Diag]   {a.label} id={a.areaId} unlocked={a.IsUnlocked(gm)} center={a.center.ToString("F1")} size=({a.Size.x:0.0},{a.Size.y:0.0}) nav={nav} cfg=[{sb}]");
                }
            }
            try
            {
                // The outer loop visits both kinds, but only Grower passes the check, so stock is
                // reported for items assigned to unlocked grower areas. The total sums every
                // registered stack, clamping negative amounts to zero; e.g. stacks of 5, -2 and 3
                // give total=8. An item assigned in two areas prints twice.
                foreach (var kind in new[] { WorkerKind.Feeder, WorkerKind.Grower })
                {
                    if (kind != WorkerKind.Grower) continue;
                    var areas = AutomationStore.GetAreas(kind);
                    for (int ai = 0; ai < areas.Count; ai++)
                    {
                        var a = areas[ai];
                        if (a == null || !a.IsUnlocked(gm)) continue;
                        var lst = AutomationStore.GetAssignments(kind, a.areaId);
                        if (lst == null) continue;
                        for (int li = 0; li < lst.Count; li++)
                        {
                            var e = lst[li];
                            if (e == null || e.count <= 0) continue;
                            var it = gm.GetItemById(e.itemId) as ItemSO;
                            if (it == null) continue;
                            var items = ItemRegistry.Instance != null ? ItemRegistry.Instance.GetBySO(it) : null;
                            int total = 0;
                            if (items != null)
                                for (int k = 0; k < items.Count; k++)
                                    if (items[k] != null) total += Mathf.Max(0, items[k].amount.Value);
                            Log.LogInfo($"[Diag] seed stock {it.itemName}: total={total} stacks={(items != null ? items.Count : 0)}");
                        }
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("[Diag] seed stock failed: " + e.Message); }
            try
            {
                // Feed stock is reported once per distinct feed ToolSO among the active animals,
                // using the same clamped sum.
                var seenF = new HashSet<ToolSO>();
                for (int i = 0; i < animals.Length; i++)
                {
                    var a = animals[i];
                    if (a == null || a.feed == null) continue;
                    if (!seenF.Add(a.feed)) continue;
                    var items = ItemRegistry.Instance != null ? ItemRegistry.Instance.GetBySO(a.feed) : null;
                    int total = 0;
                    if (items != null) for (int k = 0; k < items.Count; k++) if (items[k] != null) total += Mathf.Max(0, items[k].amount.Value);
                    Log.LogInfo($"[Diag] feed stock {a.feed.itemName}: total={total}");
                }
            }
            catch (Exception e) { Log.LogWarning("[Diag] feed stock failed: " + e.Message); }
            var workers = UnityEngine.Object.FindObjectsOfType<ModWorker>();
            for (int i = 0; i < workers.Length; i++)
            {
                var w = workers[i];
                if (w == null) continue;
                // HomePosition is printed next to the current position so any drift from home can
                // be read off directly.
                Log.LogInfo($"[Diag] worker {w.name} pos={w.transform.position.ToString("F1")} home={w.HomePosition.ToString("F1")}");
            }
            // navmesh reachability probe
            try
            {
                // CalculateTriangulation returns the whole baked navmesh as a vertex array and an
                // index array with three indices per triangle; the component analysis further down
                // works on this snapshot.
                var triangulation = UnityEngine.AI.NavMesh.CalculateTriangulation();
                Log.LogInfo($"[Diag] navmesh vertices={(triangulation.vertices != null ? triangulation.vertices.Length : 0)} indices={(triangulation.indices != null ? triangulation.indices.Length : 0)}");
                for (int i = 0; i < workers.Length; i++)
                {
                    var w = workers[i];
                    if (w == null) continue;
                    var ag = w.GetComponent<UnityEngine.AI.NavMeshAgent>();
                    // Workers without a NavMeshAgent get only the "no agent" line and no ring
                    // probe.
                    if (ag == null) { Log.LogInfo($"[Diag] nav {w.name}: no agent"); continue; }
                    Log.LogInfo($"[Diag] nav {w.name}: onMesh={ag.isOnNavMesh} agentPos={ag.transform.position.ToString("F1")} path={ag.pathStatus} hasPath={ag.hasPath}");
                    var ringSb = new StringBuilder();
                    // Probes reachability around each worker on rings of radius 2, 4 and 6 m, with
                    // eight points 45 degrees apart on each ring. E.g. ri=2 and s=1 give an angle
                    // of pi/4 and an offset of (2.83, 0, 2.83). Each point is snapped within 2 m
                    // and a path is computed. c counts complete paths and p partial ones. i counts
                    // points with no navmesh nearby, no path, or an invalid status. The output
                    // reads like r4m[c6/p1/i1].
                    for (int ri = 1; ri <= 3; ri++)
                    {
                        int c = 0, p = 0, inv = 0;
                        for (int s = 0; s < 8; s++)
                        {
                            float ang = s * Mathf.PI * 2f / 8f;
                            Vector3 tp = ag.transform.position + new Vector3(Mathf.Cos(ang) * ri * 2f, 0f, Mathf.Sin(ang) * ri * 2f);
                            if (!UnityEngine.AI.NavMesh.SamplePosition(tp, out var hit, 2.0f, -1)) { inv++; continue; }
                            var path = new UnityEngine.AI.NavMeshPath();
                            if (!UnityEngine.AI.NavMesh.CalculatePath(ag.transform.position, hit.position, -1, path)) { inv++; continue; }
                            if (path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete) c++;
                            else if (path.status == UnityEngine.AI.NavMeshPathStatus.PathPartial) p++;
                            else inv++;
                        }
                        ringSb.Append($" r{ri * 2}m[c{c}/p{p}/i{inv}]");
                    }
                    Log.LogInfo($"[Diag] nav {w.name} paths:{ringSb}");
                }
                // Groups navmesh triangles into connected components with a union-find. Triangles
                // are joined when they share an edge, keyed by vertex index, so pieces that touch
                // only at a vertex, or along edges built from distinct duplicate vertices, stay
                // separate. At least three indices are needed to form one triangle.
                if (triangulation.vertices != null && triangulation.indices != null && triangulation.indices.Length >= 3)
                {
                    int nt = triangulation.indices.Length / 3;
                    int[] parent = new int[nt];
                    for (int pi = 0; pi < nt; pi++) parent[pi] = pi;
                    Func<int, int> find = null;
                    // find walks to the root while halving the path, pointing each visited node at
                    // its grandparent so later lookups get shorter. uni attaches the first root
                    // under the second.
                    find = (x) => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };
                    Action<int, int> uni = (a, b) => { int ra = find(a), rb = find(b); if (ra != rb) parent[ra] = rb; };
                    var edges = new Dictionary<long, int>();
                    for (int ti = 0; ti < nt; ti++)
                    {
                        int a = triangulation.indices[ti * 3], b = triangulation.indices[ti * 3 + 1], c = triangulation.indices[ti * 3 + 2];
                        int[] tri = { a, b, c };
                        for (int pi = 0; pi < 3; pi++)
                        {
                            int e0 = tri[pi], e1 = tri[(pi + 1) % 3];
                            // Each edge is ordered smaller index first so both triangles that
                            // share it build the same key, then packed into one long with the
                            // smaller index in the high 32 bits; e.g. indices 7 and 3 give
                            // (3<<32)|7. The first triangle to see an edge records itself, and any
                            // later triangle with that edge is merged with it.
                            if (e0 > e1) { int t = e0; e0 = e1; e1 = t; }
                            long key = ((long)e0 << 32) | (uint)e1;
                            if (edges.TryGetValue(key, out var other)) uni(ti, other);
                            else edges[key] = ti;
                        }
                    }
                    // Counts triangles per root. The log shows how many components exist and the
                    // ten largest as root:triangleCount.
                    var comps = new Dictionary<int, int>();
                    for (int ti = 0; ti < nt; ti++)
                    {
                        var ri = find(ti);
                        comps.TryGetValue(ri, out var cc);
                        comps[ri] = cc + 1;
                    }
                    var sizesSorted = comps.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + ":" + kv.Value).ToArray();
                    Log.LogInfo($"[Diag] navmesh components={comps.Count} top=[{string.Join(",", sizesSorted)}]");
                    // Start and target points are fixed world coordinates named by their labels.
                    // Each is snapped to the navmesh within 2 m, which gives up to 6 × 5 = 30 path
                    // reports with status and corner list. One NavMeshPath object is reused for
                    // every query.
                    var points = new (string, Vector3)[] {
                        ("farmLv1", new Vector3(86.29f, 0.72f, 209.61f)),
                        ("farmLv2", new Vector3(77.5f, 0.72f, 209.6f)),
                        ("market", new Vector3(93.6f, 0.72f, 174.7f)),
                        ("orchardHome", new Vector3(61f, 0.72f, 204.8f)),
                        ("barnHome", new Vector3(100f, 1f, 175.4f)),
                        ("cellarHome", new Vector3(97.6f, 0.9f, 163.7f))
                    };
                    var targets = new (string, Vector3)[] {
                        ("farm1", new Vector3(86.29f,0.72f,209.61f)),
                        ("farm2", new Vector3(80.97f,0.74f,209.12f)),
                        ("greenhouse", new Vector3(107.34f,0.71f,210.75f)),
                        ("barn", new Vector3(103.72f,0.98f,182.22f)),
                        ("orchard", new Vector3(62.41f,0.72f,208.89f))
                    };
                    var path = new UnityEngine.AI.NavMeshPath();
                    foreach (var p in points)
                    {
                        if (!UnityEngine.AI.NavMesh.SamplePosition(p.Item2, out var srcHit, 2.0f, -1)) { Log.LogInfo($"[Diag] path {p.Item1}: no start nav"); continue; }
                        foreach (var t in targets)
                        {
                            if (!UnityEngine.AI.NavMesh.SamplePosition(t.Item2, out var dstHit, 2.0f, -1)) { Log.LogInfo($"[Diag] path {p.Item1}->{t.Item1}: no end nav"); continue; }
                            var ok = UnityEngine.AI.NavMesh.CalculatePath(srcHit.position, dstHit.position, -1, path);
                            var cornersStr = string.Join(";", path.corners.Select(c => c.ToString("F1")));
                            Log.LogInfo($"[Diag] path {p.Item1}->{t.Item1}: ok={ok} status={path.status} corners={path.corners.Length} startHit={srcHit.position.ToString("F1")} endHit={dstHit.position.ToString("F1")} pts=[{cornersStr}]");
                        }
                    }
                    var lineMarkers = new (string, Vector3)[] {
                        ("farmLv1", new Vector3(86.29f, 0.72f, 209.61f)),
                        ("market", new Vector3(93.6f, 0.72f, 174.7f)),
                        ("barnHome", new Vector3(100f, 1f, 175.4f))
                    };
                    foreach (var p in lineMarkers)
                    {
                        if (!UnityEngine.AI.NavMesh.SamplePosition(p.Item2, out var srcHit, 2.0f, -1)) continue;
                        var rowSb = new StringBuilder();
                        for (int x = 88; x >= 72; x--)
                        {
                            if (!UnityEngine.AI.NavMesh.SamplePosition(new Vector3(x, 0.72f, 209.6f), out var dstHit, 1.5f, -1)) { rowSb.Append($" x{x}:none"); continue; }
                            UnityEngine.AI.NavMesh.CalculatePath(srcHit.position, dstHit.position, -1, path);
                            var reached = path.corners.Length > 0 && Vector3.Distance(path.corners[path.corners.Length - 1], dstHit.position) < 0.5f;
                            rowSb.Append($" x{x}:{(path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete ? "C" : (path.status == UnityEngine.AI.NavMeshPathStatus.PathPartial ? "P" : "I"))}{(reached ? "R" : "N")}@{dstHit.position.y:0.0}");
                        }
                        Log.LogInfo($"[Diag] farmline {p.Item1}:{rowSb}");
                    }
                    // Finds the component for each worker and each named place. The point is
                    // snapped within 4 m, the triangle whose centroid is nearest by squared x/z
                    // distance (height ignored) is chosen, and that triangle's root is looked up.
                    // Matching comp values mean the places share one connected walkable region.
                    var queries = new List<(string, Vector3)>();
                    for (int i = 0; i < workers.Length; i++) if (workers[i] != null) queries.Add(("worker:" + workers[i].name, workers[i].transform.position));
                    queries.Add(("farmLv2", new Vector3(80.97f, 0.74f, 209.12f)));
                    queries.Add(("greenhouseLv1", new Vector3(107.34f, 0.71f, 210.75f)));
                    queries.Add(("barnLv2", new Vector3(103.72f, 0.98f, 182.22f)));
                    queries.Add(("orchard", new Vector3(62.41f, 0.72f, 208.89f)));
                    foreach (var q in queries)
                    {
                        if (!UnityEngine.AI.NavMesh.SamplePosition(q.Item2, out var hit, 4f, -1)) { Log.LogInfo($"[Diag] comp {q.Item1}: no navmesh"); continue; }
                        int bestT = -1; float bestD = float.MaxValue;
                        for (int ti = 0; ti < nt; ti++)
                        {
                            var aa = triangulation.vertices[triangulation.indices[ti * 3]];
                            var bb = triangulation.vertices[triangulation.indices[ti * 3 + 1]];
                            var cc = triangulation.vertices[triangulation.indices[ti * 3 + 2]];
                            var centroid = (aa + bb + cc) / 3f;
                            float d = (centroid.x - hit.position.x) * (centroid.x - hit.position.x) + (centroid.z - hit.position.z) * (centroid.z - hit.position.z);
                            if (d < bestD) { bestD = d; bestT = ti; }
                        }
                        // The size printed is the triangle count of the chosen component, from the
                        // counts built above.
                        var comp = bestT >= 0 ? find(bestT) : -1;
                        var size = comps.TryGetValue(comp, out var count) ? count : 0;
                        Log.LogInfo($"[Diag] comp {q.Item1}: hit={hit.position.ToString("F1")} comp={comp} size={size}");
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("[Diag] nav diag failed: " + e.Message); }
        }

        /// <summary>
        /// Lists every employee definition with its type, mesh index and prefab, then the mesh
        /// variants in each distinct prefab; the HashSet keeps a shared prefab from being listed
        /// twice. Last, it logs which children of each live ModWorker's mesh root are active.
        /// </summary>
        internal static void MeshProbe()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.employeeDatabase == null) return;
            var prefabs = new HashSet<GameObject>();
            for (int i = 0; i < gm.employeeDatabase.Count; i++)
            {
                var so = gm.employeeDatabase[i];
                if (so == null) continue;
                Log.LogInfo($"[MeshProbe] emp {so.title} type={so.employeeType} meshIndex={so.meshIndex} prefab={(so.prefab != null ? so.prefab.name : "null")}");
                if (so.prefab == null || !prefabs.Add(so.prefab)) continue;
                LogPrefabMeshes(so.prefab, "  " + so.prefab.name);
            }
            // Live workers: which mesh children are active (the one actually shown).
            foreach (var w in UnityEngine.Object.FindObjectsOfType<ModWorker>())
            {
                if (w == null || w.Controller == null || w.Controller.meshes == null) continue;
                var mt = w.Controller.meshes.transform;
                for (int ci = 0; ci < mt.childCount; ci++)
                {
                    var ch = mt.GetChild(ci);
                    // Only children whose own active flag is set are printed, together with their
                    // child index.
                    if (!ch.gameObject.activeSelf) continue;
                    Log.LogInfo($"  worker {w.name} active [{ci}] {ch.name}");
                }
            }
        }

        /// <summary>
        /// Finds the mesh root from the prefab's RestockerController and falls back to a
        /// CheckoutEmployee, searching inactive children too. It then lists each direct child with
        /// its own active flag, whether it has an Animator with an avatar assigned, and how many
        /// skinned mesh renderers it contains.
        /// </summary>
        private static void LogPrefabMeshes(GameObject prefab, string tag)
        {
            GameObject meshRoot = null;
            var rc = prefab.GetComponentInChildren<RestockerController>(true);
            if (rc != null) meshRoot = rc.meshes;
            if (meshRoot == null)
            {
                var ce = prefab.GetComponentInChildren<CheckoutEmployee>(true);
                if (ce != null) meshRoot = ce.meshes;
            }
            if (meshRoot == null) { Log.LogInfo($"{tag} no meshes"); return; }
            var meshes = meshRoot.transform;
            Log.LogInfo($"{tag} meshes={meshes.name} childCount={meshes.childCount}");
            for (int i = 0; i < meshes.childCount; i++)
            {
                var m = meshes.GetChild(i);
                var an = m.GetComponent<Animator>();
                int smrs = m.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
                Log.LogInfo($"  [{i}] {m.name} active={m.gameObject.activeSelf} animator={(an != null && an.avatar != null)} smr={smrs}");
            }
        }

        /// <summary>
        /// Footprint check on feeder areas: for an unlocked area it logs capacity and configured
        /// use. Then, for every AnimalSO in the item database, it logs the footprint lookup, cell
        /// count and whether TryFindFreeAnimalSpot finds a free spot.
        /// </summary>
        internal static void FootTest()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.itemDatabase == null) return;
            var areas = AutomationStore.GetAreas(WorkerKind.Feeder);
            for (int ai = 0; ai < areas.Count; ai++)
            {
                var a = areas[ai];
                if (!a.IsUnlocked(gm)) continue;
                Log.LogInfo($"[FootTest] area {a.label} id={a.areaId} size={a.Size.ToString("F2")} cap={AutomationStore.AreaCells(a)} configured={AutomationStore.UsedAnimalCells(a, gm)}");
                for (int i = 0; i < gm.itemDatabase.Count; i++)
                {
                    var so = gm.itemDatabase[i] as AnimalSO;
                    if (so == null) continue;
                    bool ok = AutomationStore.TryGetAnimalFootprint(so, out var ext, out var off, out var mask);
                    var found = AutomationStore.TryFindFreeAnimalSpot(a, so, out var spot);
                    Log.LogInfo($"[FootTest] {so.itemName} fp={ok} size={ext.ToString("F2")} centerOff={off.ToString("F2")} mask={mask.value} cells={AutomationStore.AnimalCells(so)} spot={found} {(found ? spot.ToString("F2") : "")}");
                }
                // Stops after the first unlocked area, so later feeder areas are not tested.
                break;
            }
        }

        /// <summary>
        /// Animal layout report on feeder areas: the barn-wide domain and its targets, then for
        /// each unlocked area the AnimalLayout status, assignments, animals inside and planned
        /// placements. Next come single-species capacities, computed once with all animal colliders
        /// off and once with them on, and finally a one-metre ground map over the union of the
        /// tested areas.
        /// </summary>
        internal static void LayoutTest()
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            AutomationStore.InvalidateAreas();
            var areas = AutomationStore.GetAreas(WorkerKind.Feeder);
            var tested = new List<AreaDef>();
            var animalsAll = UnityEngine.Object.FindObjectsOfType<BlockAnimal>();
            // The scene line also prints the name of layer 22 and the count of active animals.
            Log.LogInfo($"[LayoutTest] scene={SceneManager.GetActiveScene().name} layer22={LayerMask.LayerToName(22)} animals={animalsAll.Length}");
            try
            {
                if (AnimalLayout.TryGetBarnDomain(gm, out var dom))
                {
                    var bst = AnimalLayout.GetBarnStatus(gm);
                    var dsb = new StringBuilder();
                    foreach (var kv in AnimalLayout.GetBarnTargets(gm))
                    {
                        var it = gm.GetItemById(kv.Key) as AnimalSO;
                        dsb.Append(it != null ? it.itemName : "?").Append(" x").Append(kv.Value).Append("; ");
                    }
                    Log.LogInfo($"[LayoutTest] global domain={dom.label} min=({dom.minX:F2},{dom.minZ:F2}) max=({dom.maxX:F2},{dom.maxZ:F2}) configured={bst.configured} existing={bst.existingTotal} satisfied={bst.satisfied} missing={bst.missingTotal} over={bst.over} targets=[{dsb}]");
                }
            }
            catch (Exception e) { Log.LogWarning("[LayoutTest] global failed: " + e.Message); }
            for (int ai = 0; ai < areas.Count; ai++)
            {
                var a = areas[ai];
                if (a == null || !a.IsUnlocked(gm)) continue;
                tested.Add(a);
                AnimalConfigStatus st;
                // The area is already in tested, so a GetStatus failure skips only its status
                // lines; the capacity passes and the map still include it.
                try { st = AnimalLayout.GetStatus(a, gm); }
                catch (Exception ex) { Log.LogWarning("[LayoutTest] GetStatus failed: " + ex.Message); continue; }
                var lst = AutomationStore.GetAssignments(WorkerKind.Feeder, a.areaId);
                var sb = new StringBuilder();
                for (int i = 0; i < lst.Count; i++)
                {
                    var so = gm.GetItemById(lst[i].itemId) as AnimalSO;
                    if (so == null) continue;
                    sb.Append(so.itemName).Append(" x").Append(lst[i].count).Append("; ");
                }
                // Each active animal's position is tested twice against the area, with margin 0
                // (logged as strict) and margin 1.5 (logged as margin15). How the margin changes
                // the test is decided inside AutomationStore.Contains.
                int insideCount = 0;
                int margin15Count = 0;
                var sample = new StringBuilder();
                for (int i = 0; i < animalsAll.Length; i++)
                {
                    var b = animalsAll[i];
                    if (b == null) continue;
                    var p = b.transform.position;
                    if (AutomationStore.Contains(a, p, 0f))
                    {
                        insideCount++;
                        var soInside = AnimalLayout.GetAnimalSo(b);
                        // Each animal inside prints as name@(x,z) with its yaw rounded to whole
                        // degrees.
                        sample.Append(" ").Append(soInside != null ? soInside.itemName : "?").Append("@(")
                            .Append(p.x.ToString("F1")).Append(",").Append(p.z.ToString("F1")).Append(")")
                            .Append("yaw=").Append(Mathf.RoundToInt(b.transform.eulerAngles.y));
                    }
                    if (AutomationStore.Contains(a, p, 1.5f)) margin15Count++;
                }
                Log.LogInfo($"[LayoutTest] area {a.label} id={a.areaId} min={a.min.ToString("F2")} max={a.max.ToString("F2")} size={a.Size.ToString("F2")} configured={st.configured} existing={st.existingTotal} satisfied={st.satisfied} missing={st.missingTotal} over={st.over} cfg=[{sb}] strict={insideCount} margin15={margin15Count}");
                if (sample.Length > 0) Log.LogInfo($"[LayoutTest]   animals:" + sample);
                if (st.planned.Count > 0)
                {
                    var ps = new StringBuilder();
                    for (int i = 0; i < st.planned.Count; i++)
                    {
                        var pl = st.planned[i];
                        // Planned placements print as (x,z) with the yaw rounded to whole degrees.
                        ps.Append(" (").Append(pl.position.x.ToString("F2")).Append(",").Append(pl.position.z.ToString("F2")).Append(")")
                            .Append("yaw").Append(Mathf.RoundToInt(pl.yaw));
                    }
                    Log.LogInfo($"[LayoutTest]   planned:" + ps);
                }
            }
            // Switches off every enabled collider on or under each active animal, inactive
            // children included, so that physics queries made while computing capacity do not hit
            // the animals. Only colliders switched off here are recorded, so colliders that were
            // already disabled stay disabled when the finally block restores the rest.
            var disabledColliders = new List<Collider>();
            try
            {
                for (int ai = 0; ai < animalsAll.Length; ai++)
                {
                    var b = animalsAll[ai];
                    if (b == null) continue;
                    var cols = b.GetComponentsInChildren<Collider>(true);
                    for (int k = 0; k < cols.Length; k++)
                    {
                        if (cols[k] == null || !cols[k].enabled) continue;
                        cols[k].enabled = false;
                        disabledColliders.Add(cols[k]);
                    }
                }
                Physics.SyncTransforms();
                for (int ai = 0; ai < tested.Count; ai++)
                {
                    var a = tested[ai];
                    var lst = AutomationStore.GetAssignments(WorkerKind.Feeder, a.areaId);
                    for (int i = 0; i < lst.Count; i++)
                    {
                        var so = gm.GetItemById(lst[i].itemId) as AnimalSO;
                        if (so == null) continue;
                        // The false argument gives the maxAlone figure, computed while the
                        // animals' colliders are off.
                        var aloneCap = AnimalLayout.MaxSingleSpecies(a, so, false);
                        Log.LogInfo($"[LayoutTest] {a.label} {so.itemName} maxAlone={aloneCap}");
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("[LayoutTest] empty-area test failed: " + e.Message); }
            finally
            {
                // Runs even when the capacity test throws, so the animals get their colliders
                // back. The null check skips colliders that were destroyed in the meantime.
                for (int i = 0; i < disabledColliders.Count; i++)
                    if (disabledColliders[i] != null) disabledColliders[i].enabled = true;
                Physics.SyncTransforms();
            }
            // Second pass with colliders restored and the flag set to true, logged as
            // maxWithExisting, so it can be compared with maxAlone.
            for (int ai = 0; ai < tested.Count; ai++)
            {
                var a = tested[ai];
                var lst = AutomationStore.GetAssignments(WorkerKind.Feeder, a.areaId);
                for (int i = 0; i < lst.Count; i++)
                {
                    var so = gm.GetItemById(lst[i].itemId) as AnimalSO;
                    if (so == null) continue;
                    var capEx = AnimalLayout.MaxSingleSpecies(a, so, true);
                    Log.LogInfo($"[LayoutTest] {a.label} {so.itemName} maxWithExisting={capEx}");
                }
            }
            // Builds the union box of all tested areas with component-wise Vector3.Min and Max, so
            // the map covers every tested area and any gap between them.
            if (tested.Count > 0)
            {
                var uMin = tested[0].min;
                var uMax = tested[0].max;
                for (int i = 1; i < tested.Count; i++)
                {
                    uMin = Vector3.Min(uMin, tested[i].min);
                    uMax = Vector3.Max(uMax, tested[i].max);
                }
                // The placement mask comes from the first AnimalSO in the item database whose
                // footprint lookup succeeds; if none succeeds, no map is drawn.
                AnimalSO refSo = null;
                for (int i = 0; i < gm.itemDatabase.Count && refSo == null; i++)
                {
                    var so = gm.itemDatabase[i] as AnimalSO;
                    if (so != null && AnimalLayout.GetFootprint(so).ok) refSo = so;
                }
                if (refSo != null)
                {
                    var mask = AnimalLayout.GetFootprint(refSo).placementMask;
                    var res = 1f;
                    // Uses one-metre cells; e.g. a union 10.4 m wide in x gives CeilToInt(10.4) =
                    // 11 columns, with cell centres at uMin.x + 0.5, + 1.5 and so on. Each centre
                    // is raycast straight down for 16 m from 3 m above the top of the union,
                    // against the placement mask and ignoring triggers. A hit prints # and a miss
                    // prints ., one line per z row.
                    int nx = Mathf.CeilToInt((uMax.x - uMin.x) / res);
                    int nz = Mathf.CeilToInt((uMax.z - uMin.z) / res);
                    float probe = uMax.y + 3f;
                    Log.LogInfo($"[LayoutTest] union min={uMin.ToString("F2")} max={uMax.ToString("F2")} cell={res} mask={mask.value}");
                    for (int z = 0; z < nz; z++)
                    {
                        var row = new StringBuilder();
                        for (int x = 0; x < nx; x++)
                        {
                            var lp = new Vector3(uMin.x + (x + 0.5f) * res, probe, uMin.z + (z + 0.5f) * res);
                            bool g = Physics.Raycast(lp, Vector3.down, out _, 16f, mask.value, QueryTriggerInteraction.Ignore);
                            row.Append(g ? '#' : '.');
                        }
                        Log.LogInfo($"[LayoutTest] map {z:00} {row}");
                    }
                }
            }
        }

        /// <summary>
        /// Item report: each AnimalSO's product, meats, knife and growth data; trees and bee hives
        /// (first 12 of each); knife purchasables; knife-like tools; a classification of all
        /// registered item instances; stand blocks with collider bounds; and Freezer-tagged zones.
        /// </summary>
        internal static void ItemProbe()
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            Log.LogInfo($"[ItemProbe] scene={SceneManager.GetActiveScene().name} coins={ModEmployees.GetCoins(gm)}");
            // all animals with meat / knife / grow info + chain knives
            var animals = new List<AnimalSO>();
            // Knife ids collected from the animal prefabs are used later to pick knife
            // purchasables even when their names do not match the text fragments.
            var knives = new HashSet<long>();
            int toolCount = 0;
            foreach (var item in gm.itemDatabase)
            {
                var animal = item as AnimalSO;
                if (animal != null) animals.Add(animal);
                if (item is ToolSO) toolCount++;
            }
            foreach (var a in animals)
            {
                var meats = "";
                if (a.meats != null)
                    for (int i = 0; i < a.meats.Count; i++)
                        meats += (i > 0 ? "," : "") + (a.meats[i] != null ? a.meats[i].itemName + "#" + a.meats[i].id + "x" + a.meats[i].amount + "@" + a.meats[i].basePrice : "null");
                // Product, meat and knife entries each print as name#id, then x and the stack
                // amount, then @ and the base price.
                var product = a.productSO != null ? a.productSO.itemName + "#" + a.productSO.id + "x" + a.productSO.amount + "@" + a.productSO.basePrice : "null";
                var block = a.prefab != null ? a.prefab.GetComponent<BlockAnimal>() : null;
                // Looks for BlockAnimal on the prefab root first, then among its children,
                // inactive ones included.
                if (block == null && a.prefab != null) block = a.prefab.GetComponentInChildren<BlockAnimal>(true);
                var knife = block != null ? block.knife : null;
                if (knife != null) knives.Add(knife.id);
                var knifeStr = knife != null ? knife.itemName + "#" + knife.id + "x" + knife.amount + "@" + knife.basePrice : "null";
                Log.LogInfo($"[ItemProbe] animal {a.itemName}#{a.id} price={a.basePrice} product={product} meats={meats} knife={knifeStr} grow={a.daysToGrowth} harvestAfter={a.daysToHarvestAfterGrowth} disableRot={a.disableRotation}");
            }
            // trees / bee hives / fish traps
            var trees = UnityEngine.Object.FindObjectsOfType<BlockTree>(true);
            var hives = UnityEngine.Object.FindObjectsOfType<BlockBeeHive>(true);
            Log.LogInfo($"[ItemProbe] BlockTree={trees.Length} BlockBeeHive={hives.Length} toolItems={toolCount}");
            int ti = 0;
            foreach (var tr in trees)
            {
                if (tr == null) continue;
                var so = tr.blockSO;
                Log.LogInfo($"[ItemProbe] tree[{ti}] pos={tr.transform.position} blockSO={(so != null ? so.itemName + "#" + so.id : "null")} type={(so != null ? so.GetType().Name : "null")}");
                ti++;
                if (ti >= 12) break;
            }
            int hi = 0;
            foreach (var h in hives)
            {
                if (h == null) continue;
                Log.LogInfo($"[ItemProbe] hive[{hi}] pos={h.transform.position} blockSO={(h.blockSO != null ? h.blockSO.itemName + "#" + h.blockSO.id : "null")} output={(h.output != null ? h.output.itemName + "#" + h.output.id : "null")} input={(h.input != null ? h.input.itemName + "#" + h.input.id : "null")} requiredDays={h.requiredDays} radius={h.treeDetectionRadius}");
                hi++;
                if (hi >= 12) break;
            }
            // Purchasables: knives / traps in the shop
            var buys = UnityEngine.Object.FindObjectsOfType<Purchasable>(true);
            var seenPurch = new HashSet<long>();
            foreach (var p in buys)
            {
                if (p == null || p.itemSO == null) continue;
                var nm = (p.itemSO.itemName ?? "").ToLowerInvariant();
                // A purchasable is listed when its lower-cased name contains either of the two
                // fragments or its id is a known animal knife. The id set keeps each item to one
                // line even when several shop copies exist.
                bool knifeName = nm.Contains("knife") || nm.Contains("刀");
                bool isKnifeSO = knives.Contains(p.itemSO.id);
                if (!knifeName && !isKnifeSO) continue;
                if (!seenPurch.Add(p.itemSO.id)) continue;
                Log.LogInfo($"[ItemProbe] purch {p.itemSO.itemName}#{p.itemSO.id} type={p.itemSO.GetType().Name} price={p.GetPrice()} pos={p.transform.position} root={PathOf(p.transform)}");
            }
            // ToolSO items that look like knives / traps
            foreach (var so in gm.itemDatabase)
            {
                if (so == null) continue;
                var nm = (so.itemName ?? "").ToLowerInvariant();
                var tool = so as ToolSO;
                if (tool == null) continue;
                if (nm.Contains("knife") || nm.Contains("刀"))
                    Log.LogInfo($"[ItemProbe] tool {so.itemName}#{so.id} amount={so.amount} basePrice={so.basePrice}");
            }
            // placed item stand classification
            var registry = ItemRegistry.Instance;
            if (registry != null)
            {
                var all = registry.GetAll();
                int onStand = 0, inFreezer = 0, elsewhere = 0;
                int logged = 0;
                foreach (var it in all)
                {
                    if (it == null) continue;
                    // Freezer state takes priority: an item that is in a freezer and also flagged
                    // on a stand counts as freezer, so the three counts split all non-null items.
                    // Only the first 25 items that are in a freezer, on a stand, or hold a
                    // positive amount are printed.
                    var fz = it.IsInFreezer();
                    var standing = it.onStand.Value && !fz;
                    if (fz) inFreezer++;
                    else if (standing) onStand++;
                    else elsewhere++;
                    if (logged < 25 && it.itemSO != null && (fz || standing || it.amount.Value > 0))
                    {
                        Log.LogInfo($"[ItemProbe] item {it.itemSO.itemName}#{it.itemSO.id} x{it.amount.Value} cost={it.cost} onStand={it.onStand.Value} freezer={fz} pos={it.transform.position} parent={(it.transform.parent != null ? it.transform.parent.name : "null")}");
                        logged++;
                    }
                }
                Log.LogInfo($"[ItemProbe] items total={all.Count} onStand={onStand} freezer={inFreezer} loose={elsewhere}");
            }
            // Block standBlocks sample with their collider AABBs
            int sCounted = 0;
            foreach (var b in UnityEngine.Object.FindObjectsOfType<Block>(true))
            {
                // Counts every block whose definition is a stand but prints only the first 15,
                // with bounds taken over enabled colliders. A block with no enabled collider
                // prints col=none, and the first collider replaces the placeholder bounds so the
                // pivot stays out of the union.
                if (b == null || b.blockSO == null || !b.blockSO.isStand) continue;
                sCounted++;
                if (sCounted <= 15)
                {
                    var cols = b.GetComponentsInChildren<Collider>(true);
                    var first = true;
                    var bnds = new Bounds(b.transform.position, Vector3.zero);
                    foreach (var c in cols)
                    {
                        if (c == null || !c.enabled) continue;
                        if (first) { bnds = c.bounds; first = false; }
                        else bnds.Encapsulate(c.bounds);
                    }
                    Log.LogInfo($"[ItemProbe] stand[{sCounted - 1}] {b.gameObject.name} so={b.blockSO.itemName}#{b.blockSO.id} type={b.GetType().Name} pos={b.transform.position} col={(first ? "none" : bnds.center + "/" + bnds.size)}");
                }
            }
            Log.LogInfo($"[ItemProbe] standBlocks={sCounted}");
            // freezer zones: GameObject tag "Freezer"
            try
            {
                var zones = GameObject.FindGameObjectsWithTag("Freezer");
                Log.LogInfo($"[ItemProbe] freezerTagged={zones.Length}");
                int fi = 0;
                foreach (var z in zones)
                {
                    // Null zones and zones past the first 12 are not printed but still advance fi,
                    // so the printed indices match positions in the tag search result.
                    if (z == null || fi >= 12) { fi++; continue; }
                    var cols = z.GetComponentsInChildren<Collider>(true);
                    var first = true;
                    var bnds = new Bounds(z.transform.position, Vector3.zero);
                    foreach (var c in cols)
                    {
                        if (c == null) continue;
                        if (first) { bnds = c.bounds; first = false; }
                        else bnds.Encapsulate(c.bounds);
                    }
                    Log.LogInfo($"[ItemProbe] freezer[{fi}] {z.name} pos={z.transform.position} layer={z.layer} bounds={(first ? "none" : bnds.center + "/" + bnds.size)} parent={(z.transform.parent != null ? z.transform.parent.name : "null")}");
                    fi++;
                }
            }
            catch (Exception e) { Log.LogWarning("[ItemProbe] freezer tag probe failed: " + e.Message); }
        }

        /// <summary>
        /// Fishing report: fish traps with harvest counter, current fish and common catch list
        /// (first 30); fishing zones; item definitions that are traps or have fishing-related
        /// names; matching purchasables (first 30); animated NPCs under each store; and loose meat
        /// lying in the world (first 20).
        /// </summary>
        internal static void FishProbe()
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            var zones = UnityEngine.Object.FindObjectsOfType<FishingZone>(true);
            var traps = UnityEngine.Object.FindObjectsOfType<BlockFishTrap>(true);
            Log.LogInfo($"[FishProbe] scene={SceneManager.GetActiveScene().name} coins={ModEmployees.GetCoins(gm)} traps={traps.Length} zones={zones.Length}");
            // Trap inventory with possible catch table.
            int ti = 0;
            foreach (var t in traps)
            {
                if (t == null) continue;
                var so = t.blockSO;
                string common = "";
                if (t.commonFishes != null)
                    foreach (var f in t.commonFishes)
                        common += (common.Length > 0 ? "," : "") + (f != null ? f.itemName + "#" + f.id : "null");
                long cf = -1;
                try
                {
                    // currentFish is a private network variable read through reflection. -1 means
                    // the field was not found, and a reflection failure is swallowed so the trap
                    // line is still written.
                    var fi = typeof(BlockFishTrap).GetField("currentFish", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    var nv = fi != null ? fi.GetValue(t) as Unity.Netcode.NetworkVariable<long> : null;
                    if (nv != null) cf = nv.Value;
                }
                catch { }
                // harvest prints the networked harvest count over the trap's maximum, and parent
                // gives the trap's full hierarchy path.
                Log.LogInfo($"[FishProbe] trap[{ti}] pos={t.transform.position} rot={t.transform.eulerAngles.ToString("F0")} so={(so != null ? so.itemName + "#" + so.id + " price=" + so.basePrice : "null")} harvest={t.harvestCount.Value}/{t.maxHarvest} fish={cf} common={common} parent={PathOf(t.transform)}");
                ti++;
                if (ti >= 30) break;
            }
            // Fishing zones: probability and fish tables.
            foreach (var z in zones)
            {
                if (z == null) continue;
                Log.LogInfo($"[FishProbe] zone {PathOf(z.transform)} pos={z.transform.position} probability={z.probability} fishes={(z.fishes != null ? z.fishes.Count : 0)}");
            }
            // Items: traps (BlockSO with prefab BlockFishTrap) and fish
            foreach (var item in gm.itemDatabase)
            {
                if (item == null) continue;
                var bs = item as BlockSO;
                bool isTrap = false;
                int maxH = 0;
                // An item counts as a trap when its block prefab has a BlockFishTrap anywhere
                // below it, inactive children included; its maxHarvest is then shown, and
                // otherwise 0.
                if (bs != null && bs.prefab != null)
                {
                    var t = bs.prefab.GetComponentInChildren<BlockFishTrap>(true);
                    isTrap = t != null;
                    if (t != null) maxH = t.maxHarvest;
                }
                var nm = (item.itemName ?? "").ToLowerInvariant();
                // Name matching uses lower-cased English fragments plus several literal non-Latin
                // fragments. An item is listed if it is a trap or matches by name.
                bool fishy = nm.Contains("fish") || nm.Contains("trap") || nm.Contains("rod") || nm.Contains("bait") || nm.Contains("hook") || nm.Contains("鱼") || nm.Contains("笼") || nm.Contains("钓") || nm.Contains("饵");
                if (!isTrap && !fishy) continue;
                Log.LogInfo($"[FishProbe] item {item.itemName}#{item.id} type={item.GetType().Name} basePrice={item.basePrice} amount={item.amount} trap={isTrap} maxHarvest={maxH}");
            }
            // Purchasables: traps / fish rod
            var buys = UnityEngine.Object.FindObjectsOfType<Purchasable>(true);
            int purchCount = 0;
            foreach (var p in buys)
            {
                if (p == null || p.itemSO == null) continue;
                bool isTrap = false;
                var b = p.itemSO as BlockSO;
                if (b != null && b.prefab != null) isTrap = b.prefab.GetComponentInChildren<BlockFishTrap>(true) != null;
                var nm = (p.itemSO.itemName ?? "").ToLowerInvariant();
                // The purchasable filter uses the same fragments as the item filter except hook.
                bool fishy = nm.Contains("fish") || nm.Contains("trap") || nm.Contains("rod") || nm.Contains("bait") || nm.Contains("鱼") || nm.Contains("笼") || nm.Contains("钓") || nm.Contains("饵");
                if (!isTrap && !fishy) continue;
                Log.LogInfo($"[FishProbe] purch {p.itemSO.itemName}#{p.itemSO.id} type={p.itemSO.GetType().Name} price={p.GetPrice()} pos={p.transform.position} root={PathOf(p.transform)}");
                purchCount++;
                if (purchCount >= 30) break;
            }
            // Vendor NPCs: anything under each store in current scene.
            try
            {
                var stores = GameObject.Find("Stores");
                if (stores != null)
                {
                    Log.LogInfo($"[FishProbe] stores at {stores.transform.position}");
                    foreach (Transform c in stores.transform)
                    {
                        Log.LogInfo($"[FishProbe] store {c.name} pos={c.position} children={c.childCount}");
                        int n = 0;
                        // Keeps animators that have no Purchasables node between them and the
                        // store and that have a skinned mesh renderer below them, up to six per
                        // store. These lines are written at warning level.
                        foreach (var an in c.GetComponentsInChildren<Animator>(true))
                        {
                            if (an == null) continue;
                            // Skip world-display purchasable models (they sit under
                            // a "Purchasables" rig node). Keep free roaming vendor NPCs.
                            bool isPurch = false;
                            // The walk up the parents stops at the store transform, so a
                            // Purchasables node above the store is not considered.
                            for (var t = an.transform; t != null && t != c; t = t.parent)
                                if (t.name == "Purchasables") { isPurch = true; break; }
                            if (isPurch) continue;
                            if (an.GetComponentInChildren<SkinnedMeshRenderer>(true) == null) continue;
                            Log.LogWarning($"[FishProbe] npc store={c.name} path={PathOf(an.transform)} pos={an.transform.position}");
                            if (++n >= 6) break;
                        }
                    }
                }
                else Log.LogWarning("[FishProbe] Stores not found");
            }
            catch (Exception e) { Log.LogWarning("[FishProbe] stores failed: " + e.Message); }
            // Only loose meat items currently in the world (top niche).
            var registry = ItemRegistry.Instance;
            if (registry != null)
            {
                // Collects the meat item ids from every animal's meat list, so loose instances can
                // be matched by id.
                var meatIds = new HashSet<long>();
                foreach (var it in gm.itemDatabase)
                {
                    var an = it as AnimalSO;
                    if (an == null || an.meats == null) continue;
                    foreach (var me in an.meats) if (me != null) meatIds.Add(me.id);
                }
                int loose = 0;
                foreach (var it in registry.GetAll())
                {
                    // Skips empty stacks and items that are on a stand or in a freezer. The loop
                    // stops after 20 matches, so looseMeatCount never exceeds 20.
                    if (it == null || it.itemSO == null || it.amount.Value <= 0) continue;
                    if (it.onStand.Value || it.IsInFreezer()) continue;
                    if (!meatIds.Contains(it.itemSO.id)) continue;
                    Log.LogInfo($"[FishProbe] looseMeat {it.itemSO.itemName}#{it.itemSO.id} x{it.amount.Value} cost={it.cost} pos={it.transform.position}");
                    if (++loose >= 20) break;
                }
                Log.LogInfo($"[FishProbe] looseMeatCount={loose}");
            }
        }
    }
}
