/*
 * Files a ticket in one Unfuddle project by POSTing an XML ticket to its REST API with HTTP Basic
 * credentials. The priority is sent as its number from 1 to 5. The subdomain and project ID build
 * the URL, and useSsl picks https or http.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;

namespace CyteVo.Pop2Ticket.Unfuddle
{
    /// <summary>
    /// Unfuddle's ticket priorities; the settings store the number.
    /// </summary>
    public enum TicketPriority
    {
        Lowest = 1,
        Low = 2,
        Normal = 3,
        High = 4,
        Highest = 5
    }

    public class UnfuddleClient
    {
        #region Private members
            private string _username;
            private string _password;
            private string _subdomain;
            private string _projectID;
            private bool _useSsl;

        #endregion
        #region Constructor
            public UnfuddleClient(string username, string password, string subdomain, string projectID, bool useSsl)
            {
                _username = username;
                _password = password;
                _subdomain = subdomain;
                _projectID = projectID;
                _useSsl = useSsl;
            }
        #endregion
        #region Public Methods

            public void AddTicket(TicketPriority priority, string from, string subject, string body)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("{0}://{1}.unfuddle.com/api/v1/projects/{2}/tickets",
                    _useSsl ? "https" : "http", _subdomain, _projectID));
                request.Method = "POST";
                request.ContentType = "application/xml";
                request.Accept = "application/xml";
                // The header is built by hand: "username:password" in UTF-8, Base64-encoded, after
                // "Basic ", so the first request already carries the credentials.
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_username + ":" + _password));

                XmlWriterSettings settings = new XmlWriterSettings();
                // Keeps a byte order mark out of the request body ahead of the XML declaration.
                settings.Encoding = new UTF8Encoding(false);
                // WriteElementString escapes markup, so a subject such as "a <&> b" arrives as
                // plain text. Disposing the writer flushes the XML into the request stream before
                // GetResponse.
                using (XmlWriter xml = XmlWriter.Create(request.GetRequestStream(), settings))
                {
                    xml.WriteStartElement("ticket");
                    xml.WriteElementString("priority", ((int)priority).ToString());
                    xml.WriteElementString("summary", subject);
                    // Example: sender x and body y give "From: x\n\ny", so the ticket text still
                    // names the sender.
                    xml.WriteElementString("description", string.Format("From: {0}\n\n{1}", from, body));
                    xml.WriteEndElement();
                }

                // Unfuddle answers 201 Created; an error status throws a WebException here.
                request.GetResponse().Close();
            }

        #endregion
    }
}
