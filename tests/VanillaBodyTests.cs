/*
 * Tests first person with the stock body. The main camera alone draws four headless body copies
 * centred on the camera. Nothing is drawn when the mod is disabled, the avatar is dead, disabled
 * or spectating, or the level is not generated. Leaving gameplay destroys the rig. A render that
 * throws pauses first-person rendering and gives the flashlight mesh back to the camera.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public sealed class VanillaBodyTests : SceneTest
{
    /// <summary>
    /// Climbs parents to the top of the copy's hierarchy, which is the rig root.
    /// </summary>
    private static Transform RigRoot(Renderer copy)
    {
        Transform root = copy.transform;
        while (root.parent)
        {
            root = root.parent;
        }
        return root;
    }

    [Fact]
    public void Main_camera_alone_draws_the_headless_body_centred_on_the_camera()
    {
        // With head following off, the camera does not move sideways with the shifted body top,
        // yet the top copy is still expected at the camera's x.
        Load("[Camera]\nFollowHeadHorizontally = false\n");
        Scene.Visuals.bodyTopSideTransform.localPosition += new Vector3(0.1f, 0f, 0f);

        Scene.Frames(2);

        // The expected parts, in this order, leave out any head.
        Assert.Equal(new[] { "ANIM BODY BOT", "ANIM LEG L", "ANIM LEG R", "ANIM BODY TOP" }, Copies(Scene.MainCamera));
        Assert.Empty(Scene.OtherCamera.drawn);
        Assert.Equal(CameraPosition.x, Copy(Scene.MainCamera, "ANIM BODY TOP").transform.position.x, 4);
        Assert.All(Scene.MainCamera.drawn, renderer => Assert.False(renderer.enabled));
    }

    [Fact]
    public void No_body_is_drawn_when_switched_off_or_the_player_cannot_be_shown()
    {
        foreach ((string config, Action<LocalPlayerScene> change) in new (string, Action<LocalPlayerScene>)[]
        {
            ("[General]\nEnabled = false\n", _ => { }),
            (null, scene => scene.Avatar.deadSet = true),
            (null, scene => scene.Avatar.isDisabled = true),
            (null, scene => scene.Avatar.spectating = true),
            (null, scene => LevelGenerator.Instance.Generated = false)
        })
        {
            Load(config);
            change(Scene);
            Scene.Frames(2);
            Assert.Empty(Copies(Scene.MainCamera));
        }
    }

    [Fact]
    public void Leaving_gameplay_clears_the_rig()
    {
        Load();
        Scene.Frames();
        Transform rig = RigRoot(Copy(Scene.MainCamera, "ANIM BODY TOP"));

        // Pointing levelCurrent at the main menu counts as leaving gameplay.
        Scene.Run.levelCurrent = Scene.Run.levelMainMenu;
        Scene.Frames();

        Assert.False(rig);
        Assert.Empty(Copies(Scene.MainCamera));
    }

    [Fact]
    public void A_render_that_throws_stops_body_drawing_and_puts_the_flashlight_back()
    {
        Load();
        Scene.Frames();

        // Destroying the rig makes the next render fail. The plugin is expected to log the pause
        // and draw the stock flashlight mesh again.
        UnityEngine.Object.Destroy(RigRoot(Copy(Scene.MainCamera, "ANIM BODY TOP")).gameObject);
        Scene.Frames();
        Assert.Contains("First-person rendering paused for this session", Log.ToString());
        Assert.Contains(Scene.Flashlight.mesh, Scene.MainCamera.drawn);

        // One more frame shows that the pause holds and no copies come back.
        Scene.Frames();
        Assert.Empty(Copies(Scene.MainCamera));
    }
}
