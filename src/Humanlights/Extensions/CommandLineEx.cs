/*
 * Returns the argument that follows the first exact match of a switch in the process's own
 * arguments. A switch given last, or not at all, gives the default.
 */
using System;

namespace Humanlights.Extensions
{
    /// <summary>
    /// Reads switches from the process's own command line.
    /// </summary>
    public static class CommandLineEx
    {
        public static string GetArgumentResult(string argument, string defaultValue)
        {
            string[] args = Environment.GetCommandLineArgs();

            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == argument)
                {
                    return args[i + 1];
                }
            }

            return defaultValue;
        }
    }
}
