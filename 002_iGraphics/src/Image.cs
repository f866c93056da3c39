using System;

namespace iGraphics
{
	/// <summary>
	/// イメージ。
	/// </summary>
	public class Image :
		IDisposable
	{
		/// <summary>
		/// イメージを生成。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="bytes">イメージのバイト列。</param>
		/// <returns>イメージ。</returns>
		public static Image CreateImage(Context ctx, int id, byte[] bytes, string hash)
		{
			// The factories always return the PSM subclass, so callers can cast to ImageForPSM for
			// Texture and Fbo.
			return new ImageForPSM(ctx, id, bytes, hash);
		}
		
		/// <summary>
		/// イメージを生成。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="width">横幅。</param>
		/// <param name="height">縦幅。</param>
		/// <param name="color">色。</param>
		/// <returns>イメージ。</returns>
		public static Image CreateImage(Context ctx, int id, int width, int height, int color, string hash)
		{
			return new ImageForPSM(ctx, id, width, height, color, hash);
		}

		/// <summary>
		/// 文字イメージを生成。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="font">フォント。</param>
		/// <param name="c">文字。</param>
		/// <returns>イメージ。</returns>
		public static Image CreateCharImage(Context ctx, int id, Font font, char c, string hash)
		{
			return new ImageForPSM(ctx, id, font, c, hash);
		}

		/// <summary>
		/// 文字列イメージを生成。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="font">フォント。</param>
		/// <param name="text">テキスト。</param>
		/// <returns>イメージ。</returns>
		public static Image CreateTextImage(Context ctx, int id, Font font, string text, string hash)
		{
			return new ImageForPSM(ctx, id, font, text, hash);
		}
		
		/// <summary>
		/// GIFイメージを整形。
		/// </summary>
		/// <param name="bytes">バイト列。</param>
		public static void CleanGifImage(byte[] bytes)
		{
			//SLIPSの以下仕様に基づき、GIFファイルが破損しているので、強引に修正しています。
			//「ビジュアルエディタでの入力に支障をきたすため、GIFで作成されたイメージ画像には、GIFファイルの終端として処理するTRAILERを強制的に付加」
			if (bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == '8' && bytes[5] == 'a')
			{
				// Only GIF87a and GIF89a headers get their tail scrubbed; any other data passes
				// through untouched.
				if (bytes[4] == '7' || bytes[4] == '9')
				{
					// Scans backwards and zeroes every byte after the last ';', so bytes appended
					// past the trailer cannot confuse the decoder. With no ';' anywhere, the whole
					// array is zeroed, header included.
					for (int i = bytes.Length - 1; i >= 0; i--)
					{
						if (bytes[i] == ';') //TRAILER
						{
							break;
						}
						else
						{
							bytes[i] = 0;
						}
					}
				}
			}
		}

		/// <summary>
		/// コンストラクタ。
		/// </summary>
		internal Image()
		{
			//なにもしない。
		}
		
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="bytes">イメージのバイト列。</param>
		internal Image(Context ctx, int id, byte[] bytes, string hash)
		{
			// Unlike the other constructors, this one leaves count and dispose at their default
			// values of 0 and false, which is the same state.
			this.id = id;
			this.hash = hash;
		}

		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="width">横幅。</param>
		/// <param name="height">縦幅。</param>
		/// <param name="color">色。</param>
		internal Image(Context ctx, int id, int width, int height, int color, string hash)
		{
			this.id = id;
			this.count = 0;
			this.hash = hash;
			this.dispose = false;
		}
		
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="font">フォント。</param>
		/// <param name="c">文字。</param>
		internal Image(Context ctx, int id, Font font, char c, string hash)
		{
			this.id = id;
			this.count = 0;
			this.hash = hash;
			this.dispose = false;
		}
		
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="ctx">イメージを所属させるコンテキスト。</param>
		/// <param name="font">フォント。</param>
		/// <param name="text">テキスト。</param>
		internal Image(Context ctx, int id, Font font, string text, string hash)
		{
			this.id = id;
			this.count = 0;
			this.hash = hash;
			this.dispose = false;
		}
		
		/// <summary>
		/// 破棄。
		/// </summary>
		public void Dispose()
		{
			this.dispose = true;
			// Disposal is deferred while count is non-zero; the dispose flag stays set so the
			// release can happen once the image is no longer in use.
			if (this.count == 0)
			{
				this.Dispose(this.dispose);
			}
		}
		
		/// <summary>
		/// 破棄。
		/// </summary>
		/// <param name="disposing">マネージリソースを破棄する場合はtrue。</param>
		public virtual void Dispose(bool disposing)
		{
			//なにもしない。
		}

		/// <summary>
		/// ピクセルを設定。
		/// </summary>
		/// <param name="ctx">コンテキスト。</param>
		public virtual void SetPixels(Context ctx)
		{
			//なにもしない。
		}

		/// <summary>
		/// ID。
		/// </summary>
		public virtual int ID
		{
			// Base values are placeholders, because every image built through the factories is an
			// ImageForPSM, which overrides these members.
			get { return -1; }

		}
		
		/// <summary>
		/// UV座標。
		/// </summary>
		public virtual Sce.PlayStation.Core.Rectangle UV
		{
			get { return Sce.PlayStation.Core.Rectangle.Identity; }

		}

		/// <summary>
		/// 横幅。
		/// </summary>
		public virtual int Width
		{
			get { return 16; }

		}
		
		/// <summary>
		/// 縦幅。
		/// </summary>
		public virtual int Height
		{
			get { return 16; }

		}

		/// <summary>
		/// ハッシュ文字列。
		/// </summary>
		public string Hash
		{
			get { return hash; }
		}

		/// <summary>
		/// アルファを取得。
		/// </summary>
		/// <returns>アルファ。</returns>
		public virtual float GetAlpha()
		{
			return 1.0f;
		}
		
		/// <summary>
		/// アルファを設定。
		/// </summary>
		/// <param name="al">アルファ。</param>
		public virtual void SetAlpha(float al)
		{
			//なにもしない。
		}

		//ID。
		internal int id;
		//使用数。
		internal int count;
		//ハッシュ値。
		internal string hash;
		//破棄フラグ。
		internal bool dispose;
	
	}
	
}
