/*
 * Flying enemy that crosses the screen horizontally while drifting toward the dragon's height. It
 * may carry a shield that absorbs bomb damage and regenerates over time. MotionDirection picks
 * between flying left and flying right with a mirrored sprite. Update regenerates the shield,
 * toggles the twinkle emitter as the shield empties or refills, and kills the gryphon once it is
 * fully off the far edge. hasCollided applies a bomb hit, and becomeDead removes the gryphon from
 * the game and may drop a mana sprite. Rank only changes the tint returned by getColour.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Flap
{
    public class Gryphon : Actor, IDisposable
    {
        public const int SPRITE_WIDTH = 128;
        public const int SPRITE_HEIGHT = 64;
        public const int SPRITE_WIDTH_DIV_2 = SPRITE_WIDTH / 2;
        public const int SPRITE_HEIGHT_DIV_2 = SPRITE_HEIGHT / 2;
        public enum Direction { NORMAL, REVERSED };
        public enum MilitaryRank { NORMAL, CAPTAIN, LORD, CLOUD};

        /// <summary>
        /// Supplies hitpoints, shield power, speeds, sprite row, an optional area particle emitter
        /// and the death sound.
        /// </summary>
        FlapSettings.KnightSettings _settings;
        /// <summary>
        /// Can go below zero, because a hit subtracts its full damage from whatever shield remains.
        /// </summary>
        int _shieldRemaining;
        /// <summary>
        /// Fixed at construction: only a gryphon that starts with shield power regenerates and gets
        /// a twinkle emitter.
        /// </summary>
        bool _shieldRegenerates;
        /// <summary>
        /// Earliest game time for the next one-point shield regeneration step.
        /// </summary>
        TimeSpan _nextUpdateTime;
        /// <summary>
        /// Null when the gryphon has no shield, and after removeTwinkleEmitter has run.
        /// </summary>
        ParticleEmitter _twinklePE;
        Direction _direction;
        MilitaryRank _rank;

        #region accessors
        public int ShieldRemaining
        {
            get { return _shieldRemaining; }
        }

        public MilitaryRank Rank
        {
            get { return _rank; }
            set { _rank = value; }
        }

        public Direction MotionDirection
        {
            get
            {
                return _direction;
            }

            // REVERSED flies right, so the sprite is mirrored horizontally.
            set
            {
                _direction = value;
                if (_direction == Direction.REVERSED)
                {
                    this.SpriteEffects = SpriteEffects.FlipHorizontally;
                }
                else
                {
                    this.SpriteEffects = SpriteEffects.None;
                }
            }
        }
        #endregion
        
        public Gryphon(FlapGame game, Texture2D texture, Texture2D normalMap, Vector2 pos, SpriteBatch sp, MilitaryRank rank, FlapSettings.KnightSettings set)
            : base(game, set.Hitpoints, texture, normalMap, pos, null, sp, false)
        {
            this.DrawOrder = 200;
            _rank = rank;
            _settings = set;
            _shieldRemaining = set.ShieldPower;
            // A shield power of zero or less means no regeneration and no twinkle emitter.
            _shieldRegenerates = _shieldRemaining > 0;

            Rectangle rect = new Rectangle(0, 0, SPRITE_WIDTH, SPRITE_HEIGHT);
            if (_shieldRegenerates)
            {
               // The emitter covers the whole 128 by 64 sprite area.
               _twinklePE = addParticleEmitter("settings/twinkle_particles", Vector2.Zero, rect);
            }
            if (_settings.AreaParticleEmitter.Length > 0)
            {
                addParticleEmitter( _settings.AreaParticleEmitter, Vector2.Zero, rect);
            }
            _nextUpdateTime = TimeSpan.Zero;
        }

        #region overrides
        public override void Initialize()
        {
            this.Visible = false;
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            #region regenerate shields
            // The value before regeneration, kept so the code below can detect the shield crossing
            // from empty to charged.
            int shieldSaved = _shieldRemaining;
            // Adds one point every 0.25 s up to ShieldPower. For example, a shield at -5 needs six
            // steps, or 1.5 s, to become positive again.
            if (_shieldRegenerates && _shieldRemaining < _settings.ShieldPower && gameTime.TotalGameTime > _nextUpdateTime)
            {
                _shieldRemaining++;
                _nextUpdateTime = gameTime.TotalGameTime + TimeSpan.FromSeconds(0.25f);

                // While regeneration is still climbing out of a negative value, the twinkle stays
                // off.
                if (_shieldRemaining <= 0)
                {
                    _twinklePE.Disable();
                }
            }

            // Restarts the twinkle on the step where the shield first becomes positive again.
            if (_shieldRemaining > 0 && shieldSaved <= 0)
            {
                _twinklePE.reset();
            }
            #endregion
            #region flying off edge
            switch (_direction)
            { 
                case Direction.NORMAL:
                    // A NORMAL gryphon moves left and dies once its whole 128-pixel width is past
                    // the left edge.
                    if (this.Position.X < -SPRITE_WIDTH)
                    {
                        this.becomeDead();
                    }
                    break;
                case Direction.REVERSED:
                    // A REVERSED gryphon dies once its left edge passes the viewport's right side.
                    if (this.Position.X > Engine.Background.GraphicsDevice.Viewport.Width)
                    {
                        this.becomeDead();
                    }
                    break;
            }
            #endregion
            base.Update(gameTime);
        }

        private void removeTwinkleEmitter()
        {
            if (_twinklePE != null)
            {
                _twinklePE.Disable();
                _twinklePE = null;
            }
        }

        public override void updateSourceRectangle(GameTime gt)
        {
            // The animation row comes from the knight settings. Columns advance only while alive,
            // but the source rectangle is recomputed every call.
            if (IsAlive)
            {
                this.SpriteLine = _settings.SpriteLine;
                incrementSpriteColumn(gt, Engine.Settings.GryphonFlyFrames, Engine.Settings.DragonAnimationGapBetweenFrame);
            }
            setSourceRectangle(SPRITE_WIDTH, SPRITE_HEIGHT);
        }

        public override void determineVelocity(GameTime gt)
        {
            // A NORMAL gryphon gets a negative X speed and moves left; REVERSED flips the sign.
            int multipleDir = -1;
            if (_direction == Direction.REVERSED)
            // for flying right, 'force' direction is reversed
            { 
                multipleDir = 1;
            }

            float ySpeed = 0;
            // The vertical speed is a random fraction of ScaleYSpeed pointing toward the dragon's
            // Y. It is zero when both are at the same height.
            if (this.Position.Y < Engine.Dragon.Position.Y)
            {
                ySpeed = ((float) Engine.random().NextDouble()) * _settings.ScaleYSpeed * SCALE_FACTOR;
            }
            else if (this.Position.Y > Engine.Dragon.Position.Y)
            {
                ySpeed = ((float) Engine.random().NextDouble()) * -_settings.ScaleYSpeed * SCALE_FACTOR;
            }

            // The magnitude is random in [0, ScaleXSpeed × SCALE_FACTOR). For example, a roll of
            // 0.5 with ScaleXSpeed 2 on a NORMAL gryphon gives -1 × SCALE_FACTOR.
            float xSpeed = multipleDir * (((float)Engine.random().NextDouble()) * _settings.ScaleXSpeed * SCALE_FACTOR);
            this.Velocity = new Vector2(xSpeed, ySpeed);
        }
        #endregion

        internal bool hasCollided(Bomb bomb)
        {
            bool collided = false;       
            // The hit box uses Position as its top-left corner and the current source rectangle's
            // size.
            if (IsAlive && this.Visible &&
                bomb.hasCollided(new Rectangle((int)this.Position.X, (int)this.Position.Y, this.SourceRectangle.Width, this.SourceRectangle.Height)))
            {
                int damage = bomb.Damage();
                // Any hit consumes the bomb, whether the shield or the hitpoints absorb it.
                bomb.doCollision(Bomb.CollisionExplosion.GROUND);
                collided = true;
                // While any shield remains, all of the damage goes to the shield and none spills
                // over to hitpoints, even when damage exceeds the remaining shield.
                if (_shieldRemaining > 0)
                {
                    _shieldRemaining -= damage;
                    incrementShieldFrames(damage);
                }
                else 
                {
                    Engine.setOffFlash(bomb.CollisionPosition());
                    updateHitPoints(damage);
                    // The death credit and sound happen only when this hit killed the gryphon. A
                    // configured DeathSound overrides the default "gryphon_die".
                    if (! IsAlive)
                    {
                        bomb.Dragon.hasKilled(this);
                        if (_settings.DeathSound.Length > 0)
                        {
                            SoundManager.Instance().PlaySound(_settings.DeathSound);
                        }
                        else
                        {
                            SoundManager.Instance().PlaySound("gryphon_die");
                        }
                    }
                }
            }
            return collided;
        }

        public override void becomeDead()
        {
            base.becomeDead();
            removeTwinkleEmitter();
            this.Visible = false;
            this.Enabled = false;
            // Removes the gryphon from the game's component list and queues it for removal from
            // the background's own gryphon list.
            Engine.Components.Remove(this);
            Engine.Background.queueRemoveGryphon(this);

            if (ManaValue > 0)
            {
                // The mana sprite spawns at Position, the gryphon's top-left corner.
                Engine.Background.createManaSprite(Position, ManaValue, ManaSprite.ManaSpriteType.MANA);
            }
        }

        public override Color getColour()
        {
            // NORMAL and CLOUD use the base tint; LORD and any unlisted rank fall through to
            // coral.
            switch (_rank)
            {
                case MilitaryRank.NORMAL:
                case MilitaryRank.CLOUD:
                    return base.getColour();

                case MilitaryRank.CAPTAIN:
                    return Color.Purple;

                case MilitaryRank.LORD:
                default:
                    return Color.Coral;
            }
        }

        /// <summary>
        /// Disables the twinkle emitter, then calls the class's public Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            removeTwinkleEmitter();
            this.Dispose();
        }
    }
}
