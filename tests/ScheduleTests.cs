/*
 * xUnit tests that drive MemFile<Item> and Memory<Item> against a temporary directory made for
 * each test instance. Items go to cache lines as "Id|Name" through ToStr and FromStr. WriteCache
 * plants fresh, stale or broken cache files, each made of a Counts/LastTime header and its
 * records. Reloads counts OnReload calls, so each test can tell whether the data came from the
 * source list or from the file. The constructor creates the directory and Dispose deletes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DorroVio.Tests
{
    public class Item
    {
        public int Id;
        public string Name;
    }

    public class ScheduleTests : IDisposable
    {
        /// <summary>
        /// Cycle with a reset time of 1 makes the update thread reload often once started;
        /// IsBackground exposes UpdateThread, which is reachable from this subclass.
        /// </summary>
        private class ProbeMemory : Memory<Item>
        {
            public ProbeMemory() : base(MemResetTypes.Cycle, 1) { }
            public bool IsBackground { get { return UpdateThread.IsBackground; } }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// directory.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "DorroVio." + Guid.NewGuid().ToString("N"));
        private string CacheFile { get { return Path.Combine(_Dir, "cache.txt"); } }
        private List<Item> Source = new List<Item> { new Item { Id = 1, Name = "alpha" }, new Item { Id = 2, Name = "beta" } };
        private int Reloads = 0;

        public ScheduleTests()
        {
            Directory.CreateDirectory(_Dir);
        }
        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        private static string ToStr(Item Cls)
        {
            return Cls.Id + "|" + Cls.Name;
        }
        private static Item FromStr(string Str)
        {
            string[] tmp = Str.Split('|');
            int iId;
            // Yields null unless the line splits into exactly two parts with an integer Id:
            // "7|cached" gives Id 7, while "not a record" gives one part and so null.
            return tmp.Length == 2 && int.TryParse(tmp[0], out iId) ? new Item { Id = iId, Name = tmp[1] } : null;
        }
        private MemFile<Item> NewMemFile(MemResetTypes type, int ResetTime, int DelaySecs = 0)
        {
            MemFile<Item> mem = new MemFile<Item>(type, ResetTime, CacheFile, DelaySecs);
            mem.OnReload += delegate (List<Item> Data) { Reloads++; Data.AddRange(Source); };
            mem.OnClassToString += ToStr;
            mem.OnStringToClass += FromStr;
            return mem;
        }
        private void WriteCache(int Counts, DateTime SaveTime, params string[] Records)
        {
            // The invariant culture keeps the Gregorian calendar and the '/' separator whatever
            // the current culture is.
            string sHeader = string.Format("Counts={0},LastTime={1}", Counts, SaveTime.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture));
            File.WriteAllLines(CacheFile, new[] { sHeader }.Concat(Records));
        }
        private List<string> Names(MemFile<Item> mem, out string ErrMessage)
        {
            return mem.FindAll(x => true, out ErrMessage).Select(x => x.Name).ToList();
        }
        // Times in these tests are built from the clock, so keep clear of midnight.
        private static void AwayFromMidnight()
        {
            // Polls every half second while the clock is within 10 seconds of midnight, so times a
            // few seconds from now stay on the same day.
            while (DateTime.Now.TimeOfDay < TimeSpan.FromSeconds(10) || DateTime.Now.TimeOfDay > new TimeSpan(23, 59, 50))
            {
                Thread.Sleep(500);
            }
        }

        [Fact]
        public void MemFile_FirstLoadFillsDataAndWritesFile()
        {
            MemFile<Item> mem = NewMemFile(MemResetTypes.Cycle, 10000);
            string ErrMessage;
            // No cache file exists yet, so this first Find runs OnReload once and writes the file.
            Assert.Equal("beta", mem.Find(x => x.Id == 2, out ErrMessage).Name);
            Assert.Equal("", ErrMessage);
            Assert.Single(mem.FindAll(x => x.Name.StartsWith("a"), out ErrMessage));
            Assert.Equal(1, Reloads);

            string[] lines = File.ReadAllLines(CacheFile);
            Assert.StartsWith("Counts=2,LastTime=", lines[0]);
            Assert.Equal(new[] { "1|alpha", "2|beta" }, lines.Skip(1));
        }

        [Fact]
        public void MemFile_FreshFileIsReadBackWithoutReload()
        {
            // With a cycle of 10000, a file saved five minutes ago is expected to be read as is,
            // so Reloads stays 0.
            WriteCache(2, DateTime.Now.AddMinutes(-5), "7|cached", "8|file");
            string ErrMessage;
            Assert.Equal(new[] { "cached", "file" }, Names(NewMemFile(MemResetTypes.Cycle, 10000), out ErrMessage));
            Assert.Equal("", ErrMessage);
            Assert.Equal(0, Reloads);

            // Under a culture with another calendar, a file written by this process still reads back as fresh.
            AwayFromMidnight();
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The default calendar of ar-SA is not Gregorian; after the file is deleted, the first
            // MemFile reloads and writes, and the second is expected to read that file back, so
            // Reloads ends at 1.
            CultureInfo.CurrentCulture = new CultureInfo("ar-SA");
            try
            {
                File.Delete(CacheFile);
                Names(NewMemFile(MemResetTypes.SetTime, 0), out ErrMessage);
                Assert.Equal(new[] { "alpha", "beta" }, Names(NewMemFile(MemResetTypes.SetTime, 0), out ErrMessage));
                Assert.Equal(1, Reloads);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MemFile_FileOlderThanCycleReloadsAndRewrites()
        {
            // A file saved two hours ago is expected to be stale for the same cycle, so the source
            // is loaded and the file rewritten.
            WriteCache(1, DateTime.Now.AddHours(-2), "7|cached");
            string ErrMessage;
            Assert.Equal(new[] { "alpha", "beta" }, Names(NewMemFile(MemResetTypes.Cycle, 10000), out ErrMessage));
            Assert.Equal(1, Reloads);
            Assert.Equal(new[] { "1|alpha", "2|beta" }, File.ReadAllLines(CacheFile).Skip(1));

            // A newer file read once the cycle has passed leaves whole the list that a find is still reading.
            WriteCache(2, DateTime.Now, "7|cached", "8|file");
            // The file was just written, so this first Names reads it without a reload.
            MemFile<Item> mem = NewMemFile(MemResetTypes.Cycle, 1);
            Names(mem, out ErrMessage);
            // On item 7 the predicate outlasts the one-unit cycle, writes a newer one-record file
            // and calls LoadData. The find must still return its two items, the next Names must
            // see "newer", and Reloads stays 1 because the file was read instead of the source.
            List<Item> found = mem.FindAll(x =>
            {
                if (x.Id == 7)
                {
                    Thread.Sleep(2100);
                    WriteCache(1, DateTime.Now, "9|newer");
                    string sInner;
                    mem.LoadData(out sInner);
                }
                return true;
            }, out ErrMessage);
            Assert.Equal(2, found.Count);
            Assert.Equal(new[] { "newer" }, Names(mem, out ErrMessage));
            Assert.Equal(1, Reloads);
        }

        [Fact]
        public void MemFile_SetTimeReloadsOnNewDayOrOncePastResetTime()
        {
            AwayFromMidnight();
            DateTime now = DateTime.Now;
            // Sets the reset time five seconds back, so 14:30:20 gives 143015, and a morning time
            // such as 09:00:00 gives 90000.
            int iResetTime = Convert.ToInt32(now.AddSeconds(-5).ToString("HHmmss"));
            string ErrMessage;

            // Saved yesterday means reload; saved 8 seconds ago, before the reset time, means
            // reload; saved 2 seconds ago, after it, means the file is read; so two reloads in
            // all.
            WriteCache(1, now.AddDays(-1), "7|cached");
            Assert.Equal(new[] { "alpha", "beta" }, Names(NewMemFile(MemResetTypes.SetTime, iResetTime), out ErrMessage));

            WriteCache(1, now.AddSeconds(-8), "7|cached");
            Assert.Equal(new[] { "alpha", "beta" }, Names(NewMemFile(MemResetTypes.SetTime, iResetTime), out ErrMessage));

            WriteCache(1, now.AddSeconds(-2), "7|cached");
            Assert.Equal(new[] { "cached" }, Names(NewMemFile(MemResetTypes.SetTime, iResetTime), out ErrMessage));
            Assert.Equal(2, Reloads);
        }

        [Fact]
        public void MemFile_BrokenFilesReportOrFallBack()
        {
            string ErrMessage;
            // A broken file is reported, and the next load falls back to the source and rewrites it.
            WriteCache(3, DateTime.Now, "7|cached");
            MemFile<Item> mem = NewMemFile(MemResetTypes.Cycle, 10000);
            Assert.Empty(Names(mem, out ErrMessage));
            Assert.StartsWith("讀取失敗:檔案筆數錯誤", ErrMessage);
            Assert.Equal(0, Reloads);
            Assert.Equal(new[] { "alpha", "beta" }, Names(mem, out ErrMessage));
            Assert.Equal(new[] { "1|alpha", "2|beta" }, File.ReadAllLines(CacheFile).Skip(1));

            // FromStr returns null for this line, which is expected to be reported as a format
            // error before the next find falls back to the source.
            WriteCache(1, DateTime.Now, "not a record");
            mem = NewMemFile(MemResetTypes.Cycle, 10000);
            Assert.Empty(Names(mem, out ErrMessage));
            Assert.StartsWith("讀取失敗:檔案格式錯誤", ErrMessage);
            Assert.Equal(2, Names(mem, out ErrMessage).Count);
            Assert.Equal(2, Reloads);

            // An empty file and a header with ';' instead of ',' are expected to fall back to the
            // source with no error, taking Reloads to 4.
            File.WriteAllText(CacheFile, "");
            Assert.Equal(2, Names(NewMemFile(MemResetTypes.Cycle, 10000), out ErrMessage).Count);

            File.WriteAllLines(CacheFile, new[] { "Counts=1;LastTime=now", "7|cached" });
            Assert.Equal(2, Names(NewMemFile(MemResetTypes.Cycle, 10000), out ErrMessage).Count);
            Assert.Equal("", ErrMessage);
            Assert.Equal(4, Reloads);
        }

        [Fact]
        public void MemFile_ReloadNowPicksUpChangedSource()
        {
            MemFile<Item> mem = NewMemFile(MemResetTypes.Cycle, 10000);
            string ErrMessage;
            Names(mem, out ErrMessage);
            // Replacing the list is seen only by a reload, so the data and the rewritten file must
            // show gamma alone.
            Source = new List<Item> { new Item { Id = 3, Name = "gamma" } };
            mem.ReloadNow();
            Assert.Equal(new[] { "gamma" }, Names(mem, out ErrMessage));
            Assert.Equal(new[] { "3|gamma" }, File.ReadAllLines(CacheFile).Skip(1));
        }

        [Fact]
        public void MemFile_DelaySecsBlocksRetryAfterFailure()
        {
            MemFile<Item> mem = NewMemFile(MemResetTypes.Cycle, 10000, 60);
            // Handlers run in the order added, so Reloads is counted before this one throws. The
            // exception message becomes ErrMessage and no data is kept. With a 60-second delay,
            // the LoadData that follows must not retry.
            mem.OnReload += delegate (List<Item> Data) { throw new Exception("source down"); };
            string ErrMessage;
            Assert.Empty(Names(mem, out ErrMessage));
            Assert.Equal("source down", ErrMessage);
            mem.LoadData(out ErrMessage);
            Assert.Empty(Names(mem, out ErrMessage));
            Assert.Equal("", ErrMessage);
            Assert.Equal(1, Reloads);
        }

        [Fact]
        public void Memory_ReloadsFromItsThreadUntilStopped()
        {
            ProbeMemory mem = new ProbeMemory();
            // Interlocked is used because the update thread increments this counter too.
            mem.OnReload += delegate (List<Item> Data) { Interlocked.Increment(ref Reloads); Data.AddRange(Source); };
            mem.ReloadNow();
            Assert.Equal("beta", mem.Find(x => x.Id == 2).Name);
            // A reload while a find is still reading leaves that find's list whole.
            Assert.Equal(2, mem.FindAll(x => { if (Reloads == 1) mem.ReloadNow(); return true; }).Count);
            // The update thread must not keep the process alive when Stop is never called.
            Assert.True(mem.IsBackground);

            mem.Start();
            // Waits up to 5 seconds (50 × 100 ms) for the thread to reload past the two manual
            // reloads.
            for (int i = 0; i < 50 && Reloads == 2; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Reloads > 2);

            // A failing source keeps the last data and the thread going.
            Source = null;
            int iFailed = Reloads;
            for (int i = 0; i < 50 && Reloads <= iFailed + 1; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Reloads > iFailed + 1);
            Assert.Equal("beta", mem.Find(x => x.Id == 2).Name);

            mem.Stop();
            // The 1.5-second wait lets any reload already under way finish before the 3 seconds in
            // which the count must not change.
            Thread.Sleep(1500);
            int iStopped = Reloads;
            Thread.Sleep(3000);
            Assert.Equal(iStopped, Reloads);
        }
    }
}
