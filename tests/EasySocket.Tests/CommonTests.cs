/*
 * Drives the Common library through its public calls with xUnit facts, each fact checking one area
 * against fixed inputs and expected outputs. Several facts touch process-wide singletons
 * (DirtyDetect, Log, TimerManager) and reset them before or after, so that other facts find a
 * known state. Asynchronous parts are awaited with WaitFor from TestSupport, which polls a
 * condition and can run an action between polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Alvotia.EasySocket.Common;
using Xunit;
using static Alvotia.EasySocket.Tests.TestSupport;

namespace Alvotia.EasySocket.Tests
{
    public class CommonTests
    {
        [Fact]
        public void DirtyDetectChecksAndStarsWords()
        {
            var file = Path.GetTempFileName();
            // The word file has a '#' line, a word with a tab-separated level after it, a CJK
            // word, a word containing a digit, and blank lines. The asserts below show that the
            // '#' line yields no word.
            File.WriteAllText(file, "# comment\nbad\tlevel 1\n坏蛋\na0b\n\n");
            DirtyDetect.UnInit();
            // Instance exists even before Init, but checking returns -1 until a word file is
            // loaded.
            Assert.Equal(-1, DirtyDetect.Instance.DirtyCheck("bad"));
            Assert.Equal(0, DirtyDetect.Init(file));
            var detect = DirtyDetect.Instance;
            // The asserts expect "bad" still to be found when its letters are split by
            // punctuation, written in full-width forms, split by digits or written in upper case,
            // and a CJK word split by another char. Clean text gives 0.
            Assert.Equal(3, detect.DirtyCheck("so b.a-d"));
            Assert.Equal(3, detect.DirtyCheck("ｂａｄ"));
            Assert.Equal(1, detect.DirtyCheck("b1a2d"));
            Assert.Equal(2, detect.DirtyCheck("坏x蛋"));
            Assert.Equal(0, detect.DirtyCheck("good"));
            // The byte overload is tested as well; "comment" appears only on the '#' line, so it
            // is no word.
            Assert.Equal(0, detect.DirtyCheck(Encoding.UTF8.GetBytes("comment")));
            // '0' is a digit, so "a0b" is no match for "ab".
            Assert.Equal(0, detect.DirtyCheck("ab"));
            Assert.Equal(3, detect.DirtyCheck("A0B"));

            // Replacement returns 1 when it changed something and 0 otherwise. Only the matched
            // letters become stars while the separators stay, so "so B.a-d!" becomes "so *.*-*!";
            // each full-width letter turns into three stars.
            Assert.Equal(1, detect.DirtyReplace("so B.a-d!", out var starred));
            Assert.Equal("so *.*-*!", starred);
            Assert.Equal(1, detect.DirtyReplace("ｂ.ａ.ｄ", out starred));
            Assert.Equal("***.***.***", starred);
            Assert.Equal(0, detect.DirtyReplace("fine", out starred));
            // Text of 1001 chars is refused with -1.
            Assert.Equal(-1, detect.DirtyCheck(new string('x', 1001)));

            DirtyDetect.UnInit();
            Assert.Equal(-1, DirtyDetect.Instance.DirtyReplace("bad", out starred));
            // A missing word file makes Init return -1; the final UnInit leaves the singleton
            // empty for other facts.
            Assert.Equal(-1, DirtyDetect.Init(file + ".missing"));
            DirtyDetect.UnInit();
        }

        [Fact]
        public void LogInitializesFromFileOrFactory()
        {
            var config = Path.Combine(Util.ConfigPath, "log4net.config");
            // The file config writes to Logs/test.log with the name given to Initialize in
            // brackets, as the Contains check expects.
            Log.Initialize("log-server", config);
            var logger = Log.GetLogger("log-test");
            // Asking twice for the same name returns the same cached logger object.
            Assert.Same(logger, Log.GetLogger("log-test"));
            logger.Info("hello log");
            var text = File.ReadAllText("Logs/test.log");
            Assert.Contains("[log-server] INFO  log-test - hello log", text);

            var asked = new List<string>();
            // With a factory, each new name is handed to it once, and the logger it returns is the
            // one used, as the "wrapped." name shows.
            Log.Initialize(name =>
            {
                asked.Add(name);
                return log4net.LogManager.GetLogger("wrapped." + name);
            });
            Assert.Equal("wrapped.log-factory", Log.GetLogger("log-factory").Logger.Name);
            Assert.Equal(new List<string> { "log-factory" }, asked);
            // Restores the file-based setup so that later facts log as usual.
            Log.Initialize("test", config);
        }

        [Fact]
        public void PingToolReportsRoundTripsOnce()
        {
            var calls = 0;
            Dictionary<string, long> result = null;
            // One report covers all hosts: a round-trip time for loopback and -1 for a name that
            // cannot be resolved. The extra 100 ms wait checks that no second report follows.
            new PingTool(new HashSet<string> { "127.0.0.1", "-invalid-host" }, 1000, d =>
            {
                Interlocked.Increment(ref calls);
                result = d;
            });
            WaitFor(() => result != null);
            Assert.True(result["127.0.0.1"] >= 0);
            Assert.Equal(-1, result["-invalid-host"]);
            Thread.Sleep(100);
            Assert.Equal(1, calls);

            var empty = false;
            // With no hosts, the report arrives before the constructor returns, since empty is
            // checked without waiting.
            new PingTool(new HashSet<string>(), 1000, d => empty = d.Count == 0);
            Assert.True(empty);
        }

        [Fact]
        public void CommandPipesEachProcessIntoTheNext()
        {
            string output = null;
            string error = null;
            var commands = new List<Command>
            {
                new Command { Exe = "cat" },
                new Command { Exe = "sort" },
                new Command { Exe = "sh", Args = "-c \"tr a-z A-Z; echo done >&2\"" }
            };
            int? errorThread = null;
            // cat passes "b\na\n", sort makes it "a\nb\n", and tr upper-cases it to "A\nB\n". The
            // stderr reader is run on the calling thread, and the list is emptied by the run.
            Command.ExeCommands(commands, r => output = r.ReadToEnd(), w => w.Write("b\na\n"), r =>
            {
                error += r.ReadToEnd();
                errorThread = Environment.CurrentManagedThreadId;
            });
            Assert.Equal("A\nB\n", output);
            Assert.Equal(("done\n", Environment.CurrentManagedThreadId), (error, errorThread));
            Assert.Empty(commands);

            // Much stderr, read or not, and a later stage that exits early stall no stage.
            void Finishes(Action run) => Assert.True(System.Threading.Tasks.Task.Run(run).Wait(10000), "stalled");
            var loud = "-c \"head -c 300000 /dev/zero >&2; echo out\"";
            Finishes(() => Command.ExeCommands(new List<Command> { new Command { Exe = "sh", Args = loud } }));
            Finishes(() => Command.ExeCommands(new List<Command> { new Command { Exe = "sh", Args = loud } },
                r => output = r.ReadToEnd(), null, r => error = r.ReadToEnd()));
            // Stdout must arrive whole and exactly 300000 chars of stderr must be read, even
            // though the stage writes stderr first.
            Assert.Equal(("out\n", 300000), (output, error.Length));
            // yes never stops writing by itself, so this run finishes only if the pipeline ends
            // once head quits after one line.
            Finishes(() => Command.ExeCommands(new List<Command> { new Command { Exe = "yes" }, new Command { Exe = "head", Args = "-n 1" } },
                r => output = r.ReadToEnd()));
            Assert.Equal("y\n", output);
        }

        [Fact]
        public void ConfigFileWatcherCallsTheFilesHandler()
        {
            var changed = new List<string>();
            // The handler runs on another thread, hence the lock. Since every reported name must
            // be watched.xml, the earlier write to unwatched.xml must not have raised a call.
            ConfigFileWatcher.Watch("watched.xml", name => { lock (changed) changed.Add(name); });
            File.WriteAllText(Path.Combine(Util.ConfigPath, "unwatched.xml"), "<a/>");
            File.WriteAllText(Path.Combine(Util.ConfigPath, "watched.xml"), "<a/>");
            WaitFor(() => changed.Count > 0);
            lock (changed) Assert.All(changed, name => Assert.Equal("watched.xml", name));
        }

        [Fact]
        public void TimersFireOnCheckAndUserTimersKeepOnePerKind()
        {
            var timers = TimerManager.Instance;
            // Clears timers left over from other facts so that only those added here can fire.
            timers.RemoveAll();
            var fired = new List<string>();
            var once = timers.AddDelay(0, () => fired.Add("delay"));
            // A callback that throws keeps neither Check nor the timers after it from running.
            timers.AddDelay(0, () => throw new InvalidOperationException("thrown"));
            // A time already past fires on the next Check, with the two extra arguments passed
            // through: "at xy".
            timers.AddAt(Date.NowTimestamp - 1, (a, b) => fired.Add("at " + a + b), "x", "y");
            var repeat = timers.AddRepeatTimer(0, 2, 5, (a, b) => fired.Add("repeat"));
            var later = timers.AddDelay(60000, (a, b) => fired.Add("later"));
            // These arguments are expected to produce 0 rather than a timer id.
            Assert.Equal(0, timers.AddRepeatTimer(0, 1, 0, (a, b) => { }));
            Assert.True(timers.GetTimer(later, out var timer));
            Assert.Equal(later, timer.Id);

            timers.Check();
            // Distinct and OrderBy compare the callbacks as a set, independent of firing order and
            // of repeat firing more than once.
            Assert.Equal(new[] { "at xy", "delay", "repeat" }, fired.Distinct().OrderBy(f => f));
            Assert.False(timers.IsTimerExist(once));
            // timers.Check is given as the polling action, so Check keeps running until the repeat
            // timer has removed itself, after exactly two runs.
            WaitFor(() => !timers.IsTimerExist(repeat), timers.Check);
            Assert.Equal(2, fired.Count(f => f == "repeat"));
            // The first Remove finds the timer and the second does not.
            Assert.True(timers.Remove(later));
            Assert.False(timers.Remove(later));
            var dropped = timers.AddDelay(0, () => fired.Add("dropped"));
            // RemoveAll also drops timers that were added but have not fired yet.
            timers.RemoveAll();
            Assert.False(timers.IsTimerExist(dropped));

            var user = new UserTimer();
            var got = new List<string>();
            user.AddDelay(1, 0, (a, b) => got.Add("first"));
            // A second delay of the same kind replaces the first, so only "d1/d2" fires later.
            user.AddDelay(1, 0, (a, b) => got.Add(a + "/" + b), "d1", "d2");
            user.AddTimerAt(2, Date.NowTimestamp + 60000, (a, b) => got.Add("at"));
            user.AddRepeatTimer(3, 0, 1, 60000, (a, b) => got.Add("repeat"));
            Assert.True(user.IsTimerExist(2));
            user.RemoveTimerOfKind(3);
            Assert.False(user.IsTimerExist(3));
            // UserTimer's timers are run by the shared TimerManager's Check; the at-timer lies 60
            // s ahead and kind 3 was removed, so neither fires.
            timers.Check();
            Assert.Equal(new List<string> { "d1/d2" }, got);
            // Release removes the user's remaining timers.
            user.Release();
            Assert.False(user.IsTimerExist(2));
        }

        [Fact]
        public void DateConvertsAndComparesTimes()
        {
            Assert.InRange(Date.NowTimestamp, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000);
            Assert.True((DateTime.UtcNow - Date.UtcNow).Duration() < TimeSpan.FromSeconds(1));
            var t = new DateTime(2024, 1, 31, 10, 0, 0, DateTimeKind.Utc);
            const long ts = 1706695200000L;
            Assert.Equal(ts, t.UnixTimestamp());
            Assert.Equal(t, Date.ToUtcTime(ts));
            Assert.Equal(t, Date.FromUnixTimestamp(ts).ToUniversalTime());
            Assert.Equal(8, Date.ServerUtcOffset);
            // Server time is UTC plus ServerUtcOffset hours, which the test expects to be 8.
            Assert.Equal(t.AddHours(8), Date.ToServerTime(ts));
            Assert.Equal(new DateTime(2024, 2, 1), t.DayStart(1));
            Assert.Equal("2024-01-31 10:00:00.000", t.FullFormat());
            Assert.Equal("20240131100000", t.FullFormat2(false));
            // A "UTC" suffix marks the text as UTC, and the result is moved to server time;
            // without the suffix the result still has Kind Utc.
            Assert.Equal(t.AddHours(8), Date.ParseTimeToDb("2024-01-31 10:00:00UTC"));
            Assert.Equal(DateTimeKind.Utc, Date.ParseTimeToDb("2024-01-31 10:00:00").Kind);
            // Text without a suffix is read as server time: 18:00 minus 8 hours is 10:00 UTC,
            // which is ts.
            Assert.Equal(ts, Date.ParseToUnixTime("2024-01-31 18:00:00"));
            Assert.Equal(ts, Date.ParseToUnixTime("2024-01-31 10:00:00UTC"));
            Assert.Equal(0L, Date.ParseToUnixTime(""));
            Assert.True(Date.IsSameDay(ts, ts + 3600000));
            Assert.False(Date.IsSameDay(ts, ts + 86400000));
            // Measured from 10:00 UTC, adding 13 h gives 23:00 on the same day, while 14 h reaches
            // midnight of the next day.
            Assert.True(Date.IsSameDay(t, t.AddHours(13), 86400));
            Assert.False(Date.IsSameDay(t, t.AddHours(14), 86400));
            // Days are taken to begin 5 h (in ms) after midnight, so 04:59 on one date and 06:00
            // on the previous date fall in the same day.
            Assert.True(Date.IsSameDayWithOffset(new DateTime(2024, 2, 1, 4, 59, 0), new DateTime(2024, 1, 31, 6, 0, 0), 5 * 3600000));
            Assert.Equal(2, Date.DateDiff(ts, ts + 2 * 86400000));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d [+-]\d{4}$", Date.GetLogTime());
            Assert.False(Date.SetLocalTime(DateTime.Now));
        }

        [Fact]
        public void CycleCounterWrapsAfterMax()
        {
            var counter = new CycleCounter(1, 3);
            // The counter counts 1, 2, 3 and then wraps to the start value; Reset begins again at
            // 1.
            Assert.Equal(new long[] { 1, 2, 3, 1 }, new[] { counter.Next, counter.Next, counter.Next, counter.Next });
            counter.Reset();
            Assert.Equal(1, counter.Next);
        }

        [Fact]
        public void UidGeneratorMakesUniqueIdsAndRejectsOutOfRangeParts()
        {
            var generator = new UidGenerator(5);
            var uid = generator.Uid();
            Assert.NotEqual(uid, generator.Uid());
            var concurrent = new System.Collections.Concurrent.ConcurrentBag<long>();
            // 200000 ids made in parallel must all differ; 816 then shifts out the sequence bits
            // and masks the worker bits, which gives back the worker id 5.
            System.Threading.Tasks.Parallel.For(0, 200000, _ => concurrent.Add(generator.Uid()));
            Assert.Equal(concurrent.Count, concurrent.Distinct().Count());
            Assert.Equal(5, (uid >> UidGenerator.SequenceBits) & ((1 << UidGenerator.WorkerIdBits) - 1));
            // The seconds stored in an id count from the epoch built here, so they must lie within
            // 5 s below now.
            var expected = (long)(DateTime.UtcNow - new DateTime(2019, 3, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            Assert.InRange(generator.GetDeltaSeconds(uid), expected - 5, expected);

            var bits = generator.BitsAllocator;
            Assert.Throws<ArgumentException>(() => bits.Allocate(-1, 0, 0));
            Assert.Throws<ArgumentException>(() => bits.Allocate(0, bits.GetMaxWorkerId() + 1, 0));
            Assert.Throws<ArgumentException>(() => bits.Allocate(0, 0, bits.GetMaxSequence() + 1));
            // An epoch in the future is rejected when an id is made.
            Assert.Throws<ArgumentException>(() => new UidGenerator(1, DateTime.UtcNow.AddDays(1)).Uid());
        }

        [Fact]
        public void StringUtilsFormatParseAndValidate()
        {
            Assert.Equal("userNameId", "user_name-id".Camelize());
            Assert.Equal("Abc", "abc".Capitalize());
            Assert.Equal("b", StringUtils.SubstringBetween("a[b]c", "[", "]"));
            Assert.Null(StringUtils.SubstringBetween("a[b", "[", "]"));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, StringUtils.StrToHexByte("0A FF"));
            Assert.Equal("0AFF", StringUtils.ByteToHexStr(new byte[] { 0x0A, 0xFF }));
            Assert.Equal("hé", StringUtils.Base64StringDecode(Convert.ToBase64String(Encoding.UTF8.GetBytes("hé"))));
            // "1h30m" is 3600000 + 1800000 = 5400000 ms, and "1s500" is 1000 + 500 ms, so the test
            // expects a trailing number without a unit to count as ms.
            Assert.Equal(5400000, "1h30m".ParseDuration());
            Assert.Equal(1500, "1s500".ParseDuration());
            Assert.Throws<ArgumentException>(() => "1x".ParseDuration());
            Assert.Matches("^[a-zA-Z0-9]{8}$", StringUtils.RandomString(8));
            // Runs of spaces and tabs collapse to one space and both ends are trimmed; an
            // all-blank name or one with a control char gives null.
            Assert.Equal("a b", StringUtils.ValidNameFormat("  a \t  b "));
            Assert.Equal("Bob", StringUtils.ValidNameFormat("\tBob\t"));
            Assert.Null(StringUtils.ValidNameFormat(" \t "));
            Assert.Null(StringUtils.ValidNameFormat("a\u0001"));
            Assert.True(StringUtils.IsVaildString("玩家_1"));
            Assert.False(StringUtils.IsVaildString("a b"));
            Assert.False(StringUtils.IsInvaildNameLen("ab中文", 6, 2));
            Assert.True(StringUtils.IsInvaildNameLen("ab中文", 5, 2));
            Assert.True(StringUtils.IsNumeric("-1.5"));
            Assert.False(StringUtils.IsNumeric("1a"));
        }

        [Fact]
        public void UtilCompressesHashesEncryptsAndConverts()
        {
            var data = Encoding.UTF8.GetBytes(new string('a', 2000));
            var packed = Util.CompressBytes(data, 0, data.Length);
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, Util.DecompressBytes(packed, 0, packed.Length));

            // MD5 text is upper case by default and lower case when the flag is set.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Util.MD5("abc"));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Util.MD5(Encoding.UTF8.GetBytes("abc"), true));
            const string fox = "The quick brown fox jumps over the lazy dog";
            Assert.Equal("80070713463e7749b90c2dc24911e275", Util.HmacMd5(fox, "key", true));
            Assert.Equal("de7c9b85b8b78aa6bc8a7a36f70a90701c9db4d9", Util.HmacSha1(fox, "key", true));
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            Assert.Equal(Util.MD5("abc"), Util.FileMD5(file));
            // The assert requires exactly Exception, not a subtype, for a missing file.
            Assert.Throws<Exception>(() => Util.FileMD5(file + ".missing"));
            var secret = Util.AesEncrypt("secret text", "0123456789abcdef");
            Assert.Equal("secret text", Util.AesDecrypt(secret, "0123456789abcdef"));
            Assert.Null(Util.AesEncrypt("", "0123456789abcdef"));

            Assert.Equal(typeof(string), Util.GetType("System.String"));
            // The name is trimmed and looked up in each listed namespace.
            Assert.Equal(typeof(Note), Util.GetType(" Note ", new List<string> { "System", "Alvotia.EasySocket.Tests" }));
            Assert.Contains(typeof(TestServer), Util.GetSubClasses(typeof(Alvotia.EasySocket.Server.Net.ServiceServer)));

            var xml = XElement.Parse("<root><s a='3' b='x'/></root>");
            // The default's type picks the result type; a missing section gives the default
            // through this overload, but throws through GetSection.
            Assert.Equal(3, xml.GetAttribute("s", "a", 0));
            Assert.Equal("x", xml.GetAttribute("s", "b", "d"));
            Assert.Equal("d", xml.GetAttribute("none", "b", "d"));
            Assert.Equal("x", xml.GetSection("s").GetAttribute("b", null));
            Assert.Throws<ArgumentException>(() => xml.GetSection("none"));
            Assert.Throws<InvalidOperationException>(() => Util.LoadXmlFile("missing.xml"));

            // Values are form-encoded, a space becoming '+' and '&' becoming %26, whether they
            // come from a dictionary or from an object's properties.
            Assert.Equal("q=a+b&n=1", Util.FormatHttpQueries(new Dictionary<string, object> { { "q", "a b" }, { "n", 1 } }));
            Assert.Equal("q=a%26b", Util.FormatHttpQueries(new { q = "a&b" }));

            Assert.Equal(new List<int> { 1, 2, 3 }, Util.ToIntList("[1,2,3]"));
            Assert.Empty(Util.ToIntList(""));
            // 4000000000 exceeds int, so the long variant is needed.
            Assert.Equal(new List<long> { 4000000000L }, Util.ToLongList("[4000000000]"));
            Assert.Equal(new List<double> { 1.5 }, Util.ToDoubleList("[1.5]"));
            Assert.Equal(new List<float> { 0.25f }, Util.ToFloatList("[0.25]"));
            Assert.Equal("[1,2]", Util.IntListToJsonString(new List<int> { 1, 2 }));

            Assert.Equal(System.Net.IPAddress.Loopback, Util.DNS("127.0.0.1"));
            Assert.Equal(System.Net.IPAddress.Any, Util.DNS(null));
            Assert.Null(Util.DNS("-invalid-host"));

            var list = new List<int> { 1, 2, 3, 4 };
            Assert.Equal(1, list.Shift());
            // Shift already removed 1, so LimitTo(2) cuts [2,3,4] to [2,3]; Shuffle keeps the same
            // items.
            list.LimitTo(2);
            Assert.Equal(new List<int> { 2, 3 }, list);
            list.Shuffle();
            Assert.Equal(new List<int> { 2, 3 }, list.OrderBy(i => i));
            Assert.Equal(0, new List<int>().RandomItem());
            Assert.Equal(7, Util.RandomIntRange(7, 7));
            // For 25 the rank is 20, the largest entry not above it.
            Assert.Equal(20, Util.GetRank(new[] { 10, 20, 30 }, 25, v => v));
        }

        [Fact]
        public void ProtobufRoundTripsByRuntimeTypeAndHex()
        {
            var note = new Note { Text = "hi", Count = 3 };
            var bytes = Protobuf.Instance.Serialize(note);
            var back = (Note)Protobuf.Instance.Deserialize(bytes, typeof(Note));
            Assert.Equal(("hi", 3), (back.Text, back.Count));
            var hex = Protobuf.Instance.SerializeToHexString(note);
            // The hex form is the upper-case hex of the same bytes that Serialize returns.
            Assert.Equal(StringUtils.ByteToHexStr(bytes), hex);
            Assert.Equal("hi", Protobuf.Instance.DeserializeFromHexString<Note>(hex).Text);
        }

        [Fact]
        public void SqlFileReadsNamedStatements()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<sqls><sql name='get'>SELECT * FROM t WHERE id={0}</sql>" +
                                    "<sql name='log' table='log_'>INSERT INTO {0} VALUES (1)</sql></sqls>");
            var sqls = new SqlFile(file);
            // Indexer arguments fill the {0} slots, and without arguments the raw text comes back.
            Assert.Equal("SELECT * FROM t WHERE id=5", sqls["get", 5]);
            Assert.Equal("SELECT * FROM t WHERE id={0}", sqls["get"]);
            Assert.Equal("log_", sqls.Get("log").TableNamePrefix);
            // A statement with a table prefix is read only through Get, and one without only
            // through the indexer; the other way throws ArgumentException.
            Assert.Throws<ArgumentException>(() => sqls["log"]);
            Assert.Throws<ArgumentException>(() => sqls.Get("get"));
        }

        [Fact]
        public void XmlConfigReadsAttributesByName()
        {
            var config = new XmlConfig(XElement.Parse("<c a='1' b='2'/>"));
            Assert.Equal("2", config["b"]);
            // A missing attribute throws KeyNotFoundException rather than returning null.
            Assert.Throws<KeyNotFoundException>(() => config["z"]);
        }

        [Fact]
        public void JSONObjectParsesAndPrints()
        {
            var json = new JSONObject("{\"a\": [1, 2.5, \"x\\n\\u0041\\/\"], \"b\": {\"c\": true, \"d\": null}}");
            Assert.Equal(2, json.list.Count);
            Assert.Equal(2.5, json.list[0].list[1].n);
            Assert.Equal(2.5f, json.list[0].list[1].f);
            const string compact = "{\"a\":[1,2.5,\"x\\nA/\"],\"b\":{\"c\":true,\"d\":null}}";
            Assert.Equal(compact, json.Print(false));
            var pretty = json.Print(true);
            Assert.Contains("\n\t\t1,", pretty);
            // Pretty text parses back to the same tree, so the compact print matches.
            Assert.Equal(compact, new JSONObject(pretty).Print(false));
            Assert.Equal("null", new JSONObject("{oops").Print(false));
            Assert.Equal("null", new JSONObject("\"\\u12").Print(false));
            // In strict mode the trailing "2" throws instead of yielding null.
            Assert.Throws<FormatException>(() => new JSONObject("[1] 2", -2, false, true));
        }
    }
}
