// The host's part: plays Unity's player. Boots the engine stand-in on the game's assembly, then runs frames
// and sets input from the commands typed on standard input, one a line (see README). Arguments after `--`
// are the game's own: it reads them from Environment.GetCommandLineArgs().
using System;
using System.Globalization;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;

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
                Engine.Click(Number(words[1]), Number(words[2]), words.Length > 3 && words[3] == "right" ? 1 : 0);
                Engine.Frame();
                Engine.Frame();
                return true;
            case "scroll": Engine.Scroll(Number(words[1])); return true;
            case "screen":
                foreach (string shown in Engine.Screen()) Console.WriteLine(shown);
                return true;
        }
        return false;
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
