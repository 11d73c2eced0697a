/*
 * Sets up the static Log, writes entries at three levels, then logs a wrapped exception inside a
 * timed block and prints the path of the file it wrote to.
 */
using System;
using ObmeRia;

namespace LogExample
{
    internal static class Program
    {
        private static void Main()
        {
            Log.ModuleName = "LogExample";
            Log.Level = LogLevels.Info;
            Log.VsOutputEnabled = true;

            Log.Info("Example started");
            Log.Verbose("Kept in the anticipation buffer until the next written entry");
            Log.Warning("A warning flushes the buffer before it");

            using (new LogTimer("work"))
            {
                try
                {
                    try
                    {
                        int.Parse("not a number");
                    }
                    catch (FormatException ex)
                    {
                        // Wrapping keeps the parse failure as the inner exception, which Log.Error
                        // writes as a second entry after the outer one.
                        throw new InvalidOperationException("The work failed", ex);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    Log.Error(ex, "Doing the work");
                }
            }

            // An empty path means no log file is open.
            Console.WriteLine(Log.CurrentLogFilePath);
        }
    }
}
