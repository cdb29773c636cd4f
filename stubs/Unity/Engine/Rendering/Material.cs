// Stand-in for UnityEngine.Material, MaterialPropertyBlock and Shader (Unity engine): property values kept by id, no shading.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new();
        static readonly Dictionary<string, int> s_ids = new();

        Shader(string name) { this.name = name; }

        /// <summary>Every shader name is found (never null), the same object for the same name.</summary>
        public static Shader Find(string name)
        {
            name ??= "";
            // An unknown name makes a new shader here, instead of the null that Unity's
            // Shader.Find returns for a shader it does not have.
            if (!s_shaders.TryGetValue(name, out var shader) || shader == null)
            {
                s_shaders[name] = shader = new Shader(name);
            }
            return shader;
        }

        /// <summary>A stable id per property name for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    s_ids[name] = id = s_ids.Count + 1;
                }
                return id;
            }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_values = new();

        public void Clear() => m_values.Clear();
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;
    }

    public sealed class Material : Object
    {
        static readonly int s_colorId = Shader.PropertyToID("_Color");
        static readonly int s_mainTexId = Shader.PropertyToID("_MainTex");

        Dictionary<int, object> m_values = new();

        /// <summary>
        /// The shader argument is neither kept nor checked in this stub, whereas a Unity material
        /// is bound to its shader.
        /// </summary>
        public Material(Shader shader) { }

        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => m_values.TryGetValue(s_colorId, out var v) ? (Color)v : Color.white;
            set => m_values[s_colorId] = value;
        }

        public Texture mainTexture
        {
            get => m_values.TryGetValue(s_mainTexId, out var v) ? (Texture)v : null;
            set => m_values[s_mainTexId] = value;
        }

        /// <summary>A stand-in shader declares every property.</summary>
        public bool HasProperty(string name) => true;

        public void SetFloat(string name, float value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;

        internal override void ResetClone()
        {
            base.ResetClone();
            m_values = new Dictionary<int, object>(m_values);
        }
    }
}
