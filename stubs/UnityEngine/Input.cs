// Stands in for Unity's Input System package (Keyboard, Key, KeyControl, PlayerInput, InputActionAsset, InputAction):
// the host's keyboard, whose keys the host presses and releases between frames.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
        public bool wasReleasedThisFrame { get; internal set; }
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape, LeftShift, RightShift, LeftArrow, RightArrow, UpArrow, DownArrow, NumpadEnter,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        static Keyboard() { PlayerLoop.FrameEnded += EndFrame; }

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl gKey => this[Key.G];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl zKey => this[Key.Z];

        // Stand-in only: the host presses and releases keys between frames; the next frame sees the change.
        public void Press(Key key)
        {
            var k = this[key];
            if (!k.isPressed) { k.isPressed = true; k.wasPressedThisFrame = true; }
        }

        public void Release(Key key)
        {
            var k = this[key];
            if (k.isPressed) { k.isPressed = false; k.wasReleasedThisFrame = true; }
        }

        // Stand-in only: run at the end of each frame (PlayerLoop.FrameEnded).
        public static void EndFrame()
        {
            foreach (var k in current.keys.Values) k.wasPressedThisFrame = k.wasReleasedThisFrame = false;
        }
    }

    // An action bound to one keyboard key, e.g. new InputAction("Interact", binding: "<Keyboard>/e").
    public class InputAction
    {
        public string name;
        Key key;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) System.Enum.TryParse(binding.Substring(binding.LastIndexOf('/') + 1), true, out key);
        }

        public bool IsPressed() => key != Key.None && Keyboard.current[key].isPressed;
    }

    public class InputActionAsset : ScriptableObject
    {
        // Stand-in only: the asset's actions (the real one keeps them in action maps).
        public List<InputAction> list = new List<InputAction>();

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
            => list.Find(a => a.name == actionNameOrId);
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions;
    }
}
