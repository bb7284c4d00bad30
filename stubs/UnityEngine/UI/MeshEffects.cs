// Stand-in for Unity UI's mesh effects: BaseMeshEffect, Shadow and Outline with their settings, and the
// vertex list (VertexHelper, UIVertex) an effect edits. Nothing is drawn, so no mesh is built for them.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }

    public class VertexHelper
    {
        private readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        public int currentVertCount => m_Vertices.Count;
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Vertices[i] = vertex;
    }

    [RequireComponent(typeof(Graphic))]
    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }
}
