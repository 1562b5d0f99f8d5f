/*
 * Keeps the camera offset and pitch limits in BepInEx config entries, lets the player change them
 * in game through a toggled key mode, and moves the crouch transform that parents the camera.
 * ReadKeys is meant to run every frame: it resets the status flag, handles the toggle, and passes
 * arrow and modifier presses to ApplyAdjustment, which writes straight into the config entries.
 * DrawStatus shows the box only on frames where ReadKeys ended with adjustment active. Apply turns
 * the stored centimetre offsets into a world displacement along the model's flat heading and lets
 * the motion object clamp it before moving the crouch transform.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SolteDor.FirstPersonBody;

// Arrow keys:             Horizontal / vertical             Alt + ↑/↓:  Forward / back
// Shift + ↑/↓:            Up limit                          Ctrl + ↑/↓: Down limit
internal sealed class ManualCameraSettings
{
    private const string Section = "Camera";
    /// <summary>
    /// Bounds every offset entry in centimetres, in both directions.
    /// </summary>
    private const float MaxOffsetCm = 25f;
    /// <summary>
    /// Caps both pitch limits just short of vertical.
    /// </summary>
    private const float MaxPitchDeg = 89f;

    private readonly ConfigEntry<float> horizontalOffset;
    private readonly ConfigEntry<float> verticalOffset;
    private readonly ConfigEntry<float> depthOffset;
    private readonly ConfigEntry<float> lookUpLimit;
    private readonly ConfigEntry<float> lookDownLimit;
    private readonly ConfigEntry<bool> enableKeyboardAdjustment;
    private readonly ConfigEntry<Key> adjustmentToggleKey;
    /// <summary>
    /// Flipped by the toggle key and kept across frames, while showStatus is worked out again on
    /// every ReadKeys call.
    /// </summary>
    private bool adjusting;
    private bool showStatus;

    public ManualCameraSettings(ConfigFile config)
    {
        // BepInEx clamps values set on an entry to its acceptable range, so repeated keyboard
        // steps stop at these limits.
        var offsetRange = new AcceptableValueRange<float>(-MaxOffsetCm, MaxOffsetCm);
        var pitchRange = new AcceptableValueRange<float>(0f, MaxPitchDeg);
        horizontalOffset = config.Bind(Section, "HorizontalOffsetCm", 0f,
            new ConfigDescription("Camera offset in cm. Negative is left and positive is right.", offsetRange));
        verticalOffset = config.Bind(Section, "VerticalOffsetCm", 5f,
            new ConfigDescription("Camera offset in cm. Negative is down and positive is up.", offsetRange));
        depthOffset = config.Bind(Section, "DepthOffsetCm", -23f,
            new ConfigDescription(
                "Camera offset along the model's horizontal heading in cm. Negative is backward and positive is forward.", offsetRange));
        lookUpLimit = config.Bind(Section, "LookUpLimitDeg", 70f,
            new ConfigDescription("Maximum angle above level in degrees.", pitchRange));
        // The down limit defaults to the top of its range, 89 degrees.
        lookDownLimit = config.Bind(Section, "LookDownLimitDeg", MaxPitchDeg,
            new ConfigDescription("Maximum angle below level in degrees.", pitchRange));
        enableKeyboardAdjustment = config.Bind(Section, "EnableKeyboardAdjustment", true,
            "Allow the in-game camera adjustment shortcut. The mode starts off.");
        adjustmentToggleKey = config.Bind(Section, "AdjustmentToggleKey", Key.F8,
            new ConfigDescription("Key that enters or exits camera adjustment mode.",
                new AcceptableValueRange<Key>(Key.F1, Key.F12)));
    }

    public float LookUpLimit => lookUpLimit.Value;
    public float LookDownLimit => lookDownLimit.Value;

    public void ReadKeys()
    {
        // Cleared first so the box shows only on frames that reach an active adjustment.
        showStatus = false;
        var keyboard = Keyboard.current;
        // Turning the option off or losing the keyboard also ends adjustment mode.
        if (!enableKeyboardAdjustment.Value || keyboard == null)
        {
            StopAdjusting();
            return;
        }

        bool toggled = keyboard[adjustmentToggleKey.Value].wasPressedThisFrame;
        // When the mode is off and the key was not just pressed there is nothing to do, so the
        // gameplay check is skipped on most frames.
        if (!adjusting && !toggled)
            return;
        // While gameplay keys can't be read, the toggle is ignored and adjusting keeps its state,
        // but no box is drawn this frame.
        if (!Plugin.CanReadGameplayKeys())
            return;
        if (toggled)
            adjusting = !adjusting;
        if (!adjusting)
            return;

        showStatus = true;
        // Each axis is -1, 0 or +1, and pressing both arrows of a pair cancels to 0.
        int side = PressedDirection(keyboard.leftArrowKey.wasPressedThisFrame,
            keyboard.rightArrowKey.wasPressedThisFrame);
        int height = PressedDirection(keyboard.downArrowKey.wasPressedThisFrame,
            keyboard.upArrowKey.wasPressedThisFrame);
        ApplyAdjustment(side, height, keyboard.shiftKey.isPressed, keyboard.ctrlKey.isPressed,
            keyboard.altKey.isPressed);
    }

    public void StopAdjusting()
    {
        adjusting = false;
        showStatus = false;
    }

    /// <summary>
    /// Example: left only gives -1, right only gives +1, both give 0.
    /// </summary>
    private static int PressedDirection(bool negative, bool positive) => (positive ? 1 : 0) - (negative ? 1 : 0);

    /// <summary>
    /// One press moves an entry by one unit, a centimetre or a degree. Alt is checked first, and
    /// Alt with Shift or Ctrl does nothing; Shift with Ctrl does nothing; Shift or Ctrl alone
    /// change a pitch limit; with no modifier the arrows move X and Y together.
    /// </summary>
    internal void ApplyAdjustment(int side, int height, bool shift, bool ctrl, bool alt)
    {
        if (alt)
        {
            if (!shift && !ctrl && height != 0)
                depthOffset.Value += height;
            return;
        }
        if (shift && ctrl)
            return;
        if (shift)
        {
            if (height != 0)
                lookUpLimit.Value += height;
            return;
        }
        if (ctrl)
        {
            // Subtracting means Ctrl+Down (height -1) raises the down limit by a degree and
            // Ctrl+Up lowers it.
            if (height != 0)
                lookDownLimit.Value -= height;
            return;
        }

        if (side != 0)
            horizontalOffset.Value += side;
        if (height != 0)
            verticalOffset.Value += height;
    }

    public Vector3 Apply(
        FirstPersonCameraMotion motion,
        Camera camera,
        PlayerAvatar avatar,
        float offsetScale)
    {
        // With all offsets zero the transform is left alone and no displacement is reported.
        if (horizontalOffset.Value == 0f && verticalOffset.Value == 0f && depthOffset.Value == 0f)
            return Vector3.zero;

        var crouch = CameraCrouchPosition.instance;
        // The offset moves the crouch transform, so it applies only when that object is active and
        // is an ancestor of the camera.
        if (!crouch || !crouch.isActiveAndEnabled || !camera.transform.IsChildOf(crouch.transform))
            return Vector3.zero;

        Vector3 target = OffsetFromHeading(
            avatar.playerAvatarVisuals.transform.forward,
            horizontalOffset.Value, verticalOffset.Value, depthOffset.Value) * offsetScale;
        // The motion object may shorten the target; the clamped amount is what moves the transform
        // and what is returned.
        Vector3 clamped = motion.ClampDisplacement(camera, target);
        crouch.transform.position += clamped;
        return clamped;
    }

    /// <summary>
    /// Example with forward (0,0,1) and the defaults 0, 5 and -23: right is (1,0,0), and the result
    /// is (0, 0.05, -0.23) metres.
    /// </summary>
    internal static Vector3 OffsetFromHeading(Vector3 modelForward,
        float horizontalCm, float verticalCm, float depthCm)
    {
        // Pitch is dropped so the offset follows heading only; a model facing straight up or down
        // flattens to zero and keeps only the vertical part.
        Vector3 forward = new Vector3(modelForward.x, 0f, modelForward.z).normalized;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        // Dividing by 100 turns centimetres into metres.
        return (right * horizontalCm + Vector3.up * verticalCm + forward * depthCm) / 100f;
    }

    public void DrawStatus()
    {
        // IMGUI calls this for several event types each frame, and drawing only on Repaint draws
        // the box once.
        if (!showStatus || Event.current.type != EventType.Repaint)
            return;
        string offsets = string.Format("X {0:0.#} cm    Y {1:0.#} cm    Z {2:0.#} cm    Up {3:0.#}°    Down {4:0.#}°",
            horizontalOffset.Value, verticalOffset.Value, depthOffset.Value, LookUpLimit, LookDownLimit);
        string help = "Arrows: X/Y   Alt + ↑/↓: forward/back\nShift + ↑/↓: up limit   Ctrl + ↑/↓: down limit";
        // The box is 350 by 78 pixels, 15 pixels in from the right edge and 16 down from the top.
        GUI.Box(new Rect(Screen.width - 365f, 16f, 350f, 78f),
            "Camera adjustment   (" + adjustmentToggleKey.Value + " to exit)\n" + offsets + "\n" + help);
    }
}
