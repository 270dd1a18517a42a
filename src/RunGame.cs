/*
 * Runs a knife-elimination round decided by the Photon master client and draws its in-game IMGUI
 * panel. The host's Tick sends other clients a compact state string every half second. While a
 * round is active, it then prunes the killer list and re-applies pass-out to eliminated players.
 * After the protection window it moves each killer's dagger through spawn, pickup, hold, flight
 * and recall, testing each throw for hits. StartRound and EndRound fill and clear the static sets
 * and dictionaries keyed by Character that these steps share, and they announce changes through
 * RPCs on the local character's PhotonView. DrawPanel shows editing controls on the master client
 * and, on other clients, read-only pages built from the synced rows.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PEAKKILL
{
    // 回合规则：30 秒保护期 / 角色随机指定 / 飞刀命中淘汰 / 登顶获胜 / 神秘道具 /
    // 状态同步 / 观战。由房主客户端判定并广播给其他玩家。
    public static class RunGame
    {
        /// <summary>
        /// Round flag that drives the host's rule logic in Tick; OnRunStart and OnRunEnd also set
        /// it on any client that receives those calls.
        /// </summary>
        public static bool Active = false;
        /// <summary>
        /// Round flag as last reported to this client, taken from the first field of the synced
        /// state string or set by the start and end handlers.
        /// </summary>
        public static bool ActiveSync = false;
        /// <summary>
        /// Killers chosen by StartRound; Tick removes entries that are null, lose their data or
        /// stop counting as real players, and EndRound clears the list.
        /// </summary>
        public static List<Character> Killers = new List<Character>();
        /// <summary>
        /// Players hit by a thrown dagger; every member is also put in PassOutSet by Eliminate.
        /// </summary>
        public static readonly HashSet<Character> Eliminated = new HashSet<Character>();
        /// <summary>
        /// Characters held in a passed-out state: eliminated players plus, when HostSpectate is on,
        /// the host's own character. EndRound un-passes everyone listed here.
        /// </summary>
        public static readonly HashSet<Character> PassOutSet = new HashSet<Character>();
        /// <summary>
        /// Per character, the Time.time at or after which KeepSpectating may resend the pass-out
        /// RPC.
        /// </summary>
        public static readonly Dictionary<Character, float> PassOutRetry = new Dictionary<Character, float>();
        /// <summary>
        /// Seconds each survivor has stayed continuously inside the summit radius; reset to zero
        /// whenever a tick finds them outside.
        /// </summary>
        public static readonly Dictionary<Character, float> SummitDwell = new Dictionary<Character, float>();
        /// <summary>
        /// Per-killer dagger state machine, created for every killer in StartRound and lazily in
        /// Tick if one is missing.
        /// </summary>
        public static readonly Dictionary<Character, KState> KStates = new Dictionary<Character, KState>();
        /// <summary>
        /// Length of the protection window in seconds; it is sent with the start RPC so clients can
        /// compute the same deadline.
        /// </summary>
        public static int ProtectSeconds = 30;
        /// <summary>
        /// Time.time at which the protection window ends; before it, Tick skips all dagger handling
        /// and win checks.
        /// </summary>
        public static float ProtectUntil = 0f;
        /// <summary>
        /// When true, the host's character is left out of RealPlayers and is passed out at round
        /// start so it can only watch.
        /// </summary>
        public static bool HostSpectate = false;
        /// <summary>
        /// World position used by CheckSummitWin; it only matters when SummitSet is true.
        /// </summary>
        public static Vector3 SummitPos = Vector3.zero;
        public static bool SummitSet = false;
        /// <summary>
        /// Set by MarkSummitHere so AutoSummit keeps the hand-placed position instead of searching
        /// for campfires.
        /// </summary>
        public static bool SummitManual = false;
        /// <summary>
        /// Mystery pickups spawned by this client for the current round, destroyed by CleanupDrops
        /// or removed when touched.
        /// </summary>
        private static readonly List<GameObject> _drops = new List<GameObject>();
        /// <summary>
        /// Requested killer count: 0 means automatic (1, or 2 with at least 8 players), otherwise 1
        /// or 2, always clamped by StartRound.
        /// </summary>
        public static int KillerCountSetting = 0;
        /// <summary>
        /// Maximum distance in world units between a target's chest point and the dagger's travel
        /// segment for a hit to count.
        /// </summary>
        public static float HitRadius = 2.5f;
        /// <summary>
        /// Seconds a thrown dagger may stay in flight without a hit before it is recalled and
        /// reissued.
        /// </summary>
        public static float ReturnDelay = 5f;
        public static float SummitRadius = 5f;
        public static float SummitHoldTime = 3f;
        /// <summary>
        /// Number of mystery pickups spawned by SpawnDrops at round start.
        /// </summary>
        public static int MysteryDropCount = 8;
        /// <summary>
        /// Touch distance in world units at which a survivor triggers a mystery pickup.
        /// </summary>
        public static float CurseRadius = 1.5f;
        /// <summary>
        /// Banner text shown until BannerUntil (Time.time); start banners last 6 s, announcements
        /// and end messages 5 s.
        /// </summary>
        public static string BannerText = null;
        public static float BannerUntil = 0f;
        /// <summary>
        /// Comma-separated killer names as sent in the start RPC or synced state; the panel shows
        /// them with commas swapped for enumeration commas.
        /// </summary>
        public static string KillerNames = "";
        /// <summary>
        /// Single status line shown on the main page; on the host it is set by most actions, and on
        /// clients it is overwritten by the synced value.
        /// </summary>
        public static string Status = "未开始";
        public static readonly string RulesText =
            "1. F9 开关面板；房主在开赛前调整规则，开赛后规则锁定。\n" +
            "2. 开局有 30 秒保护期，杀手拿到刀也暂时不能行动。\n" +
            "3. 角色随机抽取，房主可以预先指定杀手；人数 ≥8 时可能出现 2 名杀手。\n" +
            "4. 杀手只有一把仪式匕首，投掷命中即淘汰，落空 5 秒后自动回收重发。\n" +
            "5. 逃生者登上山顶篝火停留 3 秒即获胜；杀手淘汰全部逃生者获胜。\n" +
            "6. 神秘道具接触后随机生效：正面增益或负面状态，目标随机为捡到者或杀手。\n" +
            "7. 被淘汰后进入观战，可用游戏观战键切换任意玩家视角。\n" +
            "8. 玩家端只读：可查看杀手、玩家名单、体力与负面状态，不能修改任何设置。\n" +
            "9. 本 mod 为独立插件，所有玩家安装后才会同步开赛提示与杀手标记。";
        /// <summary>
        /// Panel display toggles; nothing in this class reads or changes them.
        /// </summary>
        public static bool ShowRules = true;
        public static bool ShowHelp = false;
        public static bool ShowAuthor = false;
        /// <summary>
        /// Photon resource path used by PhotonNetwork.Instantiate to spawn each killer's dagger.
        /// </summary>
        private const string KNIFE_PREFAB = "0_Items/RitualDagger";
        /// <summary>
        /// Item names under the same resource folder; GrantPositiveBuff picks one uniformly at
        /// random.
        /// </summary>
        private static readonly string[] _buffPrefabs =
        {
            "Amulet_Healing","Amulet_SuperJump","Amulet_InfiniteStamina","ClimbingChalk","HealingPuffShroom"
        };
        /// <summary>
        /// Killer chosen by the host before the round; StartRound uses it only if that character is
        /// among the current real players.
        /// </summary>
        public static Character DesignatedKiller = null;
        /// <summary>
        /// Player rows rebuilt on every received state string; non-host pages read them instead of
        /// live Character data.
        /// </summary>
        public static readonly List<ClientRow> ClientRows = new List<ClientRow>();
        /// <summary>
        /// Time.time of the last state broadcast, used to throttle SyncTick to twice per second.
        /// </summary>
        private static float _lastSync = 0f;
        /// <summary>
        /// Time.time of the last rule tick; rule logic runs at most every 0.1 s.
        /// </summary>
        private static float _lastTick = 0f;
        /// <summary>
        /// Time since the previous rule tick, which summit dwell adds up.
        /// </summary>
        private static float _tickDelta = 0f;
        private static Vector2 _playersScroll;
        private static Vector2 _aboutScroll;
        /// <summary>
        /// Current page index. The host's buttons can select any of 0–6, while clients only get
        /// buttons for 0, 1 and 6.
        /// </summary>
        public static int Tab = 0; // 0 主页 1 玩家 2 规则 3 场地 4 功能 5 联机 6 关于
        /// <summary>
        /// HostTabs and HostPages, like ClientTabs and ClientPages, are parallel arrays: label i
        /// switches to page i's number.
        /// </summary>
        private static readonly string[] HostTabs = { "主页", "玩家", "规则", "场地", "功能", "联机", "关于" };
        private static readonly string[] ClientTabs = { "主页", "玩家", "关于" };
        private static readonly int[] HostPages = { 0, 1, 2, 3, 4, 5, 6 };
        private static readonly int[] ClientPages = { 0, 1, 6 };
        /// <summary>
        /// Labels for affliction slots by index; StatusText pairs currentStatuses[i] with
        /// StatusNames[i], and Curse sizes its array from this length.
        /// </summary>
        private static readonly string[] StatusNames = {
            "受伤","饥饿","寒冷","中毒","螃蟹","诅咒","困倦","负重","炎热","荆棘","孢子","蛛网","箭矢","石化","捕蝇草"
        };

        // 联机同步 ----------------------------------------------------------
        public static List<Character> RealPlayersPublic() { return RealPlayers(); }

        /// <summary>
        /// Builds the state string: a header "active|killers|status", then
        /// ";name|stamina%|statuses|killer|out|0" for each non-bot character. Separator characters
        /// inside text fields are replaced with '/' so OnRunState can split on ';' and '|'.
        /// </summary>
        private static void SyncTick()
        {
            // Returns early until 0.5 s have passed since the last send, so broadcasts happen at
            // most twice per second.
            if (Time.time - _lastSync < 0.5f) return;
            _lastSync = Time.time;
            StringBuilder sb = new StringBuilder();
            sb.Append(Active ? "1" : "0").Append('|');
            sb.Append(KillerNames.Replace('|', '/').Replace(';', '/')).Append('|');
            sb.Append(Status.Replace('|', '/').Replace(';', '/'));
            if (Character.AllCharacters != null)
            {
                foreach (Character c in Character.AllCharacters)
                {
                    if (c == null || c.data == null) continue;
                    // Bots are skipped here, but dead players are not, unlike RealPlayers.
                    if (Character.AllBotCharacters != null && Character.AllBotCharacters.Contains(c)) continue;
                    float mx = 1f;
                    // TotalStamina is read inside a try and floored at 1, so a throwing getter or
                    // a zero total leaves a divisor of 1 instead of failing.
                    try { mx = Mathf.Max(1f, c.data.TotalStamina); } catch { }
                    // Example: currentStamina 0.45 of a total of 1 gives pct 0.45, sent as 45;
                    // values outside 0..1 are clamped first.
                    float pct = Mathf.Clamp01(c.data.currentStamina / mx);
                    sb.Append(';');
                    sb.Append(NameOf(c).Replace('|', '/').Replace(';', '/').Replace(',', '/'));
                    sb.Append('|').Append(Mathf.RoundToInt(pct * 100f));
                    sb.Append('|').Append(StatusText(c).Replace('|', '/'));
                    sb.Append('|').Append(IsKiller(c) ? "1" : "0");
                    // The "out" flag counts both eliminated players and the passed-out spectating
                    // host.
                    sb.Append('|').Append((Eliminated.Contains(c) || PassOutSet.Contains(c)) ? "1" : "0");
                    sb.Append('|').Append("0"); // 末位留空
                }
            }
            PhotonView pv = HostPv();
            // Sent only to other clients, through the local character's view; without a local
            // character nothing is sent this time.
            if (pv != null) pv.RPC("RunState", RpcTarget.Others, sb.ToString());
        }

        /// <summary>
        /// Rebuilds ClientRows from the format SyncTick produces. The first ';' segment is the
        /// header, and each later segment is a player row.
        /// </summary>
        public static void OnRunState(string data)
        {
            if (string.IsNullOrEmpty(data)) return;
            try
            {
                string[] parts = data.Split(';');
                string[] head = parts[0].Split('|');
                // The three header fields are read only if present, so a short header yields
                // inactive, no killers and no status.
                ActiveSync = head.Length > 0 && head[0] == "1";
                KillerNames = head.Length > 1 ? head[1] : "";
                string st = head.Length > 2 ? head[2] : "";
                string me = Character.localCharacter != null ? NameOf(Character.localCharacter) : "";
                // Rows are cleared before parsing, and the whole parse sits in a try with an empty
                // catch, so a malformed string can leave only the rows parsed before the fault.
                ClientRows.Clear();
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] row = parts[i].Split('|');
                    // Rows with fewer than six fields are dropped; the sixth field is sent but not
                    // read.
                    if (row.Length < 6) continue;
                    ClientRow r = new ClientRow();
                    r.name = row[0];
                    int pct;
                    // A non-numeric stamina becomes 0; for example "73" becomes 0.73, and "150" is
                    // clamped to 1.
                    if (!int.TryParse(row[1], out pct)) pct = 0;
                    r.stamina = Mathf.Clamp01(pct / 100f);
                    r.status = row[2];
                    r.killer = row[3] == "1";
                    r.elim = row[4] == "1";
                    // The local player is matched by display name, so two players sharing a name
                    // would both be marked as this client.
                    r.me = r.name == me;
                    ClientRows.Add(r);
                }
                // Only non-host clients take the synced status, and an empty one leaves the
                // current text in place.
                if (st != "" && !PhotonNetwork.IsMasterClient) Status = st;
            }
            catch { }
        }

        /// <summary>
        /// Returns the local character's PhotonView, which every RPC in this class is sent through;
        /// the result is null when there is no local character yet.
        /// </summary>
        private static PhotonView HostPv()
        {
            if (Character.localCharacter == null) return null;
            return Character.localCharacter.GetComponent<PhotonView>();
        }

        private static void RpcStart(string names)
        {
            PhotonView pv = HostPv();
            // Sent to all clients, including this one, with the killer list and the protection
            // length.
            if (pv != null) pv.RPC("RunStart", RpcTarget.All, names, ProtectSeconds);
        }
        private static void RpcAnnounce(string msg)
        {
            PhotonView pv = HostPv();
            if (pv != null) pv.RPC("RunAnnounce", RpcTarget.All, msg);
        }
        private static void RpcEnd(string msg)
        {
            PhotonView pv = HostPv();
            if (pv != null) pv.RPC("RunEnd", RpcTarget.All, msg);
        }

        /// <summary>
        /// Applies a round start on a receiving client. Protection is measured from this client's
        /// own Time.time, and one name gets a different banner wording from a comma-separated list.
        /// </summary>
        public static void OnRunStart(string names, int protectSecs)
        {
            // Stores an empty string instead of null, though the banner lines below read names
            // directly.
            KillerNames = names == null ? "" : names;
            ProtectUntil = Time.time + protectSecs;
            ActiveSync = true;
            Active = true;
            string joined = names.Replace(',', '、');
            if (names.Contains(",")) BannerText = "游戏开始！杀手：" + joined;
            else BannerText = "游戏开始！" + joined + " 是杀手！";
            BannerUntil = Time.time + 6f;
            // Only the master client takes the generic in-progress status here.
            if (PhotonNetwork.IsMasterClient) Status = "回合进行中";
        }
        public static void OnRunAnnounce(string msg)
        {
            // Empty or null messages are ignored entirely, leaving the banner and status as they
            // were.
            if (msg == null || msg == "") return;
            BannerText = msg;
            BannerUntil = Time.time + 5f;
            if (PhotonNetwork.IsMasterClient) Status = msg;
        }
        /// <summary>
        /// Clears the round flags and killer names on a receiving client. A non-empty message
        /// becomes a 5 s banner and, on the master client, the status line.
        /// </summary>
        public static void OnRunEnd(string msg)
        {
            ActiveSync = false;
            Active = false;
            KillerNames = "";
            if (msg != null && msg != "") { BannerText = msg; BannerUntil = Time.time + 5f; }
            if (PhotonNetwork.IsMasterClient) Status = msg == null ? "回合结束" : msg;
        }

        /// <summary>
        /// A character counts as alive when it exists, has data and is not flagged dead.
        /// </summary>
        private static bool Alive(Character c) { return c != null && c.data != null && !c.data.dead; }

        /// <summary>
        /// A real player is in AllCharacters, not a bot and alive. The method returns false
        /// whenever either global list is still null.
        /// </summary>
        private static bool IsRealPlayer(Character c)
        {
            if (c == null || Character.AllCharacters == null || Character.AllBotCharacters == null) return false;
            if (!Character.AllCharacters.Contains(c)) return false;
            if (Character.AllBotCharacters.Contains(c)) return false;
            return Alive(c);
        }

        /// <summary>
        /// Reference comparison against the current Killers list; an empty list makes every
        /// character a non-killer.
        /// </summary>
        private static bool IsKiller(Character c)
        {
            for (int i = 0; i < Killers.Count; i++) if (Killers[i] == c) return true;
            return false;
        }

        /// <summary>
        /// Falls back to "?" for null and to a generic player label when the character name is
        /// empty.
        /// </summary>
        private static string NameOf(Character c)
        {
            if (c == null) return "?";
            string n = c.characterName;
            if (string.IsNullOrEmpty(n)) n = "玩家";
            return n;
        }

        /// <summary>
        /// Living non-bot characters, minus the host's own character when it is spectating. The
        /// dagger, pickup and win checks all start from this list.
        /// </summary>
        private static List<Character> RealPlayers()
        {
            List<Character> list = new List<Character>();
            if (Character.AllCharacters == null) return list;
            foreach (Character c in Character.AllCharacters)
            {
                if (!IsRealPlayer(c)) continue;
                // 观战房主不参与规则
                if (HostSpectate && c == Character.localCharacter) continue;
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Finds daggers by the prefab name appearing in the spawned object's name, counting only
        /// objects currently active in the hierarchy.
        /// </summary>
        private static List<Item> WorldKnives()
        {
            List<Item> list = new List<Item>();
            if (Item.ALL_ACTIVE_ITEMS == null) return list;
            foreach (Item it in Item.ALL_ACTIVE_ITEMS)
            {
                if (it == null || it.gameObject == null) continue;
                // Daggers in an inventory can be inactive in the hierarchy and are skipped, so
                // neither destroy helper touches them.
                if (!it.gameObject.activeInHierarchy) continue;
                string n = it.gameObject.name;
                if (n != null && n.Contains("RitualDagger")) list.Add(it);
            }
            return list;
        }

        /// <summary>
        /// Destroys every visible dagger not referenced by a killer's KState, so a stray dagger is
        /// cleared before a new one is spawned.
        /// </summary>
        private static void DestroyUnownedKnives()
        {
            foreach (Item it in WorldKnives())
            {
                bool owned = false;
                foreach (KeyValuePair<Character, KState> kv in KStates)
                {
                    KState st = kv.Value;
                    if (st != null && st.knife != null && st.knife.gameObject != null
                        && st.knife.gameObject == it.gameObject) { owned = true; break; }
                }
                if (!owned && it.gameObject != null) PhotonNetwork.Destroy(it.gameObject);
            }
        }

        /// <summary>
        /// Destroys every visible dagger regardless of owner; used at round start and end.
        /// </summary>
        private static void DestroyAllKnives()
        {
            foreach (Item it in WorldKnives()) if (it.gameObject != null) PhotonNetwork.Destroy(it.gameObject);
        }

        /// <summary>
        /// Host-only per-frame entry. Sync and host tools run every frame, even outside a round.
        /// Rule logic is throttled to 0.1 s steps and runs in a set order: killer pruning, pass-out
        /// upkeep, the protection gate, daggers, pickups, summit win and killer win.
        /// </summary>
        public static void Tick()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            HostTools.Tick();
            SyncTick();
            if (!Active) return;
            if (Time.time - _lastTick < 0.1f) return;
            // Measured before _lastTick is updated. The first tick of a round can carry a large
            // delta if the previous tick was long ago.
            _tickDelta = Time.time - _lastTick;
            _lastTick = Time.time;

            // Ends immediately if no killers remain from an earlier tick, before the per-killer
            // scan.
            if (Killers.Count == 0) { EndRound("杀手全部离开，逃生者获胜！"); return; }

            // Killers are sorted three ways: gone (null, no data, dead, left or a bot), eliminated
            // but kept, or alive.
            bool anyKillerAlive = false;
            List<Character> gone = new List<Character>();
            for (int i = 0; i < Killers.Count; i++)
            {
                Character k = Killers[i];
                // A killer with null data is collected and skipped, never dereferenced further.
                if (k == null || k.data == null) { gone.Add(k); continue; }
                if (Eliminated.Contains(k)) continue;
                if (!IsRealPlayer(k)) { gone.Add(k); continue; }
                anyKillerAlive = true;
            }
            // Removal happens after the scan because Killers cannot be changed while the for loop
            // indexes it; each removal announces the remaining count.
            foreach (Character g in gone)
            {
                Killers.Remove(g); KStates.Remove(g);
                RpcAnnounce("杀手 " + NameOf(g) + " 失效，剩余杀手 " + Killers.Count + " 人");
            }
            if (Killers.Count == 0) { EndRound("杀手全部离开，逃生者获胜！"); return; }
            // If every remaining killer is in Eliminated, survivors win even though the list is
            // not empty.
            if (!anyKillerAlive) { EndRound("杀手已阵亡，逃生者获胜！"); return; }

            // Pass-out upkeep runs even during protection, so eliminated and spectating players
            // stay down from the start.
            KeepSpectating();
            // During the protection window no dagger is granted and neither win condition is
            // checked.
            if (Time.time < ProtectUntil) return;

            foreach (Character killer in Killers)
            {
                if (killer == null || killer.data == null) continue;
                KState st;
                // Creates a KState for a killer that lacks one, so the two dagger steps below
                // always get a non-null state.
                if (!KStates.TryGetValue(killer, out st)) { st = new KState(); KStates[killer] = st; }
                // Grant runs before handling in the same tick, so a freshly spawned dagger is seen
                // by HandleKnife at once but not picked up until grantNextAt.
                TryGrantKnife(killer, st);
                HandleKnife(killer, st);
                // Too many recalls end the round here, which clears Killers mid-loop.
                if (!Active) return;
            }

            TryMysteryPickups();
            // Summit win is checked before killer win, so if both apply in one tick the survivors
            // win.
            CheckSummitWin();
            CheckKillerWin();
        }

        /// <summary>
        /// Resends the pass-out RPC to anyone in PassOutSet who is not fully passed out, at most
        /// once every 2 s per character. The set is copied first.
        /// </summary>
        private static void KeepSpectating()
        {
            List<Character> arr = new List<Character>(PassOutSet);
            foreach (Character c in arr)
            {
                if (c == null || c.data == null) continue;
                float until;
                // A character without a retry time is treated as due now.
                if (!PassOutRetry.TryGetValue(c, out until)) until = 0f;
                if (!c.data.fullyPassedOut && Time.time >= until)
                {
                    PhotonView pv = c.GetComponent<PhotonView>();
                    if (pv != null) pv.RPC("RPCA_PassOut", RpcTarget.All);
                    PassOutRetry[c] = Time.time + 2f;
                }
            }
        }

        /// <summary>
        /// Spawns a new dagger only when the killer has none out and the wait set by grantNextAt is
        /// over. A Returning state whose wait has ended is reset to None and its retry count
        /// cleared before spawning.
        /// </summary>
        private static void TryGrantKnife(Character killer, KState ks)
        {
            if (ks.phase == KSPhase.Spawned || ks.phase == KSPhase.HeldByMe) return;
            if (ks.phase == KSPhase.InFlight) return;
            if (ks.phase == KSPhase.None && Time.time < ks.grantNextAt) return;
            if (ks.phase == KSPhase.Returning && Time.time < ks.grantNextAt) return;
            if (ks.phase == KSPhase.Returning) { ks.phase = KSPhase.None; ks.grantTries = 0; }

            // Clears any unowned dagger before spawning, so each killer has at most one tracked
            // dagger in the world.
            DestroyUnownedKnives();
            // Spawns the dagger 1.2 units above the killer; HandleKnife then has the killer
            // interact with it to pick it up.
            GameObject go = PhotonNetwork.Instantiate(KNIFE_PREFAB, killer.transform.position + Vector3.up * 1.2f, Quaternion.identity, 0);
            // A failed spawn retries every 0.6 s. Past 8 failures only the status text changes,
            // and retries continue.
            if (go == null) { ks.grantNextAt = Time.time + 0.6f; ks.grantTries++; if (ks.grantTries > 8) Status = "发刀失败（多次重试）"; return; }
            Item item = go.GetComponent<Item>();
            // A spawned object without an Item component is destroyed and retried after 0.6 s.
            if (item == null) { PhotonNetwork.Destroy(go); ks.grantNextAt = Time.time + 0.6f; return; }
            ks.knife = item;
            ks.phase = KSPhase.Spawned;
            // Sets a 0.4 s delay before the first pickup attempt; the grant retry count starts
            // from zero for the pickup phase.
            ks.grantNextAt = Time.time + 0.4f;
            ks.grantTries = 0;
        }

        /// <summary>
        /// Advances a killer's dagger through its phases. Spawned waits for pickup. HeldByMe is
        /// entered when the dagger object goes inactive, and InFlight when it becomes active again.
        /// A hit, a timeout or too many retries recalls the dagger.
        /// </summary>
        private static void HandleKnife(Character killer, KState ks)
        {
            // No dagger is out while None or Returning; TryGrantKnife brings the next one.
            if (ks.phase == KSPhase.None || ks.phase == KSPhase.Returning) return;
            Item item = ks.knife;
            // If the tracked dagger object is gone, the state drops to None and a new grant is
            // allowed no sooner than 0.6 s later.
            if (item == null || item.gameObject == null) { ks.knife = null; ks.phase = KSPhase.None; ks.grantNextAt = Mathf.Max(ks.grantNextAt, Time.time + 0.6f); return; }
            // Activity in the hierarchy is the only signal read here: inactive counts as held and
            // active as lying in the world or flying.
            bool active = item.gameObject.activeInHierarchy;

            if (ks.phase == KSPhase.Spawned)
            {
                if (active)
                {
                    if (Time.time >= ks.grantNextAt && killer.data != null)
                    {
                        // Interaction exceptions are logged and do not stop the tick; the attempt
                        // is repeated every 0.6 s.
                        try { item.Interact(killer); }
                        catch (System.Exception ex) { RunPlugin.LogWarn("Interact fail: " + ex.Message); }
                        ks.grantNextAt = Time.time + 0.6f;
                        ks.grantTries++;
                        // Example: with a 0.6 s interval, nine failed pickups take about 5.4 s
                        // before the dagger is recalled and reissued.
                        if (ks.grantTries > 8) ReturnKnife(killer, ks, 0.6f, "拾取超时，回收重发");
                    }
                }
                else
                {
                    ks.phase = KSPhase.HeldByMe;
                    ks.heldSince = Time.time;
                }
            }
            else if (ks.phase == KSPhase.HeldByMe)
            {
                // The dagger reappearing in the world after being held counts as a throw, and its
                // flight timer and starting position are recorded.
                if (active)
                {
                    ks.phase = KSPhase.InFlight;
                    ks.flightStart = Time.time;
                    ks.lastPos = item.transform.position;
                }
                else if (ks.heldSince <= 0f)
                {
                    ks.heldSince = Time.time;
                }
                else if (Time.time - ks.heldSince > 25f)
                {
                    ReturnKnife(killer, ks, 0.6f, "刀长时间未使用，回收重发");
                }
            }
            else if (ks.phase == KSPhase.InFlight)
            {
                // If the dagger goes inactive again mid-flight it was caught or picked up, so the
                // state returns to held and the idle timer restarts.
                if (!active) { ks.phase = KSPhase.HeldByMe; ks.heldSince = Time.time; return; }
                // With the default ReturnDelay of 5, a throw that hits no one for over 5 s is
                // destroyed and reissued after 0.6 s.
                if (Time.time - ks.flightStart > ReturnDelay) { ReturnKnife(killer, ks, 0.6f, "落空 " + ReturnDelay + " 秒，回收重发"); return; }
                Vector3 cur = item.transform.position;
                // A zero lastPos is treated as unset, so the first check uses a zero-length
                // segment at the current position.
                Vector3 prev = ks.lastPos == Vector3.zero ? cur : ks.lastPos;
                ks.lastPos = cur;
                // Hit tests use the path covered since the last tick rather than a single point,
                // so fast throws are not missed between 0.1 s ticks.
                List<Character> targets = RealPlayers();
                for (int t = 0; t < targets.Count; t++)
                {
                    Character target = targets[t];
                    // Other killers, eliminated players and passed-out characters, including the
                    // spectating host, are never targets.
                    if (target == killer) continue;
                    if (IsKiller(target)) continue;
                    if (Eliminated.Contains(target)) continue;
                    if (PassOutSet.Contains(target)) continue;
                    // Measures from 0.9 units above the target's origin, roughly body height,
                    // instead of from the feet.
                    Vector3 tp = target.transform.position + Vector3.up * 0.9f;
                    if (DistToSegment(tp, prev, cur) <= HitRadius)
                    {
                        // Only the first target found in list order is eliminated per throw,
                        // because the loop breaks after one hit.
                        Eliminate(target);
                        // A hit recalls the dagger with a longer 1.2 s wait before it is reissued.
                        ReturnKnife(killer, ks, 1.2f, "命中 " + NameOf(target) + "，刀回收");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Distance from p to the segment a–b: p is projected onto the line, the parameter is
        /// clamped to 0..1, and the distance to that point is returned. Example: a=(0,0,0),
        /// b=(4,0,0), p=(2,3,0) gives t=0.5 and 3; p=(6,0,0) gives t=1.5, clamped to 1, and 2.
        /// </summary>
        private static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // Segments shorter than about 0.01 units are treated as the point a, which avoids
            // dividing by a near-zero length.
            if (len2 < 0.0001f) return Vector3.Distance(p, a);
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Destroys the killer's dagger, if any, and puts the state in Returning with a wait before
        /// TryGrantKnife may spawn another.
        /// </summary>
        private static void ReturnKnife(Character killer, KState ks, float delay, string why)
        {
            if (ks.knife != null && ks.knife.gameObject != null) PhotonNetwork.Destroy(ks.knife.gameObject);
            ks.knife = null;
            ks.phase = KSPhase.Returning;
            ks.grantNextAt = Time.time + delay;
            // The recall count is never reset within a round; a new KState is made for each killer
            // only at round start.
            ks.regrants++;
            if (why != null && why != "") RpcAnnounce(why);
            // More than 30 recalls for one killer end the round; Tick checks Active after each
            // killer so it stops its loop.
            if (ks.regrants > 30) { EndRound("发刀异常，回合强制结束"); return; }
        }

        /// <summary>
        /// Marks a player as out. A repeat call for the same character does nothing. Otherwise the
        /// player is passed out on every client, the status is set and the elimination is
        /// announced.
        /// </summary>
        public static void Eliminate(Character c)
        {
            if (c == null || c.data == null) return;
            if (Eliminated.Contains(c)) return;
            Eliminated.Add(c);
            PassOutSet.Add(c);
            // The first pass-out resend is allowed 0.5 s later, if KeepSpectating finds the player
            // not yet fully passed out.
            PassOutRetry[c] = Time.time + 0.5f;
            PhotonView pv = c.GetComponent<PhotonView>();
            if (pv != null) pv.RPC("RPCA_PassOut", RpcTarget.All);
            Status = NameOf(c) + " 被飞刀淘汰，进入观战模式！";
            RpcAnnounce(NameOf(c) + " 被飞刀淘汰！");
        }

        /// <summary>
        /// Host-only round setup. It needs at least two real players, picks the killers and resets
        /// all per-round state. It then spawns pickups, locates the summit, broadcasts the start
        /// and, if spectating, passes out the host.
        /// </summary>
        public static void StartRound()
        {
            if (Active) { Status = "回合已在进行中"; return; }
            if (!PhotonNetwork.IsMasterClient) { Status = "只有房主能开始"; return; }
            List<Character> reals = RealPlayers();
            if (reals.Count < 2) { Status = "玩家不足 2 人，无法开始"; return; }
            // At least one survivor must remain, so 2 players allow 1 killer and 3 or more allow
            // up to 2.
            int maxKillers = Mathf.Min(2, reals.Count - 1);
            int count = KillerCountSetting;
            // Automatic count example: 5 players give 1 killer and 8 give 2. A manual 2 with only
            // 2 players is clamped down to 1.
            if (count <= 0) count = reals.Count >= 8 ? 2 : 1;
            if (count > maxKillers) count = maxKillers;
            if (count < 1) count = 1;
            List<Character> shuffled = new List<Character>(reals);
            // Fisher–Yates shuffle: each position i from the end swaps with a random index in
            // 0..i, giving every order equal chance.
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                Character tmp = shuffled[i];
                shuffled[i] = shuffled[j];
                shuffled[j] = tmp;
            }
            Killers.Clear();
            // A designated killer who is dead, has left or is the spectating host is not in the
            // list, and the draw falls back to fully random.
            if (DesignatedKiller != null && shuffled.Contains(DesignatedKiller))
            {
                Killers.Add(DesignatedKiller);
                // The designated killer goes first, and the rest are filled from the shuffled
                // order, skipping that character.
                for (int i = 0; i < shuffled.Count && Killers.Count < count; i++)
                    if (shuffled[i] != DesignatedKiller) Killers.Add(shuffled[i]);
            }
            else
            {
                for (int i = 0; i < count; i++) Killers.Add(shuffled[i]);
            }
            KStates.Clear();
            foreach (Character k in Killers) KStates[k] = new KState();
            Eliminated.Clear(); PassOutSet.Clear(); PassOutRetry.Clear(); SummitDwell.Clear();
            // Old daggers and pickups are removed before the new round's state is set, so none
            // carry over.
            DestroyAllKnives(); CleanupDrops();
            Active = true; ActiveSync = true;
            ProtectUntil = Time.time + ProtectSeconds;
            Status = "回合开始：保护期 " + ProtectSeconds + " 秒";
            SpawnDrops();
            AutoSummit();
            string list = "";
            for (int i = 0; i < Killers.Count; i++) { if (i > 0) list += ","; list += NameOf(Killers[i]); }
            // The killer list is sent as comma-joined names, matching the split OnRunStart does on
            // commas.
            RpcStart(list);
            // 房主观战：自动进入观战（可切任意玩家视角）
            if (HostSpectate && Character.localCharacter != null)
            {
                // The host is passed out like an eliminated player but not added to Eliminated, so
                // it never counts toward either win.
                PassOutSet.Add(Character.localCharacter);
                PassOutRetry[Character.localCharacter] = Time.time + 0.5f;
                PhotonView pv = Character.localCharacter.GetComponent<PhotonView>();
                if (pv != null) pv.RPC("RPCA_PassOut", RpcTarget.All);
                Status = "房主观战中（可按游戏观战键切换任意玩家视角）";
            }
        }

        /// <summary>
        /// Ends the round if either flag is set. Everyone in PassOutSet is revived on all clients,
        /// daggers and pickups are destroyed, all round state is cleared and the end message is
        /// broadcast.
        /// </summary>
        public static void EndRound(string reason)
        {
            if (!Active && !ActiveSync) return;
            // Iterates a copy because PassOutSet is cleared later in this method.
            List<Character> stuck = new List<Character>(PassOutSet);
            foreach (Character c in stuck)
            {
                if (c == null || c.data == null) continue;
                PhotonView pv = c.GetComponent<PhotonView>();
                if (pv != null) pv.RPC("RPCA_UnPassOut", RpcTarget.All);
            }
            DestroyAllKnives(); CleanupDrops();
            KStates.Clear(); Killers.Clear(); Eliminated.Clear(); PassOutSet.Clear(); PassOutRetry.Clear(); SummitDwell.Clear();
            Active = false; ActiveSync = false;
            // A null reason becomes the generic end text for both the status and the RPC.
            string msg = reason == null ? "回合结束" : reason;
            Status = msg;
            RpcEnd(msg);
        }

        /// <summary>
        /// Scatters pickups uniformly inside a 45-unit circle around the world origin at height 1;
        /// failed spawns are skipped, so fewer may exist.
        /// </summary>
        private static void SpawnDrops()
        {
            for (int i = 0; i < MysteryDropCount; i++)
            {
                Vector2 r = Random.insideUnitCircle * 45f;
                Vector3 pos = new Vector3(r.x, 1f, r.y);
                GameObject go = PhotonNetwork.Instantiate("0_Items/Stone", pos, Quaternion.identity, 0);
                if (go != null) _drops.Add(go);
            }
        }

        private static void CleanupDrops()
        {
            // Entries already destroyed are skipped; the list is emptied either way.
            for (int i = 0; i < _drops.Count; i++) if (_drops[i] != null) PhotonNetwork.Destroy(_drops[i]);
            _drops.Clear();
        }

        /// <summary>
        /// Checks every pickup against every non-eliminated real player, killers included. The
        /// first player within CurseRadius consumes it and triggers a random effect.
        /// </summary>
        private static void TryMysteryPickups()
        {
            List<Character> survivors = RealPlayers();
            List<GameObject> removed = new List<GameObject>();
            foreach (GameObject d in _drops)
            {
                // Destroyed pickups are queued for removal, which is applied after the loop
                // because _drops cannot change while foreach runs over it.
                if (d == null) { removed.Add(d); continue; }
                for (int i = 0; i < survivors.Count; i++)
                {
                    Character s = survivors[i];
                    if (s == null || s.data == null) continue;
                    if (Eliminated.Contains(s) || PassOutSet.Contains(s)) continue;
                    if (Vector3.Distance(d.transform.position, s.transform.position) <= CurseRadius)
                    {
                        PhotonNetwork.Destroy(d);
                        removed.Add(d);
                        MysteryTrigger(s);
                        // One pickup triggers for at most one player, then the next pickup is
                        // checked.
                        break;
                    }
                }
            }
            foreach (GameObject r in removed) _drops.Remove(r);
        }

        /// <summary>
        /// Rolls the effect and its target separately: 50% buff or curse, then, if killers exist,
        /// 50% a random killer or the player who touched it. With killers present each of the four
        /// outcomes has a 25% chance.
        /// </summary>
        private static void MysteryTrigger(Character picker)
        {
            if (picker == null) return;
            bool positive = Random.value < 0.5f;
            Character target;
            if (Killers.Count > 0 && Random.value < 0.5f)
                target = Killers[Random.Range(0, Killers.Count)];
            else
                target = picker;
            if (target == null) target = picker; // 杀手为 null 时兜底给触发者
            string trigger = NameOf(picker) + " 触发神秘道具：";
            if (positive)
            {
                GrantPositiveBuff(target);
                Status = trigger + "正面增益 → " + NameOf(target);
                RpcAnnounce(NameOf(picker) + " 触发神秘道具：正面增益 → " + NameOf(target) + "！");
            }
            else
            {
                Curse(target);
                Status = trigger + "负面诅咒 → " + NameOf(target);
                RpcAnnounce(NameOf(picker) + " 触发神秘道具：负面诅咒 → " + NameOf(target) + "！");
            }
        }

        /// <summary>
        /// Spawns a random buff item above the target and has the target interact with it at once.
        /// If the spawn returns null, nothing is applied.
        /// </summary>
        private static void GrantPositiveBuff(Character target)
        {
            if (target == null || target.data == null) return;
            string item = _buffPrefabs[Random.Range(0, _buffPrefabs.Length)];
            Vector3 pos = target.transform.position + Vector3.up * 1.2f;
            GameObject go = PhotonNetwork.Instantiate("0_Items/" + item, pos, Quaternion.identity, 0);
            if (go == null) return;
            Item it = go.GetComponent<Item>();
            if (it != null)
            {
                try { it.Interact(target); }
                catch (System.Exception ex) { RunPlugin.LogWarn("buff Interact fail: " + ex.Message); }
            }
        }

        private static void Curse(Character target)
        {
            if (target == null || target.data == null) return;
            // One entry per affliction status, the same length as StatusNames. Only the three set
            // entries are non-zero.
            float[] statuses = new float[StatusNames.Length];
            statuses[(int)CharacterAfflictions.STATUSTYPE.Drowsy] = 0.8f;
            statuses[(int)CharacterAfflictions.STATUSTYPE.Cold] = 0.7f;
            statuses[(int)CharacterAfflictions.STATUSTYPE.Poison] = 0.5f;
            // The status array is sent to all clients through the target's own view; the three
            // non-zero entries are added as the named afflictions.
            PhotonView pv = target.GetComponent<PhotonView>();
            if (pv != null) pv.RPC("RPC_ApplyStatusesFromFloatArray", RpcTarget.All, statuses);
        }

        /// <summary>
        /// Adds this tick's elapsed time to each eligible survivor's dwell while inside
        /// SummitRadius and resets it to zero outside. The first survivor to reach SummitHoldTime
        /// ends the round as a win.
        /// </summary>
        private static void CheckSummitWin()
        {
            if (!SummitSet) return;
            List<Character> survivors = RealPlayers();
            for (int i = 0; i < survivors.Count; i++)
            {
                Character s = survivors[i];
                if (IsKiller(s)) continue;
                if (Eliminated.Contains(s)) continue;
                if (PassOutSet.Contains(s)) continue;
                float t;
                if (!SummitDwell.TryGetValue(s, out t)) t = 0f;
                // With ticks of about 0.1 s and a 3 s hold, a survivor needs about 30 consecutive
                // ticks inside the radius.
                if (Vector3.Distance(s.transform.position, SummitPos) <= SummitRadius) t += _tickDelta; else t = 0f;
                SummitDwell[s] = t;
                if (t >= SummitHoldTime)
                {
                    EndRound("逃生者获胜！" + NameOf(s) + " 登顶成功！");
                    return;
                }
            }
        }

        /// <summary>
        /// Killers win once no real player remains who is neither a killer nor eliminated nor
        /// passed out; this also fires if all survivors have left.
        /// </summary>
        private static void CheckKillerWin()
        {
            List<Character> survivors = RealPlayers();
            bool any = false;
            for (int i = 0; i < survivors.Count; i++)
            {
                Character s = survivors[i];
                if (IsKiller(s)) continue;
                if (Eliminated.Contains(s)) continue;
                if (PassOutSet.Contains(s)) continue;
                any = true; break;
            }
            if (!any) EndRound("杀手获胜！全部逃生者已被淘汰！");
        }

        /// <summary>
        /// Keeps a manual summit as is; otherwise it picks the campfire with the greatest height.
        /// If no campfire exists, summit wins are disabled until one is set.
        /// </summary>
        public static void AutoSummit()
        {
            if (SummitManual) { SummitSet = true; return; }
            Campfire[] fires = Object.FindObjectsOfType<Campfire>();
            if (fires == null || fires.Length == 0) { SummitSet = false; return; }
            Campfire best = fires[0];
            // Ties keep the earlier campfire, because only a strictly higher y replaces the best
            // one.
            for (int i = 1; i < fires.Length; i++) if (fires[i].transform.position.y > best.transform.position.y) best = fires[i];
            SummitPos = best.transform.position;
            SummitSet = true;
        }

        /// <summary>
        /// Sets the summit to the local character's current position and marks it manual, so later
        /// AutoSummit calls keep it.
        /// </summary>
        public static void MarkSummitHere()
        {
            if (Character.localCharacter == null) return;
            SummitPos = Character.localCharacter.transform.position;
            SummitSet = true;
            SummitManual = true;
            Status = "山顶已标记为当前位置";
        }

        /// <summary>
        /// Draws the tab row for this client's role, then the page for Tab. Any index without its
        /// own case, including 0, shows the main page.
        /// </summary>
        public static void DrawPanel()
        {
            bool host = PhotonNetwork.IsMasterClient;
            string[] tabs = host ? HostTabs : ClientTabs;
            int[] pages = host ? HostPages : ClientPages;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < tabs.Length; i++) TabButton(pages[i], tabs[i]);
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
            switch (Tab)
            {
                case 1: PagePlayers(); break;
                case 2: PageRules(); break;
                case 3: PageField(); break;
                case 4: PageFunc(); break;
                case 5: PageNet(); break;
                case 6: PageAbout(); break;
                default: PageMain(); break;
            }
        }

#region ==================== 控件 ====================

        private static void TabButton(int page, string label)
        {
            // Shows the highlighted style for the current page; clicking sets Tab, which takes
            // effect on the next draw.
            if (GUILayout.Button(label, Tab == page ? UI.TabOn : UI.TabOff, GUILayout.Height(30f))) Tab = page;
        }
#endregion

#region ==================== 页面 ====================

        /// <summary>
        /// Main page with three cards: role and round status with a protection countdown bar, host
        /// round controls or a waiting note, and a summary of killers, player count and summit.
        /// </summary>
        private static void PageMain()
        {
            bool host = PhotonNetwork.IsMasterClient;

            // 状态卡：状态线 + 细进度条
            GUILayout.BeginVertical(UI.Card);
            GUILayout.BeginHorizontal();
            GUILayout.Label(host ? "房主端" : "玩家端", UI.Small, GUILayout.Width(48f));
            GUILayout.Label(host ? "可调整规则、开启功能" : "只读：仅可查看信息", UI.Small);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            Color prev = GUI.color;
            // Bar colour: Ok when no round is active, Warn during protection and Danger once
            // killers may act.
            GUI.color = (!Active) ? UI.Ok : (ProtectUntil > Time.time ? UI.Warn : UI.Danger);
            GUI.DrawTexture(GUILayoutUtility.GetRect(4f, 42f, GUILayout.Width(4f)), UI.WhiteTex);
            GUI.color = prev;
            GUILayout.Space(12f);
            GUILayout.BeginVertical();
            GUILayout.Label(Status, UI.Status);
            // Rounded up, so 0.2 s left shows as 1 second.
            int remain = Mathf.CeilToInt(ProtectUntil - Time.time);
            if (Active) GUILayout.Label(remain > 0 ? "保护期\u3000剩 " + remain + " 秒，杀手暂不可行动" : "保护期已结束\u3000杀手可以出击", UI.Small);
            else GUILayout.Label(host ? "未开赛，可先指定杀手" : "等待房主开赛", UI.Small);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            if (Active)
            {
                GUILayout.Space(10f);
                // Fraction of protection left. Example: 12 s left of 30 gives 0.4, so 40% of the
                // bar is filled. The divisor is floored at 1.
                float p = Mathf.Clamp01((ProtectUntil - Time.time) / Mathf.Max(1f, ProtectSeconds));
                Rect t = GUILayoutUtility.GetRect(1f, 3f, GUILayout.ExpandWidth(true));
                GUI.DrawTexture(t, UI.TrackTex);
                if (p > 0f) GUI.DrawTexture(new Rect(t.x, t.y, t.width * p, t.height), UI.AccentTex);
            }
            GUILayout.EndVertical();

            // 回合
            GUILayout.BeginVertical(UI.Card);
            GUILayout.Label("本回合", UI.SectionTitle);
            GUILayout.Space(4f);
            if (host)
            {
                if (!Active)
                {
                    if (GUILayout.Button(DesignatedKiller != null ? "开始回合（已指定杀手）" : "开始回合（随机抽取杀手）", UI.BtnPrimary, GUILayout.Height(46f))) StartRound();
                    // 身份切换（开赛前）
                    GUILayout.Space(10f);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("房主身份", UI.Label, GUILayout.Width(64f));
                    GUILayout.Label(HostSpectate ? "观战" : "游玩", UI.Label);
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button(HostSpectate ? "改为游玩" : "改为观战", UI.Btn, GUILayout.Width(96f), GUILayout.Height(30f)))
                    {
                        HostSpectate = !HostSpectate;
                        // Leaving spectate mode calls RestoreSandbox on the host tools.
                        if (!HostSpectate) HostTools.RestoreSandbox();
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.Label(HostSpectate ? "观战房主可用飞天/加速/传送" : "游玩中不能开启飞天/加速/传送", UI.Small);
                    GUILayout.Space(8f);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("杀手数量", UI.Label, GUILayout.Width(64f));
                    GUILayout.FlexibleSpace();
                    // The minus button switches between 1 and automatic: any set count goes to 0,
                    // and 0 goes to 1.
                    if (GUILayout.Button("−", UI.Btn, GUILayout.Width(26f), GUILayout.Height(26f))) KillerCountSetting = (KillerCountSetting > 0) ? 0 : 1;
                    GUILayout.Label(KillerCountSetting == 0 ? "自动" : KillerCountSetting.ToString(), UI.Value, GUILayout.Width(46f));
                    // The plus button cycles automatic → 1 → 2 → automatic.
                    if (GUILayout.Button("+", UI.Btn, GUILayout.Width(26f), GUILayout.Height(26f))) KillerCountSetting = KillerCountSetting >= 2 ? 0 : (KillerCountSetting == 0 ? 1 : 2);
                    GUILayout.EndHorizontal();
                    GUILayout.Label("自动　7 人以下 1 名，8 人以上 2 名", UI.Small);
                }
                else
                {
                    // Ends the round through the same path as a win, including un-passing everyone
                    // and broadcasting the message.
                    if (GUILayout.Button("结束本回合", UI.BtnDanger, GUILayout.Height(36f))) EndRound("回合已结束");
                }
            }
            else
            {
                GUILayout.Label(Active ? "回合进行中" : "等待房主开赛", UI.Small);
            }
            GUILayout.EndVertical();

            // 概览
            GUILayout.BeginVertical(UI.Card);
            GUILayout.Label("概览", UI.SectionTitle);
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("杀手", UI.Label, GUILayout.Width(64f));
            GUI.color = (KillerNames == "") ? UI.Text3 : UI.Danger;
            GUILayout.Label(KillerNames == "" ? "未抽取" : KillerNames.Replace(',', '、'), UI.Label);
            GUI.color = Color.white;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("玩家", UI.Label, GUILayout.Width(64f));
            // The host counts live real players and clients count synced rows, which include dead
            // non-bot characters.
            GUILayout.Label((host ? RealPlayers().Count : ClientRows.Count) + " 人", UI.Label);
            GUILayout.FlexibleSpace();
            // Counts real players, killers included, who are neither eliminated nor passed out.
            GUILayout.Label(host ? "存活 " + AliveSurvivors() : "", UI.Small);
            GUILayout.EndHorizontal();
            if (host)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("山顶", UI.Label, GUILayout.Width(64f));
                GUILayout.Label(SummitSet ? (SummitManual ? "已设定（手动）" : "已设定（最高篝火）") : "未设定", SummitSet ? UI.Label : UI.Small);
                GUILayout.EndHorizontal();
            }
            if (host)
            {
                GUILayout.Space(10f);
                UI.Line();
                GUILayout.Space(8f);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("查看玩家", UI.Btn, GUILayout.Height(30f))) Tab = 1;
                if (GUILayout.Button("调整规则", UI.Btn, GUILayout.Height(30f))) Tab = 2;
                if (GUILayout.Button("房主功能", UI.Btn, GUILayout.Height(30f))) Tab = 4;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Counts the same players RealPlayers returns, killers included, minus anyone eliminated
        /// or passed out.
        /// </summary>
        private static int AliveSurvivors()
        {
            int n = 0;
            foreach (Character c in RealPlayers()) if (!Eliminated.Contains(c) && !PassOutSet.Contains(c)) n++;
            return n;
        }

        /// <summary>
        /// Host view lists live non-bot characters, dead ones included, each with a designate
        /// button before the round. Clients list the synced rows or an empty notice.
        /// </summary>
        private static void PagePlayers()
        {
            bool host = PhotonNetwork.IsMasterClient;
            int count = host ? RealPlayers().Count : ClientRows.Count;
            GUILayout.BeginHorizontal();
            GUILayout.Label("玩家名单", UI.SectionTitle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(count + " 人", UI.Small);
            GUILayout.EndHorizontal();
            GUILayout.Label(host ? "点“指定”可钦定下一局的杀手" : "只读：体力与负面状态由房主同步", UI.Small);
            GUILayout.Space(6f);
            _playersScroll = GUILayout.BeginScrollView(_playersScroll);
            if (host)
            {
                List<Character> list = Character.AllCharacters;
                if (list != null)
                {
                    foreach (Character c in list)
                    {
                        if (c == null || c.data == null) continue;
                        if (Character.AllBotCharacters != null && Character.AllBotCharacters.Contains(c)) continue;
                        // The spectating host's own character is hidden, matching its exclusion
                        // from RealPlayers.
                        if (HostSpectate && c == Character.localCharacter) continue;
                        PlayerRowLive(c, host);
                    }
                }
            }
            else
            {
                for (int i = 0; i < ClientRows.Count; i++)
                {
                    ClientRow r = ClientRows[i];
                    PlayerRowSynced(r, host);
                }
                if (ClientRows.Count == 0) GUILayout.Label("暂无玩家", UI.Small);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Builds one live card for the host. Stamina is computed the way SyncTick does it, and the
        /// tag is killer, out or survivor in that priority.
        /// </summary>
        private static void PlayerRowLive(Character c, bool master)
        {
            bool isMe = c == Character.localCharacter;
            float mx = 1f;
            try { mx = Mathf.Max(1f, c.data.TotalStamina); } catch { mx = 1f; }
            float pct = Mathf.Clamp01(c.data.currentStamina / mx);
            string tag; Color tc;
            if (IsKiller(c)) { tag = "杀手"; tc = UI.Danger; }
            else if (Eliminated.Contains(c) || PassOutSet.Contains(c)) { tag = "已淘汰"; tc = UI.Text3; }
            else { tag = "逃生者"; tc = UI.Text2; }
            DrawPlayerCard(isMe, NameOf(c), pct, StatusText(c), tag, tc);
            if (master && !Active)
            {
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                bool d = (DesignatedKiller == c);
                // Clicking on the currently designated player clears the choice; clicking another
                // player replaces it.
                if (GUILayout.Button(d ? "取消指定" : "指定为杀手", d ? UI.TabOn : UI.Btn, GUILayout.Width(96f), GUILayout.Height(24f))) DesignatedKiller = d ? null : c;
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Builds one card from a synced row; the killer tag takes priority over the eliminated
        /// tag.
        /// </summary>
        private static void PlayerRowSynced(ClientRow r, bool master)
        {
            string tag; Color tc;
            if (r.killer) { tag = "杀手"; tc = UI.Danger; }
            else if (r.elim) { tag = "已淘汰"; tc = UI.Text3; }
            else { tag = "逃生者"; tc = UI.Text2; }
            DrawPlayerCard(r.me, r.name, r.stamina, r.status, tag, tc);
        }

        /// <summary>
        /// Draws a name line with a role tag, then a 110-pixel stamina bar with its percentage and
        /// the status summary. The local player is highlighted and marked with a dot.
        /// </summary>
        private static void DrawPlayerCard(bool isMe, string name, float pct, string status, string tag, Color tagColor)
        {
            GUILayout.BeginVertical(UI.Card);
            GUILayout.BeginHorizontal();
            GUI.color = isMe ? UI.Accent : UI.Text;
            GUILayout.Label((isMe ? "● " : "　") + name, UI.Name);
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();
            GUI.color = tagColor;
            GUILayout.Label(tag, UI.TagCell, GUILayout.Width(56f));
            GUI.color = Color.white;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("体力", UI.Small, GUILayout.Width(30f));
            Rect r = GUILayoutUtility.GetRect(110f, 8f, GUILayout.Width(110f), GUILayout.Height(8f));
            GUI.DrawTexture(r, UI.TrackTex);
            if (pct > 0f)
            {
                Color prev = GUI.color;
                // Bar colour thresholds: above 0.5 Ok, above 0.2 Warn, else Danger. For example,
                // 0.35 draws in Warn.
                GUI.color = pct > 0.5f ? UI.Ok : (pct > 0.2f ? UI.Warn : UI.Danger);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(pct), r.height), UI.WhiteTex);
                GUI.color = prev;
            }
            GUILayout.Label(Mathf.RoundToInt(pct * 100f) + "%", UI.Small, GUILayout.Width(42f));
            GUILayout.FlexibleSpace();
            GUILayout.Label(status, UI.Small);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Summarises afflictions by index against StatusNames. Values under 0.05 are skipped. At
        /// most three entries are shown, and an ellipsis is appended when a fourth exists.
        /// </summary>
        private static string StatusText(Character c)
        {
            if (c == null || c.refs == null || c.refs.afflictions == null) return "状态正常";
            float[] arr = c.refs.afflictions.currentStatuses;
            if (arr == null) return "状态正常";
            string info = "";
            int shown = 0;
            for (int i = 0; i < arr.Length && i < StatusNames.Length; i++)
            {
                // Example: values 0.3 at index 0 and 0.6 at index 2 yield the first and third
                // names with 30% and 60%, joined by a dot separator.
                if (arr[i] < 0.05f) continue;
                if (shown >= 3) { info += " …"; break; }
                if (shown > 0) info += " · ";
                info += StatusNames[i] + " " + Mathf.RoundToInt(arr[i] * 100f) + "%";
                shown++;
            }
            return shown == 0 ? "状态正常" : info;
        }

        /// <summary>
        /// Host rule knobs, each stepped and clamped in place through ref, followed by a card of
        /// fixed rule text.
        /// </summary>
        private static void PageRules()
        {
            GUILayout.Label("可调规则", UI.SectionTitle);
            GUILayout.Space(6f);
            GUILayout.BeginVertical(UI.Card);
            // Example: HitRadius 6 plus one step stays 6, since the maximum is 6.
            KnobRow("飞刀命中半径", ref HitRadius, 1f, 0.5f, 6f);
            KnobRow("落空回收秒数", ref ReturnDelay, 1f, 1f, 10f);
            KnobRow("山顶判定半径", ref SummitRadius, 1f, 1f, 12f);
            KnobRow("山顶停留秒数", ref SummitHoldTime, 1f, 1f, 10f);
            KnobRow("神秘道具数量", ref MysteryDropCount, 1, 1, 20);
            KnobRow("道具触发半径", ref CurseRadius, 0.5f, 0.5f, 5f);
            GUILayout.EndVertical();
            GUILayout.BeginVertical(UI.Card);
            GUILayout.Label("不可修改", UI.SectionTitle);
            GUILayout.Space(4f);
            GUILayout.Label("30 秒保护期", UI.Label);
            GUILayout.Label("角色随机或房主指定，开赛后锁定", UI.Label);
            GUILayout.Label("单刀制，任何时刻只存在一把", UI.Label);
            GUILayout.Label("投掷命中直接淘汰", UI.Label);
            GUILayout.Label("开赛与结果全员可见", UI.Label);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Summit controls: mark the current position, or return to automatic and look for the
        /// highest campfire, reporting whether one was found.
        /// </summary>
        private static void PageField()
        {
            GUILayout.Label("山顶设定", UI.SectionTitle);
            GUILayout.Space(6f);
            GUILayout.BeginVertical(UI.Card);
            GUILayout.Label("逃生者在山顶范围内停留到计时结束即获胜。", UI.Notice);
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("标记当前位置", UI.Btn, GUILayout.Height(34f))) MarkSummitHere();
            if (GUILayout.Button("用最高篝火", UI.Btn, GUILayout.Height(34f)))
            {
                SummitManual = false; AutoSummit();
                Status = SummitSet ? "山顶为最高篝火" : "未找到篝火";
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
            UI.Line();
            GUILayout.Space(8f);
            GUILayout.Label(SummitSet ? ("当前山顶　" + SummitPos.ToString("F1") + (SummitManual ? "（手动标记）" : "（最高篝火）")) : "尚未设定　逃生者暂时无法靠登顶获胜", UI.Label);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Host-only tools page. Self-buffs are disabled while playing in an active round. Sandbox
        /// tools show only when HostTools reports them available.
        /// </summary>
        private static void PageFunc()
        {
            GUILayout.Label("房主功能", UI.SectionTitle);
            GUILayout.Space(6f);
            if (!PhotonNetwork.IsMasterClient)
            {
                GUILayout.BeginVertical(UI.Card);
                GUILayout.Label("只有房主客户端能使用功能页。", UI.Notice);
                GUILayout.EndVertical();
                return;
            }
            GUILayout.Label("自身增强", UI.SectionTitle);
            GUILayout.Space(6f);
            GUILayout.BeginVertical(UI.Card);
            bool limit = Active && !HostSpectate;
            GUILayout.Label(limit ? "本局已开始且你以玩家身份参战，自身增强已自动关闭并锁定，结束后再开" : (Active ? "本局进行中：以观战身份可继续使用" : "对本机角色即时生效（未开赛可用）"), UI.Small);
            GUILayout.Space(8f);
            // GUI.enabled is saved and restored so that disabling the self-buff buttons does not
            // affect controls drawn later.
            bool prevEnabled = GUI.enabled;
            GUI.enabled = !limit && prevEnabled;
            if (GUILayout.Button(HostTools.Invincible ? "无限血量　开" : "无限血量　关", HostTools.Invincible ? UI.TabOn : UI.Btn, GUILayout.Height(38f)))
            {
                HostTools.Invincible = !HostTools.Invincible;
                // Turning invincibility off also calls ClearInvincible on the host tools.
                if (!HostTools.Invincible) HostTools.ClearInvincible();
            }
            GUILayout.Label("不再受到伤害与击倒判定", UI.Small);
            GUILayout.Space(8f);
            if (GUILayout.Button(HostTools.IgnoreBuffs ? "无视负面状态　开" : "无视负面状态　关", HostTools.IgnoreBuffs ? UI.TabOn : UI.Btn, GUILayout.Height(38f))) HostTools.IgnoreBuffs = !HostTools.IgnoreBuffs;
            GUILayout.Label("每 0.5 秒清空一次负面状态（受伤/寒冷/中毒等全部 15 项）", UI.Small);
            GUI.enabled = prevEnabled;
            GUILayout.EndVertical();
            GUILayout.Space(10f);
            GUILayout.Label("沙盒工具", UI.SectionTitle);
            GUILayout.Space(6f);

            bool avail = HostTools.Available;
            GUILayout.BeginVertical(UI.Card);
            if (!avail)
            {
                GUILayout.Label("当前不可开启", UI.Label);
                GUILayout.Space(4f);
                GUILayout.Label(!PhotonNetwork.IsMasterClient ? "只有房主客户端能开启功能。" :
                    (Active ? "本局已开始，功能已锁定，结束后再开。" : "房主正在以玩家身份参与，请先在主页把身份改为“观战”。"), UI.Notice);
            }
            else
            {
                GUILayout.Label("仅在未开赛且房主观战时可用", UI.Small);
                GUILayout.Space(10f);
                if (GUILayout.Button(HostTools.Fly ? "飞天　开" : "飞天　关", HostTools.Fly ? UI.TabOn : UI.Btn, GUILayout.Height(38f))) HostTools.Fly = !HostTools.Fly;
                GUILayout.Label("WASD 平移，空格上升，Ctrl 下降", UI.Small);
                KnobRow("飞行速度", ref HostTools.FlySpeed, 1f, 2.0f, 30f);
                GUILayout.Space(8f);
                if (GUILayout.Button(HostTools.Speed ? "加速　开" : "加速　关", HostTools.Speed ? UI.TabOn : UI.Btn, GUILayout.Height(38f))) HostTools.Speed = !HostTools.Speed;
                KnobRow("移速倍率", ref HostTools.SpeedMul, 0.5f, 1.0f, 5f);
                GUILayout.Space(8f);
                if (GUILayout.Button(HostTools.InfiniteStam ? "无限体力　开" : "无限体力　关", HostTools.InfiniteStam ? UI.TabOn : UI.Btn, GUILayout.Height(38f))) HostTools.InfiniteStam = !HostTools.InfiniteStam;
                GUILayout.Space(10f);
                UI.Line();
                GUILayout.Space(8f);
                GUILayout.Label("传送", UI.Label);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("传送到准星", UI.Btn, GUILayout.Height(32f))) HostTools.TeleportToAim();
                if (GUILayout.Button("传送到下一位玩家", UI.Btn, GUILayout.Height(32f))) HostTools.TeleportToNextPlayer();
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Shows the current room's name and player count. The host gets buttons that change the
        /// maximum in steps of 2.
        /// </summary>
        private static void PageNet()
        {
            bool master = PhotonNetwork.IsMasterClient;
            GUILayout.Label("多人联机", UI.SectionTitle);
            GUILayout.Space(6f);
            GUILayout.BeginVertical(UI.Card);
            Photon.Realtime.Room r = PhotonNetwork.CurrentRoom;
            GUILayout.BeginHorizontal();
            GUILayout.Label("房间", UI.Label, GUILayout.Width(64f));
            GUILayout.Label(r != null ? r.Name : "未加入房间", UI.Label);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("人数", UI.Label, GUILayout.Width(64f));
            GUILayout.Label(r != null ? r.PlayerCount + " / " + r.MaxPlayers : "-", UI.Label);
            GUILayout.FlexibleSpace();
            GUILayout.Label(master ? "房主" : "玩家", UI.Small);
            GUILayout.EndHorizontal();
            if (master)
            {
                GUILayout.Space(10f);
                GUILayout.BeginHorizontal();
                GUILayout.Label("人数上限", UI.Label, GUILayout.Width(64f));
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("−", UI.Btn, GUILayout.Width(26f), GUILayout.Height(26f))) SetMaxPlayers(-2);
                GUILayout.Label(r != null ? r.MaxPlayers.ToString() : "-", UI.Value, GUILayout.Width(46f));
                if (GUILayout.Button("+", UI.Btn, GUILayout.Width(26f), GUILayout.Height(26f))) SetMaxPlayers(2);
                GUILayout.EndHorizontal();
                GUILayout.Label("仅房主可改，新加入的玩家按键后的上限进入", UI.Small);
            }
            else
            {
                GUILayout.Space(8f);
                GUILayout.Label("人数上限由房主设置", UI.Small);
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Host-only; changes the room's maximum by delta, clamped to 2..20. Example: 19 + 2
        /// becomes 20. Any exception from the assignment only sets a failure status.
        /// </summary>
        private static void SetMaxPlayers(int delta)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            Photon.Realtime.Room r = PhotonNetwork.CurrentRoom;
            if (r == null) return;
            int nv = Mathf.Clamp(r.MaxPlayers + delta, 2, 20);
            try { r.MaxPlayers = nv; Status = "人数上限改为 " + nv; }
            catch { Status = "人数上限修改失败"; }
        }

        /// <summary>
        /// Scrollable page showing RulesText and a fixed card about the mod's author.
        /// </summary>
        private static void PageAbout()
        {
            _aboutScroll = GUILayout.BeginScrollView(_aboutScroll);
            GUILayout.Label("玩法说明", UI.SectionTitle);
            GUILayout.Space(6f);
            GUILayout.BeginVertical(UI.Card);
            GUILayout.Label(RulesText, UI.Notice);
            GUILayout.EndVertical();
            // 作者介绍
            GUILayout.Label("关于作者", UI.SectionTitle);
            GUILayout.Space(6f);
            GUILayout.BeginVertical(UI.Card);
            GUILayout.Label("本程序由 Zelvra 打造\n如有侵权等行为请联系我删除\n反馈 Bug 等问题来抖音找我反馈吧\n作者抖音号：zelvra_demo", UI.Notice);
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// One labelled row of minus and plus buttons that change val in place by step, clamped to
        /// min..max, showing it with one decimal.
        /// </summary>
        private static void KnobRow(string label, ref float val, float step, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, UI.Label, GUILayout.Width(120f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("−", UI.Btn, GUILayout.Width(26f))) val = Mathf.Max(min, val - step);
            GUILayout.Label(val.ToString("F1"), UI.Label, GUILayout.Width(46f));
            if (GUILayout.Button("+", UI.Btn, GUILayout.Width(26f))) val = Mathf.Min(max, val + step);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Integer version of the same row, showing the value without decimals.
        /// </summary>
        private static void KnobRow(string label, ref int val, int step, int min, int max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, UI.Label, GUILayout.Width(120f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("−", UI.Btn, GUILayout.Width(26f))) val = Mathf.Max(min, val - step);
            GUILayout.Label(val.ToString(), UI.Label, GUILayout.Width(46f));
            if (GUILayout.Button("+", UI.Btn, GUILayout.Width(26f))) val = Mathf.Min(max, val + step);
            GUILayout.EndHorizontal();
        }

        #endregion

        /// <summary>
        /// One player's state as parsed from the synced string; clients' pages read these rows
        /// instead of live Character data.
        /// </summary>
        public class ClientRow
        {
            public string name = "";
            public float stamina = 0f;
            public string status = "";
            public bool killer = false;
            public bool elim = false;
            /// <summary>
            /// True when the row's name equals the local character's name.
            /// </summary>
            public bool me = false;
        }
    }
}
