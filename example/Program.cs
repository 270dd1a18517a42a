// The host's part, played over the stand-ins in stubs/: loads the plugin as the loader does, runs
// the game's frames, players, camera and network, and reads a script of commands (README.md lists
// them) from the file named on the command line or from standard input.
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class Program
{
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// The sender objects given to Receive: Master for "rpc master" lines and OtherPlayer for every
    /// other sender word.
    /// </summary>
    private static readonly Player Master = new Player { IsMasterClient = true };
    private static readonly Player OtherPlayer = new Player();
    private static GameObject _camera;

    public static int Main(string[] args)
    {
        // With no argument, or with "-" as the tests pass, the script comes from standard input.
        TextReader script = args.Length > 0 && args[0] != "-" ? File.OpenText(args[0]) : Console.In;
        // As the network: what goes to the other players is printed as a line that can be pasted back.
        PhotonNetwork.Sent += (view, method, parameters) =>
            Console.WriteLine($"rpc {(PhotonNetwork.IsMasterClient ? "master" : "player")} {view.gameObject.name} {method} {JsonSerializer.Serialize(parameters, Json)}");
        // As the game: the main camera, kept at the local character.
        _camera = new GameObject("MainCamera");
        _camera.AddComponent<Camera>();
        // MainCameraMovement moves the camera to the local character's eyes each LateUpdate, so
        // "look" only sets its direction.
        _camera.AddComponent<MainCameraMovement>();
        // As the loader: once the game has run for 2 s, the plugin's assembly is loaded and the
        // plugin put on an object of its own; its Awake runs at once.
        Wait(2f);
        // The type is resolved with throwOnError set, so a missing Kill assembly or RunPlugin type
        // stops Main before any script line is read.
        new GameObject("BepInEx_Manager").AddComponent(Type.GetType("PEAKKILL.RunPlugin, Kill", true));
        string line;
        // n also counts blank and '#' lines, so reported line numbers match the script file.
        for (int n = 1; (line = script.ReadLine()) != null; n++)
        {
            line = line.Trim();
            if (line == "" || line.StartsWith('#')) continue;
            // The first failing command ends the run with exit code 1, which the tests treat as a
            // failure.
            try { Run(line); }
            catch (Exception e) { Console.WriteLine($"line {n}: {line}: {e.Message}"); return 1; }
        }
        return 0;
    }

    private static void Run(string line)
    {
        // Empty entries are dropped, so repeated spaces between arguments do no harm.
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (a[0])
        {
            case "client": PhotonNetwork.LocalPlayer.IsMasterClient = false; break;
            // The room starts with 4 seats, and its count is taken from the characters already
            // added.
            case "room": PhotonNetwork.CurrentRoom = new Room { Name = a[1], MaxPlayers = 4 }; CountPlayers(); break;
            case "leave": PhotonNetwork.CurrentRoom = null; break;
            case "player": case "bot": AddCharacter(a[1], Vec(a, 2), a[0] == "bot"); break;
            case "remove": UnityEngine.Object.Destroy(Find(a[1]).gameObject); CountPlayers(); break;
            case "campfire": new GameObject("Campfire").AddComponent<Campfire>().transform.position = Vec(a, 1); break;
            // One frame is run so the press is seen by each Update in that frame.
            case "press": Input.Press(Enum.Parse<KeyCode>(a[1])); Wait(PlayerLoop.Step); break;
            // The key stays down for the frames that the seconds round to, then is released.
            case "hold": Input.Hold(Enum.Parse<KeyCode>(a[1]), true); Wait(float.Parse(a[2])); Input.Hold(Enum.Parse<KeyCode>(a[1]), false); break;
            // The text is taken from the raw line after "click ", so labels with spaces in them
            // stay whole.
            case "click": Click(line.Substring(6).Trim()); break;
            case "wait": Wait(float.Parse(a[1])); break;
            case "move": Find(a[1]).transform.position = Vec(a, 2); break;
            case "throw": Throw(Find(a[1]), Find(a[2])); break;
            case "look": _camera.transform.forward = Vec(a, 1); break;
            // The status type is given as its integer, e.g. "status Bob 2 0.5" sets Cold to 0.5.
            case "status": Find(a[1]).refs.afflictions.SetStatus((CharacterAfflictions.STATUSTYPE)int.Parse(a[2]), float.Parse(a[3])); break;
            case "stamina": Find(a[1]).data.currentStamina = float.Parse(a[2]); break;
            case "knock": Find(a[1]).PassOut(); break;
            // GameObject.Find only returns active objects, so an object that is already off is
            // reported as missing.
            case "off": (GameObject.Find(a[1]) ?? throw new Exception("no active object " + a[1])).SetActive(false); break;
            // The line is split into at most 5 parts, so a JSON argument list with spaces stays
            // whole in the fifth part.
            case "rpc": Deliver(line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries)); break;
            case "seed": UnityEngine.Random.InitState(int.Parse(a[1])); break;
            case "screen": PrintScreen(); break;
            case "world": PrintWorld(); break;
            default: throw new Exception("unknown command");
        }
    }

    private static void Wait(float seconds)
    {
        // The seconds are rounded to whole frames with at least one; if Step were 0.02, "wait 3.1"
        // would run 155 frames and "wait 0" would still run 1.
        int frames = Math.Max(1, (int)Math.Round(seconds / PlayerLoop.Step));
        for (int i = 0; i < frames; i++) PlayerLoop.RunFrame();
    }

    private static Vector3 Vec(string[] a, int at) => new Vector3(float.Parse(a[at]), float.Parse(a[at + 1]), float.Parse(a[at + 2]));

    /// <summary>
    /// With duplicate names, the character added first is found.
    /// </summary>
    private static Character Find(string name) =>
        Character.AllCharacters.FirstOrDefault(c => c.characterName == name) ?? throw new Exception("no character " + name);

    private static void AddCharacter(string name, Vector3 pos, bool bot)
    {
        GameObject go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<PhotonView>();
        Character c = go.AddComponent<Character>();
        c.characterName = name;
        if (bot) Character.AllBotCharacters.Add(c);
        else if (Character.localCharacter == null) Character.localCharacter = c;
        CountPlayers();
    }

    private static void CountPlayers()
    {
        // Bots are left out of the count: Host, Bob and Cara plus one bot give 3.
        if (PhotonNetwork.CurrentRoom != null) PhotonNetwork.CurrentRoom.PlayerCount = Character.AllCharacters.Count(c => !Character.AllBotCharacters.Contains(c));
    }

    /// <summary>"click TEXT" or "click TEXT N" for the N-th button of that text in the pass.</summary>
    private static void Click(string rest)
    {
        int space = rest.LastIndexOf(' ');
        // A trailing number is read as the occurrence, e.g. "指定为杀手 2" clicks the second such
        // button; a label that itself ends in a space and a number is read the same way.
        if (space > 0 && int.TryParse(rest.Substring(space + 1), out int occurrence)) rest = rest.Substring(0, space);
        else occurrence = 1;
        // Enabled and disabled buttons from the last GUI pass both count toward the occurrence.
        int shown = GUI.LastPass.Count(e => e == "button " + rest || e == "button (disabled) " + rest);
        if (shown < occurrence) throw new Exception("no such button on the screen");
        GUI.Click(rest, occurrence);
        Wait(PlayerLoop.Step);
    }

    /// <summary>The held item leaves from the hand towards the target's chest at 30 m/s.</summary>
    private static void Throw(Character thrower, Character target)
    {
        Item item = Item.ALL_ACTIVE_ITEMS.FirstOrDefault(i => i != null && i.holder == thrower) ?? throw new Exception(thrower.characterName + " holds nothing");
        Vector3 from = thrower.transform.position + Vector3.up * 1.5f;
        // The aim runs from 1.5 m above the thrower to 0.9 m above the target; with the thrower at
        // (0,0,0) and the target at (10,0.6,0), the velocity is (30,0,0).
        item.Throw((target.transform.position + Vector3.up * 0.9f - from).normalized * 30f);
    }

    /// <summary>"rpc master|player TARGET METHOD [json args]": an RPC from another player, handed to TARGET's view.</summary>
    private static void Deliver(string[] a)
    {
        // Strings stay strings, arrays become float[], whole numbers become int and other numbers
        // float; [\"a\",3,1.5,[1,2]] gives \"a\", 3, 1.5f and {1f,2f}, and no JSON gives no
        // arguments.
        object[] args = JsonDocument.Parse(a.Length > 4 ? a[4] : "[]").RootElement.EnumerateArray().Select(e =>
            e.ValueKind == JsonValueKind.String ? e.GetString()
            : e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().Select(f => f.GetSingle()).ToArray()
            : e.TryGetInt32(out int i) ? i : (object)e.GetSingle()).ToArray();
        Find(a[2]).GetComponent<PhotonView>().Receive(a[3], a[1] == "master" ? Master : OtherPlayer, args);
    }

    private static void PrintScreen()
    {
        Console.WriteLine("--- screen ---");
        // The markers around the lines are what Game.Blocks splits on.
        foreach (string e in GUI.LastPass) Console.WriteLine(e);
        Console.WriteLine("--- end ---");
    }

    private static void PrintWorld()
    {
        Console.WriteLine("--- world ---");
        foreach (Character c in Character.AllCharacters)
        {
            float[] st = c.refs.afflictions.currentStatuses;
            // Only non-zero statuses are listed, as index=value, e.g. "2=0.5".
            string statuses = string.Join(",", st.Select((v, i) => (v, i)).Where(p => p.v != 0f).Select(p => p.i + "=" + p.v));
            string holds = string.Join(",", Item.ALL_ACTIVE_ITEMS.Where(i => i.holder == c).Select(i => i.gameObject.name));
            // Stamina prints as a rounded percentage, so 0.456 shows as 46%.
            Console.WriteLine($"character {c.characterName} {c.transform.position.ToString("F1")} {(c.data.fullyPassedOut ? "passed-out" : "standing")} stamina {Mathf.RoundToInt(c.data.currentStamina * 100f)}% statuses {(statuses == "" ? "none" : statuses)} holds {(holds == "" ? "nothing" : holds)}");
        }
        // Held items are listed too, and they show as inactive.
        foreach (Item i in Item.ALL_ACTIVE_ITEMS) Console.WriteLine($"item {i.gameObject.name} {i.transform.position.ToString("F1")} {(i.gameObject.activeInHierarchy ? "active" : "inactive")}");
        Console.WriteLine("--- end ---");
    }
}
