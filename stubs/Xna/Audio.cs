// Stand-in for XNA Framework 3.1 audio: nothing is read or played; cues keep their state and variables.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Audio
{
    public enum AudioStopOptions { AsAuthored, Immediate }

    public class AudioEngine
    {
        private Dictionary<string, AudioCategory> categories = new Dictionary<string, AudioCategory>();

        /// <summary>
        /// The settings file is never opened, so a missing or bad path does not throw here as it
        /// does in XNA, which loads the file.
        /// </summary>
        public AudioEngine(string settingsFile) { }

        public void Update() { }

        public AudioCategory GetCategory(string name)
        {
            AudioCategory category;
            if (!categories.TryGetValue(name, out category))
                categories.Add(name, category = new AudioCategory());
            return category;
        }

    }

    public class AudioCategory
    {
        internal AudioCategory()
        {
            Volume = 1f;
        }

        /// <summary>Stand-in only: the volume last set.</summary>
        public float Volume { get; private set; }

        public void SetVolume(float volume) { Volume = volume; }
    }

    public class WaveBank : IDisposable
    {
        public WaveBank(AudioEngine audioEngine, string nonStreamingWaveBankFilename) { }
        public WaveBank(AudioEngine audioEngine, string streamingWaveBankFilename, int offset, short packetsize) { }

        public void Dispose() { }
    }

    public class SoundBank
    {
        public SoundBank(AudioEngine audioEngine, string filename) { }

        public Cue GetCue(string name) { return new Cue(name); }
    }

    public class Cue
    {
        private enum State { Prepared, Playing, Paused, Stopped }

        private State state = State.Prepared;
        private Dictionary<string, float> variables = new Dictionary<string, float>();

        internal Cue(string name) { Name = name; }

        public string Name { get; private set; }
        public bool IsCreated { get { return false; } }
        public bool IsPreparing { get { return false; } }
        public bool IsPrepared { get { return state == State.Prepared; } }
        public bool IsPlaying { get { return state == State.Playing || state == State.Paused; } }
        public bool IsPaused { get { return state == State.Paused; } }
        public bool IsStopping { get { return false; } }
        public bool IsStopped { get { return state == State.Stopped; } }

        public float GetVariable(string name)
        {
            float value;
            variables.TryGetValue(name, out value);
            return value;
        }

        public void SetVariable(string name, float value) { variables[name] = value; }

        public void Play() { state = State.Playing; }

        public void Pause() { if (state == State.Playing) state = State.Paused; }
        public void Resume() { if (state == State.Paused) state = State.Playing; }
        /// <summary>
        /// Both options stop the cue at once in this stub; in XNA, AsAuthored may let the cue play
        /// out its release and report IsStopping first.
        /// </summary>
        public void Stop(AudioStopOptions options) { state = State.Stopped; }
    }
}
