using System;
using System.Reflection;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    // A 3D view of the player — their own model, looking as they look, worn set and all —
    // rendered into a texture for the worn panel.
    //
    // Built from the player prefab, so the body and the worn-set bones are exactly the
    // vanilla ones, and placed 5000 m above the world origin. The copy is stripped of the
    // game's scripts so it stays motionless and silent.
    internal static class PlayerPreview
    {
        // The game's animator parameters, mirrored from the player or set on a click.
        private static readonly int StateF = Animator.StringToHash("statef");
        private static readonly int StateI = Animator.StringToHash("statei");
        private static readonly int Blocking = Animator.StringToHash("blocking");

        /// <summary>
        /// At y = 5000 the model and its light sit far from anything in the world, and the camera's
        /// 12 m far plane keeps the terrain out of the frame.
        /// </summary>
        private static readonly Vector3 Origin = new(0f, 5000f, 0f);
        private const float FieldOfView = 26f;

        // The eye's height — the only part of the framing that depends on how tall the
        // model is, since the field of view fixes the rest.
        private const float ViewHeight = 2.7f;

        // Facing the camera (which looks along -Z), a touch from the front so the worn cape
        // and back track in view rather than sitting edge-on.
        private const float DefaultYaw = -18f;
        private const float DragDegreesPerPixel = 0.5f;
        /// <summary>
        /// Shared by Turn, Tick and Create, so a rebuilt model keeps the current facing.
        /// </summary>
        private static float s_yaw = DefaultYaw;

        // Width : height. A square frame looks empty above and below the figure; 1 : 2 lets
        // it fill the height and drops the dead space that was left at the sides. Settable
        // (SetAspect) so the frame can match the panel behind it instead of leaving a strip
        // of the sky showing.
        private static Vector2 s_aspect = new(200f, 400f);

        private static GameObject s_holder;
        private static Transform s_model;
        private static Animator s_animator;

        // Set while the block pose is held; cleared by Tick once it lapses.
        private static float s_blockUntil;
        private const float BlockSeconds = 0.9f;

        // Facing drifts back to the start after a drag, instead of snapping.
        private static bool s_returning;
        private const float ReturnSpeed = 6f;

        private static VisEquipment s_vis;
        private static Camera s_camera;
        private static RenderTexture s_texture;
        /// <summary>
        /// Starts well in the past so Tick does not treat the first frame as a recent request.
        /// </summary>
        private static int s_lastFrame = -10;
        /// <summary>
        /// Once set, Render always returns null for the rest of the session; nothing here clears
        /// it.
        /// </summary>
        private static bool s_failed;

        // The panel can be any height, so the frame is whatever shape it is given. Resizes
        // rebuild the texture the next time something is drawn.
        internal static void SetAspect(Vector2 size)
        {
            // Sizes of 1 or less, such as a panel not yet laid out, are ignored so the last good
            // frame shape stays.
            if (size.x > 1f && size.y > 1f)
            {
                s_aspect = size;
                ReleaseTexture();
            }
        }

        internal static Texture Render(Player player)
        {
            if (s_failed || player == null)
            {
                return null;
            }
            try
            {
                // Lazy build: the model exists only once the preview is first drawn, and again
                // after a Destroy.
                if (s_holder == null && !Create())
                {
                    return null;
                }
                EnsureTexture();
                // Re-applied every render so changes to the player's gear show up on the copy.
                player.SetupVisEquipment(s_vis, false);
                CopyHoldPose(player);
                s_camera.enabled = true;
                // Marks this frame as wanted; Tick turns the camera off once a frame passes
                // without a Render call.
                s_lastFrame = Time.frameCount;
                return s_texture;
            }
            catch (Exception e)
            {
                // A failure switches the preview off for the session rather than failing every frame.
                s_failed = true;
                Plugin.Log.LogError($"Character preview failed, switched off for this session: {e}");
                // Tears down whatever was built, so a half-made model does not stay in the scene.
                Destroy();
                return null;
            }
        }

        internal static void Tick()
        {
            if (s_returning)
            {
                // Eases back toward the start.
                s_yaw = Mathf.LerpAngle(s_yaw, DefaultYaw, 1f - Mathf.Exp(-ReturnSpeed * Time.unscaledDeltaTime));
                // Snaps within 0.1° so the easing ends instead of creeping on forever.
                if (Mathf.Abs(Mathf.DeltaAngle(s_yaw, DefaultYaw)) < 0.1f)
                {
                    s_yaw = DefaultYaw;
                    s_returning = false;
                }
                if (s_model != null)
                {
                    s_model.rotation = Quaternion.Euler(0f, s_yaw, 0f);
                }
            }

            // A zero deadline means no block is held; any positive time is a deadline still
            // pending.
            if (s_animator != null && s_blockUntil > 0f && Time.time >= s_blockUntil)
            {
                s_blockUntil = 0f;
                s_animator.SetBool(Blocking, false);
            }

            // Once nothing asks for the preview, the camera stops rendering. Re-enabled by
            // the next Render().
            if (s_camera != null && s_camera.enabled && Time.frameCount - s_lastFrame > 1)
            {
                s_camera.enabled = false;
            }
        }

        private static bool Create()
        {
            var prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (prefab == null)
            {
                return false;
            }
            ReleaseTexture();

            s_holder = new GameObject("JALVATOR_EquipmentSlots_Preview");
            // Kept inactive so the copy's components do not wake up before Strip removes them.
            s_holder.SetActive(false); // instantiate at rest; activate once wired
            s_holder.transform.position = Origin;

            // The flag is global; its earlier value is restored in finally so other spawns act as
            // normal even if this throws.
            bool wasSuppressed = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true; // no ZNetView.Awake on the copy
            try
            {
                // Parented to the holder, so destroying the holder removes the model, camera and
                // light together.
                var body = UnityEngine.Object.Instantiate(prefab, Origin, Quaternion.Euler(0f, s_yaw, 0f), s_holder.transform);
                body.name = "Character";
                s_model = body.transform;
                Strip(body);
                s_vis = body.GetComponent<VisEquipment>();

                foreach (var animator in body.GetComponentsInChildren<Animator>(true))
                {
                    // Always animate: culling would otherwise stop the model when no main
                    // camera sees it.
                    animator.updateMode = AnimatorUpdateMode.Normal;
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    // Animation events would call into scripts Strip has removed.
                    animator.fireEvents = false;

                    // The first animator with a controller becomes the one that later gets the
                    // pose copy and the click actions.
                    if (s_animator == null && animator.runtimeAnimatorController != null)
                    {
                        s_animator = animator;
                    }
                }

                // Its own camera, rendering into the preview texture only.
                var cam = new GameObject("Camera");
                cam.transform.SetParent(s_holder.transform, false);
                s_camera = cam.AddComponent<Camera>();
                s_camera.clearFlags = CameraClearFlags.SolidColor;
                s_camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                s_camera.fieldOfView = FieldOfView;
                s_camera.nearClipPlane = 0.3f;
                s_camera.farClipPlane = 12f;
                // Everything but the UI layer (5).
                s_camera.cullingMask = ~(1 << 5);
                // Below the main camera, so it renders first.
                s_camera.depth = -50f;
                s_camera.allowHDR = false;
                s_camera.allowMSAA = false;
                s_camera.enabled = false;

                // Back enough that the figure fills the frame from its feet (the view is set
                // by the field of view, so only the working distance depends on the height).
                float distance = 0.5f * ViewHeight / Mathf.Tan(FieldOfView * Mathf.Deg2Rad * 0.5f);
                // Camera and target share the same 0.92 m height, so it looks level at the figure.
                cam.transform.position = Origin + new Vector3(0f, 0.92f, distance);
                cam.transform.LookAt(Origin + new Vector3(0f, 0.92f, 0f));

                var lightObject = new GameObject("Light");
                lightObject.transform.SetParent(s_holder.transform, false);
                lightObject.transform.position = Origin + new Vector3(1.2f, 2.2f, 2.5f);
                var light = lightObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 10f;
                light.intensity = 1.3f;
                light.color = new Color(1f, 0.93f, 0.82f);
                light.shadows = LightShadows.None;

                s_holder.SetActive(true);

                // So the first rendered frame already shows the settled pose.
                SkipIntro(body);
            }
            finally
            {
                ZNetView.m_forceDisableInit = wasSuppressed;
            }

            // Checked after the finally block so the global flag is already restored before the
            // teardown.
            if (s_vis == null)
            {
                Plugin.Log.LogWarning("The player prefab has no VisEquipment; no character preview.");
                s_failed = true;
                Destroy();
                return false;
            }
            return true;
        }

        // Run the model's animators ahead by ten seconds, so the first rendered frame is the
        // standing model rather than the pose it starts in.
        private static void SkipIntro(GameObject model)
        {
            foreach (var animator in model.GetComponentsInChildren<Animator>(true))
            {
                if (animator.isActiveAndEnabled && animator.runtimeAnimatorController != null)
                {
                    // Forty 0.25 s steps give the ten seconds.
                    for (int i = 0; i < 40; i++)
                    {
                        animator.Update(0.25f);
                    }
                }
            }
        }

        // Mirrors the wielder's locomotion state onto the preview's Animator —
        // a plain parameter copy, no combat logic, no rendering: just the model's own pose.
        private static void CopyHoldPose(Player player)
        {
            var source = player.m_animator;
            if (s_animator == null || source == null)
            {
                return;
            }
            float speed = source.GetFloat(StateF);
            int state = source.GetInteger(StateI);
            // Only writes when the value changed, so the preview's transitions are not set again
            // each frame.
            if (!Mathf.Approximately(s_animator.GetFloat(StateF), speed))
            {
                s_animator.SetFloat(StateF, speed);
            }
            if (s_animator.GetInteger(StateI) != state)
            {
                s_animator.SetInteger(StateI, state);
            }
        }

        // Play the wielder's current weapon's attack animation on the preview. The body and
        // weapon are only drawings, so nothing happens to the game. Stamina is not spent and
        // no hit is made.
        internal static void Attack()
        {
            var player = Player.m_localPlayer;
            if (s_animator == null || player == null)
            {
                return;
            }
            var weapon = player.GetCurrentWeapon();
            var attack = weapon?.m_shared?.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                return;
            }

            // A held block would keep the swing from playing.
            s_blockUntil = 0f;
            s_animator.SetBool(Blocking, false);

            // Same trigger the game plays for this weapon. A chained or randomised attack
            // swings `<name>0` first.
            string trigger = attack.m_attackAnimation;
            // Either kind of multi-animation attack names its triggers with a numeric suffix, so
            // the plain name alone would match none.
            if (attack.m_attackChainLevels > 1 || attack.m_attackRandomAnimations >= 2)
            {
                trigger += "0";
            }
            s_animator.SetTrigger(trigger);
        }

        // Hold the block pose on the preview for a beat. No durability is lost, nothing
        // blocks anything. This is the game's own `blocking` parameter; holding it a little
        // after the click lets the animation reach the pose.
        internal static void Block()
        {
            if (s_animator == null)
            {
                return;
            }
            s_animator.SetBool(Blocking, true);
            // Tick clears the bool once Time.time passes this; a new click pushes the deadline
            // back.
            s_blockUntil = Time.time + BlockSeconds;
        }

        // Turn the model by a drag, in screen pixels. PointerEventData.delta reports every
        // pointer move — mouse, touch, pen — so this needs no input special-casing.
        internal static void Turn(float pixels)
        {
            // A drag takes over from any easing back that is under way.
            s_returning = false;
            // Wraps the facing into [-180, 180); moving right by 10 px turns it by -5°.
            s_yaw = Mathf.Repeat(s_yaw - pixels * DragDegreesPerPixel + 180f, 360f) - 180f;
            if (s_model != null)
            {
                s_model.rotation = Quaternion.Euler(0f, s_yaw, 0f);
            }
        }

        // Let go: turn back to the starting facing.
        internal static void ReturnToStart()
        {
            s_returning = true;
        }

        // Gameplay leftovers — the character, the game's scripts, physics: the copy must be
        // motionless and silent. VisEquipment stays to dress the model.
        private static void Strip(GameObject model)
        {
            var gameAssembly = typeof(Player).Assembly;

            // Character goes first so the later sweep does not meet components that depend on it.
            foreach (var character in model.GetComponentsInChildren<Character>(true))
            {
                UnityEngine.Object.DestroyImmediate(character);
            }

            // Sweep twice: some components can only go once the ones depending on them are gone.
            for (int sweep = 0; sweep < 2; sweep++)
            {
                var found = model.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < found.Length; i++)
                {
                    var component = found[i];
                    if (component == null)
                    {
                        continue;
                    }
                    // Only the game's own scripts go; VisEquipment is needed to dress the model,
                    // and ZNetView is left in place.
                    if (component.GetType().Assembly == gameAssembly && !(component is VisEquipment) && !(component is ZNetView))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }
            }

            foreach (var collider in model.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (var body in model.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
        }

        private static void EnsureTexture()
        {
            // Twice the panel size for sharpness, limited to 64–1024 wide and 64–2048 tall; the
            // default 200 × 400 gives 400 × 800.
            int width = Mathf.Clamp(Mathf.RoundToInt(s_aspect.x * 2f), 64, 1024);
            int height = Mathf.Clamp(Mathf.RoundToInt(s_aspect.y * 2f), 64, 2048);
            // Unchanged size keeps the texture, so calling this each frame costs nothing.
            if (s_texture != null && s_texture.width == width && s_texture.height == height)
            {
                return;
            }
            ReleaseTexture();
            s_texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "JALVATOR_EquipmentSlots_Preview"
            };
            s_texture.Create();
            // The aspect comes from the clamped pixel sizes, so it can differ from s_aspect when a
            // limit applies.
            s_camera.targetTexture = s_texture;
            s_camera.aspect = (float)width / height;
        }

        private static void ReleaseTexture()
        {
            // The camera is detached first so it never renders into a texture that has been
            // released.
            if (s_camera != null)
            {
                s_camera.targetTexture = null;
            }
            if (s_texture != null)
            {
                s_texture.Release();
                UnityEngine.Object.Destroy(s_texture);
                s_texture = null;
            }
        }

        internal static void Destroy()
        {
            ReleaseTexture();
            if (s_holder != null)
            {
                UnityEngine.Object.Destroy(s_holder);
            }
            // Cleared even when the holder is already gone, so the next Render builds afresh.
            s_holder = null;
            s_model = null;
            s_animator = null;
            s_vis = null;
            s_camera = null;
        }
    }
}
