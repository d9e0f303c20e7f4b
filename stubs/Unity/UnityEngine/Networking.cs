// Stand-in for Unity's UnityWebRequest and audio downloads (UnityEngine.Networking): only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;

namespace UnityEngine.Networking
{
    // Only file:// URIs are served (there is no network). The file is read when the request is sent; the
    // request reports done, with its result, once the frame has moved on, as a download would.
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        readonly AudioType audioType;
        Result outcome;
        string failure;
        int sentFrame = -1;
        internal AudioClip audioClip;

        internal UnityWebRequest(string uri, AudioType audioType)
        {
            url = uri;
            this.audioType = audioType;
        }

        public string url { get; }
        public bool isDone => sentFrame >= 0 && Time.frameCount != sentFrame;
        public Result result => isDone ? outcome : Result.InProgress;
        public string error => isDone ? failure : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sentFrame >= 0) throw new InvalidOperationException("UnityWebRequest has already been sent; create a new one.");
            sentFrame = Time.frameCount;
            Load();
            return new UnityWebRequestAsyncOperation(this);
        }

        void Load()
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsFile)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }
            string path = uri.LocalPath;
            if (!File.Exists(path))
            {
                Fail(Result.ConnectionError, "Cannot open file: " + path + " (not found)");
                return;
            }
            // Unity also decodes compressed types such as OGG and MP3. Here any type other than
            // WAV ends in DataProcessingError without reading the file.
            if (audioType != AudioType.WAV)
            {
                Fail(Result.DataProcessingError, "Only WAV audio can be decoded here, not " + audioType);
                return;
            }
            try
            {
                audioClip = DecodeWav(path);
                outcome = Result.Success;
            }
            catch (Exception e)
            {
                Fail(Result.DataProcessingError, "Error: Cannot create AudioClip from " + path + ": " + e.Message);
            }
        }

        void Fail(Result result, string message)
        {
            outcome = result;
            failure = message;
        }

        static AudioClip DecodeWav(string path)
        {
            using var reader = new WaveFileReader(path);
            ISampleProvider provider = reader.ToSampleProvider();
            int channels = provider.WaveFormat.Channels;
            var samples = new List<float>();
            var buffer = new float[4096 * channels];
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++) samples.Add(buffer[i]);
            }
            int frames = samples.Count / channels;
            if (frames == 0) throw new FormatException("the file holds no samples");
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, channels, provider.WaveFormat.SampleRate, false);
            clip.SetData(samples.GetRange(0, frames * channels).ToArray(), 0);
            return clip;
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }
        public override bool isDone => webRequest.isDone;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        // The clip of a finished, successful request; null otherwise.
        public static AudioClip GetContent(UnityWebRequest www) =>
            www.result == UnityWebRequest.Result.Success ? www.audioClip : null;
    }
}
