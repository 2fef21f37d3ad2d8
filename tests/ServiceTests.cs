/*
 * Runs Pop2TicketService against the local POP3 server and the ticket endpoint, calling its
 * non-public OnStart, OnPause, OnContinue and OnStop through reflection as a service host would.
 * The tests save settings to the shared settings file, then wait on the mailbox folder, the ticket
 * output and the request log. They check the first-run defaults, and that a malformed settings
 * file is neither accepted nor overwritten. They also check that each mail becomes one ticket at
 * the saved priority and leaves the mailbox, that nothing is filed while paused, and that a
 * refused post keeps the mail while polling goes on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyteVo.Pop2Ticket.Unfuddle;
using Xunit;

namespace CyteVo.Pop2Ticket.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void FirstRunWritesPlaceholderSettings()
        {
            // With no settings file, the constructor takes the first-run path.
            Settings.ConfigFile.Delete();
            new Pop2TicketService();

            Settings settings = Settings.Load();
            Assert.Equal(60000, settings.Interval);
            Assert.Equal((int)TicketPriority.Normal, settings.UnfuddleDefaultTicketPriority);
        }

        [Fact]
        public void UnreadableSettingsAreKept()
        {
            // Interval is never closed, so the XML is malformed.
            File.WriteAllText(Settings.ConfigFile.FullName, "<Pop2TicketSettings><Interval>1000</Pop2TicketSettings>");
            Assert.Throws<InvalidOperationException>(() => new Pop2TicketService());
            Assert.Contains("<Interval>1000", File.ReadAllText(Settings.ConfigFile.FullName));
        }

        [Fact]
        public void PollFilesEachMessageAsTicketAndDeletesIt()
        {
            // The ticket output grows across tests, so only tickets past this count belong to this
            // test.
            int filed = TestServers.Tickets().Length;
            TestServers.ClearMailbox();
            TestServers.Deliver("alice@example.com", "Printer <&> jam", "Tray 2 is stuck.");
            TestServers.Deliver("bob@example.com", "VPN down", "Since 9 am.");

            Pop2TicketService service = Start("secret");
            Assert.True(TestServers.WaitFor(() => TestServers.Tickets().Length == filed + 2));
            Assert.True(TestServers.WaitFor(() => TestServers.Mailbox().Length == 0));
            Stop(service);

            string[][] tickets = TestServers.Tickets().Skip(filed).ToArray();
            AssertTicket(tickets, "alice@example.com", "Printer <&> jam", "Tray 2 is stuck.");
            AssertTicket(tickets, "bob@example.com", "VPN down", "Since 9 am.");
        }

        [Fact]
        public void PausedServiceFilesNoTicketUntilContinued()
        {
            int filed = TestServers.Tickets().Length;
            TestServers.ClearMailbox();
            Pop2TicketService service = Start("secret");
            Call(service, "OnPause");
            TestServers.Deliver("alice@example.com", "Printer jam", "Tray 2 is stuck.");

            // One second spans five 200 ms intervals, in which a running poll would have filed the
            // message.
            Thread.Sleep(1000);
            Assert.Equal(filed, TestServers.Tickets().Length);
            Call(service, "OnContinue");
            Assert.True(TestServers.WaitFor(() => TestServers.Tickets().Length == filed + 1));
            Stop(service);
        }

        [Fact]
        public void FailedPollKeepsPollingAndKeepsTheMessage()
        {
            TestServers.ClearMailbox();
            TestServers.Deliver("alice@example.com", "Printer jam", "Tray 2 is stuck.");
            int refused = Refused();

            Pop2TicketService service = Start("wrong password");
            // More than one new 401 means a second poll ran after the first one failed.
            Assert.True(TestServers.WaitFor(() => Refused() > refused + 1));
            Stop(service);
            Assert.Single(TestServers.Mailbox());
        }

        static int Refused()
        {
            // Counts log lines whose status, right after the quoted request line, is 401.
            return TestServers.RequestLog().Count(line => line.Contains("\" 401 "));
        }

        static void AssertTicket(string[][] tickets, string from, string subject, string body)
        {
            // Per Tickets, index 2 is the priority, 3 the summary and 4 the description.
            string[] ticket = tickets.Single(t => t[3] == subject);
            // "4" is TicketPriority.High, the value Start saves.
            Assert.Equal("4", ticket[2]);
            Assert.Contains(from, ticket[4]);
            Assert.Contains(body, ticket[4]);
        }

        /// <summary>Writes the settings for the test servers and starts the service as its host does.</summary>
        static Pop2TicketService Start(string unfuddlePassword)
        {
            Settings settings = new Settings();
            // 200 ms, so the WaitFor calls see several polls within their 15 second limit.
            settings.Interval = 200;
            settings.Pop3Server = "localhost";
            settings.Pop3Port = TestServers.Pop3Port;
            settings.Pop3Username = "desk";
            settings.Pop3Password = "secret";
            settings.Pop3DeleteMessageAfterRead = true;
            settings.UnfuddleSubdomain = "cytevo";
            settings.UnfuddleProjectID = "7";
            settings.UnfuddleUsername = "desk";
            settings.UnfuddlePassword = unfuddlePassword;
            settings.UnfuddleDefaultTicketPriority = (int)TicketPriority.High;
            settings.Save();

            Pop2TicketService service = new Pop2TicketService();
            // The cast makes the empty string[] the one argument of OnStart; by array covariance
            // it would otherwise become the whole argument array, holding no arguments.
            Call(service, "OnStart", (object)new string[0]);
            return service;
        }

        /// <summary>
        /// OnStop as the host calls it. The host then ends the process; here the timer is disposed
        /// instead, so that a poll still running cannot start it again for the next test.
        /// </summary>
        static void Stop(Pop2TicketService service)
        {
            Call(service, "OnStop");
            ((System.Timers.Timer)typeof(Pop2TicketService).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Dispose();
        }

        static void Call(Pop2TicketService service, string method, params object[] args)
        {
            // NonPublic | Instance finds non-public instance methods such as the service callbacks
            // named above.
            typeof(Pop2TicketService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }
    }
}
