/*
 * Stand-in for Unity's Input System keyboard (Unity.InputSystem). The host presses and releases
 * keys; a press counts as pressed this frame in the next frame the host runs, as the input system
 * reads input at the start of a frame.
 */
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; private set; }

        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl control) ? control : keys[key] = new KeyControl();
        public KeyControl homeKey => this[Key.Home];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl shiftKey => this[Key.LeftShift];
        public KeyControl ctrlKey => this[Key.LeftCtrl];
        public KeyControl altKey => this[Key.LeftAlt];

        public void MakeCurrent() => current = this;
    }

    public sealed class KeyControl
    {
        private int pressedFrame = -1;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public void Press()
        {
            isPressed = true;
            pressedFrame = Time.frameCount + 1;
        }

        public void Release() => isPressed = false;
    }

    public enum Key
    {
        None,
        LeftShift,
        LeftAlt,
        LeftCtrl,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Home,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }
}
