using System;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GaaraMod
{
    /// <summary>
    /// The voice language as one more loadout row: a skill slot nobody presses whose two variants
    /// only mark the choice. Japanese is variant 0 (the default), English variant 1.
    /// </summary>
    public static class VoiceLoadout
    {
        // GaaraSelectionVoice packs (int)Lang into a key as one bit, so these stay 0 and 1.
        public enum Lang { Japanese, English }

        const string SlotName = "GaaraVoice";
        static SkillDef english;

        public static void Register(GameObject body, string tokenPrefix, Sprite jpIcon, Sprite enIcon,
                                    Action<SkillFamily> addFamily, Action<SkillDef> addSkill)
        {
            var jp = Make("jp", tokenPrefix + "_VOICE_JP", "Japanese Voice", "Gaara speaks his Japanese voice lines.", jpIcon);
            english = Make("en", tokenPrefix + "_VOICE_EN", "English Voice", "Gaara speaks his English voice lines.", enIcon);
            addSkill(jp);
            addSkill(english);

            var skill = body.AddComponent<GenericSkill>();
            // The slot name is set before the family is assigned, as SkillSetup does.
            skill.skillName = SlotName;
            var fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = "GaaraFamilyVoice";
            fam.variants = new[]
            {
                new SkillFamily.Variant { skillDef = jp, viewableNode = new ViewablesCatalog.Node(jp.skillName, false, null) },
                new SkillFamily.Variant { skillDef = english, viewableNode = new ViewablesCatalog.Node(english.skillName, false, null) },
            };
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(skill, fam);
            addFamily(fam);
        }

        /// <summary>
        /// A def that only marks a choice. No stock ever comes (max 0, recharge 0) and one is
        /// required, so it can never activate; the state is a registered one only so the content
        /// pack accepts the def.
        /// </summary>
        static SkillDef Make(string key, string token, string title, string desc, Sprite icon)
        {
            var d = ScriptableObject.CreateInstance<SkillDef>();
            d.name = d.skillName = $"Gaara_voice_{key}";
            d.skillNameToken = token + "_NAME";
            d.skillDescriptionToken = token + "_DESC";
            d.icon = icon;
            d.activationState = new SerializableEntityStateType(typeof(NotBuiltYet));
            d.activationStateMachineName = "Weapon";
            d.baseRechargeInterval = 0f;
            d.baseMaxStock = 0; d.rechargeStock = 0; d.requiredStock = 1; d.stockToConsume = 0;
            d.isCombatSkill = false;
            d.mustKeyPress = true;
            d.cancelSprintingOnActivation = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, desc);
            return d;
        }

        /// <summary>The language a live body's loadout chose. Null-safe: Snd and GaaraDeath call it unguarded.</summary>
        public static Lang Get(CharacterBody body)
        {
            if (!body || !english) return Lang.Japanese;
            foreach (var s in body.gameObject.GetComponents<GenericSkill>())
                if (s && s.skillName == SlotName) return s.skillDef == english ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }

        /// <summary>
        /// The language a profile's loadout holds for the body (character select). Loadouts index
        /// skill rows by their order among the body prefab's GenericSkills.
        /// </summary>
        public static Lang Get(Loadout loadout, BodyIndex body)
        {
            if (loadout == null) return Lang.Japanese;
            var prefab = BodyCatalog.GetBodyPrefab(body);
            if (!prefab) return Lang.Japanese;
            var slots = prefab.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].skillName == SlotName)
                    return loadout.bodyLoadoutManager.GetSkillVariant(body, i) == 1 ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }
    }
}
