// Stand-in for UnityEngine.Material: a blank placeholder material keeping its shader, colours, textures, values and keywords.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            name = source?.name ?? "";
            if (source == null) return;
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            foreach (var k in source.keywords) keywords.Add(k);
        }

        internal override Object CloneAsset() => new Material(this);

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale("_MainTex");
            set => SetTextureScale("_MainTex", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public string[] shaderKeywords
        {
            get => new List<string>(keywords).ToArray();
            set
            {
                keywords.Clear();
                if (value != null) foreach (var k in value) keywords.Add(k);
            }
        }

        /// <summary>A property exists once set; the main colour and texture always do.</summary>
        public bool HasProperty(string name) => values.ContainsKey(name) || name == "_Color" || name == "_MainTex";

        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        private T Get<T>(string name, T fallback) => values.TryGetValue(name, out var v) && v is T t ? t : fallback;

        public Color GetColor(string name) => Get(name, Color.white);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);

        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);

        public int GetInt(string name) => (int)Get(name, 0f);
        public void SetInt(string name, int value) => values[name] = (float)value;

        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public Vector4 GetVector(int nameID) => GetVector(Shader.NameOf(nameID));
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);

        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);

        public Vector2 GetTextureScale(string name) => Get(name + "_ST_scale", Vector2.one);
        public Vector2 GetTextureScale(int nameID) => GetTextureScale(Shader.NameOf(nameID));
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST_scale"] = value;
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(Shader.NameOf(nameID), value);

        public Vector2 GetTextureOffset(string name) => Get(name + "_ST_offset", Vector2.zero);
        public Vector2 GetTextureOffset(int nameID) => GetTextureOffset(Shader.NameOf(nameID));
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST_offset"] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.NameOf(nameID), value);

        /// <summary>Names of the texture properties set on it (the main texture always).</summary>
        public string[] GetTexturePropertyNames()
        {
            // Unity lists the texture properties the shader declares. This list comes only from
            // set values, so a texture the shader has but nobody set is missing.
            var names = new List<string> { "_MainTex" };
            foreach (var pair in values)
                if (pair.Value is Texture && pair.Key != "_MainTex") names.Add(pair.Key);
            return names.ToArray();
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var pair in mat.values) values[pair.Key] = pair.Value;
        }
    }
}
