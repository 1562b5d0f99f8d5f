/*
 * Stand-in for the game's local player (Assembly-CSharp): the avatar, its visuals, local camera,
 * controller, flashlight and grabber, with the fields the plug-in reads. PhysGrabber.RayCheck
 * aims from the local camera's override transform, the call the plug-in's patch replaces.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerLocalCamera localCamera;
    public FlashlightController flashlightController;
    public bool deadSet;
    public bool isDisabled;
    public bool spectating;
    public bool isTumbling;
    public bool clientPhysRiding;

    private void Awake() => instance = this;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject animBotRoot;
    public Animator animator;
    public bool isMenuAvatar;
    public bool showSelf;
    public Transform bodyTopSideTransform;
    public Transform attachPointTopHeadMiddle;
    public Transform headUpTransform;

    /// <summary>True while the game shows the avatar to its own player.</summary>
    public bool ShowSelfCheck() => showSelf;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public bool overrideActive;
    public Transform overrideTransform;

    public bool GetOverrideActive() => overrideActive;

    public Transform GetOverrideTransform() => overrideActive && overrideTransform ? overrideTransform : transform;
}

public class PlayerCollisionController : MonoBehaviour
{
    public bool Grounded = true;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public PlayerCollisionController CollisionController;
    public bool Crouching;
    public bool Crawling;
    public bool Sliding;

    private void Awake() => instance = this;
}

public class FlashlightController : MonoBehaviour
{
    public static FlashlightController Instance;
    public PlayerAvatar PlayerAvatar;
    public bool mirrorClient;
    public Transform FollowTransformClient;
    public MeshRenderer mesh;
    public Behaviour halo;

    private void Awake() => Instance = this;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    /// <summary>The ray of the last RayCheck.</summary>
    public Ray aim;

    private void Update() => RayCheck(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RayCheck(bool _grab)
    {
        Transform view = playerAvatar.localCamera.GetOverrideTransform();
        aim = new Ray(view.position, view.forward);
    }
}
