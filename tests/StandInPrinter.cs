using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TalreTix.Tests
{
    internal static class Programs
    {
        /// <summary>
        /// Starts a program of the test folder as a person starts it: directly on Windows, with
        /// mono elsewhere.
        /// </summary>
        internal static Process Start(string program, string arguments, bool readOutput)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program);
            bool mono = Type.GetType("Mono.Runtime") != null;
            return Process.Start(new ProcessStartInfo(mono ? "mono" : path, (mono ? "\"" + path + "\" " : "") + arguments)
                { UseShellExecute = false, RedirectStandardOutput = readOutput });
        }
    }

    /// <summary>
    /// The stand-in printer of stubs/Printer on free loopback ports, with the lines it prints.
    /// </summary>
    public sealed class StandInPrinter : IDisposable
    {
        private readonly Process process = Programs.Start("Printer.exe", "0 0 0", true);
        private readonly List<string> lines = new List<string>();

        public StandInPrinter()
        {
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lock (lines) { lines.Add(line); Monitor.PulseAll(lines); }
            }) { IsBackground = true }.Start();
        }

        public int Port(string brand)
        {
            string line = WaitFor(brand + ": 127.0.0.1:");
            return int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        /// <summary>
        /// The first line that the stand-in printed beginning with start, waited for up to 15 s.
        /// </summary>
        public string WaitFor(string start)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            lock (lines)
                while (true)
                {
                    string found = lines.Find(line => line.StartsWith(start, StringComparison.Ordinal));
                    if (found != null) return found;
                    if (DateTime.UtcNow >= deadline) throw new TimeoutException("The stand-in printer printed no line beginning " + start);
                    Monitor.Wait(lines, deadline - DateTime.UtcNow);
                }
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }
}
