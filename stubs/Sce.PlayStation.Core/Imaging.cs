// Stands in for the PlayStation Mobile SDK's imaging (Sce.PlayStation.Core.Imaging), doing the real
// work through SkiaSharp: PNG/JPEG/GIF/BMP decoding, images filled with a colour, text drawn and
// measured in the system's default typeface (found through fontconfig), pixels out as RGBA bytes
// with unpremultiplied alpha.
using System;
using System.IO;
using SkiaSharp;

namespace Sce.PlayStation.Core.Imaging
{
	public enum ImageMode
	{
		Rgba,
	}

	public enum FontAlias
	{
		System,
	}

	public enum FontStyle
	{
		Regular,
	}

	public struct ImageSize
	{
		public int Width;
		public int Height;

		public ImageSize(int width, int height)
		{
			this.Width = width;
			this.Height = height;
		}
	}

	public struct ImageColor
	{
		public int R;
		public int G;
		public int B;
		public int A;

		public ImageColor(int r, int g, int b, int a)
		{
			this.R = r;
			this.G = g;
			this.B = b;
			this.A = a;
		}
	}

	public struct ImagePosition
	{
		public int X;
		public int Y;

		public ImagePosition(int x, int y)
		{
			this.X = x;
			this.Y = y;
		}
	}

	public struct FontMetrics
	{
		public int Ascent;
		public int Descent;
		public int Height;
	}

	public class Font : IDisposable
	{
		private SKFont font;

		/// <summary>
		/// The system's default typeface at size pixels.
		/// </summary>
		public Font(FontAlias alias, int size, FontStyle style)
		{
			this.font = new SKFont(SKTypeface.Default, size);
			int ascent = (int)Math.Ceiling(-this.font.Metrics.Ascent);
			int descent = (int)Math.Ceiling(this.font.Metrics.Descent);
			this.Metrics = new FontMetrics { Ascent = ascent, Descent = descent, Height = ascent + descent };
		}

		public FontMetrics Metrics { get; private set; }

		internal SKFont SKFont
		{
			get { return this.font; }
		}

		/// <summary>
		/// The advance width of length characters of s from offset, rounded up.
		/// </summary>
		public int GetTextWidth(string s, int offset, int length)
		{
			return (int)Math.Ceiling(this.font.MeasureText(s.Substring(offset, length)));
		}

		public void Dispose()
		{
			this.font.Dispose();
		}
	}

	public class Image : IDisposable
	{
		private readonly byte[] data;
		private SKBitmap bitmap;

		/// <summary>
		/// Encoded image data; Size comes from its header, 0 x 0 when it is no image.
		/// </summary>
		public Image(byte[] bytes)
		{
			this.data = bytes;
			using (SKCodec codec = this.CreateCodec())
			{
				if (codec != null)
				{
					this.Size = new ImageSize(codec.Info.Width, codec.Info.Height);
				}
			}
		}

		/// <summary>
		/// An image of that size filled with that colour.
		/// </summary>
		public Image(ImageMode mode, ImageSize size, ImageColor color)
		{
			this.Size = size;
			this.bitmap = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
			this.bitmap.Erase(ToSKColor(color));
		}

		public ImageSize Size { get; private set; }

		/// <summary>
		/// Decodes the data; throws when it can't.
		/// </summary>
		public void Decode()
		{
			using (SKCodec codec = this.CreateCodec())
			{
				if (codec != null)
				{
					this.bitmap = SKBitmap.Decode(codec, new SKImageInfo(this.Size.Width, this.Size.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
				}
			}
			if (this.bitmap == null)
			{
				throw new InvalidDataException("The image data can't be decoded.");
			}
		}

		/// <summary>
		/// Draws text with the top-left of its line at position.
		/// </summary>
		public void DrawText(string text, ImageColor color, Font font, ImagePosition position)
		{
			using (SKCanvas canvas = new SKCanvas(this.bitmap))
			using (SKPaint paint = new SKPaint { Color = ToSKColor(color), IsAntialias = true })
			{
				canvas.DrawText(text, position.X, position.Y + font.Metrics.Ascent, font.SKFont, paint);
			}
		}

		/// <summary>
		/// Copies the pixels as RGBA bytes with unpremultiplied alpha into buffer.
		/// </summary>
		public void ReadBuffer(byte[] buffer)
		{
			if (this.bitmap == null)
			{
				return;
			}
			using (SKBitmap rgba = new SKBitmap(new SKImageInfo(this.bitmap.Width, this.bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul)))
			{
				this.bitmap.PeekPixels().ReadPixels(rgba.PeekPixels());
				rgba.GetPixelSpan().CopyTo(buffer);
			}
		}

		public byte[] ToBuffer()
		{
			byte[] buffer = new byte[this.Size.Width * this.Size.Height * 4];
			this.ReadBuffer(buffer);
			return buffer;
		}

		public void Dispose()
		{
			if (this.bitmap != null)
			{
				this.bitmap.Dispose();
			}
		}

		private SKCodec CreateCodec()
		{
			using (SKData skData = SKData.CreateCopy(this.data))
			{
				return SKCodec.Create(skData);
			}
		}

		private static SKColor ToSKColor(ImageColor color)
		{
			return new SKColor((byte)color.R, (byte)color.G, (byte)color.B, (byte)color.A);
		}
	}
}
