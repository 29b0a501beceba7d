// Stand-in for Jotunn.Configs.ButtonConfig: a mod's key, named for the game's input, read from a key setting.
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        /// <summary>The button's name, as the game's input (ZInput) knows it.</summary>
        public string Name { get; set; }

        /// <summary>The key setting the button's key comes from.</summary>
        public ConfigEntry<KeyCode> Config { get; set; }

        /// <summary>The "$token" of the text the key hint shows for the button.</summary>
        public string HintToken { get; set; }
    }
}
