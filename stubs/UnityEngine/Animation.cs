// Stand-in for Unity's legacy animation and animator: clips, curves and play state are kept, nothing is evaluated on a skeleton.
namespace UnityEngine
{
    public partial class Animation : Behaviour { }
    public partial class AnimationClip : Object { }
    public partial class AnimationState { }
    public partial class AnimationCurve { }
    public partial struct Keyframe { }
    public partial class Animator : Behaviour { }
    public partial class RuntimeAnimatorController : Object { }
}
