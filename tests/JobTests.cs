/*
 * Plays each job of the plugin end to end: a test hands Game.Run a newline-separated script of
 * rooms, players, waits, key presses and clicks on button text, then asserts on the text that
 * comes back. Game.Screen and Game.World pick one dumped block, counted from 0 by index and the
 * last one when no index is given, and Game.Blocks returns every block of one kind. A screen block
 * is what the GUI stub recorded for one pass, one window, label or button line each in draw order,
 * so Contains on several joined lines also checks their order. A number after a clicked text picks
 * which occurrence of that button in the pass is meant.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>One test for each job of the plugin, played through the example.</summary>
public class JobTests
{
    [Fact]
    public void LoadAndDrive_PatchesTheCameraDrivesItsOwnObjectAndFallsBackToTheCamera()
    {
        // Switching off [KillDriver] stalls the plugin's own driver, so after the 2 s wait the log
        // must show the driver moving onto the camera object and F9 still being handled there.
        string o = Game.Run(Game.Host + "click 开始回合（随机抽取杀手）\nwait 0.1\nscreen\noff [KillDriver]\nwait 2\npress F9\nwait 0.1\nscreen\n");
        Assert.Contains("[Probe] LateUpdate harmony patch registered", o);
        Assert.Contains("own driver GO created", o);
        // The start reached the RunNet on the host's character, which shows the banner.
        Assert.Contains("label 游戏开始！", Game.Screen(o, 0));
        Assert.Contains("RunDriverComp attached to camera GO: MainCamera (own driver stalled)", o);
        Assert.Contains("F9 pressed, showGui -> False", o);
        // One driver at a time, also when the plugin loads after the game has run: each F9 flips the panel once.
        Assert.Single(Regex.Matches(o, "showGui -> True"));
        // The protection countdown still shows after the fallback, so the round keeps running
        // under the camera driver.
        Assert.Contains("label 保护期 ", Game.Screen(o));
    }

    [Fact]
    public void Panel_F9TogglesTheWindowWithTheHostsOrTheClientsTabs()
    {
        // Game.Host leaves the host's panel open: the first screen has the window, and one F9
        // closes it.
        string o = Game.Run(Game.Host + "screen\npress F9\nwait 0.1\nscreen\n");
        Assert.Contains("window KILL\n", Game.Screen(o, 0));
        Assert.Contains("button 主页\nbutton 玩家\nbutton 规则\nbutton 场地\nbutton 功能\nbutton 联机\nbutton 关于\n", Game.Screen(o, 0));
        Assert.DoesNotContain("window KILL", Game.Screen(o));

        // A client run needs no host; the same F9 opens a panel with only three tabs and the
        // client marker.
        string c = Game.Run("client\nroom Alpine\nplayer Cara 0 0 0\npress F9\nscreen\n");
        Assert.Contains("button 主页\nbutton 玩家\nbutton 关于\nlabel 玩家端\n", Game.Screen(c));
    }

    [Fact]
    public void RulesNotice_CountsDownThenIsAcceptedAndComesBackInAnotherRoom()
    {
        // The countdown button is recorded as enabled, yet clicking it does not accept: 1.2 s
        // later the notice still shows and reads 2 s. Only after the 3 s have run out does the
        // accept button work, and moving to another room brings the notice back.
        string o = Game.Run("room Alpine\nplayer Host 0 0 0\nwait 0.1\nscreen\nclick 请阅读 3 秒\nwait 1.2\nscreen\nwait 2\nclick 我已阅读并同意\nwait 0.1\nscreen\nroom Summit\nwait 0.1\nscreen\n");
        Assert.Contains("label 游戏规则\n", Game.Screen(o, 0));
        Assert.Contains("button 请阅读 3 秒\n", Game.Screen(o, 0));
        Assert.Contains("button 请阅读 2 秒\n", Game.Screen(o, 1));
        Assert.DoesNotContain("游戏规则", Game.Screen(o, 2));
        Assert.Contains("label 游戏规则\n", Game.Screen(o, 3));
    }

    [Fact]
    public void StartRound_DrawsTheKillerAndSendsBannerCountdownTagsDropsAndSummit()
    {
        // Occurrence 2 of the designate button is the second player row, Bob, so the round starts
        // with him; RunStart carries the killer's name and the 30 s protection time.
        string o = Game.Run(Game.Host + "click 玩家\nclick 指定为杀手 2\nclick 主页\nclick 开始回合（已指定杀手）\nlook 1 0 -1\nwait 0.1\nscreen\nclick 场地\nwait 0.1\nscreen\nworld\n");
        Assert.Contains("rpc master Host RunStart [\"Bob\",30]", o);
        // Banner, protection countdown and the killer's head tag lie over the window.
        Assert.StartsWith("label 游戏开始！Bob 是杀手！\nlabel 保护期 30 秒　杀手暂不可行动\nlabel 杀手\nwindow KILL\n", Game.Screen(o, 0));
        Assert.Contains("label 当前山顶　(0.0, 20.0, 60.0)（最高篝火）", Game.Screen(o));
        // Eight stones match the default drop count of 8 shown on the rules page.
        Assert.Equal(8, Regex.Matches(Game.World(o), "item Stone\\(Clone\\)").Count);
    }

    [Fact]
    public void DaggerCycle_TheKillerGetsTheDaggerAndAHitEliminatesTheTarget()
    {
        // The world blocks are taken before the throw, 1 s after it and 3 s after that.
        string o = Game.Run(Game.BobKills + "world\nthrow Bob Cara\nwait 1\nworld\nwait 3\nworld\n");
        Assert.Contains("character Bob (10.0, 0.0, 0.0) standing stamina 100% statuses none holds RitualDagger(Clone)", Game.World(o, 0));
        Assert.Contains("rpc master Host RunAnnounce [\"Cara 被飞刀淘汰！\"]", o);
        Assert.Contains("character Cara (-10.0, 0.0, 0.0) passed-out", Game.World(o, 1));
        // Cara stays down, and the recalled dagger comes back to Bob.
        Assert.Contains("character Cara (-10.0, 0.0, 0.0) passed-out", Game.World(o));
        Assert.Contains("character Bob (10.0, 0.0, 0.0) standing stamina 100% statuses none holds RitualDagger(Clone)", Game.World(o));
    }

    [Fact]
    public void MysteryDrop_APlayerWhoTouchesOneTriggersABuffOrACurse()
    {
        // The first run only reads where a stone lies; the second repeats the same script and
        // walks the host onto that x and z, so it depends on both runs dropping the stones in the
        // same places.
        Match stone = Regex.Match(Game.World(Game.Run(Game.BobKills + "world\n")), @"item Stone\(Clone\) \((\S+), \S+, (\S+)\)");
        string o = Game.Run(Game.BobKills + $"move Host {stone.Groups[1].Value} 0 {stone.Groups[2].Value}\nwait 0.2\nworld\n");
        // The announcement says whether the drop was a buff or a curse and names the player it
        // acted on; the rest checks that player and that one of the eight stones is gone.
        Match m = Regex.Match(o, "RunAnnounce \\[\"Host 触发神秘道具：(正面增益|负面诅咒) → (\\w+)！\"\\]");
        Assert.True(m.Success, o);
        string world = Game.World(o);
        Assert.Equal(7, Regex.Matches(world, "item Stone").Count);
        string target = world.Split('\n').First(l => l.StartsWith("character " + m.Groups[2].Value + " "));
        // A curse shows as a fixed set of statuses; a buff as one of the listed items in the
        // player's hands, possibly after another held item.
        if (m.Groups[1].Value == "负面诅咒") Assert.Contains("statuses 2=0.7,3=0.5,6=0.8", target);
        else Assert.Matches("holds (\\S+,)?(Amulet_\\w+|ClimbingChalk|HealingPuffShroom)\\(Clone\\)", target);
    }

    [Fact]
    public void RoundEnd_ASurvivorHoldingTheSummitWinsAndEverythingIsCleared()
    {
        // The host stands on the summit (0, 20, 60). At 2.9 s that is short of the 3.0 s hold
        // time, so Cara is still down; 0.3 s later it is 3.2 s and the round has ended.
        string o = Game.Run(Game.BobKills + "throw Bob Cara\nwait 1\nmove Host 0 20 60\nwait 2.9\nworld\nwait 0.3\nworld\n");
        Assert.Contains("character Cara (-10.0, 0.0, 0.0) passed-out", Game.World(o, 0));
        Assert.Contains("rpc master Host RunEnd [\"逃生者获胜！Host 登顶成功！\"]", o);
        // Ending the round revives Cara and removes every stone.
        Assert.Contains("rpc master Cara RPCA_UnPassOut []", o);
        string world = Game.World(o);
        Assert.Contains("character Cara (-10.0, 0.0, 0.0) standing", world);
        Assert.DoesNotContain("Stone", world);
        Assert.DoesNotContain(") active", world);
    }

    [Fact]
    public void HostIdentityAndKillerCount_ASpectatingHostIsNoPlayerAndTheCountCycles()
    {
        string step = "wait 0.1\nscreen\n";
        // A screen follows each + or − click: + from 2 wraps to 自动, − from 1 goes to 自动 and − from
        // 自动 gives 1.
        string o = Game.Run(Game.Host + "click 改为观战\nclick +\n" + step + "click +\n" + step + "click +\n" + step + "click −\n" + step + "click −\n" + step
            + "click 开始回合（随机抽取杀手）\nwait 0.1\nworld\n");
        Assert.Contains("label 房主身份\nlabel 观战\nbutton 改为游玩\n", Game.Screen(o, 0));
        // The regex takes the count label between the − and + buttons of each screen.
        string[] counts = Game.Blocks(o, "screen").Select(s => Regex.Match(s, "button −\nlabel (.+)\nbutton [+]\n").Groups[1].Value).ToArray();
        Assert.Equal(new[] { "1", "2", "自动", "1", "自动" }, counts);
        // With the host spectating, the random draw can only pick Bob or Cara, and the host's
        // character is left passed-out.
        Assert.Matches("RunStart \\[\"(Bob|Cara)\",30\\]", o);
        Assert.Contains("character Host (0.0, 0.0, 10.0) passed-out", Game.World(o));
    }

    [Fact]
    public void PlayersPage_ShowsStaminaStatusesAndTagsAndDesignatesTheNextKiller()
    {
        // Bob's stamina 0.45 shows as 45% and status 2 at 0.5 as 寒冷 50%; occurrence 2 of 指定为杀手 is
        // Bob's row, so his button reads 取消指定 until it is clicked.
        string o = Game.Run(Game.Host + "stamina Bob 0.45\nstatus Bob 2 0.5\nclick 玩家\nwait 0.1\nscreen\nclick 指定为杀手 2\nwait 0.1\nscreen\nclick 取消指定\nwait 0.1\nscreen\n");
        string s = Game.Screen(o, 0);
        // ● marks the viewer's own row and a full-width space pads the others, as Cara's row on
        // her own client shows in the sync test.
        Assert.Contains("label ● Host\nlabel 逃生者\nlabel 体力\nlabel 100%\nlabel 状态正常\nbutton 指定为杀手\n", s);
        Assert.Contains("label 　Bob\nlabel 逃生者\nlabel 体力\nlabel 45%\nlabel 寒冷 50%\nbutton 指定为杀手\n", s);
        Assert.Contains("label 45%\nlabel 寒冷 50%\nbutton 取消指定\n", Game.Screen(o, 1));
        Assert.DoesNotContain("取消指定", Game.Screen(o));
    }

    [Fact]
    public void RulesPage_ShowsTheSixKnobsAndTheirButtonsChangeThem()
    {
        // "+ 1" is the first knob's plus and "− 5" the fifth knob's minus: the hit radius goes
        // from 2.5 to 3.5 and the drop count from 8 to 7.
        string o = Game.Run(Game.Host + "click 规则\nwait 0.1\nscreen\nclick + 1\nclick − 5\nwait 0.1\nscreen\n");
        Assert.Contains("label 飞刀命中半径\nbutton −\nlabel 2.5\nbutton +\nlabel 落空回收秒数\nbutton −\nlabel 5.0\nbutton +\nlabel 山顶判定半径\nbutton −\nlabel 5.0\nbutton +\n"
            + "label 山顶停留秒数\nbutton −\nlabel 3.0\nbutton +\nlabel 神秘道具数量\nbutton −\nlabel 8\nbutton +\nlabel 道具触发半径\nbutton −\nlabel 1.5\nbutton +\n", Game.Screen(o, 0));
        Assert.Contains("label 飞刀命中半径\nbutton −\nlabel 3.5\n", Game.Screen(o));
        Assert.Contains("label 神秘道具数量\nbutton −\nlabel 7\n", Game.Screen(o));
    }

    [Fact]
    public void FieldPage_AMarkedSummitIsKeptAcrossRoundsAndNoCampfireIsReported()
    {
        // A summit marked at the host's spot (0, 0, 10) is still the summit after a round has been
        // started and ended.
        string o = Game.Run(Game.Host + "click 场地\nclick 标记当前位置\nclick 主页\nclick 开始回合（随机抽取杀手）\nwait 0.1\nclick 结束本回合\nclick 场地\nwait 0.1\nscreen\n");
        Assert.Contains("label 当前山顶　(0.0, 0.0, 10.0)（手动标记）", Game.Screen(o));
        // This run scripts a bare room with only the host and clears the notice by hand; choosing
        // the highest campfire there finds none.
        string none = Game.Run("room Alpine\nplayer Host 0 0 0\nwait 3.1\nclick 我已阅读并同意\npress F9\nclick 场地\nclick 用最高篝火\nclick 主页\nwait 0.1\nscreen\n");
        Assert.Contains("label 未找到篝火\n", Game.Screen(none));
    }

    [Fact]
    public void HostFunctions_SelfBuffsAndSandboxToolsActOnTheHostsCharacter()
    {
        // Toggle buttons carry their current state in their text, so clicking one ending in 关
        // switches it on and one ending in 开 switches it off.
        string o = Game.Run(Game.Host + """
            click 功能
            click 无限血量　关
            wait 0.1
            knock Host
            status Host 0 0.5
            click 无视负面状态　关
            status Host 2 0.7
            wait 0.6
            world
            click 主页
            click 改为观战
            click 功能
            click 飞天　关
            hold Space 1
            world
            click 飞天　开
            click 加速　关
            hold W 1
            world
            click 无限体力　关
            stamina Host 0.2
            wait 0.1
            world
            look 0 -1 1
            click 传送到准星
            wait 0.1
            world
            click 传送到下一位玩家
            wait 0.1
            world
            click 传送到下一位玩家
            wait 0.1
            world

            """);
        // Infinite health and ignoring negative statuses leave the host standing with full stamina
        // and no statuses after the knock and both statuses.
        Assert.Contains("character Host (0.0, 0.0, 10.0) standing stamina 100% statuses none", Game.World(o, 0));
        // Holding Space while flying lifts the host from y 0 to 10; holding W with speed on then
        // moves z from 10 to 17.9.
        Assert.Contains("character Host (0.0, 10.0, 10.0)", Game.World(o, 1));
        Assert.Contains("character Host (0.0, 10.0, 17.9)", Game.World(o, 2));
        // With infinite stamina, a stamina of 0.2 reads back as 100%.
        Assert.Contains("character Host (0.0, 10.0, 17.9) standing stamina 100%", Game.World(o, 3));
        // The crosshair teleport lands where the look ray meets the stub's only collider, the
        // ground plane y = 0.
        Assert.Contains("character Host (0.0, 0.0, 29.5)", Game.World(o, 4));
        // Each next-player teleport puts the host 1 unit in +x beside the target: Bob at (10, 0,
        // 0), then Cara at (−10, 0, 0).
        Assert.Contains("character Host (11.0, 0.0, 0.0)", Game.World(o, 5));
        Assert.Contains("character Host (-9.0, 0.0, 0.0)", Game.World(o, 6));
    }

    [Fact]
    public void NetPage_ShowsTheRoomAndTheHostChangesTheMaximum()
    {
        // One + raises the maximum from 4 to 6 while the room keeps its 3 players.
        string o = Game.Run(Game.Host + "click 联机\nwait 0.1\nscreen\nclick +\nwait 0.1\nscreen\n");
        Assert.Contains("label 房间\nlabel Alpine\nlabel 人数\nlabel 3 / 4\nlabel 房主\n", Game.Screen(o, 0));
        Assert.Contains("label 3 / 6\n", Game.Screen(o));
        Assert.Contains("button −\nlabel 6\nbutton +\n", Game.Screen(o));
    }

    [Fact]
    public void AboutPage_ShowsTheRulesAndTheAuthor()
    {
        string o = Game.Run(Game.Host + "click 关于\nwait 0.1\nscreen\n");
        Assert.Contains("label 玩法说明\nlabel 1. F9 开关面板", Game.Screen(o));
        Assert.Contains("label 关于作者\nlabel 本程序由 Zelvra 打造", Game.Screen(o));
    }

    [Fact]
    public void Sync_TheHostSendsStateAndAClientShowsItReadOnly()
    {
        string host = Game.Run(Game.BobKills + "stamina Cara 0.4\nstatus Cara 2 1\nwait 1\n");
        // Each sync goes out every 0.5 s: about 70 in the 35 s of this script.
        Assert.InRange(Regex.Matches(host, "RunState").Count, 65, 75);
        // The client script below replays the captured RunStart line and the last RunState line as
        // input, so the client shows the host's round, Cara's 40% stamina and 寒冷 100% with no host
        // running.
        string start = host.Split('\n').First(l => l.Contains(" RunStart "));
        string state = host.Split('\n').Last(l => l.Contains(" RunState "));
        string o = Game.Run("client\nroom Alpine\nplayer Cara -10 0 0\nplayer Host 0 0 10\nplayer Bob 10 0 0\nwait 3.1\nclick 我已阅读并同意\npress F9\n"
            + start + "\n" + state + "\nwait 0.1\nscreen\nclick 玩家\nwait 0.1\nscreen\n");
        // A client's view is read-only, so its players page has no designate buttons.
        Assert.Contains("label 玩家端\nlabel 只读：仅可查看信息\nlabel 回合进行中\n", Game.Screen(o, 0));
        Assert.Contains("label 杀手\nlabel Bob\n", Game.Screen(o, 0));
        string players = Game.Screen(o);
        Assert.Contains("label 　Bob\nlabel 杀手\nlabel 体力\nlabel 100%\n", players);
        Assert.Contains("label ● Cara\nlabel 逃生者\nlabel 体力\nlabel 40%\nlabel 寒冷 100%\n", players);
        Assert.DoesNotContain("button 指定为杀手", players);
    }
}
