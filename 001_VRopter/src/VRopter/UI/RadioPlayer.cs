using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VRopter.HelicopterControls;
using VRopter.Menus;

namespace VRopter.UI
{
    /// <summary>
    /// The helicopter's radio: one station per WAV file in the sound folder's "radio" folder, in name
    /// order, each played in a loop. It is off at first. The sound rides with the active helicopter:
    /// 2D while the player is aboard, 3D (the Radio category) from outside.
    /// </summary>
    public class RadioPlayer : MonoBehaviour
    {
        const string Folder = "radio";
        const float Reference = 5f, Range = 150f;

        public static RadioPlayer Instance { get; private set; }

        /// <summary>The stations' file names.</summary>
        public string[] Stations { get; private set; } = new string[0];
        /// <summary>-1 when there is no station.</summary>
        public int StationIndex { get; private set; } = -1;
        public bool PoweredOn { get; private set; }
        /// <summary>0..10000: every 2000 below 10000 halves the loudness.</summary>
        public int Volume { get; private set; } = 10000;

        AudioSource source;
        bool ducked;

        /// <summary>Made after every scene load outside the menu.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (GameFlow.InMenu || Instance != null) return;
            new GameObject("Radio").AddComponent<RadioPlayer>();
        }

        void Awake()
        {
            Instance = this;
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            AudioFalloff.Apply(source, Reference, Range, SoundCategory.Radio);
            string folder = Path.Combine(GameFiles.Sound, Folder);
            if (Directory.Exists(folder))
                Stations = Directory.GetFiles(folder, "*.wav").Select(Path.GetFileName)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            if (Stations.Length > 0) StationIndex = 0;
            ApplyVolume();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            HelicopterFleet fleet = HelicopterFleet.Instance;
            HelicopterControl heli = fleet != null ? fleet.Active : null;
            if (heli != null) transform.position = heli.transform.position;
            source.spatialBlend = heli != null && !heli.PlayerOnBoard ? AudioPlayer.Spatial.Blend(SoundCategory.Radio) : 0f;
        }

        public void SetPower(bool on)
        {
            PoweredOn = on;
            Tune();
        }

        public void SetStation(int index)
        {
            if (index < 0 || index >= Stations.Length || index == StationIndex) return;
            StationIndex = index;
            Tune();
        }

        public void SetVolume(int level)
        {
            Volume = Mathf.Clamp(level, 0, 10000);
            ApplyVolume();
        }

        /// <summary>Silences the radio while ducked, without switching it off.</summary>
        public void Duck(bool on)
        {
            ducked = on;
            ApplyVolume();
        }

        /// <summary>Plays the chosen station while on; a station whose file cannot be read stays silent.</summary>
        void Tune()
        {
            AudioClip clip = PoweredOn && StationIndex >= 0 ? AudioPlayer.GetClip(Folder + "/" + Stations[StationIndex]) : null;
            if (clip == null) { source.Stop(); return; }
            if (source.clip == clip && source.isPlaying) return;
            source.clip = clip;
            source.Play();
        }

        void ApplyVolume() => source.volume = ducked ? 0f : Mathf.Pow(0.5f, (10000 - Volume) / 2000f);
    }
}
