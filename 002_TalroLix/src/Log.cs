/*
 * Writes timestamped lines to the overlay log window and appends them to log.txt in the
 * application base directory.
 */
using System;
using System.IO;

namespace TalroLix
{
    public static class Log
    {
        static string Filename = "log.txt";
        static public string init_messages = "";

        /// <summary>
        /// The timestamp uses local time, formatted as day.month.year
        /// hour:minute:second.milliseconds with zero padding, so day 5 becomes 05.
        /// </summary>
        static public void Show(string msg)
        {
            var now = DateTime.Now;
            string day = now.Day.ToString().PadLeft(2, '0');
            string month = now.Month.ToString().PadLeft(2, '0');
            string year = now.Year.ToString().PadLeft(4, '0');
            string hour = now.Hour.ToString().PadLeft(2, '0');
            string minute = now.Minute.ToString().PadLeft(2, '0');
            string second = now.Second.ToString().PadLeft(2, '0');
            string ms = now.Millisecond.ToString().PadLeft(3, '0');
            string date = string.Format("{0}.{1}.{2} {3}:{4}:{5}.{6}", day, month, year, hour, minute, second, ms);
            string line = "";

            // A null or empty message writes two blank lines with no timestamp.
            if (string.IsNullOrEmpty(msg))
            {
                line = "\r\n\r\n";
            }
            else
            {
                line = date + ": " + msg + "\r\n";
            }

            // If the overlay call throws, for example while Status.overlay is not yet set, the
            // line is kept in init_messages instead.
            try
            {
                Status.overlay.LogWindowAdd(line);
            }
            catch
            {
                init_messages += line;
            }

            // File errors are ignored, so Show does not throw to its caller.
            try
            {
                File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Filename), line);
            }
            catch { }
        }
    }
}
