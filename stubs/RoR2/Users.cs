// Stand-in for the game's users: local users and their input players, network users, profiles with key bindings and loadouts, character select.
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;

namespace RoR2
{
    public partial class LocalUser
    {
        public int id;
        public UserProfile userProfile;
        public Player inputPlayer;
        public NetworkUser currentNetworkUser;
        /// <summary>The body this user controls; the host sets it when the body spawns.</summary>
        public CharacterBody cachedBody { get; set; }
        public GameObject cachedBodyObject => cachedBody ? cachedBody.gameObject : null;

        /// <summary>Runs through the hooks; the game's own step rewrites the player's keyboard map from the profile's bindings.</summary>
        public void ApplyUserProfileBindingsToRewiredPlayer() => On.RoR2.LocalUser.ChainApply(ApplyOriginal)(this);
        static void ApplyOriginal(LocalUser self)
        {
            if (self.inputPlayer == null || self.userProfile?.keyboardMap == null) return;
            self.inputPlayer.keyboardMap = new KeyboardMap(self.userProfile.keyboardMap);
        }
    }

    public static partial class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users;
        /// <summary>The host signs a profile in: a local user with its own input player and network user; its bindings are applied.</summary>
        public static LocalUser AddUser(UserProfile profile)
        {
            var u = new LocalUser { id = users.Count + 1, userProfile = profile, inputPlayer = new Player(users.Count, "Player" + users.Count) };
            users.Add(u);
            var nu = new GameObject("NetworkUser " + profile?.name).AddComponent<NetworkUser>();
            nu.localUser = u;
            u.currentNetworkUser = nu;
            u.ApplyUserProfileBindingsToRewiredPlayer();
            return u;
        }
    }

    public partial class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => instances;
        [NonSerialized] public LocalUser localUser;
        /// <summary>The body picked in character select.</summary>
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public bool isLocalPlayer => localUser != null;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    /// <summary>The game's input actions that have default keyboard keys.</summary>
    public static partial class InputActions
    {
        public const int MoveHorizontal = 0, MoveVertical = 1, Jump = 4, Interact = 5, Equipment = 6,
            PrimarySkill = 7, SecondarySkill = 8, UtilitySkill = 9, SpecialSkill = 10, Sprint = 18, Info = 19, Ping = 28;
    }

    public partial class UserProfile
    {
        public string fileName;
        public string name;
        public KeyboardMap keyboardMap = DefaultKeyboardMap();
        public Loadout loadout = new Loadout();
        public UserProfile() { }
        public UserProfile(string fileName, string name = null) { this.fileName = fileName; this.name = name ?? fileName; }
        /// <summary>Profiles live in memory here; there is no profile file to write.</summary>
        public void RequestEventualSave() { }

        /// <summary>The keys a new profile starts with.</summary>
        public static KeyboardMap DefaultKeyboardMap()
        {
            var m = new KeyboardMap();
            void Bind(int action, KeyboardKeyCode key, Pole pole = Pole.Positive) => m.CreateElementMap(action, pole, (KeyCode)(int)key, ModifierKeyFlags.None);
            Bind(InputActions.MoveHorizontal, KeyboardKeyCode.D); Bind(InputActions.MoveHorizontal, KeyboardKeyCode.A, Pole.Negative);
            Bind(InputActions.MoveVertical, KeyboardKeyCode.W); Bind(InputActions.MoveVertical, KeyboardKeyCode.S, Pole.Negative);
            Bind(InputActions.Jump, KeyboardKeyCode.Space);
            Bind(InputActions.Interact, KeyboardKeyCode.E);
            Bind(InputActions.Equipment, KeyboardKeyCode.Q);
            Bind(InputActions.UtilitySkill, KeyboardKeyCode.LeftShift);
            Bind(InputActions.SpecialSkill, KeyboardKeyCode.R);
            Bind(InputActions.Sprint, KeyboardKeyCode.LeftControl);
            Bind(InputActions.Info, KeyboardKeyCode.Tab);
            return m;
        }
    }

    /// <summary>Per-body choices: one skill variant per skill slot (the body's GenericSkills in order) and a skin.</summary>
    public partial class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
        public partial class BodyLoadoutManager
        {
            sealed class BodyLoadout { public uint skinIndex; public readonly Dictionary<int, uint> variants = new Dictionary<int, uint>(); }
            readonly Dictionary<BodyIndex, BodyLoadout> bodies = new Dictionary<BodyIndex, BodyLoadout>();
            BodyLoadout For(BodyIndex b) => bodies.TryGetValue(b, out var l) ? l : bodies[b] = new BodyLoadout();
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) => bodies.TryGetValue(bodyIndex, out var l) && l.variants.TryGetValue(skillSlot, out var v) ? v : 0u;
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) => For(bodyIndex).variants[skillSlot] = skillVariant;
            public uint GetSkinIndex(BodyIndex bodyIndex) => bodies.TryGetValue(bodyIndex, out var l) ? l.skinIndex : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => For(bodyIndex).skinIndex = skinIndex;
        }
    }

    /// <summary>Character select: alive while the host is in it.</summary>
    public partial class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        void Awake() { if (!instance) instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class InputBindingDisplayController : MonoBehaviour
    {
        /// <summary>Raised when bindings change (a rebind in the settings, or code that changed them).</summary>
        public static Action onBindingsChanged;
    }
}
