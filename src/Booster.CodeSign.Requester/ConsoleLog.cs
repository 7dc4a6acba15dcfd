/*
 * Writes each log message to the console as one line prefixed with a local timestamp and a level
 * label. The line is red, yellow or white according to its level.
 */
using System;

namespace Pomelo.CodeSign.Requester
{
    internal class ConsoleLog : ILog
    {
        public void Error(string template, params object[] args)
        {
            // The colour is set but not restored, so later console output keeps the colour of the
            // last logged level.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] error: " + string.Format(template, args));
        }

        public void Info(string template, params object[] args)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] info: " + string.Format(template, args));
        }

        public void Warn(string template, params object[] args)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] warn: " + string.Format(template, args));
        }

        public void Dispose()
        {
            
        }
    }
}
