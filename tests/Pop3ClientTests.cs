/*
 * Checks Pop3Client against the local test POP3 server over both the plain and the SSL port.
 * Messages must come back numbered in mailbox order, with the sender, the unfolded subject and the
 * dot-unstuffed body, and a rejected password must make Connect throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyteVo.Pop2Ticket.Pop3;
using Xunit;

namespace CyteVo.Pop2Ticket.Tests
{
    public class Pop3ClientTests
    {
        [Theory]
        [InlineData(TestServers.Pop3Port, false)]
        [InlineData(TestServers.Pop3sPort, true)]
        public void ReadsEachMessage(int port, bool useSsl)
        {
            TestServers.ClearMailbox();
            // The "\n " folds the Subject header, and the ".dot" line makes the server dot-stuff
            // it.
            TestServers.Deliver("alice@example.com", "Printer\n on fire", "First line\n.dot line");
            TestServers.Deliver("bob@example.com", "VPN down", "Since 9 am.");

            Pop3Client pop3 = new Pop3Client("desk", "secret", "localhost", port, useSsl);
            pop3.Connect();
            List<Message> messages = pop3.GetMessages();
            pop3.Disconnect();

            Assert.Equal(new[] { 1, 2 }, messages.Select(m => m.ID));
            Message printer = messages.Single(m => m.From == "alice@example.com");
            Assert.Equal("Printer on fire", printer.Subject);
            // Lines arrive with CRLF, and the final line end is kept.
            Assert.Equal("First line\r\n.dot line\r\n", printer.Body);
            Assert.Equal("VPN down", messages.Single(m => m.From == "bob@example.com").Subject);
        }

        [Fact]
        public void WrongPasswordThrowsOnConnect()
        {
            Pop3Client pop3 = new Pop3Client("desk", "wrong", "localhost", TestServers.Pop3Port, false);
            Assert.Throws<InvalidOperationException>(() => pop3.Connect());
        }
    }
}
