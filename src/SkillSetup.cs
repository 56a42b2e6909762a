/*
 * Creates the character's skill definitions, registers their display text, and installs them on
 * the body's skill slots. For each skill, Build calls Make, which fills a SkillDef with common
 * defaults, registers its name and description strings and adds it to Plugin.Skills. Build then
 * overrides per-skill fields. Assign wraps each def in a one-variant SkillFamily, writes that
 * family into the GenericSkill's private field through reflection, and adds it to Plugin.Families.
 * Two extra GenericSkills carry the wall and coffin skills, and the voice loadout registers its
 * families and defs through callbacks.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod
{
    public static class SkillSetup
    {
        /// <summary>
        /// These stay null until Build has run.
        /// </summary>
        public static SkillDef Hands, Shower, Suspension, Coffin, Bastion, Waterfall;

        /// <summary>
        /// The key builds the name and tokens. For example, "m2" gives name "Gaara_m2" and tokens
        /// "GAARA_SKILL_M2" and "GAARA_SKILL_M2_DESC".
        /// </summary>
        private static T Make<T>(string key, string title, string desc, System.Type state,
                                 string machine, float cooldown, string icon) where T : SkillDef
        {
            var d = ScriptableObject.CreateInstance<T>();
            d.name = d.skillName = $"Gaara_{key}";
            d.skillNameToken = $"GAARA_SKILL_{key.ToUpperInvariant()}";
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = Media.Icon(icon);
            d.activationState = new SerializableEntityStateType(state);
            d.activationStateMachineName = machine;
            d.baseRechargeInterval = cooldown;
            // Every skill starts with a single charge that is spent and refilled one at a time;
            // callers raise these where needed.
            d.baseMaxStock = 1; d.rechargeStock = 1; d.requiredStock = 1; d.stockToConsume = 1;
            d.fullRestockOnAssign = false;
            d.resetCooldownTimerOnUse = false;
            d.beginSkillCooldownOnSkillEnd = false;
            d.isCombatSkill = true;
            d.mustKeyPress = false;
            d.interruptPriority = InterruptPriority.Skill;
            d.cancelSprintingOnActivation = true;
            d.canceledFromSprinting = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, desc);
            Plugin.Skills.Add(d);
            return d;
        }

        /// <summary>
        /// Routes to the NotBuiltYet state with a 1 s cooldown. It needs a fresh key press and
        /// neither counts as combat nor cancels sprint.
        /// </summary>
        private static SkillDef Placeholder(string key, string title, string summary, string phase, string icon)
        {
            var d = Make<SkillDef>(key, title,
                summary + $" <style=cIsUtility>Not built yet</style> (Pass 01 {phase}): pressing it plays a short placeholder pose.",
                typeof(NotBuiltYet), "Weapon", 1f, icon);
            d.mustKeyPress = true; d.isCombatSkill = false; d.cancelSprintingOnActivation = false;
            return d;
        }

        public static void Build(GameObject body)
        {
            // The percentages in this text are written literally, not read from Tuning.
            Hands = Make<HandsSkillDef>("m1", "Desert Hands", "Command sand constructs in a four-hit combination at mid range, on the ground or in the air: a <style=cIsDamage>240%</style> palm, a <style=cIsDamage>240%</style> sweeping claw, <style=cIsDamage>280%</style> spears and a <style=cIsDamage>460%</style> crushing hand that <style=cIsUtility>stuns</style>. Hits make enemies <style=cIsUtility>Sanded</style>.",
                typeof(DesertHands), "Weapon", 0f, "m1_hands");
            // With zero stock required and consumed and a zero cooldown, the primary never waits
            // on charges.
            Hands.stockToConsume = 0; Hands.requiredStock = 0;
            Hands.interruptPriority = InterruptPriority.Any;
            Hands.cancelSprintingOnActivation = true;
            // The text reads Tuning values once, when Build runs, so later config changes do not
            // update it.
            Shower = Make<SkillDef>("m2", "Sand Shower", $"Fire a rapid volley of compressed sand at the crosshair: {Tuning.M2Pellets.Value} pellets for <style=cIsDamage>{Tuning.M2Damage.Value*100f:0}%</style> each. Hits make enemies <style=cIsUtility>Sanded</style>. Holds <style=cIsUtility>{Tuning.M2Charges.Value} charges</style>.",
                typeof(SandShower), "Weapon", Tuning.M2Cooldown.Value, "m2_shower");
            // The charge count is floored at 1 even if configured to zero or below.
            Shower.baseMaxStock = Mathf.Max(1, Tuning.M2Charges.Value);
            Shower.mustKeyPress = false; Shower.interruptPriority = InterruptPriority.Skill;
            Shower.cancelSprintingOnActivation = true;
            // Runs on the "Body" state machine, separate from the "Weapon" machine the other
            // skills use.
            Suspension = Make<SkillDef>("shift", "Desert Suspension",
                "Summon a flying sand platform; press again to dismiss it. Move as usual, <style=cIsUtility>Jump</style> rises, hold <style=cIsUtility>Sprint</style> to descend, release to hover (tapping Sprint still sprints).",
                typeof(DesertSuspension), "Body", 0.4f, "shift_suspension");
            Suspension.mustKeyPress = true;
            Suspension.isCombatSkill = false; Suspension.cancelSprintingOnActivation = false;
            Suspension.interruptPriority = InterruptPriority.Skill;
            Waterfall = Make<SkillDef>("r", "Sand Tsunami", $"Raise a colossal tidal wave of sand that surges {Tuning.WaveDistance.Value:0} m forward, engulfing everything in its path for <style=cIsDamage>{Tuning.WaveDamage.Value*100f:0}%</style>. Enemies are <style=cIsUtility>Sanded</style> and slowed; the ground it sweeps stays <style=cIsUtility>quicksand</style> for {Tuning.FieldDuration.Value:0}s.",
                typeof(QuicksandWaterfall), "Weapon", Tuning.WaveCooldown.Value, "r_waterfall");
            // PrioritySkill lets this skill cut into states that only block at Skill priority.
            Waterfall.mustKeyPress = true; Waterfall.interruptPriority = InterruptPriority.PrioritySkill;
            Waterfall.cancelSprintingOnActivation = true;
            Bastion = Make<SkillDef>("x", "Desert Wave", $"Raise a defensive wall of sand at the aimed spot (up to {Tuning.BastionRange.Value:0} m) for <style=cIsUtility>{Tuning.BastionDuration.Value:0}s</style>. Enemies cannot pass and their projectiles are stopped; allies pass through. Press again for <style=cIsDamage>Rampart Collapse</style>: the wall crushes forward for <style=cIsDamage>{BastionActor.CollapseDamage*100f:0}% damage</style>. The cooldown starts when it falls.",
                typeof(SandBastionCast), "Weapon", Tuning.BastionCooldown.Value, "x_bastion");
            Bastion.mustKeyPress = true; Bastion.isCombatSkill = false; Bastion.cancelSprintingOnActivation = false;
            Coffin = Make<CoffinSkillDef>("c", "Sand Coffin", $"Aim at a <style=cIsUtility>Sanded</style> enemy to trap it in a Sand Coffin (hold as many as you can catch; each lasts <style=cIsUtility>{Tuning.CoffinDuration.Value:0}s</style>). Press again over a coffin, or anywhere else, for <style=cIsDamage>Mass Sand Burial</style>: every coffin crushes at once for <style=cIsDamage>{Tuning.BurialDamage.Value*100f:0}%</style>. Bosses are partly bound and slowed.",
                typeof(SandCoffinCast), "Weapon", Tuning.BurialCooldown.Value, "c_coffin");
            // Activation needs one charge, but this def consumes none on use.
            Coffin.stockToConsume = 0; Coffin.requiredStock = 1;
            Coffin.mustKeyPress = true; Coffin.interruptPriority = InterruptPriority.Skill;
            Coffin.cancelSprintingOnActivation = false;

            var skills = body.GetComponent<SkillLocator>();
            // Fills the passive entry on the body's existing SkillLocator instead of creating a
            // new slot.
            skills.passiveSkill.enabled = true;
            skills.passiveSkill.skillNameToken = "GAARA_PASSIVE";
            skills.passiveSkill.skillDescriptionToken = "GAARA_PASSIVE_DESC";
            skills.passiveSkill.icon = Media.Icon("passive_defense");
            LanguageAPI.Add("GAARA_PASSIVE", "Absolute Defense");
            LanguageAPI.Add("GAARA_PASSIVE_DESC", $"Sand from the gourd automatically intercepts heavy hits: Gaara holds <style=cIsUtility>{Tuning.ShieldCharges.Value:0} Sand Blocks</style>, each stops one hit <style=cIsHealing>completely</style>. One Sand Block returns every <style=cIsUtility>{Tuning.ShieldRecharge.Value:0}s</style>.");

            Assign(skills.primary, Hands, "Primary");
            Assign(skills.secondary, Shower, "Secondary");
            Assign(skills.utility, Suspension, "Utility");
            Assign(skills.special, Waterfall, "Special");
            // The extra GenericSkills are created and named before Assign gives them their
            // families.
            var extra = body.AddComponent<ExtraSkillSlots.ExtraSkillLocator>();
            extra.extraFirst  = body.AddComponent<GenericSkill>();
            extra.extraSecond = body.AddComponent<GenericSkill>();
            extra.extraFirst.skillName = "GaaraBastion";
            extra.extraSecond.skillName = "GaaraCoffin";
            Assign(extra.extraFirst, Bastion, "Bastion");
            Assign(extra.extraSecond, Coffin, "Coffin");
            // The callbacks add the voice loadout's families and defs to the same plugin lists as
            // the skills above.
            VoiceLoadout.Register(body, "GAARA",
                Media.Icon("voice_jp"), Media.Icon("voice_en"),
                f => Plugin.Families.Add(f), d => Plugin.Skills.Add(d));
        }

        /// <summary>
        /// Each slot receives a family containing just this one def.
        /// </summary>
        private static void Assign(GenericSkill skill, SkillDef def, string slot)
        {
            var fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = "GaaraFamily" + slot;
            fam.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillName, false, null) } };
            // The private field "_skillFamily" is set through reflection. If it cannot be found,
            // GetField returns null and SetValue throws a NullReferenceException.
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(skill, fam);
            Plugin.Families.Add(fam);
        }
    }

}
