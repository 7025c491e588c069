using System;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalRPG
{
    /// <summary>
    /// The skill menu's own keybind — InputUtils when it is installed, the configured
    /// <see cref="Key"/> when it is not.
    /// </summary>
    internal static class MenuInput
    {
        /// <summary>Set by Plugin once InputUtils has bound its action; null while it is absent.</summary>
        internal static Func<bool> InputUtilsPressed;
        internal static Func<string> InputUtilsKeyName;

        /// <summary>
        /// What names the menu key right now — "InputUtils" once its bind is set, "MenuKey" while a
        /// config key is set, "none" otherwise.
        /// </summary>
        internal static string Source
        {
            // Reports the InputUtils hook whenever it is set, even if the config key is also set.
            get { return InputUtilsPressed != null ? "InputUtils" : (Plugin.Cfg.MenuKey.Value != Key.None ? "MenuKey" : "none"); }
        }

        /// <summary>
        /// The live read polled each frame. A hook that throws is dropped back to the config key
        /// for the rest of the run, named in the log.
        /// </summary>
        internal static bool Pressed()
        {
            var pressed = InputUtilsPressed;
            // A throwing hook is cleared and this same frame still falls through to the config
            // key, so the menu never goes dead for a frame.
            if (pressed != null) try { return pressed(); }
                catch (Exception ex) { DropHooks(ex); }
            return KeyDown(Plugin.Cfg.MenuKey.Value);
        }

        /// <summary>
        /// The bound key's name, or null while nothing is bound.
        /// </summary>
        internal static string KeyName()
        {
            // The hook's name is trimmed, and blank names become null, so callers can treat null
            // as no key.
            if (InputUtilsPressed != null) try { return Clean(InputUtilsKeyName?.Invoke()); }
                catch (Exception ex) { DropHooks(ex); }
            return Reports.KeyName(Plugin.Cfg.MenuKey.Value);
        }

        /// <summary>Drops the InputUtils hooks after a failure and logs which key opens the menu now.</summary>
        private static void DropHooks(Exception error)
        {
            InputUtilsPressed = null;
            InputUtilsKeyName = null;
            // Logging runs while recovering from a failure; anything it throws is swallowed so the
            // fallback stands.
            try
            {
                var fallback = Reports.KeyName(Plugin.Cfg.MenuKey.Value);
                Plugin.Log.LogWarning("InputUtils: the skill menu's keybind failed (" + error.GetType().Name + ": " + error.Message + "); "
                    + (fallback != null ? "MenuKey [" + fallback + "] opens the menu." : "MenuKey is None, so the menu has no key (terminal: rpg)."));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Whether <paramref name="key"/> is the bound menu key — compared by name once InputUtils
        /// owns the bind, against the config key otherwise.
        /// </summary>
        internal static bool IsMenuKey(Key key)
        {
            // Once InputUtils owns the bind its key is only known by name, so both sides go
            // through the same naming and compare case-insensitively; a null name never matches.
            return InputUtilsPressed == null
                ? key != Key.None && key == Plugin.Cfg.MenuKey.Value
                : KeyName() is string name && string.Equals(name, Reports.KeyName(key), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether <paramref name="key"/> was pressed this frame on the current keyboard.
        /// </summary>
        internal static bool KeyDown(Key key)
        {
            if (key == Key.None || Keyboard.current == null) return false;
            try
            {
                // The indexer can throw ArgumentException for a key this keyboard lacks, which
                // reads as not pressed.
                var control = Keyboard.current[key];
                return control != null && control.wasPressedThisFrame;
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// The <c>&lt;Keyboard&gt;/...</c> binding path for <paramref name="key"/>: digit keys by
        /// their digit, the meta keys and right Alt by their control names, OEM-prefixed names as
        /// they are, and every other enum name with its first letter lowered. "" for None, for a
        /// value that is not an enum name, and for IMESelected.
        /// </summary>
        internal static string DefaultKbmPath(Key key)
        {
            if (key == Key.None || !Enum.IsDefined(typeof(Key), key)) return "";
            // Digit keys are named by their digit: Digit1 gives "1", Digit9 gives "9", and Digit0,
            // which does not follow Digit9 here, gets "0" on its own.
            var control = key >= Key.Digit1 && key <= Key.Digit9 ? ((int)key - (int)Key.Digit1 + 1).ToString()
                : key == Key.Digit0 ? "0"
                : key == Key.LeftMeta ? "leftMeta"
                : key == Key.RightMeta ? "rightMeta"
                : key == Key.RightAlt ? "rightAlt" // shares its value with AltGr, so ToString() may not spell the control
                : key.ToString();
            // IMESelected has no binding path and yields "", the same as None.
            if (control == "IMESelected") return "";
            // OEM names keep their case; others only lower the first letter, so LeftArrow becomes
            // "leftArrow".
            var name = control.StartsWith("OEM", StringComparison.Ordinal) ? control : char.ToLowerInvariant(control[0]) + control.Substring(1);
            return "<Keyboard>/" + name;
        }

        private static string Clean(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }
    }
}
