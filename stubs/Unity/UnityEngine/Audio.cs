// Stand-in for Unity's AudioClip and AudioSource (UnityEngine): only the members this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        WAV = 20
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    // Interleaved float samples, channels per sample frame.
    public sealed class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException($"AudioClip '{name}': length, channels and frequency must be above 0.");
            }
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        // Past the end of the clip, writing and reading wrap round to its start.
        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }
    }

    // Nothing is heard: a playback clock started by Play runs on Time.unscaledTime (sound goes on at
    // timeScale 0) at the source's pitch, wraps when looping and ends at the clip's end otherwise.
    public class AudioSource : Behaviour
    {
        readonly List<float> oneShotEnds = new List<float>();
        AudioClip current;
        bool loopOn, playing;
        float pitchValue = 1f;
        double start;
        float startTime;

        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public AudioClip clip
        {
            get => current;
            set
            {
                if (current == value) return;
                current = value;
                playing = false;
                start = 0;
            }
        }

        public bool loop
        {
            get => loopOn;
            set { Rebase(); loopOn = value; }
        }

        public float pitch
        {
            get => pitchValue;
            set { Rebase(); pitchValue = value; }
        }

        public int timeSamples
        {
            get => (int)Position();
            set
            {
                start = value;
                startTime = Time.unscaledTime;
            }
        }

        // A one-shot counts as playing too, until it has run its length.
        public bool isPlaying
        {
            get
            {
                Position();
                oneShotEnds.RemoveAll(end => end <= Time.unscaledTime);
                return playing || oneShotEnds.Count > 0;
            }
        }

        // Play restarts a playing clip; a stopped one starts where timeSamples was set (0 after Stop or its end).
        public void Play()
        {
            if (current == null) return;
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (playing) start = 0;
            playing = true;
            startTime = Time.unscaledTime;
        }

        public void Stop()
        {
            playing = false;
            start = 0;
            oneShotEnds.Clear();
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (!isActiveAndEnabled || clip == null) return;
            oneShotEnds.Add(Time.unscaledTime + clip.length / Math.Max(Math.Abs(pitchValue), 0.01f));
        }

        internal override void OnEnabled()
        {
            if (playOnAwake && current != null) Play();
        }

        internal override void OnDisabled() => Stop();

        // The position in sample frames now; reaching the end of a clip that does not loop stops it.
        double Position()
        {
            if (!playing) return start;
            if (current == null || current.samples == 0)
            {
                Stop();
                return 0;
            }
            int n = current.samples;
            double p = start + (Time.unscaledTime - startTime) * (double)current.frequency * pitchValue;
            if (loopOn) return (p % n + n) % n;
            if (p >= 0 && p < n) return p;
            Stop();
            return 0;
        }

        // Starts the clock again from where it is, before the loop flag or the pitch changes its course.
        void Rebase()
        {
            start = Position();
            startTime = Time.unscaledTime;
        }
    }
}
