/*
 * Runs short-lived world effects from fixed pools. EffectsDriver.Setup builds every pooled object
 * once. The Spawn methods claim a slot, reusing the oldest live one by age or life fraction when
 * the pool is full, and place it there. Update then advances only the pools whose live counters
 * are above zero, retiring items when their time runs out. Each pool keeps plain structs in an
 * array edited through ref locals, so state written in place persists between frames. FxRandom
 * supplies placement and motion variates from one shared xorshift state, and FxTextures builds
 * white-with-alpha mask textures whose colour comes from materials or property blocks.
 */
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// World-cosmetic effect objects: physics debris chunks, dynamic point-light flashes and
    /// scorch decals. All pieces are pooled under this object, tinted through one shared
    /// MaterialPropertyBlock, and driven by this component's own Update.
    /// </summary>
    public sealed class EffectsDriver : MonoBehaviour
    {
        /// <summary>
        /// Per-piece debris state. Position and Rotation are simulated here and copied to Transform
        /// each frame, while Scale is the full size that the end-of-life shrink multiplies.
        /// </summary>
        private struct Chunk
        {
            public Transform Transform;
            public Renderer Renderer;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Velocity;
            public Vector3 Spin;
            public Vector3 Scale;
            public float GroundY;
            public float Age;
            public float Life;
            public bool Active;
        }

        /// <summary>
        /// Size is the full XZ scale the pop-in grows towards; Age alone decides the scale and
        /// alpha.
        /// </summary>
        private struct Decal
        {
            public Transform Transform;
            public Renderer Renderer;
            public float Size;
            public float Age;
            public bool Active;
        }

        /// <summary>
        /// A flare tracks only its age; intensity and range are recomputed from it every frame.
        /// </summary>
        private struct Flare
        {
            public Light Light;
            public float Age;
            public bool Active;
        }

        /// <summary>
        /// Pool capacities. When a pool is full, a new spawn takes over a live slot rather than
        /// growing the array.
        /// </summary>
        private const int DebrisPoolSize = 40;
        private const int LightPoolSize = 4;
        private const int DecalPoolSize = 12;

        /// <summary>
        /// Debris physics in world units and seconds. BounceDamping scales the reflected vertical
        /// speed, impacts slower than MinBounceSpeed stop vertically, and GroundFriction is a
        /// per-second decay rate for sliding.
        /// </summary>
        private const float Gravity = 30f;
        private const float BounceDamping = 0.35f;
        private const float MinBounceSpeed = 2f;
        private const float GroundFriction = 5f;
        private const float DebrisShrinkSeconds = 0.45f;

        /// <summary>
        /// Intensity reaches full after LightRiseSeconds and falls to zero at LightSeconds.
        /// </summary>
        private const float LightSeconds = 0.30f;
        private const float LightRiseSeconds = 0.03f;
        private const float LightRange = 25f;
        private const float LightIntensity = 4.5f;

        /// <summary>
        /// Decals hold full alpha until DecalHoldSeconds, fade linearly to zero by DecalLifeSeconds
        /// (a 3 second fade), and grow in over DecalPopSeconds.
        /// </summary>
        private const float DecalHoldSeconds = 9f;
        private const float DecalLifeSeconds = 12f;
        private const float DecalPopSeconds = 0.15f;
        private const float DecalAlpha = 0.8f;

        private static readonly Color s_LightColor = new Color(1f, 0.72f, 0.40f, 1f);
        private static readonly Color s_ScorchColor = new Color(0.07f, 0.055f, 0.045f, 1f);

        /// <summary>
        /// Empty until Setup runs, so before then the slot finders return -1 and the Update loops
        /// do nothing.
        /// </summary>
        private Chunk[] m_Chunks = System.Array.Empty<Chunk>();
        private Flare[] m_Flares = System.Array.Empty<Flare>();
        private Decal[] m_Decals = System.Array.Empty<Decal>();

        /// <summary>
        /// One block reused for every SetPropertyBlock call; only its _Color entry is written.
        /// </summary>
        private MaterialPropertyBlock m_Block;
        private int m_ColorId;
        /// <summary>
        /// Counts of Active entries, kept in step by the spawn and retire paths so Update can skip
        /// a pool with nothing live.
        /// </summary>
        private int m_ActiveChunks;
        private int m_ActiveFlares;
        private int m_ActiveDecals;

        /// <summary>
        /// Builds all pools under this transform and must run before any Spawn call. Debris and
        /// decal pools are built only when both their mesh and material are given, while the light
        /// pool is always built.
        /// </summary>
        internal void Setup(Mesh cube, Material debrisMaterial, Mesh floorQuad, Material decalMaterial)
        {
            m_Block = new MaterialPropertyBlock();
            m_ColorId = Shader.PropertyToID("_Color");
            var root = transform;

            if (cube != null && debrisMaterial != null)
            {
                m_Chunks = new Chunk[DebrisPoolSize];
                for (int i = 0; i < m_Chunks.Length; i++)
                {
                    var spawned = CreateMeshObject("Debris", root, cube, debrisMaterial, out var renderer);
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    renderer.receiveShadows = true;
                    m_Chunks[i].Transform = spawned.transform;
                    m_Chunks[i].Renderer = renderer;
                }
            }

            // Applied as the culling mask of every pooled light. Lights start disabled at zero
            // intensity, so nothing shows until SpawnLight.
            const int lightMask = 0x7FFFFFDF;
            m_Flares = new Flare[LightPoolSize];
            for (int i = 0; i < m_Flares.Length; i++)
            {
                var lightObject = new GameObject("Fx Light");
                lightObject.transform.SetParent(root, false);
                var light = lightObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = LightRange;
                light.color = s_LightColor;
                light.intensity = 0f;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.ForcePixel;
                light.cullingMask = lightMask;
                light.enabled = false;
                m_Flares[i].Light = light;
            }

            if (floorQuad != null && decalMaterial != null)
            {
                m_Decals = new Decal[DecalPoolSize];
                for (int i = 0; i < m_Decals.Length; i++)
                {
                    var spawned = CreateMeshObject("Scorch", root, floorQuad, decalMaterial, out var renderer);
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    m_Decals[i].Transform = spawned.transform;
                    m_Decals[i].Renderer = renderer;
                }
            }
        }

        /// <summary>
        /// Places count chunks around center, each flung outward in a random horizontal direction
        /// with an upward kick. Once every slot is live, each extra chunk replaces the live chunk
        /// with the largest Age/Life fraction, which can be one placed earlier in the same call.
        /// </summary>
        internal void SpawnDebris(Vector3 center, float groundY, Color hull, Color trim, int count)
        {
            for (int i = 0; i < count; i++)
            {
                int slot = ChunkSlot();
                if (slot < 0) return; // only when the debris pool was never built

                ref var chunk = ref m_Chunks[slot];
                // Skips this chunk if its pooled objects have been destroyed; the iteration still
                // counts toward count.
                if (chunk.Transform == null || chunk.Renderer == null) continue;

                var direction = FxRandom.OnCircle();
                float outSpeed = FxRandom.Range(5f, 12f);
                float size = FxRandom.Range(0.55f, 1.05f);
                chunk.Scale = new Vector3(
                    size * FxRandom.Range(0.8f, 1.25f),
                    size * FxRandom.Range(0.55f, 0.9f),
                    size * FxRandom.Range(0.8f, 1.25f));
                // The offset is a horizontal direction plus a random vertical part, all scaled by
                // 0.3 to 1.4; e.g. direction (1,0), y 0.8 and scale 1.4 give (1.4, 1.12, 0).
                chunk.Position = center + new Vector3(direction.x, FxRandom.Range(-0.4f, 0.8f), direction.y)
                                 * FxRandom.Range(0.3f, 1.4f);
                // Keeps the start at least a full chunk height above groundY, twice the resting
                // clearance used in UpdateChunks; e.g. Scale.y 0.6 puts it at groundY + 0.6 or
                // higher.
                chunk.Position.y = Mathf.Max(chunk.Position.y, groundY + chunk.Scale.y);
                chunk.Rotation = Quaternion.Euler(
                    FxRandom.Range(0f, 360f), FxRandom.Range(0f, 360f), FxRandom.Range(0f, 360f));
                chunk.Velocity = new Vector3(
                    direction.x * outSpeed,
                    FxRandom.Range(8f, 15f),
                    direction.y * outSpeed);
                // Spin is an Euler rate in degrees per second about a random axis, 220 to 620 in
                // magnitude.
                chunk.Spin = FxRandom.OnSphere() * FxRandom.Range(220f, 620f);
                chunk.GroundY = groundY;
                chunk.Age = 0f;
                chunk.Life = FxRandom.Range(1.3f, 1.75f);

                // Reusing a slot that is already live must not bump the counter again, or the
                // count would drift above the number of Active entries.
                if (!chunk.Active)
                {
                    chunk.Active = true;
                    m_ActiveChunks++;
                }

                chunk.Transform.SetPositionAndRotation(chunk.Position, chunk.Rotation);
                chunk.Transform.localScale = chunk.Scale;

                // Every third chunk takes the trim colour, the rest the hull colour.
                m_Block.SetColor(m_ColorId, (i % 3) == 2 ? trim : hull);
                // The block's colour was just set for this chunk, so every chunk can share one
                // material while showing its own tint.
                chunk.Renderer.SetPropertyBlock(m_Block);
                if (!chunk.Transform.gameObject.activeSelf) chunk.Transform.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Starts a flash by restarting a pooled light. Intensity begins at zero and UpdateFlares
        /// ramps it from the next Update on. With four lights, a fifth concurrent flash restarts
        /// the oldest.
        /// </summary>
        internal void SpawnLight(Vector3 position)
        {
            int slot = FlareSlot();
            if (slot < 0) return;

            ref var flare = ref m_Flares[slot];
            if (flare.Light == null) return;

            flare.Age = 0f;
            if (!flare.Active)
            {
                flare.Active = true;
                m_ActiveFlares++;
            }

            flare.Light.transform.position = position;
            flare.Light.intensity = 0f;
            flare.Light.enabled = true;
        }

        /// <summary>
        /// Drops a scorch with a random yaw and a size of 9.5 to 12. ApplyDecal sets its first
        /// scale and colour immediately, so it never appears with a previous use's values. With 12
        /// decals, a new one replaces the oldest live one.
        /// </summary>
        internal void SpawnScorch(Vector3 position)
        {
            int slot = DecalSlot();
            if (slot < 0) return;

            ref var decal = ref m_Decals[slot];
            if (decal.Transform == null || decal.Renderer == null) return;

            decal.Size = FxRandom.Range(9.5f, 12f);
            decal.Age = 0f;
            if (!decal.Active)
            {
                decal.Active = true;
                m_ActiveDecals++;
            }

            decal.Transform.SetPositionAndRotation(position,
                Quaternion.Euler(0f, FxRandom.Range(0f, 360f), 0f));
            ApplyDecal(ref decal);
            if (!decal.Transform.gameObject.activeSelf) decal.Transform.gameObject.SetActive(true);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero frame time, as when the time scale is 0, freezes every effect in place.
            if (dt <= 0f) return;

            if (m_ActiveChunks > 0) UpdateChunks(dt);
            if (m_ActiveFlares > 0) UpdateFlares(dt);
            if (m_ActiveDecals > 0) UpdateDecals(dt);
        }

        private void UpdateChunks(float dt)
        {
            // Per-frame sliding multiplier derived from the per-second rate: at dt 0.02 it is 1 -
            // 5 × 0.02 = 0.9. Frames of 0.2 s or longer clamp it to 0, which stops sliding
            // outright.
            float groundFriction = Mathf.Max(0f, 1f - GroundFriction * dt);
            for (int i = 0; i < m_Chunks.Length; i++)
            {
                ref var c = ref m_Chunks[i];
                if (!c.Active) continue;

                c.Age += dt;
                // Age is already advanced, so a 1.5 s life ends on the first frame where Age
                // reaches 1.5.
                if (c.Age >= c.Life || c.Transform == null)
                {
                    RetireChunk(ref c);
                    continue;
                }

                float remaining = c.Life - c.Age;
                // Fraction of scale left during the last DebrisShrinkSeconds, eased with
                // smoothstep below. With 0.225 s remaining it is 0.5 before and after easing; with
                // more than 0.45 s left it stays 1.
                float shrink = remaining < DebrisShrinkSeconds ? remaining / DebrisShrinkSeconds : 1f;
                shrink = shrink * shrink * (3f - 2f * shrink);

                c.Velocity.y -= Gravity * dt;
                c.Position += c.Velocity * dt;

                // Puts the chunk's centre half its current height above ground, so it sinks as it
                // shrinks instead of floating.
                float restY = c.GroundY + c.Scale.y * 0.5f * shrink;
                if (c.Position.y <= restY)
                {
                    c.Position.y = restY;
                    // Fast impacts bounce: a downward speed of 10 returns upward at 3.5, with
                    // horizontal speed cut to 70% and spin to 60%. Slower contacts settle.
                    if (c.Velocity.y < -MinBounceSpeed)
                    {
                        c.Velocity.y = -c.Velocity.y * BounceDamping;
                        c.Velocity.x *= 0.7f;
                        c.Velocity.z *= 0.7f;
                        c.Spin *= 0.6f;
                    }
                    else
                    {
                        // Settled chunks stay at rest height and decay by the frame friction
                        // factor on every frame.
                        c.Velocity.y = 0f;
                        c.Velocity.x *= groundFriction;
                        c.Velocity.z *= groundFriction;
                        c.Spin *= groundFriction;
                    }
                }

                // The frame's Euler step is applied on the left, so the chunk turns about world
                // axes rather than its own.
                c.Rotation = Quaternion.Euler(c.Spin * dt) * c.Rotation;
                c.Transform.SetPositionAndRotation(c.Position, c.Rotation);
                if (shrink < 1f) c.Transform.localScale = c.Scale * shrink; // stays full until the end
            }
        }

        /// <summary>
        /// Intensity is 4.5 × rise × fade², and range shrinks from 25 to 18.75 as it fades. At Age
        /// 0.15: rise 1, fade 0.5, intensity 1.125, range 21.875.
        /// </summary>
        private void UpdateFlares(float dt)
        {
            for (int i = 0; i < m_Flares.Length; i++)
            {
                ref var f = ref m_Flares[i];
                if (!f.Active) continue;

                f.Age += dt;
                float t = f.Age / LightSeconds;
                if (t >= 1f || f.Light == null)
                {
                    RetireFlare(ref f);
                    continue;
                }

                // Rise reaches 1 at 0.03 s; e.g. 0.5 at Age 0.015.
                float rise = Mathf.Clamp01(f.Age / LightRiseSeconds);
                float fade = 1f - t;
                f.Light.intensity = LightIntensity * rise * fade * fade;
                f.Light.range = LightRange * (0.75f + 0.25f * fade);
            }
        }

        /// <summary>
        /// Decals are mostly static. Scale and colour are rewritten only during the pop-in and the
        /// final fade, and each decal retires at DecalLifeSeconds.
        /// </summary>
        private void UpdateDecals(float dt)
        {
            for (int i = 0; i < m_Decals.Length; i++)
            {
                ref var d = ref m_Decals[i];
                if (!d.Active) continue;

                d.Age += dt;
                if (d.Age >= DecalLifeSeconds || d.Transform == null || d.Renderer == null)
                {
                    RetireDecal(ref d);
                    continue;
                }

                // The extra dt lets the frame that crosses DecalPopSeconds still run ApplyDecal,
                // so the final full-size scale gets written. From DecalHoldSeconds on, every frame
                // rewrites alpha.
                bool popping = d.Age <= DecalPopSeconds + dt || d.Age >= DecalHoldSeconds;
                if (popping) ApplyDecal(ref d); // static otherwise: zero per-frame cost
            }
        }

        /// <summary>
        /// Derives scale and tint from Age alone, so the same Age always gives the same result
        /// whichever frame calls it.
        /// </summary>
        private void ApplyDecal(ref Decal d)
        {
            float pop = Mathf.Clamp01(d.Age / DecalPopSeconds);
            // Ease-out: pop 0.5 becomes 0.75, so at Age 0.075 the radius is Size × lerp(0.6, 1,
            // 0.75) = 0.9 × Size.
            pop = 1f - (1f - pop) * (1f - pop);
            float radius = d.Size * Mathf.Lerp(0.6f, 1f, pop);
            d.Transform.localScale = new Vector3(radius, 1f, radius);

            // Linear fade over the last 3 s: at Age 10.5 it is 1 - 1.5/3 = 0.5, giving a final
            // alpha of 0.8 × 0.5 = 0.4.
            float alpha = d.Age > DecalHoldSeconds
                ? 1f - (d.Age - DecalHoldSeconds) / (DecalLifeSeconds - DecalHoldSeconds) : 1f;
            var color = s_ScorchColor;
            color.a = DecalAlpha * Mathf.Clamp01(alpha);
            m_Block.SetColor(m_ColorId, color);
            d.Renderer.SetPropertyBlock(m_Block);
        }

        /// <summary>
        /// Each retire helper clears Active, decrements the live counter (never below zero) and
        /// hides the pooled object, leaving it in its slot for reuse.
        /// </summary>
        private void RetireChunk(ref Chunk c)
        {
            c.Active = false;
            m_ActiveChunks = Mathf.Max(0, m_ActiveChunks - 1);
            if (c.Transform != null) c.Transform.gameObject.SetActive(false);
        }

        private void RetireFlare(ref Flare f)
        {
            f.Active = false;
            m_ActiveFlares = Mathf.Max(0, m_ActiveFlares - 1);
            if (f.Light != null) f.Light.enabled = false;
        }

        private void RetireDecal(ref Decal d)
        {
            d.Active = false;
            m_ActiveDecals = Mathf.Max(0, m_ActiveDecals - 1);
            if (d.Transform != null) d.Transform.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns the first inactive slot; if all are live, the one with the highest Age/Life
        /// fraction; and -1 only for an empty pool. Life is floored at 0.01 against division by
        /// zero. E.g. 1.0/1.3 ≈ 0.77 beats 1.2/1.75 ≈ 0.69.
        /// </summary>
        private int ChunkSlot()
        {
            int best = -1;
            float oldest = -1f;
            for (int i = 0; i < m_Chunks.Length; i++)
            {
                if (!m_Chunks[i].Active) return i;
                float phase = m_Chunks[i].Age / Mathf.Max(0.01f, m_Chunks[i].Life);
                if (phase > oldest) { oldest = phase; best = i; }
            }
            return best; // steal from the chunk closest to expiry
        }

        /// <summary>
        /// Every flare has the same life length, as does every decal, so the oldest by raw Age is
        /// also the nearest to expiry. Ties keep the lower index.
        /// </summary>
        private int FlareSlot()
        {
            int best = -1;
            float oldest = -1f;
            for (int i = 0; i < m_Flares.Length; i++)
            {
                if (!m_Flares[i].Active) return i;
                if (m_Flares[i].Age > oldest) { oldest = m_Flares[i].Age; best = i; }
            }
            return best;
        }

        private int DecalSlot()
        {
            int best = -1;
            float oldest = -1f;
            for (int i = 0; i < m_Decals.Length; i++)
            {
                if (!m_Decals[i].Active) return i;
                if (m_Decals[i].Age > oldest) { oldest = m_Decals[i].Age; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Creates a pooled mesh object under the given parent; it starts inactive until spawned.
        /// </summary>
        private static GameObject CreateMeshObject(string name, Transform parent, Mesh mesh,
            Material material, out MeshRenderer renderer)
        {
            var go = new GameObject(name);
            // Deactivated before parenting and adding components, so the object stays hidden until
            // a Spawn call activates it.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return go;
        }
    }

    /// <summary>
    /// Allocation-free variate source for the driver: xorshift32, seeded once per session from
    /// the clock. Placement noise does not need System.Random (which allocates a managed object
    /// per instance) and must not draw from the gameplay stream at all.
    /// </summary>
    internal static class FxRandom
    {
        private const float TwoPi = 2f * Mathf.PI;
        /// <summary>
        /// One static state shared by all callers, seeded from Environment.TickCount so sessions
        /// get different sequences.
        /// </summary>
        private static uint s_State = (uint)System.Environment.TickCount ^ 0x92d68ca2u;

        /// <summary>Uniform in [0, 1), never exactly 1.</summary>
        public static float Value()
        {
            // One xorshift32 step with shifts 13, 17 and 5.
            uint x = s_State;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            // A zero state would yield zero forever, so it is replaced by a fixed nonzero value.
            if (x == 0u) x = 0x9e3779b9u;
            s_State = x;
            // Keeps the top 24 bits and scales by 2^-24, which a float holds exactly; the largest
            // result is (2^24 - 1)/2^24, below 1.
            return (x >> 8) * (1f / (1 << 24));
        }

        /// <summary>
        /// Uniform over [min, max); swapped bounds just reverse the direction.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * Value();

        /// <summary>Integer in [min, maxExclusive); returns min when maxExclusive does not exceed it.</summary>
        public static int Range(int min, int maxExclusive)
        {
            if (maxExclusive <= min) return min;
            // The Min guards the top end. For Range(2, 5), Value 0.999 gives 2 + (int)2.997 = 4.
            return Mathf.Min(maxExclusive - 1, min + (int)(Value() * (maxExclusive - min)));
        }

        /// <summary>Unit vector in the XZ plane.</summary>
        public static Vector2 OnCircle()
        {
            float angle = Value() * TwoPi;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>Unit vector, uniform over the sphere (tumble axes for debris).</summary>
        public static Vector3 OnSphere()
        {
            // A uniform z in [-1, 1] with a uniform angle gives a uniform point on the unit
            // sphere. r is the ring radius at height z, clamped at 0 against rounding.
            float z = Range(-1f, 1f);
            float angle = Value() * TwoPi;
            float r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            return new Vector3(r * Mathf.Cos(angle), z, r * Mathf.Sin(angle));
        }
    }

    /// <summary>
    /// Procedural mask textures for the effects. Every pixel is white with generated
    /// alpha - materials and property blocks carry the colour.
    /// </summary>
    internal static class FxTextures
    {
        /// <summary>Soft round point.</summary>
        public static Texture2D Glow(int size)
        {
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Radius(x, y, size, out _, out _, out float r);
                    // Alpha is a smoothstep of 1 - r: the centre is opaque, r 0.5 gives 0.5, and r
                    // of 1 or more, including the square's corners, is transparent.
                    float a = Mathf.Clamp01(1f - r);
                    pixels[y * size + x] = White(a * a * (3f - 2f * a));
                }
            }
            return Make("Fx Glow", size, pixels);
        }

        /// <summary>Lumpy puff with a ragged, soft edge.</summary>
        public static Texture2D Puff(int size, int seed)
        {
            var rng = new System.Random(seed);
            // The same seed yields the same puff; the three phases offset the 3-, 5- and 8-lobe
            // wobble terms.
            float phase1 = (float)rng.NextDouble() * 6.2832f;
            float phase2 = (float)rng.NextDouble() * 6.2832f;
            float phase3 = (float)rng.NextDouble() * 6.2832f;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Radius(x, y, size, out float u, out float v, out float r);
                    float angle = Mathf.Atan2(v, u);
                    float wobble = 0.55f * Mathf.Sin(3f * angle + phase1)
                                 + 0.30f * Mathf.Sin(5f * angle + phase2)
                                 + 0.15f * Mathf.Sin(8f * angle + phase3);
                    // Wobble stays within [-1, 1], so the edge radius varies between 0.73 and 0.87
                    // around the circle, and alpha falls from 1 to 0 over the 0.24 just inside it.
                    float edge = 0.8f + 0.07f * wobble;
                    float core = 1f - Smooth(edge - 0.24f, edge, r);
                    // Adds a gentle radial dim, from full alpha at the centre down toward 0.88 at
                    // the edge.
                    core *= 0.88f + 0.12f * (1f - Smooth(0f, edge, r));
                    pixels[y * size + x] = White(core);
                }
            }
            return Make("Fx Puff", size, pixels);
        }

        /// <summary>Ring: a bright edge over a faint filled centre.</summary>
        public static Texture2D Ring(int size)
        {
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Radius(x, y, size, out _, out _, out float r);
                    // Band peaks at r = 0.8 and reaches zero 0.1 either side; r 0.85 gives 0.5
                    // before and after smoothstep. Inside, the fill rises quadratically to 0.22
                    // (0.055 at r 0.4), and the larger of the two wins.
                    float band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) / 0.1f);
                    band = band * band * (3f - 2f * band);
                    float fill = r < 0.8f ? 0.22f * (r / 0.8f) * (r / 0.8f) : 0f;
                    pixels[y * size + x] = White(Mathf.Max(band, fill));
                }
            }
            return Make("Fx Ring", size, pixels);
        }

        /// <summary>Soft hot star with four long points.</summary>
        public static Texture2D Spark(int size)
        {
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Radius(x, y, size, out float u, out float v, out float r);
                    // The core exceeds 1 near the centre (1.6 at r = 0) and White clamps it. Each
                    // ray term is nonzero only within 1/6 of its axis and fades linearly toward
                    // the square's edge.
                    float core = Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f) * 1.6f;
                    float rays = Mathf.Clamp01(1f - Mathf.Abs(u)) * Mathf.Clamp01(1f - Mathf.Abs(v) * 6f)
                               + Mathf.Clamp01(1f - Mathf.Abs(v)) * Mathf.Clamp01(1f - Mathf.Abs(u) * 6f);
                    pixels[y * size + x] = White(core + rays * rays * 0.35f);
                }
            }
            return Make("Fx Spark", size, pixels);
        }

        /// <summary>
        /// Scorch patch: ragged solid centre with a faded rim.
        /// </summary>
        public static Texture2D Scorch(int size, int seed)
        {
            var rng = new System.Random(seed);
            // Seeded offsets pick different regions of Perlin noise, so each seed gives a
            // different patch.
            float noiseX1 = (float)rng.NextDouble() * 100f, noiseY1 = (float)rng.NextDouble() * 100f;
            float noiseX2 = (float)rng.NextDouble() * 100f, noiseY2 = (float)rng.NextDouble() * 100f;
            float grainX = (float)rng.NextDouble() * 100f, grainY = (float)rng.NextDouble() * 100f;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Radius(x, y, size, out float u, out float v, out float r);
                    float angle = Mathf.Atan2(v, u);
                    float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                    // Two scales of circular noise: broad ragged border + small lumps inside.
                    float broad = Mathf.Clamp01(Mathf.PerlinNoise(noiseX1 + cos * 1.6f, noiseY1 + sin * 1.6f));
                    float lump = Mathf.Clamp01(Mathf.PerlinNoise(noiseX2 + cos * 4.5f, noiseY2 + sin * 4.5f));
                    lump = lump * lump * lump * lump; // sparse bright pockets, not uniform grain
                    // Rim radius is 0.44 plus the noise terms, capped at 0.93 so the shape stays
                    // inside the texture; e.g. broad 0.5 and lump 0 give 0.6.
                    float rim = Mathf.Min(0.93f, 0.44f + 0.32f * broad + 0.35f * lump);
                    float core = 1f - Smooth(rim - 0.28f, rim, r);
                    // Grain is sampled in texture space (u, v) rather than around the circle, so
                    // it mottles the interior at alpha 0.7 to 1.
                    float grain = 0.7f + 0.3f * Mathf.Clamp01(Mathf.PerlinNoise(
                        grainX + u * 5f, grainY + v * 5f));
                    float falloff = 0.8f + 0.2f * (1f - Smooth(0f, rim, r)); // overall radial fade
                    pixels[y * size + x] = White(core * grain * falloff);
                }
            }
            return Make("Fx Scorch", size, pixels);
        }

        private static void Radius(int x, int y, int size, out float u, out float v, out float r)
        {
            // Maps pixel centres to [-1, 1]: for size 4, x = 0 gives -0.75 and x = 3 gives 0.75. r
            // is the distance from the texture centre, up to about 1.41 at the corners.
            u = (x + 0.5f) / size * 2f - 1f;
            v = (y + 0.5f) / size * 2f - 1f;
            r = Mathf.Sqrt(u * u + v * v);
        }

        private static float Smooth(float edge0, float edge1, float x)
        {
            // Callers in this class always pass edge0 below edge1; x outside the range clamps to 0
            // or 1.
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Clamps alpha, then rounds it to a byte: 1 gives 255 and 0.2 gives 51.
        /// </summary>
        private static Color32 White(float alpha) =>
            new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));

        private static Texture2D Make(string name, int size, Color32[] pixels)
        {
            // Mipmapped RGBA32 with clamp wrapping, so edge pixels do not bleed across to the
            // opposite side.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            texture.SetPixels32(pixels);
            // Uploads the pixels, builds mipmaps and marks the texture non-readable, so its pixels
            // cannot be read or rewritten from script afterwards.
            texture.Apply(true, true);
            return texture;
        }
    }
}
