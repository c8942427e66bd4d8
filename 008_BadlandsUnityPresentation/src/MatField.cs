using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation
{
    // The playmat's own field, drawn by the material's PlaymatField pass into a
    // picture that the material then samples.
    //
    // The picture does not animate, so it is drawn again only when the
    // material or the mesh's aspect changes.
    internal sealed class MatField : IDisposable
    {
        /// <summary>
        /// _MatAspect is shared with the soft layers and the state, so each helper sets it before
        /// drawing.
        /// </summary>
        private static readonly int FieldId = Shader.PropertyToID("_PlaymatField");
        private static readonly int ReadyId = Shader.PropertyToID("_PlaymatFieldReady");
        private static readonly int AspectId = Shader.PropertyToID("_MatAspect");

        // Wide, in roughly the mesh's own proportions.
        internal const int Wide = 1024;
        internal const int Tall = 320;

        private RenderTexture picture;

        // What the picture was last made for. Once this names the current
        // material and aspect, repeating the draw would only burn fill rate.
        private Material drawnFor;
        private Vector4 drawnAspect;

        private readonly CommandBuffer commands = new CommandBuffer { name = "Playmat's field" };

        internal static bool Has(Material mat)
        {
            return mat != null && mat.FindPass("PlaymatField") >= 0;
        }

        internal void Draw(Material mat, Transform mesh)
        {
            int pass = mat.FindPass("PlaymatField");
            if (pass < 0)
                return;
            var aspect = MatSoftLayers.Aspect(mesh);

            // A target lost by the device counts as missing and is remade, which forces a redraw.
            if (picture == null || !picture.IsCreated())
            {
                Release();
                picture = new RenderTexture(Wide, Tall, 0, RenderTextureFormat.ARGBHalf)
                {
                    name = "Playmat's field", filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };
                picture.Create();

                // A picture remade in a new target is the same as one replaced:
                // whatever it was last made for is gone.
                drawnFor = null;
            }

            // Redrawn when the material changes, and when the shape changes,
            // which the picture is made in.
            bool replayed = drawnFor != mat || drawnAspect != aspect;
            // For example, a mesh rescaled from 2×1 to 1×1 changes the aspect from (1, 0.5) to (1,
            // 1) and redraws the picture.
            if (replayed)
            {
                // Not ready while it is being drawn.
                mat.SetFloat(ReadyId, 0f);
                mat.SetVector(AspectId, aspect);
                commands.Clear();
                commands.SetRenderTarget(picture);
                // A full-screen triangle, not Blit: the material's own
                // vertex shader is what places it.
                commands.DrawProcedural(Matrix4x4.identity, mat, pass,
                    MeshTopology.Triangles, 3);
                Graphics.ExecuteCommandBuffer(commands);
                drawnFor = mat;
                drawnAspect = aspect;
            }

            // Set every frame, including when nothing was redrawn, so a newly worn copy gets the
            // existing picture.
            mat.SetTexture(FieldId, picture);
            mat.SetFloat(ReadyId, 1f);
        }

        public void Dispose()
        {
            commands.Release();
            Release();
        }

        private void Release()
        {
            if (picture == null)
                return;
            picture.Release();
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(picture);
            else
                UnityEngine.Object.DestroyImmediate(picture);
            picture = null;
        }
    }
}
