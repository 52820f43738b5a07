/*
 * Queues log lines in memory while a timer appends them every 200 ms to a per-day file named like
 * yyyy-MM-dd.log under the app data directory. logEvent formats and queues a line, SaveLogs drains
 * the queue, and Dispose flushes once more before stopping the timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Microsoft.Maui.Storage;

namespace TorteFen
{
    public class Logger : IDisposable
    {
        /// <summary>
        /// Pending lines, shared between callers of logEvent and the timer thread; both adding and
        /// draining lock on this list.
        /// </summary>
        internal List<string> log = new List<string>();
        internal System.Threading.Timer tmrLog;
        /// <summary>
        /// Makes SaveLogs return at once while a flush is running, so a timer tick cannot start a
        /// second drain.
        /// </summary>
        private bool FIsWorking;

        public static string logDir { get; } = FileSystem.AppDataDirectory;

        public Logger()
        {
            tmrLog = new System.Threading.Timer(tmrLog_Tick, null, 200, 200);
            FIsWorking = false;
        }

        public Logger(int deleteOlder) : this()
        {
            // Deletes top-level .log files last written more than deleteOlder days ago; for
            // example, 7 keeps one week. Zero or less turns this off, and any failure is ignored.
            try
            {
                //indexace starých logů k vymazání
                if (Directory.Exists(logDir) && deleteOlder > 0)
                    foreach (string it in Directory.GetFiles(logDir, "*.log", SearchOption.TopDirectoryOnly))
                        if (new FileInfo(it).LastWriteTime < DateTime.Now.AddDays(-deleteOlder))
                            File.Delete(it);
            }
            catch { }
        }

        private void tmrLog_Tick(object sender)
        {
            SaveLogs();
        }

        public void SaveLogs()
        {
            if ((log.Count == 0) || FIsWorking) return;

            try
            {
                FIsWorking = true;

                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);
                // The name comes from the flush time, so lines queued before midnight but flushed
                // after it go into the next day's file.
                string path = Path.Combine(logDir, getToday() + ".log");

                // Writes and removes one line at a time, so if a write throws, that line and the
                // rest stay queued for the next tick.
                lock (log)
                    while (log.Count > 0)
                    {
                        File.AppendAllText(path, log[0] + Environment.NewLine);
                        log.RemoveAt(0);
                    }
            }
            catch (Exception)
            {
            }
            finally
            {
                FIsWorking = false;
            }
            return;
        }

        private string getToday()
        {
            DateTime d = DateTime.Now;
            string y = d.Year.ToString();
            string m = ((d.Month < 10) ? "0" : "") + d.Month.ToString();
            string dy = ((d.Day < 10) ? "0" : "") + d.Day.ToString();
            return y + "-" + m + "-" + dy;
        }
        private string getNow()
        {
            DateTime d = DateTime.Now;
            string h = ((d.Hour < 10) ? "0" : "") + d.Hour.ToString();
            string m = ((d.Minute < 10) ? "0" : "") + d.Minute.ToString();
            string s = ((d.Second < 10) ? "0" : "") + d.Second.ToString();
            string ms = d.Millisecond.ToString();
            while (ms.Length < 3)
                ms = "0" + ms;
            return h + ":" + m + ":" + s + "." + ms;
        }

        public void logEvent(int typ, string aktivita, string zdroj, string text)
        {
            // MEM is the managed heap in whole MiB by integer division; for example, 5,000,000
            // bytes gives 4. The fields are tab-separated.
            lock (log) log.Add(string.Format("{3}(PID:{6}, MEM={7}M):{0}	TYP:{1}	SRC:{4}	DATA:{5}", typ, aktivita, " - ", getNow(),
                                            zdroj, text, System.Diagnostics.Process.GetCurrentProcess().Id, GC.GetTotalMemory(false) / (1024 * 1024)));
        }

        public void logEvent(int typ, string aktivita, string zdroj, Exception ex)
        {
            logEvent(typ, aktivita, zdroj, ex.GetFullReport());
        }

        public void Dispose()
        {
            SaveLogs();
            if (tmrLog != null)
                tmrLog.Dispose();
        }
    }
}
