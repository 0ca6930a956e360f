/*
 * Two developer scenarios driven by ProbeTicker. WorkTest (OMA_WORKERTEST) hires every modded
 * worker in the loaded world and logs what they do at 12, 26 and 44 s. SignViewTest
 * (OMA_SIGNVIEW) points a temporary camera at the automation signs and saves a screenshot.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace OldMarketAutomation
{
    /// <summary>
    /// Worker test over the existing world: Setup hires the four modded workers, Phase2 records
    /// where each one is, FinalLog reports how far each moved and what it carries.
    /// </summary>
    public static class WorkTest
    {
        private static readonly long[] Ids =
        {
            ModEmployees.FeederId, ModEmployees.GrowerId, ModEmployees.OrchardId, ModEmployees.FisherId
        };
        private static readonly Dictionary<long, Vector3> _phase2Pos = new Dictionary<long, Vector3>();

        /// <summary>
        /// Server only. Toggles on each modded employee that is not yet active (the RPC flips the
        /// state), spawns the missing workers and logs the world objects they can work on.
        /// </summary>
        public static void Setup()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || !gm.IsServer) { ProbeHooks.Log.LogWarning("[WorkTest] no server world"); return; }
            List<long> active = gm.GetActiveEmployees();
            for (int i = 0; i < Ids.Length; i++)
            {
                if (active == null || !active.Contains(Ids[i])) gm.ToggleEmployeeStatusServerRpc(Ids[i]);
            }
            ModWorkerSpawner.SpawnMissing(gm);
            WorldScan.Invalidate<Block>();
            ProbeHooks.Log.LogInfo("[WorkTest] setup animals=" + WorldScan.Find<BlockAnimal>(0f).Length
                + " dirts=" + WorldScan.Find<BlockDirt>(0f).Length + " trees=" + WorldScan.Find<BlockTree>(0f).Length
                + " hives=" + WorldScan.Find<BlockBeeHive>(0f).Length + " traps=" + WorldScan.Find<BlockFishTrap>(0f).Length
                + " workers=" + Describe(false));
        }

        /// <summary>
        /// Logs every worker mid-run and keeps its position for FinalLog.
        /// </summary>
        public static void Phase2()
        {
            _phase2Pos.Clear();
            foreach (ModWorker w in Object.FindObjectsOfType<ModWorker>())
            {
                if (w != null) _phase2Pos[w.EmployeeId] = w.transform.position;
            }
            ProbeHooks.Log.LogInfo("[WorkTest] phase2 workers=" + Describe(false));
        }

        /// <summary>
        /// Logs every worker with the distance moved since Phase2.
        /// </summary>
        public static void FinalLog()
        {
            ProbeHooks.Log.LogInfo("[WorkTest] final workers=" + Describe(true));
        }

        /// <summary>
        /// One entry per worker: title, position, private state and action (read by reflection),
        /// inventory and, when asked, the distance from its Phase2 position (-1 if unknown).
        /// </summary>
        private static string Describe(bool moved)
        {
            const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
            FieldInfo state = typeof(ModWorker).GetField("_state", F);
            FieldInfo action = typeof(ModWorker).GetField("_action", F);
            StringBuilder sb = new StringBuilder();
            foreach (ModWorker w in Object.FindObjectsOfType<ModWorker>())
            {
                if (w == null) continue;
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(w.EmployeeSO != null ? w.EmployeeSO.title : w.name).Append('@').Append(w.transform.position.ToString("F1"))
                  .Append(" state=").Append(state != null ? state.GetValue(w) : "?")
                  .Append(" action=").Append(action != null ? action.GetValue(w) : "?")
                  .Append(" inv=").Append(w.SnapshotInventory().Summary());
                if (moved)
                {
                    Vector3 p;
                    sb.Append(" moved=").Append(_phase2Pos.TryGetValue(w.EmployeeId, out p) ? Vector3.Distance(p, w.transform.position).ToString("F1") : "-1");
                }
            }
            return sb.Length > 0 ? sb.ToString() : "none";
        }
    }

    /// <summary>
    /// Screenshot of the automation signs.
    /// </summary>
    public static class SignViewTest
    {
        /// <summary>
        /// Frames every existing sign with a temporary camera, saves sign_view.png under the
        /// persistent data path and logs the sign positions. The camera is removed 2 s later, after
        /// the end-of-frame capture has rendered it.
        /// </summary>
        public static void Capture()
        {
            GameObject[] signs = { SignManager.BarnSign, SignManager.FarmSign, SignManager.FisherSign };
            Vector3 sum = Vector3.zero;
            int n = 0;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < signs.Length; i++)
            {
                sb.Append(i == 0 ? "barn=" : i == 1 ? " farm=" : " fisher=");
                if (signs[i] == null) { sb.Append("none"); continue; }
                sb.Append(signs[i].transform.position.ToString("F1"));
                sum += signs[i].transform.position;
                n++;
            }
            if (n == 0) { ProbeHooks.Log.LogWarning("[SignView] no signs"); return; }
            Vector3 c = sum / n;
            float r = 2f;
            for (int i = 0; i < signs.Length; i++)
            {
                if (signs[i] != null) r = Mathf.Max(r, Vector3.Distance(c, signs[i].transform.position) + 2f);
            }

            GameObject go = new GameObject("OMA_SignShotCam");
            Camera cam = go.AddComponent<Camera>();
            cam.depth = 500f;
            cam.fieldOfView = 50f;
            cam.farClipPlane = 300f + r;
            go.transform.position = c + new Vector3(0f, 0.8f * r + 1.5f, -1.8f * r - 2f);
            go.transform.LookAt(c + Vector3.up);
            string path = System.IO.Path.Combine(Application.persistentDataPath, "sign_view.png");
            ScreenCapture.CaptureScreenshot(path);
            Object.Destroy(go, 2f);
            ProbeHooks.Log.LogInfo("[SignView] saved " + path + " " + sb + " cam=" + go.transform.position.ToString("F1"));
        }
    }
}
