using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share one settings file and one mailbox.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyteVo.Pop2Ticket.Tests
{
    /// <summary>
    /// The mailbox of the test Dovecot and the Unfuddle stand-in's output, in the folder that
    /// tests/run.sh made; its ports are set there and in tests/dovecot.conf.
    /// </summary>
    static class TestServers
    {
        public const int Pop3Port = 11110;
        public const int Pop3sPort = 11995;
        static readonly string Dir = Environment.GetEnvironmentVariable("TEST_DIR");

        public static void Deliver(string from, string subject, string body)
        {
            File.WriteAllText(Path.Combine(Dir, "mail/new/" + Guid.NewGuid().ToString("N")),
                string.Format("From: {0}\nSubject: {1}\n\n{2}\n", from, subject, body));
        }

        public static string[] Mailbox()
        {
            return Directory.GetFiles(Path.Combine(Dir, "mail/new")).Concat(Directory.GetFiles(Path.Combine(Dir, "mail/cur"))).ToArray();
        }

        public static void ClearMailbox()
        {
            foreach (string file in Mailbox())
                File.Delete(file);
        }

        /// <summary>The stand-in's tickets: project, number, priority, summary, description.</summary>
        public static string[][] Tickets()
        {
            return File.ReadAllLines(Path.Combine(Dir, "tickets.txt")).Select(line => line.Split('\t')).ToArray();
        }

        public static string[] RequestLog()
        {
            return File.ReadAllLines(Path.Combine(Dir, "unfuddle.log"));
        }

        public static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 15000)
                Thread.Sleep(50);
            return condition();
        }
    }
}
