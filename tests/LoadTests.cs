/*
 * Checks plugin startup and teardown. Loading writes the config file with its defaults, adds one
 * transpiler each to CameraAim.Update and PhysGrabber.RayCheck, points the Camera.onPreCull and
 * onPostRender delegates at the plugin, and logs that it is ready. Destroying the plugin clears
 * both delegates and removes both transpilers.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

public sealed class LoadTests : SceneTest
{
    /// <summary>
    /// AccessTools.Method resolves these methods by name, including non-public ones, so
    /// Harmony.GetPatchInfo can list the transpilers on them.
    /// </summary>
    private static readonly System.Reflection.MethodBase AimUpdate = AccessTools.Method(typeof(CameraAim), "Update");
    private static readonly System.Reflection.MethodBase RayCheck = AccessTools.Method(typeof(PhysGrabber), "RayCheck");

    [Fact]
    public void Awake_binds_the_config_patches_the_game_and_hooks_the_cameras()
    {
        Load();

        string config = File.ReadAllText(LocalPlayerScene.ConfigPath);
        foreach (string line in new[]
        {
            "[General]", "Enabled = true", "[Camera]", "HorizontalOffsetCm = 0", "VerticalOffsetCm = 5",
            "DepthOffsetCm = -23", "LookUpLimitDeg = 70", "LookDownLimitDeg = 89", "EnableKeyboardAdjustment = true",
            "AdjustmentToggleKey = F8", "FollowHeadHorizontally = true", "AdaptToModelHeight = true",
            "HeightReference = 1.22639108,-0.02854538,0.196440041"
        })
        {
            // The trailing newline makes each entry match a whole value, so "DepthOffsetCm = -23"
            // cannot match a longer number.
            Assert.Contains(line + "\n", config);
        }
        Assert.Single(Harmony.GetPatchInfo(AimUpdate).Transpilers);
        Assert.Single(Harmony.GetPatchInfo(RayCheck).Transpilers);
        Assert.DoesNotContain("could not be enabled", Log.ToString());
        // Delegate.Target gives the object of the last handler in the invocation list, which is
        // expected to be the plugin.
        Assert.Equal(Scene.Plugin, Camera.onPreCull.Target);
        Assert.Equal(Scene.Plugin, Camera.onPostRender.Target);
        Assert.Contains("First-person body renderer ready.", Log.ToString());
    }

    [Fact]
    public void Destroying_the_plugin_unhooks_the_cameras_and_removes_the_patches()
    {
        Load();

        Object.Destroy(Scene.Plugin);

        // A null event field means that every handler was removed, not just the plugin's own.
        Assert.Null(Camera.onPreCull);
        Assert.Null(Camera.onPostRender);
        Assert.Empty(Harmony.GetPatchInfo(AimUpdate).Transpilers);
        Assert.Empty(Harmony.GetPatchInfo(RayCheck).Transpilers);
    }
}
