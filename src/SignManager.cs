/*
 * Keeps up to three interactable signs in the current game scene, one each for the feeder, grower
 * and fisher workers. Each EnsureSigns call resolves every worker's anchor and passes it to
 * EnsureOne, which builds, moves or re-aims that worker's sign. The anchor is a vendor NPC found
 * by scanning shop stands, or else the worker's home, an area nav point or a start position.
 * Placement picks a NavMesh point on a ring around the anchor while keeping clear of the sign
 * placed just before it, so the order barn, farm, fisher matters. Each sign is a root with a
 * NetworkObject, a BoxCollider and a ModSignInteractable, dressed with a copy of the game's sign
 * block prefab carrying the label, or with a two-cube board when that build does not finish.
 * Static fields hold the signs and their last anchors and are reset when the active scene name
 * changes.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace OldMarketAutomation
{
    /// <summary>
    /// In-world signs for the barn (feeder), farm (grower) and fisher
    /// workers. Each sign stands next to its worker's vendor, or else
    /// the worker's home, and interacting with it toggles that
    /// worker's automation panel.
    /// </summary>
    public static class SignManager
    {
        /// <summary>
        /// Block id that FindSignSO looks for first; any other BlockSO whose prefab has a BlockSign
        /// is used only when no block carries this id.
        /// </summary>
        private const long FloorSignId = 1720823079199L;

        /// <summary>
        /// Cached sign roots. Unity's overloaded null check makes a destroyed sign read as null, so
        /// EnsureOne builds a new one on the next call.
        /// </summary>
        private static GameObject _barnSign;
        private static GameObject _farmSign;
        private static GameObject _fisherSign;
        // The anchor each sign was last placed for -- so the world
        // can be re-scanned cheaply and a sign only moves when its
        // anchor actually moves.
        private static Vector3 _barnAnchor;
        private static Vector3 _farmAnchor;
        private static Vector3 _fisherAnchor;
        /// <summary>
        /// Each is null until EnsureSigns has built it in the current scene, and again right after
        /// a scene change.
        /// </summary>
        public static GameObject BarnSign => _barnSign;
        public static GameObject FarmSign => _farmSign;
        public static GameObject FisherSign => _fisherSign;

        /// <summary>
        /// Returns early on the menu and startup scenes and while GameManager.Instance is null, so
        /// no sign is made before a game world exists.
        /// </summary>
        public static void EnsureSigns()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (scene == "MainMenu" || scene == "PreStartup" || scene == "StartupSteam")
                return;
            if (GameManager.Instance == null) return;
            // _scene starts empty, so the first call in a game scene takes this branch; on any
            // later scene change the old references and anchors are dropped so all three signs are
            // built afresh.
            if (_scene != scene)
            {
                _scene = scene;
                _barnSign = null;
                _farmSign = null;
                _fisherSign = null;
                _barnAnchor = Vector3.zero;
                _farmAnchor = Vector3.zero;
                _fisherAnchor = Vector3.zero;
            }
            try
            {
                // Facing reference: the camera position, else a fixed spot.
                Vector3 refPos = new Vector3(10.72f, 5.3f, -24.26f);
                // A camera at or next to the world origin (squared magnitude 0.01 or less) is
                // treated as not yet placed, and the fixed spot is kept.
                if (Camera.main != null)
                {
                    Vector3 cam = Camera.main.transform.position;
                    if (cam.sqrMagnitude > 0.01f) { refPos = cam; }
                }

                // Anchors are looked up again on every call; EnsureOne acts only when they differ
                // enough from the stored ones.
                Vector3 barnAnchor = GetSignAnchor(WorkerKind.Feeder, out string barnSource);
                Vector3 farmAnchor = GetSignAnchor(WorkerKind.Grower, out string farmSource);
                Vector3 fisherAnchor = GetSignAnchor(WorkerKind.Fisher, out string fisherSource);

                // The barn sign has no sign to avoid, the farm sign keeps 2 m from the barn sign,
                // and the fisher sign keeps clear of the farm sign, or of the barn sign when the
                // farm sign is missing.
                EnsureOne(ref _barnSign, "Barn", WorkerKind.Feeder,
                    barnAnchor, null, refPos, ModLoc.T("sign.barn"),
                    ref _barnAnchor, barnSource);
                EnsureOne(ref _farmSign, "Farm", WorkerKind.Grower,
                    farmAnchor, _barnSign, refPos, ModLoc.T("sign.farm"),
                    ref _farmAnchor, farmSource);
                EnsureOne(ref _fisherSign, "Fisher", WorkerKind.Fisher,
                    fisherAnchor, _farmSign != null ? _farmSign : _barnSign,
                    refPos, ModLoc.T("sign.fisher"),
                    ref _fisherAnchor, fisherSource);
            }
            catch (Exception ex)
            {
                // Any exception is logged and ends this call; signs already built stay in place,
                // and the next call tries again.
                Plugin.Log.LogWarning("[Sign] failed: " + ex);
            }
        }

        /// <summary>
        /// Writes the new object back through sign and the anchor it was placed for through home. A
        /// missing sign is built at FindSignPos facing the anchor. A sign whose anchor has moved
        /// more than 3 m (squared distance over 9) is repositioned: an anchor shift from (0,0,0) to
        /// (2,0,2) gives 8 and leaves it put, while (3,0,1) gives 10 and moves it. Otherwise only
        /// the facing is corrected.
        /// </summary>
        private static void EnsureOne(ref GameObject sign, string name,
            WorkerKind kind, Vector3 anchor, GameObject other,
            Vector3 refPos, string label, ref Vector3 home, string source)
        {
            if (sign == null)
            {
                Vector3 pos = FindSignPos(anchor, other);
                sign = BuildSign(name, kind, pos, Flat(anchor - pos), label);
                home = anchor;
                Plugin.Log.LogInfo(string.Format(
                    "[Sign] created {0} kind={1} at {2} anchor={3} ({4})",
                    name, kind, pos.ToString("F1"), anchor.ToString("F1"), source));
            }
            else if ((home - anchor).sqrMagnitude > 9f)
            {
                // Anchor relocated -- move the sign with it.
                Vector3 pos = FindSignPos(anchor, other);
                sign.transform.SetPositionAndRotation(pos,
                    Quaternion.LookRotation(Flat(anchor - pos), Vector3.up));
                home = anchor;
                Plugin.Log.LogInfo("[Sign] moved " + name + " to " + pos.ToString("F1") +
                    " anchor=" + anchor.ToString("F1") + " (" + source + ")");
            }
            else if ((sign.transform.position - anchor).sqrMagnitude >= 0.01f)
            {
                // Re-aim at the anchor if the facing has drifted.
                Vector3 f = Flat(anchor - sign.transform.position);
                if (Quaternion.Angle(sign.transform.rotation,
                        Quaternion.LookRotation(f, Vector3.up)) > 20f)
                    sign.transform.rotation = Quaternion.LookRotation(f, Vector3.up);
            }
        }

        /// <summary>
        /// Horizontal unit direction for LookRotation, so signs stay upright: (3, 5, 4) becomes
        /// (0.6, 0, 0.8). A vector with almost no horizontal part (squared length under 0.0001)
        /// yields Vector3.forward rather than a zero vector.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        /// <summary>
        /// Feeder tries the feed vendor, Fisher the fish vendor and Orchard the seed vendor.
        /// Grower, and any kind whose vendor lookup fails, falls through to GetWorkerAnchor, and
        /// source records which path was taken for the log.
        /// </summary>
        private static Vector3 GetSignAnchor(WorkerKind kind, out string source)
        {
            if (kind == WorkerKind.Orchard)
            {
                if (TryGetSeedVendorAnchor(out Vector3 vendorPos, out string vendorSource))
                {
                    source = vendorSource;
                    return vendorPos;
                }
            }
            else if (kind == WorkerKind.Feeder)
            {
                if (TryGetFeedVendorAnchor(out Vector3 vendorPos, out string vendorSource))
                {
                    source = vendorSource;
                    return vendorPos;
                }
            }
            else if (kind == WorkerKind.Fisher)
            {
                if (TryGetFishVendorAnchor(out Vector3 vendorPos, out string vendorSource))
                {
                    source = vendorSource;
                    return vendorPos;
                }
            }
            source = "worker/area home";
            return GetWorkerAnchor(kind);
        }

        // Locate the fish vendor the same way as the feed vendor: find
        // the shop's fishing rod (or fish trap) Purchasable, climb to
        // its stand under "Stores", and take the nearest animated NPC
        // on that stand that is not part of the stock.
        public static bool TryGetFishVendorAnchor(out Vector3 pos, out string source)
        {
            // Outputs are preset so every false return, including the one after the catch, leaves
            // pos at zero and source null.
            pos = Vector3.zero;
            source = null;
            try
            {
                // The first match in scan order wins. A fish-trap block stall is tested before the
                // ToolSO name check, so it matches even though it is not a tool.
                Purchasable[] all = WorldScan.Find<Purchasable>(1.5f);
                Purchasable rod = null;
                for (int i = 0; i < all.Length; i++)
                {
                    Purchasable p = all[i];
                    if (p == null || p.itemSO == null) continue;
                    // A BlockSO holding a BlockFishTrap prefab (the
                    // Fishing Trap shop stall) is also a fish
                    // vendor -- match it as well as the rod.
                    if (p.itemSO is BlockSO fishBlock &&
                        fishBlock.prefab != null &&
                        fishBlock.prefab.GetComponentInChildren
                            <BlockFishTrap>(true) != null)
                    {
                        rod = p; break;
                    }
                    if (!(p.itemSO is ToolSO tool)) continue;
                    string nm = (tool.itemName ?? "").ToLowerInvariant();
                    if (nm.Contains("fishing") || nm.Contains("fishing_rod"))
                    {
                        rod = p; break;
                    }
                }
                if (rod == null) return false;

                // Climbs until the parent is named Stores, leaving stand as that node's direct
                // child; reaching the root without one means the item is not in a shop, and the
                // lookup fails.
                Transform stand = rod.transform;
                while (stand.parent != null && stand.parent.name != "Stores")
                    stand = stand.parent;
                if (stand.parent == null) return false;

                Transform best = null;
                float bestDist = float.MaxValue;
                // Only active Animators under the stand count. Ones below a Purchasables node are
                // display stock, and ones without a SkinnedMeshRenderer are skipped. Of the rest,
                // the one nearest the matched item by squared distance becomes the anchor.
                foreach (Animator anim in
                    stand.GetComponentsInChildren<Animator>(false))
                {
                    if (anim == null) continue;
                    Transform animTr = anim.transform;
                    bool inStock = false;
                    for (Transform t = animTr; t != null && t != stand;
                        t = t.parent)
                        if (t.name == "Purchasables") { inStock = true; break; }
                    if (inStock) continue;
                    if (animTr.GetComponentInChildren<SkinnedMeshRenderer>()
                        == null) continue;
                    float d = Vector3.SqrMagnitude(animTr.position -
                        rod.transform.position);
                    if (d < bestDist) { bestDist = d; best = animTr; }
                }

                if (best != null)
                {
                    pos = best.position;
                    source = "vendor:FishNPC " + best.name;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the first active Gardener whose item list holds a SeedSO or any item with "seed"
        /// in its name, ignoring case. The Gardener's own position is the anchor, with no stand
        /// climb or nearest-NPC search.
        /// </summary>
        private static bool TryGetSeedVendorAnchor(
            out Vector3 pos, out string source)
        {
            pos = Vector3.zero;
            source = null;
            try
            {
                foreach (Gardener g in WorldScan.Find<Gardener>(1.5f))
                {
                    if (g == null || !g.isActiveAndEnabled ||
                        g.items == null) continue;
                    bool seedCatalog = false;
                    for (int i = 0; i < g.items.Count; i++)
                    {
                        ItemSO item = g.items[i];
                        if (item is SeedSO ||
                            (item != null && item.itemName != null &&
                             item.itemName.IndexOf("seed",
                                 StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            seedCatalog = true; break;
                        }
                    }
                    if (!seedCatalog) continue;
                    pos = g.transform.position;
                    source = "vendor:Gardener " + g.name;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Uses the same stand walk as the fish lookup, but the stock item is the first ToolSO
        /// whose lower-cased name contains grass, feed or hay, and distance is measured from that
        /// item.
        /// </summary>
        private static bool TryGetFeedVendorAnchor(out Vector3 pos, out string source)
        {
            pos = Vector3.zero;
            source = null;
            try
            {
                Purchasable[] all = WorldScan.Find<Purchasable>(1.5f);
                Purchasable bag = null;
                for (int i = 0; i < all.Length; i++)
                {
                    Purchasable p = all[i];
                    if (p == null || p.itemSO == null) continue;
                    if (!(p.itemSO is ToolSO)) continue;
                    string nm = (p.itemSO.itemName ?? "").ToLowerInvariant();
                    if (nm.Contains("grass") || nm.Contains("feed") ||
                        nm.Contains("hay")) { bag = p; break; }
                }
                if (bag == null) return false;
                Transform stand = bag.transform;
                while (stand.parent != null && stand.parent.name != "Stores")
                    stand = stand.parent;
                if (stand.parent == null) return false;
                Transform best = null;
                float bestDist = float.MaxValue;
                foreach (Animator anim in
                    stand.GetComponentsInChildren<Animator>(false))
                {
                    if (anim == null) continue;
                    Transform animTr = anim.transform;
                    bool inStock = false;
                    for (Transform t = animTr; t != null && t != stand; t = t.parent)
                        if (t.name == "Purchasables") { inStock = true; break; }
                    if (inStock) continue;
                    if (animTr.GetComponentInChildren<SkinnedMeshRenderer>() == null)
                        continue;
                    float d = Vector3.SqrMagnitude(animTr.position -
                        bag.transform.position);
                    if (d < bestDist) { bestDist = d; best = animTr; }
                }
                if (best != null)
                {
                    pos = best.position;
                    source = "vendor:FeedNPC " + best.name;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Each kind maps to a fixed employee id, and Fisher and any unlisted kind share the last
        /// one. The first spawned worker with that id gives its HomePosition, or its current
        /// position when the home is zero. Without one, the preferred area's nav point is used
        /// (true flag first, then false), then the EmployeeSO's initialPosition. Last comes the
        /// same fixed spot EnsureSigns uses as its default reference, which any exception also
        /// leads to.
        /// </summary>
        private static Vector3 GetWorkerAnchor(WorkerKind kind)
        {
            long want = kind == WorkerKind.Feeder
                ? ModEmployees.FeederId
                : kind == WorkerKind.Orchard
                    ? ModEmployees.OrchardId
                    : kind == WorkerKind.Grower
                        ? ModEmployees.GrowerId
                        : ModEmployees.FisherId;
            try
            {
                foreach (ModWorker w in WorldScan.Find<ModWorker>(1.5f))
                {
                    if (w == null || w.EmployeeId != want) continue;
                    // Vector3.zero is read as no home set.
                    if (w.HomePosition != Vector3.zero) return w.HomePosition;
                    return w.transform.position;
                }
                // Worker might not have spawned yet -- fall back to the
                // preferred area's NavPoint, then the EmployeeSO.
                GameManager gm = GameManager.Instance;
                if (gm != null)
                {
                    AreaDef area = AutomationStore.GetPreferredArea(kind, true);
                    if (area == null)
                        area = AutomationStore.GetPreferredArea(kind, false);
                    if (area != null &&
                        AutomationStore.TryGetNavPoint(area, out Vector3 np))
                        return np;
                    EmployeeSO es = gm.GetEmployeeById(want);
                    if (es != null) return es.initialPosition;
                }
            }
            catch { }
            // Last-ditch anchor.
            return new Vector3(10.72f, 5.3f, -24.26f);
        }

        /// <summary>
        /// Squared distance on the XZ plane only, so a NavMesh snap that only changes height is not
        /// counted: (0,0,0) to (3,9,4) gives 25.
        /// </summary>
        private static float HorizDistSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// NavMesh-snapped position for a sign: try points on a ring
        /// around the anchor, keeping away from the other sign; fall
        /// back to a spot just beside the anchor.
        /// </summary>
        private static Vector3 FindSignPos(Vector3 anchor, GameObject other)
        {
            for (int i = 0; i < 12; i++)
            {
                // Twelve candidates at 30, 60, ... 360 degrees on a 1.35 m ring; the first, at 30
                // degrees, lies at anchor + (1.17, 0, 0.675).
                float a = (30f + i * 30f) * Mathf.Deg2Rad;
                Vector3 raw = anchor + new Vector3(
                    Mathf.Cos(a), 0, Mathf.Sin(a)) * 1.35f;
                // Thresholds are squared. 4 keeps 2 m from the other sign, 0.36 rejects a snap
                // that moved more than 0.6 m sideways, and 0.64 rejects points within 0.8 m of the
                // anchor. The other-sign test runs again after snapping because the snap can shift
                // the point.
                if (other != null &&
                    HorizDistSqr(raw, other.transform.position) < 4f) continue;
                if (!NavMesh.SamplePosition(raw, out NavMeshHit hit,
                        2.5f, NavMesh.AllAreas)) continue;
                Vector3 p = hit.position;
                if (HorizDistSqr(p, raw) > 0.36f) continue;    // snapped far
                if (HorizDistSqr(p, anchor) < 0.8f * 0.8f) continue;  // too tight
                if (other != null &&
                    HorizDistSqr(p, other.transform.position) < 4f) continue;
                return p;
            }
            // When every ring point fails, the fallback is 1.3 m along +X, snapped within 3 m when
            // possible and left unsnapped otherwise; this spot is not checked against the other
            // sign.
            Vector3 fb = anchor + new Vector3(1.3f, 0, 0);
            if (NavMesh.SamplePosition(fb, out NavMeshHit h, 3f, NavMesh.AllAreas))
                fb = h.position;
            return fb;
        }

        /// <summary>
        /// Searches all loaded BlockSO instances, including ones not placed in the scene. An exact
        /// FloorSignId match returns at once. Otherwise the first block whose prefab holds a
        /// BlockSign, even on an inactive child, is returned; null comes back when neither exists
        /// or the search throws.
        /// </summary>
        private static BlockSO FindSignSO()
        {
            BlockSO fallback = null;
            try
            {
                foreach (BlockSO b in Resources.FindObjectsOfTypeAll<BlockSO>())
                {
                    if (b == null) continue;
                    if (b.id == FloorSignId) return b;
                    if (fallback == null && b.prefab != null &&
                        b.prefab.GetComponentInChildren<BlockSign>(true) != null)
                        fallback = b;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Creates the sign root with layer, pose, NetworkObject and interactable, then tries to
        /// dress it with a copy of the sign block prefab and fit the collider to it. If that does
        /// not finish, a primitive board is added instead. The root is returned unparented.
        /// </summary>
        private static GameObject BuildSign(string name, WorkerKind kind,
            Vector3 pos, Vector3 forward, string label)
        {
            GameObject go = new GameObject("OMA_Sign_" + name);
            go.layer = FindInteractableLayer();
            go.transform.SetPositionAndRotation(pos,
                Quaternion.LookRotation(forward, Vector3.up));
            go.AddComponent<NetworkObject>();
            ModSignInteractable sign = go.AddComponent<ModSignInteractable>();
            sign.kind = kind;
            // Access, not Checking: the sign opens the panel on the
            // access interaction.
            sign.interactionType = InteractionType.Access;
            // This 1.2 x 2 x 0.6 box, centred 1 m up, stays in force when the visual has no
            // enabled renderers to measure.
            BoxCollider col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 1f, 0f);
            col.size = new Vector3(1.2f, 2f, 0.6f);

            bool built = false;
            try
            {
                BlockSO so = FindSignSO();
                if (so != null && so.prefab != null)
                {
                    GameObject vis = UnityEngine.Object.Instantiate(
                        so.prefab, go.transform, false);
                    vis.name = "Visual";
                    vis.transform.localPosition = Vector3.zero;
                    vis.transform.localRotation = Quaternion.identity;
                    // The collider is measured later from the scaled renderers, so it follows this
                    // 1.35 factor.
                    vis.transform.localScale = Vector3.one * 1.35f;
                    TMPro.TMP_Text[] texts =
                        vis.GetComponentsInChildren<TMPro.TMP_Text>(true);
                    BlockSign bs = vis.GetComponentInChildren<BlockSign>(true);
                    // The BlockSign's own text field is preferred; the first TextMeshPro text in
                    // the visual, active or not, is the fallback.
                    TMPro.TMP_Text tmp = bs != null ? bs.textSign : null;
                    if (tmp == null && texts.Length > 0) tmp = texts[0];
                    if (tmp != null)
                    {
                        tmp.text = label;
                        // Double-sided: duplicate the sign's text onto
                        // the back face, turned around, so the label
                        // reads from both sides.
                        try
                        {
                            Transform src = tmp.transform;
                            GameObject dup = UnityEngine.Object.Instantiate(
                                tmp.gameObject, src.parent, false);
                            dup.name = src.name + "_Back";
                            // The copy's local z becomes minus the original z, less 0.02 (0.05
                            // gives -0.07), and 180 degrees of yaw turns it to face the other way.
                            Vector3 lp = src.localPosition;
                            dup.transform.localPosition = new Vector3(
                                lp.x, lp.y, -lp.z - 0.02f);
                            Vector3 le = src.localEulerAngles;
                            dup.transform.localRotation =
                                Quaternion.Euler(le.x, le.y - 180f, le.z);
                            TMPro.TMP_Text tb = dup.GetComponent<TMPro.TMP_Text>();
                            if (tb != null) tb.text = label;
                        }
                        catch (Exception bex)
                        {
                            // A failed back copy is only logged; the front label is already set,
                            // and the build carries on.
                            Plugin.Log.LogWarning("[Sign] back text failed: " +
                                bex.Message);
                        }
                    }
                    // Logs each text's name, pose, font and content; texts was collected before
                    // the back copy was made, so the copy is not listed.
                    for (int i = 0; i < texts.Length; i++)
                    {
                        if (texts[i] == null) continue;
                        Plugin.Log.LogInfo(string.Format(
                            "[Sign] text[{0}] name={1} pos={2} euler={3} font={4} text='{5}'",
                            i, texts[i].name,
                            texts[i].transform.localPosition.ToString("F2"),
                            texts[i].transform.localEulerAngles.ToString("F0"),
                            texts[i].font != null ? texts[i].font.name : "null",
                            texts[i].text));
                    }
                    // Strip the prefab's own interactables so only the
                    // sign's root handles interaction.
                    Interactable[] visIx =
                        vis.GetComponentsInChildren<Interactable>(true);
                    // Object.Destroy takes effect at the end of the frame, so these components
                    // remain until that frame completes.
                    for (int i = 0; i < visIx.Length; i++)
                    {
                        if (visIx[i] == null) continue;
                        UnityEngine.Object.Destroy(visIx[i]);
                    }
                    Renderer[] rs = vis.GetComponentsInChildren<Renderer>(true);
                    // A default Bounds sits at the world origin, so the first live renderer seeds
                    // the box rather than being merged into it, which would stretch the box out to
                    // the origin.
                    Bounds b = new Bounds();
                    bool any = false;
                    for (int i = 0; i < rs.Length; i++)
                    {
                        Renderer rr = rs[i];
                        if (rr == null || !rr.enabled ||
                            !rr.gameObject.activeInHierarchy) continue;
                        if (!any) { b = rr.bounds; any = true; }
                        else b.Encapsulate(rr.bounds);
                    }
                    if (any)
                    {
                        // Collider from the whole mesh's WORLD bounds,
                        // expressed in the root's LOCAL space via
                        // corners.
                        Vector3 lo = new Vector3(float.MaxValue,
                            float.MaxValue, float.MaxValue);
                        Vector3 hi = new Vector3(float.MinValue,
                            float.MinValue, float.MinValue);
                        // The eight corners of the world box are moved into root-local space and
                        // their min and max taken. Because the root may be rotated, this local box
                        // can be larger than the mesh. The 0.08 pad adds 0.04 on each side.
                        for (int ix = 0; ix < 2; ix++)
                            for (int iy = 0; iy < 2; iy++)
                                for (int iz = 0; iz < 2; iz++)
                                {
                                    Vector3 w = new Vector3(
                                        ix == 0 ? b.min.x : b.max.x,
                                        iy == 0 ? b.min.y : b.max.y,
                                        iz == 0 ? b.min.z : b.max.z);
                                    Vector3 lc = go.transform.InverseTransformPoint(w);
                                    lo = Vector3.Min(lo, lc);
                                    hi = Vector3.Max(hi, lc);
                                }
                        col.center = (lo + hi) * 0.5f;
                        col.size = (hi - lo) + new Vector3(0.08f, 0.08f, 0.08f);
                    }
                    // built is set even when no label text was found; only an exception before
                    // this point leaves it false.
                    built = true;
                    Plugin.Log.LogInfo(string.Format(
                        "[Sign] visual {0} prefab={1} size={2} colCenter={3} colSize={4} texts={5}",
                        name, so.name,
                        any ? b.size.ToString("F2") : "none",
                        col.center.ToString("F2"), col.size.ToString("F2"),
                        texts.Length));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Sign] prefab build failed: " + ex);
            }

            if (!built)
            {
                // Reached when FindSignSO returned nothing usable or the prefab build threw.
                BuildFallbackBoard(go, col);
                Plugin.Log.LogWarning("[Sign] " + name +
                    ": floor_sign prefab not found, using fallback board");
            }
            return go;
        }

        /// <summary>
        /// Writes one log line per transform with local pose and active flag, plus world bounds
        /// size for an enabled renderer on an active object. Indentation is two spaces per level,
        /// and recursion stops past depth 4, so at most five levels are printed.
        /// </summary>
        private static void LogHierarchy(Transform t, int depth)
        {
            if (t == null || depth > 4) return;
            Renderer rr = t.GetComponent<Renderer>();
            string extra = "";
            if (rr != null && rr.enabled && t.gameObject.activeInHierarchy)
            {
                extra = " bounds=" + rr.bounds.size.ToString("F2");
            }
            Plugin.Log.LogInfo(string.Format(
                "[Sign] hierarchy {0}{1} pos={2} euler={3} scale={4} active={5}{6}",
                new string(' ', depth * 2), t.name,
                t.localPosition.ToString("F2"),
                t.localEulerAngles.ToString("F0"),
                t.localScale.ToString("F2"),
                t.gameObject.activeSelf, extra));
            for (int i = 0; i < t.childCount; i++)
                LogHierarchy(t.GetChild(i), depth + 1);
        }

        /// <summary>
        /// Builds a post and a board from primitive cubes whose own colliders are destroyed,
        /// leaving the root BoxCollider as the only hit box. The post spans 0 to 1.7 m and the
        /// board 1.1 to 2.2 m in height. The collider is reset to span 0.2 to 2.4 m up and 1.7 m
        /// across, covering the 1.6 m board.
        /// </summary>
        private static void BuildFallbackBoard(GameObject root, BoxCollider col)
        {
            Material mat = FindWorkingMaterial();
            GameObject post = GameObject.CreatePrimitive(PrimitiveType.Cube);
            post.name = "Post";
            UnityEngine.Object.Destroy(post.GetComponent<Collider>());
            post.transform.SetParent(root.transform, false);
            post.transform.localPosition = new Vector3(0, 0.85f, 0);
            post.transform.localScale = new Vector3(0.16f, 1.7f, 0.16f);
            Tint(post, new Color(0.36f, 0.24f, 0.14f), mat);

            GameObject board = GameObject.CreatePrimitive(PrimitiveType.Cube);
            board.name = "Board";
            UnityEngine.Object.Destroy(board.GetComponent<Collider>());
            board.transform.SetParent(root.transform, false);
            board.transform.localPosition = new Vector3(0, 1.65f, 0);
            board.transform.localScale = new Vector3(1.6f, 1.1f, 0.08f);
            Tint(board, new Color(0.62f, 0.44f, 0.25f), mat);

            col.center = new Vector3(0, 1.3f, 0);
            col.size = new Vector3(1.7f, 2.2f, 0.3f);
        }

        // A material the scene actually renders: the sign prefab's own
        // material, else any scene renderer's non-sprite material.
        private static Material FindWorkingMaterial()
        {
            try
            {
                BlockSO so = FindSignSO();
                if (so != null && so.prefab != null)
                {
                    // Only the first renderer in the prefab is tried, inactive children included.
                    Renderer r = so.prefab.GetComponentInChildren<Renderer>(true);
                    if (r != null && r.sharedMaterial != null)
                        return r.sharedMaterial;
                }
                // Fallback: any renderer in the scene with a working
                // (non-Sprite) shader.
                foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if (r == null || r.sharedMaterial == null ||
                        r.sharedMaterial.shader == null) continue;
                    string sn = r.sharedMaterial.shader.name;
                    // Materials whose shader name starts with Sprites are skipped; the first other
                    // one in scene order is returned, and null when none is found or the search
                    // throws.
                    if (sn.StartsWith("Sprites")) continue;
                    return r.sharedMaterial;
                }
            }
            catch { }
            return null;
        }

        // Read the layer off an existing Interactable rather than
        // guessing its value.
        private static int FindInteractableLayer()
        {
            try
            {
                foreach (Interactable it in
                    UnityEngine.Object.FindObjectsOfType<Interactable>())
                {
                    // Other mod signs are skipped so a sign never takes its layer from one of its
                    // own kind; with no other Interactable in the scene, layer 0 is returned.
                    if (it == null || it is ModSignInteractable) continue;
                    return it.gameObject.layer;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// With a base material, a new copy is tinted and assigned, so the base asset's colour is
        /// unchanged. Without one, reading Renderer.material gives the renderer its own instance,
        /// which is tinted. Errors are ignored and leave the cube untinted.
        /// </summary>
        private static void Tint(GameObject go, Color color, Material baseMat)
        {
            try
            {
                Renderer r = go.GetComponent<Renderer>();
                if (r == null) return;
                if (baseMat != null)
                {
                    Material m = new Material(baseMat);
                    m.color = color;
                    r.sharedMaterial = m;
                }
                else if (r.material != null)
                {
                    r.material.color = color;
                }
            }
            catch { }
        }

        /// <summary>
        /// Name of the scene the cached signs belong to; empty until the first game-scene call of
        /// EnsureSigns.
        /// </summary>
        private static string _scene = "";
    }

    /// <summary>
    /// Interactable on each sign root; kind selects the header, the description and the panel that
    /// Interact toggles.
    /// </summary>
    public class ModSignInteractable : Interactable
    {
        public WorkerKind kind;

        private void Awake()
        {
            // See BuildSign: Access, not Checking.
            interactionType = InteractionType.Access;
            // AddComponent runs Awake at once, before BuildSign sets kind and repeats the
            // interaction type; the interaction sound volume is set to 0.2 here.
            audioVolume = 0.2f;
        }

        public override string GetHeader()
        {
            // Feeder and Fisher have their own text keys; every other kind, Grower included, uses
            // the farm key.
            return kind == WorkerKind.Feeder ? ModLoc.T("interact.barn")
                : kind == WorkerKind.Fisher ? ModLoc.T("interact.fisher")
                : ModLoc.T("interact.farm");
        }

        public override string GetDescription()
        {
            return kind == WorkerKind.Feeder ? ModLoc.T("sign.barn.desc")
                : kind == WorkerKind.Fisher ? ModLoc.T("sign.fisher.desc")
                : ModLoc.T("sign.farm.desc");
        }

        public override bool CanInteract()
        {
            // No condition applies; the sign offers interaction at all times.
            return true;
        }

        public override void Interact()
        {
            // Each interaction toggles, so a second use on the same sign passes the same kind to
            // AutomationPanel.Toggle again.
            AutomationPanel.Toggle(kind);
        }
    }
}
