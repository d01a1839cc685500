/*
 * Reads the combined-session modifier flags at each call and reports whether Shift is held, or
 * whether Command, which serves as the selection toggle, is held.
 */
namespace Melreto.Studio.Utilities;

using CoreGraphics;

internal static class KeyboardModifierState
{
  public static bool IsShiftPressed()
  {
    var flags = CGEventSource.GetFlagsState(CGEventSourceStateID.CombinedSession);
    return flags.HasFlag(CGEventFlags.Shift);
  }

  public static bool IsSelectionTogglePressed()
  {
    var flags = CGEventSource.GetFlagsState(CGEventSourceStateID.CombinedSession);
    return flags.HasFlag(CGEventFlags.Command);
  }
}
