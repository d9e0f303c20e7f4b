using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using VRopter;
using VRopter.UI;
using VRopter.World;
using Object = UnityEngine.Object;

/// <summary>
/// Plays the game's WAV files by name (a path under GameFiles.Sound, such as "english/mg_01_01.wav"),
/// 2D or 3D, each on its own object that goes away when the sound ends. A 3D sound takes its
/// category's spatial blend and AudioFalloff's distances; a 3D one-shot is heard late by its distance
/// over the speed of sound while SoundSettings.SpeedOfSoundDelay is on. Loops are never delayed.
/// </summary>
public static class AudioPlayer
{
    /// <summary>
    /// Clips are read at once, because callers play the clip or read its length in the same frame.
    /// A file that is missing or cannot be read is cached as null, so it is reported once.
    /// </summary>
    static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
    static readonly AudioSpatialSettings defaults = new AudioSpatialSettings();
    static Runner runner;

    /// <summary>Runs the coroutines of delayed sounds; kept across scene loads.</summary>
    sealed class Runner : MonoBehaviour
    {
    }

    /// <summary>The scene's spatial settings, or the defaults when there is no game manager.</summary>
    public static AudioSpatialSettings Spatial =>
        GameManager.Instance != null && GameManager.Instance.audioSpatial != null ? GameManager.Instance.audioSpatial : defaults;

    public static AudioClip GetClip(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (cache.TryGetValue(name, out AudioClip cached)) return cached;
        string path = Path.Combine(GameFiles.Sound, name);
        AudioClip clip = null;
        if (!File.Exists(path)) Debug.LogWarning("AudioPlayer: no sound " + path);
        else
        {
            try { clip = ReadWav(path, Path.GetFileNameWithoutExtension(name)); }
            catch (Exception e) { Debug.LogWarning("AudioPlayer: could not read " + path + ": " + e.Message); }
        }
        cache[name] = clip;
        return clip;
    }

    public static void Play2D(string name)
    {
        AudioSource source = NewSource(name, GetClip(name), null, Vector3.zero);
        if (source != null) PlayOnce(source, 0f);
    }

    /// <summary>A one-shot that follows the object; null when the clip or the object is missing.</summary>
    public static AudioSource Play3D(string name, GameObject at, float minDistance, float maxDistance, SoundCategory category)
    {
        if (at == null) return null;
        AudioSource source = NewSource(name, GetClip(name), at.transform, Vector3.zero);
        if (source == null) return null;
        AudioFalloff.Apply(source, minDistance, maxDistance, category);
        PlayOnce(source, Delay(source.transform.position));
        return source;
    }

    public static void Play3DAt(string name, Vector3 position, float minDistance, float maxDistance, SoundCategory category)
    {
        PlayClipAt(GetClip(name), position, 1f, minDistance, maxDistance, category, 1f);
    }

    /// <summary>A loop that follows the object until the caller destroys the source's object.</summary>
    public static AudioSource Play3DLoop(string name, GameObject at, float minDistance, float maxDistance, SoundCategory category)
    {
        if (at == null) return null;
        AudioSource source = NewSource(name, GetClip(name), at.transform, Vector3.zero);
        if (source == null) return null;
        AudioFalloff.Apply(source, minDistance, maxDistance, category);
        source.loop = true;
        source.Play();
        return source;
    }

    public static void PlayClipAt(AudioClip clip, Vector3 position, float volume, float minDistance, float maxDistance,
        SoundCategory category, float pitch)
    {
        AudioSource source = NewSource(clip != null ? clip.name : null, clip, null, position);
        if (source == null) return;
        source.volume = volume;
        source.pitch = pitch;
        AudioFalloff.Apply(source, minDistance, maxDistance, category);
        PlayOnce(source, Delay(position));
    }

    static AudioSource NewSource(string name, AudioClip clip, Transform parent, Vector3 position)
    {
        if (clip == null) return null;
        var go = new GameObject("Sound " + name);
        if (parent != null) go.transform.SetParent(parent, false);
        else go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.clip = clip;
        return source;
    }

    /// <summary>Plays after the delay, and removes the object a little after the clip has ended.</summary>
    static void PlayOnce(AudioSource source, float delay)
    {
        if (delay > 0f)
        {
            if (runner == null)
            {
                var go = new GameObject("Audio Player");
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            runner.StartCoroutine(PlayLater(source, delay));
        }
        else source.Play();
        float length = source.clip.length / Mathf.Max(0.01f, Mathf.Abs(source.pitch));
        Object.Destroy(source.gameObject, delay + length + 0.2f);
    }

    static IEnumerator PlayLater(AudioSource source, float delay)
    {
        yield return new WaitForSecondsRealtime(delay);
        // The object it followed may have gone in the meantime.
        if (source != null) source.Play();
    }

    /// <summary>Seconds the sound takes to reach the listener; 0 with the delay switched off.</summary>
    public static float Delay(Vector3 position)
    {
        float speed = Spatial.speedOfSound;
        if (!SoundSettings.SpeedOfSoundDelay || speed <= 0f) return 0f;
        return Vector3.Distance(position, PlayerAudioListener.Position) / speed;
    }

    /// <summary>A RIFF WAVE file of 8-bit or 16-bit PCM.</summary>
    static AudioClip ReadWav(string path, string name)
    {
        byte[] b = File.ReadAllBytes(path);
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            throw new FormatException("not a RIFF WAVE file");
        int format = 0, channels = 0, rate = 0, bits = 0;
        for (int at = 12; at + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, at, 4);
            int size = BitConverter.ToInt32(b, at + 4);
            int body = at + 8;
            if (size < 0) break;
            if (id == "fmt " && body + 16 <= b.Length)
            {
                format = BitConverter.ToUInt16(b, body);
                channels = BitConverter.ToUInt16(b, body + 2);
                rate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToUInt16(b, body + 14);
            }
            else if (id == "data")
            {
                if (format != 1 || channels == 0 || (bits != 8 && bits != 16))
                    throw new FormatException($"format {format} with {bits} bits is not 8- or 16-bit PCM");
                // A data chunk that claims more than the file holds is read as far as it goes.
                int count = Math.Min(size, b.Length - body) / (bits / 8) / channels * channels;
                var data = new float[count];
                for (int i = 0; i < count; i++)
                    data[i] = bits == 8 ? (b[body + i] - 128) / 128f : BitConverter.ToInt16(b, body + 2 * i) / 32768f;
                AudioClip clip = AudioClip.Create(name, count / channels, channels, rate, false);
                clip.SetData(data, 0);
                return clip;
            }
            // Chunks are padded to an even length.
            at = body + size + (size & 1);
        }
        throw new FormatException("no data chunk");
    }
}
