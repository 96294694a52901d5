/*
 * A powerup is a dragon's spell slot, shown as a potion. The constructor loads its settings,
 * textures and two particle emitters, and binds callback names from the settings to public methods
 * on the dragon's runtime type. Cost and duration are scaled by game difficulty. activate starts a
 * timer. update must run every frame: it ends the powerup at expiry, or, while a menu is shown,
 * pushes the activation and expiry times forward so paused time is not counted. Render draws the
 * potion filling with mana while inactive and draining with time while active. deactivate removes
 * this powerup as a speed modifier from every background recorded by modifying. The two comparers
 * sort powerups ascending by CastPriority or by base Cost.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using FlapSettings;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace Flap
{
    /// <summary>
    /// Ascending by CastPriority, so lower values come first.
    /// </summary>
    internal class PowerupDesirableComparer : IComparer<Powerup>
    {
        public int Compare(Powerup x, Powerup y)
        {
            return Comparer<int>.Default.Compare(x.CastPriority, y.CastPriority);
        }
    }

    /// <summary>
    /// Ascending by the unscaled base cost, not by effectiveCost.
    /// </summary>
    internal class PowerupComparer : IComparer<Powerup>
    {
        public int Compare(Powerup x, Powerup y)
        {
            return Comparer<int>.Default.Compare(x.Cost, y.Cost);
        }
    }

    public class Powerup : ISpeedModifier, IDisposable
    {
        public const int MAX_POWERUP = 8;

        /// <summary>
        /// Easy halves and Hard multiplies by 1.5, truncating toward zero: base 7 gives 3 on Easy,
        /// 10 on Hard and 7 otherwise.
        /// </summary>
        public int effectiveCost()
        {

            switch(_dragon.Engine.Difficulty)
            {
                case GameDifficulty.Easy:
                    return (int)(_cost * 0.5f);
                case GameDifficulty.Hard:
                    return (int)(_cost * 1.5);
                case GameDifficulty.Normal:
                default:
                    return _cost;

            }
        }


        /// <summary>
        /// Base cost before the difficulty scaling; Render's mana fill uses this while IsAffordable
        /// uses effectiveCost.
        /// </summary>
        internal int Cost
        {
            get { return _cost; }
        }


        bool _isActive = false;
        int _cost = 0;
        int _duration = 0;
        bool _selected = false;
        /// <summary>
        /// Backs IsHotKeyY; Render draws the Y badge when it is set.
        /// </summary>
        bool _isMostDesirable = false;

        TimeSpan _activatedTime;
        /// <summary>
        /// Moved forward by updateDuringPause while a menu is shown, so paused frames do not use up
        /// the duration.
        /// </summary>
        TimeSpan _expiryTime;
        /// <summary>
        /// Refreshed from _expiryTime each unpaused update; Render uses it to work out how much of
        /// the potion to drain.
        /// </summary>
        TimeSpan _timeLeft;

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }

        public bool IsAffordable()
        {
            // Compares the difficulty-scaled cost, so the same mana can afford a powerup on Easy
            // but not on Hard.
            return effectiveCost() <= _dragon.Mana;
        }

        FlapSettings.PowerupSettings _settings = null;

        Texture2D _icon = null;
        Texture2D _button = null;
        Texture2D _buttonSelected = null;
        Texture2D _buttonHotKeyB = null;
        Texture2D _buttonHotKeyY = null;
        Texture2D _buttonHotKeyX = null;
        Texture2D _buttonHotKeyDPadUp = null;
        Texture2D _buttonHotKeyDPadDown = null;
        Texture2D _buttonHotKeyLeftShoulder = null;
        Texture2D _buttonHotKeyRightShoulder = null;
        Texture2D _buttonSelectedAffordable = null;
        Texture2D _buttonNotSelectedAffordable = null;
        Texture2D _buttonActive = null;
        Dragon _dragon;
        MethodInfo _fireBombMethod = null;
        MethodInfo _hitByArrowMethod = null;
        MethodInfo _activateMethod = null;
        MethodInfo _deactivateMethod = null;
        MethodInfo _speedMethod = null;
        ParticleEmitter _particleEmitterActive;
        ParticleEmitter _particleEmitterAffordable;
        /// <summary>
        /// White at half alpha, used to tint the spent part of an active potion.
        /// </summary>
        Color _fifty = new Color(1, 1, 1, 0.5f);
        float _r;
        /// <summary>
        /// Backgrounds this powerup registered with through modifying; deactivate removes it from
        /// each of them.
        /// </summary>
        List<Background> _modifying;

        public float DamageModifier
        {
            get { return _settings.DamageModifier; }
        }

        public MethodInfo FireBombMethod
        {
            get { return _fireBombMethod; }
            set { _fireBombMethod = value; }
        }
        public MethodInfo HitByArrowMethod
        {
            get { return _hitByArrowMethod; }
            set { _hitByArrowMethod = value; }
        }
        public MethodInfo SpeedMethod
        {
            get { return _speedMethod; }
            set { _speedMethod = value; }
        }

        public bool IsBound
        {
            // A ButtonBind of zero means no button is bound.
            get { return _settings.ButtonBind != 0; }
        }

        public bool IsBoundTo(Buttons b)
        {
            return _settings.ButtonBind == b;
        }

        public bool IsHotKeyB()
        {
            return _settings.ButtonBind == Buttons.B;
        }


        public bool IsHotKeyX()
        {
            return _settings.ButtonBind == Buttons.X;
        }

        public bool IsHotKeyY
        {
            get { return _isMostDesirable; }
            set { _isMostDesirable = value; }
        }

        public int CastPriority
        {
            get { return _settings.CastPriority; }
        }


        public FlapSettings.PowerupSettings Settings
        {
            get { return _settings; }
        }

        public Powerup(ContentManager con, string definition, Dragon dragon)
        {
            _settings = con.Load<FlapSettings.PowerupSettings>(definition);
            _icon = TextureManager.Instance().texture(_settings.Texture);
            _button = TextureManager.Instance().texture("textures/potion_empty");
            _buttonSelected = TextureManager.Instance().texture("textures/buttona");
            _buttonHotKeyB = TextureManager.Instance().texture("textures/buttonb");
            _buttonHotKeyY = TextureManager.Instance().texture("textures/buttony");
            _buttonHotKeyX = TextureManager.Instance().texture("textures/buttonx");
            _buttonHotKeyDPadUp = TextureManager.Instance().texture("textures/buttondpadup");
            _buttonHotKeyDPadDown = TextureManager.Instance().texture("textures/buttondpaddown");
            _buttonHotKeyLeftShoulder = TextureManager.Instance().texture("textures/buttonlb");
            _buttonHotKeyRightShoulder = TextureManager.Instance().texture("textures/buttonrb");
            _buttonSelectedAffordable = TextureManager.Instance().texture("textures/spell_selected_a");
            _buttonNotSelectedAffordable = TextureManager.Instance().texture("textures/potion_full");
            _buttonActive = TextureManager.Instance().texture("textures/potion_active");

            _cost = _settings.Cost;
            _duration = _settings.Duration;

            // _dragon must be set before this point, because the emitters below use its Engine and
            // the method binding uses its runtime type.
            _dragon = dragon;
            // Both emitters are centred horizontally on the empty-potion texture's width.
            _particleEmitterActive = new ParticleEmitter(_dragon.Engine, con, "settings/potion_active_particles", Vector2.Zero, new Vector2(_button.Width / 2, 0));
            _particleEmitterAffordable = new ParticleEmitter(_dragon.Engine, con, "settings/potion_affordable_particles", Vector2.Zero, new Vector2(_button.Width / 2, 0));

            _modifying = new List<Background>(1);

            bindFunctionToMethod(_settings.FireBombFunction, ref _fireBombMethod);

            bindFunctionToMethod(_settings.HitByArrowFunction, ref _hitByArrowMethod);

            bindFunctionToMethod(_settings.ActivateFunction, ref _activateMethod);

            bindFunctionToMethod(_settings.DeactivateFunction, ref _deactivateMethod);

            bindFunctionToMethod(_settings.SpeedFunction, ref _speedMethod);
        }

        /// <summary>
        /// Looks the name up as a public method on the dragon's runtime type. An empty name leaves
        /// method unchanged. An unknown name sets it to null.
        /// </summary>
        private void bindFunctionToMethod(string functionName, ref MethodInfo method)
        {
            if (functionName.Length > 0)
            {
                method = _dragon.GetType().GetMethod(functionName);
            }
        }

        public void activate(GameTime gt)
        {
            _isActive = true;
            _activatedTime = gt.TotalGameTime;
            // The duration is scaled by difficulty once, at activation; later difficulty changes
            // do not alter the running expiry.
            _timeLeft = effectiveDuration();
            _expiryTime = _activatedTime + _timeLeft;

            if (_activateMethod != null)
            {
                // Invoked on the dragon with no arguments, so the bound method must be
                // parameterless.
                _activateMethod.Invoke(_dragon, new Object[0]);
            }
            SoundManager.Instance().PlaySound("spell_cast");
        }

        private TimeSpan effectiveDuration()
        {
            float multiplier = 1.0f;
            switch(_dragon.Engine.Difficulty)
            {
                case GameDifficulty.Easy:
                    multiplier = 2.0f;
                    break;
                case GameDifficulty.Hard:
                    multiplier = 0.85f;
                    break;
            }

            // Easy doubles, Hard takes 85%, and every other difficulty keeps the base: 10 s gives
            // 20 s, 8.5 s or 10 s.
            return TimeSpan.FromSeconds(_duration * multiplier);
        }

        public void activate(GameTime gt, TimeSpan overrideDuration)
        {
            // The full activation still runs, including the callback and sound; only the timing is
            // replaced afterwards, measured from the same activation time.
            activate(gt);
            _timeLeft = overrideDuration;
            _expiryTime = _activatedTime + _timeLeft;
        }

        public void deactivate()
        {
            _isActive = false;

            // Undoes each speed-modifier registration recorded by modifying.
            foreach (Background bg in _modifying)
            {
                bg.removeModifier(this);
            }

            if (_deactivateMethod != null)
            {
                _deactivateMethod.Invoke(_dragon, new Object[0]);
            }

            // Called last, after this powerup is marked inactive, so the dragon can pick a new
            // Y-hotkey powerup.
            _dragon.chooseHotKeyYPowerup();
        }

        public bool hasExpired(GameTime gt)
        {
            // Strictly after the expiry time; a frame landing exactly on it still counts as
            // active.
            return gt.TotalGameTime > _expiryTime;
        }

        public void updateTimeLeft(GameTime gt)
        {
            _timeLeft = _expiryTime - gt.TotalGameTime;
        }

        private void updateDuringPause(GameTime gt)
        {
            // Activated at 10 s with expiry at 20 s, three seconds of menu frames move these to 13
            // s and 23 s. _timeLeft is not touched, so the drawn fill stays frozen.
            _activatedTime = _activatedTime + gt.ElapsedGameTime;
            _expiryTime = _expiryTime + gt.ElapsedGameTime;
        }

        /// <summary>
        /// Last GameTime seen by update or updateAffordable; Render has no GameTime parameter and
        /// passes this to the emitters' Draw.
        /// </summary>
        GameTime _gameTime = null;

        public void update (GameTime gt)
        {
            _gameTime = gt;

            if (!_dragon.Engine.IsDisplayingMenu())
            {
                // Expiry ends the powerup and returns early, so the time left and the emitter are
                // not updated on that frame.
                if (_isActive && hasExpired(gt))
                {
                    SoundManager.Instance().PlaySound("spell_run_out");
                    deactivate();
                    return;
                }

                // Runs on every unpaused frame, active or not.
                updateTimeLeft(gt);
                _particleEmitterActive.Update(gt);
            }
            else
            {
                updateDuringPause(gt);
            }
        }

        internal void Render(SpriteBatch spriteBatch, Vector2 pos)
        {
            float percentSpent = 1.0f;
            Texture2D buttonTexture = _button;
            // The chosen texture only sizes the source rectangles; the draws below name their
            // textures directly.
            if (IsAffordable())
            {
                buttonTexture = _buttonNotSelectedAffordable;
                if(Selected)
                {
                    buttonTexture = _buttonSelectedAffordable;
                    _r += 0.1f;
                }
            }

            // Render opens and closes its own batch so the particle emitters can draw after End.
            spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);

            float dimen = 1f;
            // Selected slots rise by a quarter of the button height at full size. Others shift
            // right by an eighth of the width and draw at 3/4 scale: for a 64x128 button that is
            // pos.X + 8 at 48x96.
            if (Selected)
            {
                pos.Y = pos.Y - _button.Height * 0.25f;
            }
            else
            {
                pos.X = pos.X + _button.Width * 0.125f;
                dimen = 3f/4f;
            }

            _particleEmitterActive.ActorPosition = pos;
            _particleEmitterAffordable.ActorPosition = pos;

            if (_isActive)
            {
                // Fraction of the duration already used: 4 s left of 10 s gives 0.6. With a 100 px
                // texture, the top 60 px come from the empty potion at half alpha and the bottom
                // 40 px from the active potion; at 3/4 scale these are 45 px and 30 px, with the
                // lower part starting at pos.Y + 45.
                percentSpent = 1.0f - (float)(_timeLeft).TotalSeconds / (float)effectiveDuration().TotalSeconds;
                Rectangle normalAreaSource = new Rectangle(0, 0, buttonTexture.Width, (int)(buttonTexture.Height * percentSpent));
                Rectangle expiredAreaSource = new Rectangle(0, normalAreaSource.Height, buttonTexture.Width, buttonTexture.Height - normalAreaSource.Height);
                Rectangle normalAreaDest = new Rectangle((int)pos.X, (int)pos.Y,
                    (int)(buttonTexture.Width * dimen),
                    (int)(buttonTexture.Height * percentSpent * dimen));
                Rectangle expiredAreaDest = new Rectangle((int)pos.X, (int)(pos.Y + normalAreaSource.Height * dimen),
                    (int)(buttonTexture.Width * dimen),
                    (int)(dimen * expiredAreaSource.Height));
                // The icon sits 16 scaled pixels below the top of the potion.
                Rectangle icon = new Rectangle((int)pos.X, (int)(pos.Y + 16 * dimen),
                    (int)(_icon.Width * dimen),
                    (int)(dimen * _icon.Height));

                spriteBatch.Draw(_button, normalAreaDest, normalAreaSource, _fifty);

                spriteBatch.Draw(_buttonActive, expiredAreaDest, expiredAreaSource, Color.White);

                spriteBatch.Draw(_icon, icon, Color.White);

                if (Selected)
                {
                    spriteBatch.Draw(_buttonSelected, new Vector2(pos.X + _icon.Width / 2 - _buttonSelected.Width / 2, pos.Y), Color.White);
                }

                // In this branch IsActive is true, so isHotKeyBound is false and only the Y badge
                // can appear.
                bool isHotKeyBound = IsBound && !IsActive && IsAffordable();

                if (isHotKeyBound && IsHotKeyY)
                {
                    spriteBatch.Draw(boundButtonTexture(), new Vector2(pos.X, expiredAreaDest.Bottom), Color.White);
                    spriteBatch.Draw(_buttonHotKeyY, new Vector2(normalAreaDest.Right - _buttonHotKeyY.Width / 2, expiredAreaDest.Bottom), Color.White);
                } else if (isHotKeyBound)
                {
                    spriteBatch.Draw(boundButtonTexture(),
                        new Vector2(expiredAreaDest.Center.X - _buttonHotKeyB.Width / 2, expiredAreaDest.Bottom),
                        Color.White);
                }
                else if (IsHotKeyY)
                {
                    spriteBatch.Draw(_buttonHotKeyY, new Vector2(expiredAreaDest.Center.X - _buttonHotKeyY.Width / 2, expiredAreaDest.Bottom), Color.White);
                }

                spriteBatch.End();

                // Centres the emitter on the scaled width; it is drawn after End, outside this
                // batch.
                _particleEmitterActive.Offset = new Vector2(normalAreaDest.Width/2, 0);
                _particleEmitterActive.Draw(spriteBatch, _gameTime);
            }
            else
            {
                // Fraction of the base cost still missing, clamped at 0 once mana reaches the
                // cost: mana 3 against cost 12 gives 0.75, so the top three quarters are drawn
                // empty and the bottom quarter full.
                percentSpent = MathHelper.Max(0f, 1f - (float)_dragon.Mana / _cost);
                Rectangle normalAreaSource = new Rectangle(0, 0, buttonTexture.Width, (int)(buttonTexture.Height * percentSpent));
                Rectangle expiredAreaSource = new Rectangle(0, normalAreaSource.Height, buttonTexture.Width, buttonTexture.Height - normalAreaSource.Height);
                Rectangle normalAreaDest = new Rectangle((int)pos.X, (int)pos.Y,
                    (int)(buttonTexture.Width * dimen),
                    (int)(buttonTexture.Height * percentSpent * dimen));
                Rectangle expiredAreaDest = new Rectangle((int)pos.X, (int)(pos.Y + normalAreaSource.Height * dimen),
                    (int)(buttonTexture.Width * dimen),
                    (int)(dimen * expiredAreaSource.Height));
                Rectangle icon = new Rectangle((int)pos.X, (int)(pos.Y + 16 * dimen),
                    (int)(_icon.Width * dimen),
                    (int)(dimen * _icon.Height));

                Rectangle normalAreaDestShadow = normalAreaDest;
                Rectangle expiredAreaDestShadow = expiredAreaDest;
                Rectangle iconShadow = icon;

                // The copies are grown by 2 px on every side and drawn first in black, so a dark
                // outline shows around the potion and icon.
                normalAreaDestShadow.Inflate(2, 2);
                expiredAreaDestShadow.Inflate(2, 2);
                iconShadow.Inflate(2, 2);

                spriteBatch.Draw(_button, normalAreaDestShadow, normalAreaSource, Color.Black);

                spriteBatch.Draw(_buttonNotSelectedAffordable, expiredAreaDestShadow, expiredAreaSource, Color.Black);

                spriteBatch.Draw(_icon, iconShadow, Color.Black);

                spriteBatch.Draw(_button, normalAreaDest, normalAreaSource, Color.White);

                spriteBatch.Draw(_buttonNotSelectedAffordable, expiredAreaDest, expiredAreaSource, Color.White);

                spriteBatch.Draw(_icon, icon, Color.White);

                if (Selected)
                {
                    spriteBatch.Draw(_buttonSelected, new Vector2(pos.X + _icon.Width / 2 - _buttonSelected.Width / 2, pos.Y), Color.White);
                }

                bool isHotKeyBound = IsBound && !IsActive && IsAffordable();

                if (isHotKeyBound && IsHotKeyY)
                {
                    // The bound button sits at the left under the potion and the Y badge at the
                    // right, both below its bottom edge.
                    spriteBatch.Draw(boundButtonTexture(), new Vector2(pos.X, expiredAreaDest.Bottom), Color.White);
                    spriteBatch.Draw(_buttonHotKeyY, new Vector2(normalAreaDest.Right - _buttonHotKeyY.Width, expiredAreaDest.Bottom), Color.White);
                }
                else if (isHotKeyBound)
                {
                    spriteBatch.Draw(boundButtonTexture(),
                        new Vector2(expiredAreaDest.Center.X - _buttonHotKeyB.Width / 2, expiredAreaDest.Bottom),
                        Color.White);
                }
                else if (IsHotKeyY)
                {
                    spriteBatch.Draw(_buttonHotKeyY, new Vector2(expiredAreaDest.Center.X - _buttonHotKeyY.Width / 2, expiredAreaDest.Bottom), Color.White);
                }

                spriteBatch.End();

                // The affordable sparkle shows only when the scaled cost can be paid.
                if (IsAffordable())
                {
                    _particleEmitterAffordable.Offset = new Vector2(normalAreaDest.Width / 2, 0);
                    _particleEmitterAffordable.Draw(spriteBatch, _gameTime);
                }
            }
        }

        private Texture2D boundButtonTexture()
        {
            // A and any button not listed fall back to the A-button texture.
            switch (_settings.ButtonBind)
            {
                case (Buttons.DPadUp):
                    return _buttonHotKeyDPadUp;
                case (Buttons.DPadDown):
                    return _buttonHotKeyDPadDown;
                case (Buttons.LeftShoulder):
                    return _buttonHotKeyLeftShoulder;
                case (Buttons.RightShoulder):
                    return _buttonHotKeyRightShoulder;
                case (Buttons.A):
                    return _buttonSelected;
                case (Buttons.B):
                    return _buttonHotKeyB;
                case (Buttons.X):
                    return _buttonHotKeyX;
            }
            return _buttonSelected;
        }

        internal void updateAffordable(GameTime gt)
        {
            // Separate from update: it advances only the affordable emitter and records the time
            // for Render.
            _gameTime = gt;
            _particleEmitterAffordable.Update(gt);
        }

        /// <summary>
        /// Each call shortens the remaining time by one second, whatever the amount.
        /// </summary>
        internal void reducePower(int amount)
        {
            _expiryTime = _expiryTime - TimeSpan.FromSeconds(1);
        }

        public float ScrollSpeedModifier()
        {
            // The same doubling applies to every background this powerup modifies.
            return 2.0f;
        }

        public void modifying(Background bg)
        {
            // No duplicate check: adding one background twice makes deactivate call removeModifier
            // on it twice.
            _modifying.Add(bg);
        }

        public void Dispose()
        {
            // Textures come from TextureManager and are only released here, not disposed; the two
            // emitters were created by this object and are disposed.
            _icon = null;
            _button = null;
            _buttonSelected = null;
            _buttonHotKeyB = null;
            _buttonHotKeyY = null;
            _buttonHotKeyX = null;
            _buttonHotKeyDPadUp = null;
            _buttonHotKeyDPadDown = null;
            _buttonSelectedAffordable = null;
            _buttonNotSelectedAffordable = null;
            _buttonHotKeyLeftShoulder = null;
            _buttonHotKeyRightShoulder = null;
            _buttonActive = null;
            _dragon = null;
            _particleEmitterActive.Dispose();
            _particleEmitterAffordable.Dispose();
        }
    }
}
