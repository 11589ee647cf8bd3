/*
 * Tests the renneTo data library on its own. The two base classes, MySqlObject and MySqlObject2,
 * map public properties to the columns of a table named after the row class, create or repair that
 * table when needed, and save, find, count and delete rows. Small row classes declared here stand
 * in for callers, and each test drops its table first, so the library has to recreate it. The file
 * also covers DisposableStack, DebugLog and ImageReflector. The assembly attribute turns off
 * parallel runs because every test shares one database and the file system.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using MySql.Data.MySqlClient;
using renneTo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelsatec.Tests
{
    // Row classes that stand for the library's callers.
    public class RenneToRow : MySqlObject
    {
        /// <summary>
        /// ID is registered as the generated key: the first DBSave inserts and fills it in, and
        /// later saves update that row.
        /// </summary>
        public RenneToRow() { RegisterIDProperty("ID"); }
        /// <summary>
        /// Each getter passes the default returned while the value is unset; each setter passes the
        /// current method so the base can tell which property changed.
        /// </summary>
        public int ID { get { return (int)GetProperty(0); } set { SetProperty(value, MethodBase.GetCurrentMethod()); } }
        /// <summary>
        /// The extra first argument is the value stored as NULL, so a Name of "" is written as NULL
        /// and reads back as "".
        /// </summary>
        public string Name { get { return (string)GetProperty(""); } set { SetProperty("", value, MethodBase.GetCurrentMethod()); } }
        public int Score { get { return (int)GetProperty(0); } set { SetProperty(value, MethodBase.GetCurrentMethod()); } }
        public bool Active { get { return (bool)GetProperty(false); } set { SetProperty(value, MethodBase.GetCurrentMethod()); } }
    }

    public class RenneToKeyedRow : MySqlObject
    {
        /// <summary>
        /// Code is a key supplied by the caller, so a save inserts the first time and updates once
        /// a row with that key exists.
        /// </summary>
        public RenneToKeyedRow() { RegisterPKProperty("Code"); }
        public string Code { get { return (string)GetProperty(""); } set { SetProperty(value, MethodBase.GetCurrentMethod()); } }
        public string Name { get { return (string)GetProperty(""); } set { SetProperty(value, MethodBase.GetCurrentMethod()); } }
    }

    public class RenneToRow2 : MySqlObject2
    {
        public RenneToRow2() { RegisterIDColumn("ID"); }
        public int ID { get { return (int)GetColumnValue(0); } set { SetColumnValue(value, MethodBase.GetCurrentMethod()); } }
        public string Name { get { return (string)GetColumnValue(""); } set { SetColumnValue(value, MethodBase.GetCurrentMethod()); } }
        /// <summary>
        /// null is the value stored as NULL, so a null Note reads back as its default "none".
        /// </summary>
        public string Note { get { return (string)GetColumnValue("none"); } set { SetColumnValue(value, (object)null, MethodBase.GetCurrentMethod()); } }
        public bool Active { get { return (bool)GetColumnValue(true); } set { SetColumnValue(value, (object)null, MethodBase.GetCurrentMethod()); } }
        public long Size { get { return (long)GetColumnValue(0L); } set { SetColumnValue(value, MethodBase.GetCurrentMethod()); } }
        /// <summary>
        /// The typed finder returns null when no row has that ID.
        /// </summary>
        public RenneToRow2 Find(int id) { return DBFind<RenneToRow2>(id); }
        public RenneToRow2[] FindByName(string name) { return DBFind<RenneToRow2>("WHERE Name = ?n", "", new MySqlParameter("?n", name)); }
    }

    public class RenneToKeyedRow2 : MySqlObject2
    {
        public RenneToKeyedRow2() { RegisterPKColumn("Code"); }
        public string Code { get { return (string)GetColumnValue(""); } set { SetColumnValue(value, MethodBase.GetCurrentMethod()); } }
        public string Name { get { return (string)GetColumnValue(""); } set { SetColumnValue(value, MethodBase.GetCurrentMethod()); } }
    }

    public class RenneToTests
    {
        private static void Drop(string table)
        {
            // IF EXISTS lets each test start without the table whether or not an earlier test left
            // it behind.
            new RenneToRow().Execute("DROP TABLE IF EXISTS " + table);
        }

        [Fact]
        public void MySqlObjectRowSavesFindsCountsAndDeletes()
        {
            Drop("RenneToRow");
            var row = new RenneToRow { Name = "Ann", Score = 3, Active = true };
            row.DBSave();
            Assert.True(row.ID > 0);
            row.Score = 5;
            row.DBSave();
            new RenneToRow { Name = "Bob", Score = 1 }.DBSave();

            // The untyped DBFind returns the base type, so the caller casts it.
            var found = (RenneToRow)new RenneToRow().DBFind(row.ID);
            Assert.Equal("Ann", found.Name);
            Assert.Equal(5, found.Score);
            Assert.True(found.Active);
            Assert.Single(new RenneToRow().DBFind("WHERE Name = ?n", "", new MySqlParameter("?n", "Bob")));
            // DBMatch finds rows by example, using the properties set on the probe (here Score 5,
            // which only Ann has).
            Assert.Equal(row.ID, ((RenneToRow)new RenneToRow { Score = 5 }.DBMatch()[0]).ID);
            Assert.Equal(2L, new RenneToRow().DBCount(""));
            Assert.Equal(2, new RenneToRow().DBFindTable("", "ORDER BY ID").Rows.Count);
            Assert.Equal(5, Convert.ToInt32(new RenneToRow().DBSelectScalar("MAX(Score)", "")));
            // Raw SQL runs beside the mapped rows, and the next DBFind sees its change.
            new RenneToRow().Execute("UPDATE RenneToRow SET Score = 9");
            Assert.Equal(9, ((RenneToRow)new RenneToRow().DBFind(row.ID)).Score);

            found.DBDelete();
            // After DBDelete the find gives null and the count drops to 1.
            Assert.Null(new RenneToRow().DBFind(row.ID));
            Assert.Equal(1L, new RenneToRow().DBCount(""));
        }

        [Fact]
        public void RowWithIdZeroIsInsertedAndThenUpdated()
        {
            Drop("RenneToRow");
            // An ID set explicitly to 0 still counts as new, so the first save inserts and the
            // second one updates, leaving one row.
            var row = new RenneToRow { ID = 0, Name = "Zero" };
            row.DBSave();
            Assert.True(row.ID > 0);
            row.Name = "Changed";
            row.DBSave();
            Assert.Equal(1L, row.DBCount(""));
            Assert.Equal("Changed", ((RenneToRow)row.DBFind(row.ID)).Name);
        }

        [Fact]
        public void KeyedRowIsInsertedThenUpdatedOnSecondSave()
        {
            Drop("RenneToKeyedRow");
            var row = new RenneToKeyedRow { Code = "A1", Name = "first" };
            row.DBSave();
            row.Name = "second";
            row.DBSave();
            Assert.Equal(1L, row.DBCount(""));
            Assert.Equal("second", ((RenneToKeyedRow)new RenneToKeyedRow { Code = "A1" }.DBMatch()[0]).Name);

            // Only an existing row turns the insert into an update; another failure is reported.
            Assert.Throws<MySqlException>(() => new RenneToKeyedRow { Code = "B2", Name = new string('x', 300) }.DBSave());
        }

        [Fact]
        public void NullValueIsWrittenAsNullAndReadBackAsTheDefault()
        {
            Drop("RenneToRow");
            var row = new RenneToRow { Name = "", Score = -1 };
            // NullValue maps a property to the value that is written as NULL; a NULL Score reads
            // back as the getter's default 0.
            row.NullValue["Score"] = -1;
            row.DBSave();
            Assert.Equal(1L, row.DBCount("WHERE Name IS NULL AND Score IS NULL"));
            var found = (RenneToRow)row.DBFind(row.ID);
            Assert.Equal("", found.Name);
            Assert.Equal(0, found.Score);
        }

        [Fact]
        public void RepairTableAddsMissingColumnsAndDropsUnmappedOnes()
        {
            Drop("RenneToRow");
            var row = new RenneToRow();
            // The table is built by hand with an unmapped Obsolete column and without Score and
            // Active.
            row.Execute("CREATE TABLE RenneToRow (ID int NOT NULL PRIMARY KEY auto_increment, Name varchar(255), Obsolete int)");
            // RepairTable returns true when it changed the table, and false on the second call
            // when there is nothing left to change.
            Assert.True(row.RepairTable());
            var columns = new List<string>();
            foreach (System.Data.DataRow r in row.DBFindTable("SELECT column_name FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = 'RenneToRow'").Rows)
                columns.Add(r[0].ToString());
            columns.Sort();
            Assert.Equal(new[] { "Active", "ID", "Name", "Score" }, columns);
            Assert.False(row.RepairTable());
        }

        [Fact]
        public void WithHiddenErrorsAFindStillMakesAMissingTable()
        {
            Drop("RenneToRow");
            // hideExceptions is a private static switch, reached through reflection.
            FieldInfo hide = typeof(MySqlObject).GetField("hideExceptions", BindingFlags.NonPublic | BindingFlags.Static);
            var row = new RenneToRow();
            row.GetConnection(); // reads the settings, which it then keeps
            hide.SetValue(null, true);
            try
            {
                // With errors hidden, a find on a missing table returns no rows but still creates
                // it, which the plain DROP TABLE below relies on.
                Assert.Empty(row.DBFind("", ""));
                row.Execute("DROP TABLE RenneToRow");
                // With errors hidden, a count on the missing table gives 0 instead of throwing.
                Assert.Equal(0L, row.DBCount(""));
            }
            finally
            {
                // The switch is static and shared with later tests, so it is put back even when an
                // assertion fails.
                hide.SetValue(null, false);
            }
        }

        [Fact]
        public void MySqlObject2RowInsertsUpdatesFindsCountsAndDeletes()
        {
            Drop("RenneToRow2");
            var row = new RenneToRow2 { Name = "Ann" };
            row.DBSave();
            Assert.True(row.ID > 0);
            row.Name = "Anna";
            row.DBSave();
            // DBInsert always inserts, without the new-or-existing check DBSave makes.
            new RenneToRow2 { Name = "Bob" }.DBInsert();

            Assert.Equal("Anna", new RenneToRow2().Find(row.ID).Name);
            Assert.Single(new RenneToRow2().FindByName("Bob"));
            // The MySqlObject2 count is an int, whereas MySqlObject gives a long (2L above).
            Assert.Equal(2, row.DBCount(""));
            row.DBDelete();
            Assert.Null(new RenneToRow2().Find(row.ID));
            Assert.Equal(1, row.DBCount(""));
        }

        [Fact]
        public void MySqlObject2StoresNullsFalseAndLargeNumbers()
        {
            Drop("RenneToRow2");
            // 5000000000 is above the int maximum 2147483647, so Size must keep all 64 bits
            // through the save and the find.
            var row = new RenneToRow2 { Name = null, Note = null, Active = false, Size = 5000000000L };
            row.DBSave();
            RenneToRow2 found = new RenneToRow2().Find(row.ID);
            Assert.Equal("", found.Name);
            Assert.Equal("none", found.Note);
            Assert.False(found.Active);
            Assert.Equal(5000000000L, found.Size);
        }

        [Fact]
        public void MySqlObject2KeyedRowIsInsertedThenUpdated()
        {
            Drop("RenneToKeyedRow2");
            var row = new RenneToKeyedRow2 { Code = "K", Name = "first" };
            row.DBSave();
            row.Name = "second";
            row.DBSave();
            // DBCount takes parameters in the same way as the finders.
            Assert.Equal(1, row.DBCount("WHERE Name = ?n", new MySqlParameter("?n", "second")));
            Assert.Equal(1, row.DBCount(""));
        }

        /// <summary>
        /// Each Item writes its name to the shared log when disposed, which records the order of
        /// disposal.
        /// </summary>
        private class Item : IDisposable
        {
            private readonly List<string> log;
            private readonly string name;
            public Item(List<string> log, string name) { this.log = log; this.name = name; }
            public void Dispose() { log.Add(name); }
        }

        [Fact]
        public void DisposableStackDisposesNewestFirstOnceAndThenThrows()
        {
            var log = new List<string>();
            var stack = new DisposableStack();
            stack.Push(new Item(log, "first"));
            stack.Push(new Item(log, "second"));
            // The second Dispose adds nothing: each item is disposed once, newest first, and
            // afterwards Push and Count throw ObjectDisposedException.
            stack.Dispose();
            stack.Dispose();
            Assert.Equal(new[] { "second", "first" }, log);
            Assert.Throws<ObjectDisposedException>(() => stack.Push(new Item(log, "third")));
            Assert.Throws<ObjectDisposedException>(() => { var n = stack.Count; });
        }

        [Fact]
        public void DebugLogWritesOnlyWhileEnabledExists()
        {
            // A path that starts with a backslash but has no drive resolves against the root of
            // the current drive.
            string dir = Path.GetFullPath(@"\solraRaLog");
            Directory.CreateDirectory(dir);
            string enabled = Path.Combine(dir, "ENABLED");
            string logFile = Path.Combine(dir, string.Format("Log.{0:yyyy.MM.dd}.txt", DateTime.Today));
            File.Delete(enabled);
            File.Delete(logFile);

            // Without the ENABLED file no log is written, although ReadMe.txt is still created in
            // the directory.
            DebugLog.CreateEntry("not written");
            Assert.False(File.Exists(logFile));
            Assert.True(File.Exists(Path.Combine(dir, "ReadMe.txt")));

            File.WriteAllText(enabled, "");
            try
            {
                DebugLog.CreateEntry("written line");
                string line = File.ReadAllText(logFile);
                // The message follows "  +  " after the entry's prefix, and the line starts with
                // today's short date.
                Assert.Contains("  +  written line", line);
                Assert.StartsWith(DateTime.Today.ToString("d").Substring(0, 2), line);
            }
            finally
            {
                File.Delete(enabled);
                File.Delete(logFile);
            }
        }

        /// <summary>
        /// Sums the three channels, from 0 for black up to 765 for white.
        /// </summary>
        private static int Brightness(Color c) { return c.R + c.G + c.B; }

        [Fact]
        public void DrawReflectionAddsAFadingMirrorBelowThePicture()
        {
            // A 20 by 10 blue picture with a red band over its last two rows, 8 and 9.
            using (var picture = new Bitmap(20, 10))
            {
                picture.SetResolution(96, 96);
                using (var g = Graphics.FromImage(picture))
                {
                    g.Clear(Color.Blue);
                    g.FillRectangle(Brushes.Red, 0, 8, 20, 2);
                }
                using (var full = (Bitmap)ImageReflector.DrawReflection(picture, Color.Black, 255))
                {
                    // Full opacity adds a mirror as tall as the picture, doubling the height to
                    // 20, while the top half stays the original.
                    Assert.Equal(new Size(20, 20), full.Size);
                    Assert.Equal(Color.Blue.ToArgb(), full.GetPixel(5, 2).ToArgb());
                    // Below the picture its colours fade into the background. (Which rows land on top
                    // depends on the platform: libgdiplus does not flip Rotate180FlipX vertically.)
                    Assert.NotEqual(Color.Black.ToArgb(), full.GetPixel(5, 10).ToArgb());
                    // Row 10, nearest the picture, must be more than four times as bright as row
                    // 19, the last row, which has faded almost to black.
                    Assert.True(Brightness(full.GetPixel(5, 10)) > 4 * Brightness(full.GetPixel(5, 19)));
                }
                // With opacity 0 no mirror is added and the picture keeps its 20 by 10 size.
                using (var none = ImageReflector.DrawReflection(picture, Color.Black, 0))
                    Assert.Equal(new Size(20, 10), none.Size);
            }
        }
    }
}
