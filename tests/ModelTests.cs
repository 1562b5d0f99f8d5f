/*
 * Tests first person with a modded character model through ModelPlugin. The main camera draws a
 * copy of the body whose head bones collapse to a tiny mask, while the source mesh keeps casting
 * shadows. An active small model turns first person off. The camera sits at the eyes plus an
 * offset stored in HeightReference as eye height, vertical offset and depth offset. That offset
 * scales with the model's height, and an invalid reference is captured again. The flashlight copy
 * goes to the left palm, and handoff with the third-person plugin is checked as well.
 */
using System;
using System.Linq;
using ThirdPerson;
using UmamusumeSemiBots;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public sealed class ModelTests : SceneTest
{
    private const string HeadPath = "Armature/Hips/Spine/Chest/Neck/Head";

    /// <summary>
    /// The model instance that the avatar's modded-model component currently shows.
    /// </summary>
    private Transform Model => Scene.Avatar.GetComponent<ModdedModelPlayerAvatar>().currentModelInstance.transform;
    private SkinnedMeshRenderer Body => Model.Find("Body").GetComponent<SkinnedMeshRenderer>();
    /// <summary>
    /// The midpoint between the two eye bones.
    /// </summary>
    private Vector3 Eyes => (Model.Find(HeadPath + "/Eye_L").position + Model.Find(HeadPath + "/Eye_R").position) * 0.5f;

    private LocalPlayerScene LoadModel(string config = null)
    {
        // Runs one frame before the tests read the model and the drawn list.
        Load(config, typeof(ModelPlugin));
        Scene.Frames();
        return Scene;
    }

    [Fact]
    public void Main_camera_draws_the_model_without_its_head_while_the_source_casts_shadows_only()
    {
        LoadModel();

        SkinnedMeshRenderer copy = (SkinnedMeshRenderer)Copy(Scene.MainCamera, "Body");
        Assert.Equal(new[] { "Body" }, Copies(Scene.MainCamera));
        Assert.DoesNotContain(Body, Scene.MainCamera.drawn);
        Assert.Contains(Body, Scene.OtherCamera.drawn);
        Assert.DoesNotContain(copy, Scene.OtherCamera.drawn);
        Assert.Equal(ShadowCastingMode.On, Body.shadowCastingMode);
        // The copy's bone array is read by the same index as the source's, so each source bone can
        // be matched to its counterpart.
        Transform[] sources = Body.bones, bones = copy.bones;
        Transform mask = bones[Array.FindIndex(sources, bone => bone.name == "Head")];
        Assert.True(mask.lossyScale.x < 0.001f);
        // Head and Hair both map to one transform scaled below 0.001, which hides the head, while
        // Chest maps to a normal bone.
        Assert.Same(mask, bones[Array.FindIndex(sources, bone => bone.name == "Hair")]);
        Assert.Equal("Chest", bones[Array.FindIndex(sources, bone => bone.name == "Chest")].name);

        // Once the source mesh changes, the old mask is expected to be destroyed within 50 frames,
        // so a destroyed Unity object tests false.
        Body.sharedMesh = new Mesh();
        Scene.Frames(50);
        Assert.False(mask);
    }

    [Fact]
    public void An_active_small_model_turns_first_person_off()
    {
        LoadModel();

        Model.Find("Smol").gameObject.SetActive(true);
        Scene.Frames();

        Assert.Empty(Copies(Scene.MainCamera));
    }

    [Fact]
    public void Camera_sits_at_the_eyes_with_the_offset_captured_from_a_standing_pose()
    {
        // An empty HeightReference makes the plugin capture one. The captured offset is the stock
        // 1.5 m camera height minus the eyes.
        LoadModel(NoOffsets + "HeightReference = \n");
        Vector3 captured = new Vector3(0f, 1.5f, 0f) - Eyes;
        // The stored parts are eye height above the left foot, then the captured y and z. No x is
        // stored.
        float[] reference = ConfigValue("HeightReference").Split(',').Select(float.Parse).ToArray();
        Assert.Equal(Eyes.y - Model.Find("Armature/Hips/UpperLeg_L/LowerLeg_L/Foot_L").position.y, reference[0], 4);
        Assert.Equal(captured.y, reference[1], 4);
        Assert.Equal(captured.z, reference[2], 4);

        Scene.Visuals.transform.localPosition = new Vector3(0.1f, -0.1f, 0f);
        Transform head = Model.Find(HeadPath);
        head.localRotation = Quaternion.Euler(0f, 30f, 0f);
        Scene.Frames();

        // After the body moves and the head turns 30 degrees, the camera's x follows the head bone
        // while y and z keep the eyes plus the captured offset.
        AssertNear(new Vector3(head.position.x, Eyes.y + captured.y, Eyes.z + captured.z), CameraPosition);
    }

    [Fact]
    public void A_model_twice_the_reference_height_doubles_the_offset()
    {
        // The model's eye height starts with 1.34, as the recapture test shows. That is twice
        // 0.67, so the stored -0.02 and 0.1 become -0.04 and 0.2.
        LoadModel(NoOffsets + "HeightReference = 0.67,-0.02,0.1\n");

        AssertNear(Eyes + new Vector3(0f, -0.04f, 0.2f), CameraPosition);
    }

    [Fact]
    public void An_invalid_height_reference_is_recaptured()
    {
        // The references are too few parts, a non-number, and two value sets the plugin rejects.
        // Each is replaced by a fresh capture whose eye height starts with 1.34.
        foreach (string reference in new[] { "1.2,0.1", "1.2,x,0.1", "9,0,0", "1.2,0.5,0" })
        {
            LoadModel(NoOffsets + "HeightReference = " + reference + "\n");
            Assert.StartsWith("1.34", ConfigValue("HeightReference"));
        }
    }

    [Fact]
    public void Flashlight_copy_is_drawn_at_the_left_palm()
    {
        LoadModel();

        Vector3 copy = Scene.MainCamera.drawn.Find(r => r.name == "MEM FirstPersonBody UmamusumeSemibots Flashlight").transform.position;
        Transform hand = Model.Find("Armature/Hips/Spine/Chest/UpperArm_L/LowerArm_L/Hand_L");
        // The palm is taken as 65% of the way from the wrist to the middle finger bone, and the
        // copy must land within 1 to 15 cm of it.
        Vector3 palm = hand.position + (hand.Find("Middle_L").position - hand.position) * 0.65f;
        Assert.InRange((copy - palm).magnitude, 0.01f, 0.15f);
    }

    [Fact]
    public void Third_person_leaves_the_shown_model_casting_shadows_and_hides_it_otherwise()
    {
        // With the third-person plugin present, the source body stays rendered but casts shadows
        // only, while the main camera still draws its own copy. After death, the source is forced
        // off.
        Load(null, typeof(ModelPlugin), typeof(ThirdPersonPlugin));
        Scene.Frames();
        Assert.Contains("Native Third Person model handoff enabled.", Log.ToString());
        Assert.False(Body.forceRenderingOff);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, Body.shadowCastingMode);
        Assert.Equal(new[] { "Body" }, Copies(Scene.MainCamera));

        Scene.Avatar.deadSet = true;
        Scene.Frames();
        Assert.True(Body.forceRenderingOff);
    }
}
