using System.Collections.Generic;
using System.IO;
using BepInEx;
using R2API;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GaaraMod {
    // Wwise banks + single-track SFX.
    public static class Snd {
        public static void Init() {
            // Without this bank, every PostEvent below fails and returns 0, so Voice reports false
            // and VoiceProbe never watches the line.
            string p = Path.Combine(Media.Assets, "Audio", "Gaara.bnk");
            if (File.Exists(p)) SoundAPI.SoundBanks.Add(File.ReadAllBytes(p));
            else Plugin.Log.LogWarning("GAARA_AUDIO bank missing");
        }

        // Last voice PostEvent id — Sidekick reads this right after posting its atmosphere voiceline.
        public static uint LastVoiceId;

        // Effects post through Play_ wrappers on the caster so AK 3D attenuation applies.
        public static uint Sfx(string key, GameObject at) {
            // A missing or destroyed target posts nothing and returns 0.
            uint id = at ? AkSoundEngine.PostEvent("Play_Gaara_" + key, at) : 0u;
            Combat.Trace?.Invoke("SFX Play_Gaara_" + key + " playingId=" + id + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
            return id;
        }

        // Per-body gate: only one voiceline at a time, and a lower-priority line won't talk over a
        // higher one. Callers gate their own cooldowns and only count a voice that actually posted.
        private sealed class Speaking { public float until; public int prio; public uint id; }
        private static readonly Dictionary<int, Speaking> speaking = new Dictionary<int, Speaking>();

        // Returns true if it posted. prio: 0 = grunt/filler, 1 = regular line, higher = long voicelines
        // that lower or equal priorities can't talk over.
        public static bool Voice(CharacterBody body, string key, float length, bool grunt = false, int prio = -1, bool log = false) {
            if (!body) return false;
            int id = body.GetInstanceID(); float now = Time.time;
            if (prio < 0) prio = grunt ? 0 : 1;
            // A new entry starts with until = -1, so a body's first voiceline is never blocked.
            if (!speaking.TryGetValue(id, out var s)) speaking[id] = s = new Speaking { until = -1f };

            // Equal priority can't interrupt. Only a strictly higher prio gets past this while the
            // previous line's window is still open.
            if (now < s.until && prio <= s.prio) { if (log) Plugin.Log.LogInfo("GAARA_VOICE skip " + key + " busy prio=" + s.prio + " t=" + now.ToString("0.00")); return false; }
            // A grunt that passes the busy check still posts only about 55% of the time.
            if (grunt && Random.value > 0.55f) return false;
            // The line still inside its window is stopped with an 80 ms fade before the new one
            // starts.
            if (now < s.until && s.id != 0) AkSoundEngine.StopPlayingID(s.id, 80); // higher prio cuts in
            bool ve = VoiceLoadout.Get(body) == VoiceLoadout.Lang.English;
            string ev = "Play_Gaara_" + (ve ? "VE_" : "V_") + key;
            // This flag is what lets Playing read the source position later.
            uint pid = AkSoundEngine.PostEvent(ev, body.gameObject, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
            s.until = now + length; s.prio = prio; s.id = pid; LastVoiceId = pid;
            Combat.Trace?.Invoke("VOICE " + ((ve ? "VE_" : "V_") + key) + " playingId=" + pid + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
            if (log) { Plugin.Log.LogInfo("GAARA_VOICE post " + ev + " id=" + pid + " t=" + now.ToString("0.00")); VoiceProbe.Watch(body, ev, pid); }
            return pid != 0u;
        }

        // Is this playing id actually audible right now? 0 is the "no event" sentinel; -2 (resource stall)
        // and -1 (finished) both mean not audible. GetSourcePlayPosition is false when there's no source.
        public static bool Playing(uint id, out int ms) {
            // A source still at 0 ms also counts as not yet audible.
            ms = 0; return id != 0 && AkSoundEngine.GetSourcePlayPosition(id, out ms, true) == AKRESULT.AK_Success && ms > 0;
        }

    }

    // One per body, created on demand: tracks its own posted voicelines, reports silent ones, and owns
    // the shower gate.
    public sealed class VoiceProbe : MonoBehaviour {
        /// <summary>
        /// Extra quiet time after a shower line ends before another may start.
        /// </summary>
        public static float GateSeconds = 15f;

        private sealed class Watched { public string ev; public uint id; public float postT; }
        private readonly List<Watched> watch = new List<Watched>();

        public static VoiceProbe For(CharacterBody b) {
            if (!b) return null;
            var p = b.GetComponent<VoiceProbe>();
            return p ? p : b.gameObject.AddComponent<VoiceProbe>();
        }
        public static void Watch(CharacterBody b, string ev, uint id) {
            var p = For(b); if (p && id != 0) p.watch.Add(new Watched { ev = ev, id = id, postT = Time.time });
        }

        public float ShowerReadyAt;
        uint showerPending; float showerPendingUntil, showerLen;

        /// <summary>
        /// This is also blocked while a posted shower line is waiting to be confirmed audible.
        /// </summary>
        public bool ShowerBlocked => showerPending != 0 || Time.time < ShowerReadyAt;
        public void ObserveShower(uint id, float len) {
            if (id == 0) return;
            // The line has one second to become audible. If it never does, the pending id is
            // dropped and ShowerReadyAt is left unchanged.
            showerPending = id; showerPendingUntil = Time.time + 1f; showerLen = len;
        }

        private void Update() {
            if (showerPending != 0) {
                if (Snd.Playing(showerPending, out int ms)) {
                    // This back-dates to when playback began, then adds the line's length and the
                    // gate. E.g. t=100, ms=250, len=4: 100 - 0.25 + 4 + 15 = 118.75.
                    ShowerReadyAt = Time.time - ms / 1000f + showerLen + GateSeconds;
                    Plugin.Log.LogInfo("GAARA_VOICE shower audible id=" + showerPending + " gateUntil=" + ShowerReadyAt.ToString("0.00") + " t=" + Time.time.ToString("0.00"));
                    showerPending = 0;
                } else if (Time.time > showerPendingUntil) showerPending = 0;
            }
            // Iterates backwards so RemoveAt doesn't skip entries.
            for (int i = watch.Count - 1; i >= 0; i--) {
                var w = watch[i];
                if (Snd.Playing(w.id, out int ms)) {
                    Plugin.Log.LogInfo("GAARA_VOICE audible " + w.ev + " id=" + w.id + " posMs=" + ms + " t=" + Time.time.ToString("0.00"));
                    watch.RemoveAt(i);
                } else if (Time.time - w.postT > 1.5f) {
                    Plugin.Log.LogInfo("GAARA_VOICE NOT_PLAYING " + w.ev + " id=" + w.id);
                    watch.RemoveAt(i);
                }
            }
        }
    }

    // At most one voiceline per primary string: a configured chance picks either the first swing or
    // the finisher, with a personal cooldown between lines.
    public static class PrimaryVoice {
        /// <summary>
        /// last = -999 keeps the first line off cooldown.
        /// </summary>
        private sealed class BodyState { public float last = -999f; public int target = -1; }
        private static readonly Dictionary<int, BodyState> state = new Dictionary<int, BodyState>();
        public static void Swing(CharacterBody body, int stage, int finisher, string key, float length) {
            if (!body) return;
            int id = body.GetInstanceID();
            if (!state.TryGetValue(id, out var s)) state[id] = s = new BodyState();
            if (stage == 0) {
                // The plan is rolled only at stage 0. With the configured chance it is an even
                // pick between stage 0 and the finisher; -1 means no line this string. If finisher
                // is 0, both picks land on the first swing.
                s.target = Random.value < Tuning.PrimaryVoiceChance.Value
                    ? (Random.value < 0.5f ? 0 : finisher) : -1;
                Combat.Trace?.Invoke("PRIMARYVOICE string start plan=" + s.target);
            }
            if (s.target != stage) return;
            // The target is cleared before the cooldown check, so a line skipped for cooldown
            // isn't retried later in the same string.
            s.target = -1;
            float age = Time.time - s.last;
            if (age < Tuning.PrimaryVoiceCooldown.Value) {
                Combat.Trace?.Invoke("PRIMARYVOICE cooldown skip age=" + age.ToString("0.0")); return;
            }
            // The cooldown restarts only when Voice actually posted.
            if (Snd.Voice(body, key, length)) { s.last = Time.time; Combat.Trace?.Invoke("PRIMARYVOICE played " + key + " stage=" + stage); }
        }
    }
}
