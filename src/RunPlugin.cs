/*
 * Runs a per-frame tick and an IMGUI pass for a killer-round game mode. Also routes master-client
 * RPCs into RunGame and stores per-killer dagger state. While RunDriver.Comp is null, the plugin's
 * own Update and OnGUI do the driving. Once a RunDriverComp is registered, that component drives
 * instead and the plugin steps aside, so there is one tick per frame. Camera hooks always create a
 * persistent driver object. They move driving onto the camera's GameObject only when no driver has
 * ticked for 1.5 seconds. Each tick adds RunNet to new characters, tracks the room name so the
 * rules gate re-shows in a new room, and then calls RunGame.Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using Photon.Pun;

namespace PEAKKILL;

[BepInPlugin("prilavel.peak.kill", "Kill", "2.0.0")]
public class RunPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned in Awake. Before that, Log and LogWarn fall back to Debug.Log, and the driver
    /// components skip their calls.
    /// </summary>
    internal static RunPlugin _inst;
    private Harmony _harmony;

    // window + ui
    private Rect _win = new Rect(40, 40, 620, 880);
    /// <summary>
    /// Flipped by F9 in DriverTick. Only the main window depends on it; overlays and the rules gate
    /// draw regardless.
    /// </summary>
    private bool _showGui = false;
    /// <summary>
    /// UI.Build runs once, on the first GUI pass rather than in Awake.
    /// </summary>
    private bool _stylesReady = false;

    // probe state
    private bool _updateLogged = false;
    private bool _onGuiLogged = false;
    private float _uiAliveUntil = 0f;

    // net-ready per Character
    private readonly HashSet<Character> _netReady = new HashSet<Character>();

    // rules gate
    private string _rulesRoom = "";
    /// <summary>
    /// Gate state for the room in _rulesRoom. The acknowledgement only counts for that room, and
    /// _rulesSeenAt starts the 3-second reading delay.
    /// </summary>
    private bool _rulesAcked = false;
    private float _rulesSeenAt = 0f;
    private Vector2 _rulesScroll;

    /// <summary>
    /// Exceptions are swallowed so a logging failure can never break the caller's tick or GUI pass.
    /// </summary>
    public static void Log(string s) { try { if (_inst != null) _inst.Logger.LogInfo("[Kill] " + s); else Debug.Log("[Kill] " + s); } catch { } }
    public static void LogWarn(string s) { try { if (_inst != null) _inst.Logger.LogWarning("[Kill] " + s); else Debug.LogWarning("[Kill] " + s); } catch { } }

    private void Awake()
    {
        _inst = this;
        try
        {
            _harmony = new Harmony("prilavel.peak.kill.driver");
            // 相机 LateUpdate 后缀一次，稳妥起点
            var camTick = AccessTools.Method(typeof(MainCameraMovement), "LateUpdate");
            // The postfix runs HookCameraTick after every MainCameraMovement.LateUpdate, which
            // gives the driver a way back in when the camera exists.
            _harmony.Patch(camTick, postfix: new HarmonyMethod(typeof(RunDriver), nameof(RunDriver.HookCameraTick)));
            Log("[Probe] LateUpdate harmony patch registered");
        }
        catch (Exception ex) { LogWarn("[Probe] harmony patch failed: " + ex.Message); }
        // Runs even when the patch fails. The bootstrap also calls it, and the _camHookInited flag
        // keeps the subscription single.
        RunDriver.InitCamHook();
        _uiAliveUntil = Time.time + 60f;
        Log($"[Probe] Awake done, uiAliveUntil={_uiAliveUntil}");
    }

    private void BuildStyles()
    {
        if (_stylesReady) return;
        UI.Build();
        _stylesReady = true;
    }

    private void Update()
    {
        // Comp stays null until the first camera render calls EnsureOwn. After that,
        // RunDriverComp.Update calls DriverTick, and skipping it here avoids a second tick in the
        // same frame.
        if (RunDriver.Comp == null) DriverTick();
    }

    internal void DriverTick()
    {
        // A heartbeat log every 600 frames shows which source is driving.
        if (Time.frameCount % 600 == 0) Log($"[Probe] tick frame={Time.frameCount} showGui={_showGui} src={(RunDriver.Comp != null ? RunDriver.Comp.SpawnedFrom : "none")}");
        if (!_updateLogged) { _updateLogged = true; Log($"[Probe] DriverTick (Update) ticking, time={Time.time}"); }

        // PUN delivers [PunRPC] calls to components on the target view's GameObject, so each
        // character needs a RunNet. _netReady skips characters that were already handled, without
        // calling GetComponent again.
        if (Character.AllCharacters != null) foreach (var c in Character.AllCharacters) { if (c == null || c.gameObject == null) continue; if (_netReady.Contains(c)) continue; if (c.gameObject.GetComponent<RunNet>() == null) c.gameObject.AddComponent<RunNet>(); _netReady.Add(c); }
        if (Input.GetKeyDown(KeyCode.F9)) { _showGui = !_showGui; Log("[Probe] F9 pressed, showGui -> " + _showGui); }

        // 换房间 → 重置阅读状态，下一局重新弹窗
        if (PhotonNetwork.InRoom) {
            var rn = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "";
            // A new room name clears the acknowledgement, restarts the 3-second timer and rewinds
            // the scroll. Leaving a room clears _rulesRoom, so rejoining the same room shows the
            // gate again.
            if (rn != _rulesRoom) { _rulesRoom = rn; _rulesAcked = false; _rulesSeenAt = Time.time; _rulesScroll = Vector2.zero; Log("[Rules] joined room " + rn + "，等待阅读规则"); }
        } else { if (_rulesRoom != "") { _rulesRoom = ""; _rulesAcked = false; } }

        RunGame.Tick();
    }

    private void OnGUI()
    {
        if (RunDriver.Comp == null) DriverOnGUI();
    }

    internal void DriverOnGUI()
    {
        // Draw order matters: overlays go first, then the window, and the rules gate comes last so
        // it covers everything else.
        if (!_onGuiLogged) { _onGuiLogged = true; Log($"[Probe] DriverOnGUI entered, time={Time.time}"); }
        BuildStyles();
        DrawOverlays();
        if (_showGui) DrawMainWindow();
        DrawRulesGate();
    }

    private void DrawMainWindow()
    {
        // The window uses a fixed id and GUIStyle.none with its own texture. The returned rect is
        // stored back so a drag persists across frames.
        _win = GUI.Window(99821, _win, (int id) => {
            GUI.DrawTexture(new Rect(0, 0, _win.width, _win.height), UI.WinTex(Mathf.RoundToInt(_win.width), Mathf.RoundToInt(_win.height)));
            GUI.Label(new Rect(14, 8, _win.width - 28, 24), "KILL", UI.Title);
            GUI.Label(new Rect(14, 30, _win.width - 28, 16), "追猎模式　2.0", UI.Sub);
            GUI.DrawTexture(new Rect(14, 45, _win.width - 28, 1), UI.HairTex);

            // Panel content sits between the 58-pixel header and a 26-pixel footer strip. For the
            // default 880 height that leaves 796 pixels.
            float top = 58f; float ih = _win.height - top - 26f;
            GUILayout.BeginArea(new Rect(14, top, _win.width - 28, ih));
            RunGame.DrawPanel();
            GUILayout.EndArea();
            GUI.Label(new Rect(0, _win.height - 22, _win.width, 18), "Modder 打造　抖音号 example_user", UI.Author);
            // Only the top 48-pixel header strip starts a drag, so clicks in the panel reach its
            // controls.
            GUI.DragWindow(new Rect(0, 0, _win.width, 48));
        }, "KILL", GUIStyle.none);
    }

    // 规则弹窗"门"：室内房间（Launcher 是主菜单，无房间）首次到达；阅读 3 秒后可确认
    private void DrawRulesGate()
    {
        if (!PhotonNetwork.InRoom) return;
        var rn = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "";
        // The gate needs a non-empty room name that matches the one DriverTick recorded. Until
        // DriverTick has seen the room, nothing shows.
        if (rn == "" || rn != _rulesRoom) return;
        if (_rulesAcked) return;

        GUI.color = new Color(0f, 0f, 0f, 0.58f);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), UI.WhiteTex);
        GUI.color = Color.white;
        // The size is clamped to the screen minus margins. On 1280x720, w = min(560, 1200) = 560
        // and h = min(580, 620) = 580.
        float w = Mathf.Min(560f, Screen.width - 80f), h = Mathf.Min(580f, Screen.height - 100f);
        var r = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        GUI.DrawTexture(r, UI.WinTex(Mathf.RoundToInt(w), Mathf.RoundToInt(h)));

        GUILayout.BeginArea(new Rect(r.x + 14, r.y + 14, r.width - 28, r.height - 28));
        GUILayout.Label("游戏规则", UI.Title);
        GUILayout.Label("加入房间后需要先阅读本局规则", UI.Sub);
        GUILayout.Space(10);
        var banner = GUILayoutUtility.GetRect(1f, 46f, GUILayout.ExpandWidth(true));
        GUI.color = UI.Accent;
        GUI.DrawTexture(banner, UI.WhiteTex);
        GUI.color = Color.white;
        GUI.Label(banner, "按 E S C  可 呼 出 鼠 标", UI.EscBig);
        GUILayout.Space(10);
        // The scroll height subtracts space for the title, banner, button and footer. With h = 580
        // it is 356.
        _rulesScroll = GUILayout.BeginScrollView(_rulesScroll, false, true, GUILayout.Height(r.height - 224));
        GUILayout.BeginVertical(UI.Card);
        GUILayout.Label(RunGame.RulesText, UI.Notice);
        GUILayout.EndVertical();
        GUILayout.EndScrollView();
        GUILayout.Space(8);
        // With 1.2 seconds elapsed, rem = 1.8, which the label shows as 2. A click while rem > 0
        // is ignored.
        float rem = Mathf.Max(0f, 3.0f - (Time.time - _rulesSeenAt));
        bool can = rem <= 0f;
        if (GUILayout.Button(can ? "我已阅读并同意" : $"请阅读 {Mathf.CeilToInt(rem)} 秒", can ? UI.BtnPrimary : UI.Btn, GUILayout.Height(44f)))
        { if (can) { _rulesAcked = true; Log("[Rules] 已确认规则"); } }
        GUILayout.Label("确认后本局不再弹出；换房间会重新弹出", UI.Small);
        GUILayout.EndArea();
    }

    // RuntimeInitialize 兜底：只安装相机钩子（InitCamHook 自身防重复）
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void RunDriverBootstrap()
    {
        // This runs after the first scene load even if the plugin's Awake has not run. InitCamHook
        // ignores repeat calls.
        RunDriver.InitCamHook();
    }

    private void DrawOverlays()
    {
        // 中心字幕横幅
        if (RunGame.BannerText != null && Time.time < RunGame.BannerUntil)
        {
            float w = Mathf.Min(780f, Screen.width - 80f); float h = 76f;
            // The banner is centred horizontally, its top sits at 26% of screen height, and its
            // width is capped at 780.
            var rr = new Rect(Screen.width / 2f - w / 2f, Screen.height * 0.26f, w, h);
            GUI.DrawTexture(rr, UI.PlateTex);
            GUI.Label(new Rect(rr.x, rr.y + 16, rr.width, 44), RunGame.BannerText, UI.Banner);
        }
        // 杀手保护倒计时
        if (RunGame.ActiveSync && RunGame.KillerNames != "" && Time.time < RunGame.ProtectUntil)
        {
            // CeilToInt keeps showing 1 until ProtectUntil actually passes.
            int left = Mathf.CeilToInt(RunGame.ProtectUntil - Time.time);
            GUI.Label(new Rect(0, Screen.height * 0.06f, Screen.width, 30), $"保护期 {left} 秒　杀手暂不可行动", UI.Cd);
        }
        // 杀手头顶标记
        if (RunGame.KillerNames == "" || Camera.main == null) return;
        // KillerNames is comma-separated. A character gets a tag only on an exact match with its
        // characterName.
        var names = RunGame.KillerNames.Split(',');
        if (Character.AllCharacters == null) return;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c.gameObject == null || c.characterName == null) continue;
            bool isKiller = false; foreach (var n in names) if (n != null && n == c.characterName) { isKiller = true; break; }
            if (!isKiller) continue;
            var wp = c.transform.position + Vector3.up * 2.4f;
            var sp = Camera.main.WorldToScreenPoint(wp);
            // A negative z means the point is behind the camera, so no tag is drawn.
            if (sp.z < 0) continue;
            // WorldToScreenPoint counts y from the bottom and GUI counts it from the top, so y is
            // flipped.
            float x = sp.x; float y = Screen.height - sp.y;
            var rr = new Rect(x - 52, y - 44, 104, 28);
            GUI.DrawTexture(rr, UI.TagPlateTex);
            GUI.Label(rr, "杀手", UI.Tag);
        }
    }

    // ============================ driver host ============================
    //   3 路触发(双向保证):
    //   (1) own GO + DontDestroyOnLoad — DriverTick / OnGUI 由 RunDriverComp.Update/OnGUI 驱动
    //   (2) Harmony 后缀 MainCameraMovement.LateUpdate → HookCameraTick — 相机存在后挂闸
    //   (3) Camera.onPreCull — 每次渲染都触发, 兜底
    //       同时订阅 RenderPipelineManager.beginCameraRendering 作 URP/HDRP 路径补钩
    internal static class RunDriver
    {
        /// <summary>
        /// Whichever component is current. The plugin's own Update and OnGUI step aside while it is
        /// non-null.
        /// </summary>
        internal static RunDriverComp Comp = null;       // 当前活的驱动 GO(own OR camera-attached)
        internal static RunDriverComp OwnComp = null;    // "自己这个 GO" 的 ref(剥夺时也保留)
        /// <summary>
        /// Written by every RunDriverComp.Update. AttachToCamera reads it to decide whether the
        /// driver has stalled.
        /// </summary>
        internal static float LastTick;                  // 上次驱动时间戳(双挂避免重复)
        private static bool _camHookInited = false;

        internal static void EnsureOwn()
        {
            // Unity's == treats a destroyed component as null, so a lost driver object is rebuilt.
            // Every call also resets Comp to the own driver.
            if (OwnComp != null && OwnComp.gameObject != null) { Comp = OwnComp; return; }
            var go = new GameObject("[KillDriver]");
            UnityEngine.Object.DontDestroyOnLoad(go);
            OwnComp = go.AddComponent<RunDriverComp>();
            OwnComp.SpawnedFrom = "own";
            Comp = OwnComp;
            // A new GO first ticks on the next frame; stamping now keeps the camera from taking over.
            LastTick = Time.realtimeSinceStartup;
            Log("[Probe] own driver GO created (DontDestroyOnLoad)");
        }

        // 装 Camera.onPreCull + SRP beginCameraRendering 静态钩子 — 双保险(Standard 走 onPreCull,URP/HDRP 走 SRP)
        internal static void InitCamHook()
        {
            if (_camHookInited) return; _camHookInited = true;
            Camera.onPreCull += (Camera cam) => { try { AttachToCamera(cam); } catch (Exception e) { LogWarn("[Probe] onPreCull err: " + e.Message); } };
            // URP / HDRP 走 SRP — 用 RenderPipelineManager.beginCameraRendering 兜底
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += (ctx, cam) => { try { AttachToCamera(cam); } catch (Exception e) { LogWarn("[Probe] beginCameraRendering err: " + e.Message); } };
            Log("[Probe] Camera.onPreCull + SRP beginCameraRendering subscribed");
        }

        internal static void AttachToCamera(Camera cam)
        {
            if (cam == null) return;
            // 拒绝反射/预览相机
            if (cam.cameraType == CameraType.Reflection || cam.cameraType == CameraType.Preview) return;
            EnsureOwn();                                                                 // 永远保底 own GO
            // For example, if the own driver ticked 0.5 seconds ago, the camera is left alone.
            // After a 2-second stall, driving moves to the camera's GameObject.
            if (OwnComp != null && Time.realtimeSinceStartup - LastTick < 1.5f) return;  // own 近期(<1.5s)被驱动过 → 不剥夺
            var go = cam.gameObject; if (go == null) return;
            var comp = go.GetComponent<RunDriverComp>();
            if (comp != null) { Comp = comp; comp.SpawnedFrom = "camera:" + go.name; }
            else
            {
                var c = go.AddComponent<RunDriverComp>(); Comp = c; c.SpawnedFrom = "camera:" + go.name;
                Log("[Probe] RunDriverComp attached to camera GO: " + go.name + " (own driver stalled)");
                // Ticks immediately, because a freshly added component's Update starts the next
                // frame.
                var inst = RunPlugin._inst; if (inst != null) inst.DriverTick();
            }
        }

        internal static void HookCameraTick(MainCameraMovement __instance)
        {
            try
            {
                Camera cam = null;
                // Falls back to Camera.main when the patched object has no Camera component.
                if (__instance != null) cam = __instance.GetComponent<Camera>();
                if (cam == null) cam = Camera.main;
                AttachToCamera(cam);
            }
            catch (Exception e) { LogWarn("[Probe] HookCameraTick error: " + e.Message); }
        }
    }

    // MonoBehaviour runs ONLY once a GameObject exists,(scene-safe)
    internal class RunDriverComp : MonoBehaviour
    {
        /// <summary>
        /// Awake runs inside AddComponent, before callers assign this, so its log line shows the
        /// default value.
        /// </summary>
        internal string SpawnedFrom = "unknown";
        private void Awake() { Log("[Probe] RunDriverComp spawned via " + SpawnedFrom); }
        /// <summary>
        /// Stamping LastTick here is what keeps AttachToCamera from taking over.
        /// </summary>
        private void Update() { RunDriver.LastTick = Time.realtimeSinceStartup; var inst = RunPlugin._inst; if (inst != null) inst.DriverTick(); }
        private void OnGUI() { var inst = RunPlugin._inst; if (inst != null) inst.DriverOnGUI(); }
    }
}

// RunNet 挂在每个 Character 的 GO 上，把房主发来的 PunRPC 路到 RunGame
public class RunNet : MonoBehaviour
{
    [PunRPC]
    public void RunStart(string names, int protectSecs, PhotonMessageInfo info)
    {
        if (!FromMaster(info)) return;
        RunGame.OnRunStart(names, protectSecs);
    }

    [PunRPC]
    public void RunAnnounce(string msg, PhotonMessageInfo info)
    {
        if (!FromMaster(info)) return;
        RunGame.OnRunAnnounce(msg);
    }

    [PunRPC]
    public void RunEnd(string msg, PhotonMessageInfo info)
    {
        if (!FromMaster(info)) return;
        RunGame.OnRunEnd(msg);
    }

    [PunRPC]
    public void RunState(string data, PhotonMessageInfo info)
    {
        if (!FromMaster(info)) return;
        RunGame.OnRunState(data);
    }

    /// <summary>
    /// Only the current master client's calls are accepted. A null sender is rejected.
    /// </summary>
    private static bool FromMaster(PhotonMessageInfo info) => info.Sender != null && info.Sender.IsMasterClient;
}

/// <summary>
/// Phases of one killer's dagger, kept in KState.phase. A new KState starts in None.
/// </summary>
public static class KSPhase
{
    public const int None = 0;      // no dagger: spawn one when grantNextAt passes
    public const int Spawned = 1;   // lying in the world, being put in the killer's hands
    public const int HeldByMe = 2;  // in the killer's hands (inactive)
    public const int InFlight = 3;  // thrown, active again
    public const int Returning = 4; // recalled, respawned after grantNextAt
}

/// <summary>
/// Dagger state for one killer. The phase moves through the KSPhase values, and grantNextAt gates
/// when a new dagger is granted.
/// </summary>
public class KState
{
    public Item knife = null;
    public int phase = KSPhase.None; // KSPhase 之一
    public float grantNextAt = 0f; // 补发时戳
    public int grantTries = 0;
    public float flightStart = 0f; // 抛出计时
    public int regrants = 0;       // 失踪后重发次数
    public Vector3 lastPos = Vector3.zero;
    public float heldSince = 0f;
}
