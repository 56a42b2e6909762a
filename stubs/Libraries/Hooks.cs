// Stand-in for the generated On.* hooks: events that wrap the game's methods in a chain of delegates (the last added runs first).
using System;
using System.Collections.Generic;

namespace On
{
    /// <summary>The hooks added to one method, folded around the original when it is called.</summary>
    internal sealed class HookList<THook> where THook : Delegate
    {
        readonly List<THook> hooks = new List<THook>();
        public void Add(THook h) => hooks.Add(h);
        public void Remove(THook h) => hooks.Remove(h);
        /// <summary>Wraps <paramref name="original"/> in every hook; <paramref name="wrap"/> binds one hook to its inner call.</summary>
        public TOrig Fold<TOrig>(TOrig original, Func<THook, TOrig, TOrig> wrap)
        {
            var chain = original;
            foreach (var h in hooks) chain = wrap(h, chain);
            return chain;
        }
    }
}

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly HookList<hook_TakeDamage> takeDamage = new HookList<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
        /// <summary>
        /// In this stub a hook runs only on calls that go through a Chain method, which folds the
        /// hooks added so far each time it is called, unlike HookGen, which detours the game's
        /// method itself so that every call runs the hooks.
        /// </summary>
        internal static orig_TakeDamage ChainTakeDamage(orig_TakeDamage original) => takeDamage.Fold(original, (h, inner) => (s, d) => h(inner, s, d));
    }

    public static class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);
        internal static readonly HookList<hook_PreMove> preMove = new HookList<hook_PreMove>();
        public static event hook_PreMove PreMove { add => preMove.Add(value); remove => preMove.Remove(value); }
        internal static orig_PreMove ChainPreMove(orig_PreMove original) => preMove.Fold(original, (h, inner) => (s, dt) => h(inner, s, dt));

        public delegate bool orig_IsColliderValidForCollisions(global::RoR2.CharacterMotor self, UnityEngine.Collider coll);
        public delegate bool hook_IsColliderValidForCollisions(orig_IsColliderValidForCollisions orig, global::RoR2.CharacterMotor self, UnityEngine.Collider coll);
        internal static readonly HookList<hook_IsColliderValidForCollisions> colliderValid = new HookList<hook_IsColliderValidForCollisions>();
        public static event hook_IsColliderValidForCollisions IsColliderValidForCollisions { add => colliderValid.Add(value); remove => colliderValid.Remove(value); }
        internal static orig_IsColliderValidForCollisions ChainIsColliderValidForCollisions(orig_IsColliderValidForCollisions original) =>
            colliderValid.Fold(original, (h, inner) => (s, c) => h(inner, s, c));
    }

    public static class LocalUser
    {
        public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);
        public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);
        internal static readonly HookList<hook_ApplyUserProfileBindingsToRewiredPlayer> apply = new HookList<hook_ApplyUserProfileBindingsToRewiredPlayer>();
        public static event hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer { add => apply.Add(value); remove => apply.Remove(value); }
        internal static orig_ApplyUserProfileBindingsToRewiredPlayer ChainApply(orig_ApplyUserProfileBindingsToRewiredPlayer original) => apply.Fold(original, (h, inner) => s => h(inner, s));
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        internal static readonly HookList<hook_Awake> awake = new HookList<hook_Awake>();
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
        internal static orig_Awake ChainAwake(orig_Awake original) => awake.Fold(original, (h, inner) => s => h(inner, s));
    }
}
