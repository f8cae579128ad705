/*
 * Appends text to log files in a log directory, keeping one LogFile record per prefix in a static
 * map. Init must run first: it sets the directory, game id and optional size limit, and starts a
 * repeating timer that closes all open streams. WriteLog queues each write to the thread pool.
 * There, under the map lock, the record is fetched or created, rotated if needed, reopened if
 * closed, and then written and flushed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Alvotia.EasySocket.Common;

namespace Alvotia.EasySocket.Server.Data
{
    /// <summary>
    /// Num counts the files opened for Prefix on the day in Date; Stream is null between a flush
    /// and the next write.
    /// </summary>
    public class LogFile
    {
        public string Filename;
        public string Prefix;
        public FileStream Stream;
        public DateTime Date;
        public int Num;
    }

    public class EventLogger
    {
        private const long DelayMilliSeconds = 5 * 1000 * 60;

        private static readonly Dictionary<string, LogFile> Loggers = new Dictionary<string, LogFile>();

        private static readonly Lazy<EventLogger> Instance = new Lazy<EventLogger>(() => new EventLogger());

        public static EventLogger Get()
        {
            return Instance.Value;
        }

        private uint _status;
        private string _logDir;
        private long _maxFileLength = -1;
        private long _gameId;

        public void Init(string logDir, long gameId, long maxFileLength = -1)
        {
            _logDir = logDir;
            _status = 1;
            _gameId = gameId;
            _maxFileLength = maxFileLength;
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // Formatting tomorrow with only year, month and day and parsing it back yields
            // tomorrow at midnight; the first flush is set DelayMilliSeconds (five minutes) after
            // that, then repeats at that interval.
            DateTime date = DateTime.Parse(DateTime.Now.AddDays(1).ToString("yyyy-MMMM-dd"));
            long nextMidnight = Date.UnixTimestamp(date) + DelayMilliSeconds;
            TimerManager.Instance.AddRepeatTimer(nextMidnight, -1, DelayMilliSeconds, FlushTimerOut);
        }

        public bool WriteLog(string prefix, string msg)
        {
            // Returns true as soon as the write is queued; the bytes reach the file later on a
            // thread-pool thread, so the caller does not see a failed open or write.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (Loggers)
                {
                    var logfile = GetLogger(prefix);
                    ShiftLogFile(logfile);
                    byte[] bytes = Encoding.UTF8.GetBytes(msg);
                    // Flush leaves Stream null, and ShiftLogFile can return without reopening it,
                    // so the file is opened again here with the current Num.
                    if (logfile.Stream == null || !logfile.Stream.CanWrite)
                    {
                        if (logfile.Stream != null)
                        {
                            logfile.Stream.Flush(true);
                            logfile.Stream.Close();
                        }
                        logfile.Filename = GetLogFileName(prefix, logfile.Num);
                        logfile.Stream = File.Open(logfile.Filename,
                            FileMode.Append, FileAccess.Write, FileShare.Read);
                    }
                    logfile.Stream.Write(bytes, 0, bytes.Length);
                    logfile.Stream.Flush();
                }
            });
            return true;
        }

        public void Flush()
        {
            lock (Loggers)
            {
                foreach (KeyValuePair<string, LogFile> keyValuePair in Loggers)
                {
                    LogFile logfile = keyValuePair.Value;
                    if (logfile.Stream != null)
                    {
                        logfile.Stream.Flush();
                        logfile.Stream.Close();
                        logfile.Stream = null;
                    }
                }
            }
        }

        private LogFile GetLogger(string name)
        {
            LogFile logger;
            lock (Loggers)
            {
                if (!Loggers.TryGetValue(name, out logger))
                {
                    Loggers[name] = logger = CreateLogger(name);
                }
            }
            return logger;
        }

        /// <summary>
        /// With a size limit set, the current file is kept while the day is unchanged and its
        /// length is within the limit. Otherwise the stream is closed, Num is reset to 0 on a new
        /// day and then incremented, and the next-numbered file is opened.
        /// </summary>
        private bool ShiftLogFile(LogFile logfile)
        {
            DateTime timestamp = DateTime.Now;
            if (logfile.Date.Date == timestamp.Date && _maxFileLength != -1 &&
                (logfile.Stream == null || logfile.Stream.Length <= _maxFileLength))
            {
                return false;
            }

            if (logfile.Stream != null)
            {
                logfile.Stream.Flush();
                logfile.Stream.Close();
                logfile.Stream = null;
            }

            if (logfile.Date.Date != timestamp.Date)
            {
                logfile.Num = 0;
            }

            logfile.Date = timestamp;
            ++logfile.Num;
            logfile.Filename = GetLogFileName(logfile.Prefix, logfile.Num);
            logfile.Stream = File.Open(logfile.Filename, FileMode.Append,
                FileAccess.Write, FileShare.Read);
            return true;
        }

        /// <summary>
        /// The first file for a prefix uses number 0 and Num stays 0, so the first rotation opens
        /// number 1.
        /// </summary>
        private LogFile CreateLogger(string prefix)
        {
            DateTime timestamp = DateTime.Now;
            string filename = GetLogFileName(prefix, 0L);
            FileStream file = File.Open(filename, FileMode.Append,
                FileAccess.Write, FileShare.Read);
            LogFile logFile = new LogFile
            {
                Prefix = prefix,
                Filename = filename,
                Date = timestamp,
                Stream = file
            };
            return logFile;
        }

        /// <summary>
        /// For game 7, prefix pay and number 2, the name is logDir/7.game.pay.2. followed by today
        /// as yyyy-MM-dd; without a size limit the number is left out. The day comes from the
        /// clock, not from LogFile.Date.
        /// </summary>
        private string GetLogFileName(string prefix, long num)
        {
            if (_maxFileLength == -1)
                return string.Format("{0}/{1}.game.{2}.{3}", _logDir, _gameId, prefix, DateTime.Now.ToString("yyyy-MM-dd"));
            return string.Format("{0}/{1}.game.{2}.{3}.{4}", _logDir, _gameId,
                prefix, num, DateTime.Now.ToString("yyyy-MM-dd"));
        }

        void FlushTimerOut(object data1 = null, object data2 = null)
        {
            Flush();
        }
    }
}
