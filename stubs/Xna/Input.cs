// Stand-in for XNA Framework 3.1 input: no game pad is connected, and the keyboard holds only the keys
// that a test sets through Keyboard.HeldKeys.
using System;

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>Key values are Windows virtual-key codes.</summary>
    public enum Keys { None = 0 }

    [Flags]
    public enum Buttons
    {
        DPadUp = 1, DPadDown = 2, DPadLeft = 4, DPadRight = 8, Start = 16, Back = 32, LeftStick = 64, RightStick = 128,
        LeftShoulder = 256, RightShoulder = 512, BigButton = 2048, A = 4096, B = 8192, X = 16384, Y = 32768,
        RightTrigger = 4194304, LeftTrigger = 8388608,
        RightThumbstickUp = 16777216, RightThumbstickDown = 33554432, RightThumbstickRight = 67108864, RightThumbstickLeft = 134217728,
    }

    public struct KeyboardState
    {
        private Keys[] held;

        internal KeyboardState(Keys[] held) { this.held = held; }

        public bool IsKeyDown(Keys key) { return key != Keys.None && Array.IndexOf(held, key) >= 0; }
    }

    public static class Keyboard
    {
        /// <summary>Stand-in only: the held keys as comma-separated key codes, set by a test ("" holds none).</summary>
        public static string HeldKeys { get; set; }

        public static KeyboardState GetState()
        {
            // For example "65,,66" holds keys 65 and 66, since empty entries are dropped; an entry
            // that is not an integer makes int.Parse throw FormatException.
            string[] codes = (HeldKeys ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return new KeyboardState(Array.ConvertAll(codes, code => (Keys)int.Parse(code)));
        }
    }

    public struct GamePadThumbSticks
    {
        public GamePadThumbSticks(Vector2 leftThumbstick, Vector2 rightThumbstick) : this()
        {
            Left = leftThumbstick;
            Right = rightThumbstick;
        }

        public Vector2 Left { get; private set; }
        public Vector2 Right { get; private set; }
    }

    public struct GamePadTriggers
    {
        /// <summary>
        /// With no constructor, both triggers always read 0, so LeftTrigger and RightTrigger are
        /// never derived as pressed; XNA's GamePadTriggers takes the two values.
        /// </summary>
        public float Left { get; private set; }
        public float Right { get; private set; }
    }

    public struct GamePadButtons
    {
        internal Buttons Pressed;

        public GamePadButtons(Buttons buttons) { Pressed = buttons; }
    }

    public struct GamePadDPad
    {
        internal Buttons Pressed;
    }

    public struct GamePadState
    {
        private Buttons pressed;

        public GamePadState(GamePadThumbSticks thumbSticks, GamePadTriggers triggers, GamePadButtons buttons, GamePadDPad dPad) : this()
        {
            ThumbSticks = thumbSticks;
            IsConnected = true;
            pressed = buttons.Pressed | dPad.Pressed
                | (triggers.Left >= 0.5f ? Buttons.LeftTrigger : 0) | (triggers.Right >= 0.5f ? Buttons.RightTrigger : 0)
                | (thumbSticks.Right.X <= -0.5f ? Buttons.RightThumbstickLeft : 0) | (thumbSticks.Right.X >= 0.5f ? Buttons.RightThumbstickRight : 0)
                | (thumbSticks.Right.Y >= 0.5f ? Buttons.RightThumbstickUp : 0) | (thumbSticks.Right.Y <= -0.5f ? Buttons.RightThumbstickDown : 0);
        }

        public bool IsConnected { get; private set; }
        public GamePadThumbSticks ThumbSticks { get; private set; }

        /// <summary>True when every one of the given buttons is pressed.</summary>
        public bool IsButtonDown(Buttons button) { return button != 0 && (pressed & button) == button; }
    }

    public static class GamePad
    {
        public static GamePadState GetState(PlayerIndex playerIndex) { return new GamePadState(); }
    }
}
