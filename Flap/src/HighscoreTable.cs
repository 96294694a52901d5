/*
 * Draws two framed panels cut from one tip texture: a list of newly available powerups, each with
 * icon, name and description, and a highscore list with right-aligned scores. Both panels slice
 * the texture into 7-pixel corners, stretched edges and a stretched middle, then place text inside
 * a padded interior. CompleteScoreRecord holds three lists: the sorted score list, each name's
 * best score and each name's best level, and AddSortTrim updates all three. HighscoreTable gets
 * its record through highscoreTable, which builds the display strings and score widths that Draw
 * reads.
 */
using System;
using System.Collections.Generic;
using FlapSettings;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using System.Linq;
using System.Xml.Serialization;

namespace Flap
{
    /// <summary>
    /// Panel listing the powerups in the engine's NewAvailablePowerups, drawn only while that
    /// collection is non-empty.
    /// </summary>
    public class NewPowerupsTable : IDisposable
    {
        private FlapGame _engine;
        private Texture2D _background;
        private Rectangle _topLeft;
        private Rectangle _topRight;
        private Rectangle _bottomLeft;
        private Rectangle _bottomRight;
        private Rectangle _middleRectangle;
        private Rectangle _topEdge;
        private Rectangle _bottomEdge;
        private Rectangle _leftEdge;
        private Rectangle _rightEdge;
        private Vector2 _middle = Vector2.Zero;

        public NewPowerupsTable(FlapGame engine)
        {
            _engine = engine;
            // The slice sizes below are only positive when the texture is wider and taller than 14
            // pixels, since the middle and edges span the size minus two 7-pixel corners.
            _background = TextureManager.Instance().texture("textures/t_tip");

            // Top Left Corner
            _topLeft = new Rectangle(0, 0, 7, 7);

            // Top Right Corner
            _topRight = new Rectangle(_background.Width - 7, 0, 7, 7);

            // Bottom Left Corner
            _bottomLeft = new Rectangle(0, _background.Height - 7, 7, 7);

            // Bottom Right Corner
            _bottomRight = new Rectangle(_background.Width - 7, _background.Height - 7, 7, 7);

            // Middle
            _middleRectangle = new Rectangle(7, 7, _background.Width - 14, _background.Height - 14);

            // Edges 
            _topEdge = new Rectangle(7, 0, _background.Width - 14, 7);
            // Edge sources start at 7 and span Width - 14, so for a 32-wide texture they cover
            // columns 7 to 24.
            _bottomEdge = new Rectangle(7, _background.Height - 7, _background.Width - 14, 7);
            _leftEdge = new Rectangle(0, 7, 7, _background.Height - 14);
            _rightEdge = new Rectangle(_background.Width - 7, 7, 7, _background.Height - 14);
        }



        

        /// <summary>
        /// Nothing is drawn when no new powerups exist, so callers may call this every frame.
        /// </summary>
        internal void Draw(SpriteBatch spriteBatch, SpriteFont font, SpriteFont font2, object[] args)
        {
            if (_engine.Dragon.NewAvailablePowerups.Count > 0)
            {
                Vector2 biggestSize = Vector2.Zero;

                // The panel width is the measured width of this fixed string, not of the entry
                // text.
                string testString = "WWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWW";

                Vector2 testStringSize = font.MeasureString(testString);

                if (testStringSize.X > biggestSize.X)
                    biggestSize.X = testStringSize.X;


                // Each entry takes two lines (name, then description), plus a header line. For 3
                // powerups at 20 pixels per line: 20 * (3 + 1) * 2 = 160 pixels.
                biggestSize.Y += testStringSize.Y* (_engine.Dragon.NewAvailablePowerups.Count+1)*2;

                // Centred horizontally on the viewport and anchored to the title-safe top.
                _middle = new Vector2(_engine.Background.GraphicsDevice.Viewport.Width / 2,_engine.Background.GraphicsDevice.Viewport.TitleSafeArea.Top);
                // Adding half the height plus 16 places the interior's top edge 16 pixels below
                // the title-safe top once offsetRectangle subtracts that half again.
                _middle.Y += (biggestSize.Y / 2) + 16;


                // One "W" in each axis serves as inner padding between the frame and the text.
                Vector2 borderSize = font.MeasureString("W");

                // This is the interior. Corners and edges are drawn outside it, so the full frame
                // extends 7 pixels past it on every side.
                Rectangle offsetRectangle = new Rectangle((int)(_middle.X - (biggestSize.X / 2)), (int)(_middle.Y - (biggestSize.Y / 2)), (int)biggestSize.X, (int)biggestSize.Y);



                // The middle slice is stretched to fill the interior.
                spriteBatch.Draw(_background, offsetRectangle, _middleRectangle, Color.White);

                // Top Left Corner
                spriteBatch.Draw(_background, new Vector2(offsetRectangle.X - _topLeft.Width,
                                offsetRectangle.Y - _topLeft.Height), _topLeft, Color.White);

                // Top Right Corner
                spriteBatch.Draw(_background, new Vector2(offsetRectangle.X + offsetRectangle.Width,
                                offsetRectangle.Y - _topLeft.Height), _topRight, Color.White);

                // Bottom Left Corner
                spriteBatch.Draw(_background, new Vector2(offsetRectangle.X - _topLeft.Width,
                                offsetRectangle.Y + offsetRectangle.Height), _bottomLeft, Color.White);

                // Bottom Right Corner
                spriteBatch.Draw(_background, new Vector2(offsetRectangle.X + offsetRectangle.Width,
                    offsetRectangle.Y + offsetRectangle.Height), _bottomRight, Color.White);


                // Edges 
                spriteBatch.Draw(_background, new Rectangle(offsetRectangle.X, offsetRectangle.Y - _topLeft.Height, (int)biggestSize.X, _topEdge.Height), _topEdge, Color.White);
                // Edges are stretched along the interior's sides; the bottom edge borrows
                // _topEdge.Height, which is also 7.
                spriteBatch.Draw(_background, new Rectangle(offsetRectangle.X, offsetRectangle.Y + offsetRectangle.Height, (int)biggestSize.X, _topEdge.Height), _bottomEdge, Color.White);
                spriteBatch.Draw(_background, new Rectangle(offsetRectangle.X - _leftEdge.Width, offsetRectangle.Y, _leftEdge.Width, (int)biggestSize.Y), _leftEdge, Color.White);
                spriteBatch.Draw(_background, new Rectangle(offsetRectangle.X + offsetRectangle.Width, offsetRectangle.Y, _leftEdge.Width, (int)biggestSize.Y), _rightEdge, Color.White);

                // Text starts one padding unit in from the interior's top-left corner.
                Vector2 trackingVector = new Vector2(offsetRectangle.X + borderSize.X,
                    offsetRectangle.Y + borderSize.Y);
                spriteBatch.DrawString(font, "New Spells available this level", trackingVector, Color.DeepPink);
                trackingVector.Y += font.LineSpacing;
                // Icon at the cursor, name to its right, description on the next line at the same
                // indent, then X returns to the margin.
                foreach (Powerup entry in _engine.Dragon.NewAvailablePowerups)
                {
                    Color theColour = Color.White;
               
                    // A texture that fails to load or settings that throw skip only that entry; the
                    // cursor goes back to the left margin and the line advance below still runs.
                    float left = trackingVector.X;
                    try
                    {
                        // A texture name that fails to load throws here and is caught below.
                        Texture2D theTexture = TextureManager.Instance().texture(entry.Settings.Texture);
                        spriteBatch.Draw(theTexture, trackingVector, Color.White);
                        trackingVector.X += (theTexture.Width + borderSize.X);
                        spriteBatch.DrawString(font, entry.Settings.DisplayName, trackingVector, theColour);
                        trackingVector.Y += font.LineSpacing;
                        spriteBatch.DrawString(font2, entry.Settings.Description, trackingVector, Color.DarkGray);
                        trackingVector.X -= (theTexture.Width + borderSize.X);
                    }
                    catch (Exception)
                    {
                        trackingVector.X = left;
                    }

                    // Together with the advance inside the try, each entry moves down two
                    // LineSpacings, matching the factor of 2 in the height.
                    trackingVector.Y += font.LineSpacing;
                }
            }
        }
    

        /// <summary>
        /// Only clears references; the texture obtained from TextureManager is not disposed here.
        /// </summary>
        public void Dispose()
        {
            _background = null;
            _engine = null;
        }
    }

    
    /// <summary>
    /// Panel showing the names and scores from a CompleteScoreRecord, anchored to the title-safe
    /// top-left.
    /// </summary>
    public class HighscoreTable : IDisposable
    {
        private FlapGame _engine;
        private Texture2D _background;
        private Rectangle _topLeft;
        private Rectangle _topRight;
        private Rectangle _bottomLeft;
        private Rectangle _bottomRight;
        private Rectangle _middleRectangle;
        private Rectangle _topEdge;
        private Rectangle _bottomEdge;
        private Rectangle _leftEdge;
        private Rectangle _rightEdge;
        private CompleteScoreRecord _score;

        /// <summary>
        /// Orders records by descending score.
        /// </summary>
        public class ScoreRecordComparer : Comparer<ScoreRecord>
        {
            public override int  Compare(ScoreRecord x, ScoreRecord y)
            {
                // Arguments are swapped to reverse the order: scores 50 and 80 sort as 80, then
                // 50.
                return y.Score.CompareTo(x.Score);
            }
        }
        /// <summary>
        /// The XmlIgnore fields are not serialized; highscoreTable rebuilds them after loading.
        /// </summary>
        public class ScoreRecord
        {
            public string Name;
            public int Score;
            public int Level;
            [XmlIgnore]
            public string displayLine;
            [XmlIgnore]
            public string displayLineScore;
            [XmlIgnore]
            public Vector2 displayLineScoreSize;
        }

        /// <summary>
        /// The three lists must be non-null before AddSortTrim runs. One record object can sit in
        /// several lists at once.
        /// </summary>
        public class CompleteScoreRecord
        {
            public List<ScoreRecord> _scoreLine;
            public List<ScoreRecord> _playerLevelEntry;
            public List<ScoreRecord> _playerScoreEntry;
            internal void AddSortTrim(ScoreRecord record)
            {
                // Adds, sorts, then drops the entry at index 10 when there are 11. A new record
                // lower than all ten existing ones is itself the one removed.
                _scoreLine.Add(record);
                _scoreLine.Sort(new ScoreRecordComparer());
                if (_scoreLine.Count > 10)
                    _scoreLine.RemoveRange(10, 1);

                bool found = false;

                // Keeps each name's best score. A record replaces an entry only when its score is
                // strictly higher; equal scores keep the older entry. Every matching entry is
                // checked, not just the first.
                for (var index = 0; index != _playerScoreEntry.Count; index++)
                {
                    ScoreRecord entry = _playerScoreEntry[index];
                    if (entry.Name == record.Name)
                    {
                        if (record.Score > entry.Score)
                            _playerScoreEntry[index] = record;
                        found = true;
                    }

                }
                // A name seen for the first time is appended unsorted.
                if (!found)
                    _playerScoreEntry.Add(record);

                 found=false;

                
                // Same rule as above, applied to the best level reached.
                for (int index =0; index != _playerLevelEntry.Count; index++)
                {
                    ScoreRecord entry = _playerLevelEntry[index];
                    if (entry.Name == record.Name)
                    {
                        if (record.Level > entry.Level)
                            _playerLevelEntry[index] = record;
                        found = true;
                    }
                }
                if (!found)
                    _playerLevelEntry.Add(record);
            }
        }

        /// <summary>
        /// Compares the current gamer tag's best level with the requested level. With a best of 3,
        /// asking 2 gives true and asking 4 gives false. Players without an entry get false.
        /// </summary>
        public bool checkPlayerHasAttained(int level)
        {
            string gamerTag = _engine.gamerTag();

            for (var index = 0; index != _score._playerLevelEntry.Count; index++)
            {
                ScoreRecord record = _score._playerLevelEntry[index];
                // Only the first entry with a matching name is used.
                if (record.Name == gamerTag)
                {
                    return record.Level >= level;
                }
            }
            return false;
        }
        private Vector2 _middle = Vector2.Zero;

        public HighscoreTable(FlapGame engine, CompleteScoreRecord score)
        {
            _engine = engine;
            // Runs before the texture loads. It reads _engine.MenuFont, so _engine must already be
            // assigned.
            highscoreTable(score);
            _background = TextureManager.Instance().texture("textures/t_tip");

            // Top Left Corner
            _topLeft = new Rectangle(0, 0, 7, 7);

            // Top Right Corner
            _topRight = new Rectangle(_background.Width - 7, 0, 7, 7);

            // Bottom Left Corner
            _bottomLeft = new Rectangle(0, _background.Height - 7, 7, 7);

            // Bottom Right Corner
            _bottomRight = new Rectangle(_background.Width - 7, _background.Height - 7, 7, 7);

            // Middle
            _middleRectangle = new Rectangle(7, 7, _background.Width - 14, _background.Height - 14);

            // Edges 
            _topEdge = new Rectangle(7, 0, _background.Width - 14, 7);
            _bottomEdge = new Rectangle(7, _background.Height - 7, _background.Width - 14, 7);
            _leftEdge = new Rectangle(0, 7, 7, _background.Height - 14);
            _rightEdge = new Rectangle(_background.Width - 7, 7, 7, _background.Height - 14);
        }

        /// <summary>
        /// Shows every record in _scoreLine; nothing is drawn while that list is empty.
        /// </summary>
        internal void Draw(SpriteBatch spriteBatch, SpriteFont font, object[] args)
        {
            if (_score._scoreLine.Count > 0)
            {
                Vector2 biggestSize = Vector2.Zero;

                // The width comes from a fixed 14-character string.
                string testString = "WWWWWWWWWWWWWW";

                Vector2 testStringSize = font.MeasureString(testString);

                if (testStringSize.X > biggestSize.X)
                    biggestSize.X = testStringSize.X;

                // Rows plus two extra lines of room for padding. Ten scores at 24 pixels give 24 *
                // 12 = 288 pixels.
                biggestSize.Y += testStringSize.Y* (_score._scoreLine.Count + 2);

                // Anchored at the title-safe top-left rather than centred.
                _middle = new Vector2(_engine.Background.GraphicsDevice.Viewport.TitleSafeArea.Left,_engine.Background.GraphicsDevice.Viewport.TitleSafeArea.Top);
                _middle.X += (biggestSize.X / 2) + 16;
                // These offsets put the interior's top-left corner 16 pixels right of and below
                // the title-safe corner.
                _middle.Y += (biggestSize.Y / 2) + 16;


                Vector2 borderSize = font.MeasureString("W");

                Rectangle offsetRectangle = new Rectangle((int)(_middle.X - (biggestSize.X / 2)), (int)(_middle.Y - (biggestSize.Y / 2)), (int)biggestSize.X, (int)biggestSize.Y);



                spriteBatch.Draw(_background, offsetRectangle, _middleRectangle, Color.White);

                // Top Left Corner
                spriteBatch.Draw(_background, new Vector2(offsetRectangle.X - _topLeft.Width,
                                offsetRectangle.Y - _topLeft.Height), _topLeft, Color.White);

                // Top Right Corner
                spriteBatch.Draw(_background, new Vector2(offsetRectangle.X + offsetRectangle.Width,
                                offsetRectangle.Y - _topLeft.Height), _topRight, Color.White);

                // Bottom Left Corner
                spriteBatch.Draw(_background, new Vector2(offsetRectangle.X - _topLeft.Width,
                                offsetRectangle.Y + offsetRectangle.Height), _bottomLeft, Color.White);

                // Bottom Right Corner
                spriteBatch.Draw(_background, new Vector2(offsetRectangle.X + offsetRectangle.Width,
                    offsetRectangle.Y + offsetRectangle.Height), _bottomRight, Color.White);


                // Edges 
                spriteBatch.Draw(_background, new Rectangle(offsetRectangle.X, offsetRectangle.Y - _topLeft.Height, (int)biggestSize.X, _topEdge.Height), _topEdge, Color.White);
                spriteBatch.Draw(_background, new Rectangle(offsetRectangle.X, offsetRectangle.Y + offsetRectangle.Height, (int)biggestSize.X, _topEdge.Height), _bottomEdge, Color.White);
                spriteBatch.Draw(_background, new Rectangle(offsetRectangle.X - _leftEdge.Width, offsetRectangle.Y, _leftEdge.Width, (int)biggestSize.Y), _leftEdge, Color.White);
                spriteBatch.Draw(_background, new Rectangle(offsetRectangle.X + offsetRectangle.Width, offsetRectangle.Y, _leftEdge.Width, (int)biggestSize.Y), _rightEdge, Color.White);

                Vector2 trackingVector = new Vector2(offsetRectangle.X + borderSize.X,
                    offsetRectangle.Y + borderSize.Y);

                foreach (ScoreRecord sr in _score._scoreLine)
                {
                    string line = sr.displayLine;
                    Vector2 score;
                    Color theColour = Color.White;
               
                    // If the name fails to draw, the exception is swallowed and the score is still
                    // drawn on that row.
                    try
                    {
                        spriteBatch.DrawString(font, line, trackingVector, theColour);
                    }
                    catch (Exception)
                    {

                    }
                    // Right justify
                    score = trackingVector;
                    // Score widths come from highscoreTable, measured with the engine's menu font.
                    // With interior X 100, width 300, padding 12 and a score width of 40, the
                    // score starts at 348.
                    score.X = offsetRectangle.X + offsetRectangle.Width - borderSize.X - sr.displayLineScoreSize.X;
                    spriteBatch.DrawString(font, sr.displayLineScore, score, theColour);
                    trackingVector.Y += font.LineSpacing;
                }
            }
        }
        
        
        /// <summary>
        /// Replaces each character the font cannot draw with a space, keeping the length. The
        /// original string is returned when nothing was replaced.
        /// </summary>
        private string safeCharacters(SpriteFont font, string text)
        {
            string outString = text;
            char [] outStrings = outString.ToCharArray();
            bool dirty = false;
            for (var index = 0; index != outString.Length; index++)
            {
                var character = outStrings[index];
                if (!font.Characters.Contains(character))
                {
                    outStrings[index] = ' ';
                    dirty = true;
                }
            }
            if (dirty)
                outString = new string(outStrings);

            return outString;
        }

        /// <summary>
        /// Must run before Draw, since Draw reads the display strings built here.
        /// </summary>
        internal void highscoreTable(CompleteScoreRecord table)
        {
            _score = table;

            int playposition = 1;
            // Positions are numbered from 1 in list order, so the list should already be sorted.
            // The first row reads "1: " followed by the cleaned name.
            foreach (ScoreRecord sr in _score._scoreLine)
            {
                sr.displayLine = string.Format("{0}: {1}", playposition, safeCharacters(_engine.MenuFont, sr.Name));
                // The invariant culture keeps score digits the same in every locale.
                sr.displayLineScore = sr.Score.ToString(System.Globalization.CultureInfo.InvariantCulture);
                sr.displayLineScoreSize = _engine.MenuFont.MeasureString(sr.displayLineScore);
                playposition++;
            }
        }
        

        /// <summary>
        /// Only clears references; the texture itself is not disposed.
        /// </summary>
        public void Dispose()
        {
            _background = null;
            _engine = null;
        }
    }
}
