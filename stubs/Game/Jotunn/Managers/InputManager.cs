// Stand-in for Jotunn.Managers.InputManager: the mods' keys, registered by name for the game's input.
using System;
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class InputManager
    {
        private static InputManager s_instance;

        public static InputManager Instance => s_instance ??= new InputManager();

        private readonly Dictionary<string, ButtonConfig> _buttons = new Dictionary<string, ButtonConfig>();

        /// <summary>The buttons added, by name.</summary>
        public IReadOnlyDictionary<string, ButtonConfig> Buttons => _buttons;

        public void AddButton(string modGuid, ButtonConfig button)
        {
            if (button == null) throw new ArgumentNullException(nameof(button));
            if (string.IsNullOrEmpty(button.Name))
            {
                Logger.LogError("Cannot add a button without a name (" + modGuid + ")");
                return;
            }
            if (_buttons.ContainsKey(button.Name))
            {
                Logger.LogWarning("Button " + button.Name + " is already added");
                return;
            }
            // Buttons are only stored here; Jotunn also registers them with the game's input
            // (ZInput) once that is set up.
            _buttons.Add(button.Name, button);
        }
    }
}
