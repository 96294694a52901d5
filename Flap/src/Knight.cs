/*
 * Ground-based enemy whose movement depends on its Mobile kind. MOUNTED knights gallop with a
 * random bias toward the dragon's X and animate through canter frames. Other kinds ride along with
 * a parent actor, move with the scrolling buildings, or stand still. A knight given a pointing
 * texture through pointAtDragon aims it at the dragon in determineVelocity and draws it in Draw.
 * hasCollided applies bomb damage straight to hitpoints. becomeDead removes the knight and can
 * drop both mana and health pickups.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Flap
{
    public class Knight : Actor, IDisposable
    {
        public enum Mobile { MOUNTED, FOOT, BALLISTA, SHEEP };
        public const int SPRITE_WIDTH = 128;
        public const int SPRITE_HEIGHT = 64;
        public const int SPRITE_WIDTH_DIV_2 = SPRITE_WIDTH / 2;
        public const int SPRITE_HEIGHT_DIV_2 = SPRITE_HEIGHT / 2;
        
        /// <summary>
        /// Stored for callers through ChanceArrow; nothing in this class reads it.
        /// </summary>
        float _chanceArrow;
        /// <summary>
        /// Each knight has its own random generator for its gallop speed.
        /// </summary>
        Random _random = new Random();
        Mobile _mobile;
        Texture2D _pointTexture;
        float _rotation;
        Vector2 _origin;

        public float ChanceArrow
        {
            get { return _chanceArrow; }
            set { _chanceArrow = value; }
        }

        public Mobile Mobility
        {
            get {return _mobile; }
        }

        public Knight(FlapGame game, int hp, Texture2D texture, Texture2D normalMapTexture,
            Vector2 pos, Mobile mobile, Actor parent, SpriteBatch sp)
            : base(game, hp, texture, normalMapTexture, pos, parent, sp, false)
        {
            this.DrawOrder = 200;
            _mobile = mobile;
        }

        public override void Initialize()
        {
            this.Visible = false;
            base.Initialize();
        }

        public override void updateSourceRectangle(GameTime gt)
        {
            // Only MOUNTED and SHEEP animate here; FOOT and BALLISTA leave the source rectangle
            // untouched in this method.
            if (_mobile == Mobile.MOUNTED || _mobile == Mobile.SHEEP)
            {
                if (IsAlive)
                {
                    this.SpriteLine = 0;
                    incrementSpriteColumn(gt, Engine.Settings.KnightCanterFrames, Engine.Settings.DragonAnimationGapBetweenFrame);
                }
                setSourceRectangle(SPRITE_WIDTH, SPRITE_HEIGHT);
            }
        }

        public override void determineVelocity(GameTime gt)
        {
            if (_mobile == Mobile.MOUNTED)
            {
                if (this.Position.X < Engine.Dragon.Position.X)
                {
                    // The speed is random in [-0.15, 0.30) × SCALE_FACTOR when the knight is left
                    // of the dragon, so it mostly drifts right. A roll of 0.5 gives 0.075.
                    this.Velocity = new Vector2((((float)_random.NextDouble()) * 0.45f - 0.15f) * SCALE_FACTOR, 0);
                }
                else
                {
                    // The range here is [-0.15, 0.10) × SCALE_FACTOR, so a knight right of the
                    // dragon mostly drifts left. A roll of 0.5 gives -0.025.
                    this.Velocity = new Vector2((((float)_random.NextDouble()) * 0.25f - 0.15f) * SCALE_FACTOR, 0);
                }
            }
            else if (Parent != null)
            {
                // A knight with a parent faces the dragon by mirroring its sprite and copies the
                // parent's velocity, so it rides along with the parent.
                if (this.Position.X > Engine.Dragon.Position.X)
                {
                    this.SpriteEffects = SpriteEffects.FlipHorizontally;
                }
                else
                {
                    this.SpriteEffects = SpriteEffects.None;       
                }
                this.Velocity = Parent.Velocity;
            }
            else if (Engine.Background.ScrollingActive)
            {
                // With no parent, the knight keeps pace with the scrolling buildings, or stands
                // still when scrolling is off.
                _velocity = Engine.Background.CurrentBuildingScrollSpeed();
            }
            else
            {
                _velocity = Vector2.Zero;
            }

            if (_pointTexture != null)
            {
                // The angle in radians runs from the knight's Position, its top-left corner, to
                // the dragon.
                _rotation = (float)Math.Atan2(Engine.Dragon.Position.Y - this.Position.Y, Engine.Dragon.Position.X - this.Position.X);
            }
        }

        internal bool hasCollided(Bomb bomb)
        {
            bool collided = false;
            // The hit box uses Position as its top-left corner and the current source rectangle's
            // size.
            if (IsAlive && this.Visible &&  
                bomb.hasCollided(new Rectangle((int)this.Position.X, (int)this.Position.Y, this.SourceRectangle.Width, this.SourceRectangle.Height)))
            {
                // Knights have no shield, so the full bomb damage goes to hitpoints, and any hit
                // consumes the bomb.
                updateHitPoints(bomb.Damage());
                bomb.doCollision(Bomb.CollisionExplosion.GROUND);
                collided = true;

                if (! IsAlive)
                {
                    bomb.Dragon.hasKilled(this);
                    // SHEEP has no death sound.
                    switch (_mobile)
                    {
                        case Mobile.MOUNTED:
                            SoundManager.Instance().PlaySound("knight_die");
                            break;
                        case Mobile.BALLISTA:
                            SoundManager.Instance().PlaySound("ballista_die");
                            break;
                        case Mobile.FOOT:
                            SoundManager.Instance().PlaySound("knight_foot_die");
                            break;
                    }
                }
            }

            return collided;
        }

        public override void becomeDead()
        {
            base.becomeDead();
            this.Visible = false;
            this.Enabled = false;
            // Removes the knight from the game's component list and queues it for removal from the
            // background's knight list.
            Engine.Components.Remove(this);
            Engine.Background.queueRemoveKnight(this);

            if (this.ManaValue > 0)
            {
                // Pickups spawn at the sprite's centre. A knight with both values drops one mana
                // sprite and one health sprite.
                Engine.Background.createManaSprite(new Vector2(Position.X + (SourceRectangle.Width / 2), Position.Y + (SourceRectangle.Height / 2)), ManaValue, ManaSprite.ManaSpriteType.MANA);
            }

            if (this.AddDragonHealthOnDeath > 0)
            {
                Engine.Background.createManaSprite(new Vector2(Position.X + (SourceRectangle.Width / 2), Position.Y + (SourceRectangle.Height / 2)), AddDragonHealthOnDeath, ManaSprite.ManaSpriteType.HEALTH);
            }

        }

        internal void pointAtDragon(Texture2D pointingtexture)
        {
            _pointTexture = pointingtexture;
            // Puts the pivot at the texture's centre, so the pointer spins in place over the
            // knight's sprite centre, where Draw places it.
            _origin = new Vector2(_pointTexture.Width / 2, _pointTexture.Height / 2);
        }

        public override void Draw(GameTime gameTime)
        {
            // The pointer is drawn in its own batch before base.Draw runs, and it is skipped while
            // a menu is displayed.
            if (!Engine.IsDisplayingMenu() && _pointTexture != null)
            {
                this.SpriteBatch.Begin();
                this.SpriteBatch.Draw(_pointTexture, new Vector2(Position.X + (SourceRectangle.Width / 2), Position.Y + (SourceRectangle.Height / 2)),
                    null,
                    Color.White, _rotation,
                    _origin,
                    1.0f, SpriteEffects.None, 0);
                this.SpriteBatch.End();
            }
            base.Draw(gameTime);
        }

        /// <summary>
        /// Clears the pointer texture, then calls the class's public Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            _pointTexture = null;
            this.Dispose();
        }
    }
}
