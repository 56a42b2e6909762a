/*
 * Registers a playable sand-themed survivor with BepInEx and builds all of its game content at
 * load time, then runs a charge-based full-block defense against incoming damage. Awake binds the
 * config, installs global hooks and helper systems, and calls Build. Build clones stock body,
 * display and master prefabs and rewrites them with this character's stats, states, components and
 * visuals. The nested content pack provider reads the static fields and lists that Build fills
 * when the game collects content. SandGuard holds each body's block charges on the server and
 * replicates them, and Defense spends them from a TakeDamage hook.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using KinematicCharacterController;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.CharacterAI;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GaaraMod
{
    // === MAIN ==============================================================
    [BepInPlugin(Id, "Gaara", Version)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.KingEnderBrine.ExtraSkillSlots", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "henry.Gaara";
        public const string Version = "0.3.5";

        /// <summary>
        /// Static handles are set in Awake and Build, so they are null before Build runs; the
        /// content pack provider reads them after that.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;
        public static GameObject Body;
        public static GameObject Display;
        public static GameObject Master;
        public static SurvivorDef Survivor;
        /// <summary>
        /// Provider.LoadStaticContentAsync copies these lists into the content pack with ToArray,
        /// so entries must be added before the game collects content packs.
        /// </summary>
        public static readonly List<SkillDef> Skills = new List<SkillDef>();
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        public static readonly List<BuffDef> Buffs = new List<BuffDef>();
        /// <summary>
        /// These state types are registered through the content pack, and a new state class the
        /// body enters belongs in this array.
        /// </summary>
        public static readonly Type[] StateTypes =
        {
            typeof(GaaraMain), typeof(GaaraDeath), typeof(NotBuiltYet), typeof(DesertHands), typeof(SandShower),
            typeof(DesertSuspension), typeof(SandBastionCast), typeof(SandCoffinCast), typeof(QuicksandWaterfall),
            typeof(CoffinHeld)
        };

        /// <summary>
        /// Tuning.Bind runs first because Build reads Tuning values. Build runs before the provider
        /// is registered, because that provider copies what Build produced.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Tuning.Bind(Config);
            // Combat.Trace stays null unless the Verbose setting is on, and callers invoke it with
            // ?. so tracing costs nothing otherwise.
            if (Tuning.Verbose.Value) Combat.Trace = Log.LogInfo;
            Media.Load();
            Snd.Init();
            Inputs.Install();
            WallRun.Install();
            Defense.Install();
            ShieldPips.Install();
            GaaraFlight.Install();
            // The selection voice component is added to the plugin's own object, not to any
            // prefab.
            gameObject.AddComponent<GaaraSelectionVoice>();
            Build();
            // The provider is only constructed when the game collects content providers, and Build
            // has already filled Body, Survivor, Master and the static lists by then.
            ContentManager.collectContentPackProviders += add => add(new Provider());
            RecalculateStatsAPI.GetStatCoefficients += ComboSlow.Hook;
            Log.LogInfo("GAARA_BUILD 0.3.5 path=" + Info.Location);
            // Both handlers run once the game's catalogs are loaded, so the READY line shows
            // whether the body and survivor were found in the catalogs.
            RoR2Application.onLoad += CharVisual.InstallRules;
            RoR2Application.onLoad += () => Log.LogInfo("GAARA_READY body=" + BodyCatalog.FindBodyIndex(Body) +
                " skills=" + Skills.Count + " survivor=" + SurvivorCatalog.FindSurvivorIndex("Gaara") +
                " skins=" + (CharVisual.SharedSkins != null ? CharVisual.SharedSkins.Length : 0));
        }

        /// <summary>
        /// Registers the display strings behind the name, description, outro and skin tokens; Build
        /// calls this first.
        /// </summary>
        private static void Tokens()
        {
            LanguageAPI.Add("GAARA_NAME", "Gaara");
            LanguageAPI.Add("GAARA_SUBTITLE", "The Living Desert");
            LanguageAPI.Add("GAARA_DESCRIPTION", "Gaara of the Sand commands the sand in his gourd as an extension " +
                "of his will. He fights from a distance while the sand does the work." +
                "<color=#CCD3E0>\n\n< ! > Absolute Defense: three automatic Sand Blocks each stop one heavy hit " +
                "completely and come back over time. Watch the shield pips above your skills." +
                "\n\n< ! > Desert Hands strikes at mid range, on the ground or in the air." +
                " Sand Shower fires volleys that reach far." +
                "\n\n< ! > Sand Coffin traps Sanded enemies. Press again over a coffin, or anywhere else, " +
                "to crush every coffin at once.</color>");
            LanguageAPI.Add("GAARA_OUTRO", "..and so he left, carrying the desert home to Suna.");
            LanguageAPI.Add("GAARA_FAIL", "..and so he fell, the sand finally still.");
            LanguageAPI.Add("GAARA_SKIN_KAZEKAGE", "Kazekage");
            LanguageAPI.Add("GAARA_SKIN_WAR", "Fourth Great Ninja War");
            LanguageAPI.Add("GAARA_SKIN_BORUTO", "Boruto Era");
            LanguageAPI.Add("GAARA_SKIN_KID", "Young");
            LanguageAPI.Add("GAARA_SKIN_ALT", "Alternate Costume");
        }

        /// <summary>
        /// Builds every prefab and definition that the provider later registers, in this order:
        /// effect and actor prefabs, the body, the character-select display, the SurvivorDef and
        /// the AI master. The body and the display each get their visuals through CharVisual.Build,
        /// and the second argument is true only for the display.
        /// </summary>
        private static void Build()
        {
            Tokens();
            Fx.Prepare();
            SandFx.Prepare();
            Sanded.Create();
            BastionActor.Build();
            CoffinActor.Build();
            WaveActor.Build();
            Flash.Warm();

            // Body: Commando chassis, Gaara's stats.
            Body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "GaaraBody");
            var cb = Body.GetComponent<CharacterBody>();
            cb.baseNameToken = "GAARA_NAME";
            cb.subtitleNameToken = "GAARA_SUBTITLE";
            cb.baseMaxHealth = Tuning.BaseHealth.Value;
            // Per-level growth is a fixed share of the configured base. A base health of 100 gives
            // 30 max health per level, and a base damage of 12 gives 2.4 damage per level.
            cb.levelMaxHealth = Tuning.BaseHealth.Value * 0.3f;
            cb.baseDamage = Tuning.BaseDamage.Value;
            cb.levelDamage = Tuning.BaseDamage.Value * 0.2f;
            cb.baseArmor = Tuning.BaseArmor.Value;
            cb.baseRegen = 1f;
            cb.levelRegen = 0.2f;
            cb.baseMoveSpeed = Tuning.MoveSpeed.Value;
            cb.sprintingSpeedMultiplier = Tuning.SprintMultiplier.Value;
            cb.baseAcceleration = Tuning.Acceleration.Value;
            cb.baseJumpPower = Tuning.JumpPower.Value;
            // The jump count is clamped to at least one, so a config value of 0 or below still
            // leaves a single jump.
            cb.baseJumpCount = Mathf.Max(1, Tuning.JumpCount.Value);
            cb.bodyColor = new Color(0.78f, 0.27f, 0.2f);
            cb.portraitIcon = Media.Icon("portrait").texture;
            Body.GetComponent<CharacterMotor>().airControl = Tuning.AirControl.Value;
            // Only the state machine named "Body" gets GaaraMain as its main state; other machines
            // on the cloned body keep their stock main states.
            foreach (var esm in Body.GetComponents<EntityStateMachine>())
                if (esm.customName == "Body") esm.mainStateType = new SerializableEntityStateType(typeof(GaaraMain));
            Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(GaaraDeath));
            Body.AddComponent<WallRun>();
            Body.AddComponent<GaaraRemoteMotion>();
            Body.AddComponent<SandGuard>();
            Body.AddComponent<GaaraFlight>();
            Body.AddComponent<SandPlatform>();

            // The visual rebuild works on the model object that the ModelLocator points to, not on
            // the root prefab; SkillSetup.Build then runs on the root.
            var bodyMdl = Body.GetComponent<ModelLocator>().modelTransform.gameObject;
            CharVisual.Build(bodyMdl, false);
            SkillSetup.Build(Body);

            // Display: Commando's, rebuilt with Gaara's visuals.
            Display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "GaaraDisplay", false);
            var dmdl = Display.GetComponentInChildren<CharacterModel>(true);
            // Falls back to the display root when no CharacterModel is found among its children,
            // inactive ones included.
            CharVisual.Build(dmdl != null ? dmdl.gameObject : Display, true);
            // The commando animators are disabled, not destroyed.
            foreach (var anim in Display.GetComponentsInChildren<Animator>(true)) { anim.enabled = false; anim.runtimeAnimatorController = null; }
            // The commando's Wwise sound components are removed from the display.
            foreach (var c in Display.GetComponentsInChildren<Component>(true))
                if (c != null && (c.GetType().Name == "AkEvent" || c.GetType().Name == "AkAmbient" || c.GetType().Name == "PlaySoundOnEvent"))
                    Object.DestroyImmediate(c);

            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "GaaraSurvivor";
            Survivor.cachedName = "Gaara";
            Survivor.bodyPrefab = Body;
            Survivor.displayPrefab = Display;
            Survivor.displayNameToken = "GAARA_NAME";
            Survivor.descriptionToken = "GAARA_DESCRIPTION";
            Survivor.outroFlavorToken = "GAARA_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "GAARA_FAIL";
            Survivor.primaryColor = cb.bodyColor;
            Survivor.desiredSortPosition = 112f;
            // Master cloned from the Mercenary monster master.
            Master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"), "GaaraMonsterMaster");
            // The cloned master's bodyPrefab points at the new body, so AI copies of this master
            // spawn as this character.
            Master.GetComponent<CharacterMaster>().bodyPrefab = Body;
        }

        /// <summary>
        /// Hands the objects built in Build to the game's content system. LoadStaticContentAsync
        /// fills a private ContentPack from the static fields, GenerateContentPackAsync copies that
        /// pack into the output the game supplies, and FinalizeAsync only reports completion.
        /// </summary>
        private sealed class Provider : IContentPackProvider
        {
            private readonly ContentPack pack = new ContentPack();
            public string identifier => Id;
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // ContentPack.identifier has a non-public setter, so reflection sets it to the
                // plugin Id before any content is added.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { Id });
                pack.bodyPrefabs.Add(new[] { Body });
                pack.survivorDefs.Add(new[] { Survivor });
                pack.masterPrefabs.Add(new[] { Master });
                // The lists are snapshotted here, so anything added to them after this point is
                // not in the pack.
                pack.skillDefs.Add(Skills.ToArray());
                pack.skillFamilies.Add(Families.ToArray());
                pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray());
                pack.buffDefs.Add(Buffs.ToArray());
                pack.effectDefs.Add(Fx.Effects.ToArray());
                pack.entityStateTypes.Add(StateTypes);
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack.Copy(pack, args.output);
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                args.ReportProgress(1f);
                yield break;
            }
        }
    }

        // === DEFENSE: ABSOLUTE DEFENSE =====================================================
        /// <summary>Sand Block charges, server authoritative, synced to clients.</summary>
        public sealed class SandGuard : NetworkBehaviour
    {
        /// <summary>
        /// The charge counts are bytes because each is sent as a single byte; on the server, Start
        /// resets maxCharges from config.
        /// </summary>
        private byte charges;
        private byte maxCharges = 3;
        /// <summary>
        /// Defense.Intercept writes lastBlockFrame, lastAttacker and lastInflictor after a full
        /// block and reads them on the next hit to spot a second damage info from the same event;
        /// the starting -1 matches no frame.
        /// </summary>
        public int lastBlockFrame = -1;
        /// <summary>
        /// Progress toward the next charge, from 0 to 1, is reset to 0 each time a charge returns
        /// or once charges are full.
        /// </summary>
        private float rechargeFrac;
        /// <summary>
        /// Time of the last progress-only sync, used to limit dirty marks to about four per second.
        /// </summary>
        private float lastSync;

        public int Charges => charges;
        public int MaxCharges => maxCharges;
        public float RechargeFrac => rechargeFrac;
        /// <summary>
        /// Returns null for a null or destroyed body as well as for a body without the component.
        /// </summary>
        public static SandGuard For(CharacterBody b) => b ? b.GetComponent<SandGuard>() : null;

        public GameObject lastAttacker;
        public GameObject lastInflictor;

        /// <summary>
        /// Only the server sets the real maximum, rounded and clamped to 1..9: a config of 3.6
        /// gives 4, 0 gives 1 and 12 gives 9. Charges start full, and the dirty bit pushes them to
        /// clients.
        /// </summary>
        private void Start()
        {
            if (NetworkServer.active)
            {
                maxCharges = (byte)Mathf.Clamp(Mathf.RoundToInt(Tuning.ShieldCharges.Value), 1, 9);
                charges = maxCharges;
                SetDirtyBit(1u);
            }
        }

        /// <summary>
        /// Recharge runs on the server only. Each physics step adds fixedDeltaTime divided by the
        /// recharge time, which is floored at 0.25 s. A 5 s recharge with 0.02 s steps adds 0.004
        /// per step, so one charge returns every 250 steps. Charges return one at a time, and any
        /// fraction past 1 is dropped.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (charges < maxCharges)
            {
                rechargeFrac += Time.fixedDeltaTime / Mathf.Max(0.25f, Tuning.ShieldRecharge.Value);
                if (rechargeFrac >= 1f)
                {
                    rechargeFrac = 0f;
                    charges++;
                    SetDirtyBit(1u);
                    Combat.Trace?.Invoke("DEFENSE recharge charges=" + charges + "/" + maxCharges + " t=" + Time.fixedTime.ToString("0.00"));
                }
                else if (Time.time - lastSync > 0.25f) { lastSync = Time.time; SetDirtyBit(1u); }
            }
            else if (rechargeFrac != 0f) { rechargeFrac = 0f; SetDirtyBit(1u); }
        }

        /// <summary>
        /// Returns false on clients and when empty, and Defense then lets the hit pass. A spend
        /// leaves rechargeFrac alone, so recharge continues from its current progress.
        /// </summary>
        public bool SpendCharge()
        {
            if (!NetworkServer.active || charges == 0) return false;
            charges--;
            SetDirtyBit(1u);
            return true;
        }

        /// <summary>
        /// Writes the full state every time, whatever initialState is: charges, max, and the
        /// fraction quantized to one byte. A fraction of 0.4 is written as 102 and read back as
        /// 0.4, and the error is never more than about 0.002.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initialState)
        {
            w.Write(charges); w.Write(maxCharges);
            w.Write((byte)Mathf.RoundToInt(Mathf.Clamp01(rechargeFrac) * 255f));
            return true;
        }

        /// <summary>
        /// Reads the three bytes in the order OnSerialize writes them.
        /// </summary>
        public override void OnDeserialize(NetworkReader r, bool initialState)
        {
            charges = r.ReadByte(); maxCharges = r.ReadByte();
            rechargeFrac = r.ReadByte() / 255f;
        }
    }

    /// <summary>Server side of Absolute Defense: intercepts incoming hits and converts sand charges into a
    /// guaranteed, total negation — never partial absorption.</summary>
    public static class Defense
    {
    // Diagnostics: counts of blocked, passed and same-event hits.
    public static int Blocks;
    public static int Passes;
    public static int SameEvent;

    /// <summary>
    /// Each call adds another hook, so this must run once.
    /// </summary>
    public static void Install() { On.RoR2.HealthComponent.TakeDamage += Hook; }

        /// <summary>
        /// Intercept runs before the original TakeDamage so that setting info.rejected takes effect
        /// inside it. Only the server reaches Intercept, and only with a live HealthComponent and a
        /// hit not yet rejected. An exception in Intercept is logged, and the damage still goes
        /// through orig.
        /// </summary>
        private static void Hook(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent hc, DamageInfo info)
        {
            try
            {
                if (NetworkServer.active && hc && info != null && !info.rejected)
                    Intercept(hc, info);
            }
            catch (Exception e) { Plugin.Log.LogWarning("GAARA_DEFENSE " + e.Message); }
            orig(hc, info);
        }

        // Damage types that never spend a charge.
        private const DamageType ExcludedTypes = (DamageType)0x80210040u;

        /// <summary>
        /// Filters run in order: the body needs a SandGuard, must be alive and must take positive
        /// damage; excluded damage types and damage over time are skipped; so are hits with no
        /// attacker, self damage and same-team attackers. A hit that passes every filter is joined
        /// to the last block, let through as too small or unpaid, or blocked for one charge.
        /// </summary>
        private static void Intercept(HealthComponent hc, DamageInfo info)
        {
            CharacterBody vb = hc.body;
            var guard = SandGuard.For(vb);
            if (!guard || !hc.alive || info.damage <= 0f) return;

            if ((info.damageType.damageType & ExcludedTypes) != 0 || info.dotIndex != DotController.DotIndex.None)
                return;
            if (!info.attacker || info.attacker == vb.gameObject) return;
            var attacker = info.attacker.GetComponent<CharacterBody>();
            if (attacker && attacker.teamComponent && vb.teamComponent &&
                attacker.teamComponent.teamIndex == vb.teamComponent.teamIndex) return;

            // A second damage info on the same physics frame from the same attacker and inflictor belongs to
            // the hit already blocked: it is rejected without spending another charge.
            int frame = Mathf.RoundToInt(Time.fixedTime / Mathf.Max(0.001f, Time.fixedDeltaTime));
            // frame is the physics step index: a fixedTime of 12.34 with a 0.02 step gives 617, so
            // every damage info in that step shares it. This check runs before the minimum-hit
            // check, so trailing pieces of a blocked event are rejected however small they are.
            if (guard.lastBlockFrame == frame && guard.lastAttacker == info.attacker &&
                guard.lastInflictor == info.inflictor)
            {
                info.rejected = true;
                SameEvent++;
                Combat.Trace?.Invoke("DEFENSE same-event block dmg=" + info.damage.ToString("0.0") +
                    " charges=" + guard.Charges + "/" + guard.MaxCharges);
                return;
            }

            // Hits below the minimum fraction of combined health pass through without spending a charge.
            if (info.damage < hc.fullCombinedHealth * Tuning.ShieldMinHit.Value) { Passes++; return; }
            // Only hits at or above the threshold get here; with ShieldMinHit 0.05 and 400
            // combined health, that threshold is 20 damage. With no charge left, the hit goes
            // through and counts as a pass.
            if (!guard.SpendCharge()) { Passes++; Combat.Trace?.Invoke("DEFENSE no charge dmg=" + info.damage.ToString("0.0")); return; }

            // Blocked in full.
            info.rejected = true;
            Blocks++;
            // Records this event so that later infos in the same step from the same attacker and
            // inflictor are rejected without spending a charge.
            guard.lastBlockFrame = frame;
            guard.lastAttacker = info.attacker;
            guard.lastInflictor = info.inflictor;
            // "Deflect": the panel shield flares where the attack would have landed, then dies.
            Vector3 from = (info.position != Vector3.zero ? info.position : (attacker ? attacker.corePosition : vb.corePosition + vb.transform.forward)) - vb.corePosition;
            from.y *= 0.5f;
            if (from.sqrMagnitude < 0.01f) from = vb.transform.forward;
            from.Normalize();
            // The effect spawns 0.55 units beyond the body radius on the hit side, and the body's
            // core is passed as its second position.
            Fx.Emit(SandFx.Shield, vb.corePosition + from * (vb.radius + 0.55f), 1f, vb.corePosition, 1f);
            Combat.Trace?.Invoke("DEFENSE block 100% dmg=" + info.damage.ToString("0.0") + " charges=" + guard.Charges +
                "/" + guard.MaxCharges + " attacker=" + info.attacker.name + " t=" + Time.fixedTime.ToString("0.00"));
        }
    }
}
