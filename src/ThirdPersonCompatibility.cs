/*
 * A Harmony prefix and finalizer around the method that hides the cached model. BeforeHide nulls
 * the cached fields when they hold the model this plugin shows for the local player, so the method
 * finds nothing to hide; AfterHide runs afterwards even if the method throws, and restores the
 * fields from __state.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SolteDor.FirstPersonBody;

// Around the source's model hide, the shown first-person model and its forced
// renderers are taken out of the cached references and put back afterwards,
// with those renderers casting shadows only.
internal static class ThirdPersonCompatibility
{
    /// <summary>
    /// While null, BeforeHide leaves the fields alone.
    /// </summary>
    internal static Plugin Owner;

    /// <summary>
    /// Carries the references from prefix to finalizer; an empty Handoff means nothing was taken.
    /// </summary>
    internal struct Handoff { public GameObject Model; public Renderer[] Renderers; }

    internal static void BeforeHide(ref GameObject ____cachedModelInstance,
        ref Renderer[] ____cachedForcedRenderers, out Handoff __state)
    {
        __state = new Handoff();
        // An inactive model is left to the method, and only the model this plugin returns for the
        // local player is taken.
        if (!Owner || !____cachedModelInstance || !____cachedModelInstance.activeSelf)
            return;
        var avatar = PlayerAvatar.instance;
        if (!Owner.CanShowBody(avatar) || Owner.GetUmaModel(avatar) != ____cachedModelInstance)
            return;

        __state.Model = ____cachedModelInstance;
        __state.Renderers = ____cachedForcedRenderers;
        ____cachedModelInstance = null;
        ____cachedForcedRenderers = null;
    }

    internal static System.Exception AfterHide(System.Exception __exception,
        ref GameObject ____cachedModelInstance, ref Renderer[] ____cachedForcedRenderers,
        Handoff __state)
    {
        if (!__state.Model)
            return __exception;
        ____cachedModelInstance = __state.Model;
        ____cachedForcedRenderers = __state.Renderers;
        if (__state.Renderers != null)
            foreach (var renderer in __state.Renderers)
                if (renderer)
                    renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        // Returning the exception it was given leaves the method's outcome as it was.
        return __exception;
    }
}
