/*
 * Stand-in for the game's first-person camera chain (Assembly-CSharp): CameraPosition follows the
 * player, CameraJump holds the jump and land curves, CameraCrouchPosition sets its height from its
 * curve each frame, and CameraAim turns the view by the look input under the pitch clamp that the
 * plug-in's patch looks for.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public Transform playerTransform;
    public Vector3 playerOffset;
    public bool overridePositionActive;

    private void Awake() => instance = this;

    private void Update()
    {
        if (playerTransform)
        {
            transform.localPosition = playerTransform.localPosition + playerOffset;
        }
    }
}

public class CameraJump : MonoBehaviour
{
    public static CameraJump instance;
    public AnimationCurve jumpCurve;
    public Vector3 jumpPosition;
    public Vector3 jumpRotation;
    public AnimationCurve landCurve;
    public Vector3 landPosition;
    public Vector3 landRotation;
    public bool jumpActive;
    public bool landActive;

    private void Awake() => instance = this;
}

public class CameraCrouchRotation : MonoBehaviour
{
}

public class CameraCrouchPosition : MonoBehaviour
{
    public static CameraCrouchPosition instance;
    public CameraCrouchRotation CameraCrouchRotation;
    public AnimationCurve AnimationCurve;
    public float Position;
    public bool Active;
    public float Lerp;

    private void Awake() => instance = this;

    private void Update() => transform.localPosition = new Vector3(0f, AnimationCurve.Evaluate(Lerp) * Position, 0f);
}

public class CameraCrawlPosition : MonoBehaviour
{
    public static CameraCrawlPosition instance;
    public bool Active;

    private void Awake() => instance = this;
}

public class CameraAim : MonoBehaviour
{
    /// <summary>Degrees to look down (negative: up) at the next Update.</summary>
    public float lookInput;
    public float aimVertical;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        aimVertical += lookInput;
        lookInput = 0f;
        aimVertical = Mathf.Clamp(aimVertical, -70f, 80f);
        transform.localRotation = Quaternion.Euler(aimVertical, 0f, 0f);
    }
}
