/*
 * Drives the game through Game.Run scripts of text commands and checks what comes back: the logged
 * RPC lines, or the world and screen dumps that Game.World and Game.Screen cut out of the output.
 * A few tests skip the script and work on RunGame's static state directly. They call StartRound or
 * OnRunState and read Status, ClientRows and KillerNames. Those statics, and
 * PhotonNetwork.LocalPlayer.IsMasterClient, are shared between tests, so the StartRound test puts
 * them back before it asserts.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PEAKKILL;
using Photon.Pun;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Builds a room with players P1..Pn standing at x = 3i (P3 is at 9, 0, 0), then presses F9 so
    /// the script can go on with clicks.
    /// </summary>
    private static string Players(int count) => "room Alpine\n" + string.Concat(Enumerable.Range(1, count).Select(i => $"player P{i} {i * 3} 0 0\n")) + "press F9\n";

    /// <summary>
    /// Returns the comma-joined killer names from the first RunStart RPC whose second argument is
    /// 30. If no RunStart was logged, the failed group gives an empty string.
    /// </summary>
    private static string KillersOf(string output) => Regex.Match(output, "RunStart \\[\"([^\"]*)\",30\\]").Groups[1].Value;

    [Fact]
    public void KillerCount_AutoGivesTwoFromEightAndOneKillerAlwaysLeavesASurvivor()
    {
        // With seven players the automatic count draws one killer, so the list has no comma; with
        // eight it draws exactly two.
        Assert.DoesNotContain(",", KillersOf(Game.Run(Players(7) + "click 开始回合（随机抽取杀手）\n")));
        Assert.Matches("^P\\d,P\\d$", KillersOf(Game.Run(Players(8) + "click 开始回合（随机抽取杀手）\n")));
        // Two '+' clicks on a two-player room still yield a single name, so one player is always
        // left as a survivor.
        Assert.Matches("^P\\d$", KillersOf(Game.Run(Players(2) + "click +\nclick +\nclick 开始回合（随机抽取杀手）\n")));
        // A designated killer who left is skipped.
        string o = Game.Run(Game.Host + "click 玩家\nclick 指定为杀手 2\nremove Bob\nclick 主页\nwait 0.1\nclick 开始回合（随机抽取杀手）\n");
        // With Bob gone, the draw can only land on Host or Cara, and the single name shows that
        // one killer was drawn.
        Assert.Matches("^(Host|Cara)$", KillersOf(o));
    }

    [Fact]
    public void StartRound_IsRefusedWithOnePlayerOnAClientAndWhileARoundRuns()
    {
        string o = Game.Run(Players(1) + "click 开始回合（随机抽取杀手）\nwait 0.1\nscreen\n");
        Assert.Contains("label 玩家不足 2 人，无法开始\n", Game.Screen(o));

        // Setting Active by hand makes StartRound see a running round without going through the
        // UI.
        RunGame.Active = true;
        RunGame.StartRound();
        Assert.Equal("回合已在进行中", RunGame.Status);
        RunGame.Active = false;
        // The master flag is cleared only around the call and restored before the asserts, so a
        // failing assert cannot leave later tests running as a client.
        PhotonNetwork.LocalPlayer.IsMasterClient = false;
        RunGame.StartRound();
        PhotonNetwork.LocalPlayer.IsMasterClient = true;
        Assert.Equal("只有房主能开始", RunGame.Status);
        // A refused start must leave no round running.
        Assert.False(RunGame.Active);
    }

    [Fact]
    public void Throw_HitsWhenThePathPassesTheTargetBetweenTwoMissingSamples()
    {
        // At 30 m/s the dagger moves 3 m between rule ticks, past a 0.5 m hit radius.
        string o = Game.Run(Game.BobKills + "click 规则\nclick − 1\nclick − 1\nthrow Bob Cara\nwait 1\nworld\n");
        // Cara being passed out shows the hit counted even though no sampled dagger position fell
        // inside the radius.
        Assert.Contains("character Cara (-10.0, 0.0, 0.0) passed-out", Game.World(o));
    }

    [Fact]
    public void Dagger_AMissIsRecalledAfterTheReturnDelay()
    {
        // Moving Cara 30 m along z makes the dagger miss. The world dumps land at 4.8 s, 5.3 s and
        // 6.8 s after the throw.
        string o = Game.Run(Game.BobKills + "throw Bob Cara\nmove Cara -10 0 30\nwait 4.8\nworld\nwait 0.5\nworld\nwait 1.5\nworld\n");
        // parts[0] is the output before the first dump, and parts[1] is the output between the
        // first and second dumps.
        string[] parts = o.Split("--- world ---");
        Assert.DoesNotContain("落空", parts[0]);
        Assert.Contains("RunAnnounce [\"落空 5 秒，回收重发\"]", parts[1]);
        Assert.Contains("character Cara (-10.0, 0.0, 30.0) standing", Game.World(o));
        // The recalled dagger is back in Bob's hands.
        Assert.Contains("character Bob (10.0, 0.0, 0.0) standing stamina 100% statuses none holds RitualDagger(Clone)", Game.World(o));
    }

    [Fact]
    public void Dagger_AnUnusedOneIsRecalledAfter25SecondsAndMoreThan30RecallsEndTheRound()
    {
        // The dumps at 24.5 s and 25.5 s bracket the first idle recall. The 800 s that follow
        // allow 31 recalls of 25 s each, 775 s in total.
        string o = Game.Run(Game.BobKills + "wait 24.5\nworld\nwait 1\nworld\nwait 800\n");
        string[] parts = o.Split("--- world ---");
        Assert.DoesNotContain("回收重发", parts[0]);
        Assert.Contains("RunAnnounce [\"刀长时间未使用，回收重发\"]", parts[1]);
        Assert.Equal(31, Regex.Matches(o, "RunAnnounce \\[\"刀长时间未使用").Count);
        Assert.Contains("RunEnd [\"发刀异常，回合强制结束\"]", o);
    }

    [Fact]
    public void Summit_TimeRestartsWhenTheSurvivorLeavesTheRadius()
    {
        // Host spends 2 s at the summit, leaves for 0.3 s and returns for 2.5 s. No win by the
        // dump, despite 4.5 s inside in total, shows the timer restarted; the win comes within 0.7
        // s more.
        string o = Game.Run(Game.BobKills + "move Host 0 20 60\nwait 2\nmove Host 0 20 66\nwait 0.3\nmove Host 0 20 60\nwait 2.5\nworld\nwait 0.7\n");
        Assert.DoesNotContain("RunEnd", o.Split("--- world ---")[0]);
        Assert.Contains("RunEnd [\"逃生者获胜！Host 登顶成功！\"]", o);
    }

    [Fact]
    public void RoundEnds_KillerLeavesLastSurvivorOutAndTheHostsEndButton()
    {
        Assert.Contains("RunEnd [\"杀手全部离开，逃生者获胜！\"]", Game.Run(Game.BobKills + "remove Bob\nwait 0.2\n"));
        // The two throws 3 s apart knock out both survivors, which ends the round for the killer.
        string o = Game.Run(Game.BobKills + "throw Bob Cara\nwait 3\nthrow Bob Host\nwait 1\n");
        Assert.Contains("RunEnd [\"杀手获胜！全部逃生者已被淘汰！\"]", o);
        // The host's end-round button ends the round with its own message.
        Assert.Contains("RunEnd [\"回合已结束\"]", Game.Run(Game.Host + "click 开始回合（随机抽取杀手）\nwait 0.1\nclick 结束本回合\n"));
    }

    [Fact]
    public void MysteryDrop_ABuffGoesIntoTheHandsOfItsTarget()
    {
        // The fixed seed places the stone at the same spot in both runs.
        string start = "seed 12\n" + Game.BobKills;
        Match stone = Regex.Match(Game.World(Game.Run(start + "world\n")), @"item Stone\(Clone\) \((\S+), \S+, (\S+)\)");
        // The first run reads the stone's x and z; this run walks Host onto them at ground height.
        string o = Game.Run(start + $"move Host {stone.Groups[1].Value} 0 {stone.Groups[2].Value}\nwait 0.2\nworld\n");
        Assert.Contains("RunAnnounce [\"Host 触发神秘道具：正面增益 → Host！\"]", o);
        Assert.Matches("character Host \\S+ \\S+ \\S+ standing stamina 100% statuses none holds (Amulet_\\w+|ClimbingChalk|HealingPuffShroom)\\(Clone\\)", Game.World(o));
    }

    [Fact]
    public void RunState_ShortRowsAreSkippedAndABadPercentageReadsZero()
    {
        // The first row has five fields and is skipped. The second has six, an unreadable stamina
        // "x" and killer flag 1.
        RunGame.OnRunState("1|Bob|回合进行中;Host|50|状态正常|0|0;Bob|x|状态正常|1|0|0");
        RunGame.ClientRow row = Assert.Single(RunGame.ClientRows);
        Assert.Equal("Bob", row.name);
        Assert.Equal(0f, row.stamina);
        Assert.True(row.killer);
        Assert.Equal("Bob", RunGame.KillerNames);
    }

    [Fact]
    public void Client_RoundRpcsFromANonMasterChangeNothing()
    {
        // The client script joins as a non-master, so only RPCs sent as master may change its
        // round state.
        string client = "client\nroom Alpine\nplayer Cara -10 0 0\nplayer Host 0 0 10\nplayer Bob 10 0 0\nwait 0.1\npress F9\n";
        // Player-sent RunStart, RunAnnounce, RunState and RunEnd are all ignored; only the
        // master-sent RunStart takes effect.
        string o = Game.Run(client + """
            rpc player Host RunStart ["Bob",30]
            rpc player Host RunAnnounce ["假消息"]
            rpc player Host RunState ["1|Cara|假状态;Cara|10|状态正常|1|0|0"]
            wait 0.1
            screen
            rpc master Host RunStart ["Bob",30]
            rpc player Host RunEnd ["假结束"]
            wait 0.1
            screen

            """);
        // Index 0 is the first screen dump; leaving the index out takes the last one.
        Assert.Contains("label 等待房主开赛\n", Game.Screen(o, 0));
        Assert.Contains("label 杀手\nlabel 未抽取\nlabel 玩家\nlabel 0 人\n", Game.Screen(o, 0));
        Assert.DoesNotContain("假", o);
        Assert.Contains("label 回合进行中\n", Game.Screen(o));
        Assert.Contains("label 杀手\nlabel Bob\n", Game.Screen(o));
    }

    [Fact]
    public void RunState_SeparatorsInANameDoNotBreakTheRows()
    {
        // The name holds the row and field separators. The wait lets the host broadcast RunState,
        // with Cara's stamina at 0.3.
        string host = Game.Run("room Alpine\nplayer Host 0 0 10\nplayer Bo|b;x,y 10 0 0\nplayer Cara -10 0 0\nstamina Cara 0.3\nwait 0.6\n");
        // The last RunState line the host logged is replayed as input to the client run.
        string state = host.Split('\n').Last(l => l.Contains(" RunState "));
        string o = Game.Run("client\nroom Alpine\nplayer Cara -10 0 0\nplayer Host 0 0 10\nwait 0.1\npress F9\n" + state + "\nclick 玩家\nwait 0.1\nscreen\n");
        string s = Game.Screen(o);
        Assert.Contains("label 3 人\n", s);
        // The separators in the name come back as slashes, so the rows still parse and three
        // players are counted.
        Assert.Contains("label 　Bo/b/x/y\nlabel 逃生者\nlabel 体力\nlabel 100%\nlabel 状态正常\n", s);
        Assert.Contains("label ● Cara\nlabel 逃生者\nlabel 体力\nlabel 30%\nlabel 状态正常\n", s);
    }

    [Fact]
    public void KnobsAndMaxPlayers_StopAtTheirEnds()
    {
        // The five screen dumps show the hit radius at its 6.0 top and 0.5 bottom, the mystery
        // item count at 20 and 1, and max players at 20 and 2.
        string o = Game.Run(Game.Host + "click 规则\n" + Game.Repeat("click + 1", 5) + "wait 0.1\nscreen\n" + Game.Repeat("click − 1", 8) + Game.Repeat("click + 5", 15) + "wait 0.1\nscreen\n"
            + Game.Repeat("click − 5", 25) + "wait 0.1\nscreen\nclick 联机\n" + Game.Repeat("click +", 10) + "wait 0.1\nscreen\n" + Game.Repeat("click −", 12) + "wait 0.1\nscreen\n");
        Assert.Contains("label 飞刀命中半径\nbutton −\nlabel 6.0\n", Game.Screen(o, 0));
        Assert.Contains("label 飞刀命中半径\nbutton −\nlabel 0.5\n", Game.Screen(o, 1));
        Assert.Contains("label 神秘道具数量\nbutton −\nlabel 20\n", Game.Screen(o, 1));
        Assert.Contains("label 神秘道具数量\nbutton −\nlabel 1\n", Game.Screen(o, 2));
        Assert.Contains("button −\nlabel 20\nbutton +\n", Game.Screen(o, 3));
        Assert.Contains("button −\nlabel 2\nbutton +\n", Game.Screen(o, 4));
    }

    [Fact]
    public void StatusLine_ShowsAtMostThreeStatusesThenAnEllipsis()
    {
        string o = Game.Run(Game.Host + "status Bob 1 0.04\nstatus Bob 2 1\nstatus Bob 3 1\nstatus Bob 4 1\nstatus Bob 5 1\nclick 玩家\nwait 0.1\nscreen\n");
        // Five statuses are set but only three names appear before the ellipsis.
        Assert.Contains("label 　Bob\nlabel 逃生者\nlabel 体力\nlabel 100%\nlabel 寒冷 100% · 中毒 100% · 螃蟹 100% …\n", Game.Screen(o));
    }

    [Fact]
    public void HostTools_LockedWhileTheHostPlaysARoundAndSandboxOnlyWhileSpectatingOutsideOne()
    {
        // Playing a round switches the self buffs off and greys them out; the sandbox is refused.
        string o = Game.Run(Game.Host + "click 功能\nclick 无限血量　关\nclick 主页\nclick 开始回合（随机抽取杀手）\nwait 0.1\nclick 功能\nwait 0.1\nscreen\nknock Host\nworld\n");
        // The self buffs are switched off and greyed out, and the knockout that follows lands
        // despite infinite health having been on.
        Assert.Contains("button (disabled) 无限血量　关\nlabel 不再受到伤害与击倒判定\nbutton (disabled) 无视负面状态　关\n", Game.Screen(o));
        Assert.Contains("label 当前不可开启\nlabel 本局已开始，功能已锁定，结束后再开。\n", Game.Screen(o));
        Assert.Contains("character Host (0.0, 0.0, 10.0) passed-out", Game.World(o));

        // Going back to playing, or a round start while spectating, switches fly off.
        o = Game.Run(Game.Host + "click 改为观战\nclick 功能\nclick 飞天　关\nclick 主页\nclick 改为游玩\nclick 功能\nhold Space 0.5\nscreen\nworld\n"
            + "click 主页\nclick 改为观战\nclick 功能\nclick 飞天　关\nclick 主页\nclick 开始回合（随机抽取杀手）\nwait 0.1\nclick 结束本回合\nclick 功能\nwait 0.1\nscreen\n");
        // Going back to playing turns fly off, so holding Space leaves Host at its starting
        // height.
        Assert.Contains("label 房主正在以玩家身份参与，请先在主页把身份改为“观战”。\n", Game.Screen(o, 0));
        Assert.Contains("character Host (0.0, 0.0, 10.0)", Game.World(o));
        Assert.Contains("button 飞天　关\n", Game.Screen(o));

        // A teleport with no target says so.
        o = Game.Run(Players(1) + "click 改为观战\nclick 功能\nlook 0 1 0\nclick 传送到准星\nclick 主页\nwait 0.1\nscreen\nclick 功能\nclick 传送到下一位玩家\nclick 主页\nwait 0.1\nscreen\n");
        // Looking straight up finds no ground to teleport to, and the lone player has nobody to
        // jump to.
        Assert.Contains("label 准星处没有地面，无法传送\n", Game.Screen(o, 0));
        Assert.Contains("label 没有可传送的玩家\n", Game.Screen(o, 1));
    }
}
