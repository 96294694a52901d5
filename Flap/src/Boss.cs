/*
 * Drives a boss enemy that moves toward the player's dragon each frame, takes bomb hits first on a
 * regenerating shield and then on hitpoints, fires arrows from timed generators, and ends the
 * level when it dies. The constructor builds the wheel and earth-power sprites from the boss
 * settings, shifting their offsets by Origin when the settings give motivation details, so that
 * Draw can rotate them with the body's Rotation about Position. Update advances the earth-power
 * sprites, the shield and the generator timers only while no menu is shown; while a menu is up it
 * pushes those timers forward instead. hasCollided tests the bounding box and then the alpha of
 * one pixel in the collision colour array; a fatal hit credits the dragon and sets off the death
 * explosion, and becomeDead stops the looped sound, removes the boss and queues the end of the
 * level.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
#endregion

namespace Flap
{
	public class Boss : Actor
	{
		/// <summary>
		/// One wheel drawn on the boss: _offset is measured from the boss Position, and the wheel
		/// spins by _rotation radians about its own centre.
		/// </summary>
		public class Wheel
		{
			public Texture2D _texture;
			public Vector2 _offset;
			public float _rotation;

			public Vector2 _origin;

			public Wheel(Vector2 offset, Texture2D texture, float rotation)
			{
				_offset = offset;
				_texture = texture;
				_rotation = rotation;

				_origin = new Vector2(_texture.Width / 2, _texture.Height / 2);
			}

			internal void Dispose()
			{
				_texture = null;
			}
		}

		/// <summary>
		/// A sprite that keeps sliding along a line segment placed relative to the boss, drawn with
		/// additive blending.
		/// </summary>
		public class EarthPower
		{
			Boss _parent;
			FlapSettings.BossSettings.EarthPowerSettings _settings;
			Texture2D _earthPowerTexture;
			Vector2 _position = Vector2.Zero;
			Vector2 _start;
			Vector2 _end;

			/// <summary>
			/// Zero means no sweep has started yet; otherwise it is the moment the current sweep
			/// finishes.
			/// </summary>
			TimeSpan _resetTime = TimeSpan.Zero;

			public EarthPower(Boss parent, FlapSettings.BossSettings.EarthPowerSettings settings)
			{
				_parent = parent;
				_settings = settings;
				_earthPowerTexture = TextureManager.Instance().texture(_settings.Texture);
				_position = _settings.StartPosition;
				_start = _settings.StartPosition;
				_end = _settings.EndPosition;
			}

			/// <summary>
			/// The offsets are shifted by off in this instance only; the shared settings object
			/// is left as it is.
			/// </summary>
			public EarthPower(Boss parent, FlapSettings.BossSettings.EarthPowerSettings settings, Vector2 off)
			{
				_parent = parent;
				_settings = settings;
				_earthPowerTexture = TextureManager.Instance().texture(_settings.Texture);
				_position = _settings.StartPosition - off;

				_start = _settings.StartPosition - off;
				_end = _settings.EndPosition - off;
			}

			public void Update(GameTime gt)
			{
				// Starts a new sweep on the first call and whenever the previous one has ended, so
				// the movement repeats for as long as Update is called.
				if (_resetTime == TimeSpan.Zero || _resetTime < gt.TotalGameTime)
				{
					_resetTime = gt.TotalGameTime + TimeSpan.FromSeconds(_settings.Seconds);
				}

				// lerp is the share of the sweep still left, so it falls from 1 to 0 and the
				// sprite moves from _end back toward _start. With Seconds 2 and 0.5 s gone, lerp
				// is 1.5 / 2 = 0.75, three quarters of the way from _start to _end.
				float lerp = (float)((_resetTime - gt.TotalGameTime).TotalSeconds / _settings.Seconds);

				_position = Vector2.Lerp(_start, _end, lerp);
			}

			public void Draw(GameTime gt, SpriteBatch spriteBatch)
			{
				// Each draw opens and closes its own batch because it needs additive blending,
				// unlike the batch that draws the wheels.
				spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive);
				spriteBatch.Draw(_earthPowerTexture, _parent.Position + _position, Color.White);
				spriteBatch.End();
			}
			public void Draw(GameTime gt, SpriteBatch spriteBatch, Matrix rotmat)
			{
				spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive);
				// Rotates the offset with the boss before adding Position. Boss calls this
				// overload only when it has wheels, which exist only when the earth powers were
				// built with the Origin shift.
				Vector2 pos = _parent.Position + Vector2.Transform(_position, rotmat);
				spriteBatch.Draw(_earthPowerTexture, pos, Color.White);
				spriteBatch.End();
			}

			internal void Dispose()
			{
				_parent = null;
				_earthPowerTexture = null;
			}
		}

		public const int SPRITE_WIDTH = 128;
		public const int SPRITE_HEIGHT = 64;
		public const int SPRITE_WIDTH_DIV_2 = SPRITE_WIDTH / 2;
		public const int SPRITE_HEIGHT_DIV_2 = SPRITE_HEIGHT / 2;

		private FlapSettings.BossSettings _settings;
		private List<EarthPower> _earthPower;
		private Color[] _colorData;

		/// <summary>
		/// Shield points left. Bomb damage comes off this before hitpoints, and a hit larger than
		/// the shield drives it below zero.
		/// </summary>
		private int _shieldRemaining;
		public int ShieldRemaining { get { return _shieldRemaining; } }

		/// <summary>
		/// Fixed in the constructor from whether the settings give any shield; the twinkle emitter
		/// is created only when this is true.
		/// </summary>
		private bool _shieldRegenerates;
		private TimeSpan _nextShieldUpdateTime;

		/// <summary>
		/// One next-fire time for each generator in the settings, matched by index.
		/// </summary>
		private List<TimeSpan> _nextGeneratorUpdateTime;

		private List<Wheel> _wheel;

		private ParticleEmitter _twinklePE;

		private Random _random = new Random();

		public Boss(FlapGame game, FlapSettings.BossSettings bs, Vector2 pos, SpriteBatch sp, Color[] collisionData)
			: base(game, bs.Hitpoints, TextureManager.Instance().texture(bs.Texture), TextureManager.Instance().normalMapTexture(bs.Texture), pos, null, sp, true)
		{
			_settings = bs;

			DrawOrder = 200;

			_shieldRemaining = bs.ShieldPower;
			_shieldRegenerates = _shieldRemaining > 0;
			_nextShieldUpdateTime = TimeSpan.Zero;

			_earthPower = new List<EarthPower>(10);

			// A ground boss gets a bottom-centre Origin so that Position rests on the surface.
			// This must come before the wheels and earth powers are built, because they subtract
			// Origin.
			MustRemainOnSurface = !_settings.Fly;
			if (MustRemainOnSurface)
			{
				Origin = new Vector2(Texture2d.Width / 2, Texture2d.Height);
				MustRemainOnSurfaceBothEnds = true;
			}

			foreach (FlapSettings.BuildingSettings.ArrowPortSettings aps in bs.ArrowPorts)
				addArrowPort(aps);

			if (_settings.Motivation != null)
			{
				_wheel = new List<Wheel>(_settings.Motivation.Wheel.Count);
				foreach (FlapSettings.BossSettings.MotivationDetails.Wheels w in _settings.Motivation.Wheel)
					_wheel.Add(new Wheel(w.Offset - Origin, TextureManager.Instance().texture(w.Texture), 0));
				foreach (FlapSettings.BossSettings.EarthPowerSettings ep in bs.EarthPower)
					_earthPower.Add(new EarthPower(this, ep, Origin));
			}
			else
			{
				_wheel = new List<Wheel>(0);

				foreach (FlapSettings.BossSettings.EarthPowerSettings ep in bs.EarthPower)
					_earthPower.Add(new EarthPower(this, ep));
			}

			if (_shieldRegenerates)
				_twinklePE = addParticleEmitter("settings/twinkle_particles", Vector2.Zero, SourceRectangle);

			_nextGeneratorUpdateTime = new List<TimeSpan>(_settings.Generator.Count);
			foreach (FlapSettings.BossSettings.ObjectGeneratorSettings v in _settings.Generator)
			{
				// Zero makes each generator fire on the first Update made while no menu is shown.
				_nextGeneratorUpdateTime.Add(TimeSpan.Zero);
			}

			// hasCollided indexes this array row by row, using the texture width as the stride.
			_colorData = collisionData;
		}

		public override void Initialize()
		{
			base.Initialize();

			SoundManager.Instance().PlaySoundLooped(_settings.LoopedSound);
		}

		protected override void Dispose(bool disposing)
		{
			_colorData = null;

			foreach (Wheel w in _wheel)
				w.Dispose();
			_wheel.Clear();

			foreach (EarthPower e in _earthPower)
				e.Dispose();
			_earthPower.Clear();

			base.Dispose(disposing);
		}

		public override void determineVelocity(GameTime gt)
		{
			// Each call picks a new random speed on each axis, between zero and the scaled
			// setting, then points it toward the dragon. The boss moves left when its horizontal
			// centre is to the right of the dragon's centre.
			float xvel = (float)(_random.NextDouble()) * _settings.ScaleXSpeed * SCALE_FACTOR;
			float yvel = (float)(_random.NextDouble()) * _settings.ScaleYSpeed * SCALE_FACTOR;
			if (Position.X + Texture2d.Width / 2 > Engine.Dragon.Position.X + Engine.Dragon.SourceRectangle.Width / 2)
				xvel = -xvel;

			if (_settings.Fly)
			{
				if (Position.Y + Texture2d.Height / 2 > Engine.Dragon.Position.Y)
					yvel = -yvel;
			}
			else
			{
				yvel = 0;
				foreach (Wheel w in _wheel)
				{
					// Rolls each wheel by distance over radius, taking half the texture height as
					// the radius. At 64 px/s, 1/60 s per frame and a wheel 32 pixels high, that is
					// 64 / 60 / 16 ≈ 0.067 radians per frame.
					w._rotation = w._rotation + xvel * (float)gt.ElapsedGameTime.TotalSeconds / (w._texture.Height / 2);
				}
			}


			Velocity = new Vector2(xvel, yvel);
		}

		internal bool hasCollided(Bomb bomb)
		{
			bool collided = false;

			if (IsAlive && Visible && bomb.hasCollided(new Rectangle((int)(Position.X - Origin.X),
				(int)(Position.Y - Origin.Y), SourceRectangle.Width, SourceRectangle.Height)))
			{
				//Calculate the bomb intersection relative to this Boss.
				int x = (int)((bomb.Position.X + Bomb.SPRITE_WIDTH_DIV_2) - Position.X + Origin.X);
				int y = (int)((bomb.Position.Y + Bomb.SPRITE_HEIGHT - Position.Y) + Origin.Y);

				// Example: Position (300, 400), Origin (64, 64) and a bomb point of (250, 370)
				// give x = 250 − 300 + 64 = 14 and y = 370 − 400 + 64 = 34. Clamping moves a point
				// just outside the sprite onto its edge pixel.
				x = (int)MathHelper.Clamp(x, 0, SourceRectangle.Width - 1);
				y = (int)MathHelper.Clamp(y, 0, SourceRectangle.Height - 1);

				// Only an opaque pixel counts, so a bomb over a transparent part of the bounding
				// box is not a hit.
				if (_colorData[(y * Texture2d.Width) + x].A > 0)
				{
					int damage = bomb.Damage();
					bomb.doCollision(Bomb.CollisionExplosion.GROUND);
					collided = true;

					// The shield takes the whole hit even when the damage is larger: a shield of 5
					// and damage of 12 leave -7. Hitpoints are touched only by later hits that
					// land while the shield is at or below zero.
					if (_shieldRemaining > 0)
					{
						_shieldRemaining -= damage;

						// want this guy to flash some twinkle here
						incrementShieldFrames(damage);
					}
					else
					{
						updateHitPoints(damage);
						// The kill credit and the explosion happen only on the hit that takes the
						// boss from alive to dead; the IsAlive check above skips any later bombs.
						if (!IsAlive)
						{
							bomb.Dragon.hasKilled(this);
							setOffBossDieExplosion();
						}
					}
				}
			}

			return collided;
		}

		private void removeTwinkleEmitter()
		{
			if (_twinklePE != null)
			{
				_twinklePE.Disable();
				_twinklePE = null;
			}
		}

		private void setOffBossDieExplosion()
		{
			// Ten flash-and-explosion pairs at random points inside the sprite's box, whose
			// top-left corner is Position minus Origin.
			for (int i = 0; i != 10; i++)
			{
				Vector2 center = Position - Origin;

				center.X = center.X + (float)(Engine.random().NextDouble()) * SourceRectangle.Width;
				center.Y = center.Y + (float)(Engine.random().NextDouble()) * SourceRectangle.Height;

				Engine.setOffFlash(center);
				Engine.setOffExplosion(center);
			}
			SoundManager.Instance().PlaySound("boss_die");
		}

		public override void becomeDead()
		{
			base.becomeDead();

			removeTwinkleEmitter();

			SoundManager.Instance().StopSound(_settings.LoopedSound);

			Visible = false;
			Enabled = false;

			// Taken out of the engine's components so it stops receiving Update and Draw calls,
			// and queued for removal from the background.
			Engine.Components.Remove(this);
			Engine.Background.queueRemoveBoss(this);

			if (ManaValue > 0)
			{
				// The mana appears at the centre of the sprite's box.
				Engine.Background.createManaSprite(new Vector2(Position.X - Origin.X + SourceRectangle.Center.X, Position.Y - Origin.Y + SourceRectangle.Center.Y), ManaValue, ManaSprite.ManaSpriteType.MANA);
			}

			Engine.Background.queueEndLevel();
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			if (!Engine.IsDisplayingMenu())
			{
				foreach (EarthPower e in _earthPower)
				{
					e.Update(gameTime);
				}

				// Saved before regeneration so that Update can detect the shield rising from zero
				// or below to above zero.
				int previousShield = _shieldRemaining;

				if (_shieldRegenerates)
				{
					// The shield gains one point every quarter second, up to ShieldPower. From -7
					// it takes eight steps, about two seconds, to reach 1 and bring back the
					// twinkle.
					if (_shieldRemaining < _settings.ShieldPower && gameTime.TotalGameTime > _nextShieldUpdateTime)
					{
						_shieldRemaining++;
						_nextShieldUpdateTime = gameTime.TotalGameTime + TimeSpan.FromSeconds(0.25);

						// The twinkle stays off while the shield is still at or below zero after a
						// heavy hit.
						if (_shieldRemaining <= 0)
						{
							_twinklePE.Disable();
						}
					}

					if (_shieldRemaining > 0 && previousShield <= 0)
					{
						_twinklePE.reset();
					}
				}

				// Each generator fires an arrow after its own Delay, from its offset relative to
				// Position.
				for (int i = 0; i != _nextGeneratorUpdateTime.Count; i++)
				{
					if (gameTime.TotalGameTime > _nextGeneratorUpdateTime[i])
					{
						_nextGeneratorUpdateTime[i] = gameTime.TotalGameTime + TimeSpan.FromSeconds(_settings.Generator[i].Delay);

						using (Arrow.ArrowState state = new Arrow.ArrowState
						{
							Flaming = Arrow.FlamingState.GENERATOR,
							Gravity = Arrow.GravityAffected.FALLS_TO_EARTH,
							IgnoreShield = true,
							OverrideTexture = TextureManager.Instance().texture("textures/fizzle"),
							SpeedFactor = 0.5f,
							Generator = _settings.Generator[i]
						})
						{
							Engine.fireArrow(Position + _settings.Generator[i].Position, state);
						}
					}
				}
				// Returning here skips the timer shift below, which runs only while a menu is
				// shown.
				return;
			}

			// While a menu is shown, each deadline moves forward by the frame time, so the shield
			// and generator countdowns pause instead of running out behind the menu.
			_nextShieldUpdateTime = _nextShieldUpdateTime + gameTime.ElapsedGameTime;

			for (int i = 0; i != _nextGeneratorUpdateTime.Count; i++)
			{
				_nextGeneratorUpdateTime[i] = _nextGeneratorUpdateTime[i] + gameTime.ElapsedGameTime;
			}
		}

		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);

			if (!Engine.IsDisplayingMenu())
			{
				// Having wheels means the earth powers were built with the Origin shift, so both
				// are rotated with the body about Position.
				if (_wheel.Count > 0)
				{
					Matrix rotmat = Matrix.CreateRotationZ(Rotation);

					foreach (EarthPower e in _earthPower)
						e.Draw(gameTime, Engine.SpriteBatch, rotmat);

					// All wheels share one batch with the default state. Each is drawn about its
					// own centre at its rolled angle, tinted with getColour.
					Engine.SpriteBatch.Begin();
					foreach (Wheel w in _wheel)
					{
						Vector2 pos = this.Position;
						pos = pos + Vector2.Transform(w._offset, rotmat);
						Engine.SpriteBatch.Draw(w._texture, pos, null, getColour(), w._rotation, w._origin, 1, SpriteEffects.None, 0);
					}
					Engine.SpriteBatch.End();
				}
				else
					foreach (EarthPower e in _earthPower)
						e.Draw(gameTime, Engine.SpriteBatch);
			}
		}

		internal void cleanup()
		{
			// Stops the looped sound without the rest of the becomeDead work.
			SoundManager.Instance().StopSound(_settings.LoopedSound);
		}
	}
}
