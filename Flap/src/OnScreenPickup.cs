/*
 * Draws a short text label at a fixed point that swells and fades away, then reports when it is
 * finished. Update grows a shared scale factor and returns false once it reaches MAX_SIZE, which
 * tells the caller to drop the pickup. Render turns the same factor into sizes and colours.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Flap
{
    internal class OnScreenPickup : IDisposable
    {
        public Vector2 Position
        {
            get { return _position; }
        }
        public int Value
        {
            get { return _value; }
        }

        const float MAX_SIZE = 2.4f;
        Vector2 _position;
        int _value;
        string _renderValue;
        float _screenScale = 1;

        FlapGame _engine;
        TimeSpan _nextUpdateTime;
        SpriteFont _font;

        Color _startColor, _endColor;

        Color _transparentBlue = new Color(0f, 0f, 1, 0f);
        Vector2 _size;

        public OnScreenPickup(FlapGame fg, Vector2 pos, string text, SpriteFont font)
        {
            _position = pos;
            _value = 1;
            _engine = fg;
            _font = font;
            _nextUpdateTime = TimeSpan.Zero;

            _startColor = Color.White;
            _endColor = _startColor;
            _endColor.A = 0;

            _renderValue = text;
            // Half the measured text size is the draw origin, so every copy is centred on
            // _position and scales about it.
            _size = _font.MeasureString(_renderValue);
            _size /= 2.0f;
        }

        public void Render(SpriteBatch sp)
        {
            // The scale starts at 1, so lerp runs from about 0.42 up to 1; the shadow darkens
            // toward black while the main text fades from white to transparent.
            float lerp = _screenScale / MAX_SIZE;
            Color c = Color.Lerp(Color.Transparent, Color.Black, lerp);
            Color c2 = Color.Lerp(_startColor, _endColor, lerp);

            // Each coloured copy sits on a black shadow 0.1 larger; one pair grows with the scale
            // and the other shrinks with its reciprocal, e.g. at scale 2 the sizes are 2 and 0.5.
            sp.DrawString(_font, _renderValue, _position, c, 0, _size, 0.1f + _screenScale, SpriteEffects.None, 0);
            sp.DrawString(_font, _renderValue, _position, c, 0, _size, 0.1f + 1 / _screenScale, SpriteEffects.None, 0);

            sp.DrawString(_font, _renderValue, _position, c2, 0, _size, _screenScale, SpriteEffects.None, 0);
            sp.DrawString(_font, _renderValue, _position, c2, 0, _size, 1 / _screenScale, SpriteEffects.None, 0);
        }

        public bool Update(GameTime gt)
        {
            if (gt.TotalGameTime > _nextUpdateTime)
            {
                // Only this frame's elapsed time is added, and only once the 0.05-second gate has
                // passed, so frames in between add nothing to the growth.
                _screenScale += MAX_SIZE * (float)gt.ElapsedGameTime.TotalSeconds;
                _nextUpdateTime = gt.TotalGameTime + TimeSpan.FromSeconds(0.05);
            }

            return _screenScale < MAX_SIZE;
        }

        private float valueRatio()
        {
            return _value / _engine.Settings.MaxManaSpriteValue;
        }

        public void Dispose()
        {
            _engine = null;
            _font = null;
        }
    }
}
