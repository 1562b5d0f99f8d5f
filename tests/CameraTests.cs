/*
 * Tests how the first-person camera moves and how it is adjusted. Each test loads a fresh scene
 * through SceneTest.Load, changes player or input state, runs frames, and checks the main camera's
 * world position, the drawn copies, the overlay text or the saved config. NoOffsets zeroes the
 * vertical and depth offsets, so the expected positions reduce to the stock head height of 1.5 m
 * plus whatever the test adds.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public sealed class CameraTests : SceneTest
{
    /// <summary>
    /// Places a box collider in world space to act as an obstacle for the camera's moves.
    /// </summary>
    private static BoxCollider Wall(Vector3 position, Vector3 size)
    {
        BoxCollider wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = position;
        wall.size = size;
        return wall;
    }

    [Fact]
    public void Crouch_camera_follows_the_animator_unless_the_move_is_blocked()
    {
        Load(NoOffsets);

        Scene.Animator.Play("Crouch");
        Scene.Frames();
        Assert.Equal(-0.6f, Scene.Crouch.transform.localPosition.y, 4);
        Assert.Equal(1f, Scene.Crouch.Lerp);

        // A thin slab 1.2 m up lies in the path of standing back up, so after "Stand" the camera
        // is expected to stay at the crouched -0.6 with Lerp still at 1.
        Wall(new Vector3(0f, 1.2f, 0f), new Vector3(1f, 0.05f, 1f));
        Scene.Animator.Play("Stand");
        Scene.Frames();
        Assert.Equal(-0.6f, Scene.Crouch.transform.localPosition.y, 4);
        Assert.Equal(1f, Scene.Crouch.Lerp);
    }

    [Fact]
    public void Jump_camera_follows_the_visual_body_and_replays_the_jump_curve()
    {
        Load(NoOffsets);
        // With cameraAnimation at 0.5 and the jump clip at its midpoint, the expected jump offset
        // is 0.025 m up and 1 degree of tilt.
        GameplayManager.instance.cameraAnimation = 0.5f;

        Scene.Controller.CollisionController.Grounded = false;
        Scene.Visuals.transform.localPosition = new Vector3(0f, 0.2f, 0f);
        Scene.Animator.Play("Jump", 0, 0.5f);
        Scene.Frames();

        AssertNear(new Vector3(0f, 0.025f, 0f), Scene.Jump.transform.localPosition);
        Assert.Equal(1f, Quaternion.Angle(Quaternion.identity, Scene.Jump.transform.localRotation), 3);
        // The world height adds the stock 1.5, the visual body's 0.2 lift and the 0.025 jump
        // offset, giving 1.725.
        Assert.Equal(1.5f + 0.2f + 0.025f, CameraPosition.y, 3);
    }

    [Fact]
    public void Camera_follows_the_semibot_head_attachment_sideways_only()
    {
        Load(NoOffsets);
        Scene.Visuals.attachPointTopHeadMiddle.localPosition += new Vector3(0.1f, 0.3f, 0f);
        Scene.Frames();
        // The attachment moved 0.1 sideways and 0.3 up, but only the sideways part reaches the
        // camera, which stays at 1.5.
        AssertNear(new Vector3(0.1f, 1.5f, 0f), CameraPosition);

        // Once the top-head attachment is inactive, the camera is expected to follow
        // headUpTransform instead, here by its -0.05 sideways shift.
        Scene.Visuals.attachPointTopHeadMiddle.gameObject.SetActive(false);
        Scene.Visuals.headUpTransform.localPosition += new Vector3(-0.05f, 0f, 0f);
        Scene.Frames();
        AssertNear(new Vector3(-0.05f, 1.5f, 0f), CameraPosition);
    }

    [Fact]
    public void Adjustment_mode_changes_the_offsets_and_limits_within_their_ranges()
    {
        // Default config, so the vertical offset is 5 cm and the depth offset is -23 cm, as
        // LoadTests shows.
        Load();
        Scene.Frames();
        Assert.Empty(GUI.drawn);

        Press(Key.F8);
        Assert.StartsWith("Camera adjustment   (F8 to exit)", Assert.Single(GUI.drawn));
        // After these four presses, the horizontal offset goes from 0 to 1 cm, the depth offset
        // from -23 to -22 cm and the look-up limit from 70 to 71, while the look-down limit stays
        // at 89. The camera ends at 0.01 sideways, 1.5 + 0.05 up and -0.22 deep.
        Press(Key.RightArrow);
        Press(Key.LeftAlt, Key.UpArrow);
        Press(Key.LeftShift, Key.UpArrow);
        Press(Key.LeftCtrl, Key.DownArrow);
        Assert.Equal("1", ConfigValue("HorizontalOffsetCm"));
        Assert.Equal("-22", ConfigValue("DepthOffsetCm"));
        Assert.Equal("71", ConfigValue("LookUpLimitDeg"));
        Assert.Equal("89", ConfigValue("LookDownLimitDeg"));
        AssertNear(new Vector3(0.01f, 1.55f, -0.22f), CameraPosition);

        Press(Key.F8);
        Assert.Empty(GUI.drawn);
    }

    [Fact]
    public void Manual_offset_is_shortened_by_an_obstacle()
    {
        Load();
        // The wall is 2 cm thick and stands 0.2 m behind the head. The default -0.23 depth would
        // reach past it, so the camera is expected to stop short, between -0.15 and -0.1.
        Wall(new Vector3(0f, 1.5f, -0.2f), new Vector3(2f, 2f, 0.02f));

        Scene.Frames();

        Assert.InRange(CameraPosition.z, -0.15f, -0.1f);
    }

    [Fact]
    public void Keys_are_ignored_while_input_is_disabled_typing_or_in_the_escape_menu()
    {
        // Each action sets one blocking condition on its own freshly loaded scene.
        foreach (Action<LocalPlayerScene> block in new Action<LocalPlayerScene>[]
        {
            scene => scene.Director.DisableInput = true,
            scene => scene.Menu.textInputActive = true,
            scene => scene.Menu.openPages.Add(MenuPageIndex.Escape)
        })
        {
            Load();
            block(Scene);
            Press(Key.F8);
            Press(Key.Home);
            Assert.Empty(GUI.drawn);
            // Copies are still drawn, which shows that Home did not switch first person off, and
            // the empty GUI shows that F8 opened nothing.
            Assert.NotEmpty(Copies(Scene.MainCamera));
        }
    }

    [Fact]
    public void Pitch_limits_replace_the_stock_clamp_only_in_first_person()
    {
        Load();
        Scene.Aim.lookInput = 85f;
        Scene.Frames();
        // 85 degrees passes in first person. Once the player is dead, first person is off and the
        // stock clamp holds aimVertical at 80.
        Assert.Equal(85f, Scene.Aim.aimVertical);

        Scene.Avatar.deadSet = true;
        Scene.Aim.lookInput = 1f;
        Scene.Frames();
        Assert.Equal(80f, Scene.Aim.aimVertical);
    }

    [Fact]
    public void Grabber_aims_from_the_captured_camera_view_in_first_person()
    {
        Load();
        Scene.Aim.lookInput = 30f;
        // Two frames run, so the grabber aim is read after a camera view has been captured.
        Scene.Frames(2);
        AssertNear(CameraPosition, Scene.Grabber.aim.origin);
        AssertNear(Scene.MainCamera.transform.forward, Scene.Grabber.aim.direction);

        Scene.Visuals.showSelf = true;
        Scene.Frames();
        // With showSelf set, the expected origin is the avatar's local camera rather than the main
        // camera.
        AssertNear(Scene.Avatar.localCamera.transform.position, Scene.Grabber.aim.origin);
    }

    [Fact]
    public void Home_switches_first_person_handling_off_and_on()
    {
        Load();
        Scene.Frames();
        Assert.NotEmpty(Copies(Scene.MainCamera));

        Press(Key.Home);
        Assert.Empty(Copies(Scene.MainCamera));
        // With first person off, the camera sits at the plain 1.5 m even though the default config
        // has a 5 cm vertical offset, so no offset is applied.
        AssertNear(new Vector3(0f, 1.5f, 0f), CameraPosition);

        Press(Key.Home);
        Assert.NotEmpty(Copies(Scene.MainCamera));
    }
}
