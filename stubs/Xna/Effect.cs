// Stand-in for XNA Framework 3.1 effects: nothing is compiled or drawn. An effect's parameters are the
// top-level bool, int, float and string declarations of its .fx text, typed, with their values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum CompilerOptions { None }
    public enum TargetPlatform { Windows }
    public enum EffectParameterType { Bool, Int32, Single, String }
    public struct CompilerMacro { }
    public abstract class CompilerIncludeHandler { }
    public class EffectPool { }

    public class CompiledEffect
    {
        private byte[] code;

        internal CompiledEffect(byte[] code, string errors)
        {
            this.code = code;
            ErrorsAndWarnings = errors;
        }

        public bool Success { get { return ErrorsAndWarnings.Length == 0; } }
        public string ErrorsAndWarnings { get; private set; }
        public byte[] GetEffectCode() { return code; }
    }

    public class EffectParameter
    {
        private object value;

        internal EffectParameter(EffectParameterType type, object value)
        {
            ParameterType = type;
            this.value = value;
        }

        public EffectParameterType ParameterType { get; private set; }

        public bool GetValueBoolean() { return (bool)value; }
        public int GetValueInt32() { return (int)value; }
        public float GetValueSingle() { return (float)value; }
        public string GetValueString() { return (string)value; }

        public void SetValue(bool value) { Set(EffectParameterType.Bool, value); }
        public void SetValue(int value) { Set(EffectParameterType.Int32, value); }
        public void SetValue(float value) { Set(EffectParameterType.Single, value); }
        public void SetValue(string value) { Set(EffectParameterType.String, value); }

        private void Set(EffectParameterType type, object value)
        {
            if (type != ParameterType)
                throw new InvalidCastException();
            this.value = value;
        }
    }

    public class EffectParameterCollection
    {
        private Dictionary<string, EffectParameter> parameters = new Dictionary<string, EffectParameter>();

        internal void Add(string name, EffectParameter parameter) { parameters[name] = parameter; }

        /// <summary>Returns null for a name the effect does not declare.</summary>
        public EffectParameter this[string name]
        {
            get
            {
                EffectParameter parameter;
                parameters.TryGetValue(name, out parameter);
                return parameter;
            }
        }
    }

    public class EffectPass
    {
        public void Begin() { }
        public void End() { }
    }

    public class EffectTechnique
    {
        private EffectPass[] passes = { new EffectPass() };

        public IEnumerable<EffectPass> Passes { get { return passes; } }
    }

    public class Effect
    {
        /// <summary>
        /// For a line such as "uniform float Scale = 0.5f;" group 1 is float, group 2 is Scale and
        /// group 3 is "0.5f"; a quoted string initializer keeps its quotes until the constructor
        /// trims them.
        /// </summary>
        private static readonly Regex Declaration = new Regex(
            @"^\s*(?:(?:uniform|extern|static|const)\s+)*(bool|int|float|string)\s+(\w+)\s*(?:=\s*(""[^""]*""|[^;]+?))?\s*;",
            RegexOptions.Multiline);

        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode, CompilerOptions options, EffectPool pool)
        {
            Parameters = new EffectParameterCollection();
            CurrentTechnique = new EffectTechnique();
            // Parameters come only from the text outside braces, so anything declared inside a
            // struct, function or technique block is skipped; XNA reads parameters from the
            // compiled effect instead.
            foreach (Match m in Declaration.Matches(TopLevel(Encoding.UTF8.GetString(effectCode))))
            {
                string init = m.Groups[3].Success ? m.Groups[3].Value.Trim() : null;
                switch (m.Groups[1].Value)
                {
                    case "bool":
                        // Only literal initializers are read: bool.Parse takes true or false, and
                        // an expression such as "1 + 2" makes Parse throw FormatException here,
                        // where XNA would have compiled it.
                        Parameters.Add(m.Groups[2].Value, new EffectParameter(EffectParameterType.Bool, init != null && bool.Parse(init)));
                        break;
                    case "int":
                        Parameters.Add(m.Groups[2].Value, new EffectParameter(EffectParameterType.Int32, init == null ? 0 : int.Parse(init, CultureInfo.InvariantCulture)));
                        break;
                    case "float":
                        Parameters.Add(m.Groups[2].Value, new EffectParameter(EffectParameterType.Single, init == null ? 0f : float.Parse(init.TrimEnd('f', 'F'), CultureInfo.InvariantCulture)));
                        break;
                    default:
                        Parameters.Add(m.Groups[2].Value, new EffectParameter(EffectParameterType.String, init == null ? string.Empty : init.Trim('"')));
                        break;
                }
            }
        }

        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechnique CurrentTechnique { get; private set; }

        public void Begin() { }
        public void End() { }

        /// <summary>Reads the .fx text; it fails when its braces do not balance.</summary>
        public static CompiledEffect CompileEffectFromFile(string effectFile, CompilerMacro[] preprocessorDefines,
            CompilerIncludeHandler includeHandler, CompilerOptions options, TargetPlatform platform)
        {
            // Nothing is compiled: the effect code is the UTF-8 source text, and the only error
            // reported is unbalanced braces, where XNA reports HLSL compiler errors.
            string text = File.ReadAllText(effectFile);
            string errors = TopLevel(text) == null ? effectFile + ": unbalanced braces" : string.Empty;
            return new CompiledEffect(Encoding.UTF8.GetBytes(text), errors);
        }

        /// <summary>The text outside every brace pair, or null when the braces do not balance.</summary>
        private static string TopLevel(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            int depth = 0;
            foreach (char c in text)
            {
                if (c == '{')
                    depth++;
                else if (c == '}' && --depth < 0)
                    return null;
                else if (depth == 0)
                    sb.Append(c);
            }
            return depth == 0 ? sb.ToString() : null;
        }
    }
}
