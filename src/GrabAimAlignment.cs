/*
 * Makes PhysGrabber.RayCheck aim from a transform that copies the real camera's view. Capture,
 * given the rendering camera, records its position, the direction through the screen centre, the
 * local camera it belongs to and the frame number. A Harmony transpiler swaps RayCheck's single
 * GetOverrideTransform call for GetGrabView, which returns the captured transform only while it is
 * fresh and the local player is in first person, and otherwise makes the original call. The static
 * active field links the patched code to the instance; Dispose clears it, unpatches and destroys
 * the transform.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolteDor.FirstPersonBody;

// Inside PhysGrabber.RayCheck only, the grabber aims from the view captured
// from the real camera in the latest frame instead of the override transform.
internal sealed class GrabAimAlignment : IDisposable
{
    private static readonly Vector3 ScreenCenter = new(0.5f, 0.5f, 0f);
    private static GrabAimAlignment active;
    private readonly Plugin owner;
    private readonly Harmony harmony = new("com.soltedor.firstpersonbody.grab-aim");
    private Transform aimView;
    private PlayerLocalCamera capturedCamera;
    /// <summary>
    /// Frame of the last Capture, which GetGrabView uses to judge freshness.
    /// </summary>
    private int capturedFrame = -1;

    public GrabAimAlignment(Plugin owner, ManualLogSource log)
    {
        this.owner = owner;
        try
        {
            var source = AccessTools.DeclaredMethod(typeof(PhysGrabber), "RayCheck", new[] { typeof(bool) });
            harmony.Patch(source,
                transpiler: new HarmonyMethod(typeof(GrabAimAlignment), nameof(ReplaceGrabView)));
            active = this;
        }
        catch (Exception e)
        {
            log.LogWarning("First-person grab aim could not be enabled: " + e.Message);
        }
    }

    public void Capture(Camera camera, PlayerAvatar avatar)
    {
        // Only the registered instance captures, and only when the avatar has a local camera.
        if (active != this || !Plugin.HasLocalCamera(avatar))
            return;
        if (!aimView)
        {
            var view = new GameObject("MEM FirstPersonBody UmamusumeSemibots Grab Aim");
            view.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(view);
            aimView = view.transform;
        }

        var source = camera.transform;
        // The ray through viewport point (0.5, 0.5) gives the forward axis, while the camera's own
        // up is kept as up.
        Ray ray = camera.ViewportPointToRay(ScreenCenter);
        aimView.SetPositionAndRotation(source.position, Quaternion.LookRotation(ray.direction, source.up));
        capturedCamera = avatar.localCamera;
        capturedFrame = Time.frameCount;
    }

    private static IEnumerable<CodeInstruction> ReplaceGrabView(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var cameraMethod = typeof(PlayerLocalCamera).GetMethod(nameof(PlayerLocalCamera.GetOverrideTransform),
            Type.EmptyTypes);
        int found = -1;
        for (int i = 0; i < code.Count; i++)
        {
            var instruction = code[i];
            if (instruction.opcode != OpCodes.Callvirt || !Equals(instruction.operand, cameraMethod))
                continue;
            if (found >= 0)
                throw new InvalidOperationException("Multiple camera calls in PhysGrabber.RayCheck.");
            found = i;
        }
        if (found < 0)
            throw new InvalidOperationException("The grab camera call was not found in PhysGrabber.RayCheck.");

        // The static replacement takes the PlayerLocalCamera already on the stack as its argument,
        // so the virtual call becomes a plain call.
        code[found].opcode = OpCodes.Call;
        code[found].operand = typeof(GrabAimAlignment).GetMethod(nameof(GetGrabView),
            BindingFlags.Static | BindingFlags.NonPublic);
        return code;
    }

    private static Transform GetGrabView(PlayerLocalCamera localCamera)
    {
        var current = active;
        // Serves only the camera recorded by Capture.
        if (current != null && current.aimView && localCamera == current.capturedCamera)
        {
            int age = Time.frameCount - current.capturedFrame;
            var localPlayer = PlayerAvatar.instance;
            // An age of 0 or 1 means captured this frame or the one before. Example: captured at
            // frame 100, a RayCheck at 101 uses it and one at 102 falls back.
            if (age >= 0 && age <= 1 && localPlayer && localPlayer.localCamera == localCamera &&
                current.owner.isActiveAndEnabled && current.owner.CanUseFirstPerson(localPlayer) &&
                Plugin.HasLocalCamera(localPlayer))
                return current.aimView;
        }
        // The same call the patch replaced, so behaviour is unchanged whenever the checks fail.
        return localCamera.GetOverrideTransform();
    }

    public void Dispose()
    {
        if (active == this)
            active = null;
        harmony.UnpatchAll(harmony.Id);
        // Destroyed here because it was marked to survive scene loads.
        if (aimView)
            UnityEngine.Object.Destroy(aimView.gameObject);
    }
}
