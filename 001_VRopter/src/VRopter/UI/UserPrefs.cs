using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VRopter.Menus;

namespace VRopter.UI
{
    /// <summary>
    /// The user-city settings record in GameFiles.Prefs: one line of the difficulty (0..3) and the
    /// seven event weights (0..100), separated by spaces. It is read into the Session at start.
    /// </summary>
    public static class UserPrefs
    {
        const int Weights = 7;

        /// <summary>Writes the Session's difficulty and weights; throws when the file cannot be written.</summary>
        public static void WriteCityRecord()
        {
            var values = new[] { Session.UserDifficulty }.Concat(Session.UserWeights.Take(Weights));
            File.WriteAllText(GameFiles.Prefs, string.Join(" ", values) + "\n");
        }

        /// <summary>A missing or unreadable record leaves the Session's defaults as they are.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ReadCityRecord()
        {
            if (!GameFiles.Valid || !File.Exists(GameFiles.Prefs)) return;
            try
            {
                int[] values = File.ReadAllText(GameFiles.Prefs)
                    .Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                if (values.Length < 1 + Weights) throw new FormatException("fewer than eight numbers");
                Session.UserDifficulty = Mathf.Clamp(values[0], 0, 3);
                for (int i = 0; i < Weights; i++) Session.UserWeights[i] = Mathf.Clamp(values[1 + i], 0, 100);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"City Settings: could not read {GameFiles.Prefs}: {e.Message}");
            }
        }
    }
}
