/*
 * Draws a fixed four-part figure (torso, two arms and legs) as a UI mesh stretched over the
 * graphic's pixel-adjusted rect in its single color.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ArenaCombat;

/// <summary>A theme-tinted generic biped pictogram; never reads game art or cosmetic equipment.</summary>
internal sealed class CreatureSilhouette : MaskableGraphic
{
        // Torso, arms and legs as normalized convex silhouette shapes.
        private static readonly Vector2[][] Shapes = {
            new[] { new Vector2(0.20f, 0.58f), new Vector2(0.30f, 0.80f), new Vector2(0.70f, 0.80f),
                new Vector2(0.80f, 0.58f), new Vector2(0.68f, 0.34f), new Vector2(0.32f, 0.34f) },
            new[] { new Vector2(0.22f, 0.68f), new Vector2(0.08f, 0.95f), new Vector2(0.38f, 0.79f) },
            new[] { new Vector2(0.78f, 0.68f), new Vector2(0.62f, 0.79f), new Vector2(0.92f, 0.95f) },
            new[] { new Vector2(0.15f, 0.08f), new Vector2(0.20f, 0.23f), new Vector2(0.35f, 0.35f),
                new Vector2(0.65f, 0.35f), new Vector2(0.80f, 0.23f), new Vector2(0.85f, 0.08f) }
        };

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = GetPixelAdjustedRect();
            foreach (Vector2[] shape in Shapes)
            {
                int first = mesh.currentVertCount;
                // Normalized points scale into the rect, so (0.5, 0.5) would land at its center;
                // every vertex shares UV zero.
                foreach (Vector2 point in shape)
                    mesh.AddVert(new Vector3(rect.xMin + point.x * rect.width,
                        rect.yMin + point.y * rect.height), color, Vector2.zero);
                // Fan triangulation from each shape's first vertex gives n-2 triangles, which
                // covers the shape correctly because each one is convex. The six-point torso
                // yields 4 triangles and each arm yields 1.
                for (int i = 1; i < shape.Length - 1; i++) mesh.AddTriangle(first, first + i, first + i + 1);
            }
        }
}
