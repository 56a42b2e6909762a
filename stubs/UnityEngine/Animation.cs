// Stand-in for Unity's legacy animation and animator: clips, curves and play state are kept; a clip is sampled onto the transforms it names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    /// <summary>The legacy Animation component: named states over clips, advanced by its own Update and applied to the rig.</summary>
    [DefaultExecutionOrder(-32000)]
    public partial class Animation : Behaviour, IEnumerable
    {
        [SerializeField] List<string> names = new List<string>();
        [SerializeField] List<AnimationClip> clips = new List<AnimationClip>();
        [SerializeField] public WrapMode wrapMode;
        [SerializeField] public AnimationCullingType cullingType;
        readonly List<AnimationState> states = new List<AnimationState>();

        List<AnimationState> States()
        {
            // States are made on first use from the serialised clip list (a clone builds its own).
            for (int i = states.Count; i < names.Count; i++)
                states.Add(new AnimationState { name = names[i], clip = clips[i], wrapMode = clips[i].wrapMode != WrapMode.Default ? clips[i].wrapMode : wrapMode });
            return states;
        }
        public AnimationState this[string name] => States().FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => States().ToArray().GetEnumerator();
        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) throw new NullReferenceException("AddClip: clip is null");
            int i = names.IndexOf(newName);
            if (i >= 0) { clips[i] = clip; States()[i].clip = clip; return; }
            names.Add(newName); clips.Add(clip);
        }
        public AnimationClip GetClip(string name) { int i = names.IndexOf(name); return i >= 0 ? clips[i] : null; }

        public bool Play(string name, PlayMode mode = PlayMode.StopSameLayer)
        {
            var st = this[name];
            if (st == null) return false;
            foreach (var s in States()) if (s != st && (mode == PlayMode.StopAll || s.layer == st.layer)) s.Stop();
            if (!st.enabled) st.time = 0f;
            st.enabled = true; st.weight = 1f; st.fadeRate = 0f;
            return true;
        }
        /// <summary>Fades <paramref name="name"/> in and the other states of its layer out over <paramref name="fadeLength"/> seconds.</summary>
        public void CrossFade(string name, float fadeLength = 0.3f, PlayMode mode = PlayMode.StopSameLayer)
        {
            var st = this[name];
            if (st == null) throw new ArgumentException("CrossFade: no animation state named " + name);
            if (fadeLength <= 0f) { Play(name, mode); return; }
            if (!st.enabled) { st.time = 0f; st.weight = 0f; st.enabled = true; }
            st.fadeRate = 1f / fadeLength;
            foreach (var s in States())
                if (s != st && s.enabled && (mode == PlayMode.StopAll || s.layer == st.layer)) s.fadeRate = -1f / fadeLength;
        }
        public void Stop() { foreach (var s in States()) s.Stop(); }

        /// <summary>Applies the strongest enabled state to the rig at its current time.</summary>
        public void Sample()
        {
            AnimationState best = null;
            // Only the single enabled state with the highest weight is applied, so a crossfade
            // switches pose abruptly rather than mixing; Unity blends all enabled states by their
            // weights.
            foreach (var s in States()) if (s.enabled && s.weight > 0f && (best == null || s.weight >= best.weight)) best = s;
            best?.clip.SampleAnimation(gameObject, best.SampleTime);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (var s in States())
            {
                if (!s.enabled) continue;
                s.time += dt * s.speed;
                if (s.fadeRate != 0f)
                {
                    s.weight = Mathf.Clamp01(s.weight + s.fadeRate * dt);
                    if (s.weight >= 1f && s.fadeRate > 0f) s.fadeRate = 0f;
                    if (s.weight <= 0f && s.fadeRate < 0f) { s.Stop(); continue; }
                }
                // A state that plays once ends (and rewinds) when it runs past its end.
                bool once = s.wrapMode == WrapMode.Once || s.wrapMode == WrapMode.Default;
                if (once && (s.speed > 0f ? s.time >= s.length : s.speed < 0f && s.time <= 0f)) s.Stop();
            }
        }
        void LateUpdate() => Sample();
    }

    public partial class AnimationState
    {
        internal float fadeRate;
        public string name { get; set; }
        public AnimationClip clip { get; internal set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; }
        public bool enabled { get; set; }
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip ? clip.length : 0f;
        internal void Stop() { enabled = false; time = 0f; weight = 0f; fadeRate = 0f; }
        internal float SampleTime =>
            wrapMode == WrapMode.Loop ? Mathf.Repeat(time, length) : wrapMode == WrapMode.PingPong ? Mathf.PingPong(time, length) : Mathf.Clamp(time, 0f, length);
        public static implicit operator bool(AnimationState s) => s != null;
    }

    public partial class AnimationClip : Object
    {
        [Serializable]
        internal class Binding { public string path, property; public Type type; public AnimationCurve curve; }
        [SerializeField] internal List<Binding> bindings = new List<Binding>();
        ILookup<string, Binding> byPath;   // the transform bindings grouped by path, made on first sample
        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        /// <summary>The time of the last key over all curves.</summary>
        public float length => bindings.Select(b => b.curve.length > 0 ? b.curve[b.curve.length - 1].time : 0f).DefaultIfEmpty(0f).Max();

        /// <summary>Binds <paramref name="curve"/> to a property of the object at <paramref name="relativePath"/>; a null curve removes the binding.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            byPath = null;
            bindings.RemoveAll(b => b.path == relativePath && b.type == type && b.property == propertyName);
            if (curve != null) bindings.Add(new Binding { path = relativePath, type = type, property = propertyName, curve = curve });
        }

        /// <summary>Flips the sign of rotation keys whose quaternion points away from the previous key, so blends take the short way.</summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (var g in bindings.Where(b => typeof(Transform).IsAssignableFrom(b.type)).GroupBy(b => b.path))
            {
                var q = "xyzw".Select(c => g.FirstOrDefault(b => Channel(b.property) == "localRotation." + c)?.curve).ToArray();
                if (q.Any(c => c == null) || q.Any(c => c.length != q[0].length)) continue;
                var keys = q.Select(c => c.keys).ToArray();
                bool flipped = false;   // whether the previous key was negated
                for (int i = 1; i < keys[0].Length; i++)
                {
                    float dot = 0f;
                    for (int c = 0; c < 4; c++) dot += keys[c][i].value * keys[c][i - 1].value * (flipped ? -1f : 1f);
                    flipped = dot < 0f;
                    if (flipped)
                        for (int c = 0; c < 4; c++) { var k = keys[c][i]; k.value = -k.value; k.inTangent = -k.inTangent; k.outTangent = -k.outTangent; keys[c][i] = k; }
                }
                for (int c = 0; c < 4; c++) q[c].keys = keys[c];
            }
        }
        static string Channel(string property)
        {
            // Unity's serialised names (m_LocalPosition.x) and the script names (localPosition.x) mean the same channel.
            var p = property.StartsWith("m_") ? property.Substring(2) : property;
            return p.Length > 0 ? char.ToLowerInvariant(p[0]) + p.Substring(1) : p;
        }

        /// <summary>Evaluates every transform curve at <paramref name="time"/> and writes the values to the transforms found by path under <paramref name="go"/>.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            // Only Transform bindings to local position, rotation and scale are written here;
            // Unity's SampleAnimation also applies curves bound to other components and
            // properties.
            byPath = byPath ?? bindings.Where(b => typeof(Transform).IsAssignableFrom(b.type)).ToLookup(b => b.path);
            foreach (var g in byPath)
            {
                var t = string.IsNullOrEmpty(g.Key) ? go.transform : go.transform.Find(g.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, s = t.localScale;
                var r = t.localRotation;
                bool setP = false, setR = false, setS = false;
                foreach (var b in g)
                {
                    var ch = Channel(b.property);
                    int dot = ch.IndexOf('.');
                    if (dot < 0) continue;
                    int axis = "xyzw".IndexOf(ch[dot + 1]);
                    float v = b.curve.Evaluate(time);
                    switch (ch.Substring(0, dot))
                    {
                        case "localPosition": if (axis < 3) { p[axis] = v; setP = true; } break;
                        case "localScale": if (axis < 3) { s[axis] = v; setS = true; } break;
                        case "localRotation":
                            if (axis == 0) r.x = v; else if (axis == 1) r.y = v; else if (axis == 2) r.z = v; else r.w = v;
                            setR = true; break;
                    }
                }
                if (setP) t.localPosition = p;
                if (setR) t.localRotation = r;
                if (setS) t.localScale = s;
            }
        }
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        [SerializeField] Keyframe[] ks;
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => (Keyframe[])ks.Clone(); set => ks = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public int length => ks.Length;
        public Keyframe this[int i] => ks[i];

        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float slope = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, slope), new Keyframe(t1, v1, slope, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));

        /// <summary>Cubic Hermite between the keys around <paramref name="time"/> using their tangents; an infinite tangent holds the left value.</summary>
        public float Evaluate(float time)
        {
            if (ks.Length == 0) return 0f;
            if (ks.Length == 1) return ks[0].value;
            float start = ks[0].time, end = ks[ks.Length - 1].time, span = end - start;
            if (time < start || time > end)
            {
                var mode = time < start ? preWrapMode : postWrapMode;
                if (mode == WrapMode.Loop && span > 0f) time = start + Mathf.Repeat(time - start, span);
                else if (mode == WrapMode.PingPong && span > 0f) time = start + Mathf.PingPong(time - start, span);
                else return time < start ? ks[0].value : ks[ks.Length - 1].value;
            }
            int i = 1;
            while (i < ks.Length - 1 && ks[i].time < time) i++;
            Keyframe a = ks[i - 1], b = ks[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return time >= b.time ? b.value : a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
    }

    public partial class RuntimeAnimatorController : Object { }

    /// <summary>The Mecanim animator: only its controller is kept.</summary>
    public partial class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController controller;
        public RuntimeAnimatorController runtimeAnimatorController { get => controller; set => controller = value; }
    }
}
