using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// Runs the example, which loads the plugin and plays the game, on a script as a process of its
/// own: the plugin keeps its state in statics, as in the game, where each start is a new process.
/// </summary>
internal static class Game
{
    /// <summary>A room with three players and a summit campfire, the notice accepted, F9 open.</summary>
    public const string Host = """
        room Alpine
        player Host 0 0 10
        player Bob 10 0 0
        player Cara -10 0 0
        campfire 0 5 0
        campfire 0 20 60
        wait 3.1
        click 我已阅读并同意
        press F9

        """;

    /// <summary>Bob designated and the round started; after protection Bob holds the dagger.</summary>
    public const string BobKills = Host + """
        click 玩家
        click 指定为杀手 2
        click 主页
        click 开始回合（已指定杀手）
        wait 31

        """;

    public static string Run(string script)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" -")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        using Process p = Process.Start(info);
        p.StandardInput.Write(script);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, output);
        Assert.DoesNotContain("Exception", output);
        return output;
    }

    /// <summary>The printed screens or worlds, in order.</summary>
    public static string[] Blocks(string output, string kind) =>
        output.Split("--- " + kind + " ---\n").Skip(1).Select(b => b.Substring(0, b.IndexOf("--- end ---"))).ToArray();

    public static string Screen(string output, int index = -1) => At(Blocks(output, "screen"), index);
    public static string World(string output, int index = -1) => At(Blocks(output, "world"), index);
    private static string At(string[] blocks, int index) => blocks[index < 0 ? blocks.Length + index : index];

    public static string Repeat(string line, int times) => string.Concat(Enumerable.Repeat(line + "\n", times));
}
