using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ObmeRia
{
    public enum LogLevels
    {
        Error,
        Warning,
        Timing,
        Info,
        Verbose,
    }

    public abstract class Log
    {
        private static bool _showAlerts;
        private static LogLevels _alertLevel;
        private static LogLevels _logLevel;
        private static string _moduleName;
        private static int _daysToKeep;
        private static StreamWriter _streamWriter;
        private static readonly string[] AntLines;
        private static int _antCount;
        private static DateTime? _expiryTime;
        private static int _bytesLogged;
        private static readonly object WriterLock;

        static Log()
        {
            // WriterLock and the fields are set before anything can log. In DEBUG builds
            // SetDebugLevel overrides the Warning default with Verbose; in other builds the call
            // is removed, so it must follow the Warning assignment.
            _daysToKeep = 7;
            WriterLock = new Object();
            _logLevel = LogLevels.Warning;
            SetDebugLevel();
            _moduleName = "";
            // In counted bytes, a new file is started once 4,999,000 is reached (see
            // LogFileIsCloseToSizeLimit).
            FileSizeLimit = 5000000;
            AntLines = new string[10];
            _antCount = 0;
        }

        /// <summary>
        ///     Gets or sets the service name to prefix log entries with in order to distinguish them from other processes
        ///     that log to the same place.
        /// </summary>
        public static string ModuleName
        {
            get { return _moduleName; }
            set { SetModuleName(value); }
        }

        /// <summary>
        ///     Gets or sets the default logging level. Higher levels cause more logged entries.
        /// </summary>
        public static LogLevels Level
        {
            get { return _logLevel; }
            // SetLoggingLevel adds one frame so the change is attributed to the code that assigned
            // Level.
            set { SetLoggingLevel(value, 1); }
        }

        /// <summary>
        ///     Logs an error message at the error level. Shows an alert if enabled.
        /// </summary>
        /// <param name="ex">The exception to log.</param>
        /// <param name="description">The description of the exception.</param>
        public static void Error(Exception ex, string description)
        {
            try
            {
                string filePath;
                int lineNo;
                GetSourceRef(out filePath, out lineNo, 1);

                string logLine = LogException(ex, description, LogLevels.Error, filePath, lineNo);

                // The alert shows the text of the exception and all of its inner exceptions.
                if (_showAlerts && _alertLevel >= LogLevels.Error)
                    ShowAlert(LogLevels.Error, logLine, filePath, lineNo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     Logs the provided error message at the error level. Shows an alert if enabled.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="skipLevels">How many stack frames to skip above this one.</param>
        public static void Error(string message, int skipLevels = 1)
        {
            LogMessage(LogLevels.Error, message, skipLevels);
        }

        /// <summary>
        ///     Logs the provided warning message at the warning level. Shows an alert if enabled.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="skipLevels">How many stack frames to skip above this one.</param>
        public static void Warning(string message, int skipLevels = 1)
        {
            LogMessage(LogLevels.Warning, message, skipLevels);
        }

        /// <summary>
        ///     Logs the provided informational message at the info level. Shows an alert if enabled.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="skipLevels">How many stack frames to skip above this one.</param>
        public static void Info(string message, int skipLevels = 1)
        {
            LogMessage(LogLevels.Info, message, skipLevels);
        }

        /// <summary>
        ///     Logs the provided message at the verbose level. Shows an alert if enabled.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="skipLevels">How many stack frames to skip above this one.</param>
        public static void Verbose(string message, int skipLevels = 1)
        {
            LogMessage(LogLevels.Verbose, message, skipLevels);
        }

        /// <summary>
        ///     Logs a count at the verbose level. The caller and its line number will be logged with the ID.
        /// </summary>
        /// <param name="id"></param>
        public static void Count(string id)
        {
            LogMessage(LogLevels.Verbose, id, 1);
        }

        /// <summary>
        ///     Gets or sets how long to keep log files. Keeps the default 7 days otherwise.
        /// </summary>
        /// <value>Days to keep.</value>
        public static int DaysToKeepLogs
        {
            get { return _daysToKeep; }
            set { SetDaysToKeepLogs(value, 1); }
        }

        /// <summary>
        ///     The size limit of the log file, in bytes.
        /// </summary>
        public static int FileSizeLimit { get; private set; }

        /// <summary>
        ///     Sets the alert logging level. An alert will be shown for any debug log entry at this level or higher.
        /// </summary>
        public static LogLevels AlertLevel
        {
            set
            {
                _alertLevel = value;
                _showAlerts = true;
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether to mirror the log entries to the console. Defaults to false.
        /// </summary>
        public static bool VsOutputEnabled { get; set; }

        /// <summary>
        ///     Gets a path to the current log file.
        /// </summary>
        public static string CurrentLogFilePath { get; private set; }

        /// <summary>
        ///     Gets the current location for logs--the directory for the current log file.
        /// </summary>
        public static string CurrentLogsDirectory
        {
            get { return GetLogsDirectory(); }
        }

        /// <summary>
        ///     Cancels the current alert level (resulting in no alerts being shown).
        /// </summary>
        public static void ClearAlertLevel()
        {
            _showAlerts = false;
        }

        /// <summary>
        ///     Closes the current log file. A new file will be opened, either the next time something is logged or when the
        ///     file size exceeds the limit or passes the expiry time (midnight at the beginning of the next day).
        /// </summary>
        public static void CloseLogFile()
        {
            if (_streamWriter == null)
                return;

            // The counters are reset so that the next file starts with a fresh size count and
            // expiry.
            try
            {
                CurrentLogFilePath = "";
                _expiryTime = null;
                _bytesLogged = 0;
                _streamWriter.Close();
                _streamWriter.Dispose();
                _streamWriter = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     Logs the starting of the identified timing period.
        /// </summary>
        /// <param name="id"></param>
        public static void TimingStart(string id)
        {
            // Unlike the other entry points, these checks throw to the caller, so a LogTimer with
            // no identifier is never constructed.
            if (id == null)
                throw new ArgumentNullException("id", "Please provide an identifier for the timing period.");

            if (id.Trim().Length == 0)
                throw new ArgumentException("Please provide a non-empty identifier for the timing period.");

            string filePath;
            int lineNo;
            GetSourceRef(out filePath, out lineNo, 1);
            LogToFile(LogLevels.Timing, "Start Timing: " + id, filePath, lineNo);
        }

        /// <summary>
        ///     Logs the ending of the identified timing period.
        /// </summary>
        /// <param name="id"></param>
        public static void TimingStop(string id)
        {
            string filePath;
            int lineNo;
            GetSourceRef(out filePath, out lineNo, 1);
            LogToFile(LogLevels.Timing, "Stop Timing: " + id, filePath, lineNo);
        }

        /// <summary>
        ///     Logs the creation of a temporary file, in the form 'Created temp file "{tempFilePath}"'
        /// </summary>
        /// <param name="tempFilePath">The path to the new temporary file.</param>
        public static void LogTempFileCreate(string tempFilePath)
        {
            string message = string.Format("Created temp file \"{0}\"", tempFilePath);
            // The 2 becomes 3 in LogMessage, so this reports the caller of the method that called
            // LogTempFileCreate.
            LogMessage(LogLevels.Verbose, message, 2);
        }

        /// <summary>
        ///     Logs the deletion of a temporary file, in the form 'Deleted temp file "{tempFilePath}"'
        /// </summary>
        /// <param name="tempFilePath">The path to the temporary file to be deleted.</param>
        public static void LogTempFileDelete(string tempFilePath)
        {
            string message = string.Format("Deleted temp file \"{0}\"", tempFilePath);
            LogMessage(LogLevels.Verbose, message, 2);
        }

        /// <summary>
        ///     Converts the provided logging level into its name in English
        /// </summary>
        /// <param name="level">The logging level</param>
        /// <returns>The name of the level as it appears in the UI of Debug Log</returns>
        public static string LevelToName(LogLevels level)
        {
            switch (level)
            {
                case LogLevels.Error:
                    return "Error";
                case LogLevels.Warning:
                    return "Warning";
                case LogLevels.Timing:
                    return "Timing";
                case LogLevels.Info:
                    return "Information";
                case LogLevels.Verbose:
                    return "Verbose";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        ///     Parses a logging level by name. Will parse any prefix of the names in the UI of Debug Log, case insensitively
        /// </summary>
        /// <param name="levelName">The name of a level.</param>
        /// <exception cref="ArgumentException">No level with that name/prefix exists</exception>
        /// <returns>The level denoted by that name</returns>
        public static LogLevels NameToLevel(string levelName)
        {
            // levelName must not be null. Prefixes are matched in order, so "e" gives Error and
            // "i" gives Info. An empty string gives Error, because every string starts with "".
            // "Information" from LevelToName parses back to Info.
            levelName = levelName.ToLower();

            if ("errors".StartsWith(levelName))
                return LogLevels.Error;
            if ("warnings".StartsWith(levelName))
                return LogLevels.Warning;
            if ("timing".StartsWith(levelName))
                return LogLevels.Timing;
            if ("informational".StartsWith(levelName))
                return LogLevels.Info;
            if ("verbose".StartsWith(levelName))
                return LogLevels.Verbose;
            throw new ArgumentException("Unrecognized level: " + levelName);
        }

        #region Private Methods

        /// <summary>
        /// The value is used as given and only takes effect at the next log file opening, since
        /// only GetLogFile calls DeleteOldLogs. The change is logged at Info, so it is buffered
        /// while Level is Error or Warning.
        /// </summary>
        private static void SetDaysToKeepLogs(int newValue, int skipFrames)
        {
            _daysToKeep = newValue;
            skipFrames++;
            int lineNo;
            string filePath;
            GetSourceRef(out filePath, out lineNo, skipFrames);

            string message = string.Format("Keep logs for {0} days", _daysToKeep);
            LogToFile(LogLevels.Info, message, filePath, lineNo);
        }

        private static void SetLoggingLevel(LogLevels newLevel, int skipFrames)
        {
            // The old name is captured before the assignment. The message is logged after it, so
            // it is filtered against the new level.
            if (_logLevel == newLevel)
                return; // avoid spamming the log about a non-change

            string fromLevel = LevelToName(_logLevel);
            string toLevel = LevelToName(newLevel);

            _logLevel = newLevel;
            skipFrames++;
            int lineNo;
            string filePath;
            GetSourceRef(out filePath, out lineNo, skipFrames);

            string message = string.Format("Set logging level to \"{0}\" from \"{1}\"", toLevel, fromLevel);
            LogToFile(LogLevels.Info, message, filePath, lineNo);
        }

        private static void SetModuleName(string newName)
        {
            // ignore noop sets
            if (_moduleName == newName)
                return;

            if (newName == null)
                newName = string.Empty;

            char[] illegalChars = Path.GetInvalidFileNameChars();
            StringBuilder filterProgName = new StringBuilder(newName);
            // The module name becomes part of the logs directory name, so each invalid file-name
            // character is replaced with '_', e.g. "a/b" becomes "a_b".
            int badCharIndex = newName.IndexOfAny(illegalChars, 0);
            while (badCharIndex >= 0)
            {
                filterProgName[badCharIndex] = '_';
                badCharIndex = newName.IndexOfAny(illegalChars, badCharIndex + 1);
            }

            _moduleName = filterProgName.ToString();

            // must close old log file before the dependency upon what module name is updated
            CloseLogFile();
        }

        private static string CreateLogLine(LogLevels level, string message, string filePath, int lineNo)
        {
            string timeOfDay = DateTime.Now.ToString("HH:mm:ss.fff");
            int threadId = Thread.CurrentThread.ManagedThreadId;
            string levelName = GetLevelName(level).Substring(0, 1).ToUpper();

            // one entry per line, embedded newlines break the format
            message = message.Replace(Environment.NewLine, "¶");
            message = message.Replace("\n", "¶");
            return filePath == null
                       ? String.Format("{0}:({1} {2}) {3}", levelName,
                                       timeOfDay, threadId, message)
                       : String.Format("{0}:({1} {2}) {3} on line {4} in {5}", levelName,
                                       timeOfDay, threadId, message, lineNo, filePath);
        }

        // Only logs if level is below or equal to current level, uses anticipation buffer otherwise.
        private static void LogToFile(LogLevels level, string message, string filePath, int lineNo)
        {
            // LogLevels is ordered Error (0) to Verbose (4), so a greater value means more detail
            // than the current Level. Such entries go to the ring buffer and are written only
            // ahead of the next entry that passes.
            if (level > _logLevel)
            {
                AddToAnticipationBuffer(level, message, filePath, lineNo);
                return;
            }

            // Don't want multiple threads of our process hitting log file at same time
            lock (WriterLock)
            {
                if (!LogFileIsValid())
                    GetLogFile();

                string logLine = CreateLogLine(level, message, filePath, lineNo);

                // Flush entire anticipation buffer to log.
                WriteAnticipationBuffer();
                Write(logLine);
            }
        }

        /// <summary>
        ///     Writes the provided line up to the log file.
        /// </summary>
        /// <param name="logLine">The line to write</param>
        /// <param name="flush"></param>
        private static void Write(string logLine, bool flush = true)
        {
            // 2 bytes per character
            _bytesLogged += Encoding.Unicode.GetByteCount(logLine);
            _streamWriter.WriteLine(logLine);
            // Header and buffered lines pass false, so they reach the file with the next flushed
            // line.
            if (flush)
                _streamWriter.Flush();
        }

        /// <summary>
        ///     Normally AntLines is longer than the # of buffered lines, so we only print the ones that are there. If more
        ///     have been submitted than fit in the buffer, AntLines will just cycle, and the oldest to newest can be found
        ///     starting where we're up to. Simpler version of Stack, that doesn't need a lock with the single thread
        ///     protected by this log's WriterLock.
        /// </summary>
        private static void WriteAnticipationBuffer()
        {
            // Runs under WriterLock via LogToFile. AddToAnticipationBuffer runs without it, so the
            // ring can take lines from several threads at once.
            int linesInBuffer = Math.Min(_antCount, AntLines.Length);
            // Ring buffer order: with 10 slots and _antCount 13, slots 3..9 then 0..2 are written,
            // oldest first; with _antCount 4, slots 0..3 are written from 0.
            int startingPt = _antCount < AntLines.Length ? 0 : _antCount % AntLines.Length;
            for (int i = 0; i < linesInBuffer; i++)
            {
                int index = (startingPt + i) % AntLines.Length;
                Write(AntLines[index], false);
            }
            _antCount = 0;
        }

        private static void GetLogFile()
        {
            CloseLogFile();

            Process currentProcess = Process.GetCurrentProcess();

            string logsDir = GetLogsDirectory();
            Directory.CreateDirectory(logsDir);

            string date = DateTime.Now.ToString("yyyy-MM-dd");
            string time = DateTime.Now.ToString("HH.mm.ss.fff");
            // The date, the time to milliseconds and the process id keep files from separate
            // processes, and from reopenings within one process, apart. The writer overwrites
            // rather than appends.
            string fileName = string.Format("{0}_{1}_{2}.log", date, time, currentProcess.Id);
            CurrentLogFilePath = Path.Combine(logsDir, fileName);

            _streamWriter = new StreamWriter(CurrentLogFilePath, false) {AutoFlush = false};
            // The expiry is midnight at the start of the next day, so the first entry after
            // midnight starts a new file.
            _expiryTime = DateTime.Today.AddDays(1);

            string message = string.Format("*** Started logging {0}, level = {1}", date.Replace('-', '/'), _logLevel);
            Write(CreateLogLine(LogLevels.Info, message, null, 0), false);

            ProcessModule executable = currentProcess.MainModule;
            string version = executable.FileVersionInfo.FileVersion;
            message = string.Format("***   Program: {0} version {1}", Path.GetFileName(executable.FileName), version);
            Write(CreateLogLine(LogLevels.Info, message, null, 0), false);

            message = string.Format("***   Process {0}, Terminal Services session {1}", currentProcess.Id,
                                    currentProcess.SessionId);
            Write(CreateLogLine(LogLevels.Info, message, null, 0), false);

            // This runs after the new file exists. It removes every file in the directory,
            // whatever its extension, created before the cutoff.
            DeleteOldLogs();
        }

        private static void DeleteOldLogs()
        {
            DateTime cutoff = DateTime.Now.AddDays(-DaysToKeepLogs);
            foreach (string fileName in Directory.GetFiles(CurrentLogsDirectory))
                if (File.GetCreationTime(fileName) < cutoff)
                    DeleteFile(fileName);
        }

        private static void DeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception)
            {
                // ignore any unlikely problems deleting old logs
            }
        }

        private static bool LogFileIsValid()
        {
            if (_streamWriter == null)
                return false;
            if (LogFileIsCloseToSizeLimit())
                return false;
            if (LogFileIsExpired())
                return false;
            return true;
        }

        private static bool LogFileIsExpired()
        {
            // A null expiry compares as false. Only a closed writer has null, and LogFileIsValid
            // checks that first.
            return _expiryTime <= DateTime.Now;
        }

        private static bool LogFileIsCloseToSizeLimit()
        {
            // The 1000-byte margin starts a new file slightly before the limit is reached.
            return _bytesLogged + 1000 >= FileSizeLimit;
        }

        private static void AddToAnticipationBuffer(LogLevels level, string message, string filePath, int lineNo)
        {
            // We don't want start/stop timer messages (aka LogLevels.Timing), to use the buffer
            // because they can get drowned out by other messages
            if (level == LogLevels.Timing)
                return;
            string logLine = CreateLogLine(level, "Ant: " + message, filePath, lineNo);
            // Once more than 10 lines are added, older lines are overwritten. _antCount keeps
            // counting so WriteAnticipationBuffer can find the oldest slot.
            AntLines[_antCount++ % AntLines.Length] = logLine;
        }

        private static string GetLogsDirectory()
        {
            string commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            ProcessModule executable = Process.GetCurrentProcess().MainModule;
            string exeFolder = Path.GetDirectoryName(executable.FileName);
            string exeFolderName = Path.GetFileName(exeFolder);
            string companyFolder = Path.Combine(commonAppDataFolder, "Fabrikam");
            companyFolder = Path.Combine(companyFolder, exeFolderName);
            string logFolder = "_logs";
            // The result is CommonApplicationData\<fixed company folder>\<folder name of the
            // executable>\<ModuleName>_logs, or "_logs" when ModuleName is empty.
            if (!string.IsNullOrEmpty(ModuleName))
                logFolder = ModuleName + "_logs";
            return Path.Combine(companyFolder, logFolder);
        }

        private static void LogMessage(LogLevels level, string message, int skipLevels)
        {
            // The extra frame accounts for LogMessage itself.
            skipLevels += 1; // make up for calls through our public static methods
            try
            {
                string filePath;
                int lineNo;
                GetSourceRef(out filePath, out lineNo, skipLevels);

                // all messages are logged to the file if their level is sufficient
                LogToFile(level, message, filePath, lineNo);

                // an alert may additionally be shown
                if (_showAlerts && _alertLevel >= level)
                    ShowAlert(level, message, filePath, lineNo);

                // are messages being mirrored to the console?
                LogToConsole(level, message, filePath, lineNo);
            }
            catch (Exception)
            {
                // ignore this entry
            }
        }

        private static void LogToConsole(LogLevels level, string message, string filePath, int lineNo)
        {
            if (!VsOutputEnabled)
            {
                return;
            }

            try
            {
                string symbol = GetLevelName(level).Substring(0, 1).ToUpper();
                string text = filePath == null
                                  ? String.Format("{0}: {1}", symbol, message)
                                  : String.Format("{0}: {1} on line {2} in {3}", symbol, message, lineNo, filePath);
                Console.WriteLine(text);
            }
            catch (Exception)
            {
            }
        }

        private static void ShowAlert(LogLevels level, string message, string filePath, int lineNo)
        {
            string title = String.Format("DEBUG ALERT: Logging {0} in {1}", GetLevelName(level),
                                         Process.GetCurrentProcess().ProcessName);
            string text = filePath == null
                              ? message
                              : String.Format("On line {1} in file {2}{0}{0}{3}", Environment.NewLine, lineNo,
                                              filePath, message);
            // The message box blocks the calling thread until it is dismissed.
            MessageBox.Show(text, title, MessageBoxButtons.OK, GetIcon(level));
        }

        private static string GetLevelName(LogLevels level)
        {
            // Unlike LevelToName, this returns the enum name for Warning, Timing and Info. Only
            // the first letter and the alert title use it.
            switch (level)
            {
                case LogLevels.Error:
                    return "error";
                case LogLevels.Verbose:
                    return "verbose";
                default:
                    return level.ToString();
            }
        }

        private static string LogException(Exception ex, string description, LogLevels level, string filePath, int lineNo)
        {
            string message = String.Format("{1}: {2}({3}){0}{4}", Environment.NewLine, description, ex.Message,
                                           ex.GetType(), ex.StackTrace);
            LogToFile(level, message, filePath, lineNo);

            // Each inner exception is logged as its own Error entry with no source reference. The
            // returned text accumulates the whole chain for the alert.
            if (ex.InnerException != null)
                message = message + Environment.NewLine + Environment.NewLine +
                          LogException(ex.InnerException, "Inner exception", LogLevels.Error, "", 0);

            string output = string.Format("{0} {1}", description, ex.Message);
            LogToConsole(level, output, filePath, lineNo);

            return message;
        }

        private static MessageBoxIcon GetIcon(LogLevels level)
        {
            switch (level)
            {
                case LogLevels.Error:
                    return MessageBoxIcon.Hand;
                case LogLevels.Warning:
                    return MessageBoxIcon.Exclamation;
                default:
                    return MessageBoxIcon.Asterisk;
            }
        }

        private static void GetSourceRef(out string filePath, out int lineNo, int skipFrames)
        {
            try
            {
                // The 1 skips GetSourceRef itself. For example, Warning passes 1, LogMessage makes
                // it 2, and new StackTrace(3) skips GetSourceRef, LogMessage and Warning, which
                // leaves the caller of Warning as frame 0.
                StackTrace stackTrace = new StackTrace(1 + skipFrames, true);
                StackFrame frame = stackTrace.GetFrame(0);
                // Frame 0 is null when the stack is shallower than the skip count. Without debug
                // symbols, the file name is null and the line number is 0.
                if (frame == null)
                {
                    filePath = null;
                    lineNo = 0;
                }
                else
                {
                    filePath = Path.GetFileName(frame.GetFileName());
                    lineNo = frame.GetFileLineNumber();
                }
            }
            catch (Exception)
            {
                // avoid logging an error here. it's rare, and can cause infinite recursion that floods debuglog.
                filePath = null;
                lineNo = 0;
            }
        }

        [Conditional("DEBUG")]
        private static void SetDebugLevel()
        {
            _logLevel = LogLevels.Verbose;
        }

        #endregion // Private Methods
    }
}
