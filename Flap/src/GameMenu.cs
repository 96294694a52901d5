/*
 * Shows a configurable game menu and turns gamepad input into a selection. The constructor loads
 * the menu settings, drops options whose reflected check method returns false, and loads one icon
 * per remaining option, so icon and option indices stay aligned. Each frame the caller is expected
 * to call checkForInput and then Draw. checkForInput moves the selection, changes engine values
 * bound by property name, or sets ShouldDismiss. After a dismissal, invokeCallback runs the chosen
 * option's named engine method, and resetSelectedLine and resetPadstate prepare the menu to be
 * shown again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Flap
{
    public class GameMenu : IDisposable
    {
        /// <summary>
        /// Set by an A, B, X or Y release in checkForInput or scanAllControllers; read by the owner
        /// through ShouldDismiss.
        /// </summary>
        private bool _shouldDismiss;
        /// <summary>
        /// Last seen pad state, one slot per PlayerIndex (0 to 3), used to detect button releases.
        /// Only scanAllControllers fills every slot; checkForInput reads and writes slot One only.
        /// </summary>
        private GamePadState[] _previousState;

        private Texture2D _background;
        private Texture2D _boxart;
        private Texture2D _overrideBoxart;
        private Texture2D _overrideBoxartBlink;
        /// <summary>
        /// Countdown of Draw calls while the override art shows instead of the normal box art; it
        /// starts at the settings value and goes down by one per Draw.
        /// </summary>
        private int _overrideBoxArtFrames;
        /// <summary>
        /// Countdown of Draw calls during which the blink texture replaces the override art.
        /// </summary>
        private int _overrideBoxArtFramesBlink;
        private Texture2D _slider;
        private Texture2D _leftTriangleIcon;
        private FlapGame _engine;
        private List<Texture2D> _icon;

        /// <summary>
        /// The nine rectangles below cut the background texture into 7-pixel corners, edges and a
        /// centre, so the panel can be stretched to any size without scaling its corners.
        /// </summary>
        private Rectangle _topLeft;
        private Rectangle _topRight;
        private Rectangle _bottomLeft;
        private Rectangle _bottomRight;
        private Rectangle _middleRectangle;
        private Rectangle _topEdge;
        private Rectangle _bottomEdge;
        private Rectangle _leftEdge;
        private Rectangle _rightEdge;
        private PlayerIndex _player;
        /// <summary>
        /// Index into _settings.Option, counting options that are hidden by trial mode; _icon uses
        /// the same index.
        /// </summary>
        private int _selectedLine;
        /// <summary>
        /// True when at least one option was marked Selectable at load. The selection loops depend
        /// on it, because with no selectable line they would never end.
        /// </summary>
        private bool _anyLinesSelectable;
        private FlapSettings.MenuSettings _settings;
        /// <summary>
        /// Game time of the last time directional input was read; it spaces out repeated moves.
        /// </summary>
        private TimeSpan _lastThumbStickInputTime;
        private HighscoreTable _table;
        private string _versionInfo;
        private string _copyrightInfo;
        private NewPowerupsTable _newPowerupsTable;

        /// <summary>
        /// Vector2.Zero marks "not measured yet"; Draw fills this and the two text positions on its
        /// first call.
        /// </summary>
        private Vector2 _middle = Vector2.Zero;
        private Vector2 _versionPosition = Vector2.Zero;
        private Vector2 _copyrightPosition = Vector2.Zero;

        /// <summary>
        /// Gets or sets a value indicating whether the menu should be dismissed.
        /// </summary>
        /// <value><c>true</c> if [should dismiss]; otherwise, <c>false</c>.</value>
        public bool ShouldDismiss
        {
            get { return this._shouldDismiss; }
            set { this._shouldDismiss = value; }
        }
        /// <summary>
        /// Gets the player index that entered the menu.
        /// </summary>
        /// <value>The player.</value>
        public PlayerIndex Player
        {
            get { return this._player; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GameMenu"/> class.
        /// </summary>
        /// <param name="engine">The engine.</param>
        /// <param name="settings">The name of the settings to load.</param>
        public GameMenu(FlapGame engine, string settings)
        {
            this._engine = engine;
            // Later code writes to the loaded option list, removing options here and flipping
            // Selectable/Disabled in Draw.
            this._settings = this._engine.Content.Load<FlapSettings.MenuSettings>(settings);
            if (this._settings.RenderHighscoreTable == true)
            {
                // The table exists only when the settings ask for it; the level gating in Draw
                // calls into it, so options with CheckLevelAttainedForDisableOnDisplay need
                // RenderHighscoreTable set.
                this._table = new HighscoreTable(engine, engine.highscoreTable());
            }
            this._background = TextureManager.Instance().texture("textures/t_tip");
            this._boxart = TextureManager.Instance().texture("textures/box_art");
            this._overrideBoxart = TextureManager.Instance().texture("textures/quanevik_games_medium");
            this._overrideBoxartBlink = TextureManager.Instance().texture("textures/quanevik_games2_medium");
            // A settings value of 0 or less skips the override art, and the normal box art is
            // centred instead.
            this._overrideBoxArtFrames = this._settings.OverrideBoxArt;
            this._overrideBoxArtFramesBlink = 0;
            this._slider = TextureManager.Instance().texture("textures/slider");
            this._leftTriangleIcon = TextureManager.Instance().texture("textures/triangle");

            // Example with a 32x32 background: the corners are 7x7 at each edge, the edges are 18
            // pixels long, and the centre is the 18x18 block at (7,7).
            this._topLeft = new Rectangle(0, 0, 7, 7);
            this._topRight = new Rectangle(this._background.Width - 7, 0, 7, 7);
            this._bottomLeft = new Rectangle(0, this._background.Height - 7, 7, 7);
            this._bottomRight = new Rectangle(this._background.Width - 7, this._background.Height - 7, 7, 7);
            // The centre and edge cuts start at 7 and are 14 pixels shorter than the texture, so
            // they stay clear of the corner pixels.
            this._middleRectangle = new Rectangle(7, 7, this._background.Width - 14, this._background.Height - 14);
            this._topEdge = new Rectangle(7, 0, this._background.Width - 14, 7);
            this._bottomEdge = new Rectangle(7, this._background.Height - 7, this._background.Width - 14, 7);
            this._leftEdge = new Rectangle(0, 7, 7, this._background.Height - 14);
            this._rightEdge = new Rectangle(this._background.Width - 7, 7, 7, this._background.Height - 14);

            this._icon = new List<Texture2D>(this._settings.Option.Count);
            List<FlapSettings.MenuSettings.MenuOption> removeList = new List<FlapSettings.MenuSettings.MenuOption>(2);
            bool optionAllowed = false;
            
            // some options are only available under certain conditions. Lets check to see if we 
            // need to do some removal. 
            foreach (FlapSettings.MenuSettings.MenuOption option in this._settings.Option)
            {
                optionAllowed = true;
                if (option.CheckBeforeDisplay != string.Empty)
                {
                    // CheckBeforeDisplay names a public, parameterless method on the engine's type
                    // that returns bool. It is called once here, so the result holds for the life
                    // of this menu.
                    optionAllowed = (bool)_engine.GetType().GetMethod(option.CheckBeforeDisplay).Invoke(_engine, null);
                    if (optionAllowed == false)
                    {
                        removeList.Add(option);
                    }
                }
            }
            // Removal happens in a second pass because removing from a List while a foreach walks
            // it throws InvalidOperationException.
            foreach (FlapSettings.MenuSettings.MenuOption option in removeList)
            {
                this._settings.Option.Remove(option);
            }

            // Icons are loaded only after removal, so _icon[i] belongs to Option[i]. Draw relies
            // on this, and it reads _icon[0] for the panel width, so at least one option must
            // remain.
            foreach (FlapSettings.MenuSettings.MenuOption option in this._settings.Option)
            {
                this._icon.Add(TextureManager.Instance().texture(option.Texture));
                if (option.Selectable == true)
                {
                    this._anyLinesSelectable = true;
                }
            }
            // The selection starts at 0 and steps forward past unselectable lines.
            this.attemptToMoveToSelectableLine();
            // Four slots cover PlayerIndex.One to Four. Default states have every button up, so no
            // release is seen on the first frame.
            this._previousState = new GamePadState[4];
            this._lastThumbStickInputTime = TimeSpan.Zero;
            // Gives "<assembly name> <version>", drawn at the bottom left when RenderVersion is
            // set.
            this._versionInfo = Assembly.GetExecutingAssembly().GetName().Name + " " + Assembly.GetExecutingAssembly().GetName().Version;
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(true);
            foreach (object attribute in attributes)
            {
                if (attribute is AssemblyCopyrightAttribute)
                {
                    this._copyrightInfo = (attribute as AssemblyCopyrightAttribute).Copyright.ToString();
                }
            }
            this._newPowerupsTable = new NewPowerupsTable(this._engine);
        }

        /// <summary>
        /// Walks forward one line at a time through moveSelectedLine, wrapping at the end, until
        /// the current option is Selectable. With no selectable options it does nothing.
        /// </summary>
        private void attemptToMoveToSelectableLine()
        {
            if (this._anyLinesSelectable == true)
            {
                while (this._settings.Option[this._selectedLine].Selectable == false)
                {
                    this.moveSelectedLine(1);
                }
            }
        }

        /// <summary>
        /// Draws the specified sprite batch.
        /// </summary>
        /// <param name="spriteBatch">The sprite batch.</param>
        /// <param name="font">The font.</param>
        /// <param name="copyrightFont">The copyright font.</param>
        /// <param name="args">The args to pass to the string.</param>
        internal void Draw(SpriteBatch spriteBatch, SpriteFont font, SpriteFont copyrightFont, params object[] args)
        {
            Vector2 size = Vector2.Zero;
            // Runs once, because _middle stays non-zero afterwards; the viewport is assumed not to
            // change while the menu lives.
            if (this._middle == Vector2.Zero)
            {
                this._middle = new Vector2(this._engine.Background.GraphicsDevice.Viewport.Width / 2, this._engine.Background.GraphicsDevice.Viewport.Height / 2);
                // Setup the version info in the bottom left and the copyright info in the bottom right of the title safe area. 
                size = copyrightFont.MeasureString(this._versionInfo);
                this._versionPosition = new Vector2(this._engine.Background.GraphicsDevice.Viewport.TitleSafeArea.Left, this._engine.Background.GraphicsDevice.Viewport.TitleSafeArea.Bottom - size.Y);
                size = copyrightFont.MeasureString(this._copyrightInfo);
                this._copyrightPosition = new Vector2(this._engine.Background.GraphicsDevice.Viewport.TitleSafeArea.Right - size.X, this._engine.Background.GraphicsDevice.Viewport.TitleSafeArea.Bottom - size.Y);
            }
            
            // Calculate background size based on centered string lengths. 
            bool validOption;
            // Sizes the panel from the visible options only. Width is the widest line and height
            // is the sum of each line's larger value of text height and icon height. size is not
            // reset before this loop.
            foreach (FlapSettings.MenuSettings.MenuOption option in this._settings.Option)
            {
                validOption = true;
                // The two trial flags work together. An option flagged CheckTrialModeBeforeDisplay
                // shows only in trial mode, one flagged CheckNotTrialModeBeforeDisplay shows only
                // outside it, and with neither flag it always shows.
                if (option.CheckTrialModeBeforeDisplay)
                {
                    if (!_engine.IsTrialMode)
                    {
                        validOption = false;
                    }
                }
                if (option.CheckNotTrialModeBeforeDisplay)
                {
                    if (_engine.IsTrialMode)
                    {
                        validOption = false;
                    }
                }
                if (validOption)
                {
                    string text = String.Format(option.Text, args);
                    Vector2 stringSize = font.MeasureString(text);
                    if (option.IsSlideList)
                    {
                        // we're going to bump up the x axis to take into account render size of the slide control. 
                        stringSize.X += ((this._leftTriangleIcon.Width*2) +8 + largestVectorSize(font, option.SlideListItems).X);
                    }
                    if (stringSize.X > size.X)
                    {
                        size.X = stringSize.X;
                    }
                    size.Y += MathHelper.Max(stringSize.Y, TextureManager.Instance().texture(option.Texture).Height);
                }
            }
            // The width of "W" is the padding unit. For example, text 200 wide, "W" 20 wide and a
            // first icon 32 wide give 200+60+32 = 292: one spacer on the left, two around the icon
            // column, and the icon itself.
            Vector2 spacer = font.MeasureString("W");
            size.X += 3 * spacer.X;
            size.Y += 2 * spacer.Y;
            size.X += this._icon[0].Width;

            // While the countdown runs, the override art sits at the top of the title safe area
            // instead of the centred box art.
            if (this._overrideBoxArtFrames > 0)
            {
                this._overrideBoxArtFrames--;
                Vector2 boxartPosition = this._middle;
                boxartPosition.X = boxartPosition.X - (this._overrideBoxart.Width / 2);
                boxartPosition.Y = (this._engine.Background.GraphicsDevice.Viewport.TitleSafeArea.Top);
                if (this._overrideBoxArtFramesBlink > 0)
                {
                    spriteBatch.Draw(this._overrideBoxartBlink, boxartPosition, Color.White);
                    this._overrideBoxArtFramesBlink--;
                }
                else
                {
                    spriteBatch.Draw(this._overrideBoxart, boxartPosition, Color.White);
                    // Only tested on non-blink frames after the decrement. For example, starting
                    // from 300 the blink starts when the count reaches 200 and then 100, each time
                    // for the next 25 draws, while the count keeps falling.
                    if ((this._overrideBoxArtFrames % 100) == 0)
                    {
                        this._overrideBoxArtFramesBlink = 25;
                    }
                }
            }
            else
            {
                Vector2 boxartPosition = this._middle;
                boxartPosition.X = boxartPosition.X - (this._boxart.Width / 2);
                boxartPosition.Y = boxartPosition.Y - (this._boxart.Height / 2);
                spriteBatch.Draw(this._boxart, boxartPosition, Color.White);
            }

            // The panel is centred on the screen.
            Rectangle m = new Rectangle((int)(this._middle.X - (size.X / 2)), (int)(this._middle.Y - (size.Y / 2)), (int)size.X, (int)size.Y);
            if (this._settings.RenderNewPowerups == true)
            {
                // With the new-powerups list shown, the panel drops by twice its own height, below
                // the centre.
                m.Y += (int)(size.Y * 2);
            }
            if (this._overrideBoxArtFrames > 0)
            {
                // While override art is shown, the panel top is set two panel heights above the
                // safe-area bottom, so its bottom edge ends one panel height above it. This
                // replaces the shift above.
                m.Y = this._engine.Background.GraphicsDevice.Viewport.TitleSafeArea.Bottom - ((int)size.Y * 2);
            }
            spriteBatch.Draw(this._background, m, this._middleRectangle, Color.White);
            // Corners are drawn at native size just outside m, so the full frame is 14 pixels
            // wider and taller than the measured size.
            spriteBatch.Draw(this._background, new Vector2(m.X - this._topLeft.Width, m.Y - this._topLeft.Height), this._topLeft, Color.White);
            spriteBatch.Draw(this._background, new Vector2(m.X + m.Width, m.Y - this._topLeft.Height), this._topRight, Color.White);
            spriteBatch.Draw(this._background, new Vector2(m.X - this._topLeft.Width, m.Y + m.Height), this._bottomLeft, Color.White);
            spriteBatch.Draw(this._background, new Vector2(m.X + m.Width, m.Y + m.Height), this._bottomRight, Color.White);

            // The edges are stretched along the panel sides. The bottom edge uses the top edge's
            // height, which is the same 7 pixels.
            spriteBatch.Draw(this._background, new Rectangle(m.X, m.Y - this._topLeft.Height, (int)size.X, this._topEdge.Height), this._topEdge, Color.White);
            spriteBatch.Draw(this._background, new Rectangle(m.X, m.Y + m.Height, (int)size.X, this._topEdge.Height), this._bottomEdge, Color.White);
            spriteBatch.Draw(this._background, new Rectangle(m.X - this._leftEdge.Width, m.Y, this._leftEdge.Width, (int)size.Y), this._leftEdge, Color.White);
            spriteBatch.Draw(this._background, new Rectangle(m.X + m.Width, m.Y, this._leftEdge.Width, (int)size.Y), this._rightEdge, Color.White);


            // draw all the left justified strings with appropriate icons. 
            Vector2 topLeft = new Vector2(m.X + spacer.X, m.Y + spacer.Y);
            // index follows the position in Option, counting hidden options, so it matches
            // _selectedLine and _icon even when a row is skipped.
            int index = 0;
            Color fontColor;
            bool levelNotAttained;
            foreach (FlapSettings.MenuSettings.MenuOption option in this._settings.Option)
            {
                validOption = true;
                if (option.CheckTrialModeBeforeDisplay)
                {
                    if (!_engine.IsTrialMode)
                    {
                        validOption = false;
                    }
                }
                if (option.CheckNotTrialModeBeforeDisplay)
                {
                    if (_engine.IsTrialMode)
                    {
                        validOption = false;
                    }
                }
                if (validOption)
                {
                    fontColor = index == this._selectedLine ? Color.Goldenrod : Color.White;
                    // Level gating rewrites Selectable and Disabled on every draw.
                    // moveSelectedLine and the A handling therefore act on what the last drawn
                    // frame decided.
                    if (option.CheckLevelAttainedForDisableOnDisplay > 0)
                    {
                        levelNotAttained = !this._table.checkPlayerHasAttained(option.CheckLevelAttainedForDisableOnDisplay);

                        if (levelNotAttained == true)
                        {
                            fontColor = Color.DarkGray;
                            option.Selectable = false;
                            option.Disabled = true;
                        }
                        else
                        {
                            option.Selectable = true;
                            option.Disabled = false;
                        }
                    }
                    string text = String.Format(option.Text, args);
                    spriteBatch.DrawString(font, text, topLeft, fontColor);
                    // Slider and slide-list rows always show their control. Other rows show their
                    // icon only when selected or when not selectable, and only while not Disabled.
                    if (index == this._selectedLine || option.Selectable == false || option.IsSliderControl || option.IsSlideList)
                    {
                        if (option.IsSliderControl == true) // slider controls are different and need to respect the value 
                        {
                            // BindProperty names a public engine property. It must hold a float
                            // from 0 to 1 for sliders, or any value whose ToString is shown for
                            // slide lists.
                            PropertyInfo value = _engine.GetType().GetProperty(option.BindProperty);
                            float percent = (float)value.GetValue(_engine, null);
                            // The icon is split at the bound fraction: the left part is drawn
                            // white and the rest gray, right-aligned one spacer in from the panel
                            // edge. For a 100-pixel icon at 0.3, 30 pixels are white and 70 are
                            // gray starting 30 pixels in.
                            Rectangle sliderItem = new Rectangle((int)(m.X + m.Width - this._icon[index].Width - spacer.X), (int)topLeft.Y, (int)(percent * this._icon[index].Width), this._icon[index].Height);
                            Rectangle sliderItem2 = new Rectangle((int)(m.X + m.Width - this._icon[index].Width - spacer.X + (this._icon[index].Width * percent)), (int)topLeft.Y, (int)((1.0f-percent) * this._icon[index].Width), this._icon[index].Height);
                            spriteBatch.Draw(this._icon[index], new Vector2(sliderItem.X, sliderItem.Y), sliderItem, Color.White);
                            spriteBatch.Draw(this._icon[index], new Vector2(sliderItem2.X, sliderItem2.Y), sliderItem2, Color.Gray);
                        }
                        else if (option.IsSlideList == true)
                        {
                            PropertyInfo value = _engine.GetType().GetProperty(option.BindProperty);
                            string itemValue = value.GetValue(_engine, null).ToString();
                            Vector2 valueSize = font.MeasureString(itemValue);
                            // The layout is laid out right-to-left from the panel's right edge
                            // minus a spacer: left triangle, 4 pixels, value, 4 pixels, then the
                            // same triangle flipped to point right. The 8 matches the padding
                            // added when sizing.
                            Vector2 leftTriangle = new Vector2(m.Right - (this._leftTriangleIcon.Width * 2) - 8 - valueSize.X - spacer.X, topLeft.Y);
                            Vector2 valuePosition = new Vector2(leftTriangle.X + this._leftTriangleIcon.Width + 4, topLeft.Y);
                            Vector2 rightTrianglePosition = new Vector2(valuePosition.X + 4 + valueSize.X, topLeft.Y);
                            spriteBatch.Draw(this._leftTriangleIcon, leftTriangle, fontColor);
                            spriteBatch.DrawString(font, itemValue, valuePosition, Color.White);
                            spriteBatch.Draw(this._leftTriangleIcon, rightTrianglePosition, null, fontColor, 0.0f, Vector2.Zero, Vector2.One, SpriteEffects.FlipHorizontally, 0);

                        }
                        else if (option.Disabled == false)
                        {
                            spriteBatch.Draw(this._icon[index], new Vector2(m.X + m.Width - this._icon[index].Width - spacer.X, topLeft.Y), Color.White);
                        }
                    }
                    // Only visible rows advance the row position; hidden rows just bump index
                    // below.
                    topLeft.Y += MathHelper.Max(font.LineSpacing, this._icon[index].Height);
                }
                index++;
            }

            // the highscore table, if there is one. 
            if (this._table != null)
            {
                this._table.Draw(spriteBatch, font, args);
            }
            // the new powerups list. 
            if (this._settings.RenderNewPowerups == true)
            {
                // The powerups table is given the small font for both of its font arguments.
                this._newPowerupsTable.Draw(spriteBatch, copyrightFont, copyrightFont, args);
            }


            // the copyright information if desired. 
            if (this._settings.RenderVersion == true)
            {
                spriteBatch.DrawString(copyrightFont, this._versionInfo, this._versionPosition, Color.Black);
                spriteBatch.DrawString(copyrightFont, this._copyrightInfo, this._copyrightPosition, Color.Black);
            }
        }
        /// <summary>
        /// Returns the widest width and the tallest height found across the strings; these may come
        /// from different strings. An empty list gives (0,0).
        /// </summary>
        private Vector2 largestVectorSize(SpriteFont font, List<string> list)
        {
            Vector2 result = Vector2.Zero;
            foreach (string text in list)
            {
                Vector2 stringSize = font.MeasureString(text);
                if (stringSize.X > result.X)
                {
                    result.X = stringSize.X;
                } 
                if (stringSize.Y > result.Y)
                {
                    result.Y = stringSize.Y;
                }
            }
            return result;
        }
        /// <summary>
        /// Checks for input that will change the state of the menu
        /// </summary>
        /// <param name="gps">The gamepad state.</param>
        /// <param name="gt">The game time.</param>
        internal void checkForInput(GamePadState gps, GameTime gt)
        {
            // When the first option sets ScanAllControllers, any pad's A release dismisses the
            // menu and records which pad it came from, and the passed state is not used for A.
            if (this._settings.Option[0].ScanAllControllers == true)
            {
                this.scanAllControllers();
            }
            else if (this._previousState[(int)PlayerIndex.One].IsButtonDown(Buttons.A) == true && gps.IsButtonUp(Buttons.A) == true)
            {
                // A on a slider or slide-list row does nothing, because those rows are changed
                // with left and right instead.
                if (this._settings.Option[this._selectedLine].Selectable == true && this._settings.Option[this._selectedLine].IsSliderControl == false && this._settings.Option[this._selectedLine].IsSlideList == false)
                {
                    this._shouldDismiss = true;
                    SoundManager.Instance().PlaySound("menu_select");
                }
            }
            else if (this.buttonJustReleased(gps, Buttons.B) == true)
            {
                int index = 0;
                // Every option flagged for B is matched and the last one wins as the selected
                // line, so invokeCallback then runs its callback. If no option is flagged, nothing
                // happens.
                foreach (FlapSettings.MenuSettings.MenuOption option in this._settings.Option)
                {
                    if (option.IsBButtonOption == true)
                    {
                        this._shouldDismiss = true;
                        this._selectedLine = index;
                        SoundManager.Instance().PlaySound("menu_back");
                    }
                    index++;
                }
            }
            else if (this.buttonJustReleased(gps, Buttons.Y) == true)
            {
                int index = 0;
                foreach (FlapSettings.MenuSettings.MenuOption option in this._settings.Option)
                {
                    if (option.IsYButtonOption == true)
                    {
                        this._shouldDismiss = true;
                        this._selectedLine = index;
                        SoundManager.Instance().PlaySound("menu_back");
                    }
                    index++;
                }
            }
            else if (this.buttonJustReleased(gps, Buttons.X) == true)
            {
                int index = 0;
                foreach (FlapSettings.MenuSettings.MenuOption option in this._settings.Option)
                {
                    if (option.IsXButtonOption == true)
                    {
                        this._shouldDismiss = true;
                        this._selectedLine = index;
                        SoundManager.Instance().PlaySound("menu_select");
                    }
                    index++;
                }
            }

            // don't allow thumb sticks to immediately repeat too often. 
            if ((gt.TotalGameTime - this._lastThumbStickInputTime).TotalSeconds > this._engine.Settings.IntervalBetweenMenuDPad)
            {
                // Only one D-pad direction is taken per sample, down first. The stick is checked
                // as well, so a D-pad move and a stick move can both happen in one sample.
                if (gps.IsButtonDown(Buttons.DPadDown) == true)
                {
                    this.moveSelectedLine(1);
                }
                else if (gps.IsButtonDown(Buttons.DPadUp) == true)
                {
                    this.moveSelectedLine(-1);
                }
                else if (gps.IsButtonDown(Buttons.DPadLeft) == true)
                {
                    this.checkAndMoveSlider(-0.05f);
                }
                else if (gps.IsButtonDown(Buttons.DPadRight) == true)
                {
                    this.checkAndMoveSlider(0.05f);
                }

                if (this._engine.UseRightStickToMove == true)
                {
                    // Any non-zero deflection counts, with no threshold beyond what
                    // GamePad.GetState already applies.
                    if (gps.ThumbSticks.Right.Y < 0)
                    {
                        this.moveSelectedLine(1);
                    }
                    if (gps.ThumbSticks.Right.Y > 0)
                    {
                        this.moveSelectedLine(-1);
                    }
                    if (gps.ThumbSticks.Right.X < 0)
                    {
                        this.checkAndMoveSlider(-0.05f);
                    }
                    if (gps.ThumbSticks.Right.X > 0)
                    {
                        this.checkAndMoveSlider(0.05f);
                    }
                }
                else
                {
                    if (gps.ThumbSticks.Left.Y < 0)
                    {
                        this.moveSelectedLine(1);
                    }
                    if (gps.ThumbSticks.Left.Y > 0)
                    {
                        this.moveSelectedLine(-1);
                    }
                    if (gps.ThumbSticks.Left.X < 0)
                    {
                        this.checkAndMoveSlider(-0.05f);
                    }
                    if (gps.ThumbSticks.Left.X > 0)
                    {
                        this.checkAndMoveSlider(0.05f);
                    }
                }
                this._lastThumbStickInputTime = gt.TotalGameTime;
            }
            // Stored last so that the release checks above compare against the previous call's
            // state.
            this._previousState[(int)PlayerIndex.One] = gps;
        }
        /// <summary>
        /// Checks the type of change to perform on the slider
        /// </summary>
        /// <param name="change">The change to perform. Negative moves it left, positive moves it right.</param>
        private void checkAndMoveSlider(float change)
        {
            // Acts only when the selected row is a slider or slide list; on other rows, left and
            // right do nothing.
            if (this._settings.Option[this._selectedLine].IsSliderControl == true)
            {
                PropertyInfo value = _engine.GetType().GetProperty(this._settings.Option[this._selectedLine].BindProperty);
                float percent = (float)value.GetValue(_engine, null);
                percent += change;
                // The bound value is kept in the range 0 to 1. For example, 0.98 + 0.05 gives
                // 1.03, which is clamped to 1.
                if (percent < 0)
                {
                    percent = 0;
                }
                if (percent > 1)
                {
                    percent = 1;
                }
                value.SetValue(_engine, percent, null);
                SoundManager.Instance().PlaySound("menu_highlight");
            }
            else if (this._settings.Option[this._selectedLine].IsSlideList == true)
            {
                // The highlight sound plays even if the bound value is not a GameDifficulty and
                // nothing changes.
                SoundManager.Instance().PlaySound("menu_highlight");
                PropertyInfo value = _engine.GetType().GetProperty(this._settings.Option[this._selectedLine].BindProperty);
                object itemValue = value.GetValue(_engine, null);
                if (itemValue.GetType() == typeof(GameDifficulty))
                {
                    GameDifficulty current = (GameDifficulty)itemValue;
                    if (change > 0)
                    {
                        // Difficulty wraps around: right from Hard goes to Easy, and left from
                        // Easy goes to Hard. Other steps change the enum's integer value by one,
                        // so the values from Easy to Hard are assumed to be consecutive.
                        if (current == GameDifficulty.Hard)
                        {
                            current = GameDifficulty.Easy;
                        }
                        else
                        {
                            current = (GameDifficulty)((int)current + 1);
                        }
                    }
                    else
                    {
                        if (current == GameDifficulty.Easy)
                        {
                            current = GameDifficulty.Hard;
                        }
                        else
                        {
                            current = (GameDifficulty)((int)current - 1);
                        }
                    }
                    value.SetValue(_engine, current, null);
                }
            }
        }

        /// <summary>
        /// Determines whether the passed button was just released.
        /// </summary>
        /// <param name="gps">The gamepad state.</param>
        /// <param name="buttons">The buttons.</param>
        /// <returns>
        /// 	<c>true</c> if [was just released] [the specified gps]; otherwise, <c>false</c>.
        /// </returns>
        private bool buttonJustReleased(GamePadState gps, Buttons buttons)
        {
            if (gps.IsButtonUp(buttons) == true && this._previousState[(int)PlayerIndex.One].IsButtonDown(buttons) == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the currently selected line up or down N spaces.
        /// </summary>
        /// <param name="step">How much to move the line.</param>
        private void moveSelectedLine(int step)
        {
            // Without this guard the search loop below would never end.
            if (this._anyLinesSelectable == true)
            {
                int lastLine = this._selectedLine;
                this._selectedLine += step;
                if (this._selectedLine < 0)
                {
                    this._selectedLine = this._settings.Option.Count - 1;
                }
                if (this._selectedLine == this._settings.Option.Count)
                {
                    this._selectedLine = 0;
                }

                // Keeps stepping the same way, through a recursive call, past rows that are not
                // selectable or that are hidden by trial mode. Trial mode is read from Guide here,
                // while Draw reads the engine's IsTrialMode.
                while (this._settings.Option[this._selectedLine].Selectable == false || 
                    (this._settings.Option[this._selectedLine].CheckTrialModeBeforeDisplay && Guide.IsTrialMode == false ||
                    (this._settings.Option[this._selectedLine].CheckNotTrialModeBeforeDisplay && Guide.IsTrialMode == true)))
                {
                    this.moveSelectedLine(step);
                }
                // Each call plays the highlight sound only if its own start and end lines differ.
                if (lastLine != this._selectedLine)
                {
                    SoundManager.Instance().PlaySound("menu_highlight");
                }
            }
        }
        /// <summary>
        /// Scans all controllers to see if button A got pressed. This menu will trigger only when button A is pressed.
        /// </summary>
        private void scanAllControllers()
        {
            // Polls pads One to Four directly. It records every slot, so the next release check on
            // each pad has a fresh baseline.
            for (int i = 0; i <= (int)PlayerIndex.Four; i++)
            {
                GamePadState gps = GamePad.GetState((PlayerIndex)i);
                if (gps.IsButtonUp(Buttons.A) == true && this._previousState[i].IsButtonDown(Buttons.A) == true)
                {
                    // If several pads release A in the same call, the highest index wins.
                    this._player = (PlayerIndex)i;
                    this._shouldDismiss = true;
                    SoundManager.Instance().PlaySound("menu_select");
                }
                this._previousState[i] = gps;
            }
        }

        /// <summary>
        /// Invokes the callback method for the selected item in the menu.
        /// </summary>
        internal void invokeCallback(FlapGame flapGame)
        {
            // An empty name means the option has no callback. Otherwise the name must match a
            // public, parameterless method on flapGame's type.
            if (this._settings.Option[this._selectedLine].DismissCallbackFunction.Length > 0)
            {
                flapGame.GetType().GetMethod(this._settings.Option[this._selectedLine].DismissCallbackFunction).Invoke(flapGame, null);
            }
        }

        /// <summary>
        /// Passes the highscore records on to the highscore table.
        /// </summary>
        /// <param name="table">The table.</param>
        internal void highscoreTable(HighscoreTable.CompleteScoreRecord table)
        {
            // Menus loaded without RenderHighscoreTable have no table and ignore the records.
            if (this._table != null)
            {
                this._table.highscoreTable(table);
            }
        }

        /// <summary>
        /// Resets the line to allow the menu to enter on the appropriate line once again. 
        /// </summary>
        internal void resetSelectedLine()
        {
            // Going back to 0 and stepping forward makes the menu open on the first selectable
            // line again.
            this._selectedLine = 0;
            this.attemptToMoveToSelectableLine();
        }

        /// <summary>
        /// Only drops references and empties the icon list; the textures themselves are not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            this._background = null;
            this._boxart = null;
            this._slider = null;
            this._engine = null;
            this._leftTriangleIcon = null;
            this._icon.Clear();
        }

        /// <summary>
        /// Resets the pad state.
        /// </summary>
        internal void resetPadstate()
        {
            // A default state has every button up. So a button already held when the menu opens is
            // not seen as released when the player lets go of it.
            this._previousState[(int)PlayerIndex.One] = new GamePadState();
        }
    }
}
