/*
 * Formats a message with its arguments and writes it to the console, but only while logToConsole
 * is true.
 */
using System;

namespace renvevio.JabberLib.Utility
{
    static class Logging
    {
        private static bool logToConsole;

        //=======================================================================
        public static void LogString(string message, params object[] args)
        {
            if (logToConsole)
            {
                Console.WriteLine(message, args);
            }
        }
    }
}
