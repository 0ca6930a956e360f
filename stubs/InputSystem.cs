// Stand-in for Unity's Input System: a keyboard and a mouse whose keys and buttons the host sets,
// queued mouse states that apply at the next frame, and the UI input module type.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public class InputDevice { }

    public class KeyControl
    {
        public bool isPressed { get; set; }
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        /// <summary>Presses the key for the next frame (the host's part).</summary>
        public void Press() { pressedFrame = Time.frameCount + 1; }
    }

    public class Vector2Control
    {
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; set; }
        public KeyControl f6Key { get; } = new KeyControl();
        public KeyControl f9Key { get; } = new KeyControl();
        public KeyControl f10Key { get; } = new KeyControl();
        public KeyControl f11Key { get; } = new KeyControl();
        public KeyControl f12Key { get; } = new KeyControl();
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; }
        public Vector2Control position { get; } = new Vector2Control();
        public KeyControl leftButton { get; } = new KeyControl();
        internal bool Pressed(int button) => button == 0 && leftButton.wasPressedThisFrame;
    }

    public static class InputSystem
    {
        /// <summary>Applies a queued mouse state: its position, and a press when the left button goes down.</summary>
        public static void QueueStateEvent(Mouse device, LowLevel.MouseState state)
        {
            device.position.value = state.position;
            bool down = (state.buttons & 1) != 0;
            if (down && !device.leftButton.isPressed) device.leftButton.pressedFrame = Time.frameCount + 1;
            device.leftButton.isPressed = down;
            Input.mousePosition = state.position;
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct MouseState
    {
        public Vector2 position;
        public ushort buttons;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        public bool HasDefaultActions { get; private set; }
        public void AssignDefaultActions() => HasDefaultActions = true;
    }
}
