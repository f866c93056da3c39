using System;
using System.Collections.Generic;

namespace iGraphics
{
	/// <summary>
	/// フォント。
	/// </summary>
	public class Font :
		IDisposable
	{
		/// <summary>
		/// スクリプトタイプ。
		/// </summary>
		public enum TScriptType
		{
			/// <summary>
			/// 横オフセット。
			/// </summary>
			kOffsetX,
			
			/// <summary>
			/// 横サイズ。
			/// </summary>
			kSizeX,
		}
		
		/// <summary>
		/// スクリプト開始キー。
		/// </summary>
		static private string[] kBeginTokn = new string[]{"$x<", "$w<"};
		
		/// <summary>
		/// スクリプト終了キー。
		/// </summary>
		static private string[] kEndTokn = new string[]{">", ">"};

		/// <summary>
		/// フォントを生成。
		/// </summary>
		/// <param name="size">フォントサイズ。</param>
		/// <returns>フォント。</returns>
		public static Font CreateFont(int size)
		{
			return new FontForPSM(size);
		}
		
		/// <summary>
		/// フォントを破棄。
		/// </summary>
		/// <param name="font">フォント。</param>
		public static void DisposeFont(Font font)
		{
			if (font != null)
			{
				font.Dispose();
				font = null;
			}
		}

		/// <summary>
		/// コンストラクタ。
		/// </summary>
		internal Font()
		{
			//なにもしない。
		}
		
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="size">フォントサイズ。</param>
		internal Font(int size)
		{
			//なにもしない。
		}
		
		/// <summary>
		/// 破棄。
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
		}
		
		/// <summary>
		/// 破棄。
		/// </summary>
		/// <param name="disposing">マネージリソースを破棄する場合はtrue。</param>
		protected virtual void Dispose(bool disposing)
		{
			//なにもしない。
		}

		/// <summary>
		/// アセントを取得。
		/// </summary>
		/// <returns>アセント。</returns>
		public virtual int GetAscent()
		{
			return 0;
		}

		/// <summary>
		/// ディセントを取得。
		/// </summary>
		/// <returns>ディセント。</returns>
		public virtual int GetDescent()
		{
			return 0;
		}

		/// <summary>
		/// 高さを取得。
		/// </summary>
		/// <returns>高さ。</returns>
		public virtual int GetHeight()
		{
			return 0;
		}

		/// <summary>
		/// 文字列の横幅を取得。
		/// </summary>
		/// <param name="s">文字列。</param>
		/// <param name="offset">オフセット。</param>
		/// <param name="length">文字列の長さ。文字列の最後尾まで取得する場合は-1。</param>
		/// <returns>文字列の横幅。</returns>
		public virtual int StringWidth(string s, int offset, int length)
		{
			return 0;
		}
		
		/// <summary>
		/// 指定の文字列のテクスチャデータを返却。
		/// r,g,b,aで文字の色とアルファを指定。
		/// </summary>
		public virtual object CreateStringTexture(string text, float r, float g, float b, float a)
		{
			return null;
		}

		/// <summary>
		/// スクリプト文章を追加。
		/// </summary>
		/// <param name="type">タイプ。</param>
		/// <param name="begin">開始文字列。</param>
		/// <param name="end">終了文字列。</param>
		public static void SetScriptString(TScriptType type, string begin, string end)
		{
			// Changes the marker syntax for every font in the process, because the token arrays
			// are static.
			kBeginTokn[(int)type] = begin;
			kEndTokn[(int)type] = end;
		}

		/// <summary>
		/// スクリプトチェック。
		/// </summary>
		/// <param name="text">文字列。</param>
		/// <returns>スクリプト処理後の文字列。</returns>
		internal static string ScriptCheck(string text, out int x, out int w)
		{
			x = 0;
			w = 0;
			// Empty text returns unchanged, with x and w both 0.
			if (text.Length > 0)
			{
				string sub;
				// Each marker type is handled at most once per call, and only its first occurrence
				// is used.
				for (int i = 0; i < kBeginTokn.Length; i++)
				{
					int b = text.IndexOf(kBeginTokn[i]);
					// The end token is searched from the end of the begin token, so a '>' appearing
					// before the begin token doesn't hide the marker.
					int e = (b < 0) ? -1 : text.IndexOf(kEndTokn[i], b + kBeginTokn[i].Length);
					if (b >= 0 && e >= 0 && b < e)
					{
						sub = text.Substring(b + kBeginTokn[i].Length, (e - (b + kBeginTokn[i].Length)));
						// The removed span runs from the begin token through the end token. For
						// "ab$x<12>c", b=2 and e=7, so sub is "12" and the result is "abc".
						text = text.Remove(b, (e - b + kEndTokn[i].Length));
						switch (i)
						{
						case (int)TScriptType.kOffsetX:
							// int.Parse throws on a non-numeric body, for example "$x<a>".
							x = int.Parse(sub);
							break;
						case (int)TScriptType.kSizeX:
							w = int.Parse(sub);
							break;
						}
					}
				}
			}
			return text;
		}

	}
	
}
