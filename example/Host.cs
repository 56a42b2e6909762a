using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace GaaraMod.Example
{
    /// <summary>
    /// The host's part, and no more: what BepInEx does to load the plug-in and what the game does
    /// to load content, start a flat stage, spawn bodies and feed the local player's input.
    /// </summary>
    public sealed class Host
    {
        public static Host Instance { get; private set; }
        public static string ConfigFile => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.Id + ".cfg");

        /// <summary>Every log line of the plug-in, in order.</summary>
        public readonly List<string> Log = new List<string>();
        /// <summary>Every hit that took health, as "victim -amount".</summary>
        public readonly List<string> Hits = new List<string>();
        public readonly List<CharacterBody> Enemies = new List<CharacterBody>();
        public CharacterBody Gaara;
        public LocalUser User;
        public NetworkUser NetUser;
        public HUD Hud;
        /// <summary>The survivor's display model while character select is open.</summary>
        public GameObject Display;
        public Vector3 AimPoint;
        public Vector3 Move;
        readonly HashSet<string> held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> tapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Loads the plug-in as BepInEx and the game do. Runs once per process.</summary>
        public static Host Boot()
        {
            if (Instance != null) return Instance;
            var host = Instance = new Host();
            BepInEx.Logging.ManualLogSource.Listeners += (level, source, message) => { if (source == "Gaara") host.Log.Add(level + ": " + message); };
            BepInEx.Logging.ManualLogSource.WriteToConsole = false;
            BepInEx.Paths.ConfigPath = Path.GetDirectoryName(ConfigFile);
            NetworkServer.active = true;
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            On.RoR2.HealthComponent.TakeDamage += (orig, hc, info) =>
            {
                float before = hc.health;
                orig(hc, info);
                if (hc.health < before) host.Hits.Add(hc.name + " -" + (before - hc.health).ToString("0.##"));
            };
            ContentManager.LoadContent();
            // The stage: flat ground on the world layer, and a run for the clocks.
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
            new GameObject("Run").AddComponent<Run>();
            // The local player: a profile, a user and its network user.
            host.User = LocalUserManager.AddUser(new UserProfile("Player"));
            host.NetUser = host.User.currentNetworkUser;
            return host;
        }

        public BodyIndex GaaraIndex => BodyCatalog.FindBodyIndex(Plugin.Body);

        /// <summary>Spawns the player's body from the Gaara survivor, with the profile's loadout and a HUD.</summary>
        public CharacterBody SpawnGaara(Vector3 at)
        {
            if (Gaara) Object.Destroy(Gaara.gameObject);
            var survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("Gaara"));
            var master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            master.bodyPrefab = survivor.bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            master.loadout = User.userProfile.loadout;
            master.playerControlled = true;
            Gaara = master.SpawnBody(at, Quaternion.identity);
            User.cachedBody = Gaara;
            if (!Hud) Hud = new GameObject("HUD").AddComponent<HUD>();
            Hud.targetBodyObject = Gaara.gameObject;
            AimPoint = at + Vector3.forward * 10f;
            Frame();
            return Gaara;
        }

        /// <summary>Spawns an enemy from a stock body on the monster team.</summary>
        public CharacterBody SpawnEnemy(Vector3 at, float health = 0f)
        {
            var master = new GameObject("EnemyMaster").AddComponent<CharacterMaster>();
            master.bodyPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody");
            master.teamIndex = TeamIndex.Monster;
            var body = master.SpawnBody(at, Quaternion.identity);
            if (health > 0f) { body.baseMaxHealth = health; body.levelMaxHealth = 0f; body.RecalculateStats(); body.healthComponent.health = body.maxHealth; }
            Enemies.Add(body);
            return body;
        }

        /// <summary>A wall of world geometry, <paramref name="width"/> wide, facing along z; a negative <paramref name="tilt"/> leans its top toward -z (an overhang).</summary>
        public GameObject Wall(Vector3 at, float width = 20f, float height = 10f, float yaw = 0f, float tilt = 0f)
        {
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.SetPositionAndRotation(at + Vector3.up * height * 0.5f, Quaternion.Euler(tilt, yaw, 0f));
            wall.AddComponent<BoxCollider>().size = new Vector3(width, height, 1f);
            return wall;
        }

        public void Hold(string key) => held.Add(key);
        public void Release(string key) => held.Remove(key);
        public void Press(string key) => tapped.Add(key);

        /// <summary>Feeds the input bank as the player controller does, then runs one frame.</summary>
        public void Frame(float dt = 1f / 60f)
        {
            if (Gaara && Gaara.inputBank)
            {
                var bank = Gaara.inputBank;
                bank.aimDirection = AimPoint - bank.aimOrigin;
                bank.moveVector = Move;
                bank.skill1.PushState(Down("M1")); bank.skill2.PushState(Down("M2"));
                bank.skill3.PushState(Down("Shift")); bank.skill4.PushState(Down("R"));
                bank.jump.PushState(Down("Jump")); bank.sprint.PushState(Down("Sprint"));
                // The extra slots read their keys from the user's input player.
                User.inputPlayer.SetKey(KeyCode.X, Down("X"));
                User.inputPlayer.SetKey(KeyCode.C, Down("C"));
            }
            float fixedBefore = Time.fixedTime;
            Engine.Frame(dt);
            // A tap lasts until a physics step has seen it.
            if (Time.fixedTime != fixedBefore) tapped.Clear();
        }
        bool Down(string key) => held.Contains(key) || tapped.Contains(key);

        public void Wait(float seconds) { for (float t = 0f; t < seconds - 1e-4f; t += 1f / 60f) Frame(); }

        /// <summary>Enemy <paramref name="enemy"/> hits Gaara for <paramref name="damage"/>.</summary>
        public void Hit(CharacterBody enemy, float damage)
        {
            Gaara.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = enemy.gameObject, inflictor = enemy.gameObject, damage = damage,
                position = enemy.corePosition, procCoefficient = 1f
            });
        }

        /// <summary>Enemy <paramref name="enemy"/> fires a projectile that flies at Gaara.</summary>
        public GameObject Shoot(CharacterBody enemy, float speed = 40f)
        {
            var p = new GameObject("EnemyProjectile") { layer = LayerIndex.projectile.intVal };
            p.transform.position = enemy.corePosition;
            p.AddComponent<SphereCollider>().radius = 0.3f;
            var pc = p.AddComponent<RoR2.Projectile.ProjectileController>();
            pc.owner = enemy.gameObject;
            pc.teamFilter.teamIndex = enemy.teamComponent.teamIndex;
            p.transform.rotation = Quaternion.LookRotation(Gaara.corePosition - enemy.corePosition);
            p.AddComponent<RoR2.Projectile.ProjectileSimple>().desiredForwardSpeed = speed;
            return p;
        }

        /// <summary>Opens character select with Gaara chosen, as the lobby does: his display model shows the loadout's skin.</summary>
        public void CharacterSelect(bool open)
        {
            if (open && !PreGameController.instance)
            {
                new GameObject("PreGameController").AddComponent<PreGameController>();
                Display = Object.Instantiate(SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("Gaara")).displayPrefab);
                ShowSkin();
            }
            if (!open && PreGameController.instance) { Object.Destroy(PreGameController.instance.gameObject); Object.Destroy(Display); }
            NetUser.bodyIndexPreference = GaaraIndex;
        }

        /// <summary>Picks a skin in the loadout; an open character select shows it on the display.</summary>
        public void Skin(uint index)
        {
            User.userProfile.loadout.bodyLoadoutManager.SetSkinIndex(GaaraIndex, index);
            if (Display) ShowSkin();
        }
        void ShowSkin() => Display.GetComponentInChildren<ModelSkinController>(true).ApplySkin((int)User.userProfile.loadout.bodyLoadoutManager.GetSkinIndex(GaaraIndex));

        /// <summary>Rebinds extra skill 1 or 2 in the profile, as the game's settings menu does.</summary>
        public void Bind(int slot, KeyCode key)
        {
            var action = (slot == 1 ? ExtraSkillSlots.RewiredAction.FirstExtraSkill : ExtraSkillSlots.RewiredAction.SecondExtraSkill).ActionId;
            User.userProfile.keyboardMap.DeleteElementMapsWithAction(action);
            User.userProfile.keyboardMap.CreateElementMap(action, Rewired.Pole.Positive, key, Rewired.ModifierKeyFlags.None);
            User.ApplyUserProfileBindingsToRewiredPlayer();
            InputBindingDisplayController.onBindingsChanged?.Invoke();
        }

        public int SlotIndex(string skillName) =>
            Array.FindIndex(Plugin.Body.GetComponents<GenericSkill>(), s => s.skillName == skillName);
    }
}
