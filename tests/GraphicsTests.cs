/*
 * Checks the graphics library's Font and Image against Sce.PlayStation.Core graphics and imaging,
 * reading the results back from the bytes in Texture2D.Pixels. Each test gets a fresh Context, so
 * atlas pages start empty, and a font from CreateFont(24). Images are placed in the atlas when
 * created, uploaded by SetPixels, and their UV is turned back into page pixels to compare bytes or
 * check that regions don't overlap.
 */
using System;
using System.IO;
using System.Linq;
using iGraphics;
using Sce.PlayStation.Core.Graphics;
using SkiaSharp;
using Xunit;

namespace tests
{
	public class GraphicsTests
	{
		private readonly Context ctx = new Context();
		private readonly Font font = Font.CreateFont(24);

		/// <summary>
		/// The RGBA bytes that stand in the image's page at its UV.
		/// </summary>
		private static byte[] Region(Image image)
		{
			Texture2D page = ((ImageForPSM)image).Texture;
			// UV times page size gives the pixel origin: on a 2048 page, UV.X 0.5 is column 1024.
			int x = (int)(image.UV.X * page.Width);
			int y = (int)(image.UV.Y * page.Height);
			byte[] region = new byte[image.Width * image.Height * 4];
			for (int row = 0; row < image.Height; row++)
			{
				// Copies one row of Width × 4 bytes from the page into the packed region.
				Array.Copy(page.Pixels, ((y + row) * page.Width + x) * 4, region, row * image.Width * 4, image.Width * 4);
			}
			return region;
		}

		/// <summary>
		/// Text drawn in that colour on transparent: every pixel is that colour or clear, and some
		/// are opaque.
		/// </summary>
		private static void AssertText(byte[] rgba, byte r, byte g, byte b)
		{
			int[] pixels = Enumerable.Range(0, rgba.Length / 4).ToArray();
			// Each pixel must be fully transparent or exactly the given colour; antialiased edges
			// pass because the bytes carry unpremultiplied alpha.
			Assert.All(pixels, i => Assert.True(rgba[i * 4 + 3] == 0 || (rgba[i * 4] == r && rgba[i * 4 + 1] == g && rgba[i * 4 + 2] == b)));
			// Requiring both an opaque and a clear pixel rejects an image that is all blank or all
			// filled.
			Assert.Contains(pixels, i => rgba[i * 4 + 3] == 255);
			Assert.Contains(pixels, i => rgba[i * 4 + 3] == 0);
		}

		[Fact]
		public void FontsMeasureTextAndAreReleased()
		{
			Assert.True(this.font.GetAscent() > 0 && this.font.GetDescent() > 0);
			Assert.Equal(this.font.GetAscent() + this.font.GetDescent(), this.font.GetHeight());
			Assert.True(this.font.StringWidth("Hello", 0, -1) > this.font.StringWidth("Hell", 0, -1));
			Assert.Equal(this.font.StringWidth("ell", 0, 3), this.font.StringWidth("Hello", 1, 3));
			// A length of -1 runs to the end, so "Hello" from offset 1 measures "ello".
			Assert.Equal(this.font.StringWidth("ello", 0, -1), this.font.StringWidth("Hello", 1, -1));

			Font.DisposeFont(this.font);
			Assert.Null(((FontForPSM)this.font).PSFont);
		}

		[Fact]
		public void MarkersOffsetAndFixTheWidthAndCanBeChanged()
		{
			int plain = this.font.StringWidth("ab", 0, -1);
			Assert.Equal(plain + 7, this.font.StringWidth("a$x<7>b", 0, -1));
			// "$w<5>" adds nothing to StringWidth.
			Assert.Equal(plain, this.font.StringWidth("$w<5>ab", 0, -1));
			Assert.Equal(plain, Image.CreateTextImage(this.ctx, 0, this.font, "$w<5>ab", "min").Width);
			// "$w<n>" widens the text image only when n exceeds the text width: 5 leaves "ab" at
			// its own width, 100 gives 100.
			Assert.Equal(100, Image.CreateTextImage(this.ctx, 0, this.font, "ab$w<100>", "min").Width);

			// A '>' before the begin marker doesn't hide the marker.
			Assert.Equal(this.font.StringWidth("a>b", 0, -1) + 7, this.font.StringWidth("a>b$x<7>", 0, -1));

			Font.SetScriptString(Font.TScriptType.kOffsetX, "[x", "]]");
			try
			{
				Assert.Equal(plain + 7, this.font.StringWidth("a[x7]]b", 0, -1));
			}
			finally
			{
				// The marker setting is shared through the Font type, so it is put back even when
				// the assertion fails, or later tests would see "[x" and "]]".
				Font.SetScriptString(Font.TScriptType.kOffsetX, "$x<", ">");
			}
		}

		[Fact]
		public void StringTextureHoldsTheTextInItsColourUpTo2048Wide()
		{
			// The test expects colour arguments 1, 0, 0 to come out as the bytes 255, 0, 0.
			Texture2D texture = (Texture2D)this.font.CreateStringTexture("Hello", 1, 0, 0, 1);
			Assert.Equal(this.font.StringWidth("Hello", 0, -1), texture.Width);
			Assert.Equal(this.font.GetHeight(), texture.Height);
			AssertText(texture.Pixels, 255, 0, 0);

			// Two hundred 'W's are far wider than 2048, so the width stops at 2048, the size of an
			// atlas page.
			Assert.Equal(2048, ((Texture2D)this.font.CreateStringTexture(new string('W', 200), 1, 1, 1, 1)).Width);
		}

		[Fact]
		public void ImageDataIsDecodedIntoItsAtlasRegion()
		{
			SKBitmap bitmap = new SKBitmap(3, 2);
			bitmap.Erase(new SKColor(10, 20, 30));
			// Pixel (2, 1) of a 3-wide image is pixel 1 × 3 + 2 = 5, at byte offset 20.
			bitmap.SetPixel(2, 1, new SKColor(200, 100, 50));
			byte[] png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();

			Image image = Image.CreateImage(this.ctx, 0, png, "png");
			image.SetPixels(this.ctx);
			Assert.Equal(3, image.Width);
			Assert.Equal(2, image.Height);
			byte[] rgba = Region(image);
			Assert.Equal(new byte[] { 10, 20, 30, 255 }, rgba.Take(4));
			Assert.Equal(new byte[] { 200, 100, 50, 255 }, rgba.Skip(20));
		}

		[Fact]
		public void CleanGifImageZeroesWhatFollowsTheTrailerOfAGifOnly()
		{
			foreach (string version in new string[] { "87a", "89a" })
			{
				byte[] gif = ("GIF" + version + ";body;junk").Select(c => (byte)c).ToArray();
				Image.CleanGifImage(gif);
				// The ';' right after the version is kept; only the four bytes after the later ';'
				// become zeros, and the length stays the same.
				Assert.Equal(("GIF" + version + ";body;\0\0\0\0").Select(c => (byte)c), gif);
			}
			foreach (string other in new string[] { "GIF88a;body;junk", "PNG89a;body;junk" })
			{
				byte[] data = other.Select(c => (byte)c).ToArray();
				Image.CleanGifImage(data);
				Assert.Equal(other.Select(c => (byte)c), data);
			}
		}

		[Fact]
		public void DataThatDoesNotDecodeIsWrittenToDocumentsAndTheImageStillComesBack()
		{
			Directory.CreateDirectory("Documents");
			byte[] data = "not an image"u8.ToArray();
			Image image = Image.CreateImage(this.ctx, 3, data, "broken");
			// Data that doesn't decode is written as Documents/<name>.gif, which is why the folder
			// is created first.
			Assert.Equal(data, File.ReadAllBytes("Documents/broken.gif"));
			Assert.Equal(0, image.Width);
			// An image of width 0 must still survive SetPixels and Dispose.
			image.SetPixels(this.ctx);
			image.Dispose();
		}

		[Fact]
		public void ColourImageIsArgbInRgbaOut()
		{
			// 0x80FF2010 is ARGB, so alpha 0x80, red 0xFF, green 0x20, blue 0x10; unchecked lets
			// the value above int.MaxValue become a negative int.
			Image image = Image.CreateImage(this.ctx, 0, 3, 2, unchecked((int)0x80FF2010), "colour");
			image.SetPixels(this.ctx);
			Assert.Equal(6, Region(image).Length / 4);
			Assert.All(Region(image).Chunk(4), pixel => Assert.Equal(new byte[] { 0xFF, 0x20, 0x10, 0x80 }, pixel));
		}

		[Fact]
		public void CharAndTextImagesAreWhiteTextOnTransparentWithMarkersApplied()
		{
			Image c = Image.CreateCharImage(this.ctx, 0, this.font, 'A', "A");
			c.SetPixels(this.ctx);
			Assert.Equal(this.font.StringWidth("A", 0, -1), c.Width);
			Assert.Equal(this.font.GetHeight(), c.Height);
			AssertText(Region(c), 255, 255, 255);

			Image text = Image.CreateTextImage(this.ctx, 0, this.font, "$x<4>Hi", "Hi");
			text.SetPixels(this.ctx);
			Assert.Equal(this.font.StringWidth("Hi", 0, -1) + 4, text.Width);
			byte[] rgba = Region(text);
			AssertText(rgba, 255, 255, 255);
			// The offset leaves the first four columns clear.
			Assert.All(Enumerable.Range(0, text.Height), row => Assert.Equal(0, rgba[(row * text.Width + 3) * 4 + 3]));
		}

		[Fact]
		public void SetPixelsUploadsAndDisposeFreesTheRegion()
		{
			Image image = Image.CreateImage(this.ctx, 0, 10, 10, -1, "white");
			image.SetPixels(this.ctx);
			ImageForPSM psm = (ImageForPSM)image;
			Assert.NotNull(psm.Texture);
			// Each Context page sets its frame buffer's colour target to its own texture.
			Assert.Same(psm.Texture, psm.Fbo.ColorTarget);

			image.Dispose();
			Image next = Image.CreateImage(this.ctx, 0, 10, 10, -1, "next");
			// Context picks the smallest free area that fits, so a freed region of the same size
			// is reused before the rest of the page.
			Assert.Equal(image.UV, next.UV);
			Assert.Equal(image.ID, next.ID);
		}

		[Fact]
		public void AtlasRegionsNeverOverlapAndAFullPageGivesANewOne()
		{
			int[][] sizes = { new[] { 300, 40 }, new[] { 20, 500 }, new[] { 700, 700 }, new[] { 50, 50 }, new[] { 0, 10 }, new[] { 1, 1 } };
			Image[] images = sizes.Select(size => Image.CreateImage(this.ctx, 0, size[0], size[1], 0, "")).ToArray();
			images[2].Dispose();
			// The 600 × 800 image goes where the freed 700 × 700 one was, among sizes that include
			// a zero width.
			images[2] = Image.CreateImage(this.ctx, 0, 600, 800, 0, "");
			foreach (Image a in images)
			{
				foreach (Image b in images.Where(b => b != a))
				{
					// Strict comparisons, so regions may touch but not share area.
					Assert.False(a.UV.X < b.UV.X + b.UV.Width && b.UV.X < a.UV.X + a.UV.Width && a.UV.Y < b.UV.Y + b.UV.Height && b.UV.Y < a.UV.Y + a.UV.Height);
				}
			}
			Assert.All(images, image => Assert.Equal(0, image.ID));

			// 2048 × 2000 no longer fits on page 0, so a new page is added.
			Assert.Equal(1, Image.CreateImage(this.ctx, 0, 2048, 2000, 0, "").ID);
			// Pages are searched from 0, so a small image still lands on page 0.
			Assert.Equal(0, Image.CreateImage(this.ctx, 0, 64, 64, 0, "").ID);
		}
	}
}
