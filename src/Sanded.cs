/*
 * Registers one debuff definition at startup and lets gameplay code apply it or test for it.
 * Create must run first, because until then Buff is null and both Apply and Has do nothing.
 */
using System;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace GaaraMod
{
    /// Sanded: a timed, non-stacking debuff applied on the server.
    public static class Sanded
    {
        public static BuffDef Buff;

        public static void Create()
        {
            Buff = ScriptableObject.CreateInstance<BuffDef>();
            Buff.name = "GaaraSanded";
            Buff.buffColor = new Color(0.86f, 0.70f, 0.45f);
            Buff.canStack = false;
            Buff.isDebuff = true;
            Buff.isHidden = false;
            Buff.iconSprite = Media.Icon("buff_sanded");
            Plugin.Buffs.Add(Buff);
        }

        public static void Apply(RoR2.CharacterBody b)
        {
            if (!NetworkServer.active || !b || !Buff) return;
            // Only the server adds the buff, and only to a present body after Create has run; the
            // duration comes from the tuning setting.
            b.AddTimedBuff(Buff, Tuning.SandedDuration.Value);
        }

        public static bool Has(RoR2.CharacterBody b)
        {
            return b && Buff && b.HasBuff(Buff);
        }
    }
}
