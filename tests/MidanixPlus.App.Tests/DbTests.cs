/*
 * Exercises two storage classes, each inside a random folder under the temp path that is removed
 * afterwards. The first test runs one SqliteWrapper table through its whole life: empty, two
 * inserts, a delete by column value, a read of what is left, and a clear. The second test only
 * checks that creating an AutoSyncDataBase makes the folder named in its file path.
 */
using Midanix.Plus.DB;
using System.IO;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    public class DbTests
    {
        [Fact]
        public void SqliteWrapperCreatesInsertsCountsAndDeletesRows()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                // The table is given as a name plus a raw column definition, and rows are passed
                // as SQL value text, so quotes inside values have to be doubled by the caller.
                using (var db = SqliteWrapper.GetInstance(Path.Combine(dir, "t.db"), "items", "id TEXT, name TEXT"))
                {
                    Assert.False(db.HasRowsInTable());
                    Assert.True(db.AddRowDataToTable("'a', 'O''Brien'"));
                    Assert.True(db.AddRowDataToTable("'b', 'x'"));
                    Assert.True(db.HasRowsInTable());

                    // The value is given unescaped here, with a single quote, and the test expects
                    // the row inserted as 'O''Brien' to match it.
                    Assert.True(db.RemoveRowDataFromTable("name", "O'Brien"));
                    // An empty argument is expected to return every remaining row, so the reader
                    // must yield exactly one row, 'b', and then stop.
                    using (var reader = db.QueryDataFromTable(""))
                    {
                        Assert.True(reader.Read());
                        Assert.Equal("b", reader.GetString(0));
                        Assert.False(reader.Read());
                    }

                    Assert.True(db.RemoveAllDataFromTable());
                    Assert.False(db.HasRowsInTable());
                }
            }
            finally
            {
                // The using block has already disposed the wrapper at this point, so its file is
                // released before the recursive delete.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The auto-sync store makes the folder of its file. (Its table is encrypted, and Linux's
        /// SQLite interop has no sqlite3_key, so the store itself cannot open under Mono.)
        /// </summary>
        [Fact]
        public void AutoSyncStoreMakesTheFolderOfItsFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            new AutoSyncDataBase(Path.Combine(dir, "Midanix+", "AutoSyncInfo.db")).Dispose();
            try
            {
                Assert.True(Directory.Exists(Path.Combine(dir, "Midanix+")));
            }
            finally
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }
    }
}
