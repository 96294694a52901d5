/*
 * Floating pickup that jitters, rises and grows until the dragon collects it or it leaves the
 * screen. The owner calls Update each frame and drops the sprite when it returns false, and it
 * calls Render inside an open SpriteBatch. The sprite is tinted from white toward blue by its
 * value relative to the configured maximum. ManaSpriteType records whether the pickup is mana or
 * health; the constructor always sets it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Flap
{
    public class ManaSprite : IDisposable
    {
        Vector2 _position;
        Vector2 _origin = Vector2.Zero;
        Texture2D _texture;
        int _value;
        FlapGame _engine; 
        /// <summary>
        /// Starts at a tenth of the texture size. width(), height() and the on-screen test all use
        /// this scale.
        /// </summary>
        float _scale = 0.1f;
        float _rotation;
        Random _random;
        /// <summary>
        /// Earliest game time for the next random jitter step.
        /// </summary>
        TimeSpan _nextUpdateTime;
        public enum ManaSpriteType {MANA, HEALTH };
        ManaSpriteType _manaSpriteType = ManaSpriteType.HEALTH;

        #region accessors
        public Vector2 Position
        {
            get
            {
                return _position;
            }
        }

        public float width()
        {
            return _texture.Width * _scale;
        }

        public float height()
        {
            return _texture.Height * _scale;
        }

        public int Value
        {
            get { return _value; }
        }

        public ManaSpriteType SpriteType
        {
            get { return _manaSpriteType; }
        }
        #endregion

        public ManaSprite(FlapGame fg, Vector2 pos, int value, Texture2D texture, ManaSpriteType t)
        {
            _position = pos;
            _value = value;
            _engine = fg;
            _texture = texture;
            _random = new Random();

            // Centres the origin so rotation and scaling happen about the sprite's middle.
            _origin = new Vector2(texture.Width / 2, texture.Height / 2);
            _nextUpdateTime = TimeSpan.Zero;
            _manaSpriteType = t;
        }

        public void Render(SpriteBatch sp)
        {
            // The lerp amount comes from valueRatio, so a sprite worth the configured maximum is
            // drawn fully blue.
            sp.Draw(_texture, _position, null, 
                Color.Lerp(Color.White, Color.Blue, this.valueRatio()),
                _rotation, _origin, _scale, SpriteEffects.None, 0);
        }

        public bool Update(GameTime gt)
        {
            // While a menu is displayed, the sprite freezes and reports that it still wants
            // updates.
            if (!_engine.IsDisplayingMenu())
            {
                // Jitter runs at most every 0.05 s of game time, independent of frame rate.
                if (gt.TotalGameTime > _nextUpdateTime)
                {
                    // Rotation changes by a random amount in [-0.5, 0.5) radians.
                    _rotation += (float)_random.NextDouble() - 0.5f;
                    // Scale changes by (r - 0.3) / 4, in [-0.075, 0.175), so it tends to grow, and
                    // it is capped at 0.5.
                    _scale += (((float)_random.NextDouble()) - 0.3f) / 4.0f;
                    _scale = MathHelper.Min(_scale, 0.5f);
                    // Horizontal jitter is -4 to 3 pixels. Vertical movement is 0 to 3 pixels
                    // upward, because screen Y decreases upward.
                    _position.X += _random.Next(8) - 4;
                    _position.Y -= _random.Next(4);
                    // Within 32 pixels of a title-safe edge, the sprite is nudged one pixel back
                    // inward on each jitter step.
                    if (_position.X > _engine.GraphicsDevice.Viewport.TitleSafeArea.Right - 32)
                    {
                        _position.X -= 1;
                    }

                    if (_position.X < _engine.GraphicsDevice.Viewport.TitleSafeArea.Left + 32)
                    {
                        _position.X += 1;
                    }
                    _nextUpdateTime = gt.TotalGameTime + TimeSpan.FromSeconds(0.05);
                }
                bool wantsUpdate = true;
                // On pickup, it plays the sound, spawns the on-screen value sprite and returns
                // false so the owner removes it.
                if (_engine.Dragon.hasCollided(this))
                {
                    wantsUpdate = false;

                    SoundManager.Instance().PlaySound("pickup_mana");
                    _engine.Background.createOnScreenPickupSprite(_position, _value);
                }
                else
                {
                    // An uncollected sprite stays alive only while its scaled bounds are on
                    // screen.
                    wantsUpdate = _engine.Background.isOnScreen(_position, 
                        new Rectangle(0,0, (int)(_scale * _texture.Width), (int)(_scale * _texture.Height)));
                }

                return wantsUpdate;
            }

            return true;
        }

        private float valueRatio()
        {
            return _value / _engine.Settings.MaxManaSpriteValue;
        }

        public void Dispose()
        {
            _random = null;
            _texture = null;
            _engine = null;
        }
    }
}
