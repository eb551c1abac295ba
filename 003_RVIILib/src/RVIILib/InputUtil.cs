/*
 * Turns pad or keyboard input into a 32-bit mask each frame, with optional auto-repeat. PollState,
 * called once per frame, reads player one's pad, or builds a pad state from mapped keys when no
 * pad is connected. It then sets bit i of the mask when the input code that MapButton stored for
 * slot i is down. Masks are kept in a history, newest first, which GetState and GetPreviousState
 * read. MapButton, MapKeyToButton and SetInputInterval change shared static tables and take effect
 * on the next poll.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

public static class InputUtil
{
  /// <summary>
  /// Per-slot setting. Map is an input code understood by IsButtonDown, Interval1 and Interval2 are
  /// held-frame counts for the first and later repeats, and IntervalRef selects the live interval
  /// (0 means none).
  /// </summary>
  struct ButtonSetting
  {
    public byte Map;
    public byte Interval1;
    public byte Interval2;
    public byte IntervalRef;
  }

  private static ButtonSetting[] button_settings = new ButtonSetting[32];
  /// <summary>
  /// Indexed by input code, holding the key that imitates that code; only codes 1 to 4 and 41 to 44
  /// are read.
  /// </summary>
  private static byte[] key_button_map = new byte[64];
  /// <summary>
  /// Mask history: index 0 is this frame, index 1 the previous one, and 256 frames are kept.
  /// </summary>
  private static int[] state_buffer = new int[256];

  /// <summary>
  /// Codes not listed here read as up, including 0 for slots that were never mapped.
  /// </summary>
  private static bool IsButtonDown(GamePadState gps, int button)
  {
    switch (button)
    {
      case 1 /* A */: return gps.IsButtonDown(Buttons.A);
      case 2 /* B */: return gps.IsButtonDown(Buttons.B);
      case 3 /* X */: return gps.IsButtonDown(Buttons.X);
      case 4 /* Y */: return gps.IsButtonDown(Buttons.Y);
      case 5 /* LB */: return gps.IsButtonDown(Buttons.LeftShoulder);
      case 6 /* RB */: return gps.IsButtonDown(Buttons.RightShoulder);
      case 7 /* select */: return gps.IsButtonDown(Buttons.Back);
      case 8 /* start */: return gps.IsButtonDown(Buttons.Start);
      case 9 /* LS */: return gps.IsButtonDown(Buttons.LeftStick);
      case 10 /* RS */: return gps.IsButtonDown(Buttons.RightStick);
      case 32 /* big button */: return gps.IsButtonDown(Buttons.BigButton);

      case 33 /* dpad up */: return gps.IsButtonDown(Buttons.DPadUp);
      case 34 /* dpad up right */: return gps.IsButtonDown(Buttons.DPadUp | Buttons.DPadRight);
      case 35 /* dpad right */: return gps.IsButtonDown(Buttons.DPadRight);
      case 36 /* dpad down right */: return gps.IsButtonDown(Buttons.DPadDown | Buttons.DPadRight);
      case 37 /* dpad down */: return gps.IsButtonDown(Buttons.DPadDown);
      case 38 /* dpad down left */: return gps.IsButtonDown(Buttons.DPadDown | Buttons.DPadLeft);
      case 39 /* dpad left */: return gps.IsButtonDown(Buttons.DPadLeft);
      case 40 /* dpad up left */: return gps.IsButtonDown(Buttons.DPadUp | Buttons.DPadLeft);

      // A left-stick direction counts as down past half deflection, which the keyboard fallback's
      // full ±1 always reaches.
      case 41 /* stick left */: return gps.ThumbSticks.Left.X <= -0.5f;
      case 42 /* stick right */: return gps.ThumbSticks.Left.X >= 0.5f;
      case 43 /* stick up */: return gps.ThumbSticks.Left.Y >= 0.5f;
      case 44 /* stick down */: return gps.ThumbSticks.Left.Y <= -0.5f;

      case 45 /* LT */: return gps.IsButtonDown(Buttons.LeftTrigger);
      case 46 /* RT */: return gps.IsButtonDown(Buttons.RightTrigger);

      case 49 /* right stick left */: return gps.IsButtonDown(Buttons.RightThumbstickLeft);
      case 50 /* right stick right */: return gps.IsButtonDown(Buttons.RightThumbstickRight);
      case 51 /* right stick up */: return gps.IsButtonDown(Buttons.RightThumbstickUp);
      case 52 /* right stick down */: return gps.IsButtonDown(Buttons.RightThumbstickDown);
      default: break;
    }

    return false;
  }

  internal static void PollState()
  {
    GamePadState gps = GamePad.GetState(PlayerIndex.One);
    if (!gps.IsConnected)
    {
      KeyboardState ks = Keyboard.GetState();
      // Right wins over left, and up over down, when both keys are held.
      gps = new GamePadState(
        new GamePadThumbSticks(
          new Vector2(
            ks.IsKeyDown((Keys) key_button_map[42 /* stick right */]) ? 1 :
              (ks.IsKeyDown((Keys) key_button_map[41 /* stick left */]) ? -1 : 0),
            ks.IsKeyDown((Keys) key_button_map[43 /* stick up */]) ? 1 :
              (ks.IsKeyDown((Keys) key_button_map[44 /* stick down */]) ? -1 : 0)
          ),
          new Vector2()
        ),
        new GamePadTriggers(),
        new GamePadButtons(
          (ks.IsKeyDown((Keys) key_button_map[1 /* A */]) ? Buttons.A : 0) |
          (ks.IsKeyDown((Keys) key_button_map[2 /* B */]) ? Buttons.B : 0) |
          (ks.IsKeyDown((Keys) key_button_map[3 /* X */]) ? Buttons.X : 0) |
          (ks.IsKeyDown((Keys) key_button_map[4 /* Y */]) ? Buttons.Y : 0)
        ),
        new GamePadDPad()
      );
    }

    // Shifts the history one slot older; the oldest entry is dropped.
    for (int i = state_buffer.Length - 2; i >= 0; i--)
    {
      state_buffer[i + 1] = state_buffer[i];
    }

    int st = 0;
    for (int i = 0; i < button_settings.Length; i++)
    {
      if (IsButtonDown(gps, button_settings[i].Map))
      {
        st |= 1 << i;
      }
    }
    state_buffer[0] = st;

    // Auto-repeat: with Interval1 set to 20, a button held from frame 1 is checked each frame, and
    // on frame 20 all 20 newest entries hold its bit, so a repeat fires.
    for (int i = 0; i < button_settings.Length; i++)
    {
      ButtonSetting bs = button_settings[i];
      int st_interval = 0;
      if (bs.IntervalRef == 2)
      {
        st_interval = bs.Interval2;
      }
      else if (bs.IntervalRef == 1)
      {
        st_interval = bs.Interval1;
      }
      if (st_interval > 0)
      {
        int b = 1 << i;
        if ((state_buffer[0] & b) != 0)
        {
          bool ok = true;
          // Index 0 plus indexes 1 to st_interval-1 must all hold the bit, so st_interval
          // consecutive held frames are needed.
          for (int j = 1; j < st_interval; j++)
          {
            if ((state_buffer[j] & b) == 0)
            {
              ok = false;
              break;
            }
          }
          if (ok)
          {
            // Clearing the bit in the previous state makes this frame look like a fresh press. The
            // cleared entry then blocks the next repeat until it moves past the checked window.
            state_buffer[1] &= ~b;
            // Later repeats use Interval2 until a release sets IntervalRef back to Interval1.
            bs.IntervalRef = 2;
          }
        }
        else
        {
          bs.IntervalRef = 1;
        }
        button_settings[i] = bs;
      }
    }
  }

  public static void MapButton(int button, int index)
  {
    // index must be 0 to 31, and the input code is stored as a byte.
    button_settings[index].Map = (byte) button;
  }

  public static void MapKeyToButton(int key, int button)
  {
    // button must be below 64, and key is read as a Keys value.
    key_button_map[button] = (byte) key;
  }

  public static void SetInputInterval(int index, int time1, int time2)
  {
    var src = button_settings[index];
    src.Interval1 = (byte) time1;
    src.Interval2 = (byte) time2;
    // Repeat is on only when both intervals are nonzero; otherwise IntervalRef 0 makes PollState
    // skip the slot.
    if (time1 != 0 && time2 != 0)
    {
      src.IntervalRef = 1;
    }
    else
    {
      src.IntervalRef = 0;
    }
    button_settings[index] = src;
  }

  /// <summary>
  /// A press that begins this frame is set here and clear in GetPreviousState; auto-repeat
  /// recreates that same pattern.
  /// </summary>
  public static int GetState()
  {
    return state_buffer[0];
  }

  public static int GetPreviousState()
  {
    return state_buffer[1];
  }
}
