/*
 * Builds a static display copy of an item prefab for an item stand. It collects the prefab's shown
 * mesh renderers, preferring the first LOD. Each mesh is copied with its materials onto a new
 * object under a root attached to the stand, placed by its pose relative to the prefab root. Fit
 * then shrinks the copy so its largest world-space side is at most 0.7. It also moves the copy so
 * its bounds center sits on the attach point, or its bottom for standing stands. The copies carry
 * only a MeshFilter and a MeshRenderer, so skinned meshes are shown as plain meshes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand
{
    internal static class ItemStandVisual
    {
        /// <summary>
        /// One buffer is shared by every Build call and emptied when Build finishes.
        /// </summary>
        private static readonly List<Renderer> Renderers = new List<Renderer>(16);

        /// <summary>
        /// Largest allowed side of the model's world-space bounds after fitting.
        /// </summary>
        private const float MaxSize = 0.7f;

        // builds a static copy of the prefab's shown meshes under the attach point
        internal static GameObject Build(ItemStand stand, GameObject prefab, Transform attach)
        {
            GameObject root = new GameObject("JALVATOR_AdvancedArmorStand_ItemModel");
            root.transform.SetParent(attach, false);
            // The root takes the prefab's layer, and each copy takes its source renderer's layer.
            root.layer = prefab.layer;

            // Inverse of the prefab root's transform. Combined with a renderer's localToWorld, it
            // gives that renderer's pose relative to the prefab root wherever the prefab sits.
            Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;
            CollectRenderers(prefab);

            foreach (Renderer renderer in Renderers)
            {
                Mesh mesh = MeshOf(renderer);
                if (mesh == null)
                {
                    continue;
                }

                GameObject copy = new GameObject(renderer.name);
                copy.layer = renderer.gameObject.layer;
                copy.transform.SetParent(root.transform, false);

                // Position comes from column 3, and rotation and scale are read from the matrix.
                // Any shear in the hierarchy is lost.
                Matrix4x4 local = toRoot * renderer.transform.localToWorldMatrix;
                copy.transform.localPosition = local.GetColumn(3);
                copy.transform.localRotation = local.rotation;
                copy.transform.localScale = local.lossyScale;

                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = copy.AddComponent<MeshRenderer>();
                // Materials are shared with the prefab, not copied.
                mr.sharedMaterials = renderer.sharedMaterials;
                mr.shadowCastingMode = renderer.shadowCastingMode;
                mr.receiveShadows = renderer.receiveShadows;
            }

            // Cleared, so the static list does not keep prefab renderers referenced after the
            // call.
            Renderers.Clear();
            Fit(stand, root, attach);
            return root;
        }

        private static void CollectRenderers(GameObject prefab)
        {
            Renderers.Clear();

            // prefer the first LOD, else fall back to all shown renderers
            LODGroup lodGroup = prefab.GetComponentInChildren<LODGroup>(true);
            if (lodGroup != null && lodGroup.lodCount > 0)
            {
                // LOD 0 holds the renderers with the most detail.
                foreach (Renderer renderer in lodGroup.GetLODs()[0].renderers)
                {
                    if (IsMesh(renderer) && IsShown(renderer, prefab.transform))
                    {
                        Renderers.Add(renderer);
                    }
                }

                // If LOD 0 had no shown mesh renderer, the code falls through to a scan of all
                // renderers.
                if (Renderers.Count > 0)
                {
                    return;
                }
            }

            // Inactive children are included, then filtered by IsShown.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (IsMesh(renderer) && IsShown(renderer, prefab.transform))
                {
                    Renderers.Add(renderer);
                }
            }
        }

        private static bool IsMesh(Renderer renderer)
        {
            return renderer is MeshRenderer || renderer is SkinnedMeshRenderer;
        }

        private static bool IsShown(Renderer renderer, Transform root)
        {
            if (!renderer.enabled)
            {
                return false;
            }

            // Walks up to the prefab root, so inactive objects above the root do not count. A
            // renderer outside the root's hierarchy is checked up to the scene root.
            for (Transform t = renderer.transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }

                if (t == root)
                {
                    break;
                }
            }

            return true;
        }

        private static Mesh MeshOf(Renderer renderer)
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                // A skinned renderer holds its own mesh, while a plain MeshRenderer gets it from
                // the MeshFilter beside it.
                return skinned.sharedMesh;
            }

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        // shrink oversized models and center them on the attach point
        private static void Fit(ItemStand stand, GameObject root, Transform attach)
        {
            Bounds bounds;
            if (!TryBounds(root, out bounds))
            {
                // A model without any measurable mesh is left unscaled and unmoved.
                return;
            }

            // Example: bounds of 1.4 × 0.2 × 0.1 give extent 1.4. The scale is multiplied by 0.7 /
            // 1.4 = 0.5, so the model ends up 0.7 long.
            float extent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            if (extent > MaxSize)
            {
                root.transform.localScale *= MaxSize / extent;
                // Bounds are measured again after scaling, because the offset below depends on
                // them.
                TryBounds(root, out bounds);
            }

            Vector3 seat = attach.position;
            Vector3 point = bounds.center;
            // Standing stands rest the model's bottom on the attach point; other orientations
            // center it there.
            if (stand.m_orientationType == ItemStand.Orientation.Standing)
            {
                point.y = bounds.min.y;
            }

            // A world-space shift, applied through position, so the chosen point lands exactly on
            // the seat.
            root.transform.position += seat - point;
        }

        private static bool TryBounds(GameObject root, out Bounds bounds)
        {
            bounds = new Bounds();
            bool found = false;

            // world bounds from the corners of each mesh's local bounds
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                Bounds local = filter.sharedMesh.bounds;
                Matrix4x4 toWorld = renderer.transform.localToWorldMatrix;

                Vector3 center = local.center;
                Vector3 extents = local.extents;
                // The three low bits of i pick the sign on x, y and z, which gives all eight
                // corners. Example: i = 5 gives +x, −y, +z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = new Vector3(
                        center.x + ((i & 1) == 0 ? -extents.x : extents.x),
                        center.y + ((i & 2) == 0 ? -extents.y : extents.y),
                        center.z + ((i & 4) == 0 ? -extents.z : extents.z));
                    Vector3 w = toWorld.MultiplyPoint3x4(p);
                    if (!found)
                    {
                        // The first corner starts a zero-size box, so the empty default box at the
                        // origin is never included.
                        bounds = new Bounds(w, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(w);
                    }
                }
            }

            // False when no child had a mesh, which tells Fit to leave the model as it is.
            return found;
        }
    }
}
