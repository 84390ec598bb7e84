// Stand-in for the engine: physics, rendering, text mesh, camera, layers and key codes.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public enum RigidbodyConstraints { None = 0, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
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

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) return;
            if (ignore) ignored.Add(Key(a, b)); else ignored.Remove(Key(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => a != null && b != null && ignored.Contains(Key(a, b));
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "", "", "", "", "UI", "", "", "", "character", "piece", "terrain" };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
    }

    public class Material : Object { }

    public class Sprite : Object { }

    public class Font : Object
    {
        public Material material = new Material();
        public Font() { }
        public Font(string name) { this.name = name; material.name = name; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LODGroup : Component
    {
        public bool enabled = true;
    }

    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion = true;
    }

    public sealed class Light : Behaviour { }

    public sealed class Camera : Behaviour
    {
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

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public TextAnchor anchor;
        public TextAlignment alignment;
        public int fontSize;
        public float characterSize = 1f;
        public Color color = Color.white;
        public Font font;
    }
}
