/*
 * Builds the skill-menu key action through InputUtils and gives MenuInput two callbacks: one that
 * reads the key's current display name and one that reports a press in this frame. Register
 * returns the default keyboard path, or "" when there is none. SkillMenuKeys defines a single
 * button action whose keyboard default comes from the configured menu key and which has no gamepad
 * binding.
 */
using LethalCompanyInputUtils.Api;
using System;
using UnityEngine.InputSystem;

namespace LethalRPG
{
    /// <summary>
    /// Registers the mod's keys in the Controls menu. Loaded only when LC_InputUtils is present.
    /// </summary>
    internal static class InputUtilsSupport
    {
        /// <summary>
        /// NoInlining keeps this body out of its callers, so a caller can be compiled without
        /// resolving any InputUtils type.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string Register()
        {
            SkillMenuKeys actions = new SkillMenuKeys();
            InputAction open = actions.Asset.FindAction(SkillMenuKeys.ActionId, true);
            // GetBindingIndex gives -1 when the action has no binding in the KeyboardAndMouse
            // group, which is why every later use checks for a negative index.
            int keyboard = open.GetBindingIndex("KeyboardAndMouse", null);
            // Both lambdas capture the action and the index, so they reflect a rebinding the
            // player makes later in the Controls menu.
            MenuInput.InputUtilsKeyName = () => KeyName(open, keyboard);
            MenuInput.InputUtilsPressed = () => open.WasPressedThisFrame();

            // This is the default path, not the effective one, so the returned value ignores any
            // rebinding by the player.
            string keyboardPath = keyboard >= 0 ? open.bindings[keyboard].path : null;
            return IsUnbound(keyboardPath) ? "" : keyboardPath;
        }

        private static string KeyName(InputAction open, int keyboard)
        {
            // effectivePath includes the player's override, so a key removed in the Controls menu
            // counts as unbound here.
            if (keyboard < 0 || IsUnbound(open.bindings[keyboard].effectivePath))
            {
                return null; // the player left it unbound in the Controls menu
            }

            return open.GetBindingDisplayString(keyboard, InputBinding.DisplayStringOptions.DontUseShortDisplayNames);
        }

        /// <summary>
        /// A binding whose path the player removed keeps a generated name, like
        /// '&lt;InputUtils-KeyboardAndMouse&gt;/OpenSkillMenu2'.
        /// </summary>
        private static bool IsUnbound(string path)
        {
            // A null or empty path also counts as unbound.
            return string.IsNullOrEmpty(path) || path.StartsWith("<InputUtils-", StringComparison.Ordinal);
        }
    }

    internal sealed class SkillMenuKeys : LcInputActions
    {
        internal const string ActionId = "OpenSkillMenu";

        public override void CreateInputActions(in InputActionMapBuilder builder)
        {
            builder.NewActionBinding()
                .WithActionId(ActionId)
                .WithActionType(InputActionType.Button)
                .WithKbmPath(MenuInput.DefaultKbmPath(Plugin.Cfg.MenuKey.Value))
                .WithGamepadPathUnbound()
                .WithBindingName("Skill menu")
                .Finish();
        }
    }
}
