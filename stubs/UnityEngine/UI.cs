// Stand-in for Unity's UI, input and event types: plain holders.

namespace UnityEngine
{
    /// <summary>The keys of a standard keyboard, numbered as Unity numbers them (Rewired's key codes share the numbering).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4,
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : Behaviour
    {
        [SerializeField] Color tint = Color.white;
        /// <summary>
        /// Setting color here only stores it; Unity also marks the graphic for redraw.
        /// </summary>
        public Color color { get => tint; set => tint = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        [SerializeField] Sprite sp;
        [SerializeField] Type kind;
        [SerializeField] FillMethod method = FillMethod.Radial360;
        [SerializeField] float amount = 1f;
        [SerializeField] int origin;
        [SerializeField] bool aspect;
        public Sprite sprite { get => sp; set => sp = value; }
        public Type type { get => kind; set => kind = value; }
        public FillMethod fillMethod { get => method; set => method = value; }
        /// <summary>Clamped to 0..1 as Unity does.</summary>
        public float fillAmount { get => amount; set => amount = Mathf.Clamp01(value); }
        public int fillOrigin { get => origin; set => origin = value; }
        public bool preserveAspect { get => aspect; set => aspect = value; }
    }

}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
