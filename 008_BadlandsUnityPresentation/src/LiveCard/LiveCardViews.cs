using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation.LiveCard
{
    /// The renderers showing each composite, and for each camera about to draw, the largest
    /// size each composite is shown at through it. That figure is handed to the composite's
    /// cache, which decides the resolution it is produced at.
    public static class LiveCardViews
    {
        /// <summary>
        /// The MeshFilter is read once when a view is added, so a view is replaced rather than
        /// duplicated when the same renderer is added again.
        /// </summary>
        static readonly List<(Renderer renderer, MeshFilter filter, LiveCardCache cache)> Views
            = new List<(Renderer, MeshFilter, LiveCardCache)>();

        static readonly Dictionary<LiveCardCache, Vector2Int> Wanted
            = new Dictionary<LiveCardCache, Vector2Int>();

        static readonly Plane[] Planes = new Plane[6];
        static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Guards the pipeline subscription so Measure is hooked up once however many views are
        /// added; it is never unhooked here.
        /// </summary>
        static bool listening;

        public static void Add(Renderer renderer, LiveCardCache cache)
        {
            for (var at = 0; at < Views.Count; at++)
            {
                if (Views[at].renderer == renderer)
                {
                    Views[at] = (renderer, renderer.GetComponent<MeshFilter>(), cache);
                    return;
                }
            }
            Views.Add((renderer, renderer.GetComponent<MeshFilter>(), cache));
            if (!listening)
            {
                RenderPipelineManager.beginCameraRendering += Measure;
                listening = true;
            }
        }

        /// <summary>
        /// Removes every renderer showing that cache, not one view.
        /// </summary>
        public static void Remove(LiveCardCache cache) => Views.RemoveAll(view => view.cache == cache);

        static void Measure(ScriptableRenderContext context, Camera camera)
        {
            // Preview and reflection cameras are skipped so their sizes never raise a cache's
            // resolution.
            if (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.SceneView)
            {
                return;
            }
            GeometryUtility.CalculateFrustumPlanes(camera, Planes);
            // Sizes are recomputed from scratch for each camera; a cache seen by no view this
            // camera gets no Want call.
            Wanted.Clear();

            // Walks backwards so RemoveAt does not skip the next view.
            for (var at = Views.Count - 1; at >= 0; at--)
            {
                var view = Views[at];
                var renderer = view.renderer;
                var filter = view.filter;
                var cache = view.cache;
                // A cache without a face is skipped but kept, since it may gain one later.
                if (renderer == null || filter == null || cache.Face == null)
                {
                    // The pooled MeshFilter can be destroyed without the Renderer noticing, and
                    // a dead view left in the list would both keep the cache drawing forever
                    // and feed the measurement a null.
                    if (renderer == null || filter == null)
                    {
                        Views.RemoveAt(at);
                    }
                    continue;
                }
                if (!renderer.enabled
                    || !renderer.gameObject.activeInHierarchy
                    || filter.sharedMesh == null
                    || (camera.cullingMask & (1 << renderer.gameObject.layer)) == 0
                    || !GeometryUtility.TestPlanesAABB(Planes, renderer.bounds))
                {
                    continue;
                }

                var seen = Seen(camera, renderer.transform, filter.sharedMesh.bounds);
                if (Wanted.TryGetValue(cache, out var held))
                {
                    // Several renderers can share a cache; it is asked for the largest width and
                    // the largest height seen, taken separately.
                    Wanted[cache] = new Vector2Int(Mathf.Max(held.x, seen.x), Mathf.Max(held.y, seen.y));
                }
                else
                {
                    Wanted[cache] = seen;
                }
            }

            foreach (var want in Wanted)
            {
                want.Key.Want(want.Value);
            }
        }

        /// How many pixels wide and high the corners of the quad's own rectangle reach once
        /// projected, taken at the depth of the mesh's near face. Zero while any corner is
        /// behind the lens.
        static Vector2Int Seen(Camera camera, Transform at, Bounds bounds)
        {
            // Corners are taken at the mesh's near depth, in the renderer's local space, so they
            // follow its scale and rotation.
            var depth = bounds.min.z;
            Corners[0] = Project(camera, at, bounds.min.x, bounds.max.y, depth);
            Corners[1] = Project(camera, at, bounds.max.x, bounds.max.y, depth);
            Corners[2] = Project(camera, at, bounds.max.x, bounds.min.y, depth);
            Corners[3] = Project(camera, at, bounds.min.x, bounds.min.y, depth);
            // A corner behind the camera would project mirrored, so a straddling card asks for
            // nothing.
            if (Corners[0].z <= 0 || Corners[1].z <= 0 || Corners[2].z <= 0 || Corners[3].z <= 0)
            {
                return Vector2Int.zero;
            }

            // A rotated card's screen footprint is the longer of each pair of opposite edges.
            // For a card face-on to the camera this is the width and the height.
            var width = Mathf.Max(Edge(Corners[0], Corners[1]), Edge(Corners[3], Corners[2]));
            var height = Mathf.Max(Edge(Corners[0], Corners[3]), Edge(Corners[1], Corners[2]));
            return new Vector2Int(Mathf.RoundToInt(width), Mathf.RoundToInt(height));
        }

        static Vector3 Project(Camera camera, Transform at, float x, float y, float z)
            => camera.WorldToScreenPoint(at.TransformPoint(new Vector3(x, y, z)));

        /// <summary>
        /// Only screen x and y count; the z that WorldToScreenPoint returns is depth.
        /// </summary>
        static float Edge(Vector3 from, Vector3 to) => Vector2.Distance(new Vector2(from.x, from.y), new Vector2(to.x, to.y));
    }
}
