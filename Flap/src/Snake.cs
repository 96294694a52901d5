/*
 * Draws and drives a segmented snake fixed to the scrolling scenery. buildSnake links its sections
 * once, from the base to the head, into a parent-child chain. Each section's rotation is relative
 * to its parent, and its position is the far end of the parent's texture, so turning one section
 * swings every section after it. While the snake is visible and alive, each Update walks the chain
 * from the base, nudges each joint a degree toward whichever side brings the head nearer the
 * dragon, adds a sway, and then passes the head offset to the arrow ports. Draw cycles the section
 * colours along the body, and a bomb striking any section damages the snake, which drops mana when
 * it dies.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FlapSettings;

namespace Flap
{
    public class Snake : Actor, IDisposable
    {
        /// <summary>
        /// One link in the chain; the rotation and offset getters recurse through every parent, so
        /// their cost grows with the section's depth.
        /// </summary>
        public class Section : IDisposable
        {
            /// <summary>
            /// Set by buildSnake to the middle of the texture's left edge, so each section pivots
            /// on the joint where its parent ends.
            /// </summary>
            public Vector2 Origin;
            public Texture2D Texture;

            Vector2 _offset;
            float _rotation;
            Snake.Section _parent;
            Snake.Section _child;
            Color _startColor;
            Color _endColor;
            /// <summary>
            /// Blend factor from _startColor to _endColor, set by the snake on each draw.
            /// </summary>
            float _lerp;
            /// <summary>
            /// Sway phase; applySinusoidalAngle feeds its sine into the child's rotation and then
            /// steps it by _sinusoidalAngleDelta.
            /// </summary>
            float _sinusoidalAngle;
            float _sinusoidalAngleDelta;

            /// <summary>
            /// Linking to the parent here makes this section the parent's Child, so sections must
            /// be built from the base to the head; a parent keeps only the last child built on it.
            /// </summary>
            public Section(Vector2 offset, Snake.Section parent, Color startC, Color endC, float sinusoidalAngle)
            {
                _offset = offset;
                _parent = parent;
                _child = null;
                _startColor = startC;
                _endColor = endC;
                _lerp = 0.0f;
                _sinusoidalAngle = sinusoidalAngle;
                setSinusoidalDelta();
                if (_parent != null)
                {
                    _parent._child = this;
                }
            }

            /// <summary>
            /// At or below -0.1 the phase starts rising by 0.01 per call, and at or above 0.1 it
            /// starts falling; in between, the previous direction is kept, so once inside that band
            /// the phase swings between about -0.1 and 0.1.
            /// </summary>
            private void setSinusoidalDelta()
            {
                if ( _sinusoidalAngle <= -0.1 )
                {
                    _sinusoidalAngleDelta = 0.01f;
                }
                if ( _sinusoidalAngle >= 0.1 )
                {
                    _sinusoidalAngleDelta = -0.01f;
                }
            }

            /// <summary>
            /// Adds up from the base: each step takes the parent's own offset plus the parent's
            /// texture width along the parent's absolute rotation. A parent at -π/2 with a 32 pixel
            /// texture puts its child 32 pixels above it, because screen y grows downward.
            /// </summary>
            public Vector2 offset()
            {
                Vector2 result = _offset;
                if (_parent != null)
                {
                    result += _parent.offset();
                    result.X += ((float)Math.Cos(_parent.rotation()) * _parent.Texture.Width);
                    result.Y += ((float)Math.Sin(_parent.rotation()) * _parent.Texture.Width);
                }
                return result;
            }

            public Vector2 position(Vector2 basePosition)
            {
                return (offset() + basePosition);
            }

            /// <summary>
            /// Absolute angle: this section's relative rotation plus the rotation of every
            /// ancestor.
            /// </summary>
            public float rotation()
            {
                float result = _rotation;

                if (_parent != null)
                {
                    result += _parent.rotation();
                }
                return result;
            }

            /// <summary>
            /// Clamps the relative rotation to [-π/4, π/4]; a value of 1.0 is stored as π/4, about
            /// 0.785.
            /// </summary>
            public void rotation(float v)
            {
                _rotation = v;
                if ( _rotation < -1.0f * (MathHelper.PiOver4) )
                {
                    _rotation = -1.0f * (MathHelper.PiOver4);
                    return;
                }
                if (_rotation > MathHelper.PiOver4)
                {
                    _rotation = MathHelper.PiOver4;
                }
            }

            /// <summary>
            /// Unclamped setter, which lets the base stand at -π/2.
            /// </summary>
            public void rotationNoBounds(float v)
            {
                _rotation = v;
            }

            /// <summary>
            /// Adds 3π/4 for each level from the base up, so the third section returns 9π/4;
            /// MinRotation adds π/4 per level in the same way.
            /// </summary>
            public float MaxRotation()
            {

                float max = 3.0f * MathHelper.PiOver4;
                if (_parent != null)
                {
                    max += _parent.MaxRotation();
                }
                return max;
            }

            public float MinRotation()
            {
                float min = MathHelper.PiOver4;
                if (_parent != null)
                {
                    min += _parent.MinRotation();
                }
                return min;
            }

            public Color Colour()
            {
                return Color.Lerp(_startColor, _endColor, _lerp);
            }

            public void setColors(Color startC, Color endC)
            {
                _startColor = startC;
                _endColor = endC;
            }

            public Snake.Section Child
            {
                get {return _child; }
            }

            /// <summary>
            /// Swings the child to the clamp limit on the side of delta's horizontal sign; a delta
            /// of zero counts as positive.
            /// </summary>
            internal void moveTip(Vector2 delta)
            {
                if ( _child != null )
                {
                    if ( delta.X < 0 )
                    {
                        _child.rotation(-1.0f * MathHelper.PiOver4);
                    }
                    else
                    {
                        _child.rotation(MathHelper.PiOver4);
                    }
                }
            }

            /// <summary>
            /// The increment goes through the clamping setter, so a child already at ±π/4 cannot
            /// turn any further that way.
            /// </summary>
            internal void rotationChildIncrement(float angle)
            {
                if ( _child != null )
                {
                    _child.rotation(_child._rotation + angle);
                }
            }

            internal void setLerp(float lerp)
            {
                _lerp = lerp;
            }

            /// <summary>
            /// Adds the sine of the current phase to the child's clamped rotation, up to about 0.48
            /// for a phase starting at -0.5 and about 0.1 once inside the band, then advances the
            /// phase.
            /// </summary>
            internal void applySinusoidalAngle()
            {
                if (_child != null)
                {
                    _child.rotation(_child._rotation + (float)Math.Sin(_sinusoidalAngle));
                }
                _sinusoidalAngle += _sinusoidalAngleDelta;
                setSinusoidalDelta();
            }

            public void Dispose()
            {
                Texture = null;
            }
        }

       const float PI_DIV_2 = MathHelper.PiOver2;
       const float PI_DIV_4 = MathHelper.PiOver4;
       float _chanceArrow;
       Texture2D _headTexture;
       Texture2D _sectionTexture;
       Texture2D _baseTexture;

       public float ChanceArrow
       {
           get { return _chanceArrow; }
           set { _chanceArrow = value; }
       }
            
       Vector2 _headPosition = Vector2.Zero;

        enum Cleverness
        {
            DUMB,
            SMART
        }


        SpriteBatch _spriteBatch;
        Random _random = new Random();
        Cleverness _cleverness = Cleverness.SMART;
        /// <summary>
        /// Shared colour blend, raised by 0.01 on each Draw and copied into every section.
        /// </summary>
        float _lerp;
        List<Section> _section;
        /// <summary>
        /// Palette index given to the base section after each colour shift.
        /// </summary>
        int _colorIndex;

        public const int SPRITE_WIDTH = 64;
        public const int SPRITE_HEIGHT = 64;
        public const int SPRITE_WIDTH_DIV_2 = SPRITE_WIDTH /2;
        public const int SPRITE_HEIGHT_DIV_2 = SPRITE_HEIGHT/2;

        SnakeSettings _settings;

        public Snake(FlapGame game,
                     SnakeSettings settings,
                     Vector2 pos,
                     SpriteBatch sp)
            : base(game, settings.Hitpoints, settings.SectionTexture, pos, sp, false)
        {
            // DrawOrder 200 draws snakes before arrows, which use 1000.
            DrawOrder = 200;
            // snakes dont smoke and burn
            SupportsAddDamageSmoke = false;

            _section = new List<Section>(10);

           // These textures come from TextureManager's shared cache, so Dispose only drops these
           // references.
           _headTexture = TextureManager.Instance().texture(settings.HeadTexture);
           _sectionTexture = TextureManager.Instance().texture(settings.SectionTexture);
           _baseTexture = TextureManager.Instance().texture(settings.BaseTexture);
            _headPosition = pos;
            _settings = settings;
            _lerp = 0.0f;            

            buildSnake();                      
        }

        private void buildSnake()
        {
            // Builds SegmentColor.Count sections: a base set to -π/2 without clamping so the body
            // rises from it, then Count - 2 middle sections, then a head. With five colours the
            // sway phases are -0.5, -0.3, -0.1, 0.1 and 0.3, each section 1/Count further along.
            // At least two colours are needed, because the base reads index 1 and the loop runs
            // until j reaches Count - 2.
            float swayAngle = -0.5f;
            float swayStep = -1.0f / _settings.SegmentColor.Count;
            Section prevSection = new Snake.Section(Vector2.Zero, null, _settings.SegmentColor[0].Color, _settings.SegmentColor[1].Color, swayAngle); // foot;
            prevSection.Origin = new Vector2(0.0f, _baseTexture.Height / 2);

            prevSection.rotationNoBounds(-MathHelper.PiOver2);
            prevSection.Texture = _baseTexture;
            _section.Add(prevSection);

            for (int j = 0; (j != _settings.SegmentColor.Count - 2); j++)
            {
                swayAngle -= swayStep;
                prevSection = new Snake.Section(Vector2.Zero, prevSection, _settings.SegmentColor[j + 1].Color, _settings.SegmentColor[j + 2].Color, swayAngle);
                prevSection.Origin = new Vector2(0.0f, _sectionTexture.Height / 2);
                prevSection.rotation(0.0f);
                prevSection.Texture = _sectionTexture;
                _section.Add(prevSection);
            }
            swayAngle -= swayStep;
            // The head blends from colour 0 to itself until Draw's first colour shift reassigns
            // its colours.
            prevSection = new Snake.Section(Vector2.Zero, prevSection, _settings.SegmentColor[0].Color, _settings.SegmentColor[0].Color, swayAngle);
            prevSection.Origin = new Vector2(0.0f, _headTexture.Height / 2);
            prevSection.rotation(0.0f);
            prevSection.Texture = _headTexture;
            _section.Add(prevSection);

            // Arrow ports are registered after the sections exist; Update then keeps them at the
            // head's offset.
            foreach (BuildingSettings.ArrowPortSettings port in _settings.ArrowPorts)
            {
                addArrowPort(port);
            }
        }

        public override void Initialize()
        {
            // The snake stays hidden until something sets Visible, and Update leaves its pose
            // alone while it is hidden; it draws with a SpriteBatch of its own.
            Visible = false; // default not visible
            _spriteBatch = new SpriteBatch(Engine.Background.GraphicsDevice);
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            if ( Visible && IsAlive )
            {
                switch ( _cleverness )
                {
                    case Cleverness.DUMB:
                        doDumbUpdate(gameTime);
                        break;
                    case Cleverness.SMART:
                        doCleverUpdate(gameTime);
                        break;
                }
            }
            // The arrow ports follow the head even while the snake is hidden or dead.
            updateArrowPortOffset(_section[ _section.Count -1].offset());
            
            base.Update(gameTime);
        }

        private void doCleverUpdate(GameTime gameTime)
        {
            Section tail = _section[0];
            Section head = _section[_section.Count - 1];
            // The chain is walked from the base, and the head is the section whose position is
            // measured against the dragon.
            moveSectionTowards(ref head, ref tail, Engine.Dragon.CentrePosition);
        }

        private void moveSectionTowards(ref Section head, ref Section tail, Vector2 destination)
        {
            // Greedy one-degree search at each joint from the base up: turn the next section by
            // -1° (0.017453292 radians), and if the head got no closer to the destination, turn it
            // +2° instead, for a net +1°. The sway is added afterwards, so the head keeps drifting
            // rather than settling exactly on the target.
            Section pSection = tail;

            while ( pSection != null )
            {
                Vector2 headPosition = head.position(this.Position);
                Vector2 target = destination - headPosition;

                pSection.rotationChildIncrement(-0.017453292f);

                Vector2 testPosition = head.position(this.Position);

                if ( (destination - testPosition).LengthSquared() >= target.LengthSquared() )
                {
                    pSection.rotationChildIncrement(0.034906585f);
                }
                pSection.applySinusoidalAngle();

                pSection = pSection.Child;
            }
            // Clamping the head's relative rotation to zero keeps it aligned with the section
            // behind it.
            head.rotation(0.0f);
        }

        private void doDumbUpdate(GameTime gameTime)
        {
            // Every section gets the same relative angle, the sine of the total seconds clamped to
            // ±π/4; the base is then set to that angle minus π/2, again through the clamping
            // setter.
            foreach ( Section section  in _section )
            {
                section.rotation(( float )Math.Sin(gameTime.TotalGameTime.TotalSeconds));
            }
            _section[0].rotation(_section[0].rotation() - PI_DIV_2);
        }

        private void growSection()
        {
        }

        public override void determineVelocity(GameTime gt)
        {
            // Matching the building scroll speed keeps the snake fixed to the scenery, and when
            // scrolling stops the snake stays put.
            if ( Engine.Background.ScrollingActive )
            {
                Velocity = Engine.Background.CurrentBuildingScrollSpeed();
            }
            else
            {
                Velocity = Vector2.Zero;
            }
        }

        internal bool hasCollided(Bomb bomb)
        {
            bool collided = false;

            // Each section is tested as an axis-aligned rectangle at its offset plus Position with
            // its texture size, ignoring rotation and origin. The first hit explodes the bomb,
            // applies its damage and ends the loop, so one bomb hurts the snake only once; if that
            // hit kills the snake, the bomb's dragon is credited and every section drops
            // _settings.ManaPoints of mana.
            if ( IsAlive && Visible )
            {
                foreach (Section section in _section)
                {
                    Vector2 pos = section.offset();
                    pos += Position;

                    if (bomb.hasCollided(new Rectangle((int)pos.X,
                                                            (int)pos.Y,
                                                            section.Texture.Width,
                                                            section.Texture.Height)) )
                    {
                        bomb.doCollision(Bomb.CollisionExplosion.GROUND);
                        updateHitPoints(bomb.Damage());
                        if ( !IsAlive )
                        {
                            bomb.Dragon.hasKilled(this);
                            SoundManager.Instance().PlaySound("knight_die");
                            foreach ( Section sec in _section )
                            {
                                Vector2 tpos = sec.offset();
                                tpos += Position;
                                Engine.Background.createManaSprite(tpos, _settings.ManaPoints , ManaSprite.ManaSpriteType.MANA);
                            }

                        }
                        collided = true;
                        break;
                    }
                }
            }
            return collided;
        }

        /// <summary>
        /// Removes the snake from the game's components and queues its removal from the background;
        /// a positive ManaValue drops one more mana sprite at Position.
        /// </summary>
        public override void becomeDead()
        {
            base.becomeDead();
            Visible = false;
            Enabled = false;
            Engine.Components.Remove(this);
            Engine.Background.queueRemoveSnake(this);
            if ( ManaValue > 0 )
            {
                Engine.Background.createManaSprite(Position, ManaValue , ManaSprite.ManaSpriteType.MANA);
            }
        }


        public override void Draw(GameTime gameTime)
        {
            // While a menu is shown nothing is drawn, and the colour cycle pauses.
            if ( !Engine.IsDisplayingMenu() )
            {
                // _lerp passes 1.0 after about 100 draws; it then restarts and the palette shifts
                // by one. With four colours and _colorIndex now 3, the sections get the colour
                // pairs (3, 0), (0, 1), (1, 2) and so on, wrapping at the end of the palette.
                _lerp += 0.01f;
                if (_lerp > 1.0f)
                {
                    _lerp = 0.0f;
                    _colorIndex++;
                    if (_colorIndex >= _settings.SegmentColor.Count)
                    {
                        _colorIndex = 0;
                    }
                    int a = _colorIndex;
                    int b = a + 1;
                    foreach ( Section section in _section )
                    {
                        if ( a >= _settings.SegmentColor.Count )
                        {
                            a = 0;
                        }
                        if (b >= _settings.SegmentColor.Count)
                        {
                            b = 0;
                        }
                        section.setColors(_settings.SegmentColor[a].Color, _settings.SegmentColor[b].Color);
                        a++;
                        b++;
                    }
                }

                _spriteBatch.Begin();
                foreach (Section section in _section)
                {
                    section.setLerp(_lerp);
                    float r = section.rotation();
                    SpriteEffects flip = SpriteEffects.None;
                    // Once the absolute angle passes -π/2, the texture is flipped vertically so it
                    // is not drawn upside down.
                    if ( r < ( -MathHelper.PiOver2) )
                    {
                        flip = SpriteEffects.FlipVertically;
                    }

                    // Position plus the section offset is the joint, which lines up with the
                    // left-edge Origin.
                    _spriteBatch.Draw(section.Texture,
                                          Position + section.offset(),
                                          null,
                                          section.Colour(),
                                          r,
                                          section.Origin,
                                          1.0f,
                                          flip,
                                          0.0f);
                }
                _spriteBatch.End();
            }
        }

        /// <summary>
        /// The tail is the base section, _section[0]; it is set without clamping.
        /// </summary>
        internal void setTailRotation(float r)
        {
            _section[0].rotationNoBounds(r);
        }

        public void Dispose()
        {
            _headTexture = null;
            _sectionTexture = null;
            _baseTexture = null;
            // A snake that dies as its level is cleaned up is disposed twice.
            if (_spriteBatch != null)
            {
                _spriteBatch.Dispose();
            }
            _spriteBatch = null;
            // Each section drops its texture reference before the list is emptied.
            foreach ( Section section in _section )
            {
                section.Dispose();
            }
            _section.Clear();
            base.Dispose();
        }
    }
}
