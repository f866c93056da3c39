using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;

namespace iGraphics
{
	/// <summary>
	/// PSM用フォント。
	/// </summary>
	public class FontForPSM :
		Font
	{
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		internal FontForPSM()
		{
			//なにもしない。
		}

		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="size">フォントサイズ。</param>
		internal FontForPSM(int size)
		{
			this.font = new Sce.PlayStation.Core.Imaging.Font(FontAlias.System, size, FontStyle.Regular);
		}
		
		/// <summary>
		/// 破棄。
		/// </summary>
		/// <param name="disposing">マネージリソースを破棄する場合はtrue。</param>
		protected override void Dispose(bool disposing)
		{
			if (this.font != null)
			{
				this.font.Dispose();
				this.font = null;
			}
		}

		/// <summary>
		/// アセントを取得。
		/// </summary>
		/// <returns>アセント。</returns>
		public override int GetAscent()
		{
			return this.font.Metrics.Ascent;
		}

		/// <summary>
		/// ディセントを取得。
		/// </summary>
		/// <returns>ディセント。</returns>
		public override int GetDescent()
		{
			return this.font.Metrics.Descent;
		}

		/// <summary>
		/// 高さを取得。
		/// </summary>
		/// <returns>高さ。</returns>
		public override int GetHeight()
		{
			return this.font.Metrics.Height;
		}

		/// <summary>
		/// 文字列の横幅を取得。
		/// </summary>
		/// <param name="s">文字列。</param>
		/// <param name="offset">オフセット。</param>
		/// <param name="length">文字列の長さ。文字列の最後尾まで取得する場合は-1。</param>
		/// <returns>文字列の横幅。</returns>
		public override int StringWidth(string s, int offset, int length)
		{
			//スクリプトチェック。
			int x;
			int w;
			// Markers are stripped first, so offset and length refer to the cleaned string rather
			// than the caller's original one.
			s = Font.ScriptCheck(s, out x, out w);

			if (length < 0)
			{
				// A negative length means measure to the end, for example "hello" with offset 1
				// gives length 4.
				length = s.Length - offset;
			}
			
			// A width from $w serves only as a minimum, as in the text images.
			int width = this.font.GetTextWidth(s, offset, length) + x;
			if (w > width)
			{
				return w;
			}
			else
			{
				return width;
			}
		}

		/// <summary>
		/// 指定の文字列のテクスチャデータを返却。
		/// </summary>
		public override object CreateStringTexture(string text, float r, float g, float b, float a)
		{
			//横縦幅を調べる。
			int width = font.GetTextWidth(text, 0, text.Length);
			int height = font.Metrics.Height;
			
			//横幅を2048で切り詰める。
			width = Math.Min(width, 2048);

			//文字列を表示するイメージを生成。
			Sce.PlayStation.Core.Imaging.Image image = new Sce.PlayStation.Core.Imaging.Image(ImageMode.Rgba, new ImageSize(width, height), new ImageColor(0, 0, 0, 0));
			image.DrawText(text, new ImageColor((int)(r * 255.0f), (int)(g * 255.0f), (int)(b * 255.0f), (int)(a * 255.0f)), font, new ImagePosition(0, 0));

			//イメージからテクスチャを生成。
			byte[] buffer = image.ToBuffer();
			Texture2D texture = new Texture2D(width, height, false, PixelFormat.Rgba);
			texture.SetPixels(0, buffer, 0, 0, width, height);
			// Nearest filtering combined with edge clamping keeps the glyph pixels crisp and stops
			// neighbouring texels from bleeding in at the borders.
			texture.SetFilter(TextureFilterMode.Nearest);
			texture.SetWrap(TextureWrapMode.ClampToEdge, TextureWrapMode.ClampToEdge);
			image.Dispose();
			
			return texture;
		}
		
		/// <summary>
		/// フォントを返却。
		/// </summary>
		public Sce.PlayStation.Core.Imaging.Font PSFont
		{
			get { return this.font; }
		}
		
		//フォント。
		private Sce.PlayStation.Core.Imaging.Font font;

	}
	
}
