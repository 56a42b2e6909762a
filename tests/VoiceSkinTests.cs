/*
 * Drives Gaara through a shared test host that spawns him, presses inputs and advances time, then
 * checks which sound events and log lines came out. The tests cover voice language, voice-line
 * overlap, throttling of primary-attack lines, character-select lines, skin rigs and face outline
 * shells. Each test marks the current end of AkSoundEngine.Posted or the log before acting and
 * inspects only what follows, so output from earlier tests is ignored. Tests that change the
 * loadout, tuning or character select put them back in finally blocks, leaving the Japanese voice,
 * skin 0 and a fresh spawn.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace GaaraMod.Tests
{
    public class VoiceSkinTests : HostTest
    {
        public VoiceSkinTests(HostFixture f) : base(f) { }

        /// <summary>
        /// Read through the live profile each time, so a change made here is what the next spawn or
        /// the character-select display sees.
        /// </summary>
        Loadout.BodyLoadoutManager Choices => host.User.userProfile.loadout.bodyLoadoutManager;
        /// <summary>
        /// Variant 1 of the GaaraVoice slot gives the English events (Play_Gaara_VE_*) and 0 the
        /// Japanese ones (Play_Gaara_V_*), as the expected event names below show.
        /// </summary>
        void Voice(bool english) => Choices.SetSkillVariant(host.GaaraIndex, host.SlotIndex("GaaraVoice"), english ? 1u : 0u);

        /// <summary>
        /// Skips the first mark entries and drops posts whose playing id is 0, so only posts that
        /// got a playing id count as spoken.
        /// </summary>
        string[] PostsSince(int mark) => AkSoundEngine.Posted.Skip(mark).Where(p => p.playingId != 0).Select(p => p.eventName).ToArray();

        [Fact]
        public void TheLoadoutLanguageReachesTheSkillVoiceLine()
        {
            try
            {
                // Each pair is a loadout language and its event. The other language's event must
                // be absent, so a body that posted both would fail.
                foreach (var (english, evt) in new[] { (true, "Play_Gaara_VE_Tsunami"), (false, "Play_Gaara_V_Tsunami") })
                {
                    Voice(english);
                    // Respawned after the change, and the mark is taken after spawning, so only
                    // posts caused by the R press are checked.
                    host.SpawnGaara(Vector3.zero);
                    int mark = AkSoundEngine.Posted.Count;
                    host.Press("R");
                    host.Wait(0.1f);
                    Assert.Contains(evt, PostsSince(mark));
                    Assert.DoesNotContain(english ? "Play_Gaara_V_Tsunami" : "Play_Gaara_VE_Tsunami", PostsSince(mark));
                }
            }
            finally { Voice(false); host.SpawnGaara(Vector3.zero); }
        }

        [Fact]
        public void OneLineAtATimePerBody()
        {
            var gaara = host.SpawnGaara(Vector3.zero);
            int mark = AkSoundEngine.Posted.Count;
            Assert.True(Snd.Voice(gaara, "Tsunami", 1f));
            // Equal priority waits for the first line to end; a higher one cuts in.
            Assert.False(Snd.Voice(gaara, "Fly", 1f));
            // At 0.5 s the 1 s Tsunami line is still running, so Fly is refused again. Burial at
            // priority 2 then cuts in. At 1.1 s Burial has ended, so Fly plays. Refused calls post
            // nothing, which leaves exactly three events.
            host.Wait(0.5f);
            Assert.False(Snd.Voice(gaara, "Fly", 1f));
            Assert.True(Snd.Voice(gaara, "Burial", 1f, false, 2));
            host.Wait(1.1f);
            Assert.True(Snd.Voice(gaara, "Fly", 1f));
            Assert.Equal(new[] { "Play_Gaara_V_Tsunami", "Play_Gaara_V_Burial", "Play_Gaara_V_Fly" }, PostsSince(mark));
        }

        [Fact]
        public void PrimaryStringsSpeakAtMostOncePerCooldown()
        {
            // Confirms the defaults first, so that the finally block restores the true default.
            Assert.Equal(0.35f, Tuning.PrimaryVoiceChance.Value);
            Assert.Equal(8f, Tuning.PrimaryVoiceCooldown.Value);
            var gaara = host.SpawnGaara(Vector3.zero);
            int mark = AkSoundEngine.Posted.Count;
            try
            {
                // A chance of 1 makes every finisher eligible. Worked through: the line at 0 s
                // speaks, the one at 3 s falls inside the 8 s cooldown, and the one at 8.1 s
                // speaks.
                Tuning.PrimaryVoiceChance.Value = 1f;
                // Each call starts a string whose only swing is also its finisher.
                PrimaryVoice.Swing(gaara, 0, 0, "Atk1", 1f);
                host.Wait(3f);
                PrimaryVoice.Swing(gaara, 0, 0, "Atk1", 1f);
                Assert.Single(PostsSince(mark));
                host.Wait(5.1f);
                PrimaryVoice.Swing(gaara, 0, 0, "Atk1", 1f);
                Assert.Equal(2, PostsSince(mark).Length);
                // With the cooldown long past, a chance of 0 alone keeps the line silent.
                Tuning.PrimaryVoiceChance.Value = 0f;
                host.Wait(8.1f);
                PrimaryVoice.Swing(gaara, 0, 0, "Atk1", 1f);
                Assert.Equal(2, PostsSince(mark).Length);
            }
            finally { Tuning.PrimaryVoiceChance.Value = 0.35f; }
        }

        [Fact]
        public void CharacterSelectSaysTheSelectLineOfTheChosenVoice()
        {
            try
            {
                int log = LogMark, mark = AkSoundEngine.Posted.Count;
                Choices.SetSkinIndex(host.GaaraIndex, 3);
                host.CharacterSelect(true);
                host.Wait(0.2f);
                // The display model shows the loadout's skin.
                Assert.Contains("GAARA_SKIN show index=3 skin=GaaraSkinBoruto rig=G7 display=True", LogSince(log).Select(l => l.Substring(l.IndexOf(' ') + 1)));
                Assert.Contains(LogSince(log), l => l.Contains("GAARA_SELECT_VOICE lang=Japanese") && l.Contains("event=Play_Gaara_V_Select "));
                // Switching the voice while select is open is enough to produce the English line,
                // without reopening the screen.
                Voice(true);
                host.Wait(0.2f);
                Assert.Contains(LogSince(log), l => l.Contains("GAARA_SELECT_VOICE lang=English") && l.Contains("event=Play_Gaara_VE_Select "));
                Assert.Equal(new[] { "Play_Gaara_V_Select", "Play_Gaara_VE_Select" }, PostsSince(mark));
            }
            finally { Voice(false); Choices.SetSkinIndex(host.GaaraIndex, 0); host.CharacterSelect(false); host.Frame(); }
        }

        [Fact]
        public void EachSkinShowsItsRigAndNodeOnly()
        {
            // Each tuple holds a skin name, its rig family as an index into Rigs.Families, and its
            // Skin node number within that rig.
            var menu = new[] { ("GaaraSkinKazekage", 0, 0), ("GaaraSkinWar", 0, 1), ("GaaraSkinKid", 2, 3), ("GaaraSkinBoruto", 1, 2) };
            // Both prefabs must list their skins in exactly this menu order, because the loop sets
            // skins by index.
            foreach (var prefab in new[] { Plugin.Body, Plugin.Display })
                Assert.Equal(menu.Select(m => m.Item1), prefab.GetComponentInChildren<ModelSkinController>(true).skins.Select(s => s.name));
            try
            {
                for (uint i = 0; i < menu.Length; i++)
                {
                    var (name, family, node) = menu[i];
                    Choices.SetSkinIndex(host.GaaraIndex, i);
                    int log = LogMark;
                    var v = CharVisual.Find(host.SpawnGaara(Vector3.zero));
                    Assert.Contains(LogSince(log), l => l.Contains($"GAARA_SKIN show index={i} skin={name} rig={Rigs.Families[family]} "));
                    for (int f = 0; f < 3; f++)
                    {
                        Assert.Equal(f == family, v.RigRoots[f].gameObject.activeSelf);
                        for (int s = 0; s < CharVisual.SkinIds.Length; s++)
                        {
                            var sk = v.RigRoots[f].Find("Skin" + s);
                            // Skin nodes missing from a rig are skipped here. The chosen node must
                            // exist, which is checked after the loop.
                            if (sk) Assert.Equal(f == family && s == node, sk.gameObject.activeInHierarchy);
                        }
                    }
                    Assert.True(v.RigRoots[family].Find("Skin" + node), name);
                }
            }
            finally { Choices.SetSkinIndex(host.GaaraIndex, 0); host.SpawnGaara(Vector3.zero); }
        }

        [Fact]
        public void FaceMeshesCarryAnOutlineShellOnTheirBones()
        {
            var v = CharVisual.Find(host.SpawnGaara(Vector3.zero));
            var renderers = v.RigRoots.SelectMany(r => r.GetComponentsInChildren<SkinnedMeshRenderer>(true)).ToArray();
            // Face meshes are found by name, covering both _kao_0 and _kao_1.
            var faces = renderers.Where(r => r.sharedMesh && (r.sharedMesh.name.Contains("_kao_0") || r.sharedMesh.name.Contains("_kao_1"))).ToArray();
            Assert.NotEmpty(faces);
            foreach (var face in faces)
            {
                // The shell is a sibling named after the face plus " outline".
                var shell = face.transform.parent.Find(face.name + " outline").GetComponent<SkinnedMeshRenderer>();
                Assert.Equal(face.bones, shell.bones);
                Assert.Same(face.rootBone, shell.rootBone);
                Assert.NotEmpty(face.bones);
                // Pushed out along the normals by the face width, winding reversed.
                var src = face.sharedMesh; var m = shell.sharedMesh;
                // The first vertex sits one FaceWidth out along its normalized normal.
                Assert.Equal(src.vertices[0] + src.normals[0].normalized * HullOutline.FaceWidth, m.vertices[0]);
                // Index 1 landing at position 2 shows the first triangle's winding has been
                // reversed.
                Assert.Equal(src.triangles[1], m.triangles[2]);
                Assert.Equal(src.boneWeights, m.boneWeights);
            }
            // One shell per face, none shelled again.
            Assert.Equal(faces.Length, renderers.Count(r => r.name.EndsWith(" outline")));
        }
    }
}
