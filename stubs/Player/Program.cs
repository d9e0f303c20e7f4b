// The host's part: plays Unity's player. Boots the engine stand-in on the game's assembly, then runs frames
// and sets input from the commands typed on standard input, one a line (see README). Arguments after `--`
// are the game's own: it reads them from Environment.GetCommandLineArgs().
using System;
using System.Globalization;
using StandIn;
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.HelicopterControls;

/// <summary>
/// Steps the game by hand from commands on standard input: frames advance only when a command asks
/// for them, unlike Unity's player, which runs its own loop. A key or click is followed by two
/// frames, and a press or release by one. The screen command prints what is shown, then the active
/// helicopter and the walker.
/// </summary>
static class Program
{
    static void Main()
    {
        Engine.LogSink = (type, message) => Console.Error.WriteLine(type == LogType.Log ? message : type + ": " + message);
        Engine.Boot(typeof(GameFiles).Assembly);
        string line;
        while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            try
            {
                if (!Run(words, line.Trim())) Console.Error.WriteLine("unknown command: " + line.Trim());
            }
            catch (FormatException) { Console.Error.WriteLine("bad arguments: " + line.Trim()); }
            catch (IndexOutOfRangeException) { Console.Error.WriteLine("missing arguments: " + line.Trim()); }
        }
    }

    static bool Run(string[] words, string line)
    {
        switch (words[0])
        {
            case "frames": Engine.Frames(int.Parse(words[1])); return true;
            case "key":
                Key[] keys = Keys(words[1]);
                if (keys == null) return true;
                foreach (Key key in keys) Engine.PressKey(key);
                Engine.Frame();
                Engine.Frame();
                return true;
            case "down":
            case "up":
                foreach (Key key in Keys(words[1]) ?? new Key[0])
                    if (words[0] == "down") Engine.KeyDown(key); else Engine.KeyUp(key);
                return true;
            case "type": Engine.Type(line.Length > 5 ? line.Substring(5) : ""); return true;
            case "mouse": Engine.MouseMove(Number(words[1]), Number(words[2])); return true;
            case "click":
                Engine.Click(Number(words[1]), Number(words[2]), Button(words));
                Engine.Frame();
                Engine.Frame();
                return true;
            case "press":
            case "release":
                Engine.MouseMove(Number(words[1]), Number(words[2]));
                Engine.MouseButton(Button(words), words[0] == "press");
                Engine.Frame();
                return true;
            case "scroll": Engine.Scroll(Number(words[1])); return true;
            case "screen":
                foreach (string shown in Engine.Screen()) Console.WriteLine(shown);
                Console.WriteLine(Where());
                return true;
        }
        return false;
    }

    static int Button(string[] words) => words.Length > 3 && words[3] == "right" ? 1 : 0;

    /// <summary>Where the active helicopter and the walker stand, and whether the walker is aboard.</summary>
    static string Where()
    {
        HelicopterControl active = HelicopterFleet.Instance == null ? null : HelicopterFleet.Instance.Active;
        GameObject player = GameObject.FindWithTag("Player");
        var walker = player == null ? null : player.GetComponent<ThirdPersonController>();
        return string.Format(CultureInfo.InvariantCulture, "helicopter: {0}; walker: {1}",
            active == null ? "none" : $"\"{active.name}\" at {active.transform.position} heading {active.transform.eulerAngles.y:0.#}",
            walker == null ? "none" : $"at {walker.transform.position}{(walker.inVehicle ? " aboard" : " on foot")}");
    }

    /// <summary>The keys of a name such as `H` or `ctrl+H`, modifiers first; null (after a message) for an unknown one.</summary>
    static Key[] Keys(string name)
    {
        string[] parts = name.Split('+');
        var keys = new Key[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!Engine.TryParseKey(parts[i], out keys[i]))
            {
                Console.Error.WriteLine("unknown key: " + parts[i]);
                return null;
            }
        return keys;
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
