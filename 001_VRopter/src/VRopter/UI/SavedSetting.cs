using UnityEngine;

namespace VRopter.UI
{
    /// <summary>Int settings kept in PlayerPrefs between runs, for the settings classes that raise Changed.</summary>
    public static class SavedSetting
    {
        /// <summary>Stores the value and says whether it changed; the value a setting already has changes nothing.</summary>
        public static bool Store(string key, int fallback, int value)
        {
            if (PlayerPrefs.GetInt(key, fallback) == value) return false;
            PlayerPrefs.SetInt(key, value);
            PlayerPrefs.Save();
            return true;
        }
    }
}
