/*
 * Reads a POP3 mailbox over TCP, optionally inside SSL, and turns each retrieved message into a
 * Message with its sender, subject and body. Connect must run first: it opens the connection, sets
 * up the shared reader and writer, reads the greeting and logs in. GetMessages, DeleteMessage and
 * Disconnect all talk through that reader and writer. Every single-line reply goes through
 * ReadResponse, which throws InvalidOperationException unless the reply starts with +OK. RETR text
 * is read by ReadMultiLine up to the lone dot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace CyteVo.Pop2Ticket.Pop3
{
    public class Pop3Client
    {
        #region Private members
            private string _username;
            private string _password;
            private string _server;
            private int _port;
            private bool _useSsl;

            private TcpClient _client;
            private StreamReader _reader;
            private StreamWriter _writer;

        #endregion
        #region Constructor
            public Pop3Client(string username, string password, string server, int port, bool useSsl)
            {
                _username = username;
                _password = password;
                _server = server;
                _port = port;
                _useSsl = useSsl;
            }
        #endregion
        #region Public Methods

            public void Connect()
            {
                // The constructor resolves the host and connects at once, so an unknown or
                // refusing server throws here.
                _client = new TcpClient(_server, _port);
                Stream stream = _client.GetStream();
                if (_useSsl)
                {
                    SslStream ssl = new SslStream(stream);
                    // Checks the server certificate against _server as host name; every later
                    // command goes through the SSL stream.
                    ssl.AuthenticateAsClient(_server);
                    stream = ssl;
                }
                // No BOM: a UTF8 StreamWriter on a network stream would send one before USER.
                Encoding encoding = new UTF8Encoding(false);
                _reader = new StreamReader(stream, encoding);
                _writer = new StreamWriter(stream, encoding);
                // POP3 lines end in CRLF, whatever the platform's default line end is.
                _writer.NewLine = "\r\n";
                // Each command must reach the server before ReadResponse waits for its reply; with
                // a buffered writer both sides would wait.
                _writer.AutoFlush = true;

                // The server speaks first, and its +OK greeting must be read before USER, or
                // USER's reply would be taken for it.
                ReadResponse();
                SendCommand("USER " + _username);
                SendCommand("PASS " + _password);
            }

            public List<Message> GetMessages()
            {
                // STAT answers "+OK <count> <size>"; the messages are numbered 1 to count.
                int count = int.Parse(SendCommand("STAT").Split(' ')[1]);
                List<Message> messages = new List<Message>();
                // Example: "+OK 2 320" gives a count of 2, so RETR 1 and RETR 2 run; a count of 0
                // returns an empty list.
                for (int id = 1; id <= count; id++)
                {
                    SendCommand("RETR " + id);
                    messages.Add(new Message(id, ReadMultiLine()));
                }
                return messages;
            }

            public void DeleteMessage(int id)
            {
                SendCommand("DELE " + id);
            }

            public void Disconnect()
            {
                // The server removes the messages marked with DELE only when it gets QUIT.
                SendCommand("QUIT");
                _client.Close();
            }

        #endregion
        #region Private Methods

            private string SendCommand(string command)
            {
                _writer.WriteLine(command);
                return ReadResponse();
            }

            private string ReadResponse()
            {
                string response = _reader.ReadLine();
                // Both a closed connection (null) and a -ERR reply throw, with the reply as the
                // exception's message, so a rejected PASS makes Connect fail.
                if (response == null || !response.StartsWith("+OK"))
                    throw new InvalidOperationException(response);
                return response;
            }

            private string ReadMultiLine()
            {
                StringBuilder text = new StringBuilder();
                string line;
                while ((line = _reader.ReadLine()) != ".")
                {
                    // The server doubles a leading dot so that no line of the message reads as the end.
                    if (line.StartsWith(".."))
                        line = line.Substring(1);
                    // Example: the lines "First line" and "..dot line" give "First line\r\n.dot
                    // line\r\n", with CRLF kept after the last line too.
                    text.Append(line).Append("\r\n");
                }
                return text.ToString();
            }

        #endregion
    }

    /// <summary>
    /// One retrieved message, keeping the number the server gave it, which is the number
    /// DeleteMessage takes.
    /// </summary>
    public class Message
    {
        #region Private members
            private int _id;
            private string _from;
            private string _subject;
            private string _body;

        #endregion
        #region Constructor
            public Message(int id, string text)
            {
                _id = id;
                // The first blank line ends the headers; with none, all text counts as headers and
                // the body is empty.
                int end = text.IndexOf("\r\n\r\n");
                string headers = end < 0 ? text : text.Substring(0, end);
                _body = end < 0 ? string.Empty : text.Substring(end + 4);

                // A header line that starts with a space or a tab continues the one before it.
                foreach (string line in Regex.Replace(headers, "\r\n(?=[ \t])", "").Split(new string[] { "\r\n" }, StringSplitOptions.None))
                {
                    // Example: "Subject: Printer\r\n on fire" is unfolded to "Subject: Printer on
                    // fire", and Substring(8) plus Trim gives "Printer on fire". A missing header
                    // leaves its property null, and a repeated one keeps the last value.
                    if (line.StartsWith("From:", StringComparison.OrdinalIgnoreCase))
                        _from = line.Substring(5).Trim();
                    else if (line.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
                        _subject = line.Substring(8).Trim();
                }
            }
        #endregion
        #region Public properties

            public int ID
            {
                get { return _id; }
            }

            public string From
            {
                get { return _from; }
            }

            public string Subject
            {
                get { return _subject; }
            }

            public string Body
            {
                get { return _body; }
            }

        #endregion
    }
}
