using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;

namespace iGraphics
{
	/// <summary>
	/// PSM用イメージ。
	/// </summary>
	public class ImageForPSM :
		Image
	{
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		internal ImageForPSM()
		{
			//なにもしない。
		}
		
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="bytes">イメージのバイト列。</param>
		internal ImageForPSM(Context ctx, int id, byte[] bytes, string hash)
			: base(ctx, id, bytes, hash)
		{
			m_ctx = ctx;
			
			//イメージを生成。
			Sce.PlayStation.Core.Imaging.Image image = new Sce.PlayStation.Core.Imaging.Image(bytes);

			// A failed decode is not rethrown; the raw bytes are written under Documents/ named by
			// hash, and an empty (0 x 0) image stands in for the undecoded one.
			try
			{
				image.Decode();
			}
			catch
			{
				//壊れたGIF? iPhoneは不正なGIFを表示する。
				//とりあえずファイルに書き出そうかな。
				System.IO.FileStream fs = new System.IO.FileStream("Documents/" + hash + ".gif", System.IO.FileMode.Create);
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs);
				bw.Write(bytes);
				bw.Close();
				fs.Close();
				image.Dispose();
				image = new Sce.PlayStation.Core.Imaging.Image(ImageMode.Rgba, new ImageSize(0, 0), new ImageColor(0, 0, 0, 0));
			}
			
			//横縦幅を設定。
			this.width = image.Size.Width;
			this.height = image.Size.Height;

			//ピクセルを設定。
			this.image = new byte[this.width * this.height * 4];
			// Four bytes per pixel, matching the RGBA layout that the atlas upload expects.
			image.ReadBuffer(this.image);
			
			//アルファを初期化。
			this.alpha = 1.0f;

			//メモリ領域を確保。
			this.texIndex = ctx.AddAtlasTexture(out this.uv, this.width, this.height, out this.uvIndex, 0);
			
			//リソースを破棄。
			image.Dispose();
		}
		
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="width">横幅。</param>
		/// <param name="height">縦幅。</param>
		/// <param name="color">色。</param>
		internal ImageForPSM(Context ctx, int id, int w, int h, int color, string hash)
			: base(ctx, id, w, h, color, hash)
		{
			m_ctx = ctx;

			//横縦幅を設定。
			this.width = w;
			this.height = h;
			
			//アルファを初期化。
			this.alpha = 1.0f;

			//ピクセルを設定。
			this.image = new byte[this.width * this.height * 4];
			// color is packed as ARGB, so 0x80FF0000 gives a=128, r=255, g=0, b=0. The buffer is
			// then written out in RGBA order.
			byte r = (byte)((color >> 16) & 0xff);
			byte g = (byte)((color >> 8) & 0xff);
			byte b = (byte)((color) & 0xff);
			byte a = (byte)((color >> 24) & 0xff);
			// A zero width or height yields an empty buffer, and the loop does not run.
			for (int i = 0; i < this.image.Length; i += 4)
			{
				this.image[i] = r;
				this.image[i + 1] = g;
				this.image[i + 2] = b;
				this.image[i + 3] = a;
			}
			
			//メモリ領域を確保。
			this.texIndex = ctx.AddAtlasTexture(out this.uv, this.width, this.height, out this.uvIndex, 0);
		}
		
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="font">フォント。</param>
		/// <param name="c">文字。</param>
		internal ImageForPSM(Context ctx, int id, Font ifont, char c, string hash)
			: base(ctx, id, ifont, c, hash)
		{
			m_ctx = ctx;

			//文字列を取得。
			string t = c.ToString();

			//イメージを生成。
			Sce.PlayStation.Core.Imaging.Font font = ((FontForPSM)ifont).PSFont;
			// The width comes from the measured glyph advance, so a zero-width character gives a
			// zero-width image.
			this.width = font.GetTextWidth(t, 0, t.Length);
			this.height = font.Metrics.Height;
			this.alpha = 1.0f;
			Sce.PlayStation.Core.Imaging.Image image = new Sce.PlayStation.Core.Imaging.Image(ImageMode.Rgba, new ImageSize(this.width, this.height), new ImageColor(0, 0, 0, 0));
			// Glyphs are drawn opaque white on a transparent background, which lets the renderer
			// tint them later.
			image.DrawText(t, new ImageColor(255, 255, 255, 255), font, new ImagePosition(0, 0));
			
			//ピクセルを設定。
			this.image = new byte[this.width * this.height * 4];
			image.ReadBuffer(this.image);

			//メモリ領域を確保。
			this.texIndex = ctx.AddAtlasTexture(out this.uv, this.width, this.height, out this.uvIndex, 0);
			
			//リソースを破棄。
			image.Dispose();
		}
		
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="font">フォント。</param>
		/// <param name="text">テキスト。</param>
		internal ImageForPSM(Context ctx, int id, Font ifont, string text, string hash)
			: base(ctx, id, ifont, text, hash)
		{
			int x = 0;
			int y = 0;
			int w;
			
			const float r = 1.0f;
			const float g = 1.0f;
			const float b = 1.0f;
			const float a = 1.0f;
			
			m_ctx = ctx;
			
			//スクリプトをチェック。
			text = Font.ScriptCheck(text, out x, out w);
			
			//イメージを生成。
			Sce.PlayStation.Core.Imaging.Font font = ((FontForPSM)ifont).PSFont;
			// Markers are stripped before measuring, so the marker text adds no width. The $x
			// offset widens the image so the shifted text still fits, and $w acts only as a
			// minimum width, never as a clamp.
			this.width = font.GetTextWidth(text, 0, text.Length) + x;
			if (this.width < w)
			{
				this.width = w;
			}
			// y is always 0, so the height is just the font height.
			this.height = font.Metrics.Height + y;
			this.alpha = 1.0f;
			Sce.PlayStation.Core.Imaging.Image image = new Sce.PlayStation.Core.Imaging.Image(ImageMode.Rgba, new ImageSize(this.width, this.height), new ImageColor(0, 0, 0, 0));
			image.DrawText(text, new ImageColor((int)(r * 255.0f), (int)(g * 255.0f), (int)(b * 255.0f), (int)(a * 255.0f)), font, new ImagePosition(x, y));
			
			//ピクセルを設定。
			this.image = new byte[this.width * this.height * 4];
			image.ReadBuffer(this.image);

			//メモリ領域を確保。
			this.texIndex = ctx.AddAtlasTexture(out this.uv, this.width, this.height, out this.uvIndex, 0);

			//リソースを破棄。
			image.Dispose();
		}

		/// <summary>
		/// 破棄。
		/// </summary>
		/// <param name="disposing">マネージリソースを破棄する場合はtrue。</param>
		public override void Dispose(bool disposing)
		{
			//アトラステクスチャを開放。
			m_ctx.ReleaseAtlasTexture(this.uv, this.texIndex, this.uvIndex);

			//なにがしかの処理。
			if (disposing)
			{
				// The atlas slot is released even when disposing is false; only the managed
				// references are kept in that case.
				this.texture = null;
				this.image = null;
			}
			m_ctx = null;
		}

		/// <summary>
		/// ピクセルを設定。
		/// </summary>
		/// <param name="ctx">コンテキスト。</param>
		public override void SetPixels(Context ctx)
		{
			if (image != null)
			{
				// Uploads the pixels only once; clearing image afterwards frees the CPU copy and
				// makes later calls do nothing.
				this.texture = (Texture2D)ctx.SetAtlasTexturePixels(this.texIndex, this.image, this.uv);
				this.framebuffer = (FrameBuffer)ctx.GetFrameBuffer(this.texIndex);
				this.image = null;
			}
		}

		/// <summary>
		/// ID。
		/// </summary>
		public override int ID
		{
			get { return this.texIndex; }
		}

		/// <summary>
		/// UV座標。
		/// </summary>
		public override Rectangle UV
		{
			get { return this.uv; }
		}

		/// <summary>
		/// 横幅。
		/// </summary>
		public override int Width
		{
			get { return this.width; }
		}

		/// <summary>
		/// 縦幅。
		/// </summary>
		public override int Height
		{
			get { return this.height; }
		}

		/// <summary>
		/// テクスチャ。
		/// </summary>
		public Texture2D Texture
		{
			get { return this.texture; }
		}
		
		/// <summary>
		/// FBO。
		/// </summary>
		public FrameBuffer Fbo
		{
			get { return framebuffer; }
		}
		
		/// <summary>
		/// アルファを取得。
		/// </summary>
		/// <returns>アルファ。</returns>
		public override float GetAlpha()
		{
			return this.alpha;
		}

		/// <summary>
		/// アルファを設定。
		/// </summary>
		/// <param name="al">アルファ。</param>
		public override void SetAlpha(float al)
		{
			this.alpha = al;
		}


		//OpenGLコンテキスト。
		private Context m_ctx;

		//フレームバッファ。
		private FrameBuffer framebuffer;
		//テクスチャ。
		private Texture2D texture;
		//Atlas.
		Rectangle uv;
		//イメージ。
		private byte[] image;
		int texIndex;
		int uvIndex;

		//横幅。
		private int width;
		//縦幅。
		private int height;
		//アルファ。
		private float alpha;

	}

}
