/*
 * Loads each named sound effect once and plays, loops, pauses, resumes and stops it by name for
 * the rest of the game. CreateInstance makes the static instance, and Instance returns null until
 * CreateInstance has run. Each name maps to a nested extender that holds a SoundEffect and its
 * pool of SoundEffectInstance objects: one instance for most sounds, and five for the sounds that
 * may overlap. Volume changes and the pause, resume and stop calls are passed on to all extenders.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
#endregion

namespace Flap
{
	public class SoundManager : IDisposable
	{
		private static SoundManager _instance;

		public static SoundManager Instance()
		{
			return _instance;
		}

		public static void CreateInstance(FlapGame engine)
		{
			_instance = new SoundManager(engine);
		}

		private float _sfxVolume = 0.5f;
		/// <summary>
		/// _musicVolume starts at 0.5, but MediaPlayer.Volume changes only through the setter
		/// below.
		/// </summary>
		public float MusicVolume()
		{
			return _musicVolume;
		}

		public void MusicVolume(float v)
		{
			_musicVolume = v;
			Microsoft.Xna.Framework.Media.MediaPlayer.Volume = v;
		}

		/// <summary>
		/// Applies the new level to every instance of every loaded sound.
		/// </summary>
		public void SfxVolume(float v)
		{
			_sfxVolume = v;


			foreach (KeyValuePair<string, SoundEffectExtender> p in _sfiDictionary)
			{
				p.Value.Volume(_sfxVolume);
			}
		}

		public float SfxVolume()
		{
			return _sfxVolume;
		}

		private float _musicVolume = 0.5f;
		private FlapSettings.GlobalSettings _globalSettings;
		private FlapGame _engine;

		private Dictionary<string, SoundEffectExtender> _sfiDictionary;

		private SoundManager(FlapGame engine)
		{
			_engine = engine;

			_globalSettings = engine.Settings;

			// Set before the addSound calls so that each instance is created at the configured
			// level; _engine must be set first as well, because addSound loads through its
			// Content.
			_sfxVolume = _globalSettings.ExplosionSoundVolume;


			_sfiDictionary = new Dictionary<string, SoundEffectExtender>();
			addSound("dragon_flap", "sounds/Batflaploop", false);
			addSound("heal", "sounds/heal", false);
			addSound("take_damage", "sounds/dragon_hurt", false);
			// true gives the sound a pool of overlapping copies, so rapid highlights and
			// explosions can play at the same time.
			addSound("menu_highlight", "sounds/menu_highlight", true);
			addSound("menu_select", "sounds/menu_select", false);
			addSound("menu_back", "sounds/menu_back", false);
			addSound("gryphon_die", "sounds/gryphon_die", false);
			addSound("knight_die", "sounds/knight_die", false);
			addSound("pickup_mana", "sounds/pickup_mana", false);
			addSound("shield", "sounds/shield", false);
			addSound("spell_cast", "sounds/spell_cast", false);
			addSound("spell_run_out", "sounds/spell_run_out", false);
			addSound("bomb_explode", "sounds/Wexplo1", true);
			addSound("boss_die", "sounds/boss_die", false);
			addSound("boss_loop", "sounds/boss_loop", false);
			addSound("fire_cannon", "sounds/fire_cannon", false);
			addSound("extra_life", "sounds/extra_life", false);
			addSound("wipeout_enemies", "sounds/wipeout_enemies", false);
			addSound("cloud_death", "sounds/cloud_death", false);
			addSound("ballista_die", "sounds/ballista_die", false);
			addSound("knight_foot_die", "sounds/knight_foot_die", false);
			addSound("lightning_fire", "sounds/lightning_fire", false);
			addSound("bow_fire", "sounds/bow_fire", false);
			addSound("magic_birth", "sounds/magic_birth", false);
		}

		private void addSound(string name, string path, bool multiinstance)
		{
			// A duplicate name throws from Dictionary.Add.
			_sfiDictionary.Add(name, new SoundEffectExtender(path, _engine.Content, _sfxVolume, multiinstance));
		}

		public void PauseAllCurrentSounds()
		{
			foreach (KeyValuePair<string, SoundEffectExtender> p in _sfiDictionary)
			{
				p.Value.PauseAllCurrentSounds();
			}
		}

		public void ResumeAllCurrentSounds()
		{
			foreach (KeyValuePair<string, SoundEffectExtender> p in _sfiDictionary)
			{
				p.Value.ResumeAllCurrentSounds();
			}
		}

		internal void StopAllCurrentSounds()
		{
			foreach (KeyValuePair<string, SoundEffectExtender> p in _sfiDictionary)
			{
				p.Value.StopAllCurrentSounds();
			}
		}

		public TimeSpan PlaySound(string sound)
		{
			// An empty name plays nothing and returns zero, and an unknown name throws
			// KeyNotFoundException. Otherwise the returned TimeSpan is the length of the effect.
			if (sound.Length > 0)
				return _sfiDictionary[sound].Play();
			else
				return TimeSpan.Zero;
		}
		public void PlaySoundLooped(string sound)
		{
			if (sound.Length > 0)
				_sfiDictionary[sound].PlayLooped();
		}
		public void StopSound(string sound)
		{
			if (sound.Length > 0)
				_sfiDictionary[sound].Stop();
		}

		public void Dispose()
		{
			// we cannot call Dispose on this since it's shared within the engine
			_engine = null;

			foreach (KeyValuePair<string, SoundEffectExtender> p in _sfiDictionary)
			{
				p.Value.Dispose();
			}
			_sfiDictionary.Clear();
		}


		/// <summary>
		/// Wraps one SoundEffect with the instances used to play it, all of which share one volume.
		/// </summary>
		private class SoundEffectExtender : IDisposable
		{
			private bool _multiinstance;
			private int _maxInstances = 5;

			float _volume;

			private SoundEffect _soundEffect;

			private List<SoundEffectInstance> _sfi;

			public SoundEffectExtender(string path, ContentManager content, float volume, bool multi)
			{
				_soundEffect = content.Load<SoundEffect>(path);
				_multiinstance = multi;
				_volume = volume;

				_sfi = new List<SoundEffectInstance>(_maxInstances);
				// Multi-instance sounds start with their full pool of five instances.
				if (!_multiinstance)
				{
					_sfi.Add(createInstance());
				}
				else
				{
					for (int i = 0; i != _maxInstances; i++)
					{
						_sfi.Add(createInstance());
					}
				}
			}

			public void Volume(float v)
			{
				_volume = v;
				foreach (SoundEffectInstance s in _sfi)
				{
					s.Volume = v;
				}
			}

			private SoundEffectInstance createInstance()
			{
				SoundEffectInstance s = _soundEffect.CreateInstance();
				s.Volume = _volume;
				return s;
			}

			public void Stop()
			{
				foreach (SoundEffectInstance s in _sfi)
				{
					if (s.State == SoundState.Playing || s.State == SoundState.Paused)
					{
						s.Stop();
					}
				}
			}

			public void PlayLooped()
			{
				// Looping uses only the first instance. A loop that is already playing is left
				// alone, and a stopped or paused one is set to loop and then started or resumed.
				switch (_sfi[0].State)
				{
					case SoundState.Playing:
						break;

					case SoundState.Stopped:
						if (!_sfi[0].IsLooped)
						{
							_sfi[0].IsLooped = true;
						}
						_sfi[0].Play();
						break;

					case SoundState.Paused:
						if (!_sfi[0].IsLooped)
						{
							_sfi[0].IsLooped = true;
						}
						_sfi[0].Resume();
						break;
				}
			}

			public TimeSpan Play()
			{
				if (!_multiinstance)
				{
					_sfi[0].Play();
				}
				else
				{
					// Uses the first stopped instance. When all five are busy and the pool is
					// full, nothing plays, but the duration is still returned.
					bool found = false;
					foreach (SoundEffectInstance s in _sfi)
					{
						if (s.State == SoundState.Stopped)
						{
							s.Play();
							found = true;
							break;
						}
					}
					if (!found && _sfi.Count < _maxInstances)
					{
						SoundEffectInstance instance = createInstance();
						instance.Play();
						_sfi.Add(instance);
					}
				}

				return _soundEffect.Duration;
			}

			internal void ResumeAllCurrentSounds()
			{
				foreach (SoundEffectInstance s in _sfi)
				{
					if (s.State == SoundState.Paused)
					{
						s.Resume();
					}
				}
			}

			internal void PauseAllCurrentSounds()
			{
				foreach (SoundEffectInstance s in _sfi)
				{
					if (s.State == SoundState.Playing)
					{
						s.Pause();
					}
				}
			}

			internal void StopAllCurrentSounds()
			{
				// Unlike Stop, this leaves paused instances paused.
				foreach (SoundEffectInstance s in _sfi)
				{
					if (s.State == SoundState.Playing)
					{
						s.Stop();
					}
				}
			}

			public void Dispose()
			{
				// Only the instances are disposed; the SoundEffect stays with the ContentManager
				// that loaded it.
				foreach (SoundEffectInstance sfi in _sfi)
				{
					sfi.Dispose();
				}
				_sfi.Clear();
			}
		}
	}
}
