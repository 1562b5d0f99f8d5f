/*
 * Stand-in for the soft-dependency plug-in whose GUID is Plugin.ThirdPersonId, in first-person
 * view: each frame it caches the local model and its renderers, forces them on as it does to show
 * the model in third person, and hides them again with HideForcedLocalModel.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UmamusumeSemiBots;
using UnityEngine;
using UnityEngine.Rendering;

namespace ThirdPerson
{
    [BepInPlugin("com.reponativemods.thirdperson", "Third-person plug-in stand-in", "1.0.0")]
    public sealed class ThirdPersonPlugin : BaseUnityPlugin
    {
        private readonly List<Renderer> renderers = new List<Renderer>();
        private GameObject _cachedModelInstance;
        private Renderer[] _cachedForcedRenderers;

        private void LateUpdate()
        {
            ModdedModelPlayerAvatar avatar = PlayerAvatar.instance ? PlayerAvatar.instance.GetComponent<ModdedModelPlayerAvatar>() : null;
            if (!_cachedModelInstance && avatar && avatar.currentModelInstance)
            {
                _cachedModelInstance = avatar.currentModelInstance;
                _cachedModelInstance.GetComponentsInChildren(true, renderers);
                _cachedForcedRenderers = renderers.ToArray();
            }
            foreach (Renderer renderer in _cachedForcedRenderers ?? new Renderer[0])
            {
                renderer.forceRenderingOff = false;
                renderer.shadowCastingMode = ShadowCastingMode.On;
            }
            HideForcedLocalModel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideForcedLocalModel()
        {
            if (!_cachedModelInstance || _cachedForcedRenderers == null)
            {
                return;
            }
            foreach (Renderer renderer in _cachedForcedRenderers)
            {
                renderer.forceRenderingOff = true;
            }
        }
    }
}
