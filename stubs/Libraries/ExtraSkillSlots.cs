// Stand-in for the extra-slots mod: two more skill slots on a body and their input actions.
using System.Linq;
using Rewired;
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    /// <summary>Up to four more skill slots; each fixed step, the owning local user's extra actions fire them.</summary>
    public partial class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst, extraSecond, extraThird, extraFourth;
        readonly bool[] wasDown = new bool[4];

        void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            var user = body ? LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.cachedBody == body) : null;
            if (user == null || user.inputPlayer == null || !body.healthComponent || !body.healthComponent.alive) return;
            var skills = new[] { extraFirst, extraSecond, extraThird, extraFourth };
            var actions = new[] { RewiredAction.FirstExtraSkill, RewiredAction.SecondExtraSkill, RewiredAction.ThirdExtraSkill, RewiredAction.FourthExtraSkill };
            for (int i = 0; i < 4; i++)
            {
                bool down = user.inputPlayer.GetButton(actions[i].ActionId);
                bool justPressed = down && !wasDown[i];
                wasDown[i] = down;
                var s = skills[i];
                // As the game's main state does for the stock slots: a must-press skill needs a fresh press.
                if (s && s.skillDef && (s.skillDef.mustKeyPress ? justPressed : down)) s.ExecuteIfReady();
            }
        }
    }

    /// <summary>The mod's input actions: fixed action ids and their default keys (1 to 4).</summary>
    public sealed partial class RewiredAction
    {
        public int ActionId { get; }
        public string Name { get; }
        public ActionElementMap DefaultKeyboardMap { get; }
        RewiredAction(int id, string name, KeyboardKeyCode key)
        {
            ActionId = id; Name = name;
            DefaultKeyboardMap = new ActionElementMap
            {
                actionId = id, keyboardKeyCode = key, elementType = ControllerElementType.Button,
                elementIdentifierId = Keyboard.GetElementIdentifierId(key),
            };
        }
        public static readonly RewiredAction FirstExtraSkill = new RewiredAction(100, "FirstExtraSkill", KeyboardKeyCode.Alpha1);
        public static readonly RewiredAction SecondExtraSkill = new RewiredAction(101, "SecondExtraSkill", KeyboardKeyCode.Alpha2);
        public static readonly RewiredAction ThirdExtraSkill = new RewiredAction(102, "ThirdExtraSkill", KeyboardKeyCode.Alpha3);
        public static readonly RewiredAction FourthExtraSkill = new RewiredAction(103, "FourthExtraSkill", KeyboardKeyCode.Alpha4);
    }
}
