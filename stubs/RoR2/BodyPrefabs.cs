// Stand-in for the game's stock prefabs that mods clone: a survivor body, its character-select display, a monster master.
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Builds the stock prefabs by path. Each is kept under one hidden inactive holder, so no
    /// script runs on it until it is instantiated.
    /// </summary>
    internal static class StockPrefabs
    {
        static GameObject holder;
        static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();

        internal static GameObject Build(string path)
        {
            if (built.TryGetValue(path, out var done) && done) return done;
            GameObject g = null;
            // Only these four paths are built, and any other path gives null. Each result is a
            // bare skeleton with no meshes, materials, animations or skill definitions, unlike the
            // game's prefabs, which are loaded from its assets.
            switch (path)
            {
                case "Prefabs/CharacterBodies/CommandoBody": g = Body("CommandoBody", "COMMANDO_BODY_NAME"); break;
                case "Prefabs/CharacterBodies/MercBody": g = Body("MercBody", "MERC_BODY_NAME"); break;
                case "Prefabs/CharacterDisplays/CommandoDisplay": g = Display("CommandoDisplay"); break;
                case "Prefabs/CharacterMasters/MercMonsterMaster": g = Master("MercMonsterMaster", Build("Prefabs/CharacterBodies/MercBody")); break;
            }
            if (g) built[path] = g;
            return g;
        }

        static GameObject Make(string name, Transform parent, int layer = 0)
        {
            if (!holder)
            {
                holder = new GameObject("StockPrefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            var g = new GameObject(name) { layer = layer };
            g.transform.SetParent(parent ? parent : holder.transform, false);
            return g;
        }

        static EntityStateMachine Machine(GameObject go, string name, System.Type main)
        {
            var m = go.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.mainStateType = new SerializableEntityStateType(main);
            return m;
        }

        /// <summary>
        /// A standing character: the root is the capsule's centre (2 m tall, 0.5 m radius); the model
        /// hangs under ModelBase at the feet and carries the hurt box on the entityPrecise layer.
        /// </summary>
        static GameObject Body(string name, string token)
        {
            var go = Make(name, null, LayerIndex.body.intVal);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<KinematicCharacterMotor>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            body.baseMaxHealth = 110f; body.levelMaxHealth = 33f;
            go.AddComponent<TeamComponent>();
            var hc = go.AddComponent<HealthComponent>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            var dir = go.AddComponent<CharacterDirection>();
            var skills = go.AddComponent<SkillLocator>();
            skills.primary = go.AddComponent<GenericSkill>();
            skills.secondary = go.AddComponent<GenericSkill>();
            skills.utility = go.AddComponent<GenericSkill>();
            skills.special = go.AddComponent<GenericSkill>();
            var bodyEsm = Machine(go, "Body", typeof(GenericCharacterMain));
            var weapon = Machine(go, "Weapon", typeof(Idle));
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyEsm;
            death.idleStateMachine = new[] { weapon };
            var hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyEsm;
            hurt.idleStateMachine = new[] { weapon };

            var aim = Make("AimOrigin", go.transform);
            aim.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            body.aimOriginTransform = aim.transform;
            var modelBase = Make("ModelBase", go.transform);
            modelBase.transform.localPosition = new Vector3(0f, -1f, 0f);
            dir.targetTransform = modelBase.transform;
            var mdl = Make("mdl" + name, modelBase.transform);
            mdl.AddComponent<CharacterModel>().body = body;
            mdl.AddComponent<ChildLocator>();
            mdl.AddComponent<Animator>();
            var group = mdl.AddComponent<HurtBoxGroup>();
            var hbGo = Make("HurtBox", mdl.transform, LayerIndex.entityPrecise.intVal);
            hbGo.transform.localPosition = new Vector3(0f, 1f, 0f);
            var cap = hbGo.AddComponent<CapsuleCollider>();
            cap.radius = 0.5f; cap.height = 2f;
            var hb = hbGo.AddComponent<HurtBox>();
            hb.healthComponent = hc; hb.hurtBoxGroup = group; hb.isBullseye = true;
            group.hurtBoxes = new[] { hb };
            group.mainHurtBox = hb;
            var locator = go.AddComponent<ModelLocator>();
            locator.modelTransform = mdl.transform;
            locator.modelParentTransform = modelBase.transform;
            return go;
        }

        static GameObject Display(string name)
        {
            var go = Make(name, null);
            var mdl = Make("mdl" + name, go.transform);
            mdl.AddComponent<CharacterModel>();
            mdl.AddComponent<ChildLocator>();
            mdl.AddComponent<Animator>();
            return go;
        }

        static GameObject Master(string name, GameObject bodyPrefab)
        {
            var go = Make(name, null);
            go.AddComponent<NetworkIdentity>();
            var m = go.AddComponent<CharacterMaster>();
            m.bodyPrefab = bodyPrefab;
            m.teamIndex = TeamIndex.Monster;
            return go;
        }
    }
}
