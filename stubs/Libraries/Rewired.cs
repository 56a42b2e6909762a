// Stand-in for Rewired: players, controller maps and their action-element bindings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    /// <summary>One input player: its keyboard map and the keys the host holds down.</summary>
    public partial class Player
    {
        public int id;
        public string name;
        /// <summary>
        /// A player here holds a single keyboard map in a public field; in Rewired a player's maps
        /// are reached through player.controllers.maps, and a player may hold several maps for each
        /// controller.
        /// </summary>
        public KeyboardMap keyboardMap = new KeyboardMap();
        readonly HashSet<int> held = new HashSet<int>();
        public Player(int id, string name) { this.id = id; this.name = name; }
        /// <summary>The host presses (true) or releases (false) a key.</summary>
        public void SetKey(KeyCode key, bool down) { if (down) held.Add((int)key); else held.Remove((int)key); }
        public bool GetKey(KeyboardKeyCode key) => held.Contains((int)key);
        /// <summary>True while the key of a binding's element id is held with all of its modifiers: the element fires, not the key the binding shows.</summary>
        public bool GetButton(int actionId) =>
            keyboardMap != null && keyboardMap.AllMaps.Any(m => m.actionId == actionId && GetKey(Keyboard.KeyOf(m.elementIdentifierId)) && ModifiersHeld(m));
        bool ModifiersHeld(ActionElementMap m)
        {
            foreach (var k in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
                switch (k)
                {
                    case ModifierKey.Control: if (!GetKey(KeyboardKeyCode.LeftControl) && !GetKey(KeyboardKeyCode.RightControl)) return false; break;
                    case ModifierKey.Alt: if (!GetKey(KeyboardKeyCode.LeftAlt) && !GetKey(KeyboardKeyCode.RightAlt)) return false; break;
                    case ModifierKey.Shift: if (!GetKey(KeyboardKeyCode.LeftShift) && !GetKey(KeyboardKeyCode.RightShift)) return false; break;
                    case ModifierKey.Command: if (!GetKey(KeyboardKeyCode.LeftCommand) && !GetKey(KeyboardKeyCode.RightCommand)) return false; break;
                }
            return true;
        }
    }

    public partial class ControllerMap
    {
        static int nextMapId = 1;
        protected readonly List<ActionElementMap> maps = new List<ActionElementMap>();
        public IEnumerable<ActionElementMap> AllMaps => maps.ToArray();
        public bool DeleteElementMap(int elementMapId) => maps.RemoveAll(m => m.id == elementMapId) > 0;
        public bool DeleteElementMapsWithAction(int actionId) => maps.RemoveAll(m => m.actionId == actionId) > 0;
        protected ActionElementMap Added(ActionElementMap m) { m.id = nextMapId++; maps.Add(m); return m; }
    }

    public partial class KeyboardMap : ControllerMap
    {
        public KeyboardMap() { }
        /// <summary>A copy with copies of every element map (ids kept).</summary>
        public KeyboardMap(KeyboardMap source)
        {
            foreach (var m in source.maps) { maps.Add(m.Copy()); }
        }
        /// <summary>Binds <paramref name="keyCode"/> to the action; the element id is the keyboard's id for that key.</summary>
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            var key = (KeyboardKeyCode)(int)keyCode;
            // A key outside this stub's short list, such as F1 (KeyCode 282) or a keypad key, is
            // not defined here, so binding it returns false and no map is added; Rewired's
            // KeyboardKeyCode covers the whole keyboard.
            if (key == KeyboardKeyCode.None || !Enum.IsDefined(typeof(KeyboardKeyCode), key)) return false;
            var m = new ActionElementMap
            {
                actionId = actionId, axisContribution = axisContribution, keyboardKeyCode = key,
                elementType = ControllerElementType.Button, elementIdentifierId = Keyboard.GetElementIdentifierId(key),
            };
            var mods = new[] { ModifierKey.Control, ModifierKey.Alt, ModifierKey.Shift, ModifierKey.Command }
                .Where(k => (modifierKeyFlags & (ModifierKeyFlags)(1 << ((int)k - 1))) != 0).ToArray();
            if (mods.Length > 0) m.modifierKey1 = mods[0];
            if (mods.Length > 1) m.modifierKey2 = mods[1];
            if (mods.Length > 2) m.modifierKey3 = mods[2];
            Added(m);
            return true;
        }
    }

    /// <summary>The keyboard's element identifiers: each key's id is its place in the keyboard's key list.</summary>
    public static partial class Keyboard
    {
        static readonly KeyboardKeyCode[] keys = ((KeyboardKeyCode[])Enum.GetValues(typeof(KeyboardKeyCode))).Where(k => k != KeyboardKeyCode.None).ToArray();
        public static int GetElementIdentifierId(KeyboardKeyCode key) => Array.IndexOf(keys, key);
        internal static KeyboardKeyCode KeyOf(int elementIdentifierId) =>
            elementIdentifierId >= 0 && elementIdentifierId < keys.Length ? keys[elementIdentifierId] : KeyboardKeyCode.None;
        public static string GetElementIdentifierName(int elementIdentifierId) => KeyOf(elementIdentifierId).ToString();
    }

    public partial class ActionElementMap
    {
        public int id { get; set; }
        public int actionId { get; set; }
        public int elementIdentifierId { get; set; }
        public string elementIdentifierName => Keyboard.GetElementIdentifierName(elementIdentifierId);
        public ControllerElementType elementType { get; set; }
        public Pole axisContribution { get; set; }
        public KeyboardKeyCode keyboardKeyCode { get; set; }
        public ModifierKey modifierKey1 { get; set; }
        public ModifierKey modifierKey2 { get; set; }
        public ModifierKey modifierKey3 { get; set; }
        internal ActionElementMap Copy() => (ActionElementMap)MemberwiseClone();
    }

    /// <summary>Keys numbered as Unity's KeyCode, so the two cast into each other.</summary>
    public enum KeyboardKeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand = 309, LeftCommand = 310,
    }
    [Flags] public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }
    public enum ModifierKey { None, Control, Alt, Shift, Command }
    public enum ControllerElementType { Axis, Button }
    public enum Pole { Positive, Negative }
}
