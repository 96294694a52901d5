/*
 * Runs the player's dragon: it reads one gamepad each frame, moves and animates the sprite, and
 * fires bombs from a fixed pool that startGame builds and registers with the game's components.
 * Powerups are loaded once per game and become available level by level through
 * setAvailablePowerup. The mana and affordability of powerups then decide which one the Y hot key
 * fires, and which powerups the A, B, X, D-pad and shoulder buttons can activate. Collision checks
 * against arrows, mana sprites and particles feed hit points, score, mana and controller
 * vibration. Running out of hit points starts a fall, and landing costs a life and raises the
 * lost-life or game-over menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;

namespace Flap
{
    public class Dragon : Actor, IDisposable
    {
        public int Score { get { return _score; } }
        public string ScoreString { get { return _scoreString; } }
        public int Mana { get { return _mana; } }
        public int Lives { get { return _lives; } set { _lives = value; } }
        public PlayerIndex Player { get { return _player; } set { _player = value; } }
        /// <summary>
        /// Adds half the sprite size to the top-left Position; for a dragon at (100, 100) this
        /// gives (182, 140).
        /// </summary>
        public Vector2 CentrePosition { get { return new Vector2(Position.X + SPRITE_WIDTH_DIV_2,Position.Y + SPRITE_HEIGHT_DIV_2); } }
        /// <summary>
        /// Refilled by each setAvailablePowerup call with only the powerups that call added, so it
        /// is empty when a level unlocks nothing new.
        /// </summary>
        public List<Powerup> NewAvailablePowerups { get { return _newAvailablePowerup; } }

        /// <summary>
        /// The frame size is used both to cut the source rectangle from the sheet and as the hit
        /// box in the hasCollided overloads.
        /// </summary>
        public const int SPRITE_WIDTH = 164;
        public const int SPRITE_HEIGHT = 80;
        public const int SPRITE_WIDTH_DIV_2 = SPRITE_WIDTH / 2;
        public const int SPRITE_HEIGHT_DIV_2 = SPRITE_HEIGHT / 2;
        /// <summary>
        /// The pool is shared by range: normal shots use slots 0-4, triplet shots 0-14 and dragon's
        /// fire 16-19, while wipeOutEnemies may use any of the 25. Slots 15 and 20-24 are therefore
        /// only reached by the wipe-out.
        /// </summary>
        const int MAX_BOMBS = 25;
        const int MAX_NORMAL_BOMBS = 5;
        const int MAX_DRAGONS_FIRE_BOMBS = 20;
        const int MAX_TRIPLET_FIRE_BOMBS = 15;

        int _lives = 3;
        PlayerIndex _player;
        Bomb[] _bombs;
        GamePadState _previousState;
        GamePadState _currentState;
        int _score;
        string _scoreString;
        int _mana;
        /// <summary>
        /// Counts down one per Update call and turns the rumble off when it reaches zero;
        /// vibrateController adds 10 per hit, so repeated hits lengthen the rumble.
        /// </summary>
        int _vibrateFrames;
        /// <summary>
        /// Every loaded powerup, in load order, whether or not it is unlocked yet.
        /// </summary>
        List<Powerup> _powerup;
        /// <summary>
        /// Only the unlocked powerups, kept sorted by PowerupComparer; _selectedPowerup indexes
        /// this list and Draw lays icons out in its order.
        /// </summary>
        List<Powerup> _availablePowerup;
        List<Powerup> _newAvailablePowerup;
        /// <summary>
        /// Index into _availablePowerup of the one entry whose Selected flag is set.
        /// </summary>
        int _selectedPowerup;
        TimeSpan _lastFireTime;
        TimeSpan _lastDPadInputTime;
        /// <summary>
        /// Game time after which the next flap sound may start; it is pushed forward by the length
        /// of each flap sound played.
        /// </summary>
        TimeSpan _nextFlapSoundTime = TimeSpan.Zero;

        public Dragon(FlapGame game, int hp, int m, string texturePath, Vector2 pos, PlayerIndex player, SpriteBatch sp) : base(game,hp,texturePath,pos,sp,false)
        {
            mana(m);
            _player = player;
            this.DrawOrder = 500;
            MustRemainOnScreen = true;
        }

        /// <summary>
        /// Setting mana goes through here so that the Y hot key is re-chosen whenever affordability
        /// may have changed.
        /// </summary>
        internal void mana(int v)
        {
            _mana = v;
            chooseHotKeyYPowerup();
        }

        /// <summary>
        /// Clears every hot-key flag, then sorts a copy by PowerupDesirableComparer and flags the
        /// first inactive, affordable entry. A copy is sorted so the order of _availablePowerup,
        /// which the selection index and icon layout depend on, is left alone. When nothing is
        /// affordable, no powerup is flagged and Y does nothing.
        /// </summary>
        internal void chooseHotKeyYPowerup()
        {
            if (_availablePowerup != null)
            {
                var sortable = new List<Powerup>(_availablePowerup.Count);
                foreach (var item in _availablePowerup)
                {
                    item.IsHotKeyY = false;
                    sortable.Add(item);
                }
                var comparer = new PowerupDesirableComparer();
                sortable.Sort(comparer);
                foreach (var item in sortable)
                {
                    if (!item.IsActive && item.IsAffordable())
                    {
                        item.IsHotKeyY = true;
                        break;
                    }
                }
            }
        }

        internal void scoreIncrement(int n)
        {
            setScore(_score + n);
        }

        internal void setScore(int n)
        {
            _score = n;
            _scoreString = string.Format("Score: {0}",n);
        }

        /// <summary>
        /// Resets the dragon for a new game and rebuilds the bomb pool and powerups. Until
        /// setAvailablePowerup is called afterwards, no powerup is available.
        /// </summary>
        internal void startGame(int hp, int m)
        {
            HitPoints = hp;
            IsAlive = true;
            Position = new Vector2(100, 100);
            mana(m);
            setScore(0);
            _lives = Engine.Settings.StartingLives;
            _previousState = GamePad.GetState(_player);
            // The previous game's bombs leave the components before their pool is replaced.
            if (_bombs != null)
            {
                foreach (Bomb item in _bombs)
                {
                    Engine.Components.Remove(item);
                }
            }
            // Pooled bombs start dead, hidden and disabled; bombToFire picks them by IsAlive and
            // fire brings them back into play.
            _bombs = new Bomb[MAX_BOMBS];
            for (int i = 0; i != MAX_BOMBS; ++i)
            {
                _bombs[i] = new Bomb(Engine, 10, "textures/bomb", new Vector2(0, 0), this, Engine.SpriteBatch);
                _bombs[i].IsAlive = false;
                _bombs[i].Visible = false;
                _bombs[i].Enabled = false;
                Engine.Components.Add(_bombs[i]);
            }
            createPowerups();
        }

        /// <summary>
        /// Silently ends every pooled bomb and clears the rumble countdown. The controller
        /// vibration itself is left to the Update path.
        /// </summary>
        public void cleanup()
        {
            _vibrateFrames = 0;
            foreach (Bomb item in _bombs)
            {
                item.doCollision(Bomb.CollisionExplosion.NONE);
                item.IsAlive = false;
                item.Visible = false;
                item.Enabled = false;
            }
        }

        /// <summary>
        /// Loads Powerup.MAX_POWERUP powerups, one settings asset per index, and resets the
        /// selection to the first slot.
        /// </summary>
        private void createPowerups()
        {
            _powerup = new List<Powerup>(Powerup.MAX_POWERUP);
            _availablePowerup = new List<Powerup>(Powerup.MAX_POWERUP);
            _newAvailablePowerup = new List<Powerup>(Powerup.MAX_POWERUP);
            _selectedPowerup = 0;

            for (int i = 0; i != Powerup.MAX_POWERUP; ++i)
            {
                Powerup p = new Powerup(Engine.Content, string.Format("settings/powerup/powerup{0}", i), this);
                _powerup.Add(p);
            }
        }

        /// <summary>
        /// Adds each powerup whose FirstLevelAvailable is at or below the level and that is not yet
        /// in the list. For example, at level 3 a powerup first available at level 2 is added once
        /// and skipped on later calls. The list is then re-sorted, the selection is moved back to
        /// the first entry, and the hot key is re-chosen.
        /// </summary>
        public void setAvailablePowerup(int level)
        {
            _newAvailablePowerup.Clear();
            foreach (Powerup item in _powerup)
            {
                if (item.Settings.FirstLevelAvailable <= level && !_availablePowerup.Contains(item))
                {
                    _availablePowerup.Add(item);
                    _newAvailablePowerup.Add(item);
                }                
            }
            var comparer = new PowerupComparer();
            _availablePowerup.Sort(comparer);
            selectPowerup(0);
            chooseHotKeyYPowerup();
        }

        /// <summary>
        /// Clears the old entry's Selected flag before setting the new one, so only one entry stays
        /// selected.
        /// </summary>
        private void selectPowerup(int index)
        {
            // Relies on _selectedPowerup still being a valid index: the list only grows until
            // createPowerups rebuilds it and resets the selection.
            _availablePowerup[_selectedPowerup].Selected = false;
            _availablePowerup[index].Selected = true;
            _selectedPowerup = index;
        }

        /// <summary>
        /// While alive, velocity follows the configured thumbstick scaled by SCALE_FACTOR and
        /// SpeedBoost, and is zeroed while a menu is shown. Once dead, horizontal motion stops and
        /// the downward speed grows by SCALE_FACTOR every second of game time, so the dragon drops
        /// faster and faster.
        /// </summary>
        public override void determineVelocity(GameTime gt)
        {
            if (IsAlive)
            {
                if (Engine.IsDisplayingMenu())
                {                    
                    Velocity = Vector2.Zero;
                    return;
                }

                if (Engine.UseRightStickToMove)
                {
                    // _currentState is only refreshed by checkForInput, so the stick reading used
                    // here is the one taken earlier in the same Update.
                    Velocity = _currentState.ThumbSticks.Right * SCALE_FACTOR * SpeedBoost;
                    return;
                }
                Velocity = _currentState.ThumbSticks.Left * SCALE_FACTOR * SpeedBoost;
            }
            else
            {
                Vector2 v = Velocity;
                v.X = 0;
                v += new Vector2(0, SCALE_FACTOR * (float)gt.ElapsedGameTime.TotalSeconds);
                Velocity = v;
            }
        }
        /// <summary>
        /// Row 0 of the sheet holds the flying frames and row 1 the falling frames. The row is
        /// chosen before the column advances, and the rectangle is cut at the fixed frame size.
        /// </summary>
        public override void updateSourceRectangle(GameTime gt)
        {
            if (IsAlive)
            {
                SpriteLine = 0;
                incrementSpriteColumn(gt,Engine.Settings.DragonFlyFrames, Engine.Settings.DragonAnimationGapBetweenFrame);

                if (!Engine.IsDisplayingMenu())
                {
                    checkAndPlayFlap(gt);
                }
            }
            else
            {
                SpriteLine = 1;
                incrementSpriteColumn(gt, Engine.Settings.DragonFallFrames, Engine.Settings.DragonAnimationGapBetweenFrame);                
            }
            setSourceRectangle(SPRITE_WIDTH,SPRITE_HEIGHT);
        }

        /// <summary>
        /// The sound is only restarted once the previous one has had time to finish, so flapping
        /// every frame does not stack copies of the sound.
        /// </summary>
        private void checkAndPlayFlap(GameTime gt)
        {
            if (gt.TotalGameTime > this._nextFlapSoundTime)
            {
                this._nextFlapSoundTime = gt.TotalGameTime + SoundManager.Instance().PlaySound("dragon_flap");
            }
        }

        /// <summary>
        /// Fires one normal bomb if one of the first five slots is free. Then every active powerup
        /// with a fire method is invoked with this dragon as target and no arguments, so
        /// bomb-firing powerups add their shots to each trigger pull.
        /// </summary>
        public void fireBomb()
        {
            Bomb b = bombToFire(0, MAX_NORMAL_BOMBS);
            if (b != null)
            {
                b.fire(Position);
            }
            
            foreach (var item in _availablePowerup)
            {
                if (item.IsActive && item.FireBombMethod != null)
                {
                    item.FireBombMethod.Invoke(this, new object [] {});
                }
            }
        }

        /// <summary>
        /// Linear scan of the slots from startindex up to, but not including, maxToAbort. It
        /// returns the first bomb that is not alive, or null when every slot in the range is busy.
        /// </summary>
        private Bomb bombToFire(int startindex, int maxToAbort)
        {
            Bomb b = null;
            for (int i = startindex; i != maxToAbort; ++i)
            {
                var candidate = _bombs[i];
                if (!candidate.IsAlive)
                {
                    b = candidate;
                    break;
                }
            }
            return b;
        }

        /// <summary>
        /// Two bombs are launched left and right at SCALE_FACTOR speed. The second search runs
        /// after the first bomb was fired, so it finds a different free slot; either bomb is
        /// skipped when the range is full.
        /// </summary>
        public void fireTripletBomb()
        {            
            Bomb b = bombToFire(0, MAX_TRIPLET_FIRE_BOMBS);
            if (b != null)
            {
                b.fire(Position, new Vector2(SCALE_FACTOR, 0));
            }
           
            var c = bombToFire(0, MAX_TRIPLET_FIRE_BOMBS);
            if (c != null)
            {
                c.fire(Position, new Vector2(-SCALE_FACTOR, 0));
            }
        }

        public void fireDragonsFire()
        {
            // Searches only slots 16-19, so dragon's fire never takes the first five slots that
            // normal shots use. The bomb is re-set to fly horizontally at 512 units per second
            // with no gravity.
            var b = bombToFire(16, MAX_DRAGONS_FIRE_BOMBS);
            if (b != null)
            {
                b.activateDragonsBreathParticleEmitters();
                b.Origin = Vector2.Zero;
                b.fire(Position, new Vector2(512.0f, 0));
                b.GravityAffected = false;
            }
        }

        /// <summary>
        /// Returns whether the shield absorbed the arrow. Arrows that ignore shields and fireballs
        /// always get through. Otherwise the shield frames grow by 8 for an extinguished arrow and
        /// 16 for a flaming one.
        /// </summary>
        public bool hitShield(Arrow a)
        {
            int amount = 8;
            bool shielded = !a.IgnoreShield;
            if (shielded)
            {

                switch (a.Flaming)
                {
                    case Arrow.FlamingState.EXTINGUISHED:
                        incrementShieldFrames(amount);
                        break;
                    case Arrow.FlamingState.FLAMING:
                        amount += 8;
                        incrementShieldFrames(amount);
                        break;
                    case Arrow.FlamingState.FIREBALL:
                        shielded = false;
                        break;
                }
            }
            return shielded;
        }

        public void powerupHitPoints()
        {
            addHitPoints(Engine.Settings.RegainLevelHitPoints);
        }

        public void superSpeedDragon()
        {
            SpeedBoost = Engine.Settings.DragonSpeedBoostOnPowerup;
        }

        public void superSpeedDragonOff()
        {
            SpeedBoost = OriginalSpeedBoost;
        }

        /// <summary>
        /// Sends 100-damage power balls at every target from the background's sorted list, enough
        /// to cover each target's hit points. For example, a target with 250 HP gets bombs at i =
        /// 0, 100 and 200, so three bombs. Once the pool runs dry, the inner loop stops for that
        /// target and the remaining targets are still tried.
        /// </summary>
        public void wipeOutEnemies()
        {
            SoundManager.Instance().PlaySound("wipeout_enemies");
            List<Actor> targets = Engine.Background.sortedTargets();
            int damagePer = 100;
            foreach (Actor item in targets)
            {
                for (int i = 0; i < item.HitPoints; i += damagePer)
                {
                    Bomb b = bombToFire(0, MAX_BOMBS);
                    if (b == null)
                    {
                        break;
                    }
                    b.OverrideTexture(TextureManager.Instance().texture("textures/power_ball"));
                    b.activateTwinkleParticleEmitters();
                    b.overrideDamage(damagePer);
                    b.fireAt(Position, item);
                }
            }

        }

        /// <summary>
        /// The order per frame is animation, then rumble countdown, then input or the death landing
        /// check, then velocity, movement, particles and powerup timers. Input comes before
        /// determineVelocity so the stick state used for movement is the fresh one.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            updateSourceRectangle(gameTime);

            if (_vibrateFrames > 0)
            {
                _vibrateFrames--;
                if (_vibrateFrames == 0)
                {
                    GamePad.SetVibration(_player, 0.0f, 0.0f);
                }
            }
            if (!Engine.IsDisplayingMenu())
            {
                if (IsAlive)
                {
                    if (isUserControlled())
                    {
                        checkForInput(gameTime);
                    }
                }
                else
                {
                    // The bottom edge of the sprite is compared with the ground height under the
                    // sprite's horizontal centre.
                    if (Position.Y + SPRITE_HEIGHT >= Engine.Background.Height((int)Position.X + SPRITE_WIDTH_DIV_2))
                    {
                        GamePad.SetVibration(_player, 0.0f, 0.0f);
                        _lives--;
                        // A life is taken on each landing, and game over only comes once the count
                        // drops below zero. Starting with 3, the landings leave 2, 1 and 0, each
                        // giving LOST_LIFE, and the fourth leaves -1 and gives GAME_OVER.
                        if (_lives > -1)
                        {
                            Engine.displayMenu(FlapGame.State.LOST_LIFE);
                        }
                        else
                        {
                            Engine.displayMenu(FlapGame.State.GAME_OVER);
                        }
                    }
                }
            }
            determineVelocity(gameTime);

            Vector2 v = Position + Vector2.Multiply(Velocity, (float)gameTime.ElapsedGameTime.TotalSeconds);
            // Only a living dragon is clamped to the screen, so a dead one can fall down to the
            // ground check.
            if (MustRemainOnScreen && IsAlive)
            {
                Engine.Background.constrainPosition(ref v, SourceRectangle);
            }

            Position = v;
            updateParticleEmitters(gameTime);

            // Active powerups run their timers. Inactive ones that can currently be paid for get
            // the affordable-state update instead.
            foreach (var item in _availablePowerup)
            {
                if (item.IsActive)
                {
                    item.update(gameTime);
                }
                else
                {
                    if (item.IsAffordable())
                    {
                        item.updateAffordable(gameTime);
                    }
                }
            }
        }

        public override bool isUserControlled() { return true; }

        /// <summary>
        /// Triggers fire repeatedly while held, limited to one shot per IntervalBetweenAutofire
        /// seconds. The face, D-pad up and down, and shoulder buttons only act on the frame they go
        /// down, through buttonJustPressed.
        /// </summary>
        public override void checkForInput(GameTime gameTime)
        {
            _previousState = _currentState;
            _currentState = GamePad.GetState(_player);
            if (_currentState.IsButtonDown(Buttons.RightTrigger) || _currentState.IsButtonDown(Buttons.LeftTrigger))
            {
                if ((gameTime.TotalGameTime - _lastFireTime).TotalSeconds > Engine.Settings.IntervalBetweenAutofire)
                {
                    _lastFireTime = gameTime.TotalGameTime;
                    fireBomb();
                }
            }
            if (buttonJustPressed(Buttons.A))
            {
                tryActivatePowerup(gameTime);
            }
            if (buttonJustPressed(Buttons.B))
            {
                tryActivateBoundPowerup(Buttons.B, gameTime);
            }
            if (buttonJustPressed(Buttons.X))
            {
                tryActivateBoundPowerup(Buttons.X, gameTime);
            }
            if (buttonJustPressed(Buttons.DPadUp))
            {
                tryActivateBoundPowerup(Buttons.DPadUp, gameTime);
            }
            if (buttonJustPressed(Buttons.DPadDown))
            {
                tryActivateBoundPowerup(Buttons.DPadDown, gameTime);
            }
            if (buttonJustPressed(Buttons.LeftShoulder))
            {
                tryActivateBoundPowerup(Buttons.LeftShoulder, gameTime);
            }
            if (buttonJustPressed(Buttons.RightShoulder))
            {
                tryActivateBoundPowerup(Buttons.RightShoulder, gameTime);
            }
            checkForMovePowerupSelector(gameTime);
            if (buttonJustPressed(Buttons.Y))
            {
                tryActivateAutocast(gameTime);
            }            
        }

        /// <summary>
        /// Holding D-pad left or right moves the selection at most once per IntervalBetweenMenuDPad
        /// seconds. The timestamp is refreshed whenever that interval has passed, even if no
        /// direction was held.
        /// </summary>
        private void checkForMovePowerupSelector(GameTime gameTime)
        {
            if ((gameTime.TotalGameTime - _lastDPadInputTime).TotalSeconds > Engine.Settings.IntervalBetweenMenuDPad)
            {
                if (_currentState.IsButtonDown(Buttons.DPadRight))
                {
                    movePowerupSelection(1);
                }
                if (_currentState.IsButtonDown(Buttons.DPadLeft))
                {
                    movePowerupSelection(-1);
                }                
                _lastDPadInputTime = gameTime.TotalGameTime;
            }
        }

        /// <summary>
        /// True only on the first frame a button is down, because _previousState holds the state
        /// from the previous checkForInput call.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons)
        {
            return _currentState.IsButtonDown(buttons) && _previousState.IsButtonUp(buttons);
        }

        /// <summary>
        /// Wraps around both ends. With four powerups, a step of +1 from index 3 gives 0, and -1
        /// from 0 gives 3. With an empty list the index stays out of range, so nothing is selected
        /// and no sound plays.
        /// </summary>
        private void movePowerupSelection(int step)
        {
            int index = _selectedPowerup + step;
            if (index >= _availablePowerup.Count)
            {
                index = 0;
            }
            if (index < 0)
            {
                index = _availablePowerup.Count - 1;
            }
            if (index > -1 && index < _availablePowerup.Count)
            {
                selectPowerup(index);
                SoundManager.Instance().PlaySound("menu_highlight");
            }
        }

        /// <summary>
        /// Mana is reduced directly rather than through mana(), so the hot key is re-chosen
        /// explicitly afterwards.
        /// </summary>
        void tryActivatePowerup(GameTime gameTime)
        {
            foreach (var item in _availablePowerup)
            {
                if (item.Selected && !item.IsActive && item.IsAffordable())
                {
                    _mana -= item.effectiveCost();
                    item.activate(gameTime);
                }
            }
            chooseHotKeyYPowerup();
        }

        /// <summary>
        /// Unlike the Y hot key, every inactive, affordable powerup bound to the button is
        /// activated, each paying its own cost.
        /// </summary>
        private void tryActivateBoundPowerup(Buttons button, GameTime gameTime)
        {
            foreach (var item in _availablePowerup)
            {
                if (!item.IsActive && item.IsAffordable() && item.IsBound && item.IsBoundTo(button))
                {
                    _mana -= item.effectiveCost();
                    item.activate(gameTime);
                }
            }
            chooseHotKeyYPowerup();
        }

        /// <summary>
        /// Stops after the first match; chooseHotKeyYPowerup flags at most one powerup anyway.
        /// </summary>
        private void tryActivateAutocast(GameTime gameTime)
        {
            foreach (var item in _availablePowerup)
            {
                if (!item.IsActive && item.IsHotKeyY && item.IsAffordable())
                {
                    _mana -= item.effectiveCost();
                    item.activate(gameTime);
                    break;
                }
            }
            chooseHotKeyYPowerup();
        }

        /// <summary>
        /// A hit is counted when the arrow's centre point lies strictly inside the dragon's 164 by
        /// 80 frame. Each active powerup with an arrow handler is asked in turn and loses power
        /// equal to the arrow's damage, and the answer from the last one asked decides whether hit
        /// points are lost.
        /// </summary>
        internal bool hasCollided(Arrow arrow)
        {
            bool collided = false;
            float centrX = arrow.Position.X + Arrow.SPRITE_WIDTH_DIV_2;
            float centrY = arrow.Position.Y + Arrow.SPRITE_HEIGHT_DIV_2;
            if (centrX > this.Position.X
                &&
               centrX < this.Position.X + SPRITE_WIDTH
               &&
               centrY > this.Position.Y
               &&
               centrY < this.Position.Y + SPRITE_HEIGHT)
            {
                bool hitShield = false;

                foreach (var item in _powerup)
                {
                    if (item.IsActive && item.HitByArrowMethod != null)
                    {
                        hitShield = (bool)item.HitByArrowMethod.Invoke(this, new object[] { arrow });
                        item.reducePower(arrow.Damage());
                    }
                }

                if (!hitShield)
                {
                    updateHitPoints(arrow.Damage());
                    vibrateController();
                }
                Engine.setOffFlash(new Vector2(centrX, centrY));
                collided = true;
            }
            return collided;
        }

        private void vibrateController()
        {
            GamePad.SetVibration(_player, 0.25f, 0.25f);
            SoundManager.Instance().PlaySound("take_damage");
            _vibrateFrames += 10;
        }

        /// <summary>
        /// Uses the same centre-in-frame test as for arrows. A mana sprite adds its value to mana,
        /// which also re-chooses the hot key, and any other sprite type heals by its value.
        /// </summary>
        internal bool hasCollided(ManaSprite ms)
        {
            bool collided = false;
            float centrX = ms.Position.X + (ms.width() / 2.0f);
            float centrY = ms.Position.Y + (ms.height() / 2.0f);
            if (centrX > this.Position.X
                &&
               centrX < this.Position.X + SPRITE_WIDTH
               &&
               centrY > this.Position.Y
               &&
               centrY < this.Position.Y + SPRITE_HEIGHT)
            {
                if (ms.SpriteType == ManaSprite.ManaSpriteType.MANA)
                {
                    mana(Mana + ms.Value);
                    
                }
                else
                {
                    addHitPoints(ms.Value);
                }
                
                collided = true;
            }
            return collided;
        }

        /// <summary>
        /// The score rises by the victim's maximum hit points, not by the damage dealt.
        /// </summary>
        internal void hasKilled(Actor a)
        {
            scoreIncrement(a.MaxHitPoints);
        }

        internal int nPowerups() { return _availablePowerup.Count; }
        internal Powerup powerup(int i) { return _availablePowerup[i]; }
        /// <summary>
        /// Starts from 1 and adds the modifier of each active powerup; two active powerups with 0.5
        /// each give 2.0.
        /// </summary>
        internal float damageModifier()
        {
            float damage = 1.0f;
            foreach (var item in _availablePowerup)
            {
                if (item.IsActive)
                {
                    damage += item.DamageModifier;
                }
            }
            return damage;
        }

        /// <summary>
        /// Walks the full powerup list, not only the unlocked one, so every active effect ends on
        /// death.
        /// </summary>
        public override void becomeDead()
        {
            base.becomeDead();
            foreach (var item in _powerup)
            {
                if(item.IsActive)
                    item.deactivate();
            }
        }

        /// <summary>
        /// Healing is capped at Settings.StartingHitpoints. With a cap of 100, 90 HP plus 25 gives
        /// 100. The heal sound plays even when nothing was gained.
        /// </summary>
        internal void addHitPoints(int howMany)
        {
            HitPoints = (int)MathHelper.Min(Engine.Settings.StartingHitpoints, HitPoints + howMany);
            SoundManager.Instance().PlaySound("heal");
        }

        

        /// <summary>
        /// Two checks are made. A particle whose centre is inside the frame damages the dragon by
        /// the hardness-scaled arrow damage. Then the first live bomb touching the particle's
        /// rectangle explodes as if it hit the ground and leaves one mana sprite at the particle's
        /// centre. The result is true if either happened.
        /// </summary>
        internal bool hasCollided(Particle particle)
        {
            bool collided = false;
            float centrX = particle.Position.X + particle.Width/2.0f;
            float centrY = particle.Position.Y + particle.Height/2.0f;
            if (centrX > this.Position.X
                &&
               centrX < this.Position.X + SPRITE_WIDTH
               &&
               centrY > this.Position.Y
               &&
               centrY < this.Position.Y + SPRITE_HEIGHT)
            {
                bool hitShield = false;

                if (!hitShield)
                {
                    var damage = Arrow.HardnessScaledDamage(Engine);
                    updateHitPoints(damage);
                    vibrateController();
                }
                Engine.setOffFlash(new Vector2(centrX, centrY));
                collided = true;
            }

            foreach (var item in _bombs)
            {
                if (!item.IsAlive)            
                    continue;
                
                if (!item.hasCollided(particle.DestinationRectangle))
                    continue;

                item.doCollision(Bomb.CollisionExplosion.GROUND);

                Engine.Background.createManaSprite(new Vector2(centrX, centrY), 1, ManaSprite.ManaSpriteType.MANA);
                collided = true;
                break;
            }
            return collided;
        }

        /// <summary>
        /// Powerup icons are drawn 64 pixels apart from x = 64, 70 pixels above the bottom of the
        /// title-safe area. They are hidden while a menu is shown, and the dragon sprite is drawn
        /// after them.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            if (!Engine.IsDisplayingMenu())
            {
                Vector2 pos = new Vector2(64, Engine.GraphicsDevice.Viewport.TitleSafeArea.Bottom - 70);
                int nPowerups = this.nPowerups();
                for (int i = 0; i != nPowerups; ++i)
                {
                    Powerup p = powerup(i);
                    p.Render(SpriteBatch, pos);
                    pos.X += 64;
                }
            }            
            base.Draw(gameTime);
        }

        /// <summary>
        /// The dragon stays white until its hit points drop to 20 percent or below, then fades
        /// toward black. At a ratio of 0.1 the colour is a tenth of the way from black to white.
        /// </summary>
        public override Color getColour()
        {
            if (!IsAlive)
                return Color.White;
            float ratio = hitPointRatio();
            if (ratio > 0.2)
                return Color.White;
            return Color.Lerp(Color.Black, Color.White, ratio);
        } 

        /// <summary>
        /// Registers each active powerup that has a speed method with the background, which keeps
        /// the modifiers.
        /// </summary>
        public void superSpeed()
        {
            foreach (var item in _availablePowerup)
            {
                if (item.IsActive && item.SpeedMethod != null)
                {
                    Engine.Background.RegisterSpeedModifier(item);
                }
            }
        }

        /// <summary>
        /// Disposes every pooled bomb before the dragon itself.
        /// </summary>
        void IDisposable.Dispose()
        {
            foreach (var item in _bombs)
            {
                item.Dispose();
            }
            this.Dispose();
        }
    }
}
