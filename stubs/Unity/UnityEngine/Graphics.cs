// Stand-in for Unity's rendering side. There is no renderer and no GPU here: SystemInfo reports
// GraphicsDeviceType.Null, and meshes, materials, renderers, animators and line renderers hold their values
// and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public class Shader : Object
    {
        // No shader can be compiled without a GPU: every lookup finds a shader that is not supported.
        public static Shader Find(string name) => new Shader { name = name };
        public bool isSupported => false;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = -1;
        /// <summary>
        /// This stub reports a property only after SetColor or SetInt has set that name, so a new
        /// Material has none, unlike Unity, which checks the properties of the material's shader.
        /// </summary>
        public bool HasProperty(string name) => m_Properties.ContainsKey(name);
        public void SetColor(string name, Color value) => m_Properties[name] = value;
        public void SetInt(string name, int value) => m_Properties[name] = value;
        public void EnableKeyword(string keyword) { }    // no shaders to switch
        public void DisableKeyword(string keyword) { }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The getter returns the shared mesh itself in this stub, unlike Unity, which hands out a
        /// copy of the shared mesh on first access so edits stay on this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// The getter returns the shared material itself in this stub, unlike Unity, which gives
        /// this renderer its own copy on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    // A flat terrain: no heightmap is loaded, so the surface is level with the terrain's origin.
    public class Terrain : Behaviour
    {
        public static Terrain activeTerrain => FindAnyObjectByType<Terrain>();
        public TerrainData terrainData { get; set; } = new TerrainData();
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }

    public class TerrainData : Object
    {
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];
        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, value);
        }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_Positions.Length; i++) m_Positions[i] = positions[i];
        }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> m_Keys = new List<Keyframe>();
        public int AddKey(float time, float value)
        {
            m_Keys.Add(new Keyframe(time, value));
            m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            // A second key at an existing time is added anyway, and the index of the first key
            // with that time is returned, unlike Unity, which adds nothing and returns -1.
            return m_Keys.FindIndex(k => k.time == time);
        }
        public Keyframe[] keys => m_Keys.ToArray();
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_Pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[Math.Max(0, width * height)];
        }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[Math.Max(0, blockWidth * blockHeight)];
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                {
                    int sx = x + col, sy = y + row;
                    if (sx >= 0 && sx < width && sy >= 0 && sy < height)
                        block[row * blockWidth + col] = m_Pixels[sy * width + sx];
                }
            return block;
        }
        /// <summary>
        /// Any array length is taken here with no check against width times height, unlike Unity,
        /// which rejects an array of the wrong size.
        /// </summary>
        public void SetPixels(Color[] colors) => m_Pixels = (Color[])colors.Clone();
        public void Apply() { }
    }

    // A sprite is art; here it is a blank placeholder with its texture and rectangle.
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public struct AnimatorStateInfo
    {
        internal string m_Name;
        public bool IsName(string name) => m_Name == name;
        public bool loop => false;
        // no clip plays: a state is never past its start
        public float normalizedTime => 0f;
    }

    public class RuntimeAnimatorController : Object { }

    // Holds the state asked for; no clip is played, so a state never ends by itself.
    public class Animator : Behaviour
    {
        private string m_State;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;
        public void Play(string stateName) => m_State = stateName;
        /// <summary>
        /// The layer index is ignored here: every layer reports the last state passed to Play, even
        /// a name the controller does not have.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_Name = m_State };
    }

    // uGUI's root: lives here (not in UnityEngine.UI) as in Unity.
    public class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
