/*
 * Plays a character-select voice line when a local player picks this mod's body. While the
 * pre-game controller exists it polls every tenth of a second. For each local user it folds the
 * chosen body, the voice language and a child-skin flag into one key. Only when that key changes
 * does it stop the current clip and post a new Wwise event from a short-lived object in front of
 * the main camera.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod
{
    public sealed class GaaraSelectionVoice : MonoBehaviour
    {
        readonly Dictionary<NetworkUser, int> choices = new Dictionary<NetworkUser, int>();
        GameObject emitter;
        uint playing;
        float nextPoll;

        public static int Plays;
        public static string LastEvent;

        void Update()
        {
            // Outside character select, forget the choices so the next visit voices the pick again.
            if (!PreGameController.instance)
            {
                if (choices.Count > 0) choices.Clear();
                Stop();
                return;
            }
            // Polling uses unscaled time, so the 0.1 s interval keeps running even when the time
            // scale is zero.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.1f;

            BodyIndex gaara = BodyCatalog.FindBodyIndex(Plugin.Body);

            foreach (NetworkUser u in NetworkUser.readOnlyInstancesList)
            {
                if (!u || !u.isLocalPlayer) continue;
                BodyIndex body = u.bodyIndexPreference;
                VoiceLoadout.Lang lang = VoiceLoadout.Lang.Japanese;
                int skinIndex = 0;
                // Any failure while reading the profile or loadout is swallowed, which leaves
                // Japanese and skin 0 as the defaults.
                try
                {
                    UserProfile p = u.localUser != null ? u.localUser.userProfile : null;
                    if (p != null && body == gaara)
                    {
                        lang = VoiceLoadout.Get(p.loadout, body);
                        skinIndex = (int)p.loadout.bodyLoadoutManager.GetSkinIndex(body);
                    }
                }
                catch
                {
                }

                int[] order = CharVisual.SkinOrder;
                // A skin index outside the skin order falls back to entry 0 before the child-skin
                // test.
                bool kid = CharVisual.IsKid(skinIndex >= 0 && skinIndex < order.Length ? order[skinIndex] : 0);
                // Packs all three choices into one int, so a change to any of them changes the
                // key. For example, body 5 with lang cast to 1 and kid true gives (5*2+1)*2+1 =
                // 23.
                int key = ((int)body * 2 + (int)lang) * 2 + (kid ? 1 : 0);

                // The first sighting of a user also counts as a change. Switching to another body
                // stops the clip without posting a new one.
                if (!choices.TryGetValue(u, out int previous) || previous != key)
                {
                    choices[u] = key;
                    Stop();
                    if (body == gaara)
                    {
                        string evt = "Play_Gaara_" + (lang == VoiceLoadout.Lang.English ? "VE_" : "V_") + (kid ? "SelectKid" : "Select");
                        LastEvent = evt;
                        Camera cam = Camera.main;
                        emitter = new GameObject("Gaara selection voice");
                        if (cam) emitter.transform.position = cam.transform.position + cam.transform.forward;
                        emitter.AddComponent<AkGameObj>();
                        playing = AkSoundEngine.PostEvent(evt, emitter);
                        Plays++;
                        // The emitter removes itself after 4 s even if Stop never runs.
                        Object.Destroy(emitter, 4f);
                        Plugin.Log.LogInfo("GAARA_SELECT_VOICE lang=" + lang + " kid=" + kid + " event=" + evt + " id=" + playing + " plays=" + Plays);
                    }
                }
            }
        }

        void Stop()
        {
            // The second argument is the Wwise transition time for the stop.
            if (playing != 0) AkSoundEngine.StopPlayingID(playing, 80);
            playing = 0;
            if (emitter) Object.Destroy(emitter, 0.1f);
            emitter = null;
        }

        void OnDestroy() => Stop();
    }
}
