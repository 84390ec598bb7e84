// Stand-in for the engine: physics, rendering, text mesh, camera, layers and key codes.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { Escape = 27 }

    public enum RigidbodyConstraints { FreezeAll = 126 }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity;
        public RigidbodyConstraints constraints;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public static class Physics
    {
        internal static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider a, Collider b) => ignored.Add(Key(a, b));

        public static bool GetIgnoreCollision(Collider a, Collider b) => a != null && b != null && ignored.Contains(Key(a, b));
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "", "", "", "", "UI", "", "", "", "character", "piece", "terrain" };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(names, layerName);
    }

    public class Material : Object { }

    public class Sprite : Object { }

    public class Font : Object
    {
        public Material material = new Material();
        public Font(string name) => this.name = name;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// A plain field shared as assigned, whereas Unity's material getter hands back a copy of
        /// the material that belongs to this renderer alone.
        /// </summary>
        public Material material;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LODGroup : Component
    {
        public bool enabled = true;
    }

    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion;
    }

    public sealed class Light : Behaviour { }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first active, enabled camera in creation order whatever its tag, whereas
        /// Unity looks for an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (var o in Object.live.Values)
                    if (o is Camera c && c.isActiveAndEnabled) return c;
                return null;
            }
        }
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextAlignment { Center }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Truncate }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public TextAnchor anchor;
        public TextAlignment alignment;
        public int fontSize;
        public float characterSize;
        public Color color;
        public Font font;
    }
}
