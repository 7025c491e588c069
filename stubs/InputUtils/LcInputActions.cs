// Stand-in for InputUtils' LcInputActions: a mod's actions, built once by CreateInputActions into an enabled asset.
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            Asset = ScriptableObject.CreateInstance<InputActionAsset>();
            var map = Asset.AddActionMap(GetType().Name);
            CreateInputActions(new InputActionMapBuilder(map));
            Asset.Enable();
        }

        public InputActionAsset Asset { get; }

        public virtual void CreateInputActions(in InputActionMapBuilder builder) { }
    }

    public class InputActionMapBuilder
    {
        private readonly InputActionMap map;

        internal InputActionMapBuilder(InputActionMap map)
        {
            this.map = map;
        }

        public Inputs.InputActionBindingBuilder NewActionBinding() => new Inputs.InputActionBindingBuilder(map);
    }
}

namespace LethalCompanyInputUtils.Api.Inputs
{
    // One action with a keyboard-and-mouse and a gamepad binding; an empty path is left unbound
    // under a generated "<InputUtils-group>/action" name. The binding name only labels the Controls menu.
    public class InputActionBindingBuilder
    {
        private readonly InputActionMap map;
        private string actionId, kbmPath;
        private InputActionType actionType;

        internal InputActionBindingBuilder(InputActionMap map)
        {
            this.map = map;
        }

        public InputActionBindingBuilder WithActionId(string id) { actionId = id; return this; }
        public InputActionBindingBuilder WithActionType(InputActionType type) { actionType = type; return this; }
        public InputActionBindingBuilder WithKbmPath(string path) { kbmPath = path; return this; }
        public InputActionBindingBuilder WithGamepadPathUnbound() => this;
        public InputActionBindingBuilder WithBindingName(string name) => this;

        public void Finish()
        {
            var action = map.AddAction(actionId, actionType);
            action.AddBinding(Bound(kbmPath, "KeyboardAndMouse"), groups: "KeyboardAndMouse");
            action.AddBinding(Bound(null, "Gamepad"), groups: "Gamepad");
        }

        private string Bound(string path, string group) => string.IsNullOrEmpty(path) ? "<InputUtils-" + group + ">/" + actionId : path;
    }
}
