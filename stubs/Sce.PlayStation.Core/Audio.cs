// Stands in for the PlayStation Mobile SDK's audio (Sce.PlayStation.Core.Audio). The audio device
// is not rebuilt: no sound is made. What is real: a clip's length is read from its data with
// NAudio (WAV through WaveFileReader, MP3 by its frames), data of another kind throws, and each
// player keeps a clock over that length, so Status, Time, Loop, Pause and Stop act as a player's.
using System;
using System.Diagnostics;
using System.IO;
using NAudio.Wave;

namespace Sce.PlayStation.Core.Audio
{
	public enum SoundStatus
	{
		Stopped,
		Playing,
	}

	public enum BgmStatus
	{
		Stopped,
		Playing,
		Paused,
	}

	/// <summary>
	/// A sound effect from WAV data.
	/// </summary>
	public class Sound : IDisposable
	{
		private readonly double length;

		public Sound(byte[] bytes)
		{
			using (WaveFileReader reader = new WaveFileReader(new MemoryStream(bytes)))
			{
				this.length = reader.TotalTime.TotalSeconds;
			}
		}

		public SoundPlayer CreatePlayer()
		{
			return new SoundPlayer(this.length);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Music from MP3 data.
	/// </summary>
	public class Bgm : IDisposable
	{
		private readonly double length;

		public Bgm(byte[] bytes)
		{
			MemoryStream stream = new MemoryStream(bytes);
			Mp3Frame frame = Mp3Frame.LoadFromStream(stream);
			if (frame == null)
			{
				throw new InvalidDataException("The data holds no MP3 frame.");
			}
			for (; frame != null; frame = Mp3Frame.LoadFromStream(stream))
			{
				this.length += (double)frame.SampleCount / frame.SampleRate;
			}
		}

		public BgmPlayer CreatePlayer()
		{
			return new BgmPlayer(this.length);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The clock that both players keep over their clip's length, in seconds.
	/// </summary>
	public abstract class ClipPlayer : IDisposable
	{
		private readonly double length;
		private readonly Stopwatch clock = new Stopwatch();
		private double from;

		internal ClipPlayer(double length)
		{
			this.length = length;
		}

		public float Volume { get; set; }

		public bool Loop { get; set; }

		/// <summary>
		/// The position in seconds; a clip that has ended stands at 0 again.
		/// </summary>
		public double Time
		{
			get
			{
				double at = this.from + this.clock.Elapsed.TotalSeconds;
				if (this.Loop)
				{
					return at % this.length;
				}
				return at < this.length ? at : 0;
			}
			set
			{
				bool running = this.clock.IsRunning;
				this.Hold(value);
				if (running)
				{
					this.clock.Start();
				}
			}
		}

		protected bool Paused { get; private set; }

		protected bool Sounding
		{
			get { return this.clock.IsRunning && (this.Loop || this.from + this.clock.Elapsed.TotalSeconds < this.length); }
		}

		/// <summary>
		/// Plays on from the current position.
		/// </summary>
		public void Play()
		{
			this.Hold(this.Time);
			this.clock.Start();
		}

		/// <summary>
		/// Holds the current position; the next Play goes on from it.
		/// </summary>
		public void Pause()
		{
			this.Hold(this.Time);
			this.Paused = true;
		}

		public void Stop()
		{
			this.Hold(0);
		}

		public void Dispose()
		{
			this.Stop();
		}

		private void Hold(double at)
		{
			this.from = at;
			this.clock.Reset();
			this.Paused = false;
		}
	}

	public class SoundPlayer : ClipPlayer
	{
		internal SoundPlayer(double length) : base(length)
		{
		}

		public SoundStatus Status
		{
			get { return this.Sounding ? SoundStatus.Playing : SoundStatus.Stopped; }
		}
	}

	public class BgmPlayer : ClipPlayer
	{
		internal BgmPlayer(double length) : base(length)
		{
		}

		public BgmStatus Status
		{
			get { return this.Sounding ? BgmStatus.Playing : (this.Paused ? BgmStatus.Paused : BgmStatus.Stopped); }
		}
	}
}
