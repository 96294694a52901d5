/*
 * Emits particles from a fixed pool sized and configured by a settings asset. The constructor
 * loads the settings through the `ContentManager`, chooses a blend state and preallocates every
 * particle up front. While enabled, `Update` emits whenever game time passes the scheduled
 * next-emit time, then schedules the following one with random jitter. An emission revives dead
 * particles from the pool, firing an initial burst the first time after construction or `reset`.
 * `Draw` renders only live particles, so after `Disable` stops emission the existing particles
 * keep drawing until they die.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using FlapSettings;

namespace Flap
{
    public class ParticleEmitter : IDisposable
    {
        public enum EmissionArea
        {
            POINT,
            AREA
        }

        private ParticleEmitterSettings _settings;
        private List<Particle>          _particle;

        /// <summary>
        /// Set by the owner to follow its actor; `_offset` is added to it at each emission.
        /// </summary>
        private Vector2 _position;
        private Vector2 _offset;

        private TimeSpan _lastEmitTime = TimeSpan.Zero;
        private TimeSpan _nextEmitTime = TimeSpan.Zero;

        private bool _isEnabled = true;
        /// <summary>
        /// Armed at construction and by `reset` when the settings ask for a burst; the next
        /// `emitParticle` call clears it.
        /// </summary>
        private bool _initialBurstRequired = false;

        private FlapGame _engine;

        private ParticleEmitter.EmissionArea _emissionArea;
        private Rectangle _emissionRectangle;

        private BlendState _blendState;

        public Vector2 Offset
        {
            get { return (_offset); }
            set { _offset = value; }
        }

        public Vector2 ActorPosition
        {
            get { return(_position); }
            set { _position = value; }
        }
        
        public bool IsEnabled
        {
            get { return _isEnabled; }
        }

        /// <summary>
        /// Only the rectangle's width and height affect emission; particles land within that size
        /// measured from position plus offset.
        /// </summary>
        public ParticleEmitter(FlapGame engine, 
                               ContentManager con, 
                               string definition, 
                               Vector2 position, 
                               Vector2 offset, 
                               Rectangle emr)
        {
            commonCtor(con, definition, engine, position, offset);

            _emissionRectangle = emr;

            _emissionArea      = ParticleEmitter.EmissionArea.AREA;

        }

        public ParticleEmitter( FlapGame engine, 
                                ContentManager con, 
                                string definition, 
                                Vector2 position,
                                Vector2 offset)
        {
            commonCtor(con, definition, engine, position, offset);

            _emissionArea      = ParticleEmitter.EmissionArea.POINT;
        }

        private void commonCtor( ContentManager con, 
                                 string definition, 
                                 FlapGame engine, 
                                 Vector2 position,
                                 Vector2 offset)
        {
            _engine = engine;
            _offset = offset;
            _position = position;
            _settings = con.Load<ParticleEmitterSettings>(definition);
            
            // Any other blend-mode string leaves `_blendState` null, which `SpriteBatch.Begin`
            // treats as its default.
            switch (_settings.BlendMode)
            {
                case "Additive":
                {
                    _blendState = BlendState.Additive;
                    break;
                }
                case "AlphaBlend":
                {
                    _blendState = BlendState.AlphaBlend;
                    break;
                }
                default:
                {
                    break;
                }
            }

            createParticles(con);

            _initialBurstRequired = (_settings.InitialBurst > 0);
        }

        /// <summary>
        /// Pool size is the burst plus the longest lifetime divided by the emission interval. For
        /// example, burst 5, lifetime 2 s, randomness 1 and interval 0.5 give 5 + 3/0.5 = 11. The
        /// pool never grows: when every particle is alive, an emission finds nothing to revive.
        /// </summary>
        private void createParticles(ContentManager con)
        {
            // compute a guessimate of the maximum number of particles required.  This
            // needs to be built better so that it takes into account the emission time
            // and other fields, however is fine for now.
            int maxInstances = _settings.InitialBurst +
                                     (int)((_settings.LifeTime.TotalSeconds +
                                            _settings.LifeTimeRandomness) /
                                           _settings.EmissionTime);

            // allocate memory for particles before the start of the game!
            _particle = new List<Particle>(maxInstances);

            // One texture is shared by every particle in the pool.
            Texture2D texture = TextureManager.Instance().texture(_settings.Texture);
            
            for (int i = 0; i != maxInstances; ++i)
            {
                _particle.Add(new Particle (texture, 
                                            _engine,
                                            (_settings.CheckCollisions == true) ? Particle.CheckCollisions.CHECK : Particle.CheckCollisions.DO_NOT_CHECK
                                            )
                             );
            }
        }

        /// <summary>
        /// `_nextEmitTime` starts at zero, so the first update after construction or `reset` emits
        /// at once. At most one emission happens per update, however much time has passed. For
        /// example, at 10 s with interval 0.5, randomness 0.2 and a random draw of 0.5, the next
        /// emission is at 10.6 s.
        /// </summary>
        public void Update(GameTime gt)
        {
            if (_isEnabled == true)
            {
                if (gt.TotalGameTime > _nextEmitTime)
                {
                    emitParticle(gt);

                    _nextEmitTime = TimeSpan.FromSeconds(gt.TotalGameTime.TotalSeconds +
                                                         _settings.EmissionTime + 
                                                         _engine.random().NextDouble() * 
                                                         _settings.EmissionTimeRandomness);
                }
            }
        }

        /// <summary>
        /// Normally revives the first dead particle and stops. During a burst it keeps going until
        /// `InitialBurst` particles are emitted or the pool runs out. The burst flag is cleared
        /// either way, so a burst cut short by the pool is not retried.
        /// </summary>
        private void emitParticle(GameTime gt)
        {
            int emitCount = 0;

            foreach (Particle p in _particle)
            {
                if (p.IsAlive == false)
                {
                    emitSpecificParticle(gt, p);

                    emitCount++;

                    if (_initialBurstRequired == false || emitCount >= _settings.InitialBurst)
                    {
                        break;
                    }
                }
            }

            _initialBurstRequired = false;
        }

        private void emitSpecificParticle(GameTime gt, Particle p)
        {
            // The angle is in radians, and the random term is only added, so it spreads from the
            // base angle in one direction only; speed works the same way.
            float direction       = (float)(_settings.StartingDirectionAngle +               _engine.random().NextDouble() * _settings.StartingDirectionAngleRandomness);
            float directionSpeed  = (float)(_settings.StartingDirectionSpeed +               _engine.random().NextDouble() * _settings.StartingDirectionSpeedRandomness);

            Vector2 particlePosition = _position + _offset;

            // Area emission adds a uniformly random point inside the rectangle's size.
            if ( _emissionArea == EmissionArea.AREA )
            {
                particlePosition.X += (float)_engine.random().NextDouble() * _emissionRectangle.Width;
                particlePosition.Y += (float)_engine.random().NextDouble() * _emissionRectangle.Height;
            }

            // Velocity is built from the polar angle and speed; rotation speed is scaled by
            // cos(direction), so it changes sign with horizontal travel.
            p.beEmitted(gt,
                        particlePosition,
                        new Vector2((float)Math.Cos(direction) * directionSpeed,
                                    (float)Math.Sin(direction) * directionSpeed),
                        _settings.Force,
                        (float)(_settings.StartScaleValue +                              _engine.random().NextDouble() * _settings.StartScaleValueRandomness),
                        (float)(_settings.EndScaleValue +                                _engine.random().NextDouble() * _settings.EndScaleValueRandomness),
                        _settings.StartColor,
                        _settings.EndColor,
                        TimeSpan.FromSeconds(_settings.LifeTime.TotalSeconds +          _engine.random().NextDouble() * _settings.LifeTimeRandomness),
                        _settings.RotationSpeed * (float)Math.Cos(direction));


            // Only ever set to `true` here, never cleared.
            if (_settings.VelocityToScrollVelocity)
            {
                p.ScrollWithLevel = true;
            }
        }

        /// <summary>
        /// Opens and closes its own sprite batch, so the caller must not have `sp` begun. It draws
        /// even when disabled, which lets live particles finish their lifetimes.
        /// </summary>
        public void Draw(SpriteBatch sp, GameTime gt)
        {
            sp.Begin(SpriteSortMode.Texture, _blendState);
            
            foreach (Particle p in _particle)
            {
                if (p.IsAlive == true)
                {
                    p.Draw(sp, gt);
                }
            }

            sp.End();
        }

        /// <summary>
        /// Stops new emissions only; live particles keep updating and drawing.
        /// </summary>
        public void Disable()
        {
            _isEnabled = false;
        }

        /// <summary>
        /// Kills every particle, re-arms the burst and zeroes the schedule, so the next `Update`
        /// starts with a fresh burst.
        /// </summary>
        internal void reset()
        {
            foreach (Particle p in _particle)
            {
                p.IsAlive = false;
            }

            _initialBurstRequired = (_settings.InitialBurst > 0);
            _nextEmitTime         = TimeSpan.Zero;

            _isEnabled = true;
        }

        /// <summary>
        /// Disposes each pooled particle and empties the pool; the emitter has no particles to emit
        /// or draw afterwards.
        /// </summary>
        public void Dispose()
        {
            _engine = null;

            foreach ( Particle p in _particle )
            {
                p.Dispose();
            }
            _particle.Clear();
        }
    }
}
