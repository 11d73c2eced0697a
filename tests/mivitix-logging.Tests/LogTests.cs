using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObmeRia.Tests
{
    // Log is static: each test starts at Verbose, with a new file in the folder of its own module.
    public class LogTests
    {
        public LogTests()
        {
            Log.ModuleName = "LogTests";
            Log.Level = LogLevels.Verbose;
            Log.ClearAlertLevel();
            Log.VsOutputEnabled = false;
            Log.CloseLogFile();
        }

        [Fact]
        public void LogsAMessageWithItsLevelTimeThreadAndSource()
        {
            Log.Info("first\nsecond"); int line = SourceLine();
            Log.Error("e");
            Log.Warning("w");
            Log.Verbose("v");

            string[] lines = Lines();
            Assert.Matches(string.Format(@"^I:\(\d\d:\d\d:\d\d\.\d{{3}} {0}\) first¶second on line {1} in LogTests\.cs$",
                                         Thread.CurrentThread.ManagedThreadId, line), lines[3]);
            Assert.Equal(new[] {"E:", "W:", "V:"}, lines.Skip(4).Select(l => l.Substring(0, 2)));
        }

        [Fact]
        public void LogsAnExceptionThenItsInnerException()
        {
            Log.VsOutputEnabled = true;
            string console = ConsoleOutput(() =>
            {
                try
                {
                    throw new InvalidOperationException("outer", new ArgumentException("inner"));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Saving failed");
                }
            });

            string[] lines = Lines();
            Assert.Matches(@"^E:\(.*\) Saving failed: outer\(System.InvalidOperationException\)¶.*at ObmeRia\.Tests\.LogTests.* on line \d+ in LogTests\.cs$",
                           lines[3]);
            Assert.Matches(@"^E:\(.*\) Inner exception: inner\(System.ArgumentException\)¶ on line 0 in $", lines[4]);
            Assert.Contains("E: Saving failed outer on line ", console);
        }

        [Fact]
        public void CountsWithTheCaller()
        {
            Log.Count("loop"); int line = SourceLine();

            Assert.Matches(@"^V:\(.*\) loop on line " + line + @" in LogTests\.cs$", Lines().Last());
        }

        [Fact]
        public void TimesAPeriodAndRefusesAMissingId()
        {
            Log.Level = LogLevels.Timing;
            Log.TimingStart("load");
            Log.TimingStop("load");
            using (new LogTimer("block"))
            {
            }

            Assert.Equal(new[] {"Start Timing: load", "Stop Timing: load", "Start Timing: block", "Stop Timing: block"},
                         Lines().Where(l => l.StartsWith("T:")).Select(l => Regex.Match(l, @"\) (.*) on line").Groups[1].Value));
            Assert.Throws<ArgumentNullException>(() => Log.TimingStart(null));
            Assert.Throws<ArgumentException>(() => Log.TimingStart(" "));
        }

        [Fact]
        public void LogsATimerCollectedUndisposed()
        {
            Thread thread = new Thread(() => new LogTimer("forgotten"));
            thread.Start();
            thread.Join();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Assert.Matches("^E:.* Logging Timer \"forgotten\" still running\\.", Lines().Last());
        }

        [Fact]
        public void LogsALevelChangeOnce()
        {
            Log.Level = LogLevels.Info;
            Log.Level = LogLevels.Info;

            Assert.Equal(LogLevels.Info, Log.Level);
            Assert.Contains(") Set logging level to \"Information\" from \"Verbose\" on line",
                            Assert.Single(Lines(), l => l.Contains("Set logging level")));
        }

        [Fact]
        public void BuffersTheLastTenEntriesAboveTheLevelUntilOneIsWritten()
        {
            Log.Level = LogLevels.Warning;
            for (int i = 1; i <= 12; i++)
                Log.Info("buffered " + i);
            Log.TimingStart("not buffered");
            Assert.Equal("", Log.CurrentLogFilePath);

            Log.Warning("written");
            Log.Warning("again");

            string[] lines = Lines();
            Assert.Equal(Enumerable.Range(3, 10).Select(i => "I: Ant: buffered " + i).Concat(new[] {"W: written", "W: again"}),
                         lines.Skip(lines.Length - 12).Select(l => Regex.Replace(l, @"\(.*?\)| on line.*", "")));
        }

        [Fact]
        public void StartsAtTheBuildsDefaultLevel()
        {
#if DEBUG
            const LogLevels expected = LogLevels.Verbose;
#else
            const LogLevels expected = LogLevels.Warning;
#endif
            AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(ReadLevel);
                Assert.Equal(expected, domain.GetData("level"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void NamesLevelsAndParsesAnyPrefixOfTheNames()
        {
            foreach (LogLevels level in Enum.GetValues(typeof(LogLevels)))
                Assert.Equal(level, Log.NameToLevel(Log.LevelToName(level)));
            Assert.Equal(LogLevels.Info, Log.NameToLevel("INF"));
            Assert.Equal(LogLevels.Warning, Log.NameToLevel("warnings"));
            Assert.Throws<ArgumentException>(() => Log.NameToLevel("Debug"));
        }

        [Fact]
        public void LogsAModuleIntoItsOwnFolder()
        {
            Log.Info("before");
            Log.ModuleName = "Log/Tests";
            Assert.Equal("Log_Tests", Log.ModuleName);
            Assert.Equal("", Log.CurrentLogFilePath);

            Log.Info("after");
            Assert.Equal("/usr/share/Fabrikam/bin/Log_Tests_logs", Path.GetDirectoryName(Log.CurrentLogFilePath));
            Assert.Equal(Log.CurrentLogsDirectory, Path.GetDirectoryName(Log.CurrentLogFilePath));
        }

        [Fact]
        public void StartsEachFileWithItsHeaders()
        {
            Log.Info("entry");
            Assert.Equal("/usr/share/Fabrikam/bin/LogTests_logs", Log.CurrentLogsDirectory);
            Assert.Matches(@"/\d{4}-\d\d-\d\d_\d\d\.\d\d\.\d\d\.\d{3}_" + Process.GetCurrentProcess().Id + @"\.log$",
                           Log.CurrentLogFilePath);

            Log.CloseLogFile();
            Assert.Equal("", Log.CurrentLogFilePath);
            Log.Info("next");

            string[] lines = Lines();
            Assert.EndsWith(") *** Started logging " + DateTime.Now.ToString("yyyy-MM-dd").Replace('-', '/') + ", level = Verbose",
                            lines[0]);
            Assert.Contains(") ***   Program: ", lines[1]);
            Assert.Contains(") ***   Process " + Process.GetCurrentProcess().Id + ", Terminal Services session ", lines[2]);
            Assert.Contains(") next on line", lines[3]);
            Assert.Equal(4, lines.Length);
        }

        [Fact]
        public void OpensANewFileNearTheSizeLimit()
        {
            string entry = new string('x', 500000); // counted as 1,000,000 bytes
            Log.Info(entry);
            string first = Log.CurrentLogFilePath;
            for (int i = 0; i < 4; i++)
                Log.Info(entry);
            Assert.Equal(first, Log.CurrentLogFilePath);

            Log.Info("next");
            Assert.NotEqual(first, Log.CurrentLogFilePath);
        }

        [Fact]
        public void DeletesLogsOlderThanTheDaysToKeep()
        {
            string old = Path.Combine(Log.CurrentLogsDirectory, "old.log");
            string recent = Path.Combine(Log.CurrentLogsDirectory, "recent.log");
            try
            {
                Log.DaysToKeepLogs = 3;
                Assert.Contains(") Keep logs for 3 days on line", Lines().Last());
                File.WriteAllText(old, "");
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-4));
                File.WriteAllText(recent, "");
                File.SetLastWriteTime(recent, DateTime.Now.AddDays(-2));

                Log.CloseLogFile();
                Log.Info("new file");

                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
            }
            finally
            {
                Log.DaysToKeepLogs = 7;
                File.Delete(recent);
            }
        }

        [Fact]
        public void AlertsAtOrAboveTheAlertLevelUntilCleared()
        {
            Exception error = new Exception("failed");
            string process = Process.GetCurrentProcess().ProcessName;
            Log.AlertLevel = LogLevels.Warning;

            Assert.Equal(new[] {"DEBUG ALERT: Logging Warning in " + process, "DEBUG ALERT: Logging error in " + process},
                         AlertTitles(() =>
                         {
                             Log.Info("below");
                             Log.Warning("at");
                             Log.Error(error, "above");
                         }));

            Log.ClearAlertLevel();
            Assert.Empty(AlertTitles(() => Log.Error("cleared")));
        }

        [Fact]
        public void MirrorsEntriesToTheConsole()
        {
            int line = 0;
            string console = ConsoleOutput(() =>
            {
                Log.VsOutputEnabled = true;
                Log.Warning("mirrored"); line = SourceLine();
                Log.VsOutputEnabled = false;
                Log.Warning("not mirrored");
            });

            Assert.Equal("W: mirrored on line " + line + " in LogTests.cs" + Environment.NewLine, console);
        }

        [Fact]
        public void LogsTempFiles()
        {
            Log.LogTempFileCreate("/tmp/a.tmp");
            Log.LogTempFileDelete("/tmp/a.tmp");

            string[] lines = Lines();
            Assert.Matches("^V:.* Created temp file \"/tmp/a.tmp\"", lines[3]);
            Assert.Matches("^V:.* Deleted temp file \"/tmp/a.tmp\"", lines[4]);
        }

        private static int SourceLine([CallerLineNumber] int line = 0)
        {
            return line;
        }

        private static void ReadLevel()
        {
            AppDomain.CurrentDomain.SetData("level", Log.Level);
        }

        private static string[] Lines()
        {
            using (FileStream stream = new FileStream(Log.CurrentLogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd().Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string ConsoleOutput(Action log)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                log();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Reads the title of each message box shown while logging, and closes it.
        private static List<string> AlertTitles(Action log)
        {
            List<string> titles = new List<string>();
            using (new System.Threading.Timer(state =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Tag == null).ToList())
                {
                    box.Tag = titles;
                    titles.Add(box.Text);
                    box.BeginInvoke(new Action(box.Close));
                }
            }, null, 300, 300))
                log();
            return titles;
        }
    }
}
