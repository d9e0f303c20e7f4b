using UnityEngine;
using VRopter.UI;

namespace VRopter.Career
{
    // The graduation fireworks: a rocket launches from above the given point,
    // bursts into a sphere of coloured sparks after its fuse and pops when it
    // expires. Rockets and sparks are a pooled set of line renderers drawn
    // along their velocity, with drag and gravity applied each frame.
    public class OriginalFireworks : MonoBehaviour, ICelebrationEffect
    {
        /// <summary>
        /// The pool holds exactly one rocket and one full burst. Slot 0 is the rocket, and sparks
        /// use slots 1 to 96.
        /// </summary>
        const int SparksPerBurst = 96;
        const int PoolSize = SparksPerBurst + 1; // one rocket plus its burst
        const float LaunchHeight = 32f;
        const float LaunchSpeed = 180f;
        const float LaunchTiltDegrees = 10f;
        const float SparkSpeed = 60f;
        const float Gravity = 40f;
        /// <summary>
        /// Drag is the share of speed lost per 30 fps frame.
        /// </summary>
        const float DragPerFrame = 0.009994507f;
        const float OriginalFrameRate = 30f;
        const float RocketFuse = 3.5f;
        const float RocketLife = 5f;
        const float SparkLife = 3f;
        const float FlashTime = 0.25f;
        const string LaunchSound = "tgshwh.wav";
        const string BurstSound = "tgpop.wav";
        const string BangSound = "boom1.wav";
        const float BlastReference = 250f, BlastRange = 6000f;
        const float LaunchReference = 60f, LaunchRange = 2500f;

        /// <summary>
        /// Every length and speed on screen is scaled by 0.25.
        /// </summary>
        static float Scale => 0.25f;

        // Palette indices of the spark colours, used in turn.
        static readonly int[] SparkPalette = { 115, 123, 112, 234 };

        Material rocketMaterial;               // bright core
        Material[] sparkMaterials;             // one per palette colour
        Vector3 launchPoint;
        bool launching;
        int nextColour;
        AudioSource launchAudio;

        /// <summary>Starts launching from above the given world position.</summary>
        public void Begin(Vector3 airport)
        {
            // With Scale 0.25, rockets start 32 × 0.25 = 8 units above the terminal.
            launchPoint = airport + Vector3.up * LaunchHeight * Scale;
            launching = true;
        }

        /// <summary>
        /// Live rockets and sparks finish their flight; only new launches stop.
        /// </summary>
        public void End() => launching = false;

        void Awake()
        {
            rocketMaterial = Glow(new Color(1.0f, 0.95f, 0.8f));
            sparkMaterials = new Material[SparkPalette.Length];
            for (int i = 0; i < SparkPalette.Length; i++)
                sparkMaterials[i] = Glow(OriginalArt.PaletteColor(SparkPalette[i]));

            for (int i = 0; i < PoolSize; i++)
            {
                // A two-point line drawn along the slot's velocity.
                var go = new GameObject($"Firework {i}");
                go.transform.SetParent(transform, false);
                var line = go.AddComponent<LineRenderer>();
                line.positionCount = 2;
                line.useWorldSpace = true;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.numCapVertices = 2;
                line.enabled = false;
                pool[i] = new Slot { line = line };
            }

            // Launch hiss is played from the launch point; bursts and pops
            // are played where they happen.
            launchAudio = gameObject.AddComponent<AudioSource>();
            AudioFalloff.Apply(launchAudio, LaunchReference, LaunchRange,
                SoundCategory.Fireworks);
        }

        static Material Glow(Color colour)
        {
            var mat = RuntimeMaterials.Unlit("HDRP/UnlitOpaque", "Firework");
            mat.SetColor("_UnlitColor", colour);
            mat.SetColor("_EmissiveColor", colour * 4f);
            return mat;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            // A new rocket goes up only after the previous one has expired, so there is one launch
            // every 5 s, bursting 3.5 s in.
            if (launching && !pool[0].live) Launch(pool[0]);

            // Drag is given per frame at the original frame rate and scaled
            // to the frame's actual length.
            float drag = Mathf.Pow(1f - DragPerFrame, dt * OriginalFrameRate);
            for (int i = 0; i < PoolSize; i++)
            {
                var s = pool[i];
                if (!s.live) continue;

                s.age += dt;
                // Expiry is checked before moving, so an expired slot is neither moved nor drawn
                // on that frame.
                if (s.age >= s.life)
                {
                    // Rocket out: pop as it expires.
                    if (s.rocket) PlayAt(BangSound, s.position);
                    s.live = false;
                    s.line.enabled = false;
                    continue;
                }

                s.velocity *= drag;
                s.velocity.y -= Gravity * dt;
                // Velocity is in unscaled units; only the displacement is scaled by 0.25. A 180
                // launch speed moves the rocket 45 units per second.
                s.position += s.velocity * Scale * dt;

                // The rocket bursts in place: 96 sparks set off with the rocket's current
                // position as their origin.
                if (s.rocket && !s.burst && s.age >= RocketFuse)
                {
                    s.burst = true;
                    Burst(s);
                }

                Draw(s);
            }
        }

        void Launch(Slot s)
        {
            // Launch heading tilted up to 10° off vertical on two axes.
            var tilt = Quaternion.Euler(Random.Range(-LaunchTiltDegrees, LaunchTiltDegrees), 0f,
                Random.Range(-LaunchTiltDegrees, LaunchTiltDegrees));
            Spawn(s, rocket: true, launchPoint,
                tilt * Vector3.up * LaunchSpeed, RocketLife, rocketMaterial);
            // The hiss is skipped while the previous one is still playing.
            if (!launchAudio.isPlaying)
            {
                var clip = AudioPlayer.GetClip(LaunchSound);
                if (clip != null)
                {
                    launchAudio.transform.position = launchPoint;
                    launchAudio.PlayOneShot(clip);
                }
            }
        }

        void Burst(Slot rocket)
        {
            // Fibonacci sphere, spun by one random rotation shared by all
            // sparks, so the sphere tilts differently on every burst.
            // Colours cycle through the palette spark by spark.
            var spin = Random.rotation;
            // About 2.4 radians, so that neighbouring sparks spread evenly around the sphere.
            float goldenAngle = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int i = 0; i < SparksPerBurst; i++)
            {
                Slot s = FreeSlot();
                // If earlier sparks still hold slots, the burst has fewer than 96 sparks. The
                // colour cycle carries on from where the last burst stopped.
                if (s == null) break;

                // Heights run from 1 - 1/96 down to -(1 - 1/96) in equal steps, and r keeps each
                // direction at unit length.
                float y = 1f - 2f * (i + 0.5f) / SparksPerBurst;
                float r = Mathf.Sqrt(1f - y * y);
                float a = i * goldenAngle;
                Vector3 dir = spin * new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);

                Spawn(s, rocket: false, rocket.position, dir * SparkSpeed, SparkLife, sparkMaterials[nextColour]);
                nextColour = (nextColour + 1) % sparkMaterials.Length;
            }

            PlayAt(BurstSound, rocket.position);
        }

        Slot FreeSlot()
        {
            // Slot 0 is kept for the rocket, so bursts never take it.
            for (int i = 1; i < PoolSize; i++)
                if (!pool[i].live) return pool[i];
            return null;
        }

        static void Spawn(Slot s, bool rocket, Vector3 position,
            Vector3 velocity, float life, Material material)
        {
            s.live = true;
            s.rocket = rocket;
            s.burst = false;
            s.age = 0f;
            s.life = life;
            s.position = position;
            s.velocity = velocity;
            s.line.sharedMaterial = material;
            // Widths come to 0.75 for a rocket and 0.5 for a spark. This resets any flash width
            // left from the slot's previous use.
            float width = (rocket ? 3f : 2f) * Scale;
            s.line.widthMultiplier = width;
            s.line.enabled = true;
        }

        // The trail runs backwards from the position along the velocity.
        static void Draw(Slot s)
        {
            // The tail is the distance covered in 0.08 s (rocket) or 0.05 s (spark). A rocket at
            // launch speed leaves a trail 180 × 0.25 × 0.08 = 3.6 units long.
            float tail = s.rocket ? 0.08f : 0.05f;
            Vector3 back = s.position - s.velocity * Scale * tail;
            s.line.SetPosition(0, s.position);
            s.line.SetPosition(1, back);
            // Sparks flash wider in their last moments.
            if (!s.rocket && s.life - s.age < FlashTime)
                s.line.widthMultiplier = 4f * Scale;
        }

        void PlayAt(string clipName, Vector3 position)
        {
            var clip = AudioPlayer.GetClip(clipName);
            if (clip != null)
                AudioPlayer.PlayClipAt(clip, position, 1f, BlastReference,
                    BlastRange, SoundCategory.Fireworks, 1f);
        }

        void OnDestroy()
        {
            // These materials are created at runtime in Awake, so they are destroyed here with the
            // component.
            if (rocketMaterial != null) Destroy(rocketMaterial);
            if (sparkMaterials != null)
                foreach (var m in sparkMaterials)
                    Destroy(m);
        }

        sealed class Slot
        {
            public bool live, rocket, burst;
            public float age, life;
            public Vector3 position, velocity;
            public LineRenderer line;
        }

        readonly Slot[] pool = new Slot[PoolSize];
    }
}
