// Stand-in for Unity's Input System: one keyboard whose keys tests press by frame, and actions bound to its keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
        AltGr = RightAlt, LeftWindows = LeftMeta, LeftApple = LeftMeta, LeftCommand = LeftMeta,
        RightWindows = RightMeta, RightApple = RightMeta, RightCommand = RightMeta,
    }

    public class Keyboard
    {
        /// <summary>
        /// Always a keyboard in this stub, unlike Unity, where Keyboard.current is null when no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new();
        private readonly Dictionary<Key, KeyControl> keys = new();

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || !Enum.IsDefined(typeof(Key), key)) throw new ArgumentOutOfRangeException(nameof(key));
                if (!keys.TryGetValue(key, out var control)) keys[key] = control = new KeyControl(key);
                return control;
            }
        }

        // Test hooks, read against Time.frameCount: Press holds the key for the next frame only,
        // Hold from the next frame until Release, which lets it go from the next frame.
        public void Press(Key key)
        {
            var control = this[key];
            control.down = Time.frameCount + 1;
            control.up = control.down + 1;
        }

        public void Hold(Key key)
        {
            var control = this[key];
            if (control.up != int.MaxValue || control.down == int.MaxValue) control.down = Time.frameCount + 1;
            control.up = int.MaxValue;
        }

        public void Release(Key key)
        {
            var control = this[key];
            if (control.down <= Time.frameCount + 1 && control.up > Time.frameCount + 1) control.up = Time.frameCount + 1;
        }
    }

    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        [Flags] public enum DisplayStringOptions { DontUseShortDisplayNames = 1 }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    // An action reads the keyboard keys its bindings name, while enabled.
    public class InputAction
    {
        private readonly List<InputBinding> list = new();

        public InputAction(string name = null, InputActionType type = default)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public InputActionType type { get; }
        public IReadOnlyList<InputBinding> bindings => list;
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;

        /// <summary>
        /// The interactions and processors arguments are ignored here, whereas Unity keeps them on
        /// the new binding.
        /// </summary>
        public void AddBinding(string path, string interactions = null, string processors = null, string groups = null) =>
            list.Add(new InputBinding { path = path, groups = groups });

        // As a rebinding in the game's Controls menu does.
        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var binding = list[bindingIndex];
            binding.overridePath = path;
            list[bindingIndex] = binding;
        }

        public int GetBindingIndex(string group = null, string path = null) =>
            list.FindIndex(b => (group == null || (b.groups ?? "").Split(';').Contains(group)) && (path == null || b.path == path));

        public string GetBindingDisplayString(int bindingIndex, InputBinding.DisplayStringOptions options = default)
        {
            var path = list[bindingIndex].effectivePath ?? "";
            var key = KeyOf(path);
            // The options argument is ignored here, and a path that is not a keyboard key gives
            // its last segment as written, whereas Unity looks up the control's display name.
            return key != Key.None ? Keyboard.current[key].displayName : path.Substring(path.LastIndexOf('/') + 1);
        }

        public bool IsPressed() => Any(c => c.isPressed);
        public bool WasPressedThisFrame() => Any(c => c.wasPressedThisFrame);

        /// <summary>
        /// Only bindings whose effective path names a keyboard key can press the action here, while
        /// Unity reads bindings to any device.
        /// </summary>
        private bool Any(Func<KeyControl, bool> test) =>
            enabled && list.Select(b => KeyOf(b.effectivePath)).Any(k => k != Key.None && test(Keyboard.current[k]));

        // "<Keyboard>/k", "<Keyboard>/1", "<Keyboard>/leftArrow" to its key; None for anything else.
        private static Key KeyOf(string path)
        {
            const string prefix = "<Keyboard>/";
            if (path == null || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return Key.None;
            var control = path.Substring(prefix.Length);
            if (control.Length == 1 && char.IsDigit(control[0])) return control[0] == '0' ? Key.Digit0 : Key.Digit1 + (control[0] - '1');
            return !int.TryParse(control, out _) && Enum.TryParse(control, true, out Key key) ? key : Key.None;
        }

        public readonly struct CallbackContext
        {
            private readonly object value;

            // Test hook: the context the action hands its handlers, carrying the control's value.
            public CallbackContext(InputAction action, object value = null)
            {
                this.action = action;
                this.value = value;
            }

            public InputAction action { get; }
            /// <summary>
            /// A stored value of another type, or none, gives default here, whereas Unity throws
            /// when the control's value type does not match TValue.
            /// </summary>
            public TValue ReadValue<TValue>() where TValue : struct => value is TValue read ? read : default;
        }
    }

    public class InputActionMap
    {
        private readonly List<InputAction> list = new();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }

        public InputAction AddAction(string name, InputActionType type = default)
        {
            var action = new InputAction(name, type);
            list.Add(action);
            return action;
        }

        internal IEnumerable<InputAction> Actions => list;
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> maps = new();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            maps.Add(map);
            return map;
        }

        // "Action" searches every map, "Map/Action" only that map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Only action names match here, whereas Unity also accepts an action's id.
            var slash = actionNameOrId.IndexOf('/');
            var found = maps.Where(m => slash < 0 || string.Equals(m.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase))
                .SelectMany(m => m.Actions).FirstOrDefault(a => string.Equals(a.name, actionNameOrId.Substring(slash + 1), StringComparison.OrdinalIgnoreCase));
            return found != null || !throwIfNotFound ? found : throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'", nameof(actionNameOrId));
        }

        public void Enable()
        {
            foreach (var action in maps.SelectMany(m => m.Actions)) action.Enable();
        }
    }

    public static class InputSystem
    {
        private static InputActionAsset projectActions;

        // The project-wide actions, enabled when set.
        public static InputActionAsset actions
        {
            get => projectActions;
            set { projectActions = value; value?.Enable(); }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        // The first frame the key is down, and the first frame it is up again.
        internal int down = int.MaxValue, up = int.MaxValue;

        internal KeyControl(Key key)
        {
            keyCode = key;
            displayName = NameOf(key);
        }

        public Key keyCode { get; }
        public string displayName { get; }
        public bool isPressed => down <= Time.frameCount && Time.frameCount < up;
        public bool wasPressedThisFrame => Time.frameCount == down;
        public bool wasReleasedThisFrame => Time.frameCount == up;

        // What a US layout prints on the key: "K", "1", "Keypad +", "Left Ctrl", "`".
        private static string NameOf(Key key)
        {
            const string marks = "`';,./\\[]-=";
            if (key >= Key.A && key <= Key.Z) return key.ToString();
            if (key >= Key.Digit1 && key <= Key.Digit0) return key == Key.Digit0 ? "0" : ((int)key - (int)Key.Digit1 + 1).ToString();
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return "Keypad " + ((int)key - (int)Key.Numpad0);
            if (key >= Key.Backquote && key <= Key.Equals) return marks[key - Key.Backquote].ToString();
            var name = key switch
            {
                Key.RightAlt => "RightAlt",
                Key.LeftMeta => "LeftMeta",
                Key.RightMeta => "RightMeta",
                Key.NumpadDivide => "Keypad /",
                Key.NumpadMultiply => "Keypad *",
                Key.NumpadPlus => "Keypad +",
                Key.NumpadMinus => "Keypad -",
                Key.NumpadPeriod => "Keypad .",
                Key.NumpadEquals => "Keypad =",
                Key.NumpadEnter => "Keypad Enter",
                _ => key.ToString(),
            };
            // "LeftCtrl" reads "Left Ctrl", "PageDown" "Page Down".
            for (var i = name.Length - 1; i > 0; i--)
                if (char.IsUpper(name[i]) && char.IsLower(name[i - 1])) name = name.Insert(i, " ");
            return name;
        }
    }
}
