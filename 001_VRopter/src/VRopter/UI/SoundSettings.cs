using System;
using UnityEngine;

namespace VRopter.UI
{
    /// <summary>The player's sound options, kept in PlayerPrefs; every change raises Changed.</summary>
    public static class SoundSettings
    {
        const string DelayKey = "VRopter.Sound.SpeedOfSoundDelay";

        public static event Action Changed;

        /// <summary>Distant one-shots are heard late, as sound travels (AudioPlayer). On by default.</summary>
        public static bool SpeedOfSoundDelay
        {
            get => PlayerPrefs.GetInt(DelayKey, 1) != 0;
            set { if (SavedSetting.Store(DelayKey, 1, value ? 1 : 0)) Changed?.Invoke(); }
        }
    }
}
