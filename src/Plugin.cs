using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;            // PhotonNetwork.RaiseEvent (PhotonRealtime.dll / PhotonUnityNetworking.dll)
using Photon.Realtime;       // RaiseEventOptions / EventCaching / ReceiverGroup (PhotonRealtime.dll)
using UnityEngine;

namespace BatterySquat
{
    [BepInPlugin(Guid, PluginName, Version)]
    [BepInProcess("REPO.exe")]
    public class BatterySquatPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.Garranex.batterysquat";
        public const string PluginName = "BatterySquat";
        public const string Version = "1.1.4";

        internal static BatterySquatPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        // --- 配置 ---
        public static ConfigEntry<bool> CfgEnabled;
        public static ConfigEntry<float> CfgStaminaCost;
        public static ConfigEntry<int> CfgBarsPerSquat;
        public static ConfigEntry<bool> CfgRequireEnoughStamina;
        public static ConfigEntry<bool> CfgAllowClientCharge;
        public static ConfigEntry<bool> CfgRequireHostMod;
        public static ConfigEntry<byte> CfgEventCode;
        public static ConfigEntry<bool> CfgVerbose;

        private Harmony harmony;
        private bool eventHooked;

        private static float lastHelloSent = -999f;
        private static float lastProbeSent = -999f;
        private static float hostHelloStamp = -999f;
        private static float roomEnterStamp = -999f;
        private static int hostProtocolVersion = 0;
        private static bool warnedMissingHost = false;
        private static readonly Dictionary<int, float> lastChargeTime = new Dictionary<int, float>();

        private const int ProtocolVersion = 1;
        private const float HelloInterval = 2f;
        private const float ProbeInterval = 3f;
        private const float HelloTimeout = 8f;

        // 静默模式（探测失败阈值）
        private static int probeFailCount = 0;
        private const int MaxProbeFails = 3;
        private static bool silentMode = false;

        // 事件码实际使用值（对 config 做校验/回退后的结果；0 = 尚未求值）
        private static byte effectiveCode = 0;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            CfgEnabled = Config.Bind("General", "Enabled", true,
                "总开关。false 时蹲下不再补充物品电量，也不消耗体力。");
            CfgStaminaCost = Config.Bind("General", "Stamina Cost", 10f,
                new ConfigDescription("每次下蹲消耗的体力点数（原版体力上限 EnergyStart 为 100）。",
                    new AcceptableValueRange<float>(0f, 100f)));
            CfgBarsPerSquat = Config.Bind("General", "Bars Per Squat", 1,
                new ConfigDescription("每次下蹲为手持物品补充的电池格数（1 格 = 100 / batteryBars，默认物品 6 格）。",
                    new AcceptableValueRange<int>(1, 6)));
            CfgRequireEnoughStamina = Config.Bind("General", "Require Enough Stamina", true,
                "true = 体力不足 Stamina Cost 时完全不触发（不充能、不扣体力）；false = 有多少扣多少，照样充能。");

            CfgAllowClientCharge = Config.Bind("Multiplayer", "Allow Client Charge", true,
                "true = 非主机玩家下蹲时通过 Photon 事件请求主机加电；false = 只有主机/单人下蹲才生效。");
            CfgRequireHostMod = Config.Bind("Multiplayer", "Require Host Installed", true,
                "true = 客机需收到主机心跳才生效；连不上时探测 3 次后静默失效（停发事件、不干扰房间，收到心跳自动恢复），不扣体力不充能；false = 客机无条件生效。协议版本差异不再阻断。");
            CfgEventCode = Config.Bind("Multiplayer", "Event Code", (byte)140,
                new ConfigDescription("本模组占用的 Photon 事件码基址，连续占用 EventCode、+1、+2、+3（充能请求 / 充能回执 / 客机探测 / 主机心跳）。有效范围 1~196（base+3 必须 < 200，200 以上为 PUN 保留区）。必须避开 REPO 自身的 123/124、LateJoinSimple 的 172/174/175/196、TruckSell 的 173~174；撞码会导致客机进房被踢。默认 140 安全。若设为冲突值，运行时会自动回退为 140。",
                    new AcceptableValueRange<byte>(1, 196)));
            CfgVerbose = Config.Bind("Advanced", "Verbose Log", false,
                "输出详细日志，排查触发/充能失败原因时打开。");

            // Config entries are bound above, before patching and hooking, because the postfix and
            // OnEvent read them.
            harmony = new Harmony(Guid);
            TryPatch();
            TryHookPhoton();
            Log.LogInfo($"{PluginName} {Version} loaded. cost={CfgStaminaCost.Value} stamina, bars={CfgBarsPerSquat.Value}");
        }

        private void TryPatch()
        {
            try
            {
                harmony.PatchAll(typeof(BatterySquatPlugin).Assembly);
                Log.LogInfo("Harmony patched PlayerController.FixedUpdate.");
            }
            catch (Exception e)
            {
                Log.LogError("Harmony patch failed: " + e);
            }
        }

        // 挂 Photon 事件回调（单次，重复调用无副作用）
        private void TryHookPhoton()
        {
            if (eventHooked) return;
            try
            {
                if (PhotonNetwork.NetworkingClient == null) return;
                // Removing the handler before adding it means a repeat call never leaves two
                // subscriptions.
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                eventHooked = true;
                if (CfgVerbose.Value) Log.LogInfo("Photon EventReceived hooked.");
            }
            catch (Exception e)
            {
                if (CfgVerbose.Value) Log.LogWarning("Hook photon event failed: " + e.Message);
            }
        }

        private void Update()
        {
            TryHookPhoton();
            TickHandshake();
        }

        private void TickHandshake()
        {
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    // Leaving a room clears the handshake, so the next room starts with fresh
                    // probes and no stale host hello.
                    ResetPeerState();
                    return;
                }
                float now = Time.unscaledTime;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    // 主机周期广播心跳（协议 + 主机模组版本）
                    if (now - lastHelloSent >= HelloInterval)
                    {
                        lastHelloSent = now;
                        SendHello();
                    }
                    // The host never waits on itself, so any missing-host warning state is
                    // cleared.
                    warnedMissingHost = false;
                }
                else
                {
                    // roomEnterStamp is negative until set, so it is stamped on the first client
                    // tick in a room. The 5 s warning delay counts from there.
                    if (roomEnterStamp < 0f) roomEnterStamp = now;
                    if (HostSupportsCharge())
                    {
                        // 主机心跳有效 → 重置探测/静默状态
                        probeFailCount = 0;
                        silentMode = false;
                        if (warnedMissingHost)
                        {
                            warnedMissingHost = false;
                            Log.LogInfo("已与主机建立握手，客机侧本模组生效。");
                        }
                    }
                    else
                    {
                        // 静默模式：停止所有 Photon 事件，等主机心跳恢复
                        if (!silentMode)
                        {
                            // Probes go out 3 s apart, starting on the first tick in the room. The
                            // third one, about 6 s in, switches to silent mode. Host hellos still
                            // arrive on their own, and HandleHostHello clears silent mode.
                            if (now - lastProbeSent >= ProbeInterval)
                            {
                                lastProbeSent = now;
                                probeFailCount++;
                                SendProbe();
                                if (probeFailCount >= MaxProbeFails)
                                {
                                    silentMode = true;
                                    Log.LogWarning("主机未安装 BatterySquat，客机侧静默失效（不再发送探测事件，不影响房间）；一旦收到主机心跳会自动恢复。");
                                }
                            }
                            if (!warnedMissingHost && (now - roomEnterStamp) > 5f)
                            {
                                warnedMissingHost = true;
                                if (!silentMode)
                                    Log.LogWarning("主机未安装 BatterySquat（或协议版本不符），客机侧本模组暂不生效。");
                            }
                        }
                    }
                    // 请求超时兜底（含重试上限）
                    List<int> retryIds;
                    // Only clients queue requests, so timeouts, retries and refunds run here and
                    // never on the host.
                    float expireRefund = PendingCharge.Expire(out retryIds);
                    if (retryIds != null)
                    {
                        for (int ri = 0; ri < retryIds.Count; ri++)
                            RetryChargeRequest(retryIds[ri]);
                    }
                    if (expireRefund > 0f) RefundStamina(expireRefund);
                }
            }
            catch (Exception e)
            {
                if (CfgVerbose.Value) Log.LogWarning("TickHandshake error: " + e.Message);
            }
        }

        private void ResetPeerState()
        {
            lastHelloSent = -999f;
            lastProbeSent = -999f;
            hostHelloStamp = -999f;
            roomEnterStamp = -999f;
            hostProtocolVersion = 0;
            warnedMissingHost = false;
            probeFailCount = 0;
            silentMode = false;
        }

        // 与其他联机模组共用 Photon 事件码命名空间（REPO 123/124、LateJoinSimple 172/174/175/196、
        // TruckSell 173~174）。撞码会导致客机进房被踢，因此在首次使用时校验并按需回退。
        // 本模组占用 base ~ base+3（请求 / 回执 / 探测 / 心跳），校验时一并排除。
        internal static byte EffectiveEventCode()
        {
            // Computed once and cached, so a changed config only applies after restart. 0 can mean
            // "not yet computed" because a valid base is at least 1.
            if (effectiveCode != 0) return effectiveCode;

            int v = CfgEventCode.Value;
            // The four codes base..base+3 must all stay below 200: 196 gives 196..199 and passes,
            // 197 reaches 200 and fails. The replica check rejects any base from 120 to 124, whose
            // block would cover 123 or 124.
            bool outOfRange = v < 1 || v + 3 >= 200;
            bool conflictsReplica = v <= 124 && v + 3 >= 123;
            int[] otherMod = new[] { 172, 173, 174, 175, 196, 200, 202 };
            bool conflictsOtherMod = false;
            for (int i = 0; i < otherMod.Length; i++)
                if (v <= otherMod[i] && otherMod[i] <= v + 3) { conflictsOtherMod = true; break; }

            if (outOfRange || conflictsReplica || conflictsOtherMod)
            {
                string reason = outOfRange ? "超出 1~196 范围或与 PUN 保留区冲突（base+3 必须 < 200）"
                              : conflictsReplica ? "与 REPO 自身的 123/124 冲突"
                              : "与 LateJoinSimple/TruckSell 的联机事件码（172/173/174/175/196）冲突，会导致客机进房被踢";
                Log.LogWarning($"[{PluginName}] Multiplayer/Event Code = {v} {reason}。已自动回退为 140，请修正 config 后重启游戏。");
                effectiveCode = 140;
            }
            else
            {
                effectiveCode = (byte)v;
            }

            if (CfgVerbose.Value)
            {
                Log.LogInfo($"[{PluginName}] 实际使用事件码 {effectiveCode}~{effectiveCode + 3}（请求 / 回执 / 探测 / 心跳）。");
            }
            return effectiveCode;
        }

        private static void SendHello()
        {
            object[] data = new object[] { ProtocolVersion };
            RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(ChargeEventHello(), data, opts, SendOptions.SendReliable);
        }

        private static void SendProbe()
        {
            object[] data = new object[] { ProtocolVersion };
            RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
            PhotonNetwork.RaiseEvent(ChargeEventProbe(), data, opts, SendOptions.SendReliable);
            if (CfgVerbose.Value) Log.LogInfo("Probe host for BatterySquat presence.");
        }

        /// <summary>
        /// Codes are base+1 receipt, base+2 probe, base+3 hello. With base 140 that is 140 request,
        /// 141 receipt, 142 probe, 143 hello.
        /// </summary>
        private static byte ChargeEventReceipt() => (byte)(EffectiveEventCode() + 1);
        private static byte ChargeEventHello() => (byte)(EffectiveEventCode() + 3);
        private static byte ChargeEventProbe() => (byte)(EffectiveEventCode() + 2);

        internal static bool HostSupportsCharge()
        {
            if (!CfgRequireHostMod.Value) return true;
            if (!PhotonNetwork.InRoom) return true;
            if (SemiFunc.IsMasterClientOrSingleplayer()) return true;
            // The host broadcasts every 2 s, so the 8 s window survives a few lost hellos before
            // the client treats the host as absent.
            return (Time.unscaledTime - hostHelloStamp) <= HelloTimeout;
        }

        private void OnDestroy()
        {
            // Unsubscribes the event handler and removes the patches, so nothing runs after the
            // plugin is destroyed.
            try
            {
                if (eventHooked && PhotonNetwork.NetworkingClient != null)
                    PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            }
            catch (Exception) { }
            eventHooked = false;
            try { if (harmony != null) harmony.UnpatchSelf(); } catch (Exception) { }
        }

        // ---------------- 事件回调 ----------------

        private static void OnEvent(EventData photonEvent)
        {
            // Exceptions are caught so that a bad payload never escapes into the Photon callback.
            try
            {
                if (photonEvent == null) return;
                byte requestCode = EffectiveEventCode();
                byte receiptCode = ChargeEventReceipt();
                byte probeCode = ChargeEventProbe();
                byte helloCode = ChargeEventHello();
                if (photonEvent.Code == requestCode) HandleChargeRequest(photonEvent);
                else if (photonEvent.Code == receiptCode) HandleChargeReceipt(photonEvent);
                else if (photonEvent.Code == probeCode) HandleHostProbe(photonEvent);
                else if (photonEvent.Code == helloCode) HandleHostHello(photonEvent);
            }
            catch (Exception e)
            {
                if (CfgVerbose.Value) Log.LogWarning("OnEvent error: " + e.Message);
            }
        }

        // 主机：收到客机探测 → 立即回发自己的心跳
        private static void HandleHostProbe(EventData photonEvent)
        {
            // Only the host answers probes, by sending a hello right away rather than waiting for
            // the 2 s timer.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            SendHello();
        }

        // 客机：收到主机心跳 → 记录
        private static void HandleHostHello(EventData photonEvent)
        {
            // Only clients record hellos. The host's own hello must not refresh client-side state.
            if (SemiFunc.IsMasterClientOrSingleplayer()) return;  // 主机自己别处理心跳
            int protocolVersion = 0;
            object[] data = photonEvent.CustomData as object[];
            if (data != null && data.Length >= 1) { try { protocolVersion = Convert.ToInt32(data[0]); } catch (Exception) { protocolVersion = 0; } }
            // Any version is accepted. A hello only needs to prove that the host runs the mod.
            hostProtocolVersion = protocolVersion;  // 仅记录，不再用于拒绝（版本跨时间差>8s 会误判无装）
            hostHelloStamp = Time.unscaledTime;
            probeFailCount = 0;          // 收到心跳 = 检测到主机装有 → 立即恢复
            silentMode = false;
            warnedMissingHost = false;
            if (CfgVerbose.Value) Log.LogInfo("Host hello received, protocol=" + protocolVersion + " (accepted regardless of version).");
        }

        // 主机端：校验 viewID → ReceiveCharge → 回执
        private static void HandleChargeRequest(EventData photonEvent)
        {
            // Only the host charges. Clients that receive a request ignore it.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return; // 客机直接忽略
            object[] data = photonEvent.CustomData as object[];
            // Malformed payloads are dropped without a reply. The client then recovers through
            // timeout, retry and refund.
            if (data == null || data.Length < 1) return;
            int viewID = Convert.ToInt32(data[0]);
            int sender = photonEvent.Sender;

            PhotonView pv = PhotonView.Find(viewID);
            if (pv == null) { ReplyCharge(viewID, 0f, sender); return; }
            ItemBattery battery = pv.GetComponentInChildren<ItemBattery>(true);
            // Same full threshold as the client. The 0 reply makes the client refund.
            if (battery == null || battery.batteryLife >= 99.999f)
            {
                ReplyCharge(viewID, 0f, sender); // 无可充电物/已满 → 0
                return;
            }
            // 防抖：同一 viewID 极短时间内重复请求视为 0
            float now = Time.unscaledTime;
            float prev;
            if (lastChargeTime.TryGetValue(viewID, out prev) && (now - prev) < 0.2f)
            {
                ReplyCharge(viewID, 0f, sender);
                return;
            }
            lastChargeTime[viewID] = now;

            // One bar's worth times the configured bars: 6 bars and 1 bar per squat gives 100/6 ≈
            // 16.67. The Max(1) on batteryBars keeps a zero bar count from dividing by zero (it
            // yields 100).
            float amount = (100f / Mathf.Max(1, battery.batteryBars)) * Mathf.Max(1, CfgBarsPerSquat.Value);
            float charged = battery.ReceiveCharge(amount); // 主机走原方法：/batteryBars + ItemRPC + IAmbientCharger
            if (CfgVerbose.Value) Log.LogInfo("Charge request viewID=" + viewID + " charged=" + charged);
            ReplyCharge(viewID, charged, sender);
        }

        private static void ReplyCharge(int viewID, float charged, int targetActor)
        {
            object[] data = new object[] { viewID, charged };
            RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            // Others excludes the host, and TargetActors narrows the reply to the requesting
            // actor. A Sender of 0 or less leaves it going to all other players.
            if (targetActor > 0) opts.TargetActors = new int[] { targetActor };
            PhotonNetwork.RaiseEvent(ChargeEventReceipt(), data, opts, SendOptions.SendReliable);
        }

        // 客机端：收到回执，charged<=0.001 视为失败 → 退还体力
        private static void HandleChargeReceipt(EventData photonEvent)
        {
            // Receipts matter only to clients that spent stamina on the request.
            if (SemiFunc.IsMasterClientOrSingleplayer()) return; // 主机不处理自己的回执
            object[] data = photonEvent.CustomData as object[];
            if (data == null || data.Length < 2) return;
            int viewID = Convert.ToInt32(data[0]);
            float charged = Convert.ToSingle(data[1]);
            float refund = PendingCharge.Take(viewID);
            // Charges of 0.001 or less count as a failed request. Any positive charge keeps the
            // cost spent.
            if (charged <= 0.001f && refund > 0f) RefundStamina(refund);
            // charged > 0 时体力已在发送时扣除，无需再处理
        }

        private static void RefundStamina(float amount)
        {
            PlayerController pc = PlayerController.instance;
            if (pc == null) return;
            // Capped at EnergyStart, so a refund never pushes stamina above the start value.
            pc.EnergyCurrent = Mathf.Min(pc.EnergyStart, pc.EnergyCurrent + amount);
            if (CfgVerbose.Value) Log.LogInfo("Stamina refunded: " + amount);
        }

        // 供 Patch 类调用：客机向主机发充能请求
        internal static void RaiseChargeRequest(ItemBattery battery, float staminaCost)
        {
            // Stamina was spent before the call, so each early return gives it back.
            if (!CfgAllowClientCharge.Value || battery == null) { RefundStamina(staminaCost); return; }
            if (!HostSupportsCharge()) { RefundStamina(staminaCost); return; }   // 主机不支持 → 不发事件（silent mode 也会跳过）
            if (!PhotonNetwork.InRoom) { RefundStamina(staminaCost); return; }
            PhotonView pv = battery.GetComponent<PhotonView>();
            if (pv == null) { RefundStamina(staminaCost); return; }
            PendingCharge.Set(pv.ViewID, staminaCost);
            SendChargeRequestEvent(pv.ViewID);
        }

        // 请求超时重试：重发同一请求，不重复扣体力
        internal static void RetryChargeRequest(int viewID)
        {
            // The same viewID is resent without touching stamina. The pending entry already counts
            // the retry.
            if (viewID == 0 || !PhotonNetwork.InRoom) return;
            SendChargeRequestEvent(viewID);
            if (CfgVerbose.Value) Verbose("Charge request retried, viewID=" + viewID);
        }

        private static void SendChargeRequestEvent(int viewID)
        {
            object[] data = new object[] { viewID };
            RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
            PhotonNetwork.RaiseEvent(EffectiveEventCode(), data, opts, SendOptions.SendReliable);
        }

        internal static void Verbose(string msg)
        {
            if (CfgVerbose.Value) Log.LogInfo(msg);
        }
    }

    // 客机侧待确认请求表（1.5s 超时 + 1 次重试）
    internal static class PendingCharge
    {
        private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        private const float TimeoutSeconds = 1.5f;
        private const int MaxRetries = 1; // 最多重试 1 次

        struct Entry
        {
            internal float Cost;
            internal float Stamp;
            internal int Retries;
        }

        /// <summary>
        /// A new request for the same viewID replaces the pending entry, its cost and its retry
        /// count. Id 0 is never stored, so Take(0) and Expire ignore it.
        /// </summary>
        internal static void Set(int id, float value)
        {
            if (id == 0) return;
            Entry e;
            e.Cost = value;
            e.Stamp = UnityEngine.Time.unscaledTime;
            e.Retries = 0;
            entries[id] = e;
        }

        internal static float Take(int id)
        {
            if (id == 0) return 0f;
            Entry e;
            if (!entries.TryGetValue(id, out e)) return 0f;
            entries.Remove(id);
            // A receipt arriving more than 2 s after the last send, or retry, gets no refund.
            // Because the entry is removed first, a second receipt for the same id also returns 0,
            // so a cost is refunded at most once.
            if (UnityEngine.Time.unscaledTime - e.Stamp > 2f) return 0f;
            return e.Cost;
        }

        // 返回总退还量；同时输出需要重发的 viewIDs（≤1 次重试）
        internal static float Expire(out List<int> retryIds)
        {
            retryIds = null;
            if (entries.Count == 0) return 0f;
            var now = UnityEngine.Time.unscaledTime;
            float refund = 0f;
            List<int> toRemove = null;
            // Iterates over a copy because entries are rewritten or removed inside the loop.
            foreach (var kv in new List<KeyValuePair<int, Entry>>(entries))
            {
                if (now - kv.Value.Stamp <= TimeoutSeconds) continue;
                if (kv.Value.Retries < MaxRetries)
                {
                    Entry e = kv.Value;
                    e.Retries++;
                    e.Stamp = now;
                    entries[kv.Key] = e;
                    if (retryIds == null) retryIds = new List<int>();
                    retryIds.Add(kv.Key);
                }
                else
                {
                    refund += kv.Value.Cost;
                    if (toRemove == null) toRemove = new List<int>();
                    toRemove.Add(kv.Key);
                }
            }
            if (toRemove != null) for (int i = 0; i < toRemove.Count; i++) entries.Remove(toRemove[i]);
            return refund;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class PatchPlayerControllerFixedUpdate
    {
        private static bool prevCrouching = false;
        private static PlayerAvatar lastAvatar = null;

        private static readonly FieldInfo FI_IsLocal =
            AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        private static readonly FieldInfo FI_Grabbed =
            AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");

        [HarmonyPostfix]
        private static void Postfix(PlayerController __instance)
        {
            try
            {
                if (__instance == null) return;
                PlayerAvatar avatar = __instance.playerAvatarScript;
                if (avatar == null) return;

                // 只处理本地玩家（不误伤其他玩家/AI）
                if (!IsLocal(avatar)) return;

                // 换人/换场景时重置 prevCrouching 防误判
                if (avatar != lastAvatar)
                {
                    lastAvatar = avatar;
                    prevCrouching = __instance.Crouching;
                    return;
                }

                bool cur = __instance.Crouching;
                // Fires only on the frame crouching turns on, so holding crouch charges once.
                bool edge = cur && !prevCrouching;   // 蹲下上升沿
                prevCrouching = cur;

                if (!edge) return;
                if (!BatterySquatPlugin.CfgEnabled.Value) return;
                // 主机没装本模组 → 不扣体力、不充能（硬规则，与 Allow Charge/协议版本无关）
                if (!BatterySquatPlugin.HostSupportsCharge())
                {
                    BatterySquatPlugin.Verbose("Host is not running BatterySquat, skipped (no stamina cost).");
                    return;
                }

                float cost = Mathf.Max(0f, BatterySquatPlugin.CfgStaminaCost.Value);
                int barsPerSquat = Mathf.Max(1, BatterySquatPlugin.CfgBarsPerSquat.Value);

                PhysGrabber pg = avatar.physGrabber;
                if (pg == null) return;
                PhysGrabObject grab = GetGrabbed(pg);
                if (grab == null) return;

                ItemBattery battery = grab.GetComponentInChildren<ItemBattery>(true);
                if (battery == null) return;                   // 手里物品没电池 → 不扣
                // Near-full counts as full, so no stamina is spent for a charge that would add
                // nothing.
                if (battery.batteryLife >= 99.999f) return;    // 已满 → 不扣

                // 体力不足 → 视为无效下蹲，完全不触发
                if (__instance.EnergyCurrent < cost && BatterySquatPlugin.CfgRequireEnoughStamina.Value)
                {
                    BatterySquatPlugin.Verbose("Not enough stamina (" + __instance.EnergyCurrent + " < " + cost + "), skipped.");
                    return;
                }

                // Stamina is spent on the client before the request is sent. A zero receipt or a
                // timeout gives it back.
                float amount = (100f / Mathf.Max(1, battery.batteryBars)) * barsPerSquat;
                // Clamped to the stamina actually held, so with Require Enough Stamina off,
                // stamina never drops below 0. This clamped value is also what gets refunded.
                float energyCost = Mathf.Min(cost, __instance.EnergyCurrent);
                __instance.EnergyCurrent = Mathf.Max(0f, __instance.EnergyCurrent - energyCost);

                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    float charged = battery.ReceiveCharge(amount);  // /batteryBars + ItemRPC(批量) + IAmbientCharger 粒子
                    BatterySquatPlugin.Verbose("Squat charge: item=" + battery.name + " charged=" + charged + " staminaCost=" + energyCost);
                }
                else
                {
                    BatterySquatPlugin.RaiseChargeRequest(battery, energyCost);
                    BatterySquatPlugin.Verbose("Squat charge request sent: item=" + battery.name + " staminaCost=" + energyCost);
                }
            }
            catch (Exception e)
            {
                if (BatterySquatPlugin.CfgVerbose != null && BatterySquatPlugin.CfgVerbose.Value)
                    BatterySquatPlugin.Log.LogWarning("FixedUpdate patch error: " + e.Message);
            }
        }

        private static bool IsLocal(PlayerAvatar avatar)
        {
            // Reads the isLocal field when it exists and is a bool. Otherwise the avatar counts as
            // local only if it is PlayerAvatar.instance.
            if (FI_IsLocal != null)
            {
                try
                {
                    object v = FI_IsLocal.GetValue(avatar);
                    if (v is bool) return (bool)v;
                }
                catch (Exception) { }
            }
            return ReferenceEquals(avatar, PlayerAvatar.instance);
        }

        private static PhysGrabObject GetGrabbed(PhysGrabber grabber)
        {
            // Returns null when the field is missing or unreadable, so the squat is ignored.
            if (FI_Grabbed == null) return null;
            try
            {
                return FI_Grabbed.GetValue(grabber) as PhysGrabObject;
            }
            catch (Exception) { return null; }
        }
    }
}
