/*
 * Runs as a Windows service that, on a timer, reads the messages of one POP3 mailbox and opens a
 * ticket in an Unfuddle project for each, using its sender, subject and body. Settings come from
 * an XML file beside the assembly. The service constructor loads them, or writes a file of
 * placeholder values and marks startup as failed so that OnStart ends the process. The timer
 * handler stops the timer during each poll and restarts it afterwards unless the service was
 * paused in the meantime. An installer class registers the service under the same name the
 * constructor sets.
 */
using System;
using System.Text;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;
using System.Timers;

using CyteVo.Pop2Ticket.Pop3;
using CyteVo.Pop2Ticket.Unfuddle;

namespace CyteVo.Pop2Ticket
{
    /// <summary>
    /// Keeps one POP3 client and one Unfuddle client for its lifetime, both built once from the
    /// settings in the constructor, so edits to the config file take effect only when the process
    /// restarts.
    /// </summary>
    public class Pop2TicketService : ServiceBase
    {
        #region Private members
            private IContainer components = null;
            private Timer _timer;
            private Settings _config;
            private Pop3Client _pop3;
            private UnfuddleClient _unfuddle;

            /// <summary>
            /// Set when no settings file was found; OnStart checks it before it would start the
            /// timer.
            /// </summary>
            private bool _failedStartup;
            /// <summary>
            /// Read by the timer handler's finally block, so that a poll ending after OnPause does
            /// not restart the timer.
            /// </summary>
            private bool _paused;

        #endregion
        #region Destructor
            protected override void Dispose(bool disposing)
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }
        #endregion
        #region Required designer code
            /// <summary>
            /// CanPauseAndContinue lets the service control manager call OnPause and OnContinue,
            /// and ServiceName must match the name the installer registers.
            /// </summary>
            private void InitializeComponent()
            {
                this.CanPauseAndContinue = true;
                this.ServiceName = "Pop2Ticket";
            }
        #endregion
        #region Constructor
            public Pop2TicketService()
            {
                InitializeComponent();

                _config = Settings.Load();
                // Load returns null when the file is missing; a file that cannot be read or
                // deserialized throws, so the service does not start and the file is kept.
                if (_failedStartup = (_config == null))
                {
                    // writes the file and saves the settings
                    _config = new Settings();
                    _config.Interval = 1000 * 60; // 1 minute
                    _config.Pop3Password = "your pop3 password";
                    _config.Pop3Port = 110;
                    _config.Pop3Server = "your pop3 server";
                    _config.Pop3Username = "your pop3 username";
                    _config.Pop3UseSsl = false;
                    _config.UnfuddlePassword = "your unfuddle password";
                    _config.UnfuddleProjectID = "the unfuddle project ID to update";
                    _config.UnfuddleSubdomain = "your unfuddle subdomain";
                    _config.UnfuddleUsername = "your unfuddle username";
                    _config.UnfuddleUseSsl = false;
                    // Stored as an int because the settings file holds the priority as a number;
                    // the timer handler casts it back to TicketPriority.
                    _config.UnfuddleDefaultTicketPriority = (int)TicketPriority.Normal;
                    // Pop3DeleteMessageAfterRead is not set above, so the written file holds false
                    // and messages that have been read stay on the server.
                    _config.Save();
                }

                _timer = new Timer();
                // Interval is in milliseconds, so the default of 1000 * 60 = 60000 gives one poll
                // a minute; the timer does not run until OnStart.
                _timer.Interval = _config.Interval;
                _timer.Elapsed += new ElapsedEventHandler(timer_Elapsed); 

                // When the file was just written, both clients get the placeholder values; they
                // are still built, but OnStart exits before the timer can use them.
                _pop3 = new Pop3Client(_config.Pop3Username, _config.Pop3Password, _config.Pop3Server, _config.Pop3Port, _config.Pop3UseSsl);
                _unfuddle = new UnfuddleClient(_config.UnfuddleUsername, _config.UnfuddlePassword, _config.UnfuddleSubdomain, _config.UnfuddleProjectID, _config.UnfuddleUseSsl);
            }
        #endregion

        #region Event Handlers

            void timer_Elapsed(object sender, ElapsedEventArgs e)
            {
                // The timer otherwise fires again after every interval, so stopping it first keeps
                // a slow poll from overlapping the next one.
                _timer.Stop();

                try
                {
                    _pop3.Connect();
                    foreach (Pop3.Message message in _pop3.GetMessages())
                    {
                        // Each message becomes one ticket at the configured default priority, with
                        // its sender, subject and body passed in that order.
                        _unfuddle.AddTicket((TicketPriority)_config.UnfuddleDefaultTicketPriority, message.From, message.Subject, message.Body);
                    
                        // A message is deleted only after AddTicket has returned for it; if
                        // AddTicket throws, the loop ends and that message stays on the server.
                        if (_config.Pop3DeleteMessageAfterRead)
                            _pop3.DeleteMessage(message.ID);
                    }
                    // Reached only when every message was handled; an exception skips this call
                    // and goes straight to the finally block.
                    _pop3.Disconnect();
                }
                finally
                {
                    // Also after a poll that threw, so that polling goes on; not after a pause.
                    if (!_paused)
                        _timer.Start();
                }
            }

        #endregion

        #region Protected Methods

            protected override void OnStart(string[] args)
            {
                // With placeholder settings the process ends with the service's ExitCode instead
                // of polling, leaving the written file for the user to edit.
                if (_failedStartup)
                    Environment.Exit(this.ExitCode);

                _timer.Start();
            }

            protected override void OnStop()
            {
                _timer.Stop();
            }

            protected override void OnPause()
            {
                // A poll already running finishes normally and leaves the timer stopped.
                _paused = true;
                _timer.Stop();
                base.OnPause();
            }

            protected override void OnContinue()
            {
                _paused = false;
                // Starts a fresh interval, so the first poll after a continue comes one full
                // interval later.
                _timer.Start();
                base.OnContinue();
            }

        #endregion
    }

    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new Pop2TicketService()};
            // Constructing the service here means the settings are loaded, or the default file is
            // written, before the service starts; Run blocks until the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }

    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The service runs under the LocalSystem account and, with StartType set to Manual, is
            // not started at boot.
            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.DisplayName = "Pop2Ticket";
            serviceInstaller.StartType = ServiceStartMode.Manual;
            // Must equal the ServiceName set in InitializeComponent, or the installed entry would
            // not match the running service.
            serviceInstaller.ServiceName = "Pop2Ticket";

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }

    /// <summary>
    /// XmlSerializer writes each public read/write property as an element under a
    /// Pop2TicketSettings root and needs the implicit public parameterless constructor.
    /// </summary>
    [XmlRoot("Pop2TicketSettings")]
    public class Settings
    {
        #region Private members

            private int _interval;
            private string _pop3Username;
            private string _pop3Password;
            private string _pop3Server;
            private int _pop3Port;
            private bool _pop3UseSsl;
            private bool _pop3DeleteMessageAfterRead;

            private string _unfuddleUsername;
            private string _unfuddlePassword;
            private string _unfuddleSubdomain;
            private string _unfuddleProjectID;
            private bool _unfuddleUseSsl;
            private int _unfuddleDefaultTicketPriority;

        #endregion
        #region Constants

            private static readonly string CONFIG_FILENAME = "pop2ticket.config";

        #endregion
        #region Public properties

            public static FileInfo ConfigFile
            {
                // Joins the assembly directory and the file name with a backslash, e.g. C:\Svc and
                // pop2ticket.config give C:\Svc\pop2ticket.config.
                get { return new FileInfo(string.Format(@"{0}\{1}", ConfigDirectory.FullName, CONFIG_FILENAME)); }
            }

            public static DirectoryInfo ConfigDirectory
            {
                // Uses the location of the service assembly rather than the current directory,
                // which for a service need not be the install folder.
                get { return new FileInfo(Assembly.GetExecutingAssembly().Location).Directory; }
            }

            public int Interval
            {
                get { return _interval; }
                set { _interval = value; }
            }

            public string Pop3Username
            {
                get { return _pop3Username; }
                set { _pop3Username = value; }
            }

            public string Pop3Password
            {
                get { return _pop3Password; }
                set { _pop3Password = value; }
            }

            public string Pop3Server
            {
                get { return _pop3Server; }
                set { _pop3Server = value; }
            }

            public int Pop3Port
            {
                get { return _pop3Port; }
                set { _pop3Port = value; }
            }

            public bool Pop3UseSsl
            {
                get { return _pop3UseSsl; }
                set { _pop3UseSsl = value; }
            }

            public bool Pop3DeleteMessageAfterRead
            {
                get { return _pop3DeleteMessageAfterRead; }
                set { _pop3DeleteMessageAfterRead = value; }
            }

            public string UnfuddleUsername
            {
                get { return _unfuddleUsername; }
                set { _unfuddleUsername = value; }
            }

            public string UnfuddlePassword
            {
                get { return _unfuddlePassword; }
                set { _unfuddlePassword = value; }
            }

            public string UnfuddleSubdomain
            {
                get { return _unfuddleSubdomain; }
                set { _unfuddleSubdomain = value; }
            }

            public string UnfuddleProjectID
            {
                get { return _unfuddleProjectID; }
                set { _unfuddleProjectID = value; }
            }

            public bool UnfuddleUseSsl
            {
                get { return _unfuddleUseSsl; }
                set { _unfuddleUseSsl = value; }
            }

            public int UnfuddleDefaultTicketPriority
            {
                get { return _unfuddleDefaultTicketPriority; }
                set { _unfuddleDefaultTicketPriority = value; }
            }

        #endregion
        #region Public Methods

            public void Save()
            {
                XmlSerializer xml = new XmlSerializer(typeof(Settings));              
                TextWriter writer = null;
                try
                {
                    // Overwrites any existing file, because append is false, and writes UTF-8
                    // text.
                    writer = new StreamWriter(ConfigFile.FullName, false, Encoding.UTF8);
                    xml.Serialize(writer, this);

                    writer.Flush();
                    writer.Close();
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // Closes the writer when serialization threw before the Close call inside the
                    // try block.
                    if (writer != null)
                        writer.Close();
                }
            }

            /// <summary>
            /// Elements absent from the file leave their properties at default values (0, false or
            /// null), since deserialization starts from a new Settings.
            /// </summary>
            public static Settings Load()
            {
                Settings config = null;

                try
                {
                    if (Exists())
                    {

                        XmlSerializer xml = new XmlSerializer(typeof(Settings));
                        TextReader reader = null;

                        try
                        {
                            // Reads the file as UTF-8, matching the encoding Save writes.
                            reader = new StreamReader(ConfigFile.FullName, Encoding.UTF8);

                            // The as cast yields null for a root marked xsi:nil, which the
                            // constructor treats the same as a missing file.
                            config = xml.Deserialize(reader) as Settings;

                            reader.Close();
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        finally
                        {
                            if (reader != null)
                                reader.Close();
                        }
   
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                return config;
            }

            public static bool Exists()
            {
                // Builds a new FileInfo on each call, so the result reflects the file as it is at
                // that moment.
                return ConfigFile.Exists;
            }
            
        #endregion
    }
}
