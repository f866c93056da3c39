// Stands in for the PlayStation Mobile SDK (Sce.PlayStation.Core), which no registry serves:
// a plain rectangle of floats, as the project's files use it.
namespace Sce.PlayStation.Core
{
	/// <summary>
	/// A rectangle; in UV space (0, 0, 1, 1) is the whole texture.
	/// </summary>
	public struct Rectangle
	{
		public float X;
		public float Y;
		public float Width;
		public float Height;

		public Rectangle(float x, float y, float width, float height)
		{
			this.X = x;
			this.Y = y;
			this.Width = width;
			this.Height = height;
		}

		/// <summary>
		/// The whole texture.
		/// </summary>
		public static readonly Rectangle Identity = new Rectangle(0, 0, 1, 1);
	}
}
