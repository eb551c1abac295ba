/*
 * Extends the script engine with application commands for save data, screen size, full screen,
 * textures, shaders, wave banks, sound cues and input mapping, all working through
 * Johan_Sebastian_Bach.Global or InputUtil. Construction starts the given module as the first
 * script process and keeps it for subclasses. GetCommandMap copies the base command table and adds
 * each cmd method under its script name, which is how scripts reach them. Load and unload commands
 * act on the content element passed as the first argument, and their boolean result reports
 * whether anything changed. ApplyFullScreenEffect lets subclasses run the current frame through a
 * shader.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RVIILib
{
    public abstract class AppActionEngine : ScriptEngine
    {
        private ScriptEngine.ActionProcessInfo myFirstProcess;

        /// <summary>
        /// 最初に開始されたスクリプトの実行情報を取得します。
        /// </summary>
        protected ScriptEngine.ActionProcessInfo FirstProcess { get { return this.myFirstProcess; } }

        protected AppActionEngine(Action.UnregisterActionCallback unreg, ModuleInfo script, ScriptValue[] args)
            : base(unreg, Johan_Sebastian_Bach.Global)
        {
            // This runs before any derived constructor body, so the script process is started as
            // soon as the engine object is built.
            this.myFirstProcess = base.BeginProcess(script, args);
        }

        //
        // アプリケーション用の組み込みスクリプト関数
        //

        private ScriptValue cmdLoadData(ScriptValue[] @params)
        {
            // Passes an integer and two strings to Load in that order and wraps its result as a
            // script value.
            return new ScriptValue(Johan_Sebastian_Bach.Global.Load(@params[0].AsInt32(), @params[1].AsString(), @params[2].AsString()));
        }

        private ScriptValue cmdSaveData(ScriptValue[] @params)
        {
            return Johan_Sebastian_Bach.Global.Save(@params[0].AsInt32(), @params[1].AsString(), @params[2].AsString());
        }

        private ScriptValue cmdGetScreenSize(ScriptValue[] @params)
        {
            var ppm = Johan_Sebastian_Bach.Global.Game.GraphicsDevice.PresentationParameters;
            // Reads the back buffer dimensions from the presentation parameters and returns them
            // to the script as a point.
            return new ScriptValue(new PointWrapper(ppm.BackBufferWidth, ppm.BackBufferHeight));
        }

        private ScriptValue cmdToggleFullScreen(ScriptValue[] @params)
        {
            return Johan_Sebastian_Bach.Global.ToggleFullScreen();
        }

        //
        // 描画処理
        //

        private ScriptValue cmdLoadTexture(ScriptValue[] @params)
        {
            TextureInfo io = (TextureInfo)@params[0].Instance;
            // Loads only when no texture is held yet. It returns true after reading the file named
            // by the element's "Path" data, or false if a texture is already loaded, so a repeated
            // call keeps the existing texture.
            if (io.Instance == null)
            {
                io.Instance = Microsoft.Xna.Framework.Graphics.Texture2D.FromFile(Johan_Sebastian_Bach.Global.Game.GraphicsDevice, io.GetData("Path").AsString());
                return true;
            }
            else
            {
                return false;
            }
        }

        private ScriptValue cmdUnloadTexture(ScriptValue[] @params)
        {
            TextureInfo io = (TextureInfo)@params[0].Instance;
            if (io.Instance != null)
            {
                // Disposing before clearing Instance frees the texture. A second unload finds null
                // and returns false, and a later LoadTexture can load it again.
                io.Instance.Dispose();
                io.Instance = null;
                return true;
            }
            else
            {
                return false;
            }
        }

        private ScriptValue cmdGetShaderParam(ScriptValue[] @params)
        {
            ShaderInfo io = (ShaderInfo)@params[0].Instance;
            // Looks up the parameter by the name in the second argument and returns its value
            // according to its declared type. Only Bool, Int32, Single and String are supported;
            // any other type throws.
            var ep = io.Instance.Parameters[@params[1].AsString()];

            switch (ep.ParameterType)
            {
                case Microsoft.Xna.Framework.Graphics.EffectParameterType.Bool:
                    return ep.GetValueBoolean();
                case Microsoft.Xna.Framework.Graphics.EffectParameterType.Int32:
                    return ep.GetValueInt32();
                case Microsoft.Xna.Framework.Graphics.EffectParameterType.Single:
                    return ep.GetValueSingle();
                case Microsoft.Xna.Framework.Graphics.EffectParameterType.String:
                    return ep.GetValueString();
                default:
                    throw new Exception("取得できない種類のパラメータです。");
            }
        }

        private ScriptValue cmdSetShaderParam(ScriptValue[] @params)
        {
            ShaderInfo io = (ShaderInfo)@params[0].Instance;
            // Reads the third argument with the converter matching the parameter's declared type;
            // for example, a Single parameter gets @params[2].AsSingle().
            var ep = io.Instance.Parameters[@params[1].AsString()];

            switch (ep.ParameterType)
            {
                case Microsoft.Xna.Framework.Graphics.EffectParameterType.Bool:
                    ep.SetValue(@params[2].AsBoolean());
                    return true;
                case Microsoft.Xna.Framework.Graphics.EffectParameterType.Int32:
                    ep.SetValue(@params[2].AsInt32());
                    return true;
                case Microsoft.Xna.Framework.Graphics.EffectParameterType.Single:
                    ep.SetValue(@params[2].AsSingle());
                    return true;
                case Microsoft.Xna.Framework.Graphics.EffectParameterType.String:
                    ep.SetValue(@params[2].AsString());
                    return true;
                default:
                    throw new Exception("設定できない種類のパラメータです。");
            }
        }

        //
        // 音声処理
        //

        private ScriptValue cmdLoadWaveBank(ScriptValue[] @params)
        {
            WaveInfo io = (WaveInfo)@params[0].Instance;

            if (io.Instance == null)
            {
                // Non-streaming banks load from "Path" alone; streaming banks also need the
                // "Offset" entry and the "Packet" entry, which is read as a 16-bit value.
                var isStreaming = io.GetData("IsStreaming");
                if (!isStreaming.AsBoolean())
                {
                    io.Instance = new Microsoft.Xna.Framework.Audio.WaveBank(Johan_Sebastian_Bach.Global.AudioEngine, io.GetData("Path").AsString());
                }
                else
                {
                    io.Instance = new Microsoft.Xna.Framework.Audio.WaveBank(Johan_Sebastian_Bach.Global.AudioEngine, io.GetData("Path").AsString(), io.GetData("Offset").AsInt32(), io.GetData("Packet").AsInt16());
                    // The audio engine is updated once right after a streaming bank is created,
                    // before the command returns.
                    Johan_Sebastian_Bach.Global.AudioEngine.Update();
                }

                return true;
            }
            else
            {
                return false;
            }

        }

        private ScriptValue cmdUnloadWaveBank(ScriptValue[] @params)
        {
            WaveInfo io = (WaveInfo)@params[0].Instance;

            if (io.Instance != null)
            {
                // Same pattern as UnloadTexture: dispose, clear, and return false if nothing was
                // loaded.
                io.Instance.Dispose();
                io.Instance = null;
                return true;
            }
            else
            {
                return false;
            }
        }

        private ScriptValue cmdPlayAudio(ScriptValue[] @params)
        {
            // Gets a new cue by name from the global sound bank and starts it. The returned
            // wrapper lets the script query or stop that same cue later.
            var cue = Johan_Sebastian_Bach.Global.SoundBank.GetCue(@params[0].AsString());
            cue.Play();
            return new ScriptValue(new CueWrapper(cue));
        }

        private ScriptValue cmdSetVolume(ScriptValue[] @params)
        {
            // Volume is given as an integer percentage, so 50 becomes 0.5f. The division is done
            // in float, so a value like 33 keeps its fraction.
            Johan_Sebastian_Bach.Global.AudioEngine.GetCategory(@params[0].AsString()).SetVolume(@params[1].AsInt32() / 100.0f);
            return 0;
        }

        //
        // 入力処理
        //

        private ScriptValue cmdMapButtonToInput(ScriptValue[] @params)
        {
            // The second argument is reduced by one before InputUtil sees it, so a script value of
            // 1 is passed as 0. SetInputInterval does the same with its first argument.
            InputUtil.MapButton(@params[0].AsInt32(), @params[1].AsInt32() - 1);
            return 0;
        }

        private ScriptValue cmdMapKeyToButton(ScriptValue[] @params)
        {
            InputUtil.MapKeyToButton(@params[0].AsInt32(), @params[1].AsInt32());
            return 0;
        }

        private ScriptValue cmdSetInputInterval(ScriptValue[] @params)
        {
            InputUtil.SetInputInterval(@params[0].AsInt32() - 1, @params[1].AsInt32(), @params[2].AsInt32());
            return 0;
        }

        private ScriptValue cmdGetInputState(ScriptValue[] @params)
        {
            return InputUtil.GetState();
        }

        private ScriptValue cmdGetPreviousInputState(ScriptValue[] @params)
        {
            return InputUtil.GetPreviousState();
        }

        /// <summary>
        /// ScriptEngine.GetCommandMap をオーバーライドし、既定のコマンドを拡張します。
        /// </summary>
        /// <returns>
        /// コマンド名と実装の対応表。
        /// </returns>
        protected override IDictionary<string, CommandImpl> GetCommandMap()
        {
            // Starting from a copy keeps the base commands. Dictionary.Add throws if the base
            // table already has one of the names added below.
            var map = new Dictionary<string, CommandImpl>(base.GetCommandMap());

            map.Add("LoadData", new CommandImpl(this.cmdLoadData));
            map.Add("SaveData", new CommandImpl(this.cmdSaveData));
            map.Add("GetScreenSize", new CommandImpl(this.cmdGetScreenSize));
            map.Add("ToggleFullScreen", new CommandImpl(this.cmdToggleFullScreen));

            map.Add("LoadTexture", new CommandImpl(this.cmdLoadTexture));
            map.Add("UnloadTexture", new CommandImpl(this.cmdUnloadTexture));
            map.Add("GetShaderParam", new CommandImpl(this.cmdGetShaderParam));
            map.Add("SetShaderParam", new CommandImpl(this.cmdSetShaderParam));

            map.Add("LoadWaveBank", new CommandImpl(this.cmdLoadWaveBank));
            map.Add("UnloadWaveBank", new CommandImpl(this.cmdUnloadWaveBank));
            map.Add("PlayAudio", new CommandImpl(this.cmdPlayAudio));
            map.Add("SetVolume", new CommandImpl(this.cmdSetVolume));

            map.Add("MapButtonToInput", new CommandImpl(this.cmdMapButtonToInput));
            map.Add("MapKeyToButton", new CommandImpl(this.cmdMapKeyToButton));
            map.Add("SetInputInterval", new CommandImpl(this.cmdSetInputInterval));
            map.Add("GetInputState", new CommandImpl(this.cmdGetInputState));
            map.Add("GetPreviousInputState", new CommandImpl(this.cmdGetPreviousInputState));

            return map;
        }

        //
        // ヘルパ
        //

        /// <summary>
        /// シェーダーを使用し、フレームバッファ全体になんらかの効果をかけます。
        /// </summary>
        /// <param name="r">描画オブジェクト</param>
        /// <param name="fx">シェーダー</param>
        protected void ApplyFullScreenEffect(IGraphicsDevice r, Microsoft.Xna.Framework.Graphics.Effect fx)
        {
            var go = (GraphicsObjects)r;
            var dev = Johan_Sebastian_Bach.Global.Game.GraphicsDevice;
            // Target 0 must currently be a RenderTarget2D, and the SpriteBatch must already be
            // begun, since the next step ends it.
            var oldRT = (Microsoft.Xna.Framework.Graphics.RenderTarget2D)dev.GetRenderTarget(0);

            go.SpriteBatch.End();

            // Target 0 is moved off oldRT before GetTexture so the texture reflects what was drawn
            // so far. The frame is then drawn back onto that same target.
            dev.SetRenderTarget(0, null);
            var tex = oldRT.GetTexture();

            dev.SetRenderTarget(0, oldRT);
            // Immediate sorting makes each Draw run while the pass set up by ps.Begin is active.
            // No blending lets the shaded result replace the old pixels instead of mixing with
            // them.
            go.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteBlendMode.None, Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, Microsoft.Xna.Framework.Graphics.SaveStateMode.None);

            fx.Begin();

            foreach (var ps in fx.CurrentTechnique.Passes)
            {
                ps.Begin();
                // Draws the full texture at the origin once for each pass of the current
                // technique.
                go.SpriteBatch.Draw(tex, Microsoft.Xna.Framework.Vector2.Zero, Microsoft.Xna.Framework.Graphics.Color.White);
                ps.End();
            }

            fx.End();

            go.SpriteBatch.End();
            // Leaves the batch begun again with alpha blending for further drawing.
            go.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteBlendMode.AlphaBlend);
        }
    }
}
