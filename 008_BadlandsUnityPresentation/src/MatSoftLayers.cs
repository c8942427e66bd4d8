using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation
{
    // The playmat's soft pictures, drawn by the mat's own passes into two pairs
    // of targets that the mat then samples: a moving pair, drawn every frame,
    // and a still pair, drawn again only when the material or the mesh's
    // aspect changes.
    internal sealed class MatSoftLayers : IDisposable
    {
        private static readonly int AspectId = Shader.PropertyToID("_MatAspect");
        private static readonly int TimeId = Shader.PropertyToID("_PlaymatSoftTime");
        private static readonly int[] MovingIds =
        {
            Shader.PropertyToID("_PlaymatSoft0"),
            Shader.PropertyToID("_PlaymatSoft1"),
        };
        private static readonly int[] StillIds =
        {
            Shader.PropertyToID("_PlaymatStatic0"),
            Shader.PropertyToID("_PlaymatStatic1"),
        };

        // The moving layers' size; the still ones are StillScale times larger.
        internal const int Wide = 640;
        internal const int Tall = 200;
        internal const int StillScale = 2;

        private readonly RenderTexture[] moving = new RenderTexture[2];
        private readonly RenderTexture[] still = new RenderTexture[2];
        private readonly RenderTargetIdentifier[] movingTargets = new RenderTargetIdentifier[2];
        private readonly RenderTargetIdentifier[] stillTargets = new RenderTargetIdentifier[2];
        private readonly CommandBuffer commands = new CommandBuffer
        {
            name = "Playmat's soft layers"
        };

        // What the still layers were last drawn for: they are drawn again only
        // when this changes or the pictures are remade.
        private Material stillFor;
        private Vector4 stillAspect;

        internal void Draw(Material mat, Transform mesh)
        {
            int movingPass = mat.FindPass("PlaymatSoft");
            int stillPass = mat.FindPass("PlaymatStatic");
            // Without both passes nothing is set, and the mat keeps whatever textures it had.
            if (movingPass < 0 || stillPass < 0)
                return;

            var aspect = Aspect(mesh);
            mat.SetVector(AspectId, aspect);
            // This is the clock of the moving layers. The still layers do not depend on it.
            mat.SetFloat(TimeId, Time.time);

            Made(moving, movingTargets, Wide, Tall, "Playmat's moving layers");
            // Each pair is checked and remade on its own, and only the still pair's remake forces
            // its redraw.
            bool remade = Made(still, stillTargets, Wide * StillScale, Tall * StillScale,
                "Playmat's still layers");

            commands.Clear();
            // The still layers are redrawn before the moving ones, into the same command buffer.
            if (remade || stillFor != mat || stillAspect != aspect)
            {
                // Both pictures of a pair are written by a single pass at once, with the first
                // picture's target used for depth.
                commands.SetRenderTarget(stillTargets, stillTargets[0]);
                commands.DrawProcedural(Matrix4x4.identity, mat, stillPass,
                    MeshTopology.Triangles, 3);
                stillFor = mat;
                stillAspect = aspect;
            }
            commands.SetRenderTarget(movingTargets, movingTargets[0]);
            commands.DrawProcedural(Matrix4x4.identity, mat, movingPass,
                MeshTopology.Triangles, 3);
            Graphics.ExecuteCommandBuffer(commands);

            for (int i = 0; i < 2; ++i)
            {
                mat.SetTexture(MovingIds[i], moving[i]);
                mat.SetTexture(StillIds[i], still[i]);
            }
        }

        // The mesh's width and depth in the world, the larger of the two scaled to 1.
        internal static Vector4 Aspect(Transform mesh)
        {
            // The columns' lengths are the world scale along local x and z, so rotation does not
            // change them.
            float width = mesh.localToWorldMatrix.GetColumn(0).magnitude;
            float depth = mesh.localToWorldMatrix.GetColumn(2).magnitude;
            // The floor of 1e-5 keeps a mesh scaled to zero from dividing by zero. For example, a
            // width of 3 and a depth of 1.5 give (1, 0.5).
            float big = Mathf.Max(Mathf.Max(width, depth), 1e-5f);
            return new Vector4(width / big, depth / big, 0f, 0f);
        }

        public void Dispose()
        {
            commands.Release();
            Release(moving);
            Release(still);
        }

        private static bool Made(RenderTexture[] pictures, RenderTargetIdentifier[] targets,
            int wide, int tall, string name)
        {
            // Only the first picture is tested, because a pair is always made and released
            // together.
            if (pictures[0] != null && pictures[0].IsCreated())
                return false;
            Release(pictures);
            for (int i = 0; i < pictures.Length; ++i)
            {
                // Filtered: the pictures are stretched over the mat.
                pictures[i] = new RenderTexture(wide, tall, 0,
                    RenderTextureFormat.ARGBHalf)
                {
                    name = name + " " + i, filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };
                pictures[i].Create();
                targets[i] = new RenderTargetIdentifier(pictures[i]);
            }
            return true;
        }

        private static void Release(RenderTexture[] pictures)
        {
            for (int i = 0; i < pictures.Length; ++i)
            {
                if (pictures[i] == null)
                    continue;
                pictures[i].Release();
                UnityEngine.Object.Destroy(pictures[i]);
                pictures[i] = null;
            }
        }
    }
}
