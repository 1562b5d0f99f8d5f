/*
 * Checks that in first person the stock flashlight mesh is hidden from both cameras and replaced
 * on the main camera by a named copy at the stock follow point. The halo is disabled and moved
 * with the copy. Pressing Home brings back the original mesh and re-enables the same halo object.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public sealed class FlashlightTests : SceneTest
{
    /// <summary>
    /// This name lacks SceneTest's CopyPrefix, so Copies never lists this copy and the tests look
    /// it up by its full name.
    /// </summary>
    private const string CopyName = "MEM FirstPersonBody UmamusumeSemibots Flashlight";

    [Fact]
    public void Flashlight_copy_is_drawn_at_the_stock_follow_point_with_its_halo_until_first_person_stops()
    {
        Load();
        Behaviour halo = Scene.Flashlight.halo;
        Transform follow = Scene.Flashlight.FollowTransformClient, mesh = Scene.Flashlight.mesh.transform;

        Scene.Frames();

        Vector3 copy = Scene.MainCamera.drawn.Find(r => r.name == CopyName).transform.position;
        // The copy sits at the follow point plus the mesh's offset from the flashlight root.
        AssertNear(follow.position + mesh.position - Scene.Flashlight.transform.position, copy);
        Assert.DoesNotContain(Scene.Flashlight.mesh, Scene.MainCamera.drawn);
        Assert.DoesNotContain(Scene.Flashlight.mesh, Scene.OtherCamera.drawn);
        Assert.False(halo.enabled);
        AssertNear(copy + halo.transform.position - mesh.position, Scene.Flashlight.halo.transform.position);

        Press(Key.Home);

        Assert.Contains(Scene.Flashlight.mesh, Scene.MainCamera.drawn);
        Assert.DoesNotContain(Scene.MainCamera.drawn, r => r.name == CopyName);
        Assert.Same(halo, Scene.Flashlight.halo);
        Assert.True(halo.enabled);
    }
}
