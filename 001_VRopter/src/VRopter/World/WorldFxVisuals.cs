// The modern look (the Options' "Modern particle effects") is the engine renderer's: visual effect
// graphs and their assets, which this build has not got. Its part here is the stand-in's: it paints
// as the original does.
using UnityEngine;

namespace VRopter.World
{
    /// <summary>How the world's effects are painted; positions are in sim units.</summary>
    public interface IWorldFxVisual
    {
        /// <summary>A puff of the class, age 0 when born to 1 when gone.</summary>
        void Puff(Vector3 pos, float radius, int cls, float age01);
        /// <summary>A spark column of the size at frame 0..8.</summary>
        void Column(Vector3 pos, float size, int frame);
        void Flame(Vector3 pos, int seed);
        /// <summary>A shot, spark or drop of an emitter type in flight.</summary>
        void Particle(int type, Vector3 pos, Vector3 dir, float speed, int size, float life, int seed);
    }

    /// <summary>
    /// The game's own look, camera-facing quads: puffs and flames of the effects' art, spark columns
    /// and particle beams in their palette colours.
    /// </summary>
    public class OriginalWorldFxVisual : IWorldFxVisual
    {
        const float FlameSize = 24f;
        const float ParticleStep = 0.05f;

        public void Puff(Vector3 pos, float radius, int cls, float age01)
        {
            FxDraw.SpriteKeyed(SimSpace.ToWorld(pos), radius * (0.5f + age01) * SimSpace.WorldPerUnit, Speckles.PuffArt);
        }

        public void Column(Vector3 pos, float size, int frame)
        {
            // The column stands on its foot, a sprite every half size up to its top.
            Vector3 foot = SimSpace.ToWorld(pos);
            Vector3 up = SimSpace.DirectionToWorld(Vector3.up) * (size * 0.5f * SimSpace.WorldPerUnit);
            for (int i = 0; i <= 4; i++)
                FxDraw.Sprite(foot + up * i, size * SimSpace.WorldPerUnit, WorldFx.ColumnPalette[frame]);
        }

        public void Flame(Vector3 pos, int seed)
        {
            // Flickers through four sizes, each flame at its own phase.
            float flicker = 0.85f + 0.1f * ((Time.frameCount / 3 + seed) & 3);
            FxDraw.SpriteKeyed(SimSpace.ToWorld(pos), FlameSize * flicker * SimSpace.WorldPerUnit, Speckles.FlameArt);
        }

        public void Particle(int type, Vector3 pos, Vector3 dir, float speed, int size, float life, int seed)
        {
            // A streak over the last step of its flight.
            Vector3 head = SimSpace.ToWorld(pos);
            Vector3 tail = SimSpace.ToWorld(pos - dir * (speed * ParticleStep));
            FxDraw.Streak(tail, head, Mathf.Max(1, size) * SimSpace.WorldPerUnit, WorldFx.ColumnPalette[type % WorldFx.ColumnPalette.Length]);
        }
    }

    /// <summary>The modern effects, painted as the original (see the top of the file).</summary>
    public class VfxWorldFxVisual : OriginalWorldFxVisual
    {
    }
}
