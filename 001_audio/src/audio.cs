/*
 * Loads replacement audio for a sound resource and plays it through the PlayStation Mobile audio
 * API. CreateSound hashes the resource bytes, loads a same-named wav or mp3 from a directory and
 * wraps it in a SoundForPSM. It then stores it in a 64-slot static table that Term, DisposeSound
 * and SetPause walk. Play and Stop only queue commands under a lock. A later CheckStatus call
 * starts or stops the player, reports completion and refreshes the playback time.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Audio;

using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace audio
{
	public class Sound
	{
		/// <summary>
		/// Status codes returned by CheckStatus and stored in the command queue.
		/// </summary>
		public const int kNone = 0;
		public const int kPlaying = 1;
		public const int kStopped = 2;
		public const int kComplete = 3;
		public const int kSync = 4;
		public const int kPaused = 5;
		public const int kRestarted = 6;
		
		const int kAttrPriority = 1;
		const int kAttrSyncMode = 2;
		protected const int kAttrLoop = 128;
		const int kAttrTemp = 129;
		const int kAttrKeyShift = 130;
		const int kAttrVolume = 131;
		const int kAttrPan = 132;
		const int kAttrTrackAssignment = 133;
		
		/// <summary>
		/// Hash names whose sounds start muted; each entry is blanked to "" once matched, so it
		/// mutes only the first sound with that hash.
		/// </summary>
		public static string[] gVolumeZero;
		
		/// <summary>
		/// Registry of live sounds, indexed by resId; Init must run before CreateSound,
		/// DisposeSound or SetPause dereference it.
		/// </summary>
		internal static Sound[] Sounds;
		internal static bool IsPause = false; 
		
		public static void Init()
		{
			GC.Collect();
			Sounds = new Sound[64];
			IsPause = false;
		}

		/// <summary>
		/// Disposes every registered sound and drops the table, so Init is needed again before
		/// further use.
		/// </summary>
		public static void Term()
		{
			for(int i=0; i<64; i++)
			{
				if(Sounds[i] != null)
				{
					Sounds[i].Dispose();
					Sounds[i] = null;
				}
			}
			Sounds = null;
			GC.Collect();
		}
		public static Sound CreateSound(int id, byte[] bytes, int offset, int length, string current)
		{
			GC.Collect();

			Sound newSound;
			// Big-endian length from bytes 4..7 plus the 8 header bytes, e.g. 00 00 10 00 gives
			// 4096 + 8 = 4104 bytes hashed.
			int size = (bytes[4]*0x01000000)+(bytes[5]*0x00010000)+(bytes[6]*0x00000100)+bytes[7]+8;
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] result = md5.ComputeHash(bytes, 0, size);
			
			StringBuilder sb = new StringBuilder();
			foreach(byte t in result) {
				sb.Append( t.ToString("x2"));
			}
			
			// 音データのハッシュ値をファイル名として、差し替え用の音声ファイル(wav、無ければmp3)を読み込む
			string orgBGMFile = sb.ToString ();

			bool mp3Format;
			byte[] b;
			
			// A wav takes precedence; with neither file present, File.ReadAllBytes throws
			// FileNotFoundException.
			if ( !File.Exists (current + "/" + orgBGMFile + ".wav") ) {						
				b = File.ReadAllBytes(current + "/" + orgBGMFile + ".mp3");
				mp3Format = true;
			} else {			
				b = File.ReadAllBytes(current + "/" + orgBGMFile + ".wav");		
				mp3Format = false;
			}	
			
			newSound = new SoundForPSM(id, b, current, mp3Format);

			//------------------------------------------
			if(gVolumeZero!=null)
			{
				for(int j=0; j<gVolumeZero.Length; j++)
				{
					if(orgBGMFile==gVolumeZero[j])
					{						
						//music音源をvolmue:0で再生するとmusicが直後にstopしてしまうので
						//常にBGMはvolmue:100で再生し、この時点でvolmueを0にすることでmusic音源類を0で再生してるように見せる
						newSound.SetAttribute(4, 0);
						// Attribute 4 is the code SoundForPSM.SetAttribute treats as volume, so
						// this sets the player or BGM volume and the shared static level to 0.
						gVolumeZero[j]="";
						break;
					}
				}
			}
			
			
			// Takes the first free slot; with all 64 in use the sound is returned unregistered and
			// resId stays 0.
			for(int i=0; i<64; i++)
			{
				if(Sounds[i] == null)
				{
					Sounds[i] = newSound;
					newSound.resId = i;
					break;
				}
			}
			
			return newSound;			
		}
		
		public static void DisposeSound(Sound obj)
		{
			// Only the sound's own slot is cleared; an unstored sound leaves slot 0 to its sound.
			if(Sounds[obj.resId] == obj)
			{
				Sounds[obj.resId] = null;
			}
			obj.Dispose();
		}
		
		/// <summary>
		/// Acts only on a change of state, using pause bit 0 on every registered sound, so a pause
		/// set through another bit keeps that sound paused.
		/// </summary>
		public static void SetPause(bool bPause)
		{			
			if(IsPause!=bPause)
			{
				if(!bPause)
				{
					for(int i=0; i<64; i++)
					{
						if(Sounds[i]!=null)
						{
							Sounds[i].Restart(0);
						}
					}
				}
				else
				{
					for(int i=0; i<64; i++)
					{
						if(Sounds[i]!=null)
						{
							Sounds[i].Pause(0);
						}
					}
				}
				
				IsPause = bPause;
			}
		}		
		
		public int ID	{	get{ return soundId;}	}
		
		public virtual bool IsPlayer
		{	get{ return false;}	}

		public virtual bool IsPauseFlag
		{	get{ return false;}	}
			
		/// <summary>
		/// Slot index in Sounds, set when the sound is registered.
		/// </summary>
		protected int resId;
		protected int soundId;
		
		protected struct Attribute
		{
			public int loop;
			public int volume;
		}
		protected Attribute attr;

		internal Sound() 
		{
		}
		
		internal Sound(int id, byte[] bytes, string current, bool isMp3)
		{
			soundId = id;
			attr = new Attribute();
		}

		internal virtual void Dispose()
		{

		}

		public virtual void Play(int priority)
		{
		}
		
		public virtual void Stop()
		{
		}
		
		public virtual void Restart(int i)
		{
		}
		
		public virtual void Pause(int i)
		{
		}
		
		/// <summary>
		/// The base class recognises only kAttrVolume and kAttrLoop, storing them without touching
		/// any player.
		/// </summary>
		public virtual void SetAttribute(int attribute, int value)
		{
			switch(attribute)
			{
				case kAttrVolume:
					attr.volume = value;
					break;				
				case kAttrLoop:
					attr.loop = value;
					break;
			}
		}
		
		public virtual int CheckStatus()
		{
			return kNone;
		}

		public virtual int GetCurrentTime	{	get{return 0;}	}
	}
	
	public class SoundForPSM : Sound
	{
		private Sce.PlayStation.Core.Audio.Sound sound;
		private Sce.PlayStation.Core.Audio.SoundPlayer player;
		private Bgm bgm;
		private BgmPlayer bgmPlayer;
		
		/// <summary>
		/// played means a native player was actually started by CheckStatus; playFlag means Play
		/// was requested and completion not yet reported.
		/// </summary>
		private bool played;
		private bool playFlag;
		/// <summary>
		/// Bit mask of pause requesters; bit i is set by Pause(i) and cleared by Restart(i).
		/// </summary>
		private int pauseFlag;
		/// <summary>
		/// Ring buffer of pending kPlaying/kStopped commands; Play and Stop write at inIndex,
		/// CheckStatus reads from outIndex.
		/// </summary>
		private int[] queue = new int[128];
		private int inIndex;
		private int outIndex;
		private double reTime;

		private long curentTime;
		private long oldTime;
		
		/// <summary>
		/// Volume levels (0..127 scale) shared by all instances; CheckStatus applies them at play
		/// time, so the last level set by any sound is the one used.
		/// </summary>
		private static int se_vol = 100;
		private static int bgm_vol = 100;
				
		internal SoundForPSM() 
		{
		}
		
		/// <summary>
		/// A wav gets a Sound and SoundPlayer immediately; an mp3 gets only a Bgm, whose player
		/// CheckStatus creates on play.
		/// </summary>
		internal SoundForPSM(int id, byte[] bytes, string current, bool isMp3) : base(id, bytes, current, isMp3)
		{
			if(bytes==null)
			{
				return;
			}
				
			attr.volume = 100;
			attr.loop = 0;
			//音源タイプのid = 0 は音類すべてを SE として鳴らすためその時は se_vol = 100 とする
			if(id == 0)
			{
				se_vol = attr.volume;
				bgm_vol = attr.volume;
			}
			
			if(isMp3==false)
			{
				sound = new Sce.PlayStation.Core.Audio.Sound(bytes);
	            player = sound.CreatePlayer();
				player.Volume = attr.volume/127.0f;				
			} 
			else
			{
				bgm = new Sce.PlayStation.Core.Audio.Bgm(bytes);
			}	
		}

		/// <summary>
		/// Players are disposed before the Sound or Bgm they were created from.
		/// </summary>
		internal override void Dispose()
		{
			if(bgmPlayer!=null)
			{
				bgmPlayer.Dispose();
				bgmPlayer = null;
			}
			if(bgm!=null)
			{
				bgm.Dispose();
				bgm = null;
			}
			if(player!=null)
			{
				player.Dispose();
				player = null;
			}
			if(sound!=null)
			{
				sound.Dispose();
				sound = null;
			}
		}

		public override bool IsPlayer
		{	get{ return playFlag;}	}

		public override bool IsPauseFlag
		{	get{ if((pauseFlag & 1)==0) return false; else return true;}	}

		/// <summary>
		/// Only queues the request; nothing sounds until CheckStatus processes it while unpaused.
		/// </summary>
		public override void Play(int priority)
		{
			lock(this)
			{
				queue[inIndex] = kPlaying;
				inIndex = (inIndex + 1) % queue.Length;
				playFlag = true;
				pauseFlag = 0;
				curentTime = 0;
				oldTime = System.DateTime.Now.TimeOfDay.Ticks/10000;
			}
		}
	
		public override void Stop()
		{
			lock(this)
			{
				queue[inIndex] = kStopped;
				inIndex = (inIndex + 1) % queue.Length;
				playFlag = false;
				pauseFlag = 0;
			}
		}
		
		public override void Restart(int i)
		{
			if(played==false)
			{
				return;
			}
			
			// Playback resumes only when every bit is clear, e.g. Pause(0), Pause(2) give 5, and
			// Restart(0) leaves 4 so it stays paused until Restart(2).
			pauseFlag &= (~(1<<i));
			if(pauseFlag==0)
			{
				if(player!=null)
				{
					// The position saved in Pause is restored because Pause stopped the
					// SoundPlayer rather than pausing it.
					player.Time = reTime;
					player.Play();
				}
				else if(bgmPlayer!=null)
				{
					bgmPlayer.Play();
				}
			}
		}
		
		public override void Pause(int i)
		{
			if(played==false)
			{
				return;
			}

			// Only the first requester stops the player; later ones just add their bit.
			if(pauseFlag==0)
			{
				if(player!=null)
				{					
					reTime = player.Time;
					player.Stop();
				}
				else if(bgmPlayer!=null)
				{					
					bgmPlayer.Pause();
				}
			}				
			pauseFlag |= (1<<i);
		}
		
		/// <summary>
		/// Volume values are divided by 127, e.g. 100 becomes about 0.787.
		/// </summary>
		public override void SetAttribute(int attribute, int value)
		{
			if(attribute == 4)
			{
				if(player!=null)
				{
					player.Volume = value/127.0f;
					se_vol = value;
				}
				else if(bgmPlayer!=null)
				{
					bgmPlayer.Volume = value/127.0f;
					bgm_vol = value;
				} 

				else if ( bgm != null )
				{
					bgm_vol = value;
				}
				
				attr.volume = value;				
			} 
			else if(attribute == kAttrLoop)
			{
				attr.loop = value;
			}
		}
		
		/// <summary>
		/// Drains queued commands only while unpaused, so commands issued during a pause wait until
		/// every pause bit is cleared.
		/// </summary>
		public override int CheckStatus()
		{
			int res = kNone;

			if(pauseFlag==0)
			{
				lock(this)
				{
				for(;inIndex != outIndex; outIndex = (outIndex + 1) % queue.Length)
				{
					if(queue[outIndex]==kPlaying)
					{
						try {
							
							if(player!=null)
							{
								// A play request for an already sounding player is dropped, but
								// the loop still advances past it.
								if(player.Status!=SoundStatus.Stopped)
								{
									continue;
								}

								// A negative loop attribute means loop forever; zero or positive
								// plays once.
								if(attr.loop<0)
								{
									player.Loop = true;
								}
								else
								{
									player.Loop = false;
								}
								player.Volume = se_vol/127.0f;
								player.Play();
								played = true;
								res = kPlaying;
							} 
							else if (bgm!=null && bgmPlayer==null)
							{
								bgmPlayer = bgm.CreatePlayer();

								if(attr.loop<0)
								{
									bgmPlayer.Loop = true;
								}
								else
								{
									bgmPlayer.Loop = false;
								}

								bgmPlayer.Volume = bgm_vol/127.0f;
								
								bgmPlayer.Play();								
								
								played = true;
								res = kPlaying;
							}		
						} catch {	
						}
					}
					else if(queue[outIndex]==kStopped)
					{	
						try {						
							if(player!=null)
							{
								if (player.Status == SoundStatus.Playing)
								{
									player.Stop();
									played = false;
								}
							} 
							else if (bgm!=null && bgmPlayer!= null)
							{
								bgmPlayer.Stop();
								bgmPlayer.Dispose();
								bgmPlayer = null;
								played = false;
							}
						} catch {
						}
						
						res = kStopped;
					}
				}
				}
				
				// With no command handled, a player that stopped on its own after being started is
				// reported once as kComplete.
				if(res == kNone)
				{
					if(player!=null)
					{
						if(player.Status == SoundStatus.Stopped && played)
						{
							res = kComplete;
							playFlag = false;
							played = false;
						}
					}
					else if(bgm!=null && bgmPlayer != null)
					{
						if(bgmPlayer.Status == BgmStatus.Stopped && played)
						{
							bgmPlayer.Dispose();
							bgmPlayer = null;

							res = kComplete;
							playFlag = false;
							played = false;
						}					
					}
				}
				
				// The time is kept in milliseconds for GetCurrentTime, e.g. 2.5 s becomes 2500.
				if(playFlag)
				{
					if(player!=null)
					{
						curentTime = (long)(player.Time*1000);
					}
					else if(bgmPlayer!=null)
					{
						curentTime = (long)(bgmPlayer.Time*1000);
					}
				}
			}
			return res;
		}	
		
		public override int GetCurrentTime	{	get{return (int)curentTime;}	}
	}
}
