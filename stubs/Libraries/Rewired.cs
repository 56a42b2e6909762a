// Stand-in for Rewired: players, controller maps and their action-element bindings.
namespace Rewired
{
    public partial class Player { }
    public partial class ControllerMap { }
    public partial class KeyboardMap : ControllerMap { }
    public partial class ActionElementMap { }
    public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }
    public enum ModifierKey { None, Control, Alt, Shift, Command }
    public enum ControllerElementType { Axis, Button }
    public enum Pole { Positive, Negative }
}
