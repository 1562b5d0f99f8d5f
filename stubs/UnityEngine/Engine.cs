/*
 * Stand-in for the Unity engine's player loop, cameras, IMGUI, physics queries and logging
 * (UnityEngine.CoreModule, IMGUIModule, PhysicsModule). Nothing is drawn: EngineLoop.RunFrame runs
 * one frame for the host (Update, LateUpdate, each camera's pre-cull, the list of renderers it
 * would draw, post-render, then OnGUI) and keeps what was drawn where the host can read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's entry: runs frames and, on quitting, destroys every object.</summary>
    public static class EngineLoop
    {
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledTime += Time.deltaTime;
            List<MonoBehaviour> behaviours = GameObject.All.SelectMany(o => o.Components<MonoBehaviour>())
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            Send(behaviours, "Update");
            Send(behaviours, "LateUpdate");
            foreach (Camera camera in All<Camera>())
            {
                if (!camera.isActiveAndEnabled)
                {
                    continue;
                }
                Camera.onPreCull?.Invoke(camera);
                camera.drawn.Clear();
                camera.drawn.AddRange(All<Renderer>().Where(r => r.enabled && r.gameObject.activeInHierarchy
                    && !r.forceRenderingOff && r.shadowCastingMode != Rendering.ShadowCastingMode.ShadowsOnly
                    && (camera.cullingMask & 1 << r.gameObject.layer) != 0));
                Camera.onPostRender?.Invoke(camera);
            }
            GUI.drawn.Clear();
            Send(behaviours, "OnGUI");
        }

        public static void Quit()
        {
            foreach (GameObject root in GameObject.All.Where(o => !o.transform.parent).ToList())
            {
                Object.Destroy(root);
            }
        }

        internal static List<T> All<T>() => GameObject.All.SelectMany(o => o.Components<T>()).ToList();

        private static void Send(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour && behaviour.isActiveAndEnabled)
                {
                    behaviour.Send(message);
                }
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// A fixed sixtieth of a second every frame; Unity measures how long the last frame really
        /// took, so its value varies.
        /// </summary>
        public static float deltaTime => 1f / 60f;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, while Unity reports the current window or
        /// display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        /// <summary>The renderers this camera drew in the last frame (the host reads it).</summary>
        public readonly List<Renderer> drawn = new List<Renderer>();

        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;

        public Ray ViewportPointToRay(Vector3 position)
        {
            float height = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * 2f;
            Vector3 direction = new Vector3((position.x - 0.5f) * height * Screen.width / Screen.height,
                (position.y - 0.5f) * height, 1f);
            return new Ray(transform.position, transform.rotation * direction);
        }
    }

    public static class GUI
    {
        /// <summary>The text of every box drawn in the last frame (the host reads it).</summary>
        public static readonly List<string> drawn = new List<string>();

        /// <summary>
        /// Only the text is recorded and the position is ignored; Unity draws the box in that
        /// rectangle.
        /// </summary>
        public static void Box(Rect position, string text) => drawn.Add(text);
    }

    public sealed class Event
    {
        public static Event current { get; } = new Event();
        /// <summary>
        /// Always Repaint here; Unity also sends Layout and input events, each with its own OnGUI
        /// call.
        /// </summary>
        public EventType type => EventType.Repaint;
    }

    public enum EventType
    {
        Repaint
    }

    public static class Debug
    {
        /// <summary>
        /// Writes a prefixed line to standard output instead of to the Unity console and log.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player" };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Sum(l => 1 << l);
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public float distance;
    }

    public sealed class BoxCollider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Sweeps the sphere as a ray against the box grown by the radius (corners stay square).
        /// A box the sphere starts in is not hit, as in the engine.
        /// </summary>
        internal bool Cast(Vector3 origin, float radius, Vector3 direction, out float distance)
        {
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 start = inverse * (origin - transform.TransformPoint(center)), along = inverse * direction;
            Vector3 half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float extent = MathF.Abs(half[axis]) + radius;
                if (MathF.Abs(along[axis]) < 1e-8f)
                {
                    if (MathF.Abs(start[axis]) > extent)
                    {
                        enter = float.PositiveInfinity;
                    }
                    continue;
                }
                float near = (-extent - start[axis]) / along[axis], far = (extent - start[axis]) / along[axis];
                enter = MathF.Max(enter, MathF.Min(near, far));
                exit = MathF.Min(exit, MathF.Max(near, far));
            }
            distance = enter;
            return enter >= 0f && enter <= exit;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Only BoxColliders are tested, and the hit holds nothing but the distance; Unity tests
        /// every collider type and also fills in the point, normal and collider.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit { distance = float.PositiveInfinity };
            foreach (BoxCollider box in EngineLoop.All<BoxCollider>())
            {
                if (box.enabled && box.gameObject.activeInHierarchy && (layerMask & 1 << box.gameObject.layer) != 0
                    && !(box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    && box.Cast(origin, radius, direction.normalized, out float distance)
                    && distance <= maxDistance && distance < hitInfo.distance)
                {
                    hitInfo.distance = distance;
                }
            }
            return hitInfo.distance <= maxDistance;
        }
    }
}
