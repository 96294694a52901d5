/*
 * Feeds twelve records into CompleteScoreRecord.AddSortTrim on a hand-built table. The shared list
 * must keep only the ten highest scores, in descending order, while each name keeps its own best
 * score and, separately, its own best level.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Flap.Tests
{
    public class HighscoreTableTests
    {
        [Fact]
        public void AddSortTrimKeepsTheTenBestAndEachPlayersBestScoreAndLevel()
        {
            HighscoreTable.CompleteScoreRecord table = new HighscoreTable.CompleteScoreRecord();
            table._scoreLine = new List<HighscoreTable.ScoreRecord>();
            table._playerLevelEntry = new List<HighscoreTable.ScoreRecord>();
            table._playerScoreEntry = new List<HighscoreTable.ScoreRecord>();
            for (int i = 1; i <= 12; i++)
            {
                table.AddSortTrim(new HighscoreTable.ScoreRecord { Name = i % 2 == 0 ? "ann" : "bob", Score = i * 100, Level = 13 - i });
            }

            // Scores 100 to 1200 go in, so 100 and 200 drop out and 1200 down to 300 remain.
            Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(i => i * 100), table._scoreLine.Select(s => s.Score));
            Assert.Equal(1200, table._playerScoreEntry.Single(s => s.Name == "ann").Score);
            Assert.Equal(1100, table._playerScoreEntry.Single(s => s.Name == "bob").Score);
            // Ann's records come from the even values of i. Her best level, 11, comes from i = 2,
            // while her best score comes from i = 12, so the best level and best score are kept
            // apart.
            Assert.Equal(11, table._playerLevelEntry.Single(s => s.Name == "ann").Level);
            Assert.Equal(12, table._playerLevelEntry.Single(s => s.Name == "bob").Level);
        }
    }
}
