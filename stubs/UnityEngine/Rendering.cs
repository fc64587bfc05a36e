// Stand-in for Unity's meshes, renderers, materials, shaders and Animator. They hold their fields
// and draw nothing; Renderer.bounds is the world box of its mesh's bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Cube = 3 }

    public sealed class Mesh : Object
    {
        internal static readonly Mesh Cube = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
        public Bounds bounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        internal virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;

        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                var world = new Bounds(transform.position, Vector3.zero);
                if (mesh is null)
                    return world;
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z);
                    var point = new Bounds(transform.TransformPoint(corner), Vector3.zero);
                    if (i == 0)
                        world = point;
                    else
                        world.Encapsulate(point);
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        internal override Mesh DrawnMesh => sharedMesh;
    }

    public sealed class Shader : Object
    {
        /// <summary>The shaders this stand-in's render pipeline holds, with their colour properties.</summary>
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseColor" },
        };

        internal string[] _properties;

        /// <summary>
        /// Find knows only the names in Known and builds a new Shader on each call, while Unity
        /// looks up every shader included in the build; both give null when no shader has the name.
        /// </summary>
        public static Shader Find(string name) =>
            Known.TryGetValue(name, out string[] properties) ? new Shader { name = name, _properties = properties } : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; }

        public bool HasProperty(string name) => Array.IndexOf(shader._properties, name) >= 0;

        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public sealed class Animator : Behaviour
    {
        /// <summary>Stand-in: the state last played.</summary>
        public string playingState { get; private set; }

        /// <summary>
        /// Play only records stateName and ignores layer and normalizedTime; Unity's Animator would
        /// go on to run that state's animation.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) => playingState = stateName;
    }
}
