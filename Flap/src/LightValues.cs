/*
 * Models scene lights that say whether and how strongly they reach a screen rectangle. LightValues
 * bundles directions and colours for up to three lights plus one brightness value. Light is the
 * abstract base: willLight answers for a target, and computeLightingEffect stores that answer for
 * EffectiveBrightness and EffectiveDirection. CompareTo orders lights by that stored brightness.
 * createLight builds a light from a content settings asset, and PointLight is the single concrete
 * kind here.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using FlapSettings;

namespace Flap
{
    public class LightValues
    {
        /// <summary>
        /// Fixes the length of both arrays at three entries.
        /// </summary>
        private const int MAX_LIGHT = 3;
        public Vector3[] Direction;
        public Vector3[] Colour;
        public float Brightness;

        public LightValues()
        {
            Direction = new Vector3[MAX_LIGHT];
            Colour = new Vector3[MAX_LIGHT];
            Brightness = 0;
        }
    }

    public abstract class Light : IComparable<Light>
    {
        bool _active;
        Vector2 _position;
        Color _color;

        // Return true and direction of light and brightness at Rectangle supplied
        // Return false if light doesn't affect target 
        public abstract bool willLight(Rectangle target, ref Vector2 direction, ref float brightness);
        internal abstract void computeLightingEffect(Rectangle rectangle);
        internal abstract float EffectiveBrightness();
        internal abstract Vector2 EffectiveDirection();

        public Light(Color c)
        {
            _color = c;
            // New lights start inactive, and an inactive light reports that it lights nothing.
            _active = false;
        }

        #region accessors
        public bool Active
        {
            get
            {
                return _active;
            }

            set
            {
                _active = value;
            }
        }

        public Vector2 Position
        {
            get
            {
                return _position;
            }

            set
            {
                _position = value;
            }
        }

        public Color LightColour
        {
            get
            {
                return _color;
            }

            set
            {
                _color = value;
            }
        }
        #endregion

        internal static Light createLight(FlapGame engine, string settingsName)
        {
            Light light = null;
            // Loads the settings asset through the content pipeline. Only the POINT type is
            // handled; any other type returns null.
            LightSettings ls = engine.Content.Load< LightSettings >(settingsName);
            switch (ls.LightType)
            {
                case LightSettings.TypeOfLight.POINT:
                    light = new PointLight(ls);
                    break;
            }
            return light;
        }

        public int CompareTo(Light other)
        {
            // Orders lights ascending by their last computed effective brightness, so sorting puts
            // the dimmest light first.
            return Comparer<float>.Default.Compare(this.EffectiveBrightness(), other.EffectiveBrightness());
        }
    }

    public class PointLight : Light
    {
        float _range;
        /// <summary>
        /// Cached so the range test in willLight can compare squared lengths without a square root.
        /// </summary>
        float _rangeSquared;
        float _brightness;
        float _effectiveBrightness;
        Vector2 _effectiveDirection;

        internal PointLight(Color color, float range, float brightness)
            : base(color)
        {
            _range = range;
            _rangeSquared = _range * _range;
            _brightness = brightness;
            // Until computeLightingEffect runs, the effective brightness is the nominal
            // brightness.
            _effectiveBrightness = _brightness;
        }

        internal PointLight(LightSettings ls)
            : base(ls.LightColour)
        {
            _range = ls.Range;
            _rangeSquared = _range * _range;
            _brightness = ls.Brightness;
            _effectiveBrightness = _brightness;
        }

        public override bool willLight(Rectangle target, ref Vector2 direction, ref float brightness)
        {
            // When the light is inactive, it returns false and leaves both ref arguments
            // unchanged.
            if (Active)
            {
                Vector2 effective = new Vector2(target.Center.X, target.Center.Y);  
                // The vector points from the light to the target rectangle's centre.
                direction = effective - this.Position;
                bool lights = direction.LengthSquared() < _rangeSquared;
                brightness = 0;
                if (lights)
                {
                    // Brightness falls with squared distance, scaled by range. For example,
                    // brightness 2, range 100 and a target 50 pixels away give 2 × 100 / 2500 =
                    // 0.08.
                    brightness = _brightness * _range / direction.LengthSquared();
                    // Normalised only when lit. Out of range, the caller gets brightness 0 and the
                    // raw offset vector.
                    direction.Normalize();
                }
                
                return lights;
            }

            return false;
        }

        internal override void computeLightingEffect(Rectangle rectangle)
        {
            // Writes straight into the cached fields, so a target out of range stores brightness 0
            // and sorts lowest in CompareTo.
            willLight(rectangle, ref _effectiveDirection, ref _effectiveBrightness);
        }

        internal override float EffectiveBrightness()
        {
            return _effectiveBrightness;
        }

        internal override Vector2 EffectiveDirection()
        {
            return _effectiveDirection;
        }
    }
}
