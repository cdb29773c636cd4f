/*
 * Builds a small pool of particle channels once, from generated textures and materials under one
 * persistent root object, and then draws every burst by emitting single particles by hand into
 * those channels. Each spawner sets the position, velocity, size, lifetime, colour and spin of
 * every particle itself, while the channel supplies gravity, drag and the fades and growth over a
 * particle's life. Debris, a flash light and the floor scorch go to an EffectsDriver component
 * that is created last in the build. Initialize must run before any burst appears. Camera shake
 * does not depend on it.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeTank
{
    /// <summary>
    /// Runtime-built visual effects.
    ///
    /// Everything here is generated in code: textures, materials, particle channels and the floor quad.
    ///
    /// Every spawner guards on <see cref="IsReady"/>: when effects are not built (initialisation
    /// failed, or it has not run yet) the game keeps working and simply does not draw particle bursts.
    /// </summary>
    public static class Effects
    {
        #region data

        // explosions erupt from the floor, not the tank's centre
        const float ExplosionHeight = 2.2f;
        /// <summary>
        /// Height of the scorch decal above the floor top, so the quad sits slightly above the
        /// floor's own surface rather than in the same plane.
        /// </summary>
        const float DecalLift = 0.03f;
        // draw after opaque scene geometry so the scorch reads over the floor
        const int DecalRenderQueue = 2990;

        /// <summary>
        /// Parent of every channel object and host of the driver; it is created first in Build, so
        /// it is non-null even when a later build step throws.
        /// </summary>
        static GameObject s_Root;
        /// <summary>
        /// Stays null unless Build reaches its last step, which is why every spawner checks it
        /// before handing off debris, light and scorch.
        /// </summary>
        static EffectsDriver s_Driver;
        /// <summary>
        /// Set only after Build returns without throwing.
        /// </summary>
        static bool s_Ready;

        /// <summary>
        /// Each channel is null when its material could not be made, because CreateChannel returns
        /// null for a null material; Emit ignores null channels.
        /// </summary>
        static ParticleSystem s_Flash, s_Fire, s_Smoke, s_Puff, s_Spark, s_Ring, s_Shock;

        /// <summary>
        /// Start colours; the channel's colour-over-lifetime gradient multiplies them, so these
        /// alphas set a particle's peak opacity.
        /// </summary>
        static readonly Color s_Hot = new Color(1.0f, 0.97f, 0.86f, 1.0f);
        static readonly Color s_SparkHot = new Color(1.0f, 0.86f, 0.42f, 1.0f);
        static readonly Color s_ShieldWhite = new Color(0.88f, 1.0f, 1.0f, 1.0f);
        static readonly Color s_ShieldCyan = new Color(0.45f, 0.9f, 1.0f, 1.0f);
        static readonly Color s_Wisp = new Color(0.9f, 0.9f, 0.9f, 0.5f);

        /// <summary>True once <see cref="Initialize"/> succeeded and particle bursts are safe to emit.</summary>
        static bool IsReady => s_Ready && s_Root != null;

        #endregion

        #region setup

        /// <summary>Builds the effect pool. Safe to call repeatedly; does nothing after the first attempt.</summary>
        public static void Initialize(GameObject host)
        {
            // Because s_Root is assigned on Build's first line, an attempt that fails part way
            // also blocks any later retry.
            if (s_Ready || s_Root != null) return;

            try
            {
                // s_Ready is set only after Build has fully returned, so a partial build never
                // counts as ready.
                Build();
                s_Ready = true;
                // The host is used only for this log text; nothing is attached to it.
                Debug.Log("[WeTank] Effects ready" + (host != null ? " (host " + host.name + ")" : ""));
            }
            catch (Exception e)
            {
                // a failure here must never take the game down with it
                Debug.LogError("[WeTank] Effects failed to initialise; continuing without visual effects. " + e);
            }
        }

        #endregion

        #region spawners

        /// <summary>
        /// Shake is worked out and applied before the readiness check, so the camera still reacts
        /// when particles are unavailable. The local player's own tank gets 0.85 and others get
        /// 0.3. Outside a session both are scaled by 0.4, so the local player's shake becomes 0.34.
        /// </summary>
        public static void TankExplosion(Vector3 position, int colorIndex, bool isLocalPlayer)
        {
            float shake = isLocalPlayer ? 0.85f : 0.3f;
            if (!GameFlow.InSession) shake *= 0.4f;
            CameraShake(shake);
            if (!IsReady) return;

            Color tint = Palette.Get(colorIndex);
            Color dark = Palette.Dark(colorIndex);
            // The burst is anchored to the floor top rather than to the tank's height; with a
            // floor top of 0 the centre is at y = 2.2.
            float ground = GroundY(position);
            Vector3 centre = new Vector3(position.x, ground + ExplosionHeight, position.z);

            // A short hot white core is followed by a longer flash tinted 40% toward white, and
            // then a flat shock ring laid just above the floor with a random rotation.
            Emit(s_Flash, centre, Vector3.zero, 13f, 0.18f, s_Hot);
            Emit(s_Flash, centre, Vector3.zero, 9f, 0.3f, WithAlpha(Color.Lerp(tint, Color.white, 0.4f), 0.85f));
            Emit(s_Shock, new Vector3(centre.x, ground + 0.12f, centre.z), Vector3.zero, 20f, 0.5f,
                new Color(1f, 0.88f, 0.6f, 0.85f), FxRandom.Range(0f, 360f));

            // Sixteen fire blobs fly out along directions from UpwardDirection(0.35, 0.25): always
            // rising, but mostly outward. Each starts 0.2 to 1.3 units out along its direction.
            for (int i = 0; i < 16; i++)
            {
                Vector3 dir = UpwardDirection(0.35f, 0.25f);
                Emit(s_Fire, centre + dir * FxRandom.Range(0.2f, 1.3f), dir * FxRandom.Range(5f, 13f),
                    FxRandom.Range(3.2f, 5.4f), FxRandom.Range(0.45f, 0.8f), Color.white,
                    FxRandom.Range(0f, 360f), FxRandom.Range(-90f, 90f));
            }

            for (int i = 0; i < 11; i++)
            {
                // Smoke spreads out on the XZ plane with a random rise, so the cloud widens and
                // climbs at once.
                Vector2 circle = FxRandom.OnCircle();
                Vector3 flat = new Vector3(circle.x, 0f, circle.y);
                float grey = FxRandom.Range(0.14f, 0.26f);
                // Grey is shifted 15% toward the team's dark colour. The alpha is set afterwards
                // because the lerp also blends alpha. With grey 0.2 the base is (0.2, 0.2, 0.216).
                Color smoke = Color.Lerp(new Color(grey, grey, grey * 1.08f, 1f), dark, 0.15f);
                smoke.a = 0.85f;
                Emit(s_Smoke,
                    centre + flat * FxRandom.Range(0.3f, 1.8f) + Vector3.up * FxRandom.Range(-0.3f, 0.9f),
                    flat * FxRandom.Range(1.5f, 4.5f) + Vector3.up * FxRandom.Range(2.5f, 5.5f),
                    FxRandom.Range(4f, 6.5f), FxRandom.Range(1.2f, 1.7f), smoke,
                    FxRandom.Range(0f, 360f), FxRandom.Range(-40f, 40f));
            }

            // Sparks alternate by index parity between the fixed hot yellow and the team tint
            // lightened 30%.
            Color sparkTint = Color.Lerp(tint, Color.white, 0.3f);
            for (int i = 0; i < 16; i++)
            {
                Vector3 dir = UpwardDirection(0.8f, 0.15f);
                Emit(s_Spark, centre + dir * 0.5f, dir * FxRandom.Range(16f, 30f),
                    FxRandom.Range(0.45f, 0.75f), FxRandom.Range(0.35f, 0.65f), (i & 1) == 0 ? s_SparkHot : sparkTint);
            }

            // Debris count, light and scorch are handed to the driver. The scorch is placed at the
            // tank's x and z, just above the floor.
            if (s_Driver != null)
            {
                s_Driver.SpawnDebris(centre, ground, tint, dark, FxRandom.Range(8, 13));
                s_Driver.SpawnLight(centre + Vector3.up * 2f);
                s_Driver.SpawnScorch(new Vector3(position.x, ground + DecalLift, position.z));
            }
        }

        /// <summary>
        /// The caller chooses the shake strength, and it is applied before the readiness check as
        /// in TankExplosion.
        /// </summary>
        public static void BombExplosion(Vector3 position, int colorIndex, float shake)
        {
            CameraShake(shake);
            if (!IsReady) return;

            Color tint = Palette.Get(colorIndex);
            Color dark = Palette.Dark(colorIndex);
            float ground = GroundY(position);
            Vector3 centre = new Vector3(position.x, ground + 1.4f, position.z);
            // The radius scales the big elements. The tinted flash is 6.5 × 1.6 = 10.4, the outer
            // shock is (6.5 + 3) × 2.4 = 22.8 and the inner white shock is 6.5 × 1.5 = 9.75.
            float radius = 6.5f;

            Emit(s_Flash, centre, Vector3.zero, 15f, 0.2f, s_Hot);
            Emit(s_Flash, centre, Vector3.zero, radius * 1.6f, 0.34f, WithAlpha(Color.Lerp(tint, Color.white, 0.35f), 0.9f));
            Emit(s_Shock, new Vector3(centre.x, ground + 0.12f, centre.z), Vector3.zero, (radius + 3f) * 2.4f, 0.45f,
                WithAlpha(Color.Lerp(new Color(1f, 0.88f, 0.6f, 1f), tint, 0.35f), 0.95f), FxRandom.Range(0f, 360f));
            Emit(s_Shock, new Vector3(centre.x, ground + 0.1f, centre.z), Vector3.zero, radius * 1.5f, 0.3f,
                new Color(1f, 1f, 1f, 0.7f), FxRandom.Range(0f, 360f));

            for (int i = 0; i < 20; i++)
            {
                Vector2 circle = FxRandom.OnCircle();
                // The horizontal circle direction gets a y of 0.25 to 0.9 before normalising, so
                // every fire blob rises at a moderate angle.
                Vector3 dir = new Vector3(circle.x, FxRandom.Range(0.25f, 0.9f), circle.y).normalized;
                Emit(s_Fire, centre + dir * FxRandom.Range(0.2f, 1.5f), dir * FxRandom.Range(6f, 15f),
                    FxRandom.Range(3f, 5.2f), FxRandom.Range(0.4f, 0.75f), Color.white,
                    FxRandom.Range(0f, 360f), FxRandom.Range(-90f, 90f));
            }

            // dust rolling outwards along the floor
            for (int i = 0; i < 14; i++)
            {
                // Dust starts 0.8 above the floor and moves out fast (9 to 15) with little lift,
                // so it rolls along the ground rather than rising.
                Vector2 circle = FxRandom.OnCircle();
                Vector3 flat = new Vector3(circle.x, 0f, circle.y);
                float grey = FxRandom.Range(0.3f, 0.45f);
                Color dust = new Color(grey * 1.05f, grey, grey * 0.9f, 0.75f);
                Emit(s_Smoke,
                    new Vector3(centre.x, ground + 0.8f, centre.z) + flat * FxRandom.Range(1f, 2.5f),
                    flat * FxRandom.Range(9f, 15f) + Vector3.up * FxRandom.Range(0.5f, 2f),
                    FxRandom.Range(3.5f, 5.5f), FxRandom.Range(0.9f, 1.4f), dust,
                    FxRandom.Range(0f, 360f), FxRandom.Range(-40f, 40f));
            }

            // dark smoke rising from the centre
            for (int i = 0; i < 7; i++)
            {
                // The same circle point sets both the start offset and the sideways drift, so each
                // column drifts away from the centre while climbing at 3.5 to 6.5.
                Vector2 circle = FxRandom.OnCircle();
                float grey = FxRandom.Range(0.14f, 0.24f);
                Color smoke = Color.Lerp(new Color(grey, grey, grey * 1.08f, 1f), dark, 0.15f);
                smoke.a = 0.8f;
                Emit(s_Smoke,
                    centre + new Vector3(circle.x, 0f, circle.y) * FxRandom.Range(0.2f, 1.2f),
                    new Vector3(circle.x, 0f, circle.y) * FxRandom.Range(0.5f, 2f) + Vector3.up * FxRandom.Range(3.5f, 6.5f),
                    FxRandom.Range(4f, 6f), FxRandom.Range(1.2f, 1.8f), smoke,
                    FxRandom.Range(0f, 360f), FxRandom.Range(-40f, 40f));
            }

            Color sparkTint = Color.Lerp(tint, Color.white, 0.3f);
            // Bombs throw more and faster sparks than a tank explosion, at a flatter angle (yScale
            // 0.6 against 0.8).
            for (int i = 0; i < 22; i++)
            {
                Vector3 dir = UpwardDirection(0.6f, 0.12f);
                Emit(s_Spark, centre + dir * 0.4f, dir * FxRandom.Range(18f, 34f),
                    FxRandom.Range(0.45f, 0.8f), FxRandom.Range(0.3f, 0.6f), (i & 1) == 0 ? s_SparkHot : sparkTint);
            }

            if (s_Driver != null)
            {
                // The debris count is smaller than for a tank explosion; the light and scorch are
                // placed the same way.
                s_Driver.SpawnDebris(centre, ground, tint, dark, FxRandom.Range(4, 7));
                s_Driver.SpawnLight(centre + Vector3.up * 2f);
                s_Driver.SpawnScorch(new Vector3(position.x, ground + DecalLift, position.z));
            }
        }

        /// <summary>
        /// No camera shake here. There is only a small tinted flash 1 unit above the floor and a
        /// ring of dust.
        /// </summary>
        public static void BombDrop(Vector3 position, int colorIndex)
        {
            if (!IsReady) return;

            float ground = GroundY(position);
            Color tint = Palette.Get(colorIndex);
            Emit(s_Flash, new Vector3(position.x, ground + 1f, position.z), Vector3.zero, 3f, 0.12f,
                WithAlpha(Color.Lerp(tint, Color.white, 0.5f), 0.8f));

            for (int i = 0; i < 6; i++)
            {
                Vector2 circle = FxRandom.OnCircle();
                Vector3 flat = new Vector3(circle.x, 0f, circle.y);
                // Six puffs start on a circle of radius 0.9 at 0.35 above the floor and push
                // outward with a little lift.
                Emit(s_Puff,
                    new Vector3(position.x, ground + 0.35f, position.z) + flat * 0.9f,
                    flat * FxRandom.Range(2f, 3.5f) + Vector3.up * FxRandom.Range(0.3f, 0.8f),
                    FxRandom.Range(1.1f, 1.6f), FxRandom.Range(0.35f, 0.5f), new Color(0.78f, 0.72f, 0.64f, 0.7f),
                    FxRandom.Range(0f, 360f), FxRandom.Range(-90f, 90f));
            }
        }

        /// <summary>
        /// Uses the hit position as given, with no snapping to the floor, since bullets can strike
        /// at any height.
        /// </summary>
        public static void BulletPuff(Vector3 position, int colorIndex)
        {
            if (!IsReady) return;

            Color tint = Palette.Get(colorIndex);
            Color puff = Color.Lerp(tint, Color.white, 0.45f);
            puff.a = 0.95f;
            Emit(s_Flash, position, Vector3.zero, 2.4f, 0.08f, Color.Lerp(s_Hot, tint, 0.2f));

            for (int i = 0; i < 5; i++)
            {
                // The puffs scatter in every direction from OnSphere, and a fixed upward 0.8 is
                // added so the cloud drifts up as it fades.
                Vector3 dir = FxRandom.OnSphere();
                Emit(s_Puff, position + dir * 0.3f, dir * FxRandom.Range(1.5f, 3.5f) + Vector3.up * 0.8f,
                    FxRandom.Range(1.5f, 2.2f), FxRandom.Range(0.28f, 0.38f), puff,
                    FxRandom.Range(0f, 360f), FxRandom.Range(-120f, 120f));
            }

            Color sparkTint = Color.Lerp(tint, Color.white, 0.3f);
            for (int i = 0; i < 4; i++)
            {
                Vector3 dir = UpwardDirection(0.5f, 0.1f);
                Emit(s_Spark, position, dir * FxRandom.Range(9f, 15f),
                    FxRandom.Range(0.35f, 0.5f), FxRandom.Range(0.16f, 0.26f), sparkTint);
            }
        }

        /// <summary>
        /// A smaller, shorter version of the bullet puff's flash and sparks, with no smoke.
        /// </summary>
        public static void BulletBounce(Vector3 position, int colorIndex)
        {
            if (!IsReady) return;

            Color tint = Palette.Get(colorIndex);
            Emit(s_Flash, position, Vector3.zero, 1.5f, 0.06f, Color.Lerp(s_Hot, tint, 0.3f));

            Color sparkTint = Color.Lerp(tint, Color.white, 0.35f);
            for (int i = 0; i < 4; i++)
            {
                Vector3 dir = UpwardDirection(0.5f, 0.1f);
                Emit(s_Spark, position, dir * FxRandom.Range(7f, 12f),
                    FxRandom.Range(0.3f, 0.42f), FxRandom.Range(0.12f, 0.2f), (i & 1) == 0 ? s_SparkHot : sparkTint);
            }
        }

        public static void ShieldHit(Vector3 position, int colorIndex)
        {
            if (!IsReady) return;

            // Two expanding rings: a larger white one and a smaller cyan one blended 20% toward
            // the team colour.
            Emit(s_Ring, position, Vector3.zero, 6f, 0.3f, s_ShieldWhite);
            Emit(s_Ring, position, Vector3.zero, 4.2f, 0.24f,
                WithAlpha(Color.Lerp(s_ShieldCyan, Palette.Get(colorIndex), 0.2f), 0.8f));
            Emit(s_Flash, position, Vector3.zero, 1.8f, 0.08f, Color.white);

            for (int i = 0; i < 3; i++)
            {
                Vector3 dir = UpwardDirection(0.5f, 0.1f);
                // The shield sparks ignore the team colour and always use the shield cyan.
                Emit(s_Spark, position, dir * FxRandom.Range(7f, 11f),
                    FxRandom.Range(0.3f, 0.4f), FxRandom.Range(0.12f, 0.2f), s_ShieldCyan);
            }
        }

        public static void MuzzleFlash(Vector3 position, Vector3 direction, int colorIndex)
        {
            if (!IsReady) return;

            // The aim is flattened onto the floor plane. A near-zero result, such as a straight-up
            // (0, 1, 0), falls back to world forward so Normalize never works on a zero vector.
            direction.y = 0f;
            if (direction.sqrMagnitude < 1e-6f) direction = Vector3.forward;
            direction.Normalize();

            Color tint = Color.Lerp(s_Hot, Palette.Get(colorIndex), 0.25f);
            // Three flashes step outward at 0.25, 1.1 and 1.9 along the barrel. The outer two move
            // forward at 4 and 6 and get smaller, which gives a tapering cone.
            Emit(s_Flash, position + direction * 0.25f, Vector3.zero, 2.8f, 0.07f, s_Hot);
            Emit(s_Flash, position + direction * 1.1f, direction * 4f, 1.8f, 0.07f, tint);
            Emit(s_Flash, position + direction * 1.9f, direction * 6f, 1f, 0.06f, WithAlpha(tint, 0.8f));

            for (int i = 0; i < 2; i++)
            {
                // Two pale wisps drift forward and up from 0.6 along the barrel.
                Emit(s_Puff, position + direction * 0.6f,
                    direction * FxRandom.Range(2.5f, 4f) + Vector3.up * FxRandom.Range(0.4f, 1f),
                    FxRandom.Range(0.9f, 1.3f), FxRandom.Range(0.35f, 0.45f), s_Wisp,
                    FxRandom.Range(0f, 360f), FxRandom.Range(-90f, 90f));
            }
        }

        public static void CameraShake(float strength)
        {
            // Zero or negative strengths are ignored, and nothing happens when no camera
            // controller instance exists.
            if (strength <= 0f) return;

            CameraController controller = CameraController.Instance;
            if (controller != null)
                controller.AddShake(strength);
        }

        #endregion

        #region helpers

        /// <summary>
        /// Emits exactly one particle whose parameters override the channel's start values.
        /// Rotation is in degrees and spin in degrees per second. A null channel is skipped
        /// silently, which is what keeps spawners working when some materials failed.
        /// </summary>
        static void Emit(ParticleSystem ps, Vector3 position, Vector3 velocity, float size, float lifetime, Color color,
            float rotation = 0f, float spin = 0f)
        {
            if (ps == null) return;

            var emitParams = new ParticleSystem.EmitParams
            {
                position = position,
                velocity = velocity,
                startSize = size,
                startLifetime = lifetime,
                startColor = color,
                rotation = rotation,
                angularVelocity = spin
            };
            ps.Emit(emitParams, 1);
        }

        static Vector3 UpwardDirection(float yScale, float yBias)
        {
            // The y of a random unit-sphere point becomes |y| × yScale + yBias, so with a positive
            // bias the result always points upward. With (0.6, -0.8, 0), a scale of 0.35 and a
            // bias of 0.25, y becomes 0.53, which normalises to about (0.75, 0.66, 0).
            Vector3 dir = FxRandom.OnSphere();
            dir.y = Mathf.Abs(dir.y) * yScale + yBias;
            return dir.normalized;
        }

        static float GroundY(Vector3 position)
        {
            // Before the scene references are ready, the given height is used as the ground, so
            // effects are still placed somewhere sensible.
            if (!SceneRefs.Ready) return position.y;
            return SceneRefs.FloorTopY;
        }

        /// <summary>
        /// Color is a struct, so this changes and returns a copy and leaves the caller's value
        /// unchanged.
        /// </summary>
        static Color WithAlpha(Color c, float a)
        {
            c.a = a;
            return c;
        }

        #endregion

        #region build

        static void Build()
        {
            // The root must exist before any channel, since CreateChannel parents each one to it.
            // DontDestroyOnLoad keeps the whole pool alive across scene loads.
            s_Root = new GameObject("[WeTank] Effects");
            UnityEngine.Object.DontDestroyOnLoad(s_Root);

            Texture2D glow = FxTextures.Glow(64);
            Texture2D puff = FxTextures.Puff(64, 7);
            Texture2D ring = FxTextures.Ring(128);
            Texture2D spark = FxTextures.Spark(32);
            Texture2D scorch = FxTextures.Scorch(128, 11);

            // A render queue of 0 keeps the shader's default queue. Only the scorch material is
            // moved, to DecalRenderQueue.
            Material glowMat = SpriteMaterial("Fx Glow", glow, 0);
            Material puffMat = SpriteMaterial("Fx Puff", puff, 0);
            Material ringMat = SpriteMaterial("Fx Ring", ring, 0);
            Material sparkMat = SpriteMaterial("Fx Spark", spark, 0);
            Material scorchMat = SpriteMaterial("Fx Scorch", scorch, DecalRenderQueue);

            // All sprite materials use the same shader lookup, so a null glow material means every
            // channel below comes back null.
            if (glowMat == null)
                Debug.LogWarning("[WeTank] Effects: shader Sprites/Default not found; particles disabled.");

            // Flash alpha goes 1, then 0.7 at 35%, then 0. Size grows from 0.55 to full, with no
            // gravity and no drag.
            s_Flash = CreateChannel("Flash", glowMat, 64, ParticleSystemRenderMode.Billboard, -60f, 0f, 0f,
                FadeGradient(1f, 0.35f, 0.7f, 0f),
                new AnimationCurve(
                    new Keyframe(0f, 0.55f, 0f, 2.5f),
                    new Keyframe(1f, 1.0f, 0.2f, 0f)));

            // Fire runs from near white through yellow and orange to dark red, and holds full
            // alpha until 45% of its life before fading out.
            Gradient fireGradient = new Gradient();
            fireGradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1.00f, 0.98f, 0.78f), 0.00f),
                    new GradientColorKey(new Color(1.00f, 0.80f, 0.28f), 0.22f),
                    new GradientColorKey(new Color(0.97f, 0.42f, 0.08f), 0.55f),
                    new GradientColorKey(new Color(0.42f, 0.12f, 0.06f), 1.00f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0.00f), new GradientAlphaKey(1f, 0.45f), new GradientAlphaKey(0f, 1.00f)
                });

            // A small negative gravity makes fire rise slightly and drag 3.5 slows its fast start.
            // Size jumps from 0.45 to full by 30% and then shrinks to 0.75.
            s_Fire = CreateChannel("Fire", puffMat, 256, ParticleSystemRenderMode.Billboard, -30f, -0.08f, 3.5f,
                fireGradient,
                new AnimationCurve(
                    new Keyframe(0f, 0.45f, 0f, 4f),
                    new Keyframe(0.30f, 1.0f, 0f, 0f),
                    new Keyframe(1f, 0.75f, -0.3f, 0f)));

            // Smoke starts invisible, peaks at 0.9 alpha at 15%, eases to 0.7 at 55% and fades
            // out. It rises gently and keeps growing to 1.2.
            s_Smoke = CreateChannel("Smoke", puffMat, 256, ParticleSystemRenderMode.Billboard, -5f, -0.12f, 1.6f,
                FadeGradient(0f, 0.15f, 0.9f, 0.55f, 0.7f, 0f),
                new AnimationCurve(
                    new Keyframe(0f, 0.4f, 0f, 3f),
                    new Keyframe(0.5f, 0.95f, 0.5f, 0.5f),
                    new Keyframe(1f, 1.2f, 0.3f, 0f)));

            // Puff has the largest pool, since bullet hits, bomb drops and muzzle flashes all draw
            // from it.
            s_Puff = CreateChannel("Puff", puffMat, 320, ParticleSystemRenderMode.Billboard, -20f, 0f, 4f,
                FadeGradient(1f, 0.4f, 0.85f, 0f),
                new AnimationCurve(
                    new Keyframe(0f, 0.45f, 0f, 4f),
                    new Keyframe(0.4f, 0.95f, 0.4f, 0.4f),
                    new Keyframe(1f, 1.1f, 0.1f, 0f)));

            // Sparks are stretched along their velocity and fall under positive gravity, shrinking
            // to 0.15 of their size.
            s_Spark = CreateChannel("Sparks", sparkMat, 400, ParticleSystemRenderMode.Stretch, -45f, 1.6f, 2.2f,
                FadeGradient(1f, 0.55f, 1f, 0f),
                new AnimationCurve(
                    new Keyframe(0f, 1f),
                    new Keyframe(1f, 0.15f)));
            if (s_Spark != null)
            {
                // The stretch length comes from particle velocity times 0.06 plus lengthScale, and
                // camera movement adds no stretch.
                ParticleSystemRenderer sparkRenderer = RendererOf(s_Spark);
                sparkRenderer.velocityScale = 0.06f;
                sparkRenderer.lengthScale = 1.5f;
                sparkRenderer.cameraVelocityScale = 0f;
            }

            s_Ring = CreateChannel("Rings", ringMat, 32, ParticleSystemRenderMode.Billboard, -40f, 0f, 0f,
                FadeGradient(1f, 0.4f, 0.8f, 0f),
                new AnimationCurve(
                    new Keyframe(0f, 0.3f, 0f, 2.5f),
                    new Keyframe(1f, 1f, 0.3f, 0f)));

            // shockwaves lie flat on the floor
            s_Shock = CreateChannel("Shockwave", ringMat, 16, ParticleSystemRenderMode.HorizontalBillboard, 10f, 0f, 0f,
                FadeGradient(0.9f, 0.5f, 0.5f, 0f),
                new AnimationCurve(
                    new Keyframe(0f, 0.15f, 0f, 3f),
                    new Keyframe(1f, 1f, 0.2f, 0f)));

            // Smoke particles are sorted by distance so overlapping puffs layer correctly. Flashes
            // are capped at 0.3 of the viewport while shockwaves may cover all of it.
            if (s_Smoke != null)
                RendererOf(s_Smoke).sortMode = ParticleSystemSortMode.Distance;
            if (s_Flash != null)
                RendererOf(s_Flash).maxParticleSize = 0.3f;
            if (s_Shock != null)
                RendererOf(s_Shock).maxParticleSize = 1f;

            s_Driver = s_Root.AddComponent<EffectsDriver>();
            // The driver receives the cube mesh, the debris material (which may be null), the
            // floor quad and the scorch material.
            s_Driver.Setup(BuiltinCube(), DebrisMaterial(), FloorQuad(), scorchMat);
        }

        /// <summary>
        /// Builds one emit-only particle system. It returns null for a null material, which is how
        /// a missing shader disables a channel.
        /// </summary>
        static ParticleSystem CreateChannel(string name, Material material, int maxParticles, ParticleSystemRenderMode mode,
            float sortingFudge, float gravity, float drag, Gradient colorOverLifetime, AnimationCurve sizeOverLifetime)
        {
            if (material == null) return null;

            GameObject go = new GameObject("Fx " + name);
            // The object stays inactive while its modules are configured and is only activated and
            // played at the end.
            go.SetActive(false);
            go.transform.SetParent(s_Root.transform, false);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.duration = 1f;
            // The system loops and is played once, so it runs continuously and simulates whatever
            // Emit adds. Being in world space, the particles stay where they were emitted rather
            // than following the root.
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startLifetime = 1f;
            main.startSpeed = 0f;
            main.startSize = 1f;
            main.startRotation = 0f;
            main.startColor = Color.white;
            main.gravityModifier = gravity;
            main.maxParticles = maxParticles;
            // AlwaysSimulate keeps bursts ageing while off screen, so they do not resume
            // half-finished when the camera turns back.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            ParticleSystem.EmissionModule emission = ps.emission;
            // Emission and shape are off, so the only particles come from Emit calls.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;

            // Drag is enabled only for positive values. The velocity limit of 10000 with zero
            // dampen means only drag slows particles. Flash, rings and shockwave pass 0 and keep
            // their speed.
            if (drag > 0f)
            {
                ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.limit = 10000f;
                limit.dampen = 0f;
                limit.drag = drag;
                limit.multiplyDragByParticleSize = false;
                limit.multiplyDragByParticleVelocity = false;
            }

            ParticleSystem.ColorOverLifetimeModule colorModule = ps.colorOverLifetime;
            colorModule.enabled = true;
            colorModule.color = new ParticleSystem.MinMaxGradient(colorOverLifetime);

            ParticleSystem.SizeOverLifetimeModule sizeModule = ps.sizeOverLifetime;
            sizeModule.enabled = true;
            // The multiplier of 1 leaves the curve values as the size fraction of the emitted
            // start size.
            sizeModule.size = new ParticleSystem.MinMaxCurve(1f, sizeOverLifetime);

            ParticleSystemRenderer renderer = RendererOf(ps);
            renderer.renderMode = mode;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.sharedMaterial = material;
            renderer.sortingFudge = sortingFudge;
            // Effects neither cast nor receive shadows and ignore light and reflection probes.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.minParticleSize = 0f;
            // The default screen-size cap is 0.5, which Build then overrides for flash and
            // shockwave.
            renderer.maxParticleSize = 0.5f;

            go.SetActive(true);
            ps.Play(true);
            return ps;
        }

        static ParticleSystemRenderer RendererOf(ParticleSystem ps)
        {
            // A renderer is added only when none is present on the object.
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (renderer == null)
                renderer = ps.gameObject.AddComponent<ParticleSystemRenderer>();
            return renderer;
        }

        /// <summary>
        /// The four-key fade has white colour throughout and alpha a0 at the start, a1 at t1, a2 at
        /// t2 and a3 at the end. Smoke's (0, 0.15, 0.9, 0.55, 0.7, 0) fades in, holds and fades
        /// out.
        /// </summary>
        static Gradient FadeGradient(float a0, float t1, float a1, float t2, float a2, float a3)
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(a0, 0f), new GradientAlphaKey(a1, t1),
                    new GradientAlphaKey(a2, t2), new GradientAlphaKey(a3, 1f)
                });
            return gradient;
        }

        /// <summary>
        /// The three-key fade has alpha a0 at the start, a1 at t1 and a2 at the end.
        /// </summary>
        static Gradient FadeGradient(float a0, float t1, float a1, float a2)
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(a0, 0f), new GradientAlphaKey(a1, t1), new GradientAlphaKey(a2, 1f) });
            return gradient;
        }

        static Material SpriteMaterial(string name, Texture2D texture, int renderQueue)
        {
            // Falls back to UI/Default and returns null if neither shader exists.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null) return null;

            Material material = new Material(shader) { name = name, mainTexture = texture, color = Color.white };
            // Only positive queues are applied, so 0 means keep the shader's own queue.
            if (renderQueue > 0) material.renderQueue = renderQueue;
            return material;
        }

        static Material DebrisMaterial()
        {
            // Falls back to a legacy diffuse shader and returns null when neither is available.
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null) return null;

            Material material = new Material(shader) { name = "Fx Debris", color = Color.white };
            // Glossiness is set only when the shader has that property, since the fallback shader
            // may not.
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", 0.2f);
            return material;
        }

        static Mesh BuiltinCube()
        {
            // A primitive cube is created only to take its mesh. It is deactivated and then
            // destroyed, and destroying the GameObject leaves the shared built-in mesh itself
            // intact.
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.SetActive(false);
            MeshFilter filter = cube.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            UnityEngine.Object.Destroy(cube);
            return mesh;
        }

        static Mesh FloorQuad()
        {
            // A 1 × 1 quad on the XZ plane is centred on its origin at y = 0, with UVs covering
            // the whole texture, normals pointing up and white vertex colours.
            Mesh mesh = new Mesh { name = "Fx Floor Quad" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f)
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            Color32 white = new Color32(255, 255, 255, 255);
            mesh.colors32 = new[] { white, white, white, white };
            // Seen from above, both triangles wind clockwise, which is Unity's front-face order,
            // so the quad faces upward.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateBounds();
            return mesh;
        }

        #endregion
    }
}
