using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Paths into the original game's folder. Root comes from a -data FOLDER argument on the command
/// line, else from the saved setting, which Root's setter writes.
/// </summary>
public static class GameFiles
{
    const string RootKey = "VRopter.GameFolder";
    static string root;

    public static string Root
    {
        get { return root ??= FromCommandLine() ?? PlayerPrefs.GetString(RootKey, ""); }
        set
        {
            root = value ?? "";
            PlayerPrefs.SetString(RootKey, root);
            PlayerPrefs.Save();
        }
    }

    /// <summary>The folder is set and exists; without it no art, font or movie can load.</summary>
    public static bool Valid => Root.Length > 0 && Directory.Exists(Root);

    public static string Bmp => Path.Combine(Root, "bmp");
    public static string Fonts => Path.Combine(Root, "fonts");
    public static string Smk => Path.Combine(Root, "smk");
    public static string Sound => Path.Combine(Root, "sound");
    /// <summary>3D models and the people's behaviour file (people.df).</summary>
    public static string X => Path.Combine(Root, "x");
    /// <summary>The stock cities (*.sc2).</summary>
    public static string Cities => Path.Combine(Root, "cities");
    /// <summary>Cities the player saved (*.sc2).</summary>
    public static string SavedCities => Path.Combine(Root, "savedcities");
    /// <summary>Saved games (*.scu, *.scc).</summary>
    public static string Saves => Path.Combine(Root, "saves");
    /// <summary>The file of the user-city settings.</summary>
    public static string Prefs => Path.Combine(Root, "prefs.dat");

    static string FromCommandLine()
    {
        // As OriginalLanguage reads -l: index 0 is the program, and the first -data counts.
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 1; i + 1 < args.Length; i++)
            if (string.Equals(args[i], "-data", StringComparison.OrdinalIgnoreCase))
                return Path.GetFullPath(args[i + 1]);
        return null;
    }
}
