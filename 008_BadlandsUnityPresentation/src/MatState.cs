using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation
{
    // The playmat's own render state, kept by the material's PlaymatState pass
    // in two pictures, together with a pair of sprite pictures.
    public sealed class MatState : IDisposable
    {
        private static readonly int StateId = Shader.PropertyToID("_PlaymatState");
        private static readonly int ReadyId = Shader.PropertyToID("_PlaymatStateReady");
        private static readonly int PrevId = Shader.PropertyToID("_PlaymatStatePrev");
        private static readonly int SizeId = Shader.PropertyToID("_PlaymatStateSize");
        private static readonly int TimeId = Shader.PropertyToID("_PlaymatStateTime");
        private static readonly int AspectId = Shader.PropertyToID("_MatAspect");

        // The state picture's default size.
        public static readonly Vector2Int DefaultSize = new Vector2Int(64, 32);

        private readonly RenderTexture[] pictures = new RenderTexture[2];
        /// <summary>
        /// This index is the picture in pictures that the material reads.
        /// </summary>
        private int current;

        // The sprites and their shades.
        private readonly RenderTexture[] sprites = new RenderTexture[2];
        private readonly RenderTargetIdentifier[] spriteTargets =
            new RenderTargetIdentifier[2];
        private bool drewSprites;
        private readonly CommandBuffer commands = new CommandBuffer
        {
            name = "Playmat's state"
        };
        private readonly MaterialPropertyBlock own = new MaterialPropertyBlock();

        public static bool Keeps(Material mat)
        {
            return mat != null && mat.FindPass("PlaymatState") >= 0;
        }

        /// <summary>
        /// Moves the state on by one frame: the PlaymatState pass reads the last picture and
        /// writes the other, at the default size times <paramref name="scale"/>. Sprites given
        /// as (x, y, size, shade) instances are drawn into the sprite pictures by the
        /// PlaymatSprites pass; with none the sprite pictures are left as they were.
        /// </summary>
        public void Step(Material mat, Vector4 aspect, float time, Vector4[] instances, float scale)
        {
            int pass = mat.FindPass("PlaymatState");
            if (pass < 0)
                return;
            int wide = Mathf.Max(1, Mathf.RoundToInt(DefaultSize.x * scale));
            int tall = Mathf.Max(1, Mathf.RoundToInt(DefaultSize.y * scale));
            // Fresh pictures hold no state, so the material reads none until the first step.
            if (Made(pictures, wide, tall, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear,
                    "Playmat's state"))
                current = 0;
            int next = 1 - current;

            mat.SetVector(AspectId, aspect);
            mat.SetFloat(TimeId, time);
            mat.SetVector(SizeId, new Vector4(wide, tall, 1f / wide, 1f / tall));
            mat.SetTexture(PrevId, pictures[current]);
            commands.Clear();
            commands.SetRenderTarget(pictures[next]);
            commands.DrawProcedural(Matrix4x4.identity, mat, pass, MeshTopology.Triangles, 3);

            int spritePass = mat.FindPass("PlaymatSprites");
            if (instances != null && instances.Length > 0 && spritePass >= 0)
            {
                Made(sprites, wide, tall, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear,
                    "Playmat's sprites");
                for (int i = 0; i < sprites.Length; ++i)
                    spriteTargets[i] = new RenderTargetIdentifier(sprites[i]);
                own.Clear();
                own.SetVectorArray(SpritesInstancesId, instances);
                own.SetFloat(SpritesSizeId, instances.Length);
                own.SetVector(SpritesPixelsId, new Vector4(wide, tall, 1f / wide, 1f / tall));
                commands.SetRenderTarget(spriteTargets, spriteTargets[0]);
                commands.ClearRenderTarget(false, true, Color.clear);
                commands.DrawProcedural(Matrix4x4.identity, mat, spritePass,
                    MeshTopology.Triangles, 6 * instances.Length, 1, own);
                drewSprites = true;
            }
            Graphics.ExecuteCommandBuffer(commands);
            current = next;
        }

        public void Apply(Material mat)
        {
            // Unconditional: with no picture the material is told it is not
            // ready, rather than keeping the last one it was given.
            mat.SetTexture(StateId, pictures[current]);
            // The material is told it is ready only when the current picture exists.
            mat.SetFloat(ReadyId, pictures[current] != null ? 1f : 0f);
            // The sprite textures are left as they were until the sprites have been drawn once.
            if (drewSprites)
            {
                mat.SetTexture(SpritesId, sprites[0]);
                mat.SetTexture(ShadesId, sprites[1]);
            }
            mat.SetFloat(SpritesReadyId, drewSprites ? 1f : 0f);
        }

        // The same into a property block, where the state is set only when
        // there is a picture.
        public void Apply(MaterialPropertyBlock block)
        {
            // With no picture the block keeps any state it already held, unlike the material
            // version.
            if (pictures[current] != null)
            {
                block.SetTexture(StateId, pictures[current]);
                block.SetFloat(ReadyId, 1f);
            }
            if (drewSprites)
            {
                block.SetTexture(SpritesId, sprites[0]);
                block.SetTexture(ShadesId, sprites[1]);
            }
            block.SetFloat(SpritesReadyId, drewSprites ? 1f : 0f);
        }

        public void Dispose()
        {
            commands.Release();
            Release(pictures);
            Release(sprites);
        }

        private static readonly int SpritesId = Shader.PropertyToID("_PlaymatSprites");
        private static readonly int ShadesId = Shader.PropertyToID("_PlaymatSpriteShades");
        private static readonly int SpritesReadyId = Shader.PropertyToID("_PlaymatSpritesReady");
        private static readonly int SpritesSizeId = Shader.PropertyToID("_PlaymatSpritesSize");
        private static readonly int SpritesInstancesId = Shader.PropertyToID("_PlaymatSpritesInstances");
        private static readonly int SpritesPixelsId = Shader.PropertyToID("_PlaymatSpritesPixels");

        // Remade when missing, lost or of another size.
        private static bool Made(RenderTexture[] made, int wide, int tall,
            RenderTextureFormat format, FilterMode filter, string name)
        {
            // Only the first picture is tested: both are made together at one size.
            if (made[0] != null && made[0].IsCreated() &&
                made[0].width == wide && made[0].height == tall)
                return false;
            Release(made);
            for (int i = 0; i < made.Length; ++i)
            {
                made[i] = new RenderTexture(wide, tall, 0, format)
                {
                    name = name + " " + i, filterMode = filter, wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };
                made[i].Create();
            }
            return true;
        }

        private static void Release(RenderTexture[] made)
        {
            for (int i = 0; i < made.Length; ++i)
            {
                if (made[i] == null)
                    continue;
                made[i].Release();
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(made[i]);
                else
                    UnityEngine.Object.DestroyImmediate(made[i]);
                made[i] = null;
            }
        }

    }
}
