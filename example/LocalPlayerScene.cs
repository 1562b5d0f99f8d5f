/*
 * The host's part: a generated gameplay level with the local player as the game would have it
 * (managers, the first-person camera chain, the semibot avatar, flashlight, grabber, keyboard and a
 * second camera), the plug-in loaded through the stand-in chainloader, and frames run.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SolteDor.FirstPersonBody;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

/// <summary>
/// Builds the whole scene in its constructor; a caller then steps it with Frames and tears it down
/// with Dispose, using the public fields as handles to what it reads or drives.
/// </summary>
public sealed class LocalPlayerScene : IDisposable
{
    public readonly GameDirector Director;
    public readonly RunManager Run;
    public readonly MenuManager Menu;
    public readonly PlayerAvatar Avatar;
    public readonly PlayerAvatarVisuals Visuals;
    public readonly Animator Animator;
    public readonly PlayerController Controller;
    public readonly FlashlightController Flashlight;
    public readonly PhysGrabber Grabber;
    public readonly CameraJump Jump;
    public readonly CameraCrouchPosition Crouch;
    public readonly CameraAim Aim;
    public readonly Camera MainCamera;
    public readonly Camera OtherCamera;
    public readonly Keyboard Keyboard = new Keyboard();
    public readonly Plugin Plugin;

    /// <summary>Writes config, if given, as the plug-in's config file, then loads the plug-ins.</summary>
    public LocalPlayerScene(string config = null, params Type[] optionalPlugins)
    {
        // A fresh temporary folder for each scene, so no config from an earlier run is read. It
        // must be set before the plug-ins load, because each plug-in's base constructor opens its
        // config file under this folder.
        Paths.ConfigPath = Directory.CreateTempSubdirectory("first-person-body").FullName;
        if (config != null)
        {
            // Written before loading, so the plug-in's ConfigFile reads these values when it is
            // created and uses them when its entries are bound.
            File.WriteAllText(ConfigPath, config);
        }
        Director = Add<GameDirector>("Game Director");
        Add<LevelGenerator>("Level Generator").Generated = true;
        Run = Add<RunManager>("Run Manager");
        // The two levels are distinct objects, so SemiFunc.MenuLevel, which compares these fields,
        // reports a gameplay level.
        Run.levelCurrent = new Level { name = "Level - Gameplay" };
        Run.levelMainMenu = new Level { name = "Level - Main Menu" };
        Menu = Add<MenuManager>("Menu Manager");
        Add<GameplayManager>("Gameplay Manager");

        Avatar = Add<PlayerAvatar>("Player");
        Visuals = Add<PlayerAvatarVisuals>("Player Visuals", Avatar.transform);
        Avatar.playerAvatarVisuals = Visuals;
        // Setting the states plays the first one, Stand, which also makes the animator count as
        // initialized with one layer.
        Visuals.animator = Animator = Visuals.gameObject.AddComponent<Animator>();
        Animator.controllerStates = new[] { "Stand", "Crouch", "Jump", "Fall", "Land" };
        Transform bot = (Visuals.animBotRoot = new GameObject("ANIM BOT")).transform;
        bot.SetParent(Visuals.transform, false);
        Part("ANIM BODY BOT", bot, 0f, 0.6f, 0f);
        Part("ANIM LEG L", bot, -0.1f, 0.3f, 0f);
        Part("ANIM LEG R", bot, 0.1f, 0.3f, 0f);
        Part("ANIM BODY BOT_ShadowCaster", bot, 0f, 0.6f, 0f);
        Transform top = Visuals.bodyTopSideTransform = Part("ANIM BODY TOP", bot, 0f, 1f, 0f);
        Transform head = Visuals.headUpTransform = Part("ANIM HEAD BOT", top, 0f, 0.3f, 0f);
        // The head attach point sits 1.6 m above the visuals: 1 for the body top, 0.3 for the
        // head, 0.2 for the head top and 0.1 for the node.
        Visuals.attachPointTopHeadMiddle = Node("Attach Top Head Middle", Part("ANIM HEAD TOP", head, 0f, 0.2f, 0f), 0f, 0.1f, 0f);
        Part("Map Tool Target Client", top, 0f, 0.2f, 0.2f);
        // With no override active, GetOverrideTransform returns this transform, so the grabber's
        // ray starts here.
        Avatar.localCamera = Add<PlayerLocalCamera>("Local Camera", Avatar.transform, 0f, 1.2f, 0.3f);
        Grabber = Avatar.gameObject.AddComponent<PhysGrabber>();
        Grabber.playerAvatar = Avatar;
        Controller = Add<PlayerController>("Player Controller");
        Controller.playerAvatarScript = Avatar;
        Controller.CollisionController = Controller.gameObject.AddComponent<PlayerCollisionController>();

        // CameraPosition's Update copies the player's local position plus this 1.5 m offset; both
        // are roots, so this is a world height.
        CameraPosition position = Add<CameraPosition>("Camera Position");
        position.playerTransform = Avatar.transform;
        position.playerOffset = new Vector3(0f, 1.5f, 0f);
        Jump = Add<CameraJump>("Camera Jump", position.transform);
        // One curve serves both jump and land: with zero tangents it rises from 0 to 1 at time 0.5
        // and falls back, giving 0.5 at time 0.25.
        Jump.jumpCurve = Jump.landCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
        Jump.jumpPosition = new Vector3(0f, 0.05f, 0f);
        Jump.jumpRotation = new Vector3(-2f, 0f, 0f);
        Jump.landPosition = new Vector3(0f, -0.1f, 0f);
        Jump.landRotation = new Vector3(4f, 0f, 0f);
        Crouch = Add<CameraCrouchPosition>("Camera Crouch", Jump.transform);
        Crouch.CameraCrouchRotation = Crouch.gameObject.AddComponent<CameraCrouchRotation>();
        Crouch.AnimationCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        // Crouch height is Evaluate(Lerp) times this: Lerp 0 gives 0, Lerp 0.5 gives -0.3 and Lerp
        // 1 gives -0.6.
        Crouch.Position = -0.6f;
        Aim = Add<CameraAim>("Camera Aim", Add<CameraCrawlPosition>("Camera Crawl", Crouch.transform).transform);
        // Position, Jump, Crouch, Crawl and Aim each nest under the one before, so their offsets
        // add; with the player at the origin and no crouch, the main camera sits at (0, 1.5, 0).
        Director.MainCamera = MainCamera = Add<Camera>("Main Camera", Aim.transform);
        OtherCamera = Add<Camera>("Other Camera", null, 0f, 2f, -3f);

        Flashlight = Add<FlashlightController>("Flashlight", Avatar.transform, 0.3f, 1f, 0.3f);
        Flashlight.PlayerAvatar = Avatar;
        Avatar.flashlightController = Flashlight;
        // Part makes a shadows-only renderer like the body's, so the flashlight mesh is switched
        // back to being drawn as well as casting shadows.
        Flashlight.mesh = Part("Flashlight Mesh", Flashlight.transform, 0f, 0f, 0.1f).GetComponent<MeshRenderer>();
        Flashlight.mesh.shadowCastingMode = ShadowCastingMode.On;
        Flashlight.halo = Add<Halo>("Flashlight Halo", Flashlight.transform, 0f, 0f, 0.2f);
        Flashlight.FollowTransformClient = Node("Flashlight Follow", MainCamera.transform, 0.25f, -0.3f, 0.4f);
        Keyboard.MakeCurrent();

        // PluginInfos is static, so entries left by an earlier scene in the same process are
        // dropped before loading.
        Chainloader.PluginInfos.Clear();
        GameObject manager = new GameObject("BepInEx_Manager");
        // Plugin goes first in the list, but Load still places each type after any listed type it
        // depends on, unless the dependencies loop.
        Chainloader.Load(manager, optionalPlugins.Prepend(typeof(Plugin)).ToArray());
        Plugin = manager.GetComponent<Plugin>();
    }

    /// <summary>
    /// Built from the current Paths.ConfigPath, so it names this scene's file only after the
    /// constructor has set that folder.
    /// </summary>
    public static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg");

    public void Frames(int count = 1)
    {
        for (int frame = 0; frame < count; frame++)
        {
            EngineLoop.RunFrame();
        }
    }

    public void Dispose()
    {
        EngineLoop.Quit();
        Directory.Delete(Paths.ConfigPath, true);
    }

    private static T Add<T>(string name, Transform parent = null, float x = 0f, float y = 0f, float z = 0f) where T : Component =>
        Node(name, parent, x, y, z).gameObject.AddComponent<T>();

    private static Transform Node(string name, Transform parent, float x, float y, float z)
    {
        Transform node = new GameObject(name).transform;
        // Keeps the given offsets as local ones; with a null parent the node is a root, so the
        // offsets are world positions.
        node.SetParent(parent, false);
        node.localPosition = new Vector3(x, y, z);
        return node;
    }

    /// <summary>A mesh part, hidden from the cameras but for its shadow, as the game hides the local body.</summary>
    private static Transform Part(string name, Transform parent, float x, float y, float z)
    {
        Transform part = Node(name, parent, x, y, z);
        part.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one * 0.2f) };
        part.gameObject.AddComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        return part;
    }
}
