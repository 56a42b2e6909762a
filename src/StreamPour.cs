using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GaaraMod
{
    // The sand being poured onto a burial: a few streams that flow, hold, then fade out.
    // Streams left over from an earlier pour are reused where possible.
    public sealed class StreamPour : MonoBehaviour
    {
        /// <summary>
        /// Seconds. Each stream holds full for Hold plus its own lag, then fades over Fade.
        /// </summary>
        public static float Hold = 0.6f, Fade = 1.5f, Width = 0.075f, Source = 0.045f;
        public static int MaxStreams = 3;
        // Releases in a frame up to this index get the full stream count.
        public static int FreshFirst = 0;

        private readonly List<SandTrickle> ts = new List<SandTrickle>();
        private readonly List<float> lag = new List<float>();
        private float t0;

        /// <summary>
        /// reuse must not be null. A destroyed entry in it is replaced by a new stream.
        /// </summary>
        public static void Begin(Vector3 c, float r, float groundY, List<SandTrickle> reuse, int idxThisFrame)
        {
            var go = new GameObject("GaaraBurialPour");
            go.transform.position = c;
            var sp = go.AddComponent<StreamPour>();
            sp.t0 = Time.time;

            // The first releases of a frame get MaxStreams; later ones only as many as there
            // are streams to reuse, but at least one.
            int want = idxThisFrame <= FreshFirst ? MaxStreams : Mathf.Max(1, Mathf.Min(MaxStreams, reuse.Count));
            // r = 4 gives 2, and anything under 0.5 gives 0.71, so width and source grow with the
            // square root of r.
            float span = Mathf.Sqrt(Mathf.Max(0.5f, r));
            float a0 = Random.value * 6.283f;
            // With FreshFirst at 0, only a frame's first release gets MaxStreams. After that, 2
            // reusable streams give 2 and none gives 1.
            for (int i = 0; i < want; i++)
            {
                // Streams are evenly spaced around a random start angle, each jittered by up to
                // 0.4 rad.
                float a = a0 + i * 6.283f / want + Random.Range(-0.4f, 0.4f);
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 from = dir * r * Random.Range(0.12f, 0.32f) + Vector3.down * r * Random.Range(0.1f, 0.3f);

                SandTrickle t;
                if (i < reuse.Count && reuse[i])
                {
                    t = reuse[i];
                    // Re-attached under the new pour at its offset.
                    t.transform.SetParent(go.transform, false);
                    // SetParent with false keeps the local values, so the offset is set right
                    // after it.
                    t.transform.localPosition = from;
                    t.Retarget(Source * span);
                }
                else
                {
                    t = SandTrickle.Attach(go.transform, from, Source * span, 0.7f, idxThisFrame <= FreshFirst ? 0.6f : 0.3f);
                }
                // The ribbon covers the fall from the stream's start to groundY, kept between 0.4
                // and 7.
                float drop = Mathf.Clamp(c.y + from.y - groundY, 0.4f, 7f);
                t.SetRibbon(drop, Width * span * Random.Range(0.7f, 1.2f));
                t.CoreRateMul = 3.0f; t.Rate = 1f;
                sp.ts.Add(t);
                sp.lag.Add(Random.Range(0f, 0.45f));
            }
            // The unused ones go, but fade out rather than being cut.
            const float xfade = 2f;
            // These are the reused streams beyond want.
            for (int i = want; i < reuse.Count; i++)
                if (reuse[i]) reuse[i].Release(xfade);
        }

        private void Update()
        {
            float e = Time.time - t0;
            for (int i = 0; i < ts.Count; i++)
            {
                if (!ts[i]) continue;
                // With Hold 0.6, lag 0.2 and Fade 1.5, the rate is full until 0.8 s, 0.25 at 1.55
                // s, and zero from 2.3 s.
                float u = Mathf.Clamp01((e - Hold - lag[i]) / Fade);
                ts[i].Rate = Mathf.Max(0f, (1f - u) * (1f - u));
            }
            // The extra 0.5 s exceeds the largest lag of 0.45, so every stream has reached zero
            // rate before the release.
            if (e > Hold + Fade + 0.5f)
            {
                // Release what still streams, then leave.
                foreach (var t in ts) if (t) t.Release(2.2f);
                Object.Destroy(gameObject);
            }
        }
    }
}
