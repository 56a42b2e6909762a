/*
 * Keeps the keyboard keys of the two extra skill actions for each game user profile. A hook runs
 * before a profile's bindings are applied to its Rewired player, and a listener runs whenever
 * bindings change. Before the bindings are applied, Check repairs maps whose element id disagrees
 * with their key. The first time a profile is seen in this process, Check also restores its saved
 * keys or seeds X and C, then writes the current keys to config. After that, Remember keeps the
 * config line in step with later rebinding, but only for profiles Check has already handled.
 * Config values have the form "key[:mods],key[:mods]", written by Describe and read by TryParse.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Rewired;
using UnityEngine;

namespace GaaraMod
{
    // Extra skill keys for each user profile (default X and C). The keys a profile last
    // chose are remembered in config. When a profile's keys are missing or back on a
    // default, its remembered choice is put back. A profile with no remembered choice
    // gets X and C on first launch; deleting the config line gives X and C back there.
    public static class Inputs
    {
        const string Section = "Extra skill keys (managed automatically)";
        /// <summary>
        /// Holds the file names of profiles that have already passed Check's restore step in this
        /// process. It also gates Remember, so nothing is stored for a profile before its keys were
        /// restored.
        /// </summary>
        static readonly HashSet<string> checkedProfiles = new HashSet<string>();
        /// <summary>
        /// Caches element ids by key code only, so the first probe for a key answers for every
        /// action and map for the rest of the process.
        /// </summary>
        static readonly Dictionary<int, int> expectedId = new Dictionary<int, int>();

        static void Log(string text) => Plugin.Log.LogInfo("GAARA_KEYS " + text);

        public static void Install()
        {
            // Check runs before orig so the repaired or restored bindings are the ones pushed to
            // the Rewired player. An exception is logged and the bindings are still applied.
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += (orig, self) =>
            {
                try { Check(self.userProfile); }
                catch (System.Exception e) { Plugin.Log.LogWarning("GAARA_KEYS check skipped: " + e); }
                orig(self);
            };
            // Fires after any binding change, including the one Check raises itself, and records
            // the current keys of every local user.
            RoR2.InputBindingDisplayController.onBindingsChanged += () =>
            {
                try { foreach (var u in RoR2.LocalUserManager.readOnlyLocalUsersList) Remember(u.userProfile); }
                catch (System.Exception e) { Plugin.Log.LogWarning("GAARA_KEYS remember skipped: " + e); }
            };
        }

        /// <summary>
        /// Builds a new array on each read. Index 0 is the first extra skill and index 1 the
        /// second, matching Unchosen's slot argument and the order in the config value.
        /// </summary>
        static int[] Slots => new[]
        {
            ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId,
            ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId,
        };

        static List<ActionElementMap> Bindings(KeyboardMap map, int action)
        {
            // Returns a fresh list, so callers can delete element maps from the map while walking
            // it.
            var maps = new List<ActionElementMap>();
            foreach (var m in map.AllMaps) if (m.actionId == action) maps.Add(m);
            return maps;
        }
        static KeyCode Key(ActionElementMap m) => (KeyCode)m.keyboardKeyCode;

        // Ask Rewired which element id it gives a key today, rather than assuming one.
        static int ExpectedId(KeyboardMap map, int action, KeyCode key)
        {
            if (expectedId.TryGetValue((int)key, out int known)) return known;
            // The probe is a copy of the map, so creating the test binding leaves the real map
            // untouched.
            var probe = new KeyboardMap(map);
            probe.DeleteElementMapsWithAction(action);
            probe.CreateElementMap(action, Pole.Positive, key, ModifierKeyFlags.None);
            // Stays -1 if the probe yields no binding for the action. Repair treats a negative id
            // as unknown and leaves that binding alone.
            int id = -1;
            foreach (var m in probe.AllMaps) if (m.actionId == action) { id = m.elementIdentifierId; break; }
            expectedId[(int)key] = id;
            return id;
        }

        static ModifierKeyFlags Modifiers(ActionElementMap m)
        {
            var f = ModifierKeyFlags.None;
            // Each of the three modifier slots adds its flag, and any other value adds nothing, so
            // a binding without modifiers returns None.
            foreach (var k in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
                switch (k)
                {
                    case ModifierKey.Control: f |= ModifierKeyFlags.Control; break;
                    case ModifierKey.Alt: f |= ModifierKeyFlags.Alt; break;
                    case ModifierKey.Shift: f |= ModifierKeyFlags.Shift; break;
                    case ModifierKey.Command: f |= ModifierKeyFlags.Command; break;
                }
            return f;
        }

        // Is this action unbound, or only bound to a default (the slot's own default, 1/2,
        // or the old shifted id)? Any other key counts as the player's own choice.
        static bool Unchosen(KeyboardMap map, int action, int slot)
        {
            var maps = Bindings(map, action);
            if (maps.Count == 0) return true;
            // Three ids count as defaults: the slot's own default map id, the id Rewired gives
            // Alpha1 or Alpha2, and the X or C key code less 21. A single binding with any other
            // id makes the slot count as chosen, and it is left alone.
            var defaultId = (slot == 0 ? ExtraSkillSlots.RewiredAction.FirstExtraSkill
                                       : ExtraSkillSlots.RewiredAction.SecondExtraSkill)
                                       .DefaultKeyboardMap.elementIdentifierId;
            int expected = ExpectedId(map, action, slot == 0 ? KeyCode.Alpha1 : KeyCode.Alpha2);
            int legacyAlpha = (int)(slot == 0 ? KeyCode.X : KeyCode.C) - 21;
            foreach (var m in maps)
            {
                int id = m.elementIdentifierId;
                if (id != defaultId && id != expected && id != legacyAlpha) return false;
            }
            return true;
        }

        // A map can show one key while its element id is not the one Rewired gives that key.
        // Such maps are rebuilt on the shown key, so what is displayed is what fires.
        static bool Repair(KeyboardMap map, int action)
        {
            bool fixedMap = false;
            foreach (var binding in Bindings(map, action))
            {
                // Only keyboard button bindings with a real key are rebuilt; other bindings are
                // skipped.
                if (binding.elementType != ControllerElementType.Button || binding.keyboardKeyCode == KeyboardKeyCode.None) continue;
                var key = Key(binding);
                int expect = ExpectedId(map, action, key);
                if (expect < 0 || expect == binding.elementIdentifierId) continue;
                Log($"repair action {action}: shown {key} but element {binding.elementIdentifierId} ({binding.elementIdentifierName}) fired; rebound to {key}");
                // Pole and modifiers are read before the delete, so the new binding keeps them and
                // only its element id changes.
                var pole = binding.axisContribution;
                var mods = Modifiers(binding);
                map.DeleteElementMap(binding.id);
                map.CreateElementMap(action, pole, key, mods);
                fixedMap = true;
            }
            return fixedMap;
        }

        static string Describe(KeyboardMap map, int action)
        {
            var maps = Bindings(map, action);
            // An unbound action describes as empty. Only the first binding is recorded: the key
            // name, plus ":" and the integer flag value when modifiers are set.
            if (maps.Count == 0) return "";
            var m = maps[0];
            var mods = Modifiers(m);
            return Key(m) + (mods == ModifierKeyFlags.None ? "" : ":" + (int)mods);
        }

        static bool TryParse(string text, out KeyCode key, out ModifierKeyFlags mods)
        {
            key = KeyCode.None; mods = ModifierKeyFlags.None;
            if (string.IsNullOrEmpty(text)) return false;
            // Parses one half of a Describe string. An unknown key name, a non-numeric modifier
            // part or KeyCode.None makes it return false. Any text after a second colon is
            // ignored.
            var parts = text.Split(':');
            try
            {
                key = (KeyCode)System.Enum.Parse(typeof(KeyCode), parts[0]);
                if (parts.Length > 1) mods = (ModifierKeyFlags)int.Parse(parts[1]);
                return key != KeyCode.None;
            }
            catch { return false; }
        }

        // Never steal a key another action of this profile already owns.
        static bool Assign(KeyboardMap map, int action, KeyCode key, ModifierKeyFlags mods, string why)
        {
            // If any other action uses the same key with the same modifiers, the assignment is
            // refused and the current binding is kept.
            foreach (var other in map.AllMaps)
                if (other.actionId != action && (int)other.keyboardKeyCode == (int)key && Modifiers(other) == mods)
                {
                    Log($"not assigning {key} to action {action} ({why}): already used by action {other.actionId}; keeping {Describe(map, action)}");
                    return false;
                }
            var maps = Bindings(map, action);
            // When the action already has exactly this key, these modifiers and the id Rewired
            // gives the key, nothing is rewritten. Returning false then tells Check that no save
            // is needed.
            if (maps.Count == 1 && Key(maps[0]) == key && Modifiers(maps[0]) == mods
                && ExpectedId(map, action, key) == maps[0].elementIdentifierId) return false;
            // Otherwise all of the action's bindings are replaced by a single positive one.
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Pole.Positive, key, mods);
            Log($"action {action} -> {key} ({why})");
            return true;
        }

        /// <summary>
        /// Bind returns the same entry for a given profile file name on later calls. A profile not
        /// seen before gets an empty default value.
        /// </summary>
        static ConfigEntry<string> Entry(RoR2.UserProfile profile) =>
            Plugin.Instance.Config.Bind(Section, "Profile " + profile.fileName, "",
                "Extra skill 1 and 2 keys last chosen in this RoR2 profile (Madara restores them " +
                "if they are lost). Delete the line to give this profile X and C again.");

        static void Check(RoR2.UserProfile profile)
        {
            // The file name keys both checkedProfiles and the config line, so profiles without it
            // are skipped.
            if (profile == null || profile.keyboardMap == null || string.IsNullOrEmpty(profile.fileName)) return;
            var kb = profile.keyboardMap;
            var slots = Slots;
            bool changed = false;
            // Repair runs every time bindings are applied, not only the first time.
            foreach (var a in slots) changed |= Repair(kb, a);
            if (checkedProfiles.Add(profile.fileName))
            {
                var entry = Entry(profile);
                // Splitting a value with no comma yields one element, so only a two-part value is
                // treated as saved keys.
                var saved = entry.Value.Split(',');
                for (int i = 0; i < 2; i++)
                {
                    // A slot the player has set to a key of their own is never overwritten, either
                    // by the saved value or by the default.
                    if (!Unchosen(kb, slots[i], i)) continue;
                    // For example, with saved "V,B" and slot 0 bound only to a default id, V is
                    // assigned unless another action already owns it.
                    if (saved.Length == 2 && TryParse(saved[i], out var k, out var m))
                        changed |= Assign(kb, slots[i], k, m, "restoring this profile's own choice");
                    else if (entry.Value == "") // first launch: seed X/C, remember immediately
                        changed |= Assign(kb, slots[i], i == 0 ? KeyCode.X : KeyCode.C, ModifierKeyFlags.None, "first launch default");
                }
                // Written even when nothing changed, so a new profile's line holds X and C at once
                // and later Remember calls compare against it.
                entry.Value = Describe(kb, slots[0]) + "," + Describe(kb, slots[1]);
                Log($"profile {profile.fileName} extra skill 1={Describe(kb, slots[0])} 2={Describe(kb, slots[1])}");
            }
            if (changed)
            {
                // The save and the notification happen only when Repair or Assign altered the map.
                // The notification also reaches Remember through Install's handler.
                profile.RequestEventualSave();
                RoR2.InputBindingDisplayController.onBindingsChanged?.Invoke();
            }
        }

        // Remembers binding changes only for profiles already checked in this process.
        static void Remember(RoR2.UserProfile profile)
        {
            // Profiles Check has not handled yet are skipped, so a change event that comes before
            // the restore cannot overwrite the saved choice.
            if (profile == null || profile.keyboardMap == null || !checkedProfiles.Contains(profile.fileName)) return;
            var kb = profile.keyboardMap;
            var slots = Slots;
            // The non-short-circuit | makes sure both slots are repaired even when the first one
            // changed.
            if (Repair(kb, slots[0]) | Repair(kb, slots[1])) profile.RequestEventualSave();
            var entry = Entry(profile);
            var now = Describe(kb, slots[0]) + "," + Describe(kb, slots[1]);
            // Config is written only when the description differs, so repeated events with the
            // same keys leave it untouched.
            if (entry.Value != now)
            {
                entry.Value = now;
                Log($"remembered profile {profile.fileName} extra skill keys {now}");
            }
        }
    }
}
