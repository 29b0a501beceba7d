// Stand-in for UnityEngine.Shader: a named placeholder; property names get stable ids.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>
        /// Settable here, with 2000 by default; Unity's Shader.renderQueue is read-only and comes
        /// from the shader.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Always true here; Unity reports whether the shader can run on the current hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>A placeholder shader declares no properties unless some are added to it.</summary>
        internal readonly List<(string name, UnityEngine.Rendering.ShaderPropertyType type)> properties =
            new List<(string, UnityEngine.Rendering.ShaderPropertyType)>();

        public int GetPropertyCount() => properties.Count;

        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;

        public UnityEngine.Rendering.ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;

        public int FindPropertyIndex(string propertyName) => properties.FindIndex(p => p.name == propertyName);

        /// <summary>Any shader name is answered with a placeholder of that name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var shader) || shader == null)
                found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        internal static string NameOf(int id)
        {
            foreach (var pair in ids)
                if (pair.Value == id) return pair.Key;
            return "#" + id;
        }
    }
}
