/*
 * Console logger. GetCurrentClassLogger names the logger after the calling method's declaring
 * type, and messages go to standard error with their level. Placeholders are filled from args in
 * order, whatever their names. Extra placeholders stay as written: "{a} {b}" with the single
 * argument 7 prints "7 {b}".
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace VALNEVIK.AdvancedLive.Logging
{
    public interface ILogger
    {
        void Info(string message, params object[] args);
        void Error(string message, params object[] args);
    }

    public static class LogManager
    {
        /// <summary>
        /// NoInlining keeps the caller exactly one frame up, which StackFrame(1) depends on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger() => new Logger(new StackFrame(1).GetMethod()?.DeclaringType?.FullName);

        private class Logger : ILogger
        {
            private readonly string _name;
            public Logger(string name) { _name = name; }
            public void Info(string message, params object[] args) => Write("INFO", message, args);
            public void Error(string message, params object[] args) => Write("ERROR", message, args);

            private void Write(string level, string message, object[] args)
            {
                var next = 0;
                Console.Error.WriteLine($"{level} {_name}: " + Regex.Replace(message, @"\{\w+\}", m => next < args.Length ? Convert.ToString(args[next++]) : m.Value));
            }
        }
    }
}
