/*
 * Emits a short puff of pale smoke that drifts upward, starts at random rotations and grows over
 * its life, plus one faint glow, all sized by data.scale floored at 0.5.
 */
using UnityEngine;

namespace GaaraMod
{
    public sealed class SmokeFx : FxBase
    {
        protected override void Begin()
        {
            life = 0.9f;
            float scale = Mathf.Max( 0.5f, data.scale );
            var ps = Fx.Particles( transform, Fx.SmokeMat, new Color( 0.97f, 0.97f, 0.95f, 0.92f ),
                1.05f * scale, 0.7f, 2.6f * scale, 40 );
            var shape = ps.shape;
            shape.radius = 0.35f * scale;
            var main = ps.main;
            main.gravityModifier = -0.1f;
            main.startRotation = new ParticleSystem.MinMaxCurve( 0f, 6.28f );
            var size = ps.sizeOverLifetime;
            size.size = new ParticleSystem.MinMaxCurve( 1f, AnimationCurve.EaseInOut( 0f, 0.55f, 1f, 1.35f ) );
            // Burst count follows scale clamped to 0.7–1.5: scale 2 emits 24, scale 0.5 emits 11.
            ps.Emit( Mathf.RoundToInt( 16f * Mathf.Clamp( scale, 0.7f, 1.5f ) ) );
            Fx.Particles( transform, Fx.Glow, new Color( 1f, 1f, 1f, 0.45f ), 1.4f * scale, 0.16f, 0f, 2 ).Emit( 1 );
        }
    }
}
