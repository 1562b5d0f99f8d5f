/*
 * Places the local player's first-person camera at the eyes of the current body model, and keeps
 * jump and landing camera motion in step with the body's animation. ModelCameraAnchor caches the
 * bones of the active model and rescans them whenever the model object changes. It records a
 * standing eye offset once, while the player stands still on the ground, and passes that offset to
 * CameraHeightCalibration, which rescales it against a reference height saved in config. Each
 * frame TryApply moves the crouch-position transform, and TryFollowStockHead is a sideways-only
 * alternative that uses the stock head attachment. JumpCameraSync raises the camera to the visual
 * body while airborne and replays the CameraJump curves from the animator state. Every move first
 * passes FirstPersonCameraMotion's ClampDisplacement or IsClear.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SolteDor.FirstPersonBody;

/// <summary>
/// Keeps bone references and calibration for one model at a time, and clears them through Reset
/// whenever UpdateModel sees a different model object.
/// </summary>
internal sealed class ModelCameraAnchor {
    const string HeadPath = "Armature/Hips/Spine/Chest/Neck/Head";
    readonly ConfigEntry<bool> followHead;
    readonly CameraHeightCalibration heightCalibration;
    readonly CrouchCameraSync crouchSync;
    /// <summary>
    /// May be null if the field is not found; IsSlidingOrTumbling then falls back to the sliding
    /// check alone.
    /// </summary>
    readonly FieldInfo tumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
    GameObject model;
    Transform head, leftEye, rightEye, leftHand, leftForearm;
    Transform leftMiddleKnuckle, leftMiddleJoint, leftIndexKnuckle, leftPinkyKnuckle;
    Transform leftFoot, rightFoot, smallModel;
    /// <summary>
    /// Set once per model in TryApply and cleared by Reset; until then eyeHeight stays 0, which
    /// CameraHeightCalibration treats as invalid.
    /// </summary>
    bool calibrated;
    float eyeHeight, nextHeadScan;
    Vector3 standingOffset;
    /// <summary>
    /// Reused buffers for GetComponentsInChildren, cleared after each scan so they hold no old
    /// transforms.
    /// </summary>
    readonly List<Animator> animators = new();
    readonly List<Transform> bones = new();

    public ModelCameraAnchor(ConfigFile config, CrouchCameraSync crouchSync) {
        this.crouchSync = crouchSync;
        heightCalibration = new(config);
        followHead = config.Bind("Camera", "FollowHeadHorizontally", true, "Follow the animated head attachment from left to right. HorizontalOffsetCm provides manual adjustment with or without a head attachment.");
    }

    /// <summary>
    /// Returns null when the left hand bone is missing or inactive. The hand direction is chosen by
    /// priority: the middle knuckle wins over the index-pinky midpoint, which wins over 34% of the
    /// forearm-to-wrist vector. The palm is 65% of the way along it: with the wrist at the origin
    /// and the middle knuckle at (0,0,0.1), the result is (0,0,0.065).
    /// </summary>
    public Vector3? GetLeftPalmPosition(out Vector3 palmSide) {
        palmSide = Vector3.zero;
        if (!leftHand || !leftHand.gameObject.activeInHierarchy) return null;
        Vector3 wrist = leftHand.position, thumbward = Vector3.zero, alongHand = leftForearm ? (wrist - leftForearm.position) * 0.34f : Vector3.zero;
        if (leftIndexKnuckle && leftPinkyKnuckle) {
            thumbward = leftIndexKnuckle.position - leftPinkyKnuckle.position;
            alongHand = (leftIndexKnuckle.position + leftPinkyKnuckle.position) * 0.5f - wrist;
        }
        if (leftMiddleKnuckle) alongHand = leftMiddleKnuckle.position - wrist;
        // Only used by GetLeftPalmSide when the knuckle cross product is degenerate.
        Vector3 curledFinger = leftMiddleKnuckle && leftMiddleJoint ? leftMiddleJoint.position - leftMiddleKnuckle.position : Vector3.zero;
        palmSide = GetLeftPalmSide(alongHand, thumbward, curledFinger);
        return wrist + alongHand * 0.65f;
    }

    /// <summary>
    /// Returns the unit normal of the plane spanned by the thumbward and hand directions when they
    /// are neither parallel nor zero. For example, with no index or pinky knuckle, thumbward is
    /// zero and the cross product fails the 0.0001 test. It then falls back to the finger-curl
    /// direction with its along-hand part removed, then to world down with its along-hand part
    /// removed. A hand pointing straight up or down makes that projection zero, so plain
    /// Vector3.down is returned.
    /// </summary>
    internal static Vector3 GetLeftPalmSide(Vector3 alongHand, Vector3 thumbward, Vector3 curledFinger) {
        Vector3 outward = Vector3.Cross(thumbward.normalized, alongHand.normalized);
        if (outward.sqrMagnitude > 0.0001f) return outward.normalized;
        Vector3 curlProjection = Vector3.ProjectOnPlane(curledFinger, alongHand);
        if (curlProjection.sqrMagnitude > 0.000001f) return curlProjection.normalized;
        Vector3 gravityProjection = Vector3.ProjectOnPlane(Vector3.down, alongHand).normalized;
        return gravityProjection == Vector3.zero ? Vector3.down : gravityProjection;
    }

    /// <summary>
    /// Before calibration, standingOffset (0,-0.05,0) keeps the camera 5 cm below the eye centre in
    /// body space. CameraHeightCalibration leaves it untouched while eyeHeight is 0.
    /// </summary>
    public void Reset() {
        model = null;
        head = leftEye = rightEye = leftHand = leftForearm = leftMiddleKnuckle = leftMiddleJoint = null;
        leftIndexKnuckle = leftPinkyKnuckle = leftFoot = rightFoot = smallModel = null;
        calibrated = false;
        eyeHeight = 0f;
        nextHeadScan = 0f;
        standingOffset = Vector3.down * 0.05f;
    }

    /// <summary>
    /// Also refreshes the model cache, so passing a new model here resets calibration just as
    /// TryApply would.
    /// </summary>
    public bool IsSmallModelActive(GameObject currentModel) {
        UpdateModel(currentModel);
        return smallModel && smallModel.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Compares by reference, so the same model object keeps its bones and calibration.
    /// Transform.Find with a bare name searches direct children only, so the loop repeats that
    /// search ignoring case.
    /// </summary>
    void UpdateModel(GameObject currentModel) {
        if (model == currentModel) return;
        Reset();
        model = currentModel;
        Transform root = model.transform;
        smallModel = root.Find("Smol");
        for (int i = 0; smallModel == null && i < root.childCount; i++) {
            Transform child = root.GetChild(i);
            if (child.name.Equals("Smol", System.StringComparison.OrdinalIgnoreCase)) smallModel = child;
        }
    }

    /// <summary>
    /// Returns false when the camera cannot be driven or no active head exists. It returns true
    /// with anchored false while sliding or tumbling, and true with anchored true after moving the
    /// crouch transform. offsetScale is the height scale from CameraHeightCalibration, or 1 when it
    /// is not applied.
    /// </summary>
    public bool TryApply(FirstPersonCameraMotion motion, Camera camera, PlayerAvatar avatar, Animator animator, GameObject currentModel,
        out bool anchored, out float offsetScale) {
        anchored = false;
        offsetScale = 1f;
        CameraCrouchPosition crouch = CameraCrouchPosition.instance;
        PlayerController player = PlayerController.instance;
        if (!currentModel || !currentModel.activeInHierarchy || !CanMoveCamera(camera, avatar, crouch, player)) return false;
        UpdateModel(currentModel);
        // A missing head is searched for again at most every 0.75 s of unscaled time, so a
        // headless model does not rescan every frame.
        if (!head && Time.unscaledTime >= nextHeadScan) {
            nextHeadScan = Time.unscaledTime + 0.75f;
            FindHead(animator);
        }
        if (!head || !head.gameObject.activeInHierarchy) return false;
        if (IsSlidingOrTumbling(avatar, player)) return true;

        CameraCrawlPosition crawl = CameraCrawlPosition.instance;
        Transform crouchTransform = crouch.transform, anchoredTransform = crouchTransform;
        // When the camera sits under the crawl transform inside the crouch transform, the standing
        // offset is measured from the crawl transform. The move itself is still applied to the
        // crouch transform.
        if (crawl && crawl.transform.IsChildOf(crouchTransform) && camera.transform.IsChildOf(crawl.transform))
            anchoredTransform = crawl.transform;
        Vector3 eyeCenter = EyeCenter();
        Vector3 forward = avatar.playerAvatarVisuals.transform.forward;
        forward.y = 0f;
        // A heading that points straight up or down has no horizontal direction, so no body
        // rotation can be built.
        if (forward.sqrMagnitude < 0.0001f) return false;
        Quaternion bodyRotation = Quaternion.LookRotation(forward, Vector3.up);
        // Calibrates only in a fully standing pose: grounded, not crouching or crawling, crawl
        // inactive, and crouchSync confirming the stance. The offset is stored in body space and
        // clamped to 0.30 m.
        if (!calibrated && player.CollisionController && player.CollisionController.Grounded && !player.Crouching && !player.Crawling &&
            (!crawl || !crawl.Active) && crouchSync.IsFullyStanding(crouch, animator)) {
            standingOffset = Vector3.ClampMagnitude(Quaternion.Inverse(bodyRotation) * (anchoredTransform.position - eyeCenter), 0.30f);
            eyeHeight = MeasureEyeHeight(eyeCenter);
            calibrated = true;
        }
        CameraCrouchRotation rotation = crouch.CameraCrouchRotation;
        // Clears any crouch tilt on the camera's parent chain so the anchored view stays level.
        if (rotation && camera.transform.IsChildOf(rotation.transform)) rotation.transform.localRotation = Quaternion.identity;
        Vector3 standingTarget = standingOffset;
        // Only y and z of standingTarget are rescaled; the sideways x component is kept as
        // measured.
        offsetScale = heightCalibration.Apply(eyeHeight, ref standingTarget);
        Vector3 eyeTarget = eyeCenter + bodyRotation * standingTarget;
        Vector3 right = bodyRotation * Vector3.right;
        Vector3 displacement = AnchorDisplacement(eyeTarget, head.position, camera.transform.position, right, followHead.Value);
        // The clamped displacement is added to the crouch transform, so the whole camera chain
        // shifts with it.
        crouchTransform.position += motion.ClampDisplacement(camera, displacement);
        anchored = true;
        return true;
    }

    /// <summary>
    /// Leaves the camera height alone: eyeTarget equals the camera position, so only the sideways
    /// shift toward the top-head attachment (or headUpTransform) remains.
    /// </summary>
    public bool TryFollowStockHead(FirstPersonCameraMotion motion, Camera camera, PlayerAvatar avatar) {
        CameraCrouchPosition crouch = CameraCrouchPosition.instance;
        PlayerController player = PlayerController.instance;
        if (!followHead.Value || !CanMoveCamera(camera, avatar, crouch, player) || IsSlidingOrTumbling(avatar, player)) return false;
        PlayerAvatarVisuals visuals = avatar.playerAvatarVisuals;
        Transform target = visuals.attachPointTopHeadMiddle;
        if (!target || !target.gameObject.activeInHierarchy) target = visuals.headUpTransform;
        if (!target || !target.gameObject.activeInHierarchy) return false;
        // Zero when the body faces straight up or down, which leaves no sideways axis to follow.
        Vector3 right = Vector3.Cross(Vector3.up, visuals.transform.forward).normalized;
        if (right == Vector3.zero) return false;
        Vector3 eyeTarget = camera.transform.position;
        Vector3 displacement = AnchorDisplacement(eyeTarget, target.position, eyeTarget, right, true);
        crouch.transform.position += motion.ClampDisplacement(camera, displacement);
        return true;
    }

    /// <summary>
    /// Moves the camera to eyeTarget, except that its position along right is taken from
    /// horizontalTarget. With the camera at 0, eyeTarget (0.1,1.6,0), head x 0.2 and right (1,0,0),
    /// following gives (0.2,1.6,0). Not following gives (0,1.6,0), which keeps the camera's own
    /// sideways position.
    /// </summary>
    internal static Vector3 AnchorDisplacement(Vector3 eyeTarget, Vector3 headPosition, Vector3 cameraPosition, Vector3 right,
        bool followHead) {
        Vector3 verticalOffset = eyeTarget - cameraPosition;
        Vector3 horizontalTarget = followHead ? headPosition : cameraPosition;
        float horizontalOffset = Vector3.Dot(horizontalTarget - eyeTarget, right);
        return verticalOffset + right * horizontalOffset;
    }

    /// <summary>
    /// Requires the avatar to belong to the local controller with a local camera, and the camera to
    /// sit under an active crouch transform that can carry the displacement.
    /// </summary>
    static bool CanMoveCamera(Camera camera, PlayerAvatar avatar, CameraCrouchPosition crouch, PlayerController player) {
        return camera && crouch && crouch.isActiveAndEnabled && player && player.playerAvatarScript == avatar &&
            Plugin.HasLocalCamera(avatar) && camera.transform.IsChildOf(crouch.transform);
    }

    bool IsSlidingOrTumbling(PlayerAvatar avatar, PlayerController player) =>
        player.Sliding || tumbling != null && (bool)tumbling.GetValue(avatar);

    /// <summary>
    /// Ground is the average height of the feet, or the model root when either foot is unknown. Eye
    /// centre y 1.5 with feet at 0.1 gives 1.4.
    /// </summary>
    float MeasureEyeHeight(Vector3 eyeCenter) {
        float groundHeight = leftFoot && rightFoot ? (leftFoot.position.y + rightFoot.position.y) * 0.5f : model.transform.position.y;
        return eyeCenter.y - groundHeight;
    }

    /// <summary>
    /// Uses the midpoint of both eyes only when both are active; otherwise it uses the head pivot.
    /// </summary>
    Vector3 EyeCenter() {
        return leftEye && rightEye && leftEye.gameObject.activeInHierarchy && rightEye.gameObject.activeInHierarchy
            ? (leftEye.position + rightEye.position) * 0.5f : head.position;
    }

    /// <summary>
    /// Tries the fixed bone path first, then lets FindHumanoidRig supply or confirm the head, then
    /// searches by name. Hand, finger and foot bones are filled only when a rig agrees with the
    /// chosen head. Otherwise they stay null, so GetLeftPalmPosition returns null and
    /// MeasureEyeHeight uses the model root.
    /// </summary>
    void FindHead(Animator avatarAnimator) {
        head = model.transform.Find(HeadPath);
        Animator rigAnimator = FindHumanoidRig(avatarAnimator);
        if (!head) head = FindNamedHead();
        if (!head) return;
        leftEye = head.Find("Eye_L");
        rightEye = head.Find("Eye_R");
        if (!rigAnimator) return;
        leftHand = FindRigBone(rigAnimator, HumanBodyBones.LeftHand);
        leftForearm = FindRigBone(rigAnimator, HumanBodyBones.LeftLowerArm);
        leftMiddleKnuckle = FindRigBone(rigAnimator, HumanBodyBones.LeftMiddleProximal);
        leftMiddleJoint = FindRigBone(rigAnimator, HumanBodyBones.LeftMiddleIntermediate);
        leftIndexKnuckle = FindRigBone(rigAnimator, HumanBodyBones.LeftIndexProximal);
        leftPinkyKnuckle = FindRigBone(rigAnimator, HumanBodyBones.LeftLittleProximal);
        Transform rigLeftEye = rigAnimator.GetBoneTransform(HumanBodyBones.LeftEye);
        Transform rigRightEye = rigAnimator.GetBoneTransform(HumanBodyBones.RightEye);
        // Rig eye bones replace the named Eye_L/Eye_R children only when one of those is missing
        // and both rig eyes sit under the chosen head.
        if ((!leftEye || !rightEye) && rigLeftEye && rigRightEye && rigLeftEye.IsChildOf(head) && rigRightEye.IsChildOf(head)) {
            leftEye = rigLeftEye;
            rightEye = rigRightEye;
        }
        leftFoot = FindRigBone(rigAnimator, HumanBodyBones.LeftFoot);
        rightFoot = FindRigBone(rigAnimator, HumanBodyBones.RightFoot);
    }

    /// <summary>
    /// Prefers the given animator. Otherwise it takes the first animator under the model, inactive
    /// ones included, whose humanoid head matches any head already found. It may set head as a side
    /// effect.
    /// </summary>
    Animator FindHumanoidRig(Animator avatarAnimator) {
        Transform candidate = FindRigBone(avatarAnimator, HumanBodyBones.Head);
        if (candidate && (!head || head == candidate)) {
            head = candidate;
            return avatarAnimator;
        }
        model.GetComponentsInChildren(true, animators);
        Animator best = null;
        foreach (Animator animator in animators) {
            candidate = FindRigBone(animator, HumanBodyBones.Head);
            if (!candidate || head && head != candidate) continue;
            head = candidate;
            best = animator;
            break;
        }
        animators.Clear();
        return best;
    }

    /// <summary>
    /// Returns null for animators without a valid humanoid avatar, and for bones outside the model
    /// or inside the Smol child. This keeps the small variant's bones from being used.
    /// </summary>
    Transform FindRigBone(Animator animator, HumanBodyBones bone) {
        if (!animator || !animator.avatar || !animator.avatar.isValid || !animator.avatar.isHuman) return null;
        Transform candidate = animator.GetBoneTransform(bone);
        return candidate && candidate.IsChildOf(model.transform) && (!smallModel || !candidate.IsChildOf(smallModel))
            ? candidate : null;
    }

    /// <summary>
    /// Picks the first transform, inactive ones included, whose parent name contains "neck" in any
    /// case and whose own name is Head or ends with ":Head" or "_Head". Transforms under Smol are
    /// skipped.
    /// </summary>
    Transform FindNamedHead() {
        model.GetComponentsInChildren(true, bones);
        Transform found = null;
        foreach (Transform candidate in bones) {
            if (!candidate.parent || smallModel && candidate.IsChildOf(smallModel) || candidate.parent.name.IndexOf("neck", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            string name = candidate.name;
            if (name.Equals("Head", System.StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(":Head", System.StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith("_Head", System.StringComparison.OrdinalIgnoreCase)) {
                found = candidate;
                break;
            }
        }
        bones.Clear();
        return found;
    }
}

/// <summary>
/// Stores the reference in config as three comma-separated floats: eye height, vertical offset and
/// depth offset. Each model's scale is its eye height divided by the reference, clamped to 0.5–2.
/// With a reference of 1.2 and a model eye height of 1.8, the scale is 1.5 and both offsets are
/// multiplied by 1.5.
/// </summary>
internal sealed class CameraHeightCalibration {
    /// <summary>
    /// Invariant culture keeps the decimal separator the same in every locale, so saved values
    /// parse back.
    /// </summary>
    static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
    readonly ConfigEntry<bool> enabled;
    readonly ConfigEntry<string> reference;
    /// <summary>
    /// The last config text that was parsed; a different config value triggers LoadReference, so
    /// edits made while running take effect.
    /// </summary>
    string loadedReference;
    float referenceHeight;
    Vector3 referenceOffset;

    public CameraHeightCalibration(ConfigFile config) {
        enabled = config.Bind("Camera", "AdaptToModelHeight", true,
            "Keep the camera position and manual offsets proportional to the standing eye height when switching models.");
        reference = config.Bind("Camera", "HeightReference", "1.22639108,-0.02854538,0.196440041", "Saved standing eye height, vertical offset, and depth offset in metres. Clear to recalibrate from the next available standing pose.");
    }

    /// <summary>
    /// Returns 1 and leaves the offset unchanged when the feature is off or eye height is outside
    /// 0.2–5 m. If no valid reference is loaded, the current model becomes the reference, is saved
    /// in round-trip format, and gets a scale of 1.
    /// </summary>
    public float Apply(float eyeHeight, ref Vector3 standingOffset) {
        if (!enabled.Value || !IsValidEyeHeight(eyeHeight)) return 1f;
        if (loadedReference != reference.Value) LoadReference();
        if (referenceHeight == 0f) {
            referenceHeight = eyeHeight;
            referenceOffset = standingOffset;
            // Matches loadedReference to the written value so the next call does not parse it
            // again.
            loadedReference = referenceHeight.ToString("R", Invariant) + "," + referenceOffset.y.ToString("R", Invariant) + "," + referenceOffset.z.ToString("R", Invariant);
            reference.Value = loadedReference;
        }
        float scale = Mathf.Clamp(eyeHeight / referenceHeight, 0.5f, 2f);
        standingOffset.y = referenceOffset.y * scale;
        standingOffset.z = referenceOffset.z * scale;
        return scale;
    }

    /// <summary>
    /// Any malformed or out-of-range entry, an empty string included, leaves referenceHeight at 0
    /// so Apply recaptures from the next valid call.
    /// </summary>
    void LoadReference() {
        loadedReference = reference.Value;
        referenceHeight = 0f;
        referenceOffset = Vector3.zero;
        string[] parts = loadedReference.Split(',');
        if (parts.Length == 3 && float.TryParse(parts[0], System.Globalization.NumberStyles.Float, Invariant, out float height) &&
            float.TryParse(parts[1], System.Globalization.NumberStyles.Float, Invariant, out float verticalOffset) &&
            float.TryParse(parts[2], System.Globalization.NumberStyles.Float, Invariant, out float depthOffset) && IsValidEyeHeight(height) &&
            Mathf.Abs(verticalOffset) <= 0.31f && Mathf.Abs(depthOffset) <= 0.31f) {
            referenceHeight = height;
            referenceOffset = new(0f, verticalOffset, depthOffset);
        }
    }

    internal static bool IsValidEyeHeight(float height) => height >= 0.2f && height <= 5f;
}

/// <summary>
/// All reflected fields must resolve; Apply reads them without checks, so Available must be true
/// before calling it.
/// </summary>
internal sealed class JumpCameraSync {
    readonly FieldInfo tumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
    readonly FieldInfo riding = AccessTools.Field(typeof(PlayerAvatar), "clientPhysRiding");
    readonly FieldInfo jumpActive = AccessTools.Field(typeof(CameraJump), "jumpActive");
    readonly FieldInfo landActive = AccessTools.Field(typeof(CameraJump), "landActive");
    readonly FieldInfo animationStrength = AccessTools.Field(typeof(GameplayManager), "cameraAnimation");
    /// <summary>
    /// Short-name hashes are compared with shortNameHash. HasState needs the full-path hashes on
    /// the next line.
    /// </summary>
    readonly int jump = Animator.StringToHash("Jump"), fall = Animator.StringToHash("Fall"), land = Animator.StringToHash("Land");
    readonly int jumpPath = Animator.StringToHash("Base Layer.Jump"), landPath = Animator.StringToHash("Base Layer.Land");

    public bool Available => tumbling != null && riding != null && jumpActive != null
        && landActive != null && animationStrength != null;

    /// <summary>
    /// Returns true if it moved the camera height or the jump effect transform. It does nothing for
    /// non-local, crawling, sliding, tumbling, riding or override states, or when the camera is not
    /// under both transforms.
    /// </summary>
    public bool Apply(FirstPersonCameraMotion motion, Camera camera, PlayerAvatar avatar, Animator animator) {
        PlayerController player = PlayerController.instance;
        CameraPosition position = CameraPosition.instance;
        CameraJump effect = CameraJump.instance;
        GameplayManager gameplay = GameplayManager.instance;
        if (!camera || !animator || !player || player.playerAvatarScript != avatar || !player.CollisionController ||
            player.Crawling || player.Sliding || !avatar.localCamera || avatar.localCamera.GetOverrideActive() || !position || !position.playerTransform ||
            !effect || !gameplay || (bool)tumbling.GetValue(avatar) || (bool)riding.GetValue(avatar) ||
            !camera.transform.IsChildOf(position.transform) || !camera.transform.IsChildOf(effect.transform)) return false;

        AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
        bool transitioning = animator.IsInTransition(0);
        AnimatorStateInfo nextState = transitioning ? animator.GetNextAnimatorStateInfo(0) : default;
        // A transition into Jump, Fall or Land already counts as airborne.
        bool airborne = IsAirborneState(state.shortNameHash) || transitioning && IsAirborneState(nextState.shortNameHash);
        bool effectActive = (bool)jumpActive.GetValue(effect) || (bool)landActive.GetValue(effect);
        // While grounded, it still runs if a jump or land effect is active, so landing motion
        // plays out.
        if (player.CollisionController.Grounded && !airborne && !effectActive) return false;

        Transform crouch = position.transform;
        // The stock camera target is turned into world space through the crouch transform's parent
        // so it can be compared with world heights.
        Vector3 target = position.playerTransform.localPosition + position.playerOffset;
        if (crouch.parent) target = crouch.parent.TransformPoint(target);
        float delta = VerticalOffset(target.y, position.playerTransform.position.y,
            avatar.playerAvatarVisuals.transform.position.y, crouch.position.y);
        Vector3 displacement = Vector3.up * delta;
        // Tiny corrections are skipped, and the move is applied only if the path is clear.
        bool moved = Mathf.Abs(delta) >= 0.0001f && motion.IsClear(camera, displacement);
        if (moved) crouch.position += displacement;

        // Without both states and both curves, only the height correction is kept.
        if (!animator.HasState(0, jumpPath) || !animator.HasState(0, landPath) || effect.jumpCurve == null || effect.landCurve == null)
            return moved;
        SampleImpulse(effect, state, out Vector3 position0, out Vector3 rotation0);
        // During a transition the two states' samples are blended by the transition's normalized
        // time.
        if (transitioning) {
            SampleImpulse(effect, nextState, out Vector3 position1, out Vector3 rotation1);
            float normalized = animator.GetAnimatorTransitionInfo(0).normalizedTime;
            position0 = Vector3.Lerp(position0, position1, normalized);
            rotation0 = Vector3.Lerp(rotation0, rotation1, normalized);
        }

        // Scaled by the gameplay camera-animation strength, so a strength of 0 drives the effect
        // back to rest.
        float strength = (float)animationStrength.GetValue(gameplay);
        Transform child = effect.transform;
        Vector3 localPosition = position0 * strength;
        Quaternion localRotation = Quaternion.Euler(rotation0 * strength);
        Vector3 positionDelta = localPosition - child.localPosition;
        // Writes only on a change of at least 0.0001 m or 0.01 degrees, after checking that the
        // world-space move is clear.
        bool effectChanged = positionDelta.sqrMagnitude >= 0.00000001f || Quaternion.Angle(child.localRotation, localRotation) >= 0.01f;
        Vector3 worldDelta = child.parent ? child.parent.TransformVector(positionDelta) : positionDelta;
        if (!effectChanged || !motion.IsClear(camera, worldDelta)) return moved;
        child.SetLocalPositionAndRotation(localPosition, localRotation);
        return true;
    }

    /// <summary>
    /// Offsets the target by how far the visual body sits from the controller, then clamps to ±0.35
    /// m. Target 1.6, controller 1.0, visual 0.8 and camera 1.2 give 1.6 − 0.2 − 1.2 = 0.2.
    /// </summary>
    internal static float VerticalOffset(float targetHeight, float controllerHeight, float visualHeight,
        float cameraHeight) {
        float groundOffset = visualHeight - controllerHeight;
        return Mathf.Clamp(targetHeight + groundOffset - cameraHeight, -0.35f, 0.35f);
    }

    bool IsAirborneState(int id) => id == jump || id == fall || id == land;

    /// <summary>
    /// Gives zero for Fall or any other state, and once the state's normalized time reaches 1, so
    /// each impulse plays once per state.
    /// </summary>
    void SampleImpulse(CameraJump effect, AnimatorStateInfo state, out Vector3 position, out Vector3 rotation) {
        position = rotation = Vector3.zero;
        float time = Mathf.Clamp01(state.normalizedTime);
        if (time >= 1f) return;
        if (state.shortNameHash == jump) {
            float value = effect.jumpCurve.Evaluate(time);
            position = effect.jumpPosition * value;
            rotation = effect.jumpRotation * value;
        } else if (state.shortNameHash == land) {
            float value = effect.landCurve.Evaluate(time);
            position = effect.landPosition * value;
            rotation = effect.landRotation * value;
        }
    }
}
