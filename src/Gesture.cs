using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Navigation;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod {
    /// <summary>Clip playback over a cast: plays startF→endF, with an optional post-peak hold and
    /// rebound toward tailF, pausing, and an eased contact keyframe (hitF at hitFrac).</summary>
    public sealed class Gesture {
        public string clip; public float startF, endF, duration, started;
        public float playSeconds;       // 0 = use duration; else the play window
        public float tailSeconds;       // post-peak rebound time toward tailF
        public bool commit;
        public float legsFrom, legsUntil;
        public float holdSeconds;           // hold at the peak before the rebound
        public float fadeIn = 0.06f, fadeOut = 0.12f;
        public bool fullBodyWhenStill = true;
        float pausedDone, pauseFrom = -1f, pauseUntil = -1f;   // paused time is excluded from Age
        public float hitF = -1f, hitFrac = 0.5f;   // contact keyframe and its fraction of the play window
        public float tailF = -1f;
        /// <summary>
        /// Gives the elapsed part of the current pause, capped at pauseUntil; it is 0 if no pause
        /// has happened.
        /// </summary>
        float PauseNow { get { return pauseFrom < 0f ? 0f : Mathf.Min(Time.time, pauseUntil) - pauseFrom; } }
        public float Age { get { return Time.time - started - pausedDone - PauseNow; } }
        public bool Paused { get { return Time.time < pauseUntil; } }
        /// <summary>
        /// A call during a pause neither extends nor restarts it. Otherwise the finished pause is
        /// folded into pausedDone before the new one starts.
        /// </summary>
        public void Pause(float s) { if (Paused) return; pausedDone += PauseNow; pauseFrom = Time.time; pauseUntil = Time.time + s; }
        public float Play { get { return playSeconds > 0f ? playSeconds : duration; } }
        public float Frame {      // playback position: startF→endF, then the hold and rebound toward tailF
            get { float a = Age, p = Play;
                // Hold and rebound only apply when tailF lies past endF.
                if (a > p && tailF > endF && holdSeconds > 0f && a <= p + holdSeconds) {   // peak hold: leans slightly toward tailF
                    float uu = (a - p) / holdSeconds;
                    // The ease-out u(2-u) moves 12% of the way toward tailF. For example, endF 10
                    // and tailF 20 drifts from 10 to 11.2.
                    return endF + (tailF - endF) * 0.12f * uu * (2f - uu);
                }
                if (a > p && tailF > endF && tailSeconds > 0f) return Mathf.Lerp(holdSeconds > 0f ? endF + (tailF - endF) * 0.12f : endF, tailF, Smooth01((a - p - holdSeconds) / tailSeconds));   // rebound starts where the hold ended
                float u = Mathf.Clamp01(a / p);
                if (hitF < 0f || hitFrac <= 0f || hitFrac >= 1f) return Mathf.Lerp(startF, endF, u);
                // Two Hermite segments: startF→hitF, then hitF→endF.
                float slopeA = (hitF - startF) / hitFrac;
                float slopeB = (endF - hitF) / (1f - hitFrac);
                float m = 0.5f * (slopeA + slopeB);     // mid-key tangent: average of the two legs
                // Tangents are scaled by segment length because Hermite runs over 0..1. For
                // example, start 0, hit 10, end 12 at hitFrac 0.5 gives slopes 20 and 4 with a mid
                // tangent of 12, so this segment uses tangents 8.5 and 6.
                if (u < hitFrac) return Hermite(startF, hitF, slopeA * 0.85f * hitFrac, m * hitFrac, preEase != 1f ? Mathf.Pow(u / hitFrac, preEase) : u / hitFrac);
                float v = (u - hitFrac) / (1f - hitFrac); return Hermite(hitF, endF, m * (1f - hitFrac), slopeB * 0.8f * (1f - hitFrac), v);
            }
        }
        /// <summary>
        /// Blends 35% smoothstep with 65% linear, so the rebound starts at 0.65 speed instead of
        /// from rest.
        /// </summary>
        static float Smooth01(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x) * 0.35f + x * 0.65f; }
        static float Hermite(float p0, float p1, float m0, float m1, float s) { float s2 = s * s, s3 = s2 * s; return (2f * s3 - 3f * s2 + 1f) * p0 + (s3 - 2f * s2 + s) * m0 + (-2f * s3 + 3f * s2) * p1 + (s3 - s2) * m1; }
        public float preEase = 1f;
    }
    /// <summary>One-shot clip playback over a body action: plays startF→endF over duration.</summary>
    public sealed class ActionPlay {
        public string clip; public float startF, endF, duration, started, yaw;
        public bool holdEnd;
        public float loopA, loopB, loopPeriod;
        public float Age { get { return Time.time - started; } }
        public float Frame {
            // The 0.01 floor keeps a zero duration from dividing by zero; the frame then jumps
            // straight to endF.
            get { return Mathf.Lerp(startF, endF, Mathf.Clamp01(Age / Mathf.Max(0.01f, duration))); }
        }
    }
}
