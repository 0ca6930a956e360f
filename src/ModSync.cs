/*
 * Mirrors the host's automation settings and storage-chest list onto connected clients over
 * Netcode named messages, and relays the host's on-screen notices to them. Tick does the main
 * work: it registers the four message handlers while the NetworkManager is listening and removes
 * them when it stops or disappears. It also sends the config and chest broadcasts queued by
 * OnLocalConfigChanged and OnChestsChanged. On a client that is not the server, it asks for the
 * snapshot again every two seconds until both parts have arrived. The server answers a request or
 * a new connection with a config and chest send to that one client, and clients apply a message
 * only when the server's id sent it.
 */
using BepInEx.Bootstrap;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace OldMarketAutomation
{
    /// <summary>
    /// The server sends its automation config and chest list to clients.
    /// Clients ask for the full snapshot when connected and keep asking until it arrives.
    /// </summary>
    public static class ModSync
    {
        /// <summary>
        /// Both sides must use the same strings, because the receiving side picks the handler by
        /// message name.
        /// </summary>
        private const string ConfigMessage = "OMA.Config";
        private const string RequestMessage = "OMA.ConfigRequest";
        private const string ChestsMessage = "OMA.Chests";
        private const string NoticeMessage = "OMA.Notice";

        /// <summary>
        /// These are the managers the handlers were registered on. Tick compares _nm with the
        /// current singleton so that a replaced manager is registered again, and Unregister uses
        /// both saved references to detach from the old one.
        /// </summary>
        private static NetworkManager _nm;
        private static CustomMessagingManager _cm;
        /// <summary>
        /// Stays false after a failed Register, so the next Tick tries again.
        /// </summary>
        private static bool _registered;
        private static ulong _requestSentFor = ulong.MaxValue;
        /// <summary>
        /// Keeps OnClientConnected from being added to the connect callback more than once.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Set by the On...Changed methods and cleared by the next Tick, so several changes between
        /// ticks lead to a single broadcast.
        /// </summary>
        private static bool _pendingBroadcast;
        private static bool _pendingChestBroadcast;
        /// <summary>
        /// These are receipt markers on the client side. Tick keeps sending requests until both are
        /// true, and Register and Unregister clear them so that each new session asks again.
        /// </summary>
        private static bool _gotConfig;
        private static bool _gotChests;
        /// <summary>
        /// This is the unscaled time of the next request, and 0 means the next Tick. For example, a
        /// request at 10.0 sets it to 12.0, so the next request goes out on the first Tick at or
        /// after 12.0.
        /// </summary>
        private static float _nextRequestAt;
        public static bool SuppressNotice { get; set; }

        public static void Tick()
        {
            var nm = NetworkManager.Singleton;
            // With no manager left, the registration is dropped so that handlers and saved
            // references do not outlive the session.
            if (nm == null)
            {
                if (_registered) Unregister();
                return;
            }

            if (nm.IsListening)
            {
                // Registers on a new session or when the singleton is a different instance from
                // the one the handlers were registered on; the old instance is let go first.
                if (!_registered || _nm != nm)
                {
                    if (_registered) Unregister();
                    Register(nm);
                }
            }
            else if (_registered)
            {
                // Unregister also clears the pending flags, so broadcasts queued during a stopped
                // session are dropped.
                Unregister();
            }

            if (_pendingBroadcast)
            {
                // The flag is cleared before the role check, so a queued broadcast is dropped
                // rather than kept if this peer is no longer a listening server.
                _pendingBroadcast = false;
                if (nm.IsListening && nm.IsServer) BroadcastConfig(nm);
            }

            if (_pendingChestBroadcast)
            {
                _pendingChestBroadcast = false;
                if (nm.IsListening && nm.IsServer) BroadcastChests(nm);
            }

            // Clients keep asking until the server snapshot has arrived.
            if (nm.IsListening && nm.IsClient && !nm.IsServer && (!_gotConfig || !_gotChests))
            {
                // Unscaled time keeps retries going while game time is paused or slowed. A missing
                // messaging manager leaves the timer unchanged, so the next Tick tries at once.
                if (Time.unscaledTime >= _nextRequestAt && nm.CustomMessagingManager != null)
                {
                    _nextRequestAt = Time.unscaledTime + 2f;
                    SendRequest(nm, nm.CustomMessagingManager);
                }
            }
        }

        public static void OnChestsChanged()
        {
            var nm = NetworkManager.Singleton;
            // Only a listening server queues a broadcast. Calls made on a client or while offline
            // do nothing.
            if (nm == null || !nm.IsListening || !nm.IsServer) return;
            _pendingChestBroadcast = true;
        }

        /// <summary>Queues a config broadcast when running as the server.</summary>
        public static void OnLocalConfigChanged()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer) return;
            _pendingBroadcast = true;
        }

        public static void OnConfigLoaded()
        {
            // A freshly loaded config goes through the same queue, which only a server uses.
            OnLocalConfigChanged();
        }

        private static void Register(NetworkManager nm)
        {
            try
            {
                var cm = nm.CustomMessagingManager;
                // Returns without setting _registered, so Tick retries once a messaging manager
                // exists.
                if (cm == null) return;
                cm.RegisterNamedMessageHandler(ConfigMessage, OnConfigMessage);
                cm.RegisterNamedMessageHandler(RequestMessage, OnConfigRequest);
                cm.RegisterNamedMessageHandler(ChestsMessage, OnChestsMessage);
                cm.RegisterNamedMessageHandler(NoticeMessage, OnNoticeMessage);
                if (!_subscribed)
                {
                    nm.OnClientConnectedCallback += OnClientConnected;
                    _subscribed = true;
                }
                _nm = nm;
                _cm = cm;
                _registered = true;
                // Clears the per-session client state so that a fresh connection requests the full
                // snapshot from scratch.
                _requestSentFor = ulong.MaxValue;
                _gotConfig = false;
                _gotChests = false;
                _nextRequestAt = 0f;
                Plugin.Log.LogInfo($"[Sync] registered (server={nm.IsServer}, client={nm.IsClient})");
                // A host sends to everyone at once. A server that is not also a client sends
                // nothing here and relies on OnClientConnected and on requests. A client asks at
                // once, and because _nextRequestAt was just reset to 0, the retry block in the
                // same Tick sends a second request.
                if (nm.IsServer)
                {
                    if (nm.IsClient)
                    {
                        BroadcastConfig(nm);
                        BroadcastChests(nm);
                    }
                }
                else
                    SendRequest(nm, cm);
            }
            catch (System.Exception ex)
            {
                _registered = false;
                Plugin.Log.LogWarning($"[Sync] register failed: {ex.Message}");
            }
        }

        private static void Unregister()
        {
            // Each detach step has its own try, so a failed event removal still lets the handler
            // removal and the state reset run.
            try { if (_nm != null && _subscribed) _nm.OnClientConnectedCallback -= OnClientConnected; } catch { }
            try
            {
                if (_cm != null)
                {
                    _cm.UnregisterNamedMessageHandler(ConfigMessage);
                    _cm.UnregisterNamedMessageHandler(RequestMessage);
                    _cm.UnregisterNamedMessageHandler(ChestsMessage);
                    _cm.UnregisterNamedMessageHandler(NoticeMessage);
                }
            }
            catch { }
            _subscribed = false;
            _registered = false;
            _cm = null;
            _nm = null;
            _requestSentFor = ulong.MaxValue;
            _pendingBroadcast = false;
            _pendingChestBroadcast = false;
            _gotConfig = false;
            _gotChests = false;
            _nextRequestAt = 0f;
        }

        private static void OnClientConnected(ulong clientId)
        {
            var nm = _nm;
            if (nm == null || !nm.IsServer) return;
            // Skips the host's own local client, which already holds the config.
            if (clientId == nm.LocalClientId && nm.IsClient) return;
            Plugin.Log.LogInfo($"[Sync] client connected {clientId}, sending config");
            SendConfig(nm, clientId);
            SendChests(nm, clientId);
        }

        private static void OnConfigRequest(ulong senderClientId, FastBufferReader reader)
        {
            var nm = _nm;
            // The request body is never read, so any request makes the server send both parts to
            // its sender.
            if (nm == null || !nm.IsServer) return;
            Plugin.Log.LogInfo($"[Sync] config request from {senderClientId}");
            SendConfig(nm, senderClientId);
            SendChests(nm, senderClientId);
        }

        private static void OnConfigMessage(ulong senderClientId, FastBufferReader reader)
        {
            var nm = _nm;
            if (nm == null || !nm.IsClient || nm.IsServer) return;
            // Ignores config messages from any sender other than the server.
            if (senderClientId != NetworkManager.ServerClientId) return;
            try
            {
                // The flag set to true must match the flag the writer used, or the string is read
                // wrongly.
                reader.ReadValueSafe(out string json, true);
                var cfg = Newtonsoft.Json.JsonConvert.DeserializeObject<AutomationConfig>(json);
                // A null result leaves the config and _gotConfig unchanged, so Tick keeps asking.
                // An exception has the same effect.
                if (cfg == null) return;
                AutomationStore.ReplaceConfig(cfg);
                AutomationPanel.RefreshIfOpen();
                _gotConfig = true;
                Plugin.Log.LogInfo($"[Sync] client applied server config ({json.Length} chars)");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Sync] apply config failed: {ex.Message}");
            }
        }

        private static void SendRequest(NetworkManager nm, CustomMessagingManager cm)
        {
            if (nm == null || cm == null || !nm.IsClient || nm.IsServer) return;
            try
            {
                // The server's handler never reads the single byte written here.
                using (var w = new FastBufferWriter(1, Allocator.Temp))
                {
                    byte b = 1;
                    w.WriteValueSafe(b);
                    cm.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
                }
                _requestSentFor = nm.LocalClientId;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Sync] send request failed: {ex.Message}");
            }
        }

        private static void BroadcastConfig(NetworkManager nm)
        {
            if (nm == null || !nm.IsServer || !nm.IsListening) return;
            try
            {
                // The whole current config is serialised on every broadcast. SendConfig does the
                // same for a single client.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(AutomationStore.Config);
                var cm = nm.CustomMessagingManager;
                if (cm == null) return;
                SendJsonToAll(cm, json);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Sync] broadcast failed: {ex.Message}");
            }
        }

        private static void SendConfig(NetworkManager nm, ulong clientId)
        {
            if (nm == null || !nm.IsServer) return;
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(AutomationStore.Config);
                var cm = nm.CustomMessagingManager;
                if (cm == null) return;
                SendJsonTo(cm, json, clientId);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Sync] send config failed: {ex.Message}");
            }
        }

        private static void BroadcastChests(NetworkManager nm)
        {
            if (nm == null || !nm.IsServer || !nm.IsListening) return;
            try
            {
                var cm = nm.CustomMessagingManager;
                if (cm == null) return;
                var list = ModStorageChest.BuildServerChestList();
                int n = System.Text.Encoding.UTF8.GetByteCount(list);
                // The capacity is the string's UTF-8 byte count plus 16 bytes of slack for the
                // length prefix. The writer is created with no larger maximum, so a write that
                // does not fit throws into the catch.
                using var w = new FastBufferWriter(n + 16, Allocator.Temp);
                w.WriteValueSafe(list, true);
                // Fragmented sequenced delivery lets a chest list larger than one packet arrive
                // whole and in order.
                cm.SendNamedMessageToAll(ChestsMessage, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Sync] broadcast chests failed: {ex.Message}");
            }
        }

        private static void SendChests(NetworkManager nm, ulong clientId)
        {
            if (nm == null || !nm.IsServer) return;
            try
            {
                var cm = nm.CustomMessagingManager;
                if (cm == null) return;
                var list = ModStorageChest.BuildServerChestList();
                int n = System.Text.Encoding.UTF8.GetByteCount(list);
                using var w = new FastBufferWriter(n + 16, Allocator.Temp);
                w.WriteValueSafe(list, true);
                cm.SendNamedMessage(ChestsMessage, clientId, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Sync] send chests failed: {ex.Message}");
            }
        }

        private static void OnChestsMessage(ulong senderClientId, FastBufferReader reader)
        {
            var nm = _nm;
            if (nm == null || !nm.IsClient || nm.IsServer) return;
            if (senderClientId != NetworkManager.ServerClientId) return;
            try
            {
                reader.ReadValueSafe(out string list, true);
                ModStorageChest.ApplyClientChestList(list);
                // Set only after the list has been applied without an exception. Otherwise Tick
                // keeps requesting.
                _gotChests = true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Sync] apply chests failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Shows the notice locally and, when running as the server, forwards it to all clients.
        /// </summary>
        public static void BroadcastNotice(string text, bool playAudio, float duration, bool isPurchase)
        {
            try
            {
                // The notice is shown locally whatever the network role. A failure here is ignored
                // so that forwarding still runs.
                if (UIManager.Instance != null)
                    UIManager.Instance.ShowNotification(text, playAudio, duration, isPurchase);
            }
            catch { }

            // Falls back to the singleton, so a listening server forwards even before Tick has
            // registered it.
            var nm = _nm ?? NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || !nm.IsListening) return;
            var cm = nm.CustomMessagingManager;
            if (cm == null) return;
            try
            {
                var msg = text ?? "";
                // A null text is sent as an empty string, two bytes a char so that localized
                // notices arrive whole. The extra 64 bytes cover the length prefix plus two bools
                // and a float.
                int n = msg.Length * sizeof(char) + 64;
                using var w = new FastBufferWriter(n, Allocator.Temp);
                w.WriteValueSafe(msg);
                w.WriteValueSafe(playAudio);
                w.WriteValueSafe(duration);
                w.WriteValueSafe(isPurchase);
                cm.SendNamedMessageToAll(NoticeMessage, w, NetworkDelivery.Reliable);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Sync] broadcast notice failed: {ex.Message}");
            }
        }

        private static void OnNoticeMessage(ulong senderClientId, FastBufferReader reader)
        {
            var nm = _nm;
            // A host skips this message because BroadcastNotice already showed the notice on it.
            if (nm == null || !nm.IsClient || nm.IsServer) return;
            if (senderClientId != NetworkManager.ServerClientId) return;
            try
            {
                // Reads happen in the order they were written: text, playAudio, duration,
                // isPurchase. Changing the order on one side breaks decoding.
                reader.ReadValueSafe(out string text);
                reader.ReadValueSafe(out bool playAudio);
                reader.ReadValueSafe(out float duration);
                reader.ReadValueSafe(out bool isPurchase);
                if (UIManager.Instance != null)
                    UIManager.Instance.ShowNotification(text, playAudio, duration, isPurchase);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Sync] apply notice failed: {ex.Message}");
            }
        }

        private static void SendJsonToAll(CustomMessagingManager cm, string json)
        {
            // Sized the same way as the chest writers: the byte count plus 16 for the prefix.
            int n = System.Text.Encoding.UTF8.GetByteCount(json);
            using var w = new FastBufferWriter(n + 16, Allocator.Temp);
            w.WriteValueSafe(json, true);
            // Fragmented: automation config JSON can exceed the single-packet limit.
            cm.SendNamedMessageToAll(ConfigMessage, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        private static void SendJsonTo(CustomMessagingManager cm, string json, ulong clientId)
        {
            int n = System.Text.Encoding.UTF8.GetByteCount(json);
            using var w = new FastBufferWriter(n + 16, Allocator.Temp);
            w.WriteValueSafe(json, true);
            // Same as the broadcast, but sent only to the given client, for example a newly
            // connected one or one that asked.
            cm.SendNamedMessage(ConfigMessage, clientId, w, NetworkDelivery.ReliableFragmentedSequenced);
        }
    }
}
