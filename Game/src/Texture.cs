/*
 * Uploads a bitmap into a new OpenGL 2D texture and keeps its pixel size. Callers can bind it for
 * drawing and delete it by disposing. Every GL call here needs a current GL context, and the
 * constructor leaves the new texture bound.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using OpenTK.Graphics.OpenGL;

namespace Game
{
    // An OpenGL 2D texture made from a bitmap, drawn the bitmap's size; nearest filtering for pixel art.
    class Texture : IDisposable
    {
        private int texture_id;

        public int Width;
        public int Height;

        public Texture(Bitmap bitmap)
        {
            Width = bitmap.Width;
            Height = bitmap.Height;
            texture_id = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, texture_id);
            // Locking as 32bpp ARGB lays each pixel out in memory as B, G, R, A bytes, which is
            // why the upload below declares Bgra.
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, Width, Height, 0, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
            // Scan0 is only valid while the bits are locked, so the unlock has to come after
            // TexImage2D has read them.
            bitmap.UnlockBits(data);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        }

        public void Bind()
        {
            GL.BindTexture(TextureTarget.Texture2D, texture_id);
        }

        public void Dispose()
        {
            GL.DeleteTexture(texture_id);
        }
    }
}
