// Stand-in for the InputUtils mod's API: a class of [InputAction] properties that get enabled
// actions bound to their gamepad paths. Not the real mod: there is no rebind menu.
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath)
        {
        }

        public string Name { get; set; }

        public string GamepadPath { get; set; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            var map = new InputActionMap(GetType().Assembly.GetName().Name);
            foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attr = p.GetCustomAttribute<InputActionAttribute>();
                if (attr == null || p.PropertyType != typeof(InputAction)) continue;
                var action = map.AddAction(attr.Name ?? p.Name, InputActionType.Button,
                    string.IsNullOrEmpty(attr.GamepadPath) ? null : attr.GamepadPath);
                action.Enable();
                p.SetValue(this, action);
            }
        }
    }
}
