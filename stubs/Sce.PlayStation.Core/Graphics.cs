// Stands in for the PlayStation Mobile SDK's renderer (Sce.PlayStation.Core.Graphics). No GPU is
// driven: a texture is an RGBA byte buffer of its size that SetPixels really writes into, and a
// frame buffer only keeps its colour target.
using System;

namespace Sce.PlayStation.Core.Graphics
{
	public enum PixelFormat
	{
		Rgba,
	}

	public enum TextureFilterMode
	{
		Nearest,
	}

	public enum TextureWrapMode
	{
		ClampToEdge,
	}

	public class Texture2D
	{
		public Texture2D(int width, int height, bool mipmap, PixelFormat format)
		{
			this.Width = width;
			this.Height = height;
			this.Pixels = new byte[width * height * 4];
		}

		public int Width { get; private set; }

		public int Height { get; private set; }

		/// <summary>
		/// The texture's RGBA bytes, row by row.
		/// </summary>
		public byte[] Pixels { get; private set; }

		public TextureFilterMode Filter { get; private set; }

		public TextureWrapMode WrapS { get; private set; }

		public TextureWrapMode WrapT { get; private set; }

		/// <summary>
		/// Copies dw x dh RGBA pixels into the texture at (dx, dy).
		/// </summary>
		public void SetPixels(int level, byte[] pixels, int dx, int dy, int dw, int dh)
		{
			for (int row = 0; row < dh; row++)
			{
				Array.Copy(pixels, row * dw * 4, this.Pixels, ((dy + row) * this.Width + dx) * 4, dw * 4);
			}
		}

		public void SetFilter(TextureFilterMode filter)
		{
			this.Filter = filter;
		}

		public void SetWrap(TextureWrapMode wrapS, TextureWrapMode wrapT)
		{
			this.WrapS = wrapS;
			this.WrapT = wrapT;
		}
	}

	public class FrameBuffer
	{
		/// <summary>
		/// The texture drawn into.
		/// </summary>
		public Texture2D ColorTarget { get; set; }
	}
}
