/*
 * Builds hidden copies of a character's renderers that draw its body, minus the head, for a
 * first-person camera, and keeps each copy matched to its source. BodyRenderer.Create copies a
 * plain or skinned mesh onto targets taken from a BodyPose and remaps every head bone onto a tiny
 * mask. Show then syncs pose, blend-shape weights and materials (through
 * MaterialPropertyBlockCache) and enables the copy. It may also make the source shadow-only, so
 * Hide must run before the next Show to restore it. FirstPersonCameraMotion and CrouchCameraSync
 * turn the avatar animator's state into a crouch amount and move the camera bone to the matching
 * height, but only when a sphere cast finds the path clear.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolteDor.FirstPersonBody
{
    /// <summary>
    /// Pairs one source renderer with its copy and owns the copy's GameObject and head mask, which
    /// Dispose destroys. It also holds the source shadow and rendering state that Show saves, so
    /// that Hide can put it back.
    /// </summary>
    internal sealed class BodyRenderer : IDisposable
    {
        readonly Renderer copy;
        readonly SkinnedMeshRenderer sourceSkin, copySkin;
        readonly MeshFilter sourceFilter;
        readonly Mesh mesh;
        readonly PoseTransform viewPose, rootBonePose;
        readonly PoseTransform[] bonePoses;
        readonly Transform head, chest, lowerTorso, headMask;
        readonly List<Material> currentMaterials = new List<Material>();
        readonly bool uma;
        bool hasPropertyBlocks;
        /// <summary>
        /// savedVisibility is set only when Show has changed the source, and Hide clears it, so a
        /// Hide with no Show before it leaves the source untouched.
        /// </summary>
        bool savedVisibility, previousForceRenderingOff;
        ShadowCastingMode previousShadows;
        public Renderer Source { get; private set; }

        BodyRenderer(Renderer source, Renderer copy, MeshFilter filter,
            Mesh mesh, PoseTransform viewPose, PoseTransform rootBonePose,
            PoseTransform[] bonePoses, Transform head, Transform headMask, bool uma)
        {
            Source = source;
            this.copy = copy;
            sourceSkin = source as SkinnedMeshRenderer;
            copySkin = copy as SkinnedMeshRenderer;
            sourceFilter = filter;
            this.mesh = mesh;
            this.viewPose = viewPose;
            this.rootBonePose = rootBonePose;
            this.bonePoses = bonePoses;
            this.head = head;
            this.headMask = headMask;
            this.uma = uma;
            // Walks up from the head's parent to the skin's root bone, not including it, and keeps
            // the first "Chest" and the first hips-like bone found, which are the ones nearest the
            // head. This loop runs only when there is a head.
            for (Transform bone = head ? head.parent : null; bone && bone != sourceSkin.rootBone; bone = bone.parent)
            {
                if (!chest && bone.name == "Chest") chest = bone;
                if (!lowerTorso && (bone.name == "Hips" || bone.name == "Hip" || bone.name == "Waist")) lowerTorso = bone;
            }
            // With no hips-like bone found, or no head at all, the skin's root bone stands in; a
            // non-skinned source leaves lowerTorso null, and TryGetCenter then returns false.
            if (!lowerTorso && sourceSkin)
                lowerTorso = sourceSkin.rootBone;

            // The copy never casts shadows, so it cannot double the source's shadow. It copies the
            // probe, layer-mask and sorting settings so it is lit and ordered like the source.
            copy.shadowCastingMode = ShadowCastingMode.Off;
            copy.receiveShadows = source.receiveShadows;
            copy.renderingLayerMask = source.renderingLayerMask;
            copy.lightProbeUsage = source.lightProbeUsage;
            copy.reflectionProbeUsage = source.reflectionProbeUsage;
            copy.probeAnchor = source.probeAnchor;
            copy.sortingLayerID = source.sortingLayerID;
            copy.sortingOrder = source.sortingOrder;
            copy.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }

        /// <summary>
        /// Checks every transform from part up to root, not including root. It returns false for a
        /// "_ShadowCaster" object and, in uma mode, for one named "Head" (any case); outside uma
        /// mode the three listed head and tool names exclude it. A null part, or part equal to
        /// root, gives true.
        /// </summary>
        public static bool IsBodyPart(Transform part, Transform root, bool uma)
        {
            for (Transform bone = part; bone && bone != root; bone = bone.parent)
            {
                string name = bone.name;
                if (name.EndsWith("_ShadowCaster", StringComparison.OrdinalIgnoreCase)) return false;
                if (uma)
                {
                    if (string.Equals(name, "Head", StringComparison.OrdinalIgnoreCase)) return false;
                    continue;
                }
                if (name == "ANIM HEAD BOT" || name == "ANIM HEAD TOP" || name == "Map Tool Target Client")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the renderer has no mesh, or when a skinned renderer in uma mode has
        /// no bone named "Head"; a plain MeshRenderer in uma mode is copied with no head masking.
        /// </summary>
        public static BodyRenderer Create(Renderer source, bool uma, BodyPose pose)
        {
            SkinnedMeshRenderer skinned = source as SkinnedMeshRenderer;
            MeshFilter filter = source is MeshRenderer ? source.GetComponent<MeshFilter>() : null;
            Mesh mesh = skinned ? skinned.sharedMesh : (filter ? filter.sharedMesh : null);
            if (!mesh) return null;

            // This array is rewritten slot by slot below and then assigned to the copy's bones.
            Transform[] bones = skinned ? skinned.bones : null;
            Transform head = null;
            if (uma && skinned)
            {
                foreach (Transform bone in bones)
                    if (bone && string.Equals(bone.name, "Head", StringComparison.OrdinalIgnoreCase))
                    {
                        head = bone;
                        break;
                    }
                if (!head)
                    return null;
            }

            PoseTransform viewPose = pose.Get(source.transform);
            // The copy stays inactive while its components are added and set up, and is only
            // activated just before it is returned; HideAndDontSave keeps it out of the hierarchy
            // view and out of saved scenes.
            GameObject copy = new GameObject("SYVORIA FirstPersonBody UmamusumeSemibots " + source.name);
            copy.hideFlags = HideFlags.HideAndDontSave;
            copy.transform.SetParent(viewPose.Target, false);
            copy.SetActive(false);

            Renderer result;
            PoseTransform rootBonePose = null;
            PoseTransform[] bonePoses = null;
            Transform headMask = null;
            if (skinned)
            {
                SkinnedMeshRenderer sk = copy.AddComponent<SkinnedMeshRenderer>();
                sk.enabled = false;
                sk.sharedMesh = mesh;
                rootBonePose = pose.Get(skinned.rootBone);
                if (rootBonePose != null)
                    sk.rootBone = rootBonePose.Target;
                // The bounds are copied from the source so the copy is culled the same way.
                sk.localBounds = skinned.localBounds;
                sk.quality = skinned.quality;
                sk.skinnedMotionVectors = false;
                if (head)
                {
                    // Parented under the posed head and scaled to 0.0001, so vertices weighted to
                    // head bones shrink almost to a point; a vertex 0.1 from the head ends about
                    // 0.00001 away.
                    GameObject mask = new GameObject("Head Mask");
                    mask.hideFlags = HideFlags.HideAndDontSave;
                    headMask = mask.transform;
                    headMask.SetParent(pose.Get(head).Target, false);
                    headMask.localScale = Vector3.one * 0.0001f;
                }
                bonePoses = new PoseTransform[bones.Length];
                for (int bone = 0; bone < bones.Length; bone++)
                {
                    Transform current = bones[bone];
                    // Null bone slots are left null and get a null pose, which Show skips.
                    if (!current) continue;
                    // Any bone at or under the head takes the head's pose entry and is bound to
                    // the mask, so syncing the head's pose also carries the mask along.
                    bool hidden = head && (current == head || current.IsChildOf(head));
                    PoseTransform mapped = pose.Get(hidden ? head : current);
                    bonePoses[bone] = mapped;
                    bones[bone] = hidden ? headMask : mapped.Target;
                }
                sk.bones = bones;
                result = sk;
            }
            else
            {
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
                renderer.enabled = false;
                result = renderer;
            }
            copy.SetActive(true);
            return new BodyRenderer(source, result, filter, mesh,
                viewPose, rootBonePose, bonePoses, head, headMask, uma);
        }

        /// <summary>
        /// True while the source still exists under root and still uses the same mesh; in uma mode,
        /// a destroyed head bone also makes it false.
        /// </summary>
        public bool IsCurrent(Transform root)
        {
            if (!Source || !Source.transform.IsChildOf(root)) return false;
            if (!sourceSkin)
                return sourceFilter && sourceFilter.sharedMesh == mesh;
            return sourceSkin.sharedMesh == mesh && (!uma || head);
        }

        /// <summary>
        /// Show can set forceRenderingOff on the source, so between a Show and its Hide this
        /// reports the source as hidden.
        /// </summary>
        bool IsSourceVisible()
        {
            return Source && Source.enabled && !Source.forceRenderingOff
                && Source.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Gives the lower torso position, or its midpoint with the chest when one was found: hips
        /// at y 1.0 and chest at y 1.4 give y 1.2.
        /// </summary>
        public bool TryGetCenter(out Vector3 center)
        {
            center = Vector3.zero;
            if (!IsSourceVisible() || !lowerTorso || !sourceSkin || sourceSkin.sharedMesh != mesh) return false;
            center = lowerTorso.position;
            if (chest) center = (center + chest.position) * 0.5f;
            return true;
        }

        public void Show(Camera camera, MaterialPropertyBlockCache materials, int renderPass)
        {
            if (!copy || !IsSourceVisible()) return;
            int layer = Source.gameObject.layer;
            // Tests the layer's bit in the culling mask; layer 5 is bit value 32.
            bool layerVisible = (camera.cullingMask & 1 << layer) != 0;
            // When the camera already draws the source normally, the copy is not needed outside
            // uma mode; otherwise the copy goes on the source's layer if that layer is visible,
            // else on layer 0, and only if the camera draws layer 0.
            if (layerVisible && Source.shadowCastingMode != ShadowCastingMode.ShadowsOnly && !uma) return;
            int copyLayer = layerVisible ? layer : 0;
            if ((camera.cullingMask & 1 << copyLayer) == 0) return;
            copy.gameObject.layer = copyLayer;
            // Poses are synced before the mesh checks below, so a mesh swap can still return after
            // syncing, with the copy left disabled.
            viewPose.Sync(renderPass);
            if (copySkin)
            {
                if (!sourceSkin || sourceSkin.sharedMesh != mesh) return;
                rootBonePose?.Sync(renderPass);
                foreach (PoseTransform pose in bonePoses)
                    pose?.Sync(renderPass);
                // Weights are copied by index, which relies on both renderers sharing the mesh
                // checked just above.
                for (int shape = 0, count = mesh.blendShapeCount; shape < count; shape++)
                    copySkin.SetBlendShapeWeight(shape, sourceSkin.GetBlendShapeWeight(shape));
            }
            else if (!sourceFilter || sourceFilter.sharedMesh != mesh)
                return;
            materials.Copy(Source, copy, currentMaterials, ref hasPropertyBlocks);
            // Past the earlier return, this is reached only in uma mode. A source that casts
            // shadows becomes shadow-only, so its shadow stays while the copy draws the body; a
            // source with shadows off is forced off. The old values are saved for Hide.
            if (layerVisible && Source.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
            {
                previousShadows = Source.shadowCastingMode;
                previousForceRenderingOff = Source.forceRenderingOff;
                savedVisibility = true;
                if (previousShadows == ShadowCastingMode.Off)
                    Source.forceRenderingOff = true;
                else
                    Source.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
            copy.enabled = true;
        }

        public void Hide()
        {
            if (copy)
                copy.enabled = false;
            if (savedVisibility && Source)
            {
                Source.shadowCastingMode = previousShadows;
                Source.forceRenderingOff = previousForceRenderingOff;
            }
            savedVisibility = false;
        }

        /// <summary>
        /// Restores the source through Hide before destroying the copy's GameObject, which also
        /// holds the copy renderer, and the head mask, which sits under the pose rig instead.
        /// </summary>
        public void Dispose()
        {
            Hide();
            if (copy)
                UnityEngine.Object.Destroy(copy.gameObject);
            if (headMask)
                UnityEngine.Object.Destroy(headMask.gameObject);
        }
    }

    /// <summary>
    /// Mirrors a renderer's shared materials and property blocks onto another renderer, reusing one
    /// scratch list and one block on every call.
    /// </summary>
    internal sealed class MaterialPropertyBlockCache
    {
        readonly List<Material> scratch = new List<Material>();
        MaterialPropertyBlock block;
        public void Copy(Renderer source, Renderer target, List<Material> current,
            ref bool hasPropertyBlocks)
        {
            scratch.Clear();
            source.GetSharedMaterials(scratch);
            // current holds what the target last received, so materials are reassigned only when
            // the count, or the reference in any slot, has changed.
            bool changed = scratch.Count != current.Count;
            for (int material = 0; !changed && material < scratch.Count; material++)
                changed = scratch[material] != current[material];
            if (changed)
            {
                target.SetSharedMaterials(scratch);
                current.Clear();
                current.AddRange(scratch);
            }

            bool hasPropertyBlock = source.HasPropertyBlock();
            // Blocks are copied while the source has any, and once more on the first call after it
            // loses them; an empty block is set as null, which clears the target's old block.
            if (hasPropertyBlock || hasPropertyBlocks)
            {
                block ??= new MaterialPropertyBlock();
                source.GetPropertyBlock(block);
                target.SetPropertyBlock(block.isEmpty ? null : block);

                // Per-material blocks are copied for every slot, using the material count just
                // synced.
                for (int material = 0; material < current.Count; material++)
                {
                    source.GetPropertyBlock(block, material);
                    target.SetPropertyBlock(block.isEmpty ? null : block, material);
                }
            }
            hasPropertyBlocks = hasPropertyBlock;
        }
    }

    /// <summary>
    /// Collision helpers for moving the first-person camera.
    /// </summary>
    internal sealed class FirstPersonCameraMotion
    {
        /// <summary>
        /// The private animator field is read through reflection; if it is not found, GetAnimator
        /// always returns null.
        /// </summary>
        readonly FieldInfo visualsAnimator = AccessTools.Field(typeof(PlayerAvatarVisuals), "animator");
        /// <summary>
        /// Uses the vision-obstruction mask from SemiFunc.LayerMaskGetVisionObstruct with the
        /// Player layer removed, so the player's own colliders never block the camera.
        /// </summary>
        readonly int obstructionMask = (int)SemiFunc.LayerMaskGetVisionObstruct()
            & ~LayerMask.GetMask("Player");

        public Animator GetAnimator(PlayerAvatarVisuals visuals)
        {
            var animator = visualsAnimator?.GetValue(visuals) as Animator;
            // Returns only an animator that is active, initialized and has at least one layer,
            // since layer 0 is queried later.
            return animator && animator.isActiveAndEnabled
                && animator.isInitialized && animator.layerCount > 0
                ? animator
                : null;
        }

        public bool IsClear(Camera camera, Vector3 displacement)
        {
            return !Cast(camera, displacement, out _);
        }

        public Vector3 ClampDisplacement(Camera camera, Vector3 displacement)
        {
            if (!Cast(camera, displacement, out RaycastHit obstruction))
                return displacement;
            // Stops 0.01 short of the hit, never going below zero: a 0.5 move blocked at 0.3
            // becomes 0.29 along the same direction.
            return displacement.normalized * Mathf.Max(0f, obstruction.distance - 0.01f);
        }

        bool Cast(Camera camera, Vector3 displacement, out RaycastHit obstruction)
        {
            obstruction = default;
            // A move shorter than 0.0001 counts as clear, which also keeps a zero vector from
            // being normalized.
            if (displacement.sqrMagnitude < 1e-8f)
                return false;
            // Casts a sphere of radius 0.04 from the camera along the full move, ignoring
            // triggers.
            return Physics.SphereCast(camera.transform.position, 0.04f,
                displacement.normalized, out obstruction, displacement.magnitude,
                obstructionMask, QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// Sets the crouch camera height from the animator's current stand or crouch state.
    /// </summary>
    internal sealed class CrouchCameraSync
    {
        /// <summary>
        /// Available is false when the private Lerp field cannot be found.
        /// </summary>
        readonly FieldInfo cameraLerp = AccessTools.Field(typeof(CameraCrouchPosition), "Lerp");
        readonly int stand = Animator.StringToHash("Stand");
        readonly int standMove = Animator.StringToHash("Stand Move");
        readonly int standTurn = Animator.StringToHash("Stand Turn");
        readonly int sprint = Animator.StringToHash("Sprint");
        readonly int specialIdle = Animator.StringToHash("SpecialIdle");
        readonly int crouch = Animator.StringToHash("Crouch");
        readonly int crouchMove = Animator.StringToHash("Crouch Move");
        readonly int crouchTurn = Animator.StringToHash("Crouch Turn");
        readonly int standToCrouch = Animator.StringToHash("Stand to Crouch");
        readonly int crouchToStand = Animator.StringToHash("Crouch to Stand");

        public bool Available => cameraLerp != null;

        public bool IsFullyStanding(CameraCrouchPosition camera, Animator animator)
        {
            // Fully standing means the crouch camera is not active, its Lerp (when readable) is at
            // most 0.01, and the animator is either missing or gives an amount of at most 0.01; an
            // animator in an unknown state counts as not standing.
            if (camera.Active || (Available && (float)cameraLerp.GetValue(camera) > 0.01f))
                return false;
            return !animator || (TryGetAmount(animator, out float amount) && amount <= 0.01f);
        }

        public bool Apply(FirstPersonCameraMotion motion, Camera camera,
            PlayerAvatar avatar, Animator animator)
        {
            PlayerController controller = PlayerController.instance;
            CameraCrouchPosition cameraPosition = CameraCrouchPosition.instance;
            CameraCrawlPosition crawlPosition = CameraCrawlPosition.instance;
            // Skips crawling, sliding, an active crawl camera, an overridden local camera, and a
            // crouch component that is missing, inactive or has no curve.
            if (!camera || !controller || controller.Crawling || controller.Sliding
                || (crawlPosition && crawlPosition.Active)
                || !avatar.localCamera || avatar.localCamera.GetOverrideActive()
                || !cameraPosition || !cameraPosition.isActiveAndEnabled
                || cameraPosition.AnimationCurve == null)
                return false;

            Transform bone = cameraPosition.transform;
            // The camera must sit under the crouch bone, since moving that bone is what moves the
            // camera.
            if (!camera.transform.IsChildOf(bone))
                return false;
            if (!TryGetAmount(animator, out float amount))
                return false;
            Vector3 local = bone.localPosition;
            // The target height is the curve at amount times Position. If the curve gives 0.5 and
            // Position is -0.6, targetY is -0.3; with local.y at -0.1, the displacement is -0.2.
            float targetY = cameraPosition.AnimationCurve.Evaluate(amount) * cameraPosition.Position;
            float displacement = targetY - local.y;
            if (Mathf.Abs(displacement) < 0.0001f)
                return false;
            Transform parent = bone.parent;
            Vector3 worldDisplacement = Vector3.up * displacement;
            // The parent's TransformVector applies its rotation and scale, so the clearance check
            // uses the real world-space move.
            if (parent)
                worldDisplacement = parent.TransformVector(worldDisplacement);
            // A blocked move is skipped entirely, not clamped, and Apply reports false.
            if (!motion.IsClear(camera, worldDisplacement))
                return false;

            local.y = targetY;
            bone.localPosition = local;
            // Writes the amount into Lerp so the component's own state matches the height just
            // set.
            cameraLerp.SetValue(cameraPosition, amount);
            return true;
        }

        /// <summary>
        /// The amount runs from 0 (standing) to 1 (crouched). During a transition it blends the
        /// current and next states by the transition's normalized time: Stand (0) to Crouch (1) at
        /// 0.25 gives 0.25. It fails if either state is not recognised.
        /// </summary>
        public bool TryGetAmount(Animator animator, out float amount)
        {
            amount = 0f;
            if (!animator || !TryGetAmount(animator.GetCurrentAnimatorStateInfo(0), out amount))
                return false;
            if (!animator.IsInTransition(0))
                return true;
            if (!TryGetAmount(animator.GetNextAnimatorStateInfo(0), out float next))
                return false;
            amount = Mathf.Lerp(amount, next, animator.GetAnimatorTransitionInfo(0).normalizedTime);
            return true;
        }

        bool TryGetAmount(AnimatorStateInfo state, out float amount)
        {
            int name = state.shortNameHash;
            amount = 0f;
            // In the transition clips, normalized time is clamped to 0..1 and rises for Stand to
            // Crouch but falls for Crouch to Stand, so Crouch to Stand at 0.3 gives 0.7.
            if (name == standToCrouch || name == crouchToStand)
            {
                float normalized = Mathf.Clamp01(state.normalizedTime);
                amount = name == standToCrouch ? normalized : 1f - normalized;
                return true;
            }
            if (name == crouch || name == crouchMove || name == crouchTurn)
            {
                amount = 1f;
                return true;
            }
            // The standing states keep an amount of 0 and succeed; any other state fails.
            return name == stand || name == standMove || name == standTurn
                || name == sprint || name == specialIdle;
        }
    }
}
