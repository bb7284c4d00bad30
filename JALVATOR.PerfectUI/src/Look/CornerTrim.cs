/*
 * Keeps a framed panel's fills inside its frame by clamping their mesh vertices inward by a small
 * inset. Trim walks the panel and its direct children, and gives an InsetMesh effect to the
 * panel's own graphic, to a child named as a wash, and to every graphic under the texture child.
 * InsetMesh then clamps each vertex into the rect shrunk on all four sides whenever the graphic
 * rebuilds its mesh.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look
{
    /// <summary>
    /// Insets the fills of a framed panel by <see cref="Inset"/> on every side, so they stay inside
    /// the frame's corners.
    /// </summary>
    internal static class CornerTrim
    {
        internal const float Inset = 1.5f;

        /// <summary>Trims the panel's own graphic, its wash and every graphic under its texture.</summary>
        internal static void Trim(Transform framed)
        {
            if (framed == null) { return; }
            Add(framed.GetComponent<Graphic>());
            foreach (Transform child in framed)
            {
                // Only direct children are checked, and both wash names are accepted.
                if (child.name == "Wash" || child.name == "JALVATOR_Wash")
                {
                    Add(child.GetComponent<Graphic>());
                }
                else if (child.name == "JALVATOR_Texture")
                {
                    // The true argument includes inactive graphics, so they are trimmed before
                    // they are first shown.
                    foreach (Graphic fabric in child.GetComponentsInChildren<Graphic>(true))
                    {
                        Add(fabric);
                    }
                }
            }
        }

        private static void Add(Graphic g)
        {
            // A graphic that already has the effect is skipped, so trimming the same panel again
            // adds nothing.
            if (g == null || g.GetComponent<InsetMesh>() != null) { return; }
            Revert.Add<InsetMesh>(g.gameObject);
        }
    }

    internal sealed class InsetMesh : BaseMeshEffect
    {
        /// <summary>
        /// Insets per side in the order used below: x left, y bottom, z right, w top.
        /// </summary>
        internal Vector4 Sides = new Vector4(CornerTrim.Inset, CornerTrim.Inset, CornerTrim.Inset, CornerTrim.Inset);

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh.currentVertCount == 0) { return; }
            Rect r = graphic.rectTransform.rect;
            float minX = r.xMin + Sides.x, minY = r.yMin + Sides.y;
            float maxX = r.xMax - Sides.z, maxY = r.yMax - Sides.w;
            // A rect no wider or taller than both insets together, e.g. 3 × 3 with 1.5 each, would
            // collapse, so its mesh stays untouched.
            if (minX >= maxX || minY >= maxY) { return; }
            // UIVertex is a struct, so this copies the shared scratch value into a local that
            // PopulateUIVertex overwrites for each vertex.
            UIVertex v = Scratch;
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                Vector3 p = v.position;
                // A vertex on the left edge moves 1.5 inward, while a vertex already inside is
                // left where it is.
                p.x = Mathf.Clamp(p.x, minX, maxX);
                p.y = Mathf.Clamp(p.y, minY, maxY);
                v.position = p;
                vh.SetUIVertex(v, i);
            }
        }

        private static readonly UIVertex Scratch = new UIVertex();
    }
}
