/*
 * Builds a hidden copy of a model's transform hierarchy that renderers can draw from, shifted as a
 * whole by moving one root. Copies are created lazily, parents first, and each copy pulls its
 * source's local transform at most once per render pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SolteDor.FirstPersonBody
{
    /// <summary>
    /// Owns the hidden rig root; destroying it in Dispose also destroys every copied transform
    /// beneath it.
    /// </summary>
    internal sealed class BodyPose : IDisposable
    {
        private readonly GameObject root;
        private readonly Dictionary<Transform, PoseTransform> transforms = new Dictionary<Transform, PoseTransform>();
        /// <summary>
        /// Starts at 0 and BeginRender increments it before any sync, so the first pass is 1 and
        /// never equals a copy's initial lastRenderPass.
        /// </summary>
        public int RenderPass { get; private set; }

        public BodyPose()
        {
            root = new GameObject("MEM FirstPersonBody UmamusumeSemibots Rig");
            root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(root);
        }

        /// <summary>
        /// Returns the copy for source, creating its ancestors first so copies keep the source
        /// hierarchy; the top ancestor is parented to the rig root. Null in, null out.
        /// </summary>
        public PoseTransform Get(Transform source)
        {
            if (!source)
            {
                return null;
            }
            PoseTransform transform;
            if (transforms.TryGetValue(source, out transform))
            {
                return transform;
            }
            PoseTransform parent = Get(source.parent);
            GameObject copy = new GameObject(source.name);
            copy.hideFlags = HideFlags.HideAndDontSave;
            copy.transform.SetParent(parent == null ? root.transform : parent.Target, false);
            transform = new PoseTransform(source, copy.transform, parent);
            transforms.Add(source, transform);
            return transform;
        }

        public void BeginRender(Vector3 offset)
        {
            root.transform.position = offset;
            ++RenderPass;
        }

        /// <summary>
        /// Returns a horizontal shift that cancels the body's sideways offset from the camera.
        /// Example: right (1,0,0) and cameraToBody (0.2,-1,0.5) give distance -0.2/1 = -0.2, so the
        /// shift is (-0.2,0,0); a sideways offset of 0.5 is clamped to -0.3.
        /// </summary>
        internal static Vector3 CenterOffset(Vector3 cameraRight, Vector3 cameraToBody)
        {
            // A camera right axis that is nearly vertical (horizontal length under 0.1) has no
            // usable sideways direction, so no shift is applied.
            Vector3 lateral = new Vector3(cameraRight.x, 0f, cameraRight.z);
            if (lateral.sqrMagnitude < 0.01f)
            {
                return Vector3.zero;
            }
            lateral.Normalize();
            // Dividing by the dot with lateral converts a distance along the tilted right axis
            // into a distance along its flattened form.
            float distance = -Vector3.Dot(cameraRight, cameraToBody) / Vector3.Dot(cameraRight, lateral);
            return lateral * Mathf.Clamp(distance, -0.3f, 0.3f);
        }

        public void Dispose()
        {
            transforms.Clear();
            if (root)
            {
                UnityEngine.Object.Destroy(root);
            }
        }
    }

    internal sealed class PoseTransform
    {
        private readonly Transform source;
        private readonly PoseTransform parent;
        private int lastRenderPass;
        public Transform Target { get; private set; }

        public PoseTransform(Transform source, Transform target, PoseTransform parent)
        {
            this.source = source;
            Target = target;
            this.parent = parent;
        }

        /// <summary>
        /// Syncs parents before the copy itself within a pass, copying local position, rotation and
        /// scale, and stops once the source is destroyed.
        /// </summary>
        public void Sync(int renderPass)
        {
            // A copy already synced in this pass returns at once, so shared ancestors are not
            // copied again for each child.
            if (lastRenderPass == renderPass || !source)
            {
                return;
            }
            lastRenderPass = renderPass;
            if (parent != null)
            {
                parent.Sync(renderPass);
            }
            Target.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
            Target.localScale = source.localScale;
        }
    }
}
