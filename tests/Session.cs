using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace StreamableDownloader.Tests
{
    /// <summary>
    /// A started process whose standard input stays open and whose output is read line by line.
    /// </summary>
    public sealed class Session : IDisposable
    {
        private readonly Process process;

        public Session(string file, IDictionary<string, string> environment, params string[] arguments)
        {
            var start = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true };
            arguments.ToList().ForEach(start.ArgumentList.Add);
            foreach (var pair in environment)
            {
                start.Environment[pair.Key] = pair.Value;
            }

            process = Process.Start(start);
        }

        public StringBuilder Output { get; } = new StringBuilder();

        /// <summary>
        /// Reads until a line holds the text and returns that line; fails after a minute or when the
        /// output ends first.
        /// </summary>
        public string WaitFor(string text)
        {
            var deadline = DateTime.Now.AddMinutes(1);
            while (true)
            {
                Task<string> line = process.StandardOutput.ReadLineAsync();
                if (!line.Wait(deadline > DateTime.Now ? deadline - DateTime.Now : TimeSpan.Zero) || line.Result == null)
                {
                    throw new IOException($"No \"{text}\" in:\n{Output}");
                }

                Output.AppendLine(line.Result);
                if (line.Result.Contains(text))
                {
                    return line.Result.TrimEnd('\r');
                }
            }
        }

        public void Type(string keys)
        {
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Presses the key that ends the program and tells whether it ended.
        /// </summary>
        public bool End(string enter = "\n")
        {
            Type(enter);
            return process.WaitForExit(10000);
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }

            process.Dispose();
        }
    }
}
