/*
 * Logs main-menu UI diagnostics and drives the main menu by hotkey without going through the
 * normal input pipeline. DebugProbe polls once per second of unscaled time until a MainMenu object
 * exists and dumps the UI state once. From then on it reads F9, F11 and F12 to dump again, to
 * invoke a button by its label text, or to call MainMenu.PlaySolo directly. DumpUiState is shared
 * with MainMenuTrace.Tick, which must be called repeatedly from elsewhere; it logs a heartbeat
 * every two seconds and triggers one dump of its own after three seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace OldMarketAutomation
{
    // Diagnostic helper: dumps main-menu UI state once the main menu appears and lets us call
    // MainMenu.PlaySolo() without depending on the EventSystem input pipeline.
    public class DebugProbe : MonoBehaviour
    {
        /// <summary>
        /// Reused across dumps and cleared before each fill, so buttons from an earlier dump never
        /// carry over. It is static, so every DebugProbe instance shares it.
        /// </summary>
        private static readonly List<Button> ButtonBuffer = new List<Button>();

        void Awake() { Plugin.Log.LogInfo("[Life] DebugProbe.Awake"); }
        void OnEnable() { Plugin.Log.LogInfo("[Life] DebugProbe.OnEnable"); }

        /// <summary>
        /// Set once a MainMenu has been seen and the first dump is written. It switches Update from
        /// searching for the menu to handling hotkeys.
        /// </summary>
        private bool dumped;
        /// <summary>
        /// Unscaled time before which Update does not search for the menu again. Unscaled time is
        /// used so a timeScale of zero does not stall the probe.
        /// </summary>
        private float nextCheck;

        void Update()
        {
            if (!dumped)
            {
                if (Time.unscaledTime < nextCheck) return;
                nextCheck = Time.unscaledTime + 1f;
                // The scene is searched every second until the menu appears. Returning after the
                // first dump means hotkeys are only read from the next frame on, then every frame.
                if (FindObjectOfType<MainMenu>() != null)
                { dumped = true; Plugin.Log.LogInfo("[Probe] MainMenu detected, dumping UI state"); DumpUiState(); }
                return;
            }
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Keyboard.current is null when the Input System has no keyboard device.
            if (kb == null) return;
            // F9 dump | F11 click the visible "Start" button | F12 call MainMenu.PlaySolo
            if (kb.f9Key.wasPressedThisFrame) DumpUiState();
            else if (kb.f11Key.wasPressedThisFrame) ClickLocalizedButton("開始", "开始");
            else if (kb.f12Key.wasPressedThisFrame)
            {
                var mm = FindObjectOfType<MainMenu>();
                if (mm != null) { Plugin.Log.LogInfo("[Probe] calling MainMenu.PlaySolo()"); mm.PlaySolo(); }
            }
        }

        /// <summary>
        /// Builds the hierarchy path root-first by prepending each ancestor's name. For example,
        /// Canvas, then Menu, then Play gives "Canvas/Menu/Play". A null transform gives an empty
        /// string.
        /// </summary>
        private static string PathOf(Transform t)
        {
            var sb = new System.Text.StringBuilder();
            while (t != null)
            {
                if (sb.Length > 0) sb.Insert(0, "/");
                sb.Insert(0, t.name);
                t = t.parent;
            }
            return sb.ToString();
        }

        internal static void DumpUiState()
        {
            var log = Plugin.Log;
            var es = EventSystem.current;
            log.LogInfo($"[Probe] scene={SceneManager.GetActiveScene().name} screen={Screen.width}x{Screen.height} dpi={Screen.dpi} mouse={Input.mousePosition} timeScale={Time.timeScale}");
            log.LogInfo($"[Probe] EventSystem={(es != null ? es.name : "null")} module={(es != null && es.currentInputModule != null ? es.currentInputModule.GetType().Name : "null")}");
            if (es != null)
            {
                log.LogInfo($"[Probe] selected={(es.currentSelectedGameObject != null ? PathOf(es.currentSelectedGameObject.transform) : "null")}");
                // Raycasts a synthetic pointer at the current mouse position through every
                // raycaster, which shows what a click there would hit. Only the first eight
                // results are logged.
                var ped = new PointerEventData(es) { position = Input.mousePosition };
                var hits = new List<RaycastResult>();
                es.RaycastAll(ped, hits);
                foreach (var h in hits.Take(8))
                    log.LogInfo($"[Probe] raycasthit={PathOf(h.gameObject.transform)} mod={h.module.GetType().Name}");
            }
            var mm = FindObjectOfType<MainMenu>();
            if (mm != null)
            {
                log.LogInfo($"[Probe] MainMenu found at {PathOf(mm.transform)}");
                var panels = new[] { "panelSlots", "panelMaps", "panelLocales", "panelCoop", "panelDisconnected", "panelCorruptedSave", "buttonBuyGame", "defaultFocusSteam" };
                foreach (var n in panels)
                {
                    // Looks each name up as an instance field of any visibility, and skips names
                    // the MainMenu type lacks. GameObject fields report activeInHierarchy and
                    // their path; any other value reports its ToString, or "null".
                    var f = typeof(MainMenu).GetField(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (f == null) continue;
                    var v = f.GetValue(mm);
                    var go = v as GameObject;
                    log.LogInfo($"[Probe] MainMenu.{n}=" + (go != null ? (go.activeInHierarchy ? "ACTIVE" : "inactive") + " " + PathOf(go.transform) : (v == null ? "null" : v.ToString())));
                }
            }
            else log.LogInfo("[Probe] MainMenu not found");

            // List all active buttons in the scene with their onClick target
            ButtonBuffer.Clear();
            ButtonBuffer.AddRange(FindObjectsOfType<Button>());
            foreach (var btn in ButtonBuffer)
            {
                // Only persistent (serialized) onClick listeners are counted and listed here;
                // listeners added at runtime through AddListener do not appear.
                if (btn.gameObject.activeInHierarchy)
                {
                    var label = btn.GetComponentInChildren<TMP_Text>();
                    var txt = label != null ? label.text.Replace("\n", " ").Replace("\r", "") : "";
                    var tgts = new System.Text.StringBuilder();
                    for (int i = 0; i < btn.onClick.GetPersistentEventCount(); i++)
                    { if (tgts.Length > 0) tgts.Append("; "); tgts.Append((object)btn.onClick.GetPersistentTarget(i)).Append('.').Append(btn.onClick.GetPersistentMethodName(i)); }
                    log.LogInfo($"[Probe] Button '{txt}' interactable={btn.interactable} path={PathOf(btn.transform)} persistent=[{tgts}]");
                    // Buttons with a label or at least one persistent listener get each target
                    // logged again on its own indented line.
                    if (!string.IsNullOrEmpty(txt) || btn.onClick.GetPersistentEventCount() > 0)
                    {
                        for (int i = 0; i < btn.onClick.GetPersistentEventCount(); i++)
                        { log.LogInfo($"        -> target={btn.onClick.GetPersistentTarget(i)} method={btn.onClick.GetPersistentMethodName(i)}"); }
                    }
                }
            }
        }

        /// <summary>
        /// Invokes the first active, interactable button found whose TextMeshPro label contains any
        /// of the needles, then stops. onClick.Invoke runs runtime listeners as well as persistent
        /// ones. Buttons without a TMP_Text child are never matched.
        /// </summary>
        private static void ClickLocalizedButton(params string[] needles)
        {
            var log = Plugin.Log;
            foreach (var btn in FindObjectsOfType<Button>())
            {
                if (!btn.gameObject.activeInHierarchy || !btn.interactable) continue;
                var label = btn.GetComponentInChildren<TMP_Text>();
                if (label == null) continue;
                if (needles.Any(n => label.text.Contains(n)))
                {
                    log.LogInfo($"[Probe] invoking Button '{label.text}' at {PathOf(btn.transform)} persistent={btn.onClick.GetPersistentEventCount()}");
                    btn.onClick.Invoke();
                    return;
                }
            }
            log.LogInfo("[Probe] no matching button found");
        }
    }

    /// <summary>
    /// Has its own static timer and dumped flag, so it dumps once whether or not DebugProbe has
    /// already dumped.
    /// </summary>
    internal static class MainMenuTrace
    {
        private static float next;
        private static bool dumped;

        public static void Tick()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 2f;
            Plugin.Log.LogInfo(string.Format("[MainMenuTick] t={0:F1} mouse={1} focused={2}", Time.unscaledTime, Input.mousePosition, Application.isFocused));
            // Both fields are static, so this dump happens once per process, on the first tick
            // after three seconds of unscaled time.
            if (!dumped && Time.unscaledTime > 3f)
            {
                dumped = true;
                DebugProbe.DumpUiState();
            }
        }
    }
}
