using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace iGraphics
{
	/// <summary>
	/// コンテキスト。イメージを配置するアトラステクスチャ。
	/// </summary>
	public class Context
	{
		/// <summary>
		/// アトラステクスチャ1ページの横縦幅。
		/// </summary>
		private const int kPageSize = 2048;

		/// <summary>
		/// コンストラクタ。
		/// </summary>
		public Context()
		{
			this.pages = new List<Page>();
		}

		/// <summary>
		/// アトラステクスチャに領域を確保。
		/// </summary>
		/// <param name="uv">領域のUV座標。</param>
		/// <param name="width">横幅。</param>
		/// <param name="height">縦幅。</param>
		/// <param name="uvIndex">ページ内の領域番号。</param>
		/// <param name="margin">領域の周りに空けるピクセル数。</param>
		/// <returns>ページ番号。</returns>
		public int AddAtlasTexture(out Rectangle uv, int width, int height, out int uvIndex, int margin)
		{
			int w = width + margin * 2;
			int h = height + margin * 2;
			int texIndex;
			int found = -1;
			for (texIndex = 0; texIndex < this.pages.Count; texIndex++)
			{
				found = FindFree(this.pages[texIndex], w, h);
				if (found >= 0)
				{
					break;
				}
			}
			if (found < 0)
			{
				this.pages.Add(new Page());
				found = 0;
			}
			Page page = this.pages[texIndex];
			int[] area = page.free[found];
			page.free.RemoveAt(found);
			// What is left right of the region keeps its height; what is left below keeps the
			// free area's width, so free areas never overlap each other or a region.
			AddFree(page, area[0] + w, area[1], area[2] - w, h);
			AddFree(page, area[0], area[1] + h, area[2], area[3] - h);

			int[] region = new int[] { area[0], area[1], w, h };
			uvIndex = page.regions.IndexOf(null);
			if (uvIndex < 0)
			{
				uvIndex = page.regions.Count;
				page.regions.Add(region);
			}
			else
			{
				page.regions[uvIndex] = region;
			}
			uv = new Rectangle((float)(area[0] + margin) / kPageSize, (float)(area[1] + margin) / kPageSize, (float)width / kPageSize, (float)height / kPageSize);
			return texIndex;
		}

		/// <summary>
		/// アトラステクスチャの領域を開放。
		/// </summary>
		/// <param name="uv">領域のUV座標。</param>
		/// <param name="texIndex">ページ番号。</param>
		/// <param name="uvIndex">ページ内の領域番号。</param>
		public void ReleaseAtlasTexture(Rectangle uv, int texIndex, int uvIndex)
		{
			Page page = this.pages[texIndex];
			int[] region = page.regions[uvIndex];
			page.regions[uvIndex] = null;
			AddFree(page, region[0], region[1], region[2], region[3]);
		}

		/// <summary>
		/// アトラステクスチャの領域にピクセルを設定。
		/// </summary>
		/// <param name="texIndex">ページ番号。</param>
		/// <param name="pixels">RGBAのピクセル。</param>
		/// <param name="uv">領域のUV座標。</param>
		/// <returns>ページのテクスチャ。</returns>
		public object SetAtlasTexturePixels(int texIndex, byte[] pixels, Rectangle uv)
		{
			Texture2D texture = this.pages[texIndex].texture;
			texture.SetPixels(0, pixels, (int)(uv.X * kPageSize), (int)(uv.Y * kPageSize), (int)(uv.Width * kPageSize), (int)(uv.Height * kPageSize));
			return texture;
		}

		/// <summary>
		/// ページのフレームバッファを取得。
		/// </summary>
		/// <param name="texIndex">ページ番号。</param>
		/// <returns>フレームバッファ。</returns>
		public object GetFrameBuffer(int texIndex)
		{
			return this.pages[texIndex].frameBuffer;
		}

		/// <summary>
		/// 入る空き領域のうち最も小さいものを探す。開放された領域がページの残りより先に使われる。
		/// </summary>
		/// <returns>空き領域の番号。無ければ-1。</returns>
		private static int FindFree(Page page, int w, int h)
		{
			int found = -1;
			for (int i = 0; i < page.free.Count; i++)
			{
				int[] area = page.free[i];
				if (area[2] >= w && area[3] >= h && (found < 0 || area[2] * area[3] < page.free[found][2] * page.free[found][3]))
				{
					found = i;
				}
			}
			return found;
		}

		/// <summary>
		/// 空き領域を追加。大きさが0のものは追加しない。
		/// </summary>
		private static void AddFree(Page page, int x, int y, int w, int h)
		{
			if (w > 0 && h > 0)
			{
				page.free.Add(new int[] { x, y, w, h });
			}
		}

		/// <summary>
		/// アトラステクスチャの1ページ。
		/// </summary>
		private class Page
		{
			/// <summary>
			/// コンストラクタ。
			/// </summary>
			public Page()
			{
				this.texture = new Texture2D(kPageSize, kPageSize, false, PixelFormat.Rgba);
				this.frameBuffer = new FrameBuffer();
				this.frameBuffer.ColorTarget = this.texture;
				this.free = new List<int[]>();
				this.free.Add(new int[] { 0, 0, kPageSize, kPageSize });
				this.regions = new List<int[]>();
			}

			//テクスチャ。
			public Texture2D texture;
			//フレームバッファ。
			public FrameBuffer frameBuffer;
			//空き領域(x, y, 横幅, 縦幅)。
			public List<int[]> free;
			//確保中の領域。添字がuvIndex、開放済みはnull。
			public List<int[]> regions;
		}

		//ページ。
		private List<Page> pages;
	}
}
