/*
 * WaveInfo holds a loaded XNA WaveBank under a tag, and CueWrapper lets scripts read the state of
 * one XNA sound Cue and control it by member name. Scripts can only read or call through
 * GetMember, because SetMember refuses every name.
 */
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace RVIILib
{
    public sealed class WaveInfo : ContentInfo<WaveBank>
    {
        public WaveInfo(string tagName) : base(tagName)
        {
        }
    }

    /// <summary>
    /// スクリプトに公開される Cue クラスのラッパーです。
    /// </summary>
    public class CueWrapper : IHasMember
    {
        private Cue c;

        /// <summary>
        /// Keeps the given cue, and every member access goes to that same object.
        /// </summary>
        public CueWrapper(Cue c)
        {
            this.c = c;
        }

        public bool GetMember(string name, ScriptValue[] @params, out ScriptValue result)
        {
            // The out parameter must be assigned before the false return, so an unknown name
            // leaves result as a null string.
            result = (string)null;

            switch (name)
            {
                case "IsCreated":
                    result = c.IsCreated;
                    return true;
                case "IsPaused":
                    result = c.IsPaused;
                    return true;
                case "IsPlaying":
                    result = c.IsPlaying;
                    return true;
                case "IsPrepared":
                    result = c.IsPrepared;
                    return true;
                case "IsPreparing":
                    result = c.IsPreparing;
                    return true;
                case "IsStopped":
                    result = c.IsStopped;
                    return true;
                case "IsStopping":
                    result = c.IsStopping;
                    return true;
                case "Name":
                    result = c.Name;
                    return true;
                case "GetVariable":
                    // Method-style members take their arguments from @params: GetVariable reads a
                    // variable name from the first entry, and SetVariable reads a name and a float
                    // value.
                    result = c.GetVariable(@params[0].AsString());
                    return true;
                case "SetVariable":
                    c.SetVariable(@params[0].AsString(), @params[1].AsSingle());
                    return true;
                case "Play":
                    c.Play();
                    return true;
                case "Pause":
                    c.Pause();
                    return true;
                case "Resume":
                    c.Resume();
                    return true;
                case "Stop":
                    // The first argument is cast straight to AudioStopOptions, so a script passes
                    // the enum's numeric value.
                    c.Stop((AudioStopOptions)@params[0].AsInt32());
                    return true;
            }

            return false;
        }

        public bool SetMember(string name, ScriptValue[] @params)
        {
            return false;
        }
    }
}
