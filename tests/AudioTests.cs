/*
 * Drives audio.Sound the way a game loop does: each test writes a replacement clip into its own
 * temporary folder, named by the MD5 of 12 bytes of sound data, then creates a Sound from that
 * data, issues Play, Pause, Restart, Stop or SetAttribute, and polls CheckStatus. xUnit builds a
 * new instance per test, so the constructor's Sound.Init and Dispose's clearing of gVolumeZero and
 * deleting the folder keep tests from sharing state. The player clocks run on wall time, so the
 * timing bounds are wide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using audio;
using NAudio.Wave;
using Sce.PlayStation.Core.Audio;
using Xunit;
using Sound = audio.Sound;

namespace tests
{
	public class AudioTests : IDisposable
	{
		/// <summary>
		/// Static and incremented with Interlocked, so every Clip call gets different bytes, and so
		/// a different hash and clip file, across all instances.
		/// </summary>
		private static int serial;
		private readonly string folder = Directory.CreateTempSubdirectory().FullName;

		public AudioTests()
		{
			Sound.Init();
		}

		public void Dispose()
		{
			Sound.gVolumeZero = null;
			Directory.Delete(this.folder, true);
		}

		/// <summary>
		/// New sound data (an 8-byte header giving a 4-byte body) with its replacement clip named
		/// by the MD5 of those 12 bytes.
		/// </summary>
		private byte[] Clip(double seconds, string extension = ".wav")
		{
			byte[] data = new byte[12];
			BitConverter.GetBytes(Interlocked.Increment(ref serial)).CopyTo(data, 0);
			data[7] = 4;
			// Any extension but .wav gets MP3 content, which lets a test place a clip under a name
			// the library is not given.
			string path = Path.Combine(this.folder, Hash(data) + extension);
			File.WriteAllBytes(path, extension == ".wav" ? Wav(seconds) : Mp3(seconds));
			return data;
		}

		private static string Hash(byte[] data)
		{
			return Convert.ToHexStringLower(MD5.HashData(data));
		}

		private static byte[] Wav(double seconds)
		{
			MemoryStream stream = new MemoryStream();
			using (WaveFileWriter writer = new WaveFileWriter(stream, new WaveFormat(8000, 8, 1)))
			{
				// At 8000 Hz, 8 bits, mono, one byte is one sample, so 0.1 s is 800 bytes; only
				// the length matters here.
				writer.Write(new byte[(int)(8000 * seconds)], 0, (int)(8000 * seconds));
			}
			return stream.ToArray();
		}

		/// <summary>
		/// MPEG-1 layer III frames (128 kbit/s, 44.1 kHz, 1152 samples each) of silence.
		/// </summary>
		private static byte[] Mp3(double seconds)
		{
			// 144 × 128000 / 44100 rounds down to 417 bytes per frame; after the 4 header bytes
			// the frame is zeros.
			byte[] frame = new byte[417];
			new byte[] { 0xFF, 0xFB, 0x90, 0x64 }.CopyTo(frame, 0);
			MemoryStream stream = new MemoryStream();
			// Each frame is 1152 / 44100 ≈ 26.1 ms, so 0.1 s writes 4 frames (≈104 ms) and 0.2 s
			// writes 8 (≈209 ms).
			for (double t = 0; t < seconds; t += 1152.0 / 44100)
			{
				stream.Write(frame);
			}
			return stream.ToArray();
		}

		private Sound Create(byte[] data)
		{
			return Sound.CreateSound(0, data, 0, data.Length, this.folder);
		}

		/// <summary>
		/// Polls CheckStatus once a frame until it reports status; returns the milliseconds taken.
		/// </summary>
		private static long WaitFor(Sound sound, int status)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (sound.CheckStatus() != status)
			{
				// Fails the test after 3 s rather than hanging when the status never comes.
				Assert.True(watch.ElapsedMilliseconds < 3000, "no status " + status);
				Thread.Sleep(5);
			}
			return watch.ElapsedMilliseconds;
		}

		private static T Field<T>(Sound sound, string name)
		{
			// Reads a private field declared on SoundForPSM, so the Sound must be one; a misspelt
			// name ends in a null reference, not a failed assertion.
			return (T)typeof(SoundForPSM).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sound);
		}

		[Fact]
		public void SoundsTakeTheFirstFreeSlotUntilDisposed()
		{
			byte[] data = this.Clip(0.1);
			Sound first = this.Create(data);
			Sound second = this.Create(data);
			// The first Sound took slot 0 and the second slot 1.
			Assert.Same(second, Sound.Sounds[1]);

			Sound.DisposeSound(first);
			Assert.Null(Sound.Sounds[0]);
			Sound third = this.Create(data);
			Assert.Same(third, Sound.Sounds[0]);

			Sound.Term();
			Assert.Null(Sound.Sounds);
			// Term drops the whole table and the players of the sounds still in it.
			Assert.Null(Field<SoundPlayer>(second, "player"));
		}

		[Fact]
		public void PlayReportsPlayingThenCompleteAtTheClipsEnd()
		{
			Sound sound = this.Create(this.Clip(0.1));
			sound.Play(0);
			Assert.Equal(Sound.kPlaying, sound.CheckStatus());
			Assert.True(sound.IsPlayer);
			Thread.Sleep(50);
			sound.CheckStatus();
			// About 50 ms into a 100 ms clip, in milliseconds.
			Assert.InRange(sound.GetCurrentTime, 30, 99);

			Assert.InRange(WaitFor(sound, Sound.kComplete), 20, 500);
			Assert.False(sound.IsPlayer);
		}

		[Fact]
		public void VolumeIsSetOnA127Scale()
		{
			Sound sound = this.Create(this.Clip(0.1));
			sound.SetAttribute(4, 64);
			sound.Play(0);
			sound.CheckStatus();
			// Attribute 4 with 64 gives 64 / 127 ≈ 0.504; it is read only after CheckStatus has
			// carried out the Play.
			Assert.Equal(64 / 127f, Field<SoundPlayer>(sound, "player").Volume);
		}

		[Fact]
		public void PauseHoldsThePositionAndRestartGoesOnFromIt()
		{
			Sound sound = this.Create(this.Clip(0.3));
			sound.Play(0);
			sound.CheckStatus();
			Thread.Sleep(150);
			sound.Pause(0);
			Assert.True(sound.IsPauseFlag);
			Thread.Sleep(300);

			sound.Restart(0);
			Assert.False(sound.IsPauseFlag);
			// Paused at about 150 ms of 300, about 150 ms remain; a clip that kept running through
			// the 300 ms pause would already be past its end.
			Assert.InRange(WaitFor(sound, Sound.kComplete), 60, 290);
		}

		[Fact]
		public void CreateSoundTakesTheWavFirstThenTheMp3AndSilencesAListedHashOnce()
		{
			byte[] both = this.Clip(0.1);
			File.WriteAllBytes(Path.Combine(this.folder, Hash(both) + ".mp3"), Mp3(0.1));
			Assert.NotNull(Field<SoundPlayer>(this.Create(both), "player"));
			// With both a .wav and an .mp3 for one hash, the WAV is used and no Bgm is made.
			Assert.Null(Field<Bgm>(this.Create(both), "bgm"));

			byte[] mp3 = this.Clip(0.1, ".mp3");
			Assert.NotNull(Field<Bgm>(this.Create(mp3), "bgm"));

			byte[] neither = this.Clip(0.1, ".ogg");
			Assert.Throws<FileNotFoundException>(() => this.Create(neither));

			byte[] data = this.Clip(0.1);
			Sound.gVolumeZero = new string[] { "other", Hash(data) };
			Assert.Equal(0f, Field<SoundPlayer>(this.Create(data), "player").Volume);
			// A listed hash silences only the first Sound made from it, because its entry is
			// blanked.
			Assert.Equal("", Sound.gVolumeZero[1]);
			Assert.Equal(100 / 127f, Field<SoundPlayer>(this.Create(data), "player").Volume);
		}

		[Fact]
		public void CommandsWaitForCheckStatusAndStopLoopAndDropAsTheyShould()
		{
			Sound sound = this.Create(this.Clip(0.1));
			SoundPlayer player = Field<SoundPlayer>(sound, "player");
			sound.Play(0);
			// Play takes effect only at the next CheckStatus.
			Assert.Equal(SoundStatus.Stopped, player.Status);
			Assert.Equal(Sound.kPlaying, sound.CheckStatus());

			// A second Play while the effect sounds is dropped; the clip goes on.
			Thread.Sleep(50);
			sound.Play(0);
			Assert.Equal(Sound.kNone, sound.CheckStatus());
			Assert.InRange(player.Time, 0.04, 0.1);

			sound.Stop();
			Assert.Equal(SoundStatus.Playing, player.Status);
			Assert.Equal(Sound.kStopped, sound.CheckStatus());
			Assert.Equal(SoundStatus.Stopped, player.Status);
			Thread.Sleep(150);
			Assert.Equal(Sound.kNone, sound.CheckStatus());

			// The test treats attribute 128 with -1 as looping: 250 ms after Play the 0.1 s clip
			// still has not completed.
			sound.SetAttribute(128, -1);
			sound.Play(0);
			Assert.Equal(Sound.kPlaying, sound.CheckStatus());
			Thread.Sleep(250);
			Assert.Equal(Sound.kNone, sound.CheckStatus());
			Assert.True(sound.IsPlayer);
		}

		[Fact]
		public void AnMp3ClipPlaysAsMusic()
		{
			Sound sound = this.Create(this.Clip(0.2, ".mp3"));
			sound.Play(0);
			Assert.Equal(Sound.kPlaying, sound.CheckStatus());
			BgmPlayer player = Field<BgmPlayer>(sound, "bgmPlayer");
			Assert.Equal(BgmStatus.Playing, player.Status);

			Thread.Sleep(100);
			sound.Pause(0);
			Assert.Equal(BgmStatus.Paused, player.Status);
			Thread.Sleep(200);
			sound.Restart(0);
			// Paused at about 100 ms of ≈209 ms, about 109 ms remain.
			Assert.InRange(WaitFor(sound, Sound.kComplete), 40, 190);
			Assert.Null(Field<BgmPlayer>(sound, "bgmPlayer"));
		}

		[Fact]
		public void PlayResumesWhenEverySourceHasReleasedItAndSetPauseActsOncePerChange()
		{
			Sound sound = this.Create(this.Clip(0.1));
			sound.Play(0);
			sound.CheckStatus();
			sound.Pause(0);
			sound.Pause(1);
			sound.Restart(0);
			Assert.Equal(SoundStatus.Stopped, Field<SoundPlayer>(sound, "player").Status);
			Thread.Sleep(200);
			// 200 ms is past the 0.1 s clip, yet nothing completes while source 1 still holds the
			// pause.
			Assert.Equal(Sound.kNone, sound.CheckStatus());
			sound.Restart(1);
			WaitFor(sound, Sound.kComplete);

			Sound other = this.Create(this.Clip(0.3));
			other.Play(0);
			other.CheckStatus();
			Thread.Sleep(100);
			Sound.SetPause(true);
			Sound.SetPause(true);
			Assert.True(other.IsPauseFlag);
			Sound.SetPause(false);
			Thread.Sleep(100);
			// A second resume would put the clip back to where it was paused.
			Sound.SetPause(false);
			other.CheckStatus();
			// Roughly 100 ms before the pause plus 100 ms after the first resume gives about 200
			// ms.
			Assert.InRange(other.GetCurrentTime, 180, 300);
		}
	}
}
