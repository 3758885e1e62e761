/*
 * Names the three modifier keys, Ctrl, Shift and Alt, as choices.
 */
namespace GpxTool.Settings;

public enum EditModifier
{
    Ctrl
  , Shift
  , Alt
}
