// Stand-in for Unity's particle system: a holder of its modules' settings that counts emitted particles; nothing is simulated or drawn.
namespace UnityEngine
{
    public partial class ParticleSystem : Component { }
    public partial class ParticleSystemRenderer : Renderer { }
}
