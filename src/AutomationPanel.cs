/*
 * Builds and drives a single screen-overlay management panel with four tabs (barn, farm, orchard,
 * fish traps). Open creates the canvas once, discards and rebuilds every child through Rebuild,
 * then freezes the local player's input components and frees the cursor until Close restores them.
 * Rebuild lays out the header and tabs, a left column of draggable item cards or help text, a
 * right column of area cards, a scaled barn map or orchard and trap counts, and a bottom bar of
 * config toggles. Setting buttons write through AutomationStore, save, and call Rebuild rather
 * than patching widgets in place. Dragging runs BeginDrag, UpdateDrag, EndDrag; EndDrag hit-tests
 * the drop cards recorded by the last Rebuild, so rebuilds are skipped while a drag ghost exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using TMPro;

namespace OldMarketAutomation
{
    /// <summary>
    /// 自动化面板：UGUI，打开时左右分栏——左边拖放设置，右边直接编辑每块地。
    /// 面子决定设置什么，地块结构决定怎么存；两者直接相连。
    /// </summary>
    public static class AutomationPanel
    {
        // ---- 配色 ----
        static readonly Color PanelBg = new Color(0.085f, 0.070f, 0.055f, 0.97f);
        static readonly Color PanelBg2 = new Color(0.140f, 0.115f, 0.090f, 0.96f);
        static readonly Color CardBg = new Color(0.210f, 0.175f, 0.130f, 0.98f);
        static readonly Color CardLocked = new Color(0.120f, 0.110f, 0.100f, 0.95f);
        static readonly Color TextMain = new Color(0.960f, 0.920f, 0.820f, 1f);
        static readonly Color TextDim = new Color(0.72f, 0.68f, 0.58f, 1f);
        static readonly Color Gold = new Color(0.95f, 0.81f, 0.45f, 1f);
        static readonly Color BtnNormal = new Color(0.34f, 0.27f, 0.19f, 1f);
        static readonly Color BtnHover = new Color(0.42f, 0.33f, 0.22f, 1f);
        static readonly Color BtnActive = new Color(0.66f, 0.50f, 0.22f, 1f);
        static readonly Color BtnRed = new Color(0.45f, 0.20f, 0.16f, 1f);
        static readonly Color BtnGreen = new Color(0.27f, 0.45f, 0.24f, 1f);

        /// <summary>
        /// Created once by EnsureCanvas and kept across scene loads; _root is the 1400×880 panel
        /// under it, whose children Rebuild discards and recreates on every refresh.
        /// </summary>
        static Canvas _canvas;
        static RectTransform _root;
        /// <summary>
        /// Which tab is showing. It starts as Feeder and is set by Open. Rebuild reads it to pick
        /// the title, the columns and which config flag the auto-harvest button flips.
        /// </summary>
        static WorkerKind _kind = WorkerKind.Feeder;
        static bool _visible;
        /// <summary>
        /// Filled lazily by GetFont on the first text created, then reused for every label and for
        /// the drag ghost.
        /// </summary>
        static TMP_FontAsset _font;
        static Sprite _white;

        // ---- 拖放状态 ----
        static GameObject _ghost;
        /// <summary>
        /// Describe the item being dragged. BeginDrag sets them, and EndDrag reads them to decide
        /// which area gets one more of which item. A non-null _ghost doubles as the "drag in
        /// progress" flag that RefreshIfOpen and CheckUnlockRefresh check.
        /// </summary>
        static WorkerKind _dragKind;
        static long _dragItem;
        static string _dragLabel;
        /// <summary>
        /// Area cards and barn-map tiles that accept drops. They are registered as Rebuild creates
        /// them and cleared at the start of each Rebuild, because the old GameObjects are destroyed
        /// there.
        /// </summary>
        static readonly List<AreaDropCard> _dropCards = new List<AreaDropCard>();

        // ---- 界面模式：调面板时解冻鼠标、屏蔽玩家输入 ----
        static bool _uiMode;
        /// <summary>
        /// Cursor state captured on the first EnterUiMode of an open session and written back by
        /// ExitUiMode.
        /// </summary>
        static CursorLockMode _savedLockMode;
        static bool _savedCursorVisible;
        /// <summary>
        /// Parallel lists. Index i of each "enabled" list holds the prior state of the component at
        /// index i of its partner list, so each pair must be added to and cleared together.
        /// </summary>
        static readonly List<PlayerInteraction> _savedInteractions = new List<PlayerInteraction>();
        static readonly List<bool> _savedInteractionEnabled = new List<bool>();
        static readonly List<CustomPlayer> _savedCustomPlayers = new List<CustomPlayer>();
        static readonly List<bool> _savedCustomPlayerEnabled = new List<bool>();

        // 动物占地：只统计“地界范围内已有的动物”；超容 = 配的动物它放不下
        // （现在由 BarnStatus 按真实几何判断，下面这些缓存只做显示用）
        static readonly Dictionary<long, int> _areaExistingCounts = new Dictionary<long, int>();
        /// <summary>
        /// Keyed by species item id and copied from the barn status's existing counts;
        /// BuildFeederControls shows these as the placed numbers.
        /// </summary>
        static Dictionary<long, int> _feederGlobalCounts = new Dictionary<long, int>();
        static string _overCapacityText = "";
        /// <summary>
        /// Last barn status from AnimalLayout.GetBarnStatus. It is null when there is no
        /// GameManager, there are no feeder areas, or the status call threw, and both feeder
        /// builders check for null before reading it.
        /// </summary>
        static BarnStatus _feederStatus;

        // 解锁状态指纹：面板打开时记下，Update 里比对，变了就自动刷新
        static int _unlockSignature;

        /// <summary>面板是否开着。</summary>
        public static bool IsVisible { get { return _visible; } }

        /// <summary>当前面板的工种（打开着才有意义）。</summary>
        public static WorkerKind CurrentKind { get { return _kind; } }

        /// <summary>按钮回调：显示/隐藏面板。</summary>
        public static void Toggle(WorkerKind kind)
        {
            // Clicking the button of the tab already showing closes the panel. Every other case,
            // including switching from another tab, goes through Open, which rebuilds for the new
            // kind.
            if (_visible && _kind == kind)
            {
                Close();
                return;
            }
            Open(kind);
        }

        /// <summary>打开面板。</summary>
        public static void Open(WorkerKind kind)
        {
            // Order matters here. Areas are invalidated so the store rereads them, and the canvas
            // must exist before _root is touched. _visible must be true before Rebuild, because
            // Rebuild returns right after clearing the old children when the panel is hidden. Any
            // failure is logged and leaves the panel in whatever state it had reached.
            try
            {
                // 面板一打开就重读配置/地块——你在设置里刚改的工作边界，关掉面板就该生效
                AutomationStore.InvalidateAreas();
                EnsureCanvas();
                _kind = kind;
                _visible = true;
                _root.gameObject.SetActive(true);
                Rebuild();
                // EnterUiMode runs on every Open, including tab switches. It saves cursor and
                // input state only when not already in UI mode, so switching tabs does not
                // overwrite the saved state with the panel's own unlocked cursor.
                EnterUiMode();
                Plugin.Log.LogInfo($"[Panel] opened kind={kind}");
                // Diagnostic log only; its own catch keeps a failure in reading these values from
                // being reported as an open failure.
                try
                {
                    Plugin.Log.LogInfo($"[Panel] canvas scale={_canvas.scaleFactor} root={_root.rect} screen={Screen.width}x{Screen.height} font={(_font != null ? _font.name : "null")} cursor={Cursor.lockState}/visible={Cursor.visible}");
                }
                catch { }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Panel] open failed: " + e);
            }
        }

        public static void Close()
        {
            // The children are hidden along with the root but not destroyed, and the next Open
            // rebuilds them anyway. A drag in progress is cancelled by removing the ghost without
            // assigning anything.
            _visible = false;
            DestroyGhost();
            if (_root != null)
            {
                _root.gameObject.SetActive(false);
            }
            ExitUiMode();
        }

        /// <summary>游戏物品池可能刷新：若面板开着且没在拖东西就重建。</summary>
        public static void RefreshIfOpen()
        {
            // A rebuild in the middle of a drag would destroy the ghost and the drop cards EndDrag
            // needs, so refreshes are skipped while _ghost exists. They are also skipped when the
            // panel was never built or is closed.
            if (!_visible || _root == null || _ghost != null)
            {
                return;
            }
            try
            {
                Rebuild();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Panel] refresh failed: " + e.Message);
            }
        }

        // ================================================================== 界面模式

        // GameManager.Update 里的 Input.GetMouseButtonDown(1)（右键花钱）是旧 Input Manager 轮询，
        // EventSystem 接管不了。所以调面板时把 PlayerInteraction / CustomPlayer 停掉，
        // 旧 API 查不到就不会触发购买，也不会误操作背后的游戏。
        static void EnsureUiInputModule()
        {
            try
            {
                // Only the current EventSystem is touched; when there is none, nothing is added
                // here. An existing input module of another type is left in place next to the
                // added one.
                EventSystem es = EventSystem.current;
                if (es == null)
                {
                    return;
                }
                if (es.GetComponent<InputSystemUIInputModule>() == null)
                {
                    // AssignDefaultActions gives the new module the Input System's default UI
                    // actions for pointing, clicking and navigation, so buttons respond without a
                    // project-specific action asset.
                    es.gameObject.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();
                    Plugin.Log.LogInfo("[Panel] added InputSystemUIInputModule to " + es.name);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Panel] EnsureUiInputModule: " + e.Message);
            }
        }

        static void EnterUiMode()
        {
            // The guard makes repeated calls harmless. State is saved once per open session, and
            // the lists are cleared first so leftovers from an earlier session cannot be restored
            // later.
            if (!_uiMode)
            {
                _uiMode = true;
                _savedLockMode = Cursor.lockState;
                _savedCursorVisible = Cursor.visible;
                _savedInteractions.Clear();
                _savedInteractionEnabled.Clear();
                _savedCustomPlayers.Clear();
                _savedCustomPlayerEnabled.Clear();
                // 联机下只动自己本地玩家的这两个组件——别人的输入我们管不着，反而只会远程操作时会冻住。
                // 几个端口各跑一份本模组时，每个端口都只冻自己这一个进程里的玩家。
                try
                {
                    NetworkManager nm = NetworkManager.Singleton;
                    // Offline, hasNet is false and every PlayerInteraction found is frozen. With a
                    // listening NetworkManager, spawned instances not owned here are skipped,
                    // while unspawned ones are still treated as local.
                    bool hasNet = nm != null && nm.IsListening;
                    PlayerInteraction[] interactions = UnityEngine.Object.FindObjectsOfType<PlayerInteraction>();
                    for (int i = 0; i < interactions.Length; i++)
                    {
                        PlayerInteraction p = interactions[i];
                        if (p == null)
                        {
                            continue;
                        }
                        // 这是“玩家本身的输入组件”（游戏自己也在走单会话分支）。联机下只动自己本地那份。
                        if (hasNet && p.IsSpawned && !p.IsOwner)
                        {
                            continue;
                        }
                        bool enabled = true;
                        // The prior enabled state is read from a private field so ExitUiMode can
                        // put back exactly what was there. If the field is absent or unreadable,
                        // the component is recorded as enabled, and that is what gets restored.
                        FieldInfo f = typeof(PlayerInteraction).GetField("isInteractionEnabled", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (f != null)
                        {
                            try { enabled = (bool)f.GetValue(p); } catch { }
                        }
                        _savedInteractions.Add(p);
                        _savedInteractionEnabled.Add(enabled);
                        // Each freeze is wrapped on its own, so one component that throws does not
                        // stop the rest from being recorded and frozen.
                        try { p.EnableInteraction(false); } catch { }
                    }
                    CustomPlayer[] cps = UnityEngine.Object.FindObjectsOfType<CustomPlayer>();
                    for (int i = 0; i < cps.Length; i++)
                    {
                        CustomPlayer c = cps[i];
                        if (c == null)
                        {
                            continue;
                        }
                        // CustomPlayer ownership is read from the nearest NetworkObject up the
                        // hierarchy. A player without one is treated as local and frozen.
                        NetworkObject no = c.GetComponentInParent<NetworkObject>();
                        if (hasNet && no != null && no.IsSpawned && !no.IsOwner)
                        {
                            continue;
                        }
                        _savedCustomPlayers.Add(c);
                        _savedCustomPlayerEnabled.Add(c.enabled);
                        // A disabled component gets no Update calls from Unity until ExitUiMode
                        // sets the saved value back.
                        c.enabled = false;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Panel] ui mode: " + e.Message);
                }
                // 守护：管住自己建的 Canvas，把它被删 / 被关掉当成异常立刻再补出来
                if (_canvas != null)
                {
                    // The keeper is added once to the panel's own canvas and only switched on
                    // here. ExitUiMode switches it off, so it runs only while the panel is in UI
                    // mode.
                    PanelUiKeeper keeper = _canvas.gameObject.GetComponent<PanelUiKeeper>();
                    if (keeper == null)
                    {
                        keeper = _canvas.gameObject.AddComponent<PanelUiKeeper>();
                    }
                    keeper.enabled = true;
                }
                Plugin.Log.LogInfo($"[Panel] ui-mode on: interactions={_savedInteractions.Count} customPlayers={_savedCustomPlayers.Count}");
            }
            // These lines run on every call, not only the first, so reopening or switching tabs
            // reasserts a free, visible cursor even if something relocked it.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            EnsureUiInputModule();
            try
            {
                EventSystem es = EventSystem.current;
                Plugin.Log.LogInfo($"[Panel] ui-mode: cursor={Cursor.lockState}/visible={Cursor.visible} eventSystem={(es != null ? es.name : "null")} module={(es != null && es.GetComponent<InputSystemUIInputModule>() != null)}");
            }
            catch { }
        }

        static void ExitUiMode()
        {
            // Nothing is restored unless EnterUiMode ran, so a second Close cannot write stale
            // saved cursor values.
            if (!_uiMode)
            {
                return;
            }
            _uiMode = false;
            try
            {
                // Components destroyed since they were frozen compare equal to null under Unity's
                // equality and are skipped. The saved flags are applied by index, matching the
                // order in which they were recorded.
                for (int i = 0; i < _savedInteractions.Count; i++)
                {
                    PlayerInteraction p = _savedInteractions[i];
                    if (p != null)
                    {
                        try { p.EnableInteraction(_savedInteractionEnabled[i]); } catch { }
                    }
                }
                for (int i = 0; i < _savedCustomPlayers.Count; i++)
                {
                    CustomPlayer c = _savedCustomPlayers[i];
                    if (c != null)
                    {
                        try { c.enabled = _savedCustomPlayerEnabled[i]; } catch { }
                    }
                }
            }
            catch { }
            _savedInteractions.Clear();
            _savedInteractionEnabled.Clear();
            _savedCustomPlayers.Clear();
            _savedCustomPlayerEnabled.Clear();
            // The cursor returns to the lock mode and visibility seen when UI mode began, not to a
            // fixed value.
            Cursor.lockState = _savedLockMode;
            Cursor.visible = _savedCursorVisible;
            // 关守护：面板已关，它要是还醒着会误判“被关掉”
            if (_canvas != null)
            {
                PanelUiKeeper keeper = _canvas.gameObject.GetComponent<PanelUiKeeper>();
                if (keeper != null)
                {
                    keeper.enabled = false;
                }
            }
            Plugin.Log.LogInfo($"[Panel] ui-mode off: cursor={Cursor.lockState}/visible={Cursor.visible}");
        }

        // 布置/解绑只服务端直接生效；单机（没开监听）也允许（否则没法用）
        static bool CanEdit()
        {
            // Besides the cases in the comment above, an exception also counts as editable. During
            // a listening session the result is IsServer, so clients build read-only controls.
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null)
                {
                    return true;
                }
                if (!nm.IsListening)
                {
                    return true;
                }
                return nm.IsServer;
            }
            catch { return true; }
        }

        // ================================================================== 字体

        static TMP_FontAsset GetFont()
        {
            // A found font is cached for the session. If both scans and the TextMeshPro default
            // come up empty, _font stays null and the search repeats on the next call.
            if (_font != null)
            {
                return _font;
            }
            TMP_FontAsset def = null;
            try { def = TMP_Settings.defaultFontAsset; } catch { }
            TMP_FontAsset menuFont = null;
            try
            {
                // FindObjectsOfTypeAll also returns inactive and non-scene objects, so fonts used
                // by hidden menus are candidates. A text qualifies only when it already displays
                // at least one character in the two code-point ranges below, which picks a font
                // already rendering such glyphs.
                TMP_Text[] texts = Resources.FindObjectsOfTypeAll<TMP_Text>();
                for (int i = 0; i < texts.Length; i++)
                {
                    TMP_Text t = texts[i];
                    if (t == null || t.font == null)
                    {
                        continue;
                    }
                    string s = t.text;
                    if (string.IsNullOrEmpty(s))
                    {
                        continue;
                    }
                    bool hasCjk = false;
                    for (int k = 0; k < s.Length; k++)
                    {
                        char c = s[k];
                        if ((c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF))
                        {
                            hasCjk = true;
                            break;
                        }
                    }
                    if (!hasCjk)
                    {
                        continue;
                    }
                    // 优先选当前可见的菜单字体
                    if (t.gameObject.activeInHierarchy)
                    {
                        // An active text wins immediately. Otherwise the first inactive match is
                        // kept as menuFont and used only if no active one turns up.
                        _font = t.font;
                        break;
                    }
                    if (menuFont == null)
                    {
                        menuFont = t.font;
                    }
                }
            }
            catch { }
            // Fallback order: the font of an active CJK text, then the font of an inactive one,
            // then the TextMeshPro default font asset.
            if (_font == null)
            {
                _font = menuFont;
            }
            if (_font == null)
            {
                _font = def;
            }
            return _font;
        }

        static Sprite White
        {
            get
            {
                if (_white == null)
                {
                    // A 1×1 sprite cut once from Unity's built-in white texture. Every Image here
                    // uses it and takes its colour from Image.color alone.
                    _white = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
                }
                return _white;
            }
        }

        // ================================================================== 构建

        static void EnsureCanvas()
        {
            // Later calls return at once while both references are alive. If either was destroyed,
            // a whole new canvas is built and the references are replaced.
            if (_canvas != null && _root != null)
            {
                return;
            }
            // Input System 模式下没有 EventSystem 就点不了按钮
            if (EventSystem.current == null)
            {
                // The EventSystem created here is marked DontDestroyOnLoad, so it survives scene
                // changes along with the panel canvas.
                GameObject es = new GameObject("OMA.EventSystem");
                UnityEngine.Object.DontDestroyOnLoad(es);
                es.AddComponent<EventSystem>();
                try
                {
                    es.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Panel] EventSystem module: " + e.Message);
                }
            }
            GameObject go = new GameObject("OMA.PanelCanvas");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay with a high sorting order draws over overlay canvases with
            // lower orders. The scaler maps the 1920×1080 reference onto the screen, weighting
            // width and height equally, so every layout number in this file is in reference
            // pixels.
            _canvas.sortingOrder = 3000;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();

            // NewRect anchors at the top-left, so the root is then re-anchored and re-pivoted at
            // the centre to sit mid-screen at any resolution.
            _root = NewRect("Panel", go.transform, 0f, 0f, 1400f, 880f);
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.anchoredPosition = Vector2.zero;
            _root.sizeDelta = new Vector2(1400f, 880f);
            Image bg = _root.gameObject.AddComponent<Image>();
            bg.sprite = White;
            bg.color = PanelBg;
            // A raycast-target background catches pointer events on the panel's empty areas, so
            // those clicks land on the panel rather than on UI behind it.
            bg.raycastTarget = true;
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every layout helper uses a top-left anchor and pivot, and y is negated so callers pass
        /// downward distances. For example, NewRect(name, p, 28, 12, 620, 42) puts the rect's
        /// top-left 28 px right of and 12 px below the parent's top-left corner.
        /// </summary>
        static RectTransform NewRect(string name, Transform parent, float x, float y, float w, float h)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        static Image NewImage(Transform parent, float x, float y, float w, float h, Color color)
        {
            RectTransform r = NewRect("img", parent, x, y, w, h);
            Image img = r.gameObject.AddComponent<Image>();
            img.sprite = White;
            img.color = color;
            // Decorative images ignore raycasts, so they never block clicks or hovering on the
            // cards and buttons under or around them.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Text starts unwrapped with overflow allowed. Callers then size it with Place and usually
        /// constrain it with FitText, WrapText or ellipsis overflow.
        /// </summary>
        static TextMeshProUGUI NewText(Transform parent, string text, float size, Color color, TextAlignmentOptions align)
        {
            GameObject go = new GameObject("txt", typeof(RectTransform));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            t.font = GetFont();
            t.fontSize = size;
            t.color = color;
            t.text = text;
            t.alignment = align;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        /// <summary>设置文字/容器的位置与大小（自动换算成左上角原点）——UGUI 也用这个 API。</summary>
        static void Place(UnityEngine.Component c, float x, float y, float w, float h)
        {
            // Place sets only position and size. It relies on the top-left anchor and pivot
            // already set by NewRect or NewText, and is not meant for rects stretched by Stretch.
            RectTransform r = (RectTransform)c.transform;
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }

        /// <summary>文字随格子自动缩放（中文不截断——截断会让明明写了设置的动物显示成空）。</summary>
        static void FitText(TextMeshProUGUI t, float minSize)
        {
            // The minimum is clamped to the current size so auto-sizing never gets a minimum above
            // its maximum. A 13 px button label asks for max(8, 7.15) = 8, so it may shrink from
            // 13 down to 8 before the ellipsis cuts it.
            t.enableAutoSizing = true;
            t.fontSizeMin = Mathf.Min(minSize, t.fontSize);
            t.fontSizeMax = t.fontSize;
            t.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>文字换行到框内 + 自动缩放——用于说明/提示等长文字，别把头或尾换没了。</summary>
        static void WrapText(TextMeshProUGUI t, bool fitHeight = false, float minSize = 9f)
        {
            // Wrapping is always switched on. Auto-sizing is added only when fitHeight is true,
            // with the same clamp as FitText.
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Ellipsis;
            if (fitHeight)
            {
                t.enableAutoSizing = true;
                t.fontSizeMin = Mathf.Min(minSize, t.fontSize);
                t.fontSizeMax = t.fontSize;
            }
        }

        /// <summary>把一个节点满铺在父级里（用于按钮文字这类不能撑开按钮的文字）。</summary>
        static void Stretch(UnityEngine.Component c, float pad = 0f)
        {
            // Anchors span the whole parent, with an inset of pad on every side. The rect follows
            // the parent's size, so a label inside a button cannot resize the button.
            RectTransform r = (RectTransform)c.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = new Vector2(pad, pad);
            r.offsetMax = new Vector2(-pad, -pad);
        }

        static Button NewButton(Transform parent, float x, float y, float w, float h, string label, Color bg, System.Action onClick, float fontSize = 18f, bool clickable = true)
        {
            RectTransform r = NewRect("btn", parent, x, y, w, h);
            Image img = r.gameObject.AddComponent<Image>();
            img.sprite = White;
            // Multiplying a Color by a float scales alpha too, so a disabled button's background
            // keeps 55% of both its colour and its opacity.
            img.color = clickable ? bg : bg * 0.55f;
            img.raycastTarget = true;
            Button b = r.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            b.interactable = clickable;
            ColorBlock cb = b.colors;
            // With a colour-tint transition, these colours multiply the image colour. Normal white
            // keeps the background as is, the highlighted value above 1 brightens it on hover, and
            // the pressed value darkens it.
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.25f, 1.20f, 1.05f, 1f);
            cb.pressedColor = new Color(0.80f, 0.75f, 0.65f, 1f);
            cb.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.6f);
            b.colors = cb;
            // 按钮别抢键盘/手柄焦点
            Navigation nav = b.navigation;
            nav.mode = Navigation.Mode.None;
            b.navigation = nav;
            if (clickable && onClick != null)
            {
                // The handler is wrapped so an exception is logged as a warning instead of
                // escaping the button's click event. Disabled buttons get no listener at all.
                b.onClick.AddListener(delegate
                {
                    try { onClick(); } catch (Exception e) { Plugin.Log.LogWarning("[Panel] click: " + e); }
                });
            }
            // Disabled labels use 45% white, so they read as greyed out next to the darkened
            // background.
            TextMeshProUGUI t = NewText(r, label, fontSize, clickable ? Color.white : new Color(1f, 1f, 1f, 0.45f), TextAlignmentOptions.Center);
            Stretch(t, 1f);                       // 文字居中在按钮里，不顶走按钮大小
            t.textWrappingMode = TextWrappingModes.NoWrap;
            FitText(t, Mathf.Max(8f, fontSize * 0.55f));
            return b;
        }

        // ================================================================== 数据

        static string NameOf(ItemSO so)
        {
            // Lookup order: a non-blank localized name, then the item's own itemName, then "#"
            // followed by the id; both names are trimmed. A null item gives "?".
            if (so == null)
            {
                return "?";
            }
            try
            {
                string l = so.GetLocalizedName();
                if (!string.IsNullOrWhiteSpace(l))
                {
                    return l.Trim();
                }
            }
            catch { }
            if (!string.IsNullOrWhiteSpace(so.itemName))
            {
                return so.itemName.Trim();
            }
            return "#" + so.id;
        }

        static ItemSO FindItem(GameManager gm, long itemId)
        {
            // Tries the GameManager lookup first. When that yields nothing or throws, it scans
            // every loaded ItemSO for a matching id and returns the first match, or null.
            try
            {
                ItemSO so = gm != null ? gm.GetItemById(itemId) : null;
                if (so != null)
                {
                    return so;
                }
            }
            catch { }
            try
            {
                ItemSO[] all = Resources.FindObjectsOfTypeAll<ItemSO>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].id == itemId)
                    {
                        return all[i];
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>给每个物品一个稳定的颜色（在地图小格子里一眼区分）。</summary>
        static Color ColorFor(long id)
        {
            // The hue comes from the id modulo 360, with the +360 and second modulo folding
            // negative ids back into range. Id 725 gives hue 5/360, and id −10 gives 350/360.
            // Saturation and value are fixed, so ids 360 apart get the same colour.
            return Color.HSVToRGB((int)(((id % 360) + 360) % 360) / 360f, 0.55f, 0.92f);
        }

        // ================================================================== 拼布局

        static void Rebuild()
        {
            if (_root == null)
            {
                return;
            }
            // Any drag in progress is cancelled, and the drop list is emptied because every card
            // in it is about to be destroyed.
            DestroyGhost();
            _dropCards.Clear();
            // 清掉旧子物体（壳自己的 _root 不受影响）
            for (int i = _root.childCount - 1; i >= 0; i--)
            {
                // Children are removed back to front, and each is deactivated before Destroy.
                // Destroy takes effect only at the end of the frame, so the old widgets would
                // otherwise still draw and take input next to the new ones.
                GameObject go = _root.GetChild(i).gameObject;
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            // When the panel is hidden, clearing the children is all that happens.
            if (!_visible)
            {
                return;
            }

            GameManager gm = GameManager.Instance;
            // Sampled once per rebuild and passed to the builders, so the controls reflect the
            // network role at build time. CheckUnlockRefresh rebuilds when the server flag
            // changes.
            bool editable = CanEdit();
            // Feeder caches are reset on other tabs. On the Orchard and Fisher tabs nothing
            // refills them, so no over-capacity line is drawn there.
            if (_kind != WorkerKind.Feeder)
            {
                _overCapacityText = "";
                _areaExistingCounts.Clear();
                _feederStatus = null;
            }

            // 标题
            string title = _kind == WorkerKind.Feeder ? "panel.title.barn"
                : _kind == WorkerKind.Grower ? "panel.title.farm"
                : _kind == WorkerKind.Orchard ? "panel.title.orchard"
                : "panel.title.fisher";
            TextMeshProUGUI ttl = NewText(_root, ModLoc.T(title), 32f, Gold, TextAlignmentOptions.MidlineLeft);
            Place(ttl, 28f, 12f, 620f, 42f);
            FitText(ttl, 18f);
            string sub = _kind == WorkerKind.Orchard ? ModLoc.T("panel.sub.orchard")
                : _kind == WorkerKind.Fisher ? ModLoc.T("panel.sub.fisher")
                : _kind == WorkerKind.Feeder ? ModLoc.T("panel.sub.feeder")
                : ModLoc.T("panel.sub.grower");
            TextMeshProUGUI st = NewText(_root, sub, 15f, TextDim, TextAlignmentOptions.MidlineLeft);
            Place(st, 28f, 56f, 1230f, 28f);
            FitText(st, 9f);

            // 关闭按钮
            NewButton(_root, 1298f, 14f, 76f, 38f, ModLoc.T("panel.close"), BtnRed, delegate { Close(); });

            // 标签切换（只是切换，不改设置）
            NewButton(_root, 28f, 92f, 120f, 36f, ModLoc.T("tab.barn"), _kind == WorkerKind.Feeder ? BtnActive : BtnNormal, delegate { Open(WorkerKind.Feeder); }, 19f);
            NewButton(_root, 156f, 92f, 120f, 36f, ModLoc.T("tab.farm"), _kind == WorkerKind.Grower ? BtnActive : BtnNormal, delegate { Open(WorkerKind.Grower); }, 19f);
            NewButton(_root, 284f, 92f, 120f, 36f, ModLoc.T("tab.orchard"), _kind == WorkerKind.Orchard ? BtnActive : BtnNormal, delegate { Open(WorkerKind.Orchard); }, 19f);
            NewButton(_root, 412f, 92f, 120f, 36f, ModLoc.T("tab.fisher"), _kind == WorkerKind.Fisher ? BtnActive : BtnNormal, delegate { Open(WorkerKind.Fisher); }, 19f);

            // ---- 左栏：这个工种管什么，以及设置范围 ----
            NewImage(_root, 24f, 140f, 392f, 636f, PanelBg2);
            // Orchard and Fisher have no item list, so their left column is a title and wrapped
            // help text. Grower and Feeder get draggable item cards, and Feeder also gets the
            // per-species mode buttons below them.
            if (_kind == WorkerKind.Orchard)
            {
                TextMeshProUGUI th = NewText(_root, ModLoc.T("panel.orchard.title"), 18f, Gold, TextAlignmentOptions.MidlineLeft);
                Place(th, 36f, 148f, 360f, 26f);
                FitText(th, 12f);
                TextMeshProUGUI tx = NewText(_root, ModLoc.T("panel.orchard.help"), 15f, TextMain, TextAlignmentOptions.TopLeft);
                Place(tx, 36f, 186f, 368f, 560f);
                WrapText(tx);
            }
            else if (_kind == WorkerKind.Fisher)
            {
                TextMeshProUGUI th = NewText(_root, ModLoc.T("panel.fisher.title"), 18f, Gold, TextAlignmentOptions.MidlineLeft);
                Place(th, 36f, 148f, 360f, 26f);
                FitText(th, 12f);
                TextMeshProUGUI tx = NewText(_root, ModLoc.T("panel.fisher.help"), 15f, TextMain, TextAlignmentOptions.TopLeft);
                Place(tx, 36f, 186f, 368f, 560f);
                WrapText(tx);
            }
            else
            {
                // 播种机/饲养机：列出这个工种处理的全部物品（面 = 设置的边界）
                string listLabel = ModLoc.T(_kind == WorkerKind.Grower ? "panel.list.seeds" : "panel.list.species");
                TextMeshProUGUI th = NewText(_root, listLabel, 18f, Gold, TextAlignmentOptions.MidlineLeft);
                Place(th, 36f, 148f, 360f, 26f);
                FitText(th, 12f);
                BuildSpeciesList(gm, _kind, editable);
                if (_kind == WorkerKind.Feeder)
                {
                    BuildAnimalModes(gm, editable);
                }
            }

            // ---- 右栏：设置在这里，直接编辑每块地 ----
            NewImage(_root, 428f, 140f, 948f, 636f, PanelBg2);
            if (_kind == WorkerKind.Orchard)
            {
                TextMeshProUGUI th = NewText(_root, ModLoc.T("panel.orchard.overview"), 18f, Gold, TextAlignmentOptions.MidlineLeft);
                Place(th, 440f, 148f, 700f, 26f);
                FitText(th, 12f);
                BuildOrchardInfo(gm);
            }
            else if (_kind == WorkerKind.Fisher)
            {
                TextMeshProUGUI th = NewText(_root, ModLoc.T("panel.fisher.overview"), 18f, Gold, TextAlignmentOptions.MidlineLeft);
                Place(th, 440f, 148f, 700f, 26f);
                FitText(th, 12f);
                BuildFisherInfo(gm);
            }
            else
            {
                // The Grower map title carries the current season label. It falls back to "?" when
                // there is no GameManager or season, or when the lookup throws.
                string mapTitle = ModLoc.T("panel.region.title");
                if (_kind == WorkerKind.Grower)
                {
                    string season = "?";
                    try
                    {
                        SeasonSO current = gm != null ? gm.GetCurrentSeason() : null;
                        if (current != null)
                        {
                            season = SeasonLabel(current);
                        }
                    }
                    catch { }
                    mapTitle = ModLoc.F("panel.region.season", season);
                }
                else if (_kind == WorkerKind.Feeder)
                {
                    mapTitle = ModLoc.T("panel.barn.maptitle");
                }
                TextMeshProUGUI th = NewText(_root, mapTitle, 18f, Gold, TextAlignmentOptions.MidlineLeft);
                Place(th, 440f, 148f, 690f, 26f);
                FitText(th, 12f);
                if (_kind == WorkerKind.Feeder)
                {
                    // The relayout click does nothing on a client or without a GameManager. On the
                    // server it asks AnimalLayout to rearrange the barn, logs the summary, and
                    // rebuilds so the map shows the new positions.
                    NewButton(_root, 1146f, 148f, 200f, 28f, ModLoc.T("panel.barn.relayout"), BtnNormal, delegate
                    {
                        GameManager gmc = GameManager.Instance;
                        if (gmc == null || !gmc.IsServer)
                        {
                            return;
                        }
                        string summary;
                        AnimalLayout.TryRelayoutBarn(gmc, out summary);
                        Plugin.Log.LogInfo("[Panel] relayout: " + summary);
                        Rebuild();
                    }, 14f, editable);
                }
                // 算出谷仓动物现状 → 画结构图（改几何后 grid 即时更新，不用等刷新）
                ComputeFeederStatuses(gm);
                // ComputeFeederStatuses above also runs for the Grower tab. It must come before
                // BuildFeederMap and BuildFeederControls, which read the caches it fills.
                if (_kind == WorkerKind.Feeder)
                {
                    BuildFeederMap(gm);
                    BuildFeederControls(gm, editable);
                }
                else
                {
                    BuildAreaGrid(gm, _kind, editable);
                }
            }

            // ---- 底部栏 ----
            bool on = _kind == WorkerKind.Feeder ? AutomationStore.Config.barnAutoHarvest
                : _kind == WorkerKind.Grower ? AutomationStore.Config.farmAutoHarvest
                : _kind == WorkerKind.Orchard ? AutomationStore.Config.orchardAutoHarvest
                : AutomationStore.Config.fisherAutoHarvest;
            // The button shows the flag for the current tab. A click flips that same flag in
            // AutomationStore.Config, saves, and rebuilds so the label and the green or red colour
            // follow.
            NewButton(_root, 28f, 792f, 190f, 42f, ModLoc.T(on ? "panel.auto_harvest.on" : "panel.auto_harvest.off"), on ? BtnGreen : BtnRed, delegate
            {
                AutomationConfig c = AutomationStore.Config;
                if (_kind == WorkerKind.Feeder)
                {
                    c.barnAutoHarvest = !c.barnAutoHarvest;
                }
                else if (_kind == WorkerKind.Grower)
                {
                    c.farmAutoHarvest = !c.farmAutoHarvest;
                }
                else if (_kind == WorkerKind.Orchard)
                {
                    c.orchardAutoHarvest = !c.orchardAutoHarvest;
                }
                else
                {
                    c.fisherAutoHarvest = !c.fisherAutoHarvest;
                }
                AutomationStore.Save();
                Rebuild();
            }, 18f, editable);

            // 总开关：关掉后本模组所有工牛/工羊都停工（地也能看、能检查，只是不种不养）
            bool workersOn = AutomationStore.Config.workersEnabled;
            // Unlike the per-tab auto-harvest flag, workersEnabled is a single switch shared by
            // every tab.
            NewButton(_root, 224f, 792f, 190f, 42f, ModLoc.T(workersOn ? "panel.auto_work.on" : "panel.auto_work.off"), workersOn ? BtnGreen : BtnRed, delegate
            {
                AutomationConfig c = AutomationStore.Config;
                c.workersEnabled = !c.workersEnabled;
                AutomationStore.Save();
                Plugin.Log.LogInfo("[Panel] workersEnabled=" + c.workersEnabled);
                Rebuild();
            }, 18f, editable);
            TextMeshProUGUI dl = NewText(_root, ModLoc.T("panel.dest.label"), 15f, TextMain, TextAlignmentOptions.MidlineLeft);
            Place(dl, 426f, 800f, 100f, 28f);
            FitText(dl, 9f);
            // Highlighting follows AutomationStore.EffectiveDestination, while clicks write the
            // raw Config.destination value.
            HarvestDestination dest = AutomationStore.EffectiveDestination;
            bool cellarUnlocked = AutomationStore.IsCellarUnlocked(gm);
            NewButton(_root, 528f, 792f, 78f, 42f, ModLoc.T("panel.dest.room"), dest == HarvestDestination.Room ? BtnActive : BtnNormal, delegate
            {
                AutomationStore.Config.destination = (int)HarvestDestination.Room;
                AutomationStore.Save();
                Rebuild();
            }, 18f, editable);
            NewButton(_root, 612f, 792f, 150f, 42f, ModLoc.T(cellarUnlocked ? "panel.dest.cellar" : "panel.dest.cellar_locked"), dest == HarvestDestination.Cellar ? BtnActive : BtnNormal, delegate
            {
                // The unlock is checked again at click time, since the cellar state may have
                // changed after the button was built. A locked cellar makes the click do nothing.
                if (!AutomationStore.IsCellarUnlocked(GameManager.Instance))
                {
                    return;
                }
                AutomationStore.Config.destination = (int)HarvestDestination.Cellar;
                AutomationStore.Save();
                Rebuild();
            }, 16f, editable && cellarUnlocked);

            // 底部提示：只读状态给出明确原因，别静默失效
            string hint = editable ? ModLoc.T(_kind == WorkerKind.Feeder ? "panel.hint.feeder" : "panel.hint.other") : ModLoc.T("panel.hint.readonly");
            TextMeshProUGUI hintText = NewText(_root, hint, 13f, TextDim, TextAlignmentOptions.TopLeft);
            Place(hintText, 770f, 792f, 600f, 46f);
            WrapText(hintText, true);

            // The warning text is set only by ComputeFeederStatuses. It is logged again on every
            // rebuild that shows it.
            if (!string.IsNullOrEmpty(_overCapacityText))
            {
                TextMeshProUGUI warn = NewText(_root, _overCapacityText, 15f, new Color(1f, 0.55f, 0.35f, 1f), TextAlignmentOptions.MidlineLeft);
                Place(warn, 28f, 838f, 900f, 30f);
                warn.overflowMode = TextOverflowModes.Ellipsis;
                Plugin.Log.LogInfo("[Panel] " + _overCapacityText);
            }
            TextMeshProUGUI configPath = NewText(_root, ModLoc.T("panel.configpath"), 11f, new Color(0.55f, 0.52f, 0.45f, 1f), TextAlignmentOptions.MidlineRight);
            Place(configPath, 940f, 846f, 432f, 20f);
            configPath.overflowMode = TextOverflowModes.Ellipsis;
            // Recorded last, after everything was built from the current unlock state, so the next
            // CheckUnlockRefresh fires only on a later change.
            _unlockSignature = ComputeUnlockSignature();
        }

        static void ComputeFeederStatuses(GameManager gm)
        {
            // All four caches are reset first, so an early return before any counting leaves
            // nothing stale from a previous rebuild.
            _areaExistingCounts.Clear();
            _feederGlobalCounts.Clear();
            _overCapacityText = "";
            _feederStatus = null;
            if (gm == null)
            {
                return;
            }
            List<AreaDef> areas = AutomationStore.GetAreas(WorkerKind.Feeder);
            if (areas == null || areas.Count == 0)
            {
                return;
            }
            // 每块地里已有动物的数量（按地界内计数）
            BlockAnimal[] existing = UnityEngine.Object.FindObjectsOfType<BlockAnimal>();
            // FindObjectsOfType returns active objects only; the single scan is reused for every
            // area.
            for (int ai = 0; ai < areas.Count; ai++)
            {
                AreaDef a = areas[ai];
                if (a == null || !a.IsUnlocked(gm))
                {
                    continue;
                }
                int count = 0;
                for (int i = 0; i < existing.Length; i++)
                {
                    BlockAnimal b = existing[i];
                    if (b == null)
                    {
                        continue;
                    }
                    Vector3 p = b.transform.position;
                    // Only x and z are compared, inclusive at both ends. Height is ignored, and an
                    // animal standing exactly on a shared border is counted in both areas. Locked
                    // areas are skipped and later read as 0 through TryGetValue.
                    if (p.x >= a.min.x && p.x <= a.max.x && p.z >= a.min.z && p.z <= a.max.z)
                    {
                        count++;
                    }
                }
                _areaExistingCounts[a.areaId] = count;
            }
            // 真实几何状态（共享出口算超容 / 动物能不能塞进这块地）——和放置走同一套算法
            BarnStatus status;
            try
            {
                status = AnimalLayout.GetBarnStatus(gm);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Panel] barn status failed: " + e.Message);
                return;
            }
            _feederStatus = status;
            // The global counts come only from existingBySpecies, so a configured species with
            // nothing placed shows 0 in BuildFeederControls.
            foreach (KeyValuePair<long, int> pair in status.existingBySpecies)
            {
                _feederGlobalCounts[pair.Key] = pair.Value;
            }
            // The warning is built only when there are assignments and the status reports
            // overflow. Missing entries {A: 2, B: 1} are joined as "A×2、B×1" and passed, with
            // missingTotal, into the localized template.
            if (!status.hasAssignments || !status.over)
            {
                return;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<long, int> pair in status.missingBySpecies)
            {
                if (sb.Length > 0)
                {
                    sb.Append("、");
                }
                // The id is looked up and cast to AnimalSO. A missing or non-animal item becomes
                // null, and NameOf prints "?" for it.
                ItemSO so = gm.GetItemById(pair.Key) as AnimalSO;
                sb.Append(NameOf(so)).Append("×").Append(pair.Value);
            }
            _overCapacityText = ModLoc.F("panel.overcap", sb.ToString(), status.missingTotal);
        }

        // ================================================================== 解锁指纹 & 地图

        /// <summary>记一份“会影响地块可用”的状态指纹：地窖解锁 + 已解锁的扩建物 + 当前端口身份。</summary>
        static int ComputeUnlockSignature()
        {
            // Multiply-by-31 hash starting at 17. A server with the cellar unlocked gives 17×31+1
            // = 528, then 528×31+1 = 16369. Each unlocked expansion then mixes in its id with the
            // sign bit masked off. Without a GameManager the result is just 17.
            int h = 17;
            GameManager gm = GameManager.Instance;
            if (gm != null)
            {
                h = h * 31 + (gm.IsServer ? 1 : 0);
                h = h * 31 + (AutomationStore.IsCellarUnlocked(gm) ? 1 : 0);
                try
                {
                    List<ExpansionSO> exps = gm.expansionDatabase;
                    if (exps != null)
                    {
                        for (int i = 0; i < exps.Count; i++)
                        {
                            ExpansionSO e = exps[i];
                            if (e == null)
                            {
                                continue;
                            }
                            if (gm.IsExpansionUnlocked(e))
                            {
                                h = h * 31 + (int)(e.id & 0x7fffffff);
                            }
                        }
                    }
                }
                catch { }
            }
            return h;
        }

        /// <summary>面板开着的时候定时查一次：解锁状态变了（买了扩建物/解锁了地窖/身份变了），
        /// 就重建一遍——以前能用的地块不会因为没重开面板就一直显示“未解锁”。</summary>
        public static void CheckUnlockRefresh()
        {
            // Skipped while hidden or mid-drag, for the same reason as RefreshIfOpen. When the
            // hash differs, areas are invalidated first so Rebuild sees the new unlock state, and
            // Rebuild then stores the new hash.
            if (!_visible || _ghost != null)
            {
                return;
            }
            int sig = ComputeUnlockSignature();
            if (sig == _unlockSignature)
            {
                return;
            }
            AutomationStore.InvalidateAreas();
            Rebuild();
            Plugin.Log.LogInfo("[Panel] unlock state changed; refreshed panel.");
        }

        static void BuildAnimalModes(GameManager gm, bool editable)
        {
            // 逐物种模式：点一下切换并立即保存（不依赖拖放状态）
            if (gm == null || gm.itemDatabase == null)
            {
                return;
            }
            TextMeshProUGUI mh = NewText(_root, ModLoc.T("panel.modes.title"), 14f, Gold, TextAlignmentOptions.MidlineLeft);
            Place(mh, 36f, 290f, 368f, 24f);
            FitText(mh, 10f);
            int row = 0;
            // At most five species get a mode button, taken in itemDatabase order and limited to
            // animals with at least one meat entry.
            for (int i = 0; i < gm.itemDatabase.Count && row < 5; i++)
            {
                AnimalSO so = gm.itemDatabase[i] as AnimalSO;
                if (so == null || so.meats == null || so.meats.Count == 0)
                {
                    continue;
                }
                // id is declared inside the loop body, so each button's delegate captures its own
                // species rather than the last one.
                long id = so.id;
                // 模式：1 = 屠宰，0 = 收获
                bool slaughter = AutomationStore.GetAnimalMode(id) == 1;
                string text = NameOf(so) + "：" + ModLoc.T(slaughter ? "panel.modes.slaughter" : "panel.modes.harvest");
                NewButton(_root, 36f, 320 + row * 42, 360f, 36f, text, slaughter ? BtnRed : BtnNormal, delegate
                {
                    if (!CanEdit())
                    {
                        return;
                    }
                    // The click re-reads the stored mode instead of the captured slaughter flag,
                    // so it flips whatever is saved. It also rechecks CanEdit, because the role
                    // may have changed since the button was built.
                    int newMode = (AutomationStore.GetAnimalMode(id) == 1) ? 0 : 1;
                    AutomationStore.SetAnimalMode(id, newMode);
                    AutomationStore.Save();
                    Plugin.Log.LogInfo("[Panel] animalMode " + so.itemName + "=" + (newMode == 1 ? "slaughter" : "harvest"));
                    Rebuild();
                }, 14f, editable);
                row++;
            }
            // If no animal qualifies, a note replaces the buttons.
            if (row == 0)
            {
                TextMeshProUGUI none = NewText(_root, ModLoc.T("panel.modes.none"), 13f, TextDim, TextAlignmentOptions.MidlineLeft);
                Place(none, 36f, 322f, 368f, 22f);
                FitText(none, 9f);
            }
        }

        static void BuildOrchardInfo(GameManager gm)
        {
            if (gm == null)
            {
                return;
            }
            // Counts cover only active trees and hives. The season compared below is the SeasonSO
            // instance from GetCurrentSeason and may be null.
            BlockTree[] trees = UnityEngine.Object.FindObjectsOfType<BlockTree>();
            BlockBeeHive[] hives = UnityEngine.Object.FindObjectsOfType<BlockBeeHive>();
            SeasonSO season = gm.GetCurrentSeason();
            string seasonName = "?";
            if (season != null)
            {
                try { seasonName = season.GetLocalizedName(); } catch { }
                if (string.IsNullOrEmpty(seasonName))
                {
                    seasonName = season.title;
                }
            }
            int ready = 0;
            int toPlant = 0;
            // BlockTree 不暴露判据：用反射读它的生长状态
            // （dayCounter>=grow 且 amount>0 即可收获；isWatered==false 且产出季/允常驻 即可种）
            System.Reflection.FieldInfo fSo = typeof(BlockTree).GetField("treeSO", BindingFlags.Instance | BindingFlags.NonPublic);
            // Each private field is looked up once per call. A missing name gives a null FieldInfo
            // and a null value, and isReady needs treeSO, dayCounter and the harvest amount all
            // present. The NetworkVariable wrappers are read through .Value.
            System.Reflection.FieldInfo fDay = typeof(BlockTree).GetField("dayCounter", BindingFlags.Instance | BindingFlags.NonPublic);
            System.Reflection.FieldInfo fAmt = typeof(BlockTree).GetField("currentTotalHarvestAmount", BindingFlags.Instance | BindingFlags.NonPublic);
            System.Reflection.FieldInfo fWet = typeof(BlockTree).GetField("isWatered", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < trees.Length; i++)
            {
                BlockTree t = trees[i];
                if (t == null)
                {
                    continue;
                }
                TreeSO so = fSo != null ? fSo.GetValue(t) as TreeSO : null;
                Unity.Netcode.NetworkVariable<int> day = fDay != null ? fDay.GetValue(t) as Unity.Netcode.NetworkVariable<int> : null;
                Unity.Netcode.NetworkVariable<int> amt = fAmt != null ? fAmt.GetValue(t) as Unity.Netcode.NetworkVariable<int> : null;
                Unity.Netcode.NetworkVariable<bool> watered = fWet != null ? fWet.GetValue(t) as Unity.Netcode.NetworkVariable<bool> : null;
                // Example: dayCounter 6, daysToHarvestAfterGrowth 5 and amount 2 make the tree
                // ready. With amount 0 it is not ready, however many days have passed.
                bool isReady = so != null && day != null && amt != null && day.Value >= so.daysToHarvestAfterGrowth && amt.Value > 0;
                if (isReady)
                {
                    ready++;
                }
                // A tree with no product or product season counts as in season. Otherwise its
                // product's season must be the same SeasonSO as the current one.
                bool seasonOk = so == null || so.productSO == null || so.productSO.season == null || so.productSO.season == season;
                // Replantable means not ready, with the watered flag readable and false, and in
                // season.
                bool canReplant = !isReady && watered != null && !watered.Value && seasonOk;
                if (canReplant)
                {
                    toPlant++;
                }
            }
            int beeReady = 0;
            System.Reflection.FieldInfo fBee = typeof(BlockBeeHive).GetField("hasBee", BindingFlags.Instance | BindingFlags.NonPublic);
            System.Reflection.FieldInfo fHiveDay = typeof(BlockBeeHive).GetField("dayCounter", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < hives.Length; i++)
            {
                BlockBeeHive h = hives[i];
                if (h == null)
                {
                    continue;
                }
                Unity.Netcode.NetworkVariable<bool> hasBee = fBee != null ? fBee.GetValue(h) as Unity.Netcode.NetworkVariable<bool> : null;
                Unity.Netcode.NetworkVariable<int> d = fHiveDay != null ? fHiveDay.GetValue(h) as Unity.Netcode.NetworkVariable<int> : null;
                // A hive counts as ready only when it has a bee and its day counter has reached
                // requiredDays; an unreadable field leaves it uncounted.
                if (hasBee != null && hasBee.Value && d != null && d.Value >= h.requiredDays)
                {
                    beeReady++;
                }
            }
            // The template receives the season name, tree total, ready trees, replantable trees,
            // hive total, ready hives and the auto-harvest state, in that order.
            string info = ModLoc.F("panel.orchard.stats", seasonName, trees.Length, ready, toPlant, hives.Length, beeReady, ModLoc.T(AutomationStore.Config.orchardAutoHarvest ? "common.on" : "common.off"));
            TextMeshProUGUI tx = NewText(_root, info, 16f, TextMain, TextAlignmentOptions.TopLeft);
            Place(tx, 448f, 190f, 900f, 400f);
            WrapText(tx, false, 9f);
        }

        static void BuildFisherInfo(GameManager gm)
        {
            if (gm == null)
            {
                return;
            }
            BlockFishTrap[] traps = UnityEngine.Object.FindObjectsOfType<BlockFishTrap>();
            System.Reflection.FieldInfo fFish = typeof(BlockFishTrap).GetField("currentFish", BindingFlags.Instance | BindingFlags.NonPublic);
            int withFish = 0;
            int empty = 0;
            BlockSO placeable = null;
            for (int i = 0; i < traps.Length; i++)
            {
                BlockFishTrap t = traps[i];
                if (t == null)
                {
                    continue;
                }
                // The first trap found supplies the block asset used for pricing.
                if (placeable == null)
                {
                    placeable = t.blockSO;
                }
                // A currentFish value other than −1 counts as a trap holding a fish. A value of
                // −1, or a field that cannot be read, counts as empty.
                Unity.Netcode.NetworkVariable<long> fish = fFish != null ? fFish.GetValue(t) as Unity.Netcode.NetworkVariable<long> : null;
                if (fish != null && fish.Value != -1)
                {
                    withFish++;
                }
                else
                {
                    empty++;
                }
            }
            // With no trap in the scene, the first BlockSO in itemDatabase whose prefab contains a
            // BlockFishTrap is used instead; the search includes inactive children.
            if (placeable == null && gm.itemDatabase != null)
            {
                for (int i = 0; i < gm.itemDatabase.Count; i++)
                {
                    BlockSO so = gm.itemDatabase[i] as BlockSO;
                    if (so != null && so.prefab != null && so.prefab.GetComponentInChildren<BlockFishTrap>(true) != null)
                    {
                        placeable = so;
                        break;
                    }
                }
            }
            // The price falls back to the asset's basePrice, clamped at 0, or to 60 when no trap
            // asset was found. A Purchasable in the scene for that same asset overrides it with
            // its GetPrice.
            int marketPrice = placeable != null ? Mathf.Max(0, placeable.basePrice) : 60;
            try
            {
                Purchasable[] purchasables = UnityEngine.Object.FindObjectsOfType<Purchasable>();
                for (int i = 0; i < purchasables.Length; i++)
                {
                    Purchasable pu = purchasables[i];
                    if (pu != null && placeable != null && pu.itemSO == placeable)
                    {
                        marketPrice = pu.GetPrice();
                        break;
                    }
                }
            }
            catch { }
            // The template receives the trap count, traps with fish, empty traps, the price, the
            // auto-harvest state, and the price again.
            string info = ModLoc.F("panel.fisher.stats", traps.Length, withFish, empty, marketPrice, ModLoc.T(AutomationStore.Config.fisherAutoHarvest ? "common.on" : "common.off"), marketPrice);
            TextMeshProUGUI tx = NewText(_root, info, 16f, TextMain, TextAlignmentOptions.TopLeft);
            Place(tx, 448f, 190f, 900f, 400f);
            WrapText(tx, false, 9f);
        }

        // ------------------------------ 面子：物品池（拖它出去设置） ------------------------------

        static string SeasonLabel(SeasonSO season)
        {
            // A null season gets the all-season label. A localized name is rejected when blank or
            // when it starts with "Translation not found"; the season's title is used next, then
            // "?".
            if (season == null)
            {
                return ModLoc.T("common.allseason");
            }
            try
            {
                string l = season.GetLocalizedName();
                if (!string.IsNullOrEmpty(l) && !l.StartsWith("Translation not found", StringComparison.OrdinalIgnoreCase))
                {
                    return l;
                }
            }
            catch { }
            if (!string.IsNullOrEmpty(season.title))
            {
                return season.title;
            }
            return "?";
        }

        /// <summary>播种物品不在 itemDatabase 里：从场景里真实的 Gardener（你点过右键的那个）顺着读它自己的 items。</summary>
        static List<SeedSO> GetGardenerSeedList(GameManager gm)
        {
            List<SeedSO> list = new List<SeedSO>();
            HashSet<long> seen = new HashSet<long>();
            try
            {
                // Three sources are tried in turn: active Gardener objects, then Gardeners
                // including inactive ones, then every SeedSO in itemDatabase. Each later source is
                // used only when the earlier ones yielded no seeds. The seen set drops duplicate
                // ids, so a seed sold by two gardeners is listed once, in first-seen order.
                Gardener[] gardeners = UnityEngine.Object.FindObjectsOfType<Gardener>();
                for (int g = 0; g < gardeners.Length; g++)
                {
                    Gardener gd = gardeners[g];
                    if (gd == null || gd.items == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < gd.items.Count; i++)
                    {
                        SeedSO so = gd.items[i] as SeedSO;
                        if (so == null || !seen.Add(so.id))
                        {
                            continue;
                        }
                        list.Add(so);
                    }
                }
                if (list.Count == 0)
                {
                    Gardener[] any = UnityEngine.Object.FindObjectsOfType<Gardener>(true);
                    for (int g = 0; g < any.Length; g++)
                    {
                        Gardener gd = any[g];
                        if (gd == null || gd.items == null)
                        {
                            continue;
                        }
                        for (int i = 0; i < gd.items.Count; i++)
                        {
                            SeedSO so = gd.items[i] as SeedSO;
                            if (so == null || !seen.Add(so.id))
                            {
                                continue;
                            }
                            list.Add(so);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Panel] gardener seed scan failed: " + e.Message);
            }
            // The database fallback sits outside the try, so it still runs when the scene scan
            // threw.
            if (list.Count == 0 && gm != null && gm.itemDatabase != null)
            {
                for (int i = 0; i < gm.itemDatabase.Count; i++)
                {
                    SeedSO so = gm.itemDatabase[i] as SeedSO;
                    if (so == null || !seen.Add(so.id))
                    {
                        continue;
                    }
                    list.Add(so);
                }
            }
            return list;
        }

        /// <summary>左栏：这个工种处理的全部物品（面 = 设置边界；色块 = 在右侧地图里的颜色）。</summary>
        static void BuildSpeciesList(GameManager gm, WorkerKind kind, bool editable)
        {
            // Without a GameManager or item database no cards are drawn, even for Grower, whose
            // list mostly comes from the scene.
            if (gm == null || gm.itemDatabase == null)
            {
                return;
            }
            List<ItemSO> items = new List<ItemSO>();
            // 1) itemDatabase 里能直接筛出来的工种类型
            if (kind == WorkerKind.Grower)
            {
                items.AddRange(GetGardenerSeedList(gm));
            }
            else if (kind == WorkerKind.Feeder)
            {
                for (int i = 0; i < gm.itemDatabase.Count; i++)
                {
                    AnimalSO so = gm.itemDatabase[i] as AnimalSO;
                    if (so != null)
                    {
                        items.Add(so);
                    }
                }
            }
            // 果树/渔场工种没自己的物品列表，说明写在下方，不走这套
            if (items.Count == 0)
            {
                return;
            }

            // 两列紧凑排列（播种机物品多，避免溢出面板底部）
            int rowsPerCol = (items.Count + 1) / 2;
            float rowStep = 50f;
            float itemH = 44f;
            // 列表可用高度; the Feeder list ends above the mode heading at y 290.
            float avail = kind == WorkerKind.Feeder ? 104f : 592f;
            if (rowsPerCol * rowStep > avail)
            {
                rowStep = avail / rowsPerCol;
                itemH = Mathf.Max(24f, rowStep - 4f);
            }
            // fontMain matters only for seed cards, where it sets the name line's height and where
            // the info line starts. With 35.5 px cards it is min(22, 35.5×0.56) ≈ 19.9.
            float fontMain = (kind == WorkerKind.Grower) ? Mathf.Min(22f, itemH * 0.56f) : itemH;
            float fontMeta = (itemH < 40f) ? 10f : 11f;
            float fontSeed = (itemH < 40f) ? 12.5f : 14f;
            for (int i = 0; i < items.Count; i++)
            {
                ItemSO so = items[i];
                int col = i % 2;
                int row = i / 2;
                // Column 0 starts at x 36 and column 1 at 224, leaving a 6 px gap between the 182
                // px cards.
                float x = 36 + col * 188;
                float y = 182f + row * rowStep;
                RectTransform card = NewRect("sp", _root, x, y, 182f, itemH);
                Image bg = card.gameObject.AddComponent<Image>();
                bg.sprite = White;
                bg.color = new Color(0.23f, 0.19f, 0.14f, 0.98f);
                bg.raycastTarget = true;
                NewImage(card, 8f, (itemH - 18f) * 0.5f, 18f, 18f, ColorFor(so.id));
                string nameText = NameOf(so);
                if (kind == WorkerKind.Feeder)
                {
                    AnimalSO animal = so as AnimalSO;
                    if (animal != null)
                    {
                        // Animal names gain the measured footprint as width×depth in metres to one
                        // decimal. When no footprint could be measured, the store's cell count is
                        // shown instead.
                        AnimalFootprint fp = AnimalLayout.GetFootprint(animal);
                        string size = fp.ok ? fp.size.x.ToString("0.0") + "×" + fp.size.z.ToString("0.0") + "m" : ModLoc.F("panel.cells", AutomationStore.AnimalCells(animal));
                        nameText = NameOf(so) + " " + size;
                    }
                }
                SeedSO seed = kind == WorkerKind.Grower ? so as SeedSO : null;
                if (seed != null)
                {
                    string season = seed.productSO != null ? SeasonLabel(seed.productSO.season) : "?";
                    string info = ModLoc.F("panel.seed.info", season, seed.daysToFullGrowth);
                    TextMeshProUGUI nm = NewText(card, nameText, fontSeed, TextMain, TextAlignmentOptions.MidlineLeft);
                    Place(nm, 32f, 0f, 146f, fontMain);
                    nm.overflowMode = TextOverflowModes.Ellipsis;
                    TextMeshProUGUI inf = NewText(card, info, fontMeta, TextDim, TextAlignmentOptions.MidlineLeft);
                    Place(inf, 32f, fontMain - 2f, 146f, itemH - fontMain + 2f);
                    inf.overflowMode = TextOverflowModes.Ellipsis;
                }
                else
                {
                    TextMeshProUGUI nm = NewText(card, nameText, 14f, TextMain, TextAlignmentOptions.MidlineLeft);
                    Place(nm, 32f, 0f, 146f, itemH);
                    nm.overflowMode = TextOverflowModes.Ellipsis;
                }
                // The card records its kind, id and plain name without the size suffix. It is
                // added even when not editable; BeginDrag refuses to start whenever CanEdit is
                // false, and the card is only darkened.
                SpeciesDragCard d = card.gameObject.AddComponent<SpeciesDragCard>();
                d.kind = kind;
                d.itemId = so.id;
                d.label = NameOf(so);
                if (!editable)
                {
                    bg.color = bg.color * 0.55f;
                }
            }
        }

        // ------------------------------ 右侧：可编辑的区域 ------------------------------

        static void BuildAreaGrid(GameManager gm, WorkerKind kind, bool editable)
        {
            // An empty area list shows one note instead of cards.
            List<AreaDef> areas = AutomationStore.GetAreas(kind);
            if (areas.Count == 0)
            {
                TextMeshProUGUI none = NewText(_root, ModLoc.T("panel.noarea"), 18f, TextDim, TextAlignmentOptions.MidlineLeft);
                Place(none, 448f, 200f, 800f, 30f);
                return;
            }
            // 右栏 948×636：4 列 × 5 行，230×112 卡片
            int max = Mathf.Min(areas.Count, 20);
            // Up to 20 areas are laid out four per row on 234×118 px steps. Index 5 lands in
            // column 1, row 1, at x = 436 + 234 = 670 and y = 182 + 118 = 300. Areas past the 20th
            // get no card and no drop target; a line below counts them.
            for (int i = 0; i < max; i++)
            {
                AreaDef a = areas[i];
                int col = i % 4;
                int row = i / 4;
                float x = 436 + col * 234;
                float y = 182 + row * 118;
                BuildAreaCard(gm, kind, a, x, y, editable);
            }
            if (areas.Count > 20)
            {
                TextMeshProUGUI more = NewText(_root, ModLoc.F("panel.moreareas", areas.Count - 20), 13f, TextDim, TextAlignmentOptions.MidlineLeft);
                Place(more, 444f, 752f, 400f, 20f);
            }
        }

        /// <summary>在地图上画动物占地（物品色）：planned=true 是即将放置的（带亮框） false 是已有实物。</summary>
        static void DrawFootprints(List<AnimalPlacement> list, bool planned, float minX, float maxZ, float ox, float oy, float scale)
        {
            // World x maps to the right and world z upward: a rectangle's top edge comes from its
            // maxZ, so larger z sits higher on the panel.
            if (list == null)
            {
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                AnimalPlacement p = list[i];
                // Empty or inverted rectangles are skipped. Sides smaller than 2 px are widened to
                // 2 px so tiny animals stay visible.
                if (p.maxX <= p.minX || p.maxZ <= p.minZ)
                {
                    continue;
                }
                float x = ox + (p.minX - minX) * scale;
                float y = oy + (maxZ - p.maxZ) * scale;
                float w = Mathf.Max(2f, (p.maxX - p.minX) * scale);
                float h = Mathf.Max(2f, (p.maxZ - p.minZ) * scale);
                Color c = ColorFor(p.itemId);
                // A planned placement gets an edge 1.5 px larger on every side, brightened by
                // ×1.25 + 0.1 and capped at 1 (a channel of 0.6 becomes 0.85), under a 60%-opaque
                // fill. Existing animals are a 95%-opaque fill at 85% brightness.
                if (planned)
                {
                    // 即将放置：先铺一层稍大的“亮框”（透出来的一圈亮边），再叠物品色
                    Color edge = new Color(Mathf.Min(1f, c.r * 1.25f + 0.1f), Mathf.Min(1f, c.g * 1.25f + 0.1f), Mathf.Min(1f, c.b * 1.25f + 0.1f), 1f);
                    NewImage(_root, x - 1.5f, y - 1.5f, w + 3f, h + 3f, edge);
                    NewImage(_root, x, y, w, h, new Color(c.r * 0.75f, c.g * 0.75f, c.b * 0.75f, 0.60f));
                }
                else
                {
                    NewImage(_root, x, y, w, h, new Color(c.r * 0.85f, c.g * 0.85f, c.b * 0.85f, 0.95f));
                }
            }
        }

        static void BuildFeederMap(GameManager gm)
        {
            List<AreaDef> areas = AutomationStore.GetAreas(WorkerKind.Feeder);
            if (areas == null || areas.Count == 0)
            {
                TextMeshProUGUI none = NewText(_root, ModLoc.T("panel.nobarn"), 18f, TextDim, TextAlignmentOptions.MidlineLeft);
                Place(none, 448f, 200f, 800f, 30f);
                return;
            }

            // 取地块外接矩形（x 轴横向 = 地图东西向，z 取反后 = 北向才在上方）
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            // The bounding box covers every non-null area, locked or not, so the map framing does
            // not move when an area unlocks.
            for (int i = 0; i < areas.Count; i++)
            {
                AreaDef a = areas[i];
                if (a == null)
                {
                    continue;
                }
                minX = Mathf.Min(minX, a.min.x);
                maxX = Mathf.Max(maxX, a.max.x);
                minZ = Mathf.Min(minZ, a.min.z);
                maxZ = Mathf.Max(maxZ, a.max.z);
            }
            // With no positive width or depth there is nothing to scale, so no map is drawn.
            if (maxX <= minX || maxZ <= minZ)
            {
                return;
            }

            // 画布：528×552，按比例缩放并整体居中
            NewImage(_root, 440f, 190f, 528f, 552f, new Color(0.07f, 0.06f, 0.05f, 0.92f));

            float spanX = maxX - minX;
            float spanZ = maxZ - minZ;
            // One scale for both axes keeps proportions, inside the canvas minus 6 px per side.
            // For a 40 × 30 box, 516/40 = 12.9 and 540/30 = 18, so the scale is 12.9. The drawing
            // is then 516 × 387, centred at ox = 446, oy = 272.5.
            float scale = Mathf.Min(516f / spanX, 540f / spanZ);
            float drawW = spanX * scale;
            float drawH = spanZ * scale;
            float ox = 440f + (528f - drawW) * 0.5f;
            float oy = 190f + (552f - drawH) * 0.5f;

            for (int i = 0; i < areas.Count; i++)
            {
                AreaDef a = areas[i];
                if (a == null)
                {
                    continue;
                }
                bool unlocked = a.IsUnlocked(gm);
                float x = ox + (a.min.x - minX) * scale;
                float y = oy + (maxZ - a.max.z) * scale;  // 翻转 z 轴：北侧(z 大)在上
                float w = Mathf.Max(2f, (a.max.x - a.min.x) * scale);
                float h = Mathf.Max(2f, (a.max.z - a.min.z) * scale);

                // 地块底色（可交互）
                RectTransform rect = NewRect("mapArea", _root, x, y, w, h);
                Image bg = rect.gameObject.AddComponent<Image>();
                bg.sprite = White;
                bg.color = unlocked ? new Color(0.27f, 0.22f, 0.15f, 0.96f) : new Color(0.12f, 0.11f, 0.10f, 0.96f);
                bg.raycastTarget = true;
                // Map tiles are drop targets just like area cards. EndDrag tests their rectangles
                // directly, so footprints and labels drawn over them later do not block a drop.
                AreaDropCard card = rect.gameObject.AddComponent<AreaDropCard>();
                card.area = a;
                _dropCards.Add(card);
            }

            // 工牛地界内的现有动物（真实世界位置，用来验证结构图是否和你手上的工牛东西对得上）
            DrawFootprints(AnimalLayout.GetExistingBarnPlacements(gm), false, minX, maxZ, ox, oy, scale);
            // 预览 = 即将放置（亮框），画在现有动物之上
            if (_feederStatus != null && _feederStatus.planned != null)
            {
                DrawFootprints(_feederStatus.planned, true, minX, maxZ, ox, oy, scale);
            }

            // area 标签（画在地块最上沿，面板右侧大字会盖住格子本身）
            for (int i = 0; i < areas.Count; i++)
            {
                AreaDef a = areas[i];
                if (a == null)
                {
                    continue;
                }
                bool unlocked = a.IsUnlocked(gm);
                float x = ox + (a.min.x - minX) * scale;
                float y = oy + (maxZ - a.max.z) * scale;
                float w = Mathf.Max(2f, (a.max.x - a.min.x) * scale);

                // Labels come last so they sit above the tiles and footprints, since UGUI draws
                // later siblings on top. Each label is a 15 px strip along the area's north edge,
                // as wide as the tile.
                NewImage(_root, x, y, w, 15f, new Color(0f, 0f, 0f, 0.55f));
                TextMeshProUGUI lb = NewText(_root, a.label, 10f, unlocked ? new Color(1f, 0.88f, 0.55f, 1f) : new Color(0.55f, 0.53f, 0.50f, 1f), TextAlignmentOptions.MidlineLeft);
                Place(lb, x + 3f, y, w - 6f, 15f);
                lb.overflowMode = TextOverflowModes.Ellipsis;
            }

            // The legend gets the scale rounded to a whole number, in reference pixels per world
            // unit.
            TextMeshProUGUI legend = NewText(_root, ModLoc.F("panel.barn.legend", scale.ToString("0")), 12f, TextDim, TextAlignmentOptions.MidlineLeft);
            Place(legend, 440f, 748f, 930f, 22f);
            legend.overflowMode = TextOverflowModes.Ellipsis;
        }

        static void BuildFeederControls(GameManager gm, bool editable)
        {
            List<AreaDef> areas = AutomationStore.GetAreas(WorkerKind.Feeder);
            if (areas == null || areas.Count == 0)
            {
                return;
            }
            // 右侧一栏：已放置统计 + 每块地的设置
            float x = 976f;
            float y = 190f;
            float height = 552f;
            // Merges species with a configured count above zero, in status order, with species
            // already placed in the barn; Contains keeps each id once. The number shown is the
            // placed count, so a configured but unplaced species shows 0.
            List<long> globalActive = new List<long>();
            if (_feederStatus != null)
            {
                foreach (KeyValuePair<long, int> pair in _feederStatus.configuredBySpecies)
                {
                    if (pair.Value > 0 && !globalActive.Contains(pair.Key))
                    {
                        globalActive.Add(pair.Key);
                    }
                }
            }
            foreach (KeyValuePair<long, int> pair in _feederGlobalCounts)
            {
                if (!globalActive.Contains(pair.Key))
                {
                    globalActive.Add(pair.Key);
                }
            }
            if (globalActive.Count > 0)
            {
                TextMeshProUGUI hdr = NewText(_root, ModLoc.T("panel.placed.title"), 13f, Gold, TextAlignmentOptions.MidlineLeft);
                Place(hdr, x, y, 392f, 20f);
                FitText(hdr, 10f);
                y += 22f;
                // Up to six species are listed, with a "more" line for the rest. Each row adds 19
                // px to y, so the area sections start below the summary.
                int max = Mathf.Min(globalActive.Count, 6);
                for (int i = 0; i < max; i++)
                {
                    long id = globalActive[i];
                    int count = 0;
                    _feederGlobalCounts.TryGetValue(id, out count);
                    ItemSO so = FindItem(gm, id);
                    string nm = so != null ? NameOf(so) : ModLoc.F("panel.unknown_animal", id);
                    NewImage(_root, x + 2f, y + 4f, 10f, 10f, ColorFor(id));
                    TextMeshProUGUI t = NewText(_root, nm, 12f, TextMain, TextAlignmentOptions.MidlineLeft);
                    Place(t, x + 18f, y, 282f, 18f);
                    t.overflowMode = TextOverflowModes.Ellipsis;
                    TextMeshProUGUI c = NewText(_root, ModLoc.F("panel.placed.count", count), 12f, TextMain, TextAlignmentOptions.MidlineRight);
                    Place(c, x + 392f - 80f, y, 78f, 18f);
                    y += 19f;
                }
                if (globalActive.Count > max)
                {
                    TextMeshProUGUI more = NewText(_root, ModLoc.F("panel.morespecies", globalActive.Count - max), 11f, TextDim, TextAlignmentOptions.MidlineLeft);
                    Place(more, x, y, 392f, 16f);
                    y += 18f;
                }
                y += 4f;
            }

            // 工牛地界卡：上边是名称 + 数量（UGUI 没有 Mask，只能靠卡片大小排版）
            int cardMax = Mathf.FloorToInt(((190f + height - y) / areas.Count - 26f) / 20f);
            cardMax = Mathf.Clamp(cardMax, 1, 5);
            for (int i = 0; i < areas.Count; i++)
            {
                AreaDef a = areas[i];
                if (a == null)
                {
                    continue;
                }
                bool unlocked = a.IsUnlocked(gm);
                string areaName = string.IsNullOrWhiteSpace(a.label) ? ModLoc.F("panel.unknown_area", a.areaId) : a.label;
                TextMeshProUGUI header = NewText(_root, areaName + "  " + ModLoc.T(unlocked ? "status.open" : "status.locked"), 13f, unlocked ? new Color(1f, 0.88f, 0.55f, 1f) : new Color(0.58f, 0.56f, 0.52f, 1f), TextAlignmentOptions.MidlineLeft);
                Place(header, x, y - 2f, 382f, 20f);
                header.overflowMode = TextOverflowModes.Ellipsis;
                y += 18f;

                // Locked areas show only a note, with no assignment rows.
                if (!unlocked)
                {
                    TextMeshProUGUI t = NewText(_root, ModLoc.T("panel.locked"), 11f, new Color(0.52f, 0.50f, 0.46f, 1f), TextAlignmentOptions.MidlineLeft);
                    Place(t, x + 6f, y, 382f, 16f);
                    y += 22f;
                    continue;
                }
                // 工牛地界的工作边界：跟播种机/饲养机（种哪些）不同，这里是“往里面放哪些动物”
                List<SpeciesEntry> assigns = AutomationStore.GetAssignments(WorkerKind.Feeder, a.areaId);
                if (assigns == null || assigns.Count == 0)
                {
                    TextMeshProUGUI t = NewText(_root, ModLoc.T("panel.dragfrom"), 11f, new Color(0.55f, 0.52f, 0.46f, 0.9f), TextAlignmentOptions.MidlineLeft);
                    Place(t, x + 6f, y, 382f, 16f);
                    y += 22f;
                    continue;
                }
                int maxRows = Mathf.Min(assigns.Count, cardMax);
                for (int ri = 0; ri < maxRows; ri++)
                {
                    SpeciesEntry e = assigns[ri];
                    if (e == null)
                    {
                        continue;
                    }
                    ItemSO so = FindItem(gm, e.itemId);
                    string nm = so != null ? NameOf(so) : ModLoc.F("panel.unknown_animal", e.itemId);
                    if (so == null)
                    {
                        Plugin.Log.LogWarning($"[Panel] feeder list: 未知动物 itemId={e.itemId} count={e.count} area={a.areaId}");
                    }
                    string label = nm + " x" + e.count;
                    TextMeshProUGUI lb = NewText(_root, label, 12f, TextMain, TextAlignmentOptions.MidlineLeft);
                    Place(lb, x + 6f, y, 262f, 18f);
                    lb.overflowMode = TextOverflowModes.Ellipsis;
                    // Area and item ids are copied into locals declared inside the loop, so each
                    // button's delegate captures this row's values.
                    long areaId = a.areaId;
                    long itemId = e.itemId;
                    float rowY = y;
                    // The minus and plus buttons adjust by one; the x button passes a delta of
                    // −1000. Each click saves and rebuilds, so the row shows the store's resulting
                    // count.
                    NewButton(_root, x + 392f - 78f, rowY, 22f, 18f, "-", BtnNormal, delegate
                    {
                        AutomationStore.ChangeCount(WorkerKind.Feeder, areaId, itemId, -1);
                        AutomationStore.Save();
                        Rebuild();
                    }, 13f, editable);
                    NewButton(_root, x + 392f - 52f, rowY, 22f, 18f, "+", BtnNormal, delegate
                    {
                        AutomationStore.ChangeCount(WorkerKind.Feeder, areaId, itemId, 1);
                        AutomationStore.Save();
                        Rebuild();
                    }, 13f, editable);
                    NewButton(_root, x + 392f - 26f, rowY, 22f, 18f, "x", BtnRed, delegate
                    {
                        AutomationStore.ChangeCount(WorkerKind.Feeder, areaId, itemId, -1000);
                        AutomationStore.Save();
                        Rebuild();
                    }, 12f, editable);
                    y += 20f;
                }
                if (assigns.Count > maxRows)
                {
                    TextMeshProUGUI more = NewText(_root, ModLoc.F("panel.morespecies", assigns.Count - maxRows), 11f, TextDim, TextAlignmentOptions.MidlineLeft);
                    Place(more, x + 6f, y, 382f, 16f);
                    y += 18f;
                }
                y += 6f;
            }
        }
        static void BuildAreaCard(GameManager gm, WorkerKind kind, AreaDef area, float x, float y, bool editable)
        {
            // Every card, locked or not, is registered as a drop target. EndDrag rejects locked
            // areas and areas of another kind.
            bool unlocked = area.IsUnlocked(gm);
            RectTransform rect = NewRect("area", _root, x, y, 230f, 112f);
            Image bg = rect.gameObject.AddComponent<Image>();
            bg.sprite = White;
            bg.color = unlocked ? CardBg : CardLocked;
            bg.raycastTarget = true;
            AreaDropCard card = rect.gameObject.AddComponent<AreaDropCard>();
            card.area = area;
            _dropCards.Add(card);

            string header = area.label + "  · " + ModLoc.T(unlocked ? "status.open" : "status.locked");
            int totalCountForLabel = 0;
            // Grower headers show assigned/16, matching the 16-cell grid. totalCountForLabel stays
            // 0 for other kinds, which also leaves their "+" limited only by editable.
            if (unlocked && kind == WorkerKind.Grower)
            {
                totalCountForLabel = AutomationStore.TotalCount(kind, area.areaId);
                header = header + "  " + totalCountForLabel.ToString() + "/" + 16.ToString();
            }
            if (unlocked && kind == WorkerKind.Feeder)
            {
                header = header + "  " + area.Size.x.ToString("0.0") + "×" + area.Size.y.ToString("0.0") + "m";
            }
            TextMeshProUGUI hd = NewText(rect, header, 13f, unlocked ? new Color(1f, 0.88f, 0.55f, 1f) : new Color(0.58f, 0.56f, 0.52f, 1f), TextAlignmentOptions.MidlineLeft);
            Place(hd, 6f, 4f, 218f, 20f);
            hd.overflowMode = TextOverflowModes.Ellipsis;

            if (!unlocked)
            {
                TextMeshProUGUI t = NewText(rect, ModLoc.T("panel.locked"), 12f, new Color(0.52f, 0.50f, 0.46f, 1f), TextAlignmentOptions.MidlineLeft);
                Place(t, 8f, 66f, 214f, 22f);
                return;
            }
            List<SpeciesEntry> assigns = AutomationStore.GetAssignments(kind, area.areaId);

            if (kind == WorkerKind.Feeder)
            {
                // 动物工牛地界：这里是工作边界——工牛只在地界内跑路，放一只看一只
                if (assigns != null && assigns.Count > 0)
                {
                    // Feeder cards with assignments show how many animals already stand in the
                    // area, or 0 when no count was cached.
                    int existingInArea = 0;
                    _areaExistingCounts.TryGetValue(area.areaId, out existingInArea);
                    TextMeshProUGUI note = NewText(rect, ModLoc.F("panel.existing", existingInArea), 12f, TextMain, TextAlignmentOptions.MidlineLeft);
                    Place(note, 8f, 24f, 214f, 16f);
                    note.overflowMode = TextOverflowModes.Overflow;
                }
            }
            else
            {
                // 播种机/饲养机：这里是格子容量
                Color empty = new Color(0.08f, 0.07f, 0.06f, 0.95f);
                // The grid is 8 columns by 2 rows of 13 px cells on a 15 px pitch, spanning y 26
                // to 54. Cells fill in assignment order with the item's colour, grey for an
                // unknown item, and stop at 16. Assignments A×3 then B×2 fill cells 0–2 with A and
                // 3–4 with B, leaving 11 empty.
                Image[] grids = new Image[16];
                for (int i = 0; i < 16; i++)
                {
                    grids[i] = NewImage(rect, 8 + (i % 8) * 15, 26 + (i / 8) * 15, 13f, 13f, empty);
                }
                int filled = 0;
                if (assigns != null)
                {
                    for (int ai = 0; ai < assigns.Count; ai++)
                    {
                        SpeciesEntry e = assigns[ai];
                        if (e == null || e.count <= 0)
                        {
                            continue;
                        }
                        ItemSO so = gm != null ? gm.GetItemById(e.itemId) : null;
                        Color c = so != null ? ColorFor(so.id) : Color.gray;
                        for (int k = 0; k < e.count && filled < 16; k++, filled++)
                        {
                            grids[filled].color = c;
                        }
                    }
                }
            }

            if (assigns == null || assigns.Count == 0)
            {
                TextMeshProUGUI empty = NewText(rect, ModLoc.T("panel.drop"), 12f, new Color(0.55f, 0.52f, 0.46f, 0.9f), TextAlignmentOptions.MidlineLeft);
                Place(empty, 8f, 64f, 200f, 20f);
                return;
            }
            // At most three assignment rows are drawn. Grower rows start at 58, just below the
            // grid, while Feeder rows start at 44, under the existing-count note.
            int maxRows = Mathf.Min(assigns.Count, 3);
            float startRow = (kind == WorkerKind.Feeder) ? 44f : 58f;
            float rowH = (kind == WorkerKind.Feeder) ? 20f : 18f;
            for (int ri = 0; ri < maxRows; ri++)
            {
                SpeciesEntry e = assigns[ri];
                if (e == null)
                {
                    continue;
                }
                ItemSO so = FindItem(gm, e.itemId);
                float ry = startRow + ri * rowH;
                string label = NameOf(so) + " x" + e.count;
                TextMeshProUGUI nm = NewText(rect, label, 12f, TextMain, TextAlignmentOptions.MidlineLeft);
                Place(nm, 6f, ry - 2f, (kind == WorkerKind.Grower) ? 116f : 118f, 20f);
                nm.overflowMode = TextOverflowModes.Ellipsis;
                long areaId = area.areaId;
                long itemId = e.itemId;
                float qx = (kind == WorkerKind.Grower) ? 126f : 124f;
                NewButton(rect, qx, ry, 20f, 17f, "-", BtnNormal, delegate
                {
                    AutomationStore.ChangeCount(kind, areaId, itemId, -1);
                    AutomationStore.Save();
                    Rebuild();
                }, 13f, editable);
                // 播种区满 16 格时“+”不可点
                bool canAdd = editable && (kind != WorkerKind.Grower || totalCountForLabel < 16);
                // "+" and MAX are disabled once a Grower area holds 16; for other kinds they
                // depend on editable alone.
                NewButton(rect, qx + 22f, ry, 20f, 17f, "+", BtnNormal, delegate
                {
                    AutomationStore.ChangeCount(kind, areaId, itemId, 1);
                    AutomationStore.Save();
                    Rebuild();
                }, 13f, canAdd);
                if (kind == WorkerKind.Grower)
                {
                    NewButton(rect, qx + 44f, ry, 30f, 17f, "MAX", BtnGreen, delegate
                    {
                        AutomationStore.MaxCount(kind, areaId, itemId);
                        AutomationStore.Save();
                        Rebuild();
                    }, 9f, canAdd);
                    NewButton(rect, qx + 76f, ry, 20f, 17f, "x", BtnRed, delegate
                    {
                        AutomationStore.ChangeCount(kind, areaId, itemId, -1000);
                        AutomationStore.Save();
                        Rebuild();
                    }, 12f, editable);
                }
                else
                {
                    NewButton(rect, qx + 44f, ry, 20f, 17f, "x", BtnRed, delegate
                    {
                        AutomationStore.ChangeCount(kind, areaId, itemId, -1000);
                        AutomationStore.Save();
                        Rebuild();
                    }, 12f, editable);
                }
            }
            if (assigns.Count > maxRows)
            {
                // The count of hidden rows sits at the right of the first row.
                TextMeshProUGUI more = NewText(rect, "+" + (assigns.Count - maxRows).ToString(), 12f, TextDim, TextAlignmentOptions.MidlineLeft);
                Place(more, 192f, startRow, 34f, 17f);
            }
        }

        // ================================================================== 拖放

        internal static void BeginDrag(WorkerKind kind, long itemId, string label, Vector2 screenPos)
        {
            // On read-only panels no ghost is made and the drag fields stay as they were; EndDrag
            // checks CanEdit again on its own.
            if (!CanEdit())
            {
                return;
            }
            _dragKind = kind;
            _dragItem = itemId;
            _dragLabel = label;
            DestroyGhost();
            // The ghost is a non-raycast text on the panel canvas. A new RectTransform keeps its
            // default centre anchors and pivot, so moving it to the pointer centres the label
            // there.
            GameObject go = new GameObject("OMA_DragGhost", typeof(RectTransform));
            go.transform.SetParent(_canvas.transform, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            t.font = GetFont();
            t.fontSize = 20f;
            t.color = new Color(1f, 0.9f, 0.5f, 1f);
            t.text = label;
            t.alignment = TextAlignmentOptions.Center;
            t.raycastTarget = false;
            ((RectTransform)go.transform).sizeDelta = new Vector2(200f, 32f);
            _ghost = go;
            UpdateDrag(screenPos);
        }

        internal static void UpdateDrag(Vector2 screenPos)
        {
            if (_ghost != null)
            {
                // On a screen-space overlay canvas, a transform's position is in screen pixels, so
                // the pointer position is assigned directly.
                _ghost.transform.position = screenPos;
            }
        }

        internal static void EndDrag(Vector2 screenPos)
        {
            try
            {
                // The ghost is removed first, so even a rejected or failed drop leaves no ghost
                // and unblocks RefreshIfOpen and CheckUnlockRefresh.
                DestroyGhost();
                if (!CanEdit())
                {
                    return;
                }
                GameManager gm = GameManager.Instance;
                for (int i = 0; i < _dropCards.Count; i++)
                {
                    AreaDropCard card = _dropCards[i];
                    if (card == null || card.area == null)
                    {
                        continue;
                    }
                    // Each target is hit-tested by its rectangle. An overlay canvas has no
                    // worldCamera, and a null camera is what RectangleContainsScreenPoint takes
                    // for overlay canvases.
                    if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)card.transform, screenPos, _canvas.worldCamera))
                    {
                        continue;
                    }
                    // The first card under the pointer that matches the drag's kind, is unlocked
                    // and, for Grower, holds fewer than 16 gets one more of the dragged item.
                    // Cards that fail a check are passed over in favour of the next.
                    if (card.area.kind != _dragKind || !card.area.IsUnlocked(gm))
                    {
                        continue;
                    }
                    if (_dragKind == WorkerKind.Grower && AutomationStore.TotalCount(_dragKind, card.area.areaId) >= 16)
                    {
                        Plugin.Log.LogInfo($"[Panel] area {card.area.label} 已满 ({16} 格)，忽略拖入");
                        continue;
                    }
                    AutomationStore.ChangeCount(_dragKind, card.area.areaId, _dragItem, 1);
                    AutomationStore.Save();
                    Plugin.Log.LogInfo($"[Panel] assign {_dragItem} -> area {card.area.label} ({card.area.areaId})");
                    // Rebuild clears and refills _dropCards, so the loop has to stop right after
                    // it.
                    Rebuild();
                    break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Panel] drop: " + e);
            }
        }

        static void DestroyGhost()
        {
            // A ghost already destroyed compares equal to null under Unity's equality, so a second
            // call does nothing here.
            if (_ghost != null)
            {
                UnityEngine.Object.Destroy(_ghost);
            }
            // The reference is cleared in every case, so _ghost == null always means no drag is in
            // progress.
            _ghost = null;
        }
    }
}
