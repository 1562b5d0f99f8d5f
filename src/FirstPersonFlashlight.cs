/*
 * Hides the game's flashlight mesh and draws a copy either at the palm or carried along with the
 * stock follow point, moving the halo with it through FlashlightHalo. Each frame Prepare checks
 * the flashlight and mesh, works out the copy's pose without the body offset and forces the
 * original off; Show then adds the offset and enables the copy. The replacing flag links the two
 * steps, so Show does nothing unless Prepare got as far as hiding the original. RestoreOriginal
 * gives rendering back to the original mesh and halo, and Dispose also destroys the copies.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolteDor.FirstPersonBody;

// Draws a copy of the flashlight mesh near the shown model's palm, or at the
// stock follow point, while the original mesh is kept from rendering.
internal sealed class FirstPersonFlashlight : System.IDisposable
{
    private MeshRenderer original;
    private MeshFilter originalFilter;
    private MeshRenderer copy;
    private MeshFilter copyFilter;
    private readonly List<Material> currentMaterials = new();
    private bool hadPropertyBlocks;
    private bool replacing;
    private Vector3 worldPosition;
    private readonly FlashlightHalo halo = new();

    public void Prepare(Camera camera, PlayerAvatar avatar, Vector3? palm, Vector3 palmSide,
        bool uma, MaterialPropertyBlockCache materials)
    {
        // Prefers the global controller but falls back to the avatar's own when the global one
        // belongs to another avatar.
        var flashlight = FlashlightController.Instance;
        if (!flashlight || flashlight.PlayerAvatar != avatar)
            flashlight = avatar.flashlightController;
        // Skips mirror clients and cameras whose culling mask leaves out layer 0.
        if (!flashlight || !flashlight.isActiveAndEnabled ||
            flashlight.PlayerAvatar != avatar || flashlight.mirrorClient ||
            (camera.cullingMask & 1) == 0)
            return;
        Transform stockFollow = flashlight.FollowTransformClient;
        // In the uma case a palm position is required; otherwise the stock follow point must be
        // active in the hierarchy.
        if (!uma && (!stockFollow || !stockFollow.gameObject.activeInHierarchy))
            return;
        if (uma && !palm.HasValue)
            return;

        MeshRenderer mesh = flashlight.mesh;
        // A mesh that is off, hidden, or casts shadows only has nothing visible to replace.
        if (!mesh || !mesh.enabled || !mesh.gameObject.activeInHierarchy ||
            mesh.forceRenderingOff || mesh.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
            return;
        // The filter lookup is cached and redone only when the mesh changes or the cached filter
        // is gone.
        if (original != mesh || !originalFilter)
        {
            original = mesh;
            originalFilter = mesh.GetComponent<MeshFilter>();
        }
        if (!originalFilter || !originalFilter.sharedMesh)
            return;
        if (!copy)
            CreateCopy();

        var transform = mesh.transform;
        Vector3 scale = transform.lossyScale;
        Quaternion rotation = transform.rotation;
        if (uma)
        {
            // The stored position leaves out the body offset, which Show adds.
            worldPosition = PositionAtPalm(palm.Value, palmSide, rotation, scale, originalFilter.sharedMesh.bounds);
        }
        else
        {
            var flashlightTransform = flashlight.transform;
            // delta turns the flashlight transform's frame into the follow point's frame, so the
            // mesh keeps its offset and turn relative to it: a mesh 0.1 m ahead of the flashlight
            // ends 0.1 m ahead of the follow point.
            Quaternion delta = stockFollow.rotation * Quaternion.Inverse(flashlightTransform.rotation);
            worldPosition = stockFollow.position + delta * (transform.position - flashlightTransform.position);
            rotation = delta * rotation;
        }
        copy.transform.rotation = rotation;
        // The copy has no parent, so the original's lossy scale can serve as its local scale.
        copy.transform.localScale = scale;
        copyFilter.sharedMesh = originalFilter.sharedMesh;
        copy.renderingLayerMask = mesh.renderingLayerMask;
        copy.receiveShadows = mesh.receiveShadows;
        materials.Copy(mesh, copy, currentMaterials, ref hadPropertyBlocks);

        // Set together with forcing the original off, so RestoreOriginal knows it must turn the
        // original back on.
        replacing = true;
        original.forceRenderingOff = true;
        halo.Prepare(flashlight, transform, worldPosition, rotation);
    }

    // Keep the bulb beyond the UMA's palm.  The grip origin stays in the hand
    // so the copy turns without parting from it.
    internal static Vector3 PositionAtPalm(Vector3 palm, Vector3 palmSide,
        Quaternion rotation, Vector3 scale, Bounds meshBounds)
    {
        // Grip point in mesh space: the bounds centre across, moved to 35% of the length from the
        // low z end. Example: z from 0 to 0.2 puts it at 0.07.
        Vector3 localGrip = meshBounds.center;
        localGrip.z = Mathf.Lerp(meshBounds.min.z, meshBounds.max.z, 0.35f);
        Vector3 extent = Vector3.Scale(meshBounds.extents, scale);
        // Radius across the body from the larger scaled side extent times 0.74; extents of 0.02
        // give 0.0148.
        float lateralRadius = Mathf.Max(Mathf.Abs(extent.x), Mathf.Abs(extent.y)) * 0.74f;
        // Pushed 0.004 further along palmSide; with that radius the point sits 0.0188 along
        // palmSide from the palm.
        Vector3 outside = palm + palmSide * (lateralRadius + 0.004f);
        // Subtracting the rotated, scaled grip puts the copy's grip on that point, so rotation
        // turns the copy about the grip.
        return outside - rotation * Vector3.Scale(localGrip, scale);
    }

    private void CreateCopy()
    {
        var go = new GameObject("MEM FirstPersonBody UmamusumeSemibots Flashlight");
        // Hidden from the hierarchy, not saved, and kept across scene loads; Dispose destroys it.
        go.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(go);
        copyFilter = go.AddComponent<MeshFilter>();
        copy = go.AddComponent<MeshRenderer>();
        // Starts disabled, and only Show turns it on.
        copy.enabled = false;
        copy.shadowCastingMode = ShadowCastingMode.Off;
        copy.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        // A new renderer has none of the earlier material state, so the material cache is reset.
        currentMaterials.Clear();
        hadPropertyBlocks = false;
    }

    public void Show(Vector3 bodyOffset)
    {
        // Needs a Prepare that reached the hide step and an original that is still enabled.
        if (!replacing || !original || !original.enabled || !copy)
            return;
        copy.transform.position = worldPosition + bodyOffset;
        copy.enabled = true;
        halo.Place(bodyOffset);
    }

    public void Hide()
    {
        // Leaves the original forced off; RestoreOriginal shows it again.
        if (copy)
            copy.enabled = false;
    }

    public void RestoreOriginal()
    {
        Hide();
        halo.RestoreOriginal();
        // Undoes forceRenderingOff only when this class set it.
        if (replacing && original)
            original.forceRenderingOff = false;
        replacing = false;
    }

    public void Dispose()
    {
        RestoreOriginal();
        halo.Dispose();
        if (copy)
            Object.Destroy(copy.gameObject);
    }
}

// Swaps the flashlight's halo for a copy placed at the mesh copy and hands the
// original back on restore.
internal sealed class FlashlightHalo : System.IDisposable
{
    /// <summary>
    /// The halo last swapped out; a different source causes the copy to be rebuilt.
    /// </summary>
    private Behaviour original;
    private Behaviour copy;
    /// <summary>
    /// Set only while the controller's halo field points at the copy, which RestoreOriginal checks.
    /// </summary>
    private FlashlightController controller;
    private Vector3 worldPosition;

    public void Prepare(FlashlightController flashlight, Transform stockMesh,
        Vector3 meshPosition, Quaternion meshRotation)
    {
        var source = flashlight.halo;
        // Only the built-in halo component is handled, matched by type name, and only while it is
        // active.
        if (!source || !source.isActiveAndEnabled ||
            source.GetType().FullName != "UnityEngine.Halo")
            return;
        // Runs only when the source changes; if building the copy fails, copy stays null and the
        // same source is not tried again.
        if (original != source)
        {
            DestroyCopy();
            original = source;
            CreateCopy(source);
        }
        if (!copy)
            return;

        var sourceTransform = source.transform;
        // The same frame change as for the mesh, so the halo keeps its offset from the stock mesh
        // relative to the copy's pose.
        Quaternion delta = meshRotation * Quaternion.Inverse(stockMesh.rotation);
        worldPosition = meshPosition + delta * (sourceTransform.position - stockMesh.position);
        copy.transform.SetPositionAndRotation(worldPosition, delta * sourceTransform.rotation);
        copy.gameObject.layer = source.gameObject.layer;
        copy.enabled = true;
        // The original is turned off and the controller is pointed at the copy, so code reading
        // the controller's halo field gets the copy.
        source.enabled = false;
        flashlight.halo = copy;
        controller = flashlight;
    }

    private void CreateCopy(Behaviour source)
    {
        var go = new GameObject("MEM FirstPersonBody UmamusumeSemibots Flashlight Halo");
        go.hideFlags = HideFlags.HideAndDontSave;
        // Kept inactive while the component is added and its properties are set, then activated.
        go.SetActive(false);
        try
        {
            var type = source.GetType();
            var component = (Behaviour)go.AddComponent(type);
            component.enabled = false;
            foreach (var name in new[] { "size", "color" })
            {
                // A missing property gives null here, and the exception that follows is handled
                // below.
                var property = type.GetProperty(name);
                property.SetValue(component, property.GetValue(source, null), null);
            }
            Object.DontDestroyOnLoad(go);
            go.SetActive(true);
            copy = component;
        }
        catch (System.Exception e)
        {
            // On any failure the half-built object is destroyed and copy stays null.
            Object.Destroy(go);
            Debug.LogWarning("MEM FirstPersonBody UmamusumeSemibots could not move the native flashlight halo: " + e.Message);
        }
    }

    public void Place(Vector3 bodyOffset)
    {
        if (controller && copy)
            copy.transform.position = worldPosition + bodyOffset;
    }

    public void RestoreOriginal()
    {
        // Hands the halo back only if the controller still holds the copy, with the original's
        // enabled state taken from the copy.
        if (controller && original && copy && controller.halo == copy)
        {
            original.enabled = copy.enabled;
            controller.halo = original;
        }
        // Cleared so Place does nothing until the next Prepare.
        controller = null;
        if (copy)
            copy.enabled = false;
    }

    private void DestroyCopy()
    {
        if (copy)
            Object.Destroy(copy.gameObject);
        copy = null;
    }

    public void Dispose()
    {
        RestoreOriginal();
        DestroyCopy();
    }
}
