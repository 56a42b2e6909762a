// Stand-in for Unity's UI, input and event types: plain holders.
namespace UnityEngine
{
    public enum KeyCode { None = 0, Alpha1 = 49, Alpha2 = 50, C = 99, X = 120 }
}
namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour { }
    public partial class Image : Graphic { }
}
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
