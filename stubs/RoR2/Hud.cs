// Stand-in for the game's HUD: the skill icons of the watched body.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
        public GameObject mainContainer, mainUIPanel;
        public SkillIcon[] skillIcons;
        [NonSerialized] public LocalUser localUserViewer;
        [NonSerialized] public GameObject targetBodyObject;

        void Awake() => On.RoR2.UI.HUD.ChainAwake(AwakeOriginal)(this);
        /// <summary>The game's own Awake: the main panel and one icon per stock skill slot (primary, secondary, utility, special).</summary>
        static void AwakeOriginal(HUD self)
        {
            if (!self.mainContainer) self.mainContainer = Child("MainContainer", self.transform);
            if (!self.mainUIPanel) self.mainUIPanel = Child("MainUIArea", self.mainContainer.transform);
            if (self.skillIcons != null && self.skillIcons.Length > 0) return;
            self.skillIcons = new SkillIcon[4];
            for (int i = 0; i < 4; i++)
            {
                var go = Child("Skill" + (i + 1), self.mainUIPanel.transform);
                var icon = go.AddComponent<SkillIcon>();
                icon.iconImage = go.AddComponent<Image>();
                icon.skillSlot = (SkillSlot)i;
                self.skillIcons[i] = icon;
            }
        }
        static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>Follows the viewer's body and points each icon at that body's skill in its slot.</summary>
        void Update()
        {
            if (localUserViewer != null) targetBodyObject = localUserViewer.cachedBodyObject;
            var skills = targetBodyObject ? targetBodyObject.GetComponent<SkillLocator>() : null;
            if (skillIcons == null) return;
            foreach (var icon in skillIcons)
                if (icon) icon.targetSkill = !skills ? null : icon.skillSlot == SkillSlot.Primary ? skills.primary
                    : icon.skillSlot == SkillSlot.Secondary ? skills.secondary : icon.skillSlot == SkillSlot.Utility ? skills.utility : skills.special;
        }
    }

    public partial class SkillIcon : MonoBehaviour
    {
        public SkillSlot skillSlot;
        public Image iconImage;
        [NonSerialized] public GenericSkill targetSkill;
        void Update()
        {
            // Only the icon sprite is refreshed here; the game's SkillIcon also shows the skill's
            // cooldown and remaining stock.
            if (iconImage && targetSkill && targetSkill.skillDef) iconImage.sprite = targetSkill.skillDef.GetCurrentIcon(targetSkill);
        }
    }
}
namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }
}
