// Stand-in for the game's content system and catalogs, application events, effects, projectiles, models, skins, users, profiles, loadouts, HUD.
using UnityEngine;

namespace RoR2
{
    public partial class SurvivorDef : ScriptableObject { }
    public static partial class BodyCatalog { }
    public static partial class SurvivorCatalog { }
    public static partial class RoR2Application { }
    public static partial class LegacyResourcesAPI { }
    public partial class EffectComponent : MonoBehaviour { }
    public partial class EffectData { }
    public partial class EffectDef { }
    public static partial class EffectManager { }
    public partial class ModelLocator : MonoBehaviour { }
    public partial class CharacterModel : MonoBehaviour { }
    public partial class ChildLocator : MonoBehaviour { }
    public partial class ModelSkinController : MonoBehaviour { }
    public partial class SkinDef : ScriptableObject
    {
        public partial struct GameObjectActivation { }
        public partial struct MeshReplacement { }
        public partial struct ProjectileGhostReplacement { }
        public partial struct MinionSkinReplacement { }
    }
    public partial class SkinDefParams : ScriptableObject { }
    public partial class ItemDisplayRuleSet : ScriptableObject { }
    public partial struct ItemDisplayRule { }
    public partial struct DisplayRuleGroup { }
    public partial class LocalUser { }
    public static partial class LocalUserManager { }
    public partial class NetworkUser : MonoBehaviour { }
    public partial class UserProfile { }
    public partial class Loadout { }
    public static partial class ViewablesCatalog { }
    public partial class ShakeEmitter : MonoBehaviour { }
    public static partial class TemporaryOverlayManager { }
    public partial class InputBindingDisplayController : MonoBehaviour { }
    public static partial class RoR2Content { }
    public partial class ModelPanelParameters : MonoBehaviour { }
    public partial class PreGameController : MonoBehaviour { }
}
namespace RoR2.ContentManagement
{
    public partial class ContentPack { }
    public interface IContentPackProvider { }
    public partial class LoadStaticContentAsyncArgs { }
    public partial class GetContentPackAsyncArgs { }
    public partial class FinalizeAsyncArgs { }
    public static partial class ContentManager { }
}
namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour { }
}
namespace RoR2.Projectile
{
    public partial class ProjectileController : MonoBehaviour { }
}
namespace RoR2.Audio { class Marker { } }
namespace RoR2.Orbs { class Marker { } }
namespace RoR2.Navigation { class Marker { } }
namespace RoR2.Networking { class Marker { } }
namespace RoR2.CharacterAI { class Marker { } }
