/*
 * Writes each message to the console and appends it to a fixed log file, with a UTC timestamp
 * prefix unless suppressed. The file is opened anew on every call, and a failed write is retried
 * every 100 ms, up to ten tries, before the exception is rethrown.
 */
using System;
using System.IO;
using System.Threading;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class Logging
    {
        public static void Log(String message, Boolean suppressNewLine = false, Boolean suppressTimestamp = false)
        {
            // The timestamp is DateTime.UtcNow formatted by the current culture, followed by "
            // UTC: ".
            message = String.Format("{0}{1}", ((suppressTimestamp == true) ? "" : DateTime.UtcNow.ToString() + " UTC: "), message);

            // The console gets the message once, before any file attempt, so a message whose file
            // write fails ten times still appears on the console.
            Console.Write((suppressNewLine == true) ? message : message + "\r\n");

            Boolean loggingSuccessful = false;
            Int32 attempts = 0;

            while (!loggingSuccessful)
            {
                    try
                    {
                        // FileMode.Append creates the file when absent but not its folder;
                        // FileShare.ReadWrite lets other handles read and write it meanwhile.
                        using (FileStream stream = new FileStream(@"C:\Program Files\Gallerel\DexAudit\DexAudit.log", FileMode.Append, FileAccess.Write,FileShare.ReadWrite))
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
                            writer.Write((suppressNewLine == true) ? message : message + "\r\n");
                        }

                        loggingSuccessful = true;
                    }
                    catch (Exception)
                    {
                        // Another writer may hold the file for a moment: try again shortly, and
                        // after ten tries give the error to the caller.
                        if (++attempts == 10)
                            throw;
                        Thread.Sleep(100);
                    }
            }
        }
    }
}
