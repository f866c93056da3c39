// Does a game's part for both libraries: plays a sound frame by frame until it ends, then puts an
// image and a text image on a texture atlas and prints where they went.
using System;
using System.IO;
using System.Threading;
using audio;
using iGraphics;

namespace example
{
	public static class Program
	{
		private static readonly string[] statusNames = { "kNone", "kPlaying", "kStopped", "kComplete" };

		public static int Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.Error.WriteLine("usage: example <sound data> <clip folder> <image> <text>");
				return 2;
			}
			try
			{
				PlaySound(args[0], args[1]);
				ShowImages(args[2], args[3]);
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}

		private static void PlaySound(string dataFile, string clipFolder)
		{
			byte[] data = File.ReadAllBytes(dataFile);
			Sound.Init();
			Sound sound = Sound.CreateSound(0, data, 0, data.Length, clipFolder);
			sound.Play(0);
			int status = Sound.kNone;
			while (status != Sound.kComplete)
			{
				// One frame at about 60 a second.
				Thread.Sleep(16);
				status = sound.CheckStatus();
				if (status != Sound.kNone)
				{
					Console.WriteLine("{0} at {1} ms", statusNames[status], sound.GetCurrentTime);
				}
			}
			Sound.Term();
		}

		private static void ShowImages(string imageFile, string text)
		{
			// ImageForPSM writes data that it can't decode into the SDK's Documents folder.
			Directory.CreateDirectory("Documents");
			Context ctx = new Context();
			Font font = Font.CreateFont(24);
			byte[] bytes = File.ReadAllBytes(imageFile);
			Image.CleanGifImage(bytes);
			Image[] images =
			{
				Image.CreateImage(ctx, 0, bytes, Path.GetFileNameWithoutExtension(imageFile)),
				Image.CreateTextImage(ctx, 1, font, text, "text"),
			};
			foreach (Image image in images)
			{
				image.SetPixels(ctx);
				Console.WriteLine("{0}: ID {1}, UV ({2}, {3}, {4}, {5}), {6} x {7}", image.Hash, image.ID, image.UV.X, image.UV.Y, image.UV.Width, image.UV.Height, image.Width, image.Height);
			}
			Console.WriteLine("StringWidth of \"{0}\": {1}", text, font.StringWidth(text, 0, -1));
			foreach (Image image in images)
			{
				image.Dispose();
			}
			Font.DisposeFont(font);
		}
	}
}
