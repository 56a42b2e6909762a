using RoR2;
using UnityEngine;

namespace GaaraMod
{
    // One click = one cast. Queue is true once the button was released and pressed
    // again, or, past the input buffer, once it has been held for HoldMin seconds.
    public sealed class OneClick
    {
        public static float HoldMin = 0.22f;
        /// <summary>
        /// Static and shared by all instances. A chained instance keeps the previous press time, so
        /// the hold carries over.
        /// </summary>
        static float downSince;
        /// <summary>
        /// wasDown starts true, so a button already held at construction does not restart the hold
        /// timer.
        /// </summary>
        bool wasDown = true, released;

        public OneClick(bool chained)
        {
            if (!chained) downSince = Time.fixedTime;
        }

        public bool Queue(InputBankTest.ButtonState b, bool pastBuffer)
        {
            if (!b.down) { released = true; wasDown = false; return false; }
            if (!wasDown) { wasDown = true; downSince = Time.fixedTime; }
            // released is never reset, so every later down frame queues.
            if (released) return true;
            // Held from 0.00 s, this queues at 0.22 s once pastBuffer is true.
            return pastBuffer && Time.fixedTime - downSince >= HoldMin;
        }
    }

    // Per-body time before which the gated skill may not start.
    public sealed class M1Gate : MonoBehaviour
    {
        public float readyAt;
        public static void Set(CharacterBody b, float fixedTime)
        {
            if (!b) return;
            (b.GetComponent<M1Gate>() ?? b.gameObject.AddComponent<M1Gate>()).readyAt = fixedTime;
        }
        public static bool Open(CharacterBody b)
        {
            var g = b ? b.GetComponent<M1Gate>() : null;
            // A body with no gate, or no body, is always open.
            return !g || Time.fixedTime >= g.readyAt;
        }
    }
    // Hand skill that also waits until the body's M1Gate is open.
    public sealed class HandsSkillDef : RoR2.Skills.SkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot) =>
            base.CanExecute(skillSlot) && M1Gate.Open(skillSlot ? skillSlot.characterBody : null);
    }
}
