// Stand-in for R2API's RecalculateStatsAPI: the stat arguments a body collects from every subscriber when it recalculates.
using RoR2;

namespace R2API
{
    public static partial class RecalculateStatsAPI
    {
        /// <summary>Additions gathered for one recalculation; the body applies them to its stats.</summary>
        public partial class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, baseRegenAdd, regenMultAdd;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd;
            public float baseDamageAdd, damageMultAdd, baseAttackSpeedAdd, attackSpeedMultAdd;
            public float critAdd, armorAdd, baseJumpPowerAdd, jumpPowerMultAdd;
            public int jumpCountAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        internal static void Raise(CharacterBody body, StatHookEventArgs args)
        {
            if (GetStatCoefficients == null) return;
            foreach (StatHookEventHandler h in GetStatCoefficients.GetInvocationList())
            {
                try { h(body, args); }
                catch (System.Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }
}
