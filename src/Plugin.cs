/*
 * Draws the local player's body in first person by mirroring the active model's skeleton into a
 * hidden pose rig and showing its renderers only while the main camera renders. LateUpdate moves
 * the camera for crouch, jump, model eye anchoring and manual keys, and prepares the flashlight.
 * BeforeCull, hooked to every camera's pre-cull, centres the rig on the camera and shows the body;
 * AfterRender or the next LateUpdate hides it again. Rendering is keyed to the main camera and to
 * the fields read by reflection in Awake. If a render throws, body drawing stops for the rest of
 * the session.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SolteDor.FirstPersonBody
{
    /// <summary>
    /// Both dependencies are soft, so the plugin loads without them and detects them at runtime;
    /// execution order 1000 makes its Update phases run after components with a lower order.
    /// </summary>
    [BepInDependency(ThirdPersonId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(UmaId, BepInDependency.DependencyFlags.SoftDependency)]
    [DefaultExecutionOrder(1000)]
    [BepInPlugin(Id, ModName, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.soltedor.firstpersonbody";
        public const string ModName = "MEM FirstPersonBody UmamusumeSemibots";
        public const string Version = "1.0.0";
        private const string UmaId = "UmamusumeSemiBots";
        private const string ThirdPersonId = "com.reponativemods.thirdperson";

        /// <summary>
        /// Renderers that mirror parts of the current source model; rebuilt by RefreshBody and
        /// emptied by ClearBody.
        /// </summary>
        private readonly List<BodyRenderer> body = new List<BodyRenderer>();
        private readonly List<Renderer> candidates = new List<Renderer>();
        private readonly MaterialPropertyBlockCache materials = new MaterialPropertyBlockCache();
        private ConfigEntry<bool> showBody;
        /// <summary>
        /// Toggled by the Home key; while set, first-person handling is skipped and the game's own
        /// camera behaviour is left alone.
        /// </summary>
        private bool stockCameraMode;
        private FirstPersonCameraMotion cameraMotion;
        private ManualCameraSettings manualCamera;
        private CameraPitchLimits pitchLimits;
        private GrabAimAlignment grabAim;
        /// <summary>
        /// Displacement applied by the manual camera this frame; BeforeCull subtracts it so body
        /// centring is measured from the camera position before the manual shift.
        /// </summary>
        private Vector3 manualCameraDisplacement;
        private CrouchCameraSync crouchCamera;
        private ModelCameraAnchor modelCamera;
        private JumpCameraSync jumpCamera;
        private FirstPersonFlashlight flashlight;
        private bool reportedCrouchSync;
        private bool reportedUmaCameraAnchor;
        private GameObject anchoredModel;
        /// <summary>
        /// Frame in which the camera was last anchored to anchoredModel; -1 means never, so the
        /// centring check in BeforeCull cannot match any frame.
        /// </summary>
        private int cameraAnchorFrame = -1;
        private bool reportedJumpSync;
        private GameObject sourceRoot;
        private BodyPose pose;
        private Camera renderingCamera;
        private float nextScan;
        private bool renderingFailed;
        private bool reportedModel;
        private Type umaType;
        private FieldInfo umaModel;
        private PlayerAvatar cachedAvatar;
        private Component umaAvatar;
        private Harmony thirdPersonHarmony;
        private FieldInfo dead;
        private FieldInfo disabled;
        private FieldInfo spectating;
        private FieldInfo cameraOverride;

        /// <summary>
        /// Sets up config, reflected game fields, optional-plugin hooks and camera helpers, then
        /// subscribes to camera callbacks; every later method depends on this having completed.
        /// </summary>
        private void Awake()
        {
            showBody = Config.Bind(
                "General",
                "Enabled",
                true,
                "Show the local player's body in first person.");
            dead = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
            disabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
            spectating = AccessTools.Field(typeof(PlayerAvatar), "spectating");
            cameraOverride = AccessTools.Field(typeof(CameraPosition), "overridePositionActive");
            // Without these fields visibility and view checks cannot run, so setup stops before
            // the camera hooks are added and nothing is ever drawn.
            if (dead == null || disabled == null || spectating == null || cameraOverride == null)
            {
                Logger.LogError("The installed R.E.P.O. version does not expose the expected player and camera fields.");
                return;
            }
            FindOptionalPlugins();
            cameraMotion = new FirstPersonCameraMotion();
            manualCamera = new ManualCameraSettings(Config);
            pitchLimits = new CameraPitchLimits(this, manualCamera, Logger);
            grabAim = new GrabAimAlignment(this, Logger);
            crouchCamera = new CrouchCameraSync();
            modelCamera = new ModelCameraAnchor(Config, crouchCamera);
            flashlight = new FirstPersonFlashlight();
            JumpCameraSync jump = new JumpCameraSync();
            if (jump.Available)
            {
                jumpCamera = jump;
            }
            Camera.onPreCull += BeforeCull;
            Camera.onPostRender += AfterRender;
            Logger.LogInfo("First-person body renderer ready.");
        }

        /// <summary>
        /// Finds the Umamusume model field and, only when that exists, patches the third-person
        /// plugin's hide method so the two plugins hand the model off to each other.
        /// </summary>
        private void FindOptionalPlugins()
        {
            PluginInfo plugin;
            if (Chainloader.PluginInfos.TryGetValue(UmaId, out plugin) && plugin.Instance)
            {
                umaType = plugin.Instance.GetType().Assembly.GetType(
                    "UmamusumeSemiBots.ModdedModelPlayerAvatar");
                if (umaType != null)
                {
                    umaModel = AccessTools.Field(umaType, "currentModelInstance");
                }
                if (umaModel == null)
                {
                    Logger.LogWarning("This UmamusumeSemibots version does not expose its local model.");
                }
            }
            // The handoff is only needed when Umamusume models are supported, and it needs the
            // third-person method and both of its cached fields to exist.
            if (umaModel == null || !Chainloader.PluginInfos.TryGetValue(ThirdPersonId, out plugin)
                || !plugin.Instance)
            {
                return;
            }
            Type type = plugin.Instance.GetType();
            MethodInfo hide = AccessTools.DeclaredMethod(type, "HideForcedLocalModel", Type.EmptyTypes);
            if (hide == null || AccessTools.DeclaredField(type, "_cachedModelInstance") == null
                || AccessTools.DeclaredField(type, "_cachedForcedRenderers") == null)
            {
                return;
            }
            // Owner is set before patching so the prefix can reach this instance, and it is
            // cleared again if patching fails; Harmony finalizers run even when the patched method
            // throws.
            try
            {
                ThirdPersonCompatibility.Owner = this;
                thirdPersonHarmony = new Harmony(Id);
                thirdPersonHarmony.Patch(
                    hide,
                    prefix: new HarmonyMethod(typeof(ThirdPersonCompatibility), "BeforeHide"),
                    finalizer: new HarmonyMethod(typeof(ThirdPersonCompatibility), "AfterHide"));
                Logger.LogInfo("Native Third Person model handoff enabled.");
            }
            catch (Exception exception)
            {
                ThirdPersonCompatibility.Owner = null;
                Logger.LogWarning("Native Third Person compatibility could not be enabled: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// Runs before each camera culls but acts only for the main camera: it hides anything shown
        /// for the previous render, checks that first person applies, syncs the body list, centres
        /// the rig and shows every part.
        /// </summary>
        private void BeforeCull(Camera camera)
        {
            if (!GameDirector.instance || camera != GameDirector.instance.MainCamera)
            {
                return;
            }
            // Always hides the previous pass first, so parts shown for an earlier render never
            // leak into this one.
            FinishRender();
            if (!isActiveAndEnabled || !showBody.Value || renderingFailed)
            {
                ClearBody();
                return;
            }
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (!avatar)
            {
                ClearBody();
                return;
            }
            // When first person is off only temporarily the body is kept, not cleared, so
            // switching back needs no rescan.
            if (!CanUseFirstPerson(avatar))
            {
                return;
            }
            PlayerAvatarVisuals visuals = avatar.playerAvatarVisuals;
            try
            {
                grabAim.Capture(camera, avatar);
                GameObject uma = GetUmaModel(avatar);
                GameObject root = uma ? uma : visuals.animBotRoot;
                // A different model or a model swap invalidates every mirrored renderer and the
                // pose rig, so both are rebuilt from scratch.
                if (sourceRoot != root)
                {
                    ClearBody();
                    sourceRoot = root;
                }
                if (!root || !root.activeInHierarchy)
                {
                    return;
                }
                if (pose == null)
                {
                    pose = new BodyPose();
                }
                // The hierarchy is rescanned at most every 0.75 s of unscaled time; ClearBody
                // resets nextScan to 0 so a new root is scanned right away.
                if (Time.unscaledTime >= nextScan)
                {
                    RefreshBody(root, uma);
                }
                Vector3 offset = Vector3.zero;
                // The offset stays zero when the camera was anchored to this same model this
                // frame, because the camera already sits at the model's eyes and recentring would
                // shift it twice.
                if (cameraAnchorFrame != Time.frameCount || anchoredModel != root)
                {
                    Vector3 bodyCenter = GetBodyCenter(root.transform, visuals, uma);
                    offset = BodyPose.CenterOffset(
                        camera.transform.right,
                        bodyCenter - (camera.transform.position - manualCameraDisplacement));
                }
                // Moves the rig and starts a new render pass, so each pose transform syncs once in
                // this render however many renderers share it.
                pose.BeginRender(offset);
                renderingCamera = camera;
                foreach (BodyRenderer renderer in body)
                {
                    renderer.Show(camera, materials, pose.RenderPass);
                }
                flashlight.Show(offset);
            }
            catch (Exception exception)
            {
                // Any failure hides and disposes everything, puts the flashlight back and sets
                // renderingFailed, which CanShowBody and the check above read to keep drawing off.
                FinishRender();
                flashlight.RestoreOriginal();
                ClearBody();
                renderingFailed = true;
                Logger.LogError("First-person rendering paused for this session: " + exception);
            }
        }

        /// <summary>
        /// True only outside stock camera mode, in a real first-person view, and when the Umamusume
        /// model is not in its small-model state.
        /// </summary>
        internal bool CanUseFirstPerson(PlayerAvatar avatar)
        {
            return !stockCameraMode && IsFirstPersonView(avatar) && !IsChibi(GetUmaModel(avatar));
        }

        private bool IsChibi(GameObject uma)
        {
            return uma && modelCamera != null && modelCamera.IsSmallModelActive(uma);
        }

        /// <summary>
        /// Requires the body to be showable, no active camera position override and the game not
        /// already showing the avatar to itself.
        /// </summary>
        private bool IsFirstPersonView(PlayerAvatar avatar)
        {
            CameraPosition position = CameraPosition.instance;
            return position && CanShowBody(avatar) && !(bool)cameraOverride.GetValue(position)
                && !avatar.playerAvatarVisuals.ShowSelfCheck();
        }

        internal static bool HasLocalCamera(PlayerAvatar avatar)
        {
            return avatar.localCamera && !avatar.localCamera.GetOverrideActive();
        }

        /// <summary>
        /// Gameplay keys are read only while the game accepts input, no text field has focus and
        /// the escape menu page is closed.
        /// </summary>
        internal static bool CanReadGameplayKeys()
        {
            return !GameDirector.instance.DisableInput && SemiFunc.NoExternalTextInputActive()
                && (!MenuManager.instance || !MenuManager.instance.PageCheck(MenuPageIndex.Escape));
        }

        /// <summary>
        /// For Umamusume models, takes the first mirrored part that reports a centre; vanilla
        /// models use the upper-body transform. Either falls back to the model root.
        /// </summary>
        private Vector3 GetBodyCenter(Transform root, PlayerAvatarVisuals visuals, bool uma)
        {
            if (uma)
            {
                foreach (BodyRenderer part in body)
                {
                    Vector3 center;
                    if (part.TryGetCenter(out center))
                    {
                        return center;
                    }
                }
            }
            else if (visuals.bodyTopSideTransform)
            {
                return visuals.bodyTopSideTransform.position;
            }
            return root.position;
        }

        /// <summary>
        /// Gathers every condition for drawing: enabled config, no earlier failure, a live non-menu
        /// avatar, a generated gameplay level in the main game state, and a player who is not dead,
        /// disabled or spectating.
        /// </summary>
        internal bool CanShowBody(PlayerAvatar avatar)
        {
            return showBody.Value && !renderingFailed && avatar && avatar.isActiveAndEnabled
                && avatar.playerAvatarVisuals && !avatar.playerAvatarVisuals.isMenuAvatar
                && GameDirector.instance
                && GameDirector.instance.currentState == GameDirector.gameState.Main
                && LevelGenerator.Instance && LevelGenerator.Instance.Generated
                && IsGameplayLevel()
                && !(bool)dead.GetValue(avatar) && !(bool)disabled.GetValue(avatar)
                && !(bool)spectating.GetValue(avatar);
        }

        private static bool IsGameplayLevel()
        {
            RunManager run = RunManager.instance;
            return run && run.levelCurrent && !SemiFunc.MenuLevel();
        }

        /// <summary>
        /// Returns null when Umamusume support is missing or the avatar lacks its component; the
        /// component lookup is cached per avatar and repeated after the cached component is
        /// destroyed.
        /// </summary>
        internal GameObject GetUmaModel(PlayerAvatar avatar)
        {
            if (umaModel == null || !avatar)
            {
                return null;
            }
            // A different avatar invalidates the cached component, so it is looked up again.
            if (cachedAvatar != avatar)
            {
                cachedAvatar = avatar;
                umaAvatar = null;
            }
            if (!umaAvatar)
            {
                umaAvatar = avatar.GetComponent(umaType);
            }
            if (!umaAvatar)
            {
                return null;
            }
            return umaModel.GetValue(umaAvatar) as GameObject;
        }

        /// <summary>
        /// Drops mirrored parts that no longer belong to root, then adds a renderer for each new
        /// body part, inactive children included, and logs once per body.
        /// </summary>
        private void RefreshBody(GameObject root, bool uma)
        {
            nextScan = Time.unscaledTime + 0.75f;
            // Iterates backwards so RemoveAt does not skip the entry that follows a removed one.
            for (int i = body.Count - 1; i >= 0; i--)
            {
                if (!body[i].IsCurrent(root.transform))
                {
                    body[i].Dispose();
                    body.RemoveAt(i);
                }
            }
            candidates.Clear();
            root.GetComponentsInChildren(true, candidates);
            foreach (Renderer source in candidates)
            {
                // The Exists check keeps existing parts from being duplicated on each 0.75 s
                // rescan; Create may return null, and such sources are skipped.
                if (source && BodyRenderer.IsBodyPart(source.transform, root.transform, uma)
                    && !body.Exists(part => part.Source == source))
                {
                    BodyRenderer renderer = BodyRenderer.Create(source, uma, pose);
                    if (renderer != null)
                    {
                        body.Add(renderer);
                    }
                }
            }
            candidates.Clear();
            if (!reportedModel && body.Count > 0)
            {
                reportedModel = true;
                Logger.LogInfo((uma ? "UmamusumeSemibots" : "Vanilla semibot") +
                    " body ready (" + body.Count + " renderers).");
            }
        }

        /// <summary>
        /// Hides the body only after the camera that showed it has rendered, so other cameras never
        /// see it.
        /// </summary>
        private void AfterRender(Camera camera)
        {
            if (camera == renderingCamera)
            {
                FinishRender();
            }
        }

        /// <summary>
        /// Runs once per frame before rendering: clears anything left from the last frame, then
        /// applies camera motion, manual adjustment and flashlight placement for the next one.
        /// </summary>
        private void LateUpdate()
        {
            FinishRender();
            if (flashlight != null)
            {
                flashlight.RestoreOriginal();
            }
            // A destroyed source model compares false, so its leftover renderers are disposed.
            if (!sourceRoot && body.Count > 0)
            {
                ClearBody();
            }
            // Reset every frame, so a frame that skips manual adjustment leaves no stale value for
            // BeforeCull.
            manualCameraDisplacement = Vector3.zero;
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (cameraMotion == null || !IsFirstPersonView(avatar))
            {
                if (manualCamera != null)
                {
                    manualCamera.StopAdjusting();
                }
                // Leaving gameplay or losing the avatar also drops the rig and the anchor state,
                // so the next level starts clean; a view that is only temporarily not first person
                // keeps them.
                if (!avatar || !IsGameplayLevel())
                {
                    if (pose != null)
                    {
                        ClearBody();
                    }
                    if (modelCamera != null)
                    {
                        modelCamera.Reset();
                    }
                    anchoredModel = null;
                    cameraAnchorFrame = -1;
                }
                return;
            }
            Camera camera = GameDirector.instance.MainCamera;
            bool canAdjust = camera && HasLocalCamera(avatar);
            Keyboard keyboard = canAdjust ? Keyboard.current : null;
            // The Home toggle is read only when the camera can be adjusted and gameplay keys are
            // accepted, so typing or menus never flip it.
            if (keyboard != null && keyboard.homeKey.wasPressedThisFrame && CanReadGameplayKeys())
            {
                stockCameraMode = !stockCameraMode;
            }
            GameObject uma = GetUmaModel(avatar);
            if (stockCameraMode || IsChibi(uma))
            {
                manualCamera.StopAdjusting();
                return;
            }
            // Body camera motion is applied before manual adjustment so the manual offset builds
            // on the crouch, jump and anchor result.
            float aimOffset = ApplyBodyCamera(camera, avatar, uma);
            if (canAdjust)
            {
                manualCamera.ReadKeys();
                // The returned displacement is kept for BeforeCull's centring in this frame.
                manualCameraDisplacement = manualCamera.Apply(cameraMotion, camera, avatar, aimOffset);
                GameObject root = uma ? uma : avatar.playerAvatarVisuals.animBotRoot;
                if (root && root.activeInHierarchy)
                {
                    Vector3 palmSide = Vector3.zero;
                    // Only Umamusume models supply a left-palm position and palm side; vanilla
                    // models pass null and a zero side.
                    Vector3? palm = uma ? modelCamera.GetLeftPalmPosition(out palmSide) : null;
                    flashlight.Prepare(camera, avatar, palm, palmSide, uma, materials);
                }
            }
            else
            {
                manualCamera.StopAdjusting();
            }
        }

        private void OnGUI()
        {
            if (manualCamera != null)
            {
                manualCamera.DrawStatus();
            }
        }

        /// <summary>
        /// Vanilla models use stock crouch and head following and always return 1; Umamusume models
        /// try the eye anchor, fall back to stock crouch if it fails, and return the anchor's aim
        /// offset.
        /// </summary>
        private float ApplyBodyCamera(Camera camera, PlayerAvatar avatar, GameObject uma)
        {
            Animator animator = cameraMotion.GetAnimator(avatar.playerAvatarVisuals);
            if (!uma)
            {
                modelCamera.Reset();
                ApplyDefaultCrouch(camera, avatar, animator);
            }
            if (jumpCamera != null && jumpCamera.Apply(cameraMotion, camera, avatar, animator)
                && !reportedJumpSync)
            {
                reportedJumpSync = true;
                Logger.LogInfo("Jump camera synchronization active.");
            }
            if (!uma)
            {
                if (modelCamera.TryFollowStockHead(cameraMotion, camera, avatar))
                {
                    MarkCameraAnchor(avatar.playerAvatarVisuals.animBotRoot);
                }
                return 1f;
            }
            bool anchored;
            float aimOffset;
            // TryApply can report failure and still set anchored, so the two outputs are handled
            // separately.
            if (!modelCamera.TryApply(cameraMotion, camera, avatar, animator, uma, out anchored, out aimOffset))
            {
                ApplyDefaultCrouch(camera, avatar, animator);
            }
            if (anchored)
            {
                MarkCameraAnchor(uma);
                if (!reportedUmaCameraAnchor)
                {
                    reportedUmaCameraAnchor = true;
                    Logger.LogInfo("Umamusume first-person camera anchored to the active eye rig.");
                }
            }
            return aimOffset;
        }

        /// <summary>
        /// Marks this frame as anchored to root, which makes BeforeCull skip recentring for the
        /// same model.
        /// </summary>
        private void MarkCameraAnchor(GameObject root)
        {
            anchoredModel = root;
            cameraAnchorFrame = Time.frameCount;
        }

        private void ApplyDefaultCrouch(Camera camera, PlayerAvatar avatar, Animator animator)
        {
            if (crouchCamera.Available
                && crouchCamera.Apply(cameraMotion, camera, avatar, animator) && !reportedCrouchSync)
            {
                reportedCrouchSync = true;
                Logger.LogInfo("Crouch camera synchronized to the local animator.");
            }
        }

        /// <summary>
        /// Hides every part and the flashlight once per shown render.
        /// </summary>
        private void FinishRender()
        {
            // Reference comparison instead of Unity's null check, so a camera destroyed mid-render
            // still counts as set and the parts still get hidden.
            if (ReferenceEquals(renderingCamera, null))
            {
                return;
            }
            renderingCamera = null;
            foreach (BodyRenderer renderer in body)
            {
                renderer.Hide();
            }
            flashlight.Hide();
        }

        /// <summary>
        /// Disposes every mirrored renderer and the pose rig and resets scan and logging state, so
        /// the next BeforeCull rebuilds from the current model.
        /// </summary>
        private void ClearBody()
        {
            foreach (BodyRenderer renderer in body)
            {
                renderer.Dispose();
            }
            body.Clear();
            if (pose != null)
            {
                pose.Dispose();
                pose = null;
            }
            candidates.Clear();
            sourceRoot = null;
            nextScan = 0f;
            reportedModel = false;
        }

        private void OnDisable()
        {
            FinishRender();
            if (flashlight != null)
            {
                flashlight.RestoreOriginal();
            }
        }

        /// <summary>
        /// Unhooks camera callbacks before cleanup so no render can reach disposed objects, then
        /// releases helpers and removes the third-person patch.
        /// </summary>
        private void OnDestroy()
        {
            Camera.onPreCull -= BeforeCull;
            Camera.onPostRender -= AfterRender;
            FinishRender();
            ClearBody();
            if (flashlight != null)
            {
                flashlight.Dispose();
            }
            if (pitchLimits != null)
            {
                pitchLimits.Dispose();
            }
            if (grabAim != null)
            {
                grabAim.Dispose();
            }
            ThirdPersonCompatibility.Owner = null;
            if (thirdPersonHarmony != null)
            {
                thirdPersonHarmony.UnpatchAll(thirdPersonHarmony.Id);
            }
        }
    }
}
