/*
 * Redirects the pitch clamp in CameraAim.Update to ClampPitch with a Harmony transpiler, so the
 * configured look-up and look-down limits replace the fixed -70 to 80 range while first person is
 * in use. The constructor installs the patch and only on success publishes itself in the static
 * active field that ClampPitch reads. If the instruction pattern is missing or appears twice the
 * transpiler throws, the patch is not applied and a warning is logged. Dispose clears active and
 * removes the patch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolteDor.FirstPersonBody;

// Replaces only the source's pitch clamp in CameraAim.Update.  Outside our
// gameplay eligibility check the default limits still apply.
internal sealed class CameraPitchLimits : IDisposable
{
    /// <summary>
    /// Static because ClampPitch runs inside the game's method with no instance; a later successful
    /// construction replaces it.
    /// </summary>
    private static CameraPitchLimits active;
    private readonly Plugin owner;
    private readonly ManualCameraSettings settings;
    private readonly Harmony harmony = new("com.soltedor.firstpersonbody.pitchlimits");

    public CameraPitchLimits(Plugin owner, ManualCameraSettings settings, ManualLogSource log)
    {
        this.owner = owner;
        this.settings = settings;
        try
        {
            var source = AccessTools.DeclaredMethod(typeof(CameraAim), "Update", Type.EmptyTypes);
            harmony.Patch(source,
                transpiler: new HarmonyMethod(typeof(CameraPitchLimits), nameof(ReplacePitchClamp)));
            active = this;
        }
        catch (Exception e)
        {
            log.LogWarning("Camera pitch limits could not be enabled: " + e.Message);
        }
    }

    private static IEnumerable<CodeInstruction> ReplacePitchClamp(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        // The three-float overload, the one the game's call uses.
        var clamp = typeof(Mathf).GetMethod(nameof(Mathf.Clamp), new[] { typeof(float), typeof(float), typeof(float) });
        var aimVertical = typeof(CameraAim).GetField("aimVertical",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        int found = -1;

        // Only the literal -70..+80 clamp written back to aimVertical is the
        // source's pitch clamp.
        for (int i = 3; i < code.Count - 1; i++)
        {
            // The loop starts at 3 and stops one short of the end, so the three loads before the
            // call and the store after it are always in range. The pattern is: load aimVertical,
            // push -70 and 80, call Clamp, store aimVertical.
            if (code[i].opcode != OpCodes.Call || !Equals(code[i].operand, clamp) ||
                code[i - 3].opcode != OpCodes.Ldfld || !Equals(code[i - 3].operand, aimVertical) ||
                code[i - 2].opcode != OpCodes.Ldc_R4 || !Equals(code[i - 2].operand, -70f) ||
                code[i - 1].opcode != OpCodes.Ldc_R4 || !Equals(code[i - 1].operand, 80f) ||
                code[i + 1].opcode != OpCodes.Stfld || !Equals(code[i + 1].operand, aimVertical))
                continue;
            // A second match is ambiguous, so the whole patch is refused.
            if (found >= 0)
                throw new InvalidOperationException("Multiple matching CameraAim pitch clamps.");
            found = i;
        }
        if (found < 0)
            throw new InvalidOperationException("The player's pitch clamp was not found in CameraAim.Update.");

        // ClampPitch takes the same three floats and returns a float, so only the call target
        // changes and the stack stays balanced.
        code[found].operand = typeof(CameraPitchLimits).GetMethod(nameof(ClampPitch),
            BindingFlags.Static | BindingFlags.NonPublic);
        return code;
    }

    private static float ClampPitch(float pitch, float defaultMin, float defaultMax)
    {
        var current = active;
        if (current != null)
        {
            // Negative pitch is up, so the up limit is negated: 70 becomes a minimum of -70.
            float min = -current.settings.LookUpLimit;
            float max = current.settings.LookDownLimit;
            // When both limits equal the built-in -70 and 80 the result is the same either way, so
            // the checks are skipped. Example: with the defaults 70 and 89, max differs, so a
            // pitch of 85 stays 85 instead of becoming 80.
            if (min != defaultMin || max != defaultMax)
            {
                var avatar = PlayerAvatar.instance;
                if (current.owner.isActiveAndEnabled && current.owner.CanUseFirstPerson(avatar) &&
                    Plugin.HasLocalCamera(avatar))
                    return Mathf.Clamp(pitch, min, max);
            }
        }
        // Used when no instance is active, the plugin is disabled, or first person does not apply
        // to the local player.
        return Mathf.Clamp(pitch, defaultMin, defaultMax);
    }

    public void Dispose()
    {
        // Clears active only if it still points here, so a newer instance stays registered.
        if (active == this)
            active = null;
        harmony.UnpatchAll(harmony.Id);
    }
}
