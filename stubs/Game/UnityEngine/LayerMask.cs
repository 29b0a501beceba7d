// Stand-in for UnityEngine.LayerMask: a bit mask of layers; names come from a fixed table of 32 layers.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] names = BuildNames();

        private int m_Mask;

        private static string[] BuildNames()
        {
            var n = new string[32];
            for (var i = 0; i < 32; i++) n[i] = "";
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            n[8] = "effect";
            n[9] = "character";
            n[10] = "piece";
            n[11] = "terrain";
            n[12] = "item";
            n[13] = "ghost";
            n[14] = "character_trigger";
            n[15] = "static_solid";
            n[16] = "piece_nonsolid";
            n[17] = "character_ghost";
            n[18] = "hitbox";
            n[19] = "skybox";
            n[20] = "Default_small";
            n[21] = "WaterVolume";
            n[22] = "weapon";
            n[23] = "blocker";
            n[24] = "pathblocker";
            n[25] = "viewblock";
            n[26] = "character_net";
            n[27] = "character_noenv";
            n[28] = "vehicle";
            n[29] = "smoke";
            return n;
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            var mask = 0;
            foreach (var n in layerNames)
            {
                var layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }

        public override string ToString() => m_Mask.ToString();
    }
}
