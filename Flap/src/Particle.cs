/*
 * Holds one timed sprite that moves, spins, scales and fades over its lifetime, and is advanced
 * and drawn in the same call. beEmitted starts or restarts it with a position, velocity, force,
 * scales, colours and duration. Draw then works out how far through that duration the particle is,
 * steps its motion by the frame time, optionally tests it against the dragon and the background,
 * and draws it only while it is alive.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace Flap
{
	public class Particle : IDisposable
	{
		private bool _isAlive;
		public bool IsAlive
		{
			get { return _isAlive; }
			set { _isAlive = value; }
		}

		private Texture2D _texture;

		/// <summary>
		/// The position of the sprite in the world.
		/// </summary>
		private Vector2 _position;
		public Vector2 Position
		{
			get { return _position; }
		}

		/// <summary>
		/// The velocity at which the sprite is traveling, in pixels per second.
		/// </summary>
		private Vector2 _velocity;

		private Vector2 _force;

		private float _scale;
		private float _endScale;
		private float _currentScale;

		/// <summary>
		/// The color of the sprite in the start.
		/// </summary>
		private Color _startColor;

		/// <summary>
		/// The color of the sprite in the end.
		/// </summary>
		private Color _endColor;

		/// <summary>
		/// Represents the time length the sprite remain.
		/// </summary>
		private TimeSpan _duration;
		private TimeSpan _startTime;
		private TimeSpan _endTime;
		private TimeSpan _lastUpdateTime;

		private Rectangle _sourceRectangle;
		private Rectangle _destinationRectangle;

		private float _rotation;
		private float _angularVelocity;

		private Vector2 _origin;

		private FlapGame _engine;

		public float Width { get { return _texture.Width * _currentScale; } }
		public float Height { get { return _texture.Height * _currentScale; } }

		public Rectangle DestinationRectangle { get { return _destinationRectangle; } }

		private bool _scrollWithLevel;
		public bool ScrollWithLevel
		{
			get { return _scrollWithLevel; }
			set { _scrollWithLevel = value; }
		}

		public enum CheckCollisions
		{
			CHECK,
			DO_NOT_CHECK
		}

		private CheckCollisions _checkCollisions = CheckCollisions.DO_NOT_CHECK;

		public Particle(Texture2D texture, FlapGame engine, CheckCollisions doChecks)
		{
			_texture = texture;
			_sourceRectangle = new Rectangle(0, 0, _texture.Width, _texture.Height);
			// The origin is the texture centre, so Position is the particle's centre for both
			// drawing and collision.
			_origin = new Vector2(_texture.Width / 2, _texture.Height / 2);

			_engine = engine;

			_checkCollisions = doChecks;

			_destinationRectangle = new Rectangle(0, 0, _texture.Width, _texture.Height);
		}

		public void beEmitted(GameTime gameTime, Vector2 position, Vector2 velocity, Vector2 force,
			float scale, float endScale, Color startColor, Color endColor,
			TimeSpan duration, float angularVelocity)
		{
			// Every motion and appearance field is reset here, so the same Particle can be emitted
			// again after it dies.
			_isAlive = true;

			_startTime = gameTime.TotalGameTime;
			_duration = duration;
			_endTime = _startTime + duration;
			_lastUpdateTime = _startTime;
			_position = position;
			_velocity = velocity;
			_force = force;

			_scale = scale;
			_endScale = endScale;
			_currentScale = _scale;

			_startColor = startColor;
			_endColor = endColor;

			_rotation = 0;
			_angularVelocity = angularVelocity;
		}


		public void Draw(SpriteBatch sp, GameTime gt)
		{
			float percentage;

			TimeSpan t = gt.TotalGameTime;
			// The share of the lifetime used so far: a particle started at 10 s with a 2 s
			// duration is at 0.75 at 11.5 s. Once the share passes 1 the particle dies without
			// being drawn.
			percentage = (float)((t.TotalSeconds - _startTime.TotalSeconds) / _duration.TotalSeconds);

			if (percentage > 1)
			{
				_isAlive = false;
				return;
			}

			// A scrolling particle drops its own velocity and takes the level's scroll speed; any
			// other particle speeds up by force per second.
			if (_scrollWithLevel)
				_velocity = _engine.Background.CurrentBuildingScrollSpeed();
			else
				_velocity = _velocity + Vector2.Multiply(_force, (float)gt.ElapsedGameTime.TotalSeconds);
			_position = _position + Vector2.Multiply(_velocity, (float)gt.ElapsedGameTime.TotalSeconds);

			// The spin is added once per drawn frame and is not scaled by elapsed time.
			_rotation = _rotation + _angularVelocity;

			// With a scale of 1, an end scale of 0.2 and a share of 0.75, the particle is drawn at
			// 0.4.
			_currentScale = MathHelper.Lerp(_scale, _endScale, percentage);


			if (_checkCollisions == CheckCollisions.CHECK)
			{
				// A box centred on Position at the current scale. It is refreshed only when
				// collisions are checked, so otherwise DestinationRectangle keeps its last value.
				_destinationRectangle.X = (int)(_position.X - _currentScale * _texture.Width / 2);
				_destinationRectangle.Y = (int)(_position.Y - _currentScale * _texture.Height / 2);
				_destinationRectangle.Width = (int)(_currentScale * _texture.Width);
				_destinationRectangle.Height = (int)(_currentScale * _texture.Height);
				// A hit on the dragon or the background ends the particle in this same call,
				// before it is drawn.
				if (_engine.Dragon.hasCollided(this) || _engine.Background.hasCollided(this))
					_isAlive = false;
			}

			if (_isAlive)
				sp.Draw(_texture, _position, _sourceRectangle, Color.Lerp(_startColor, _endColor, percentage), _rotation, _origin, _currentScale, SpriteEffects.None, 0.0f);
		}

		public void Dispose()
		{
			_engine = null;
			_texture = null;
		}
	}
}
