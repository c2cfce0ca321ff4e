/*
 * Entry point and host for the service. It composes MEF parts from the working directory, opens
 * the database and configuration, and can pause delivery from a command-line flag. It then starts
 * the SMTP and web servers on background tasks, and starts the monitor as well when the modem
 * connects. The command-line interface runs on the main thread. When it returns, the database is
 * backed up and closed. Impersonation of a configured user happens only after the SMTP server has
 * started without fault.
 */
using Elmerio.Galrodex.Interfaces;
using Elmerio.Galrodex.Model.Configuration;
using Elmerio.Galrodex.Smtp;
using Elmerio.Galrodex.Sms;
using CommandLine;
using NLog;
using NLog.Config;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Elmerio.Galrodex
{
    class Program
    {
        /// <summary>
        /// Keeps the context returned by Impersonate referenced for the lifetime of the program.
        /// </summary>
        private WindowsImpersonationContext impersonatedUser;
        private const string GALRODEX_DATABASE_PATH = "galrodex.db";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private SmtpServer smtpServer;        
        private Web.WebServer webServer;
        private Monitor monitor;
        private ModemClient modemClient;
        private ConfigurationManager configuration;
        private CompositionContainer container;
        private CommandLineInterface commandLineInterface;

        /// <summary>
        /// Exported through MEF as Model.IDatabase. It is set after ComposeParts, but the later
        /// SatisfyImportsOnce calls run after InitializeDatabase, so imports composed there see the
        /// database.
        /// </summary>
        [Export(typeof(Model.IDatabase))]
        public GalrodexDatabase Database { get; private set; }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        static void Main(string[] args)
        {
            // Registered before construction, so a failure anywhere in the constructor is logged
            // and the process exits with code 1.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            new Program(args);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            logger.Error(exception.ToString());
            if (exception.StackTrace != null)
            {
                logger.Fatal(exception.StackTrace);
            }

            if (exception.InnerException != null)
            {
                logger.Fatal(exception.InnerException.ToString());
            }

            Environment.Exit(1);
        }
        
        public Program(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.White;
            // "./" is the current working directory, so the parts found depend on where the
            // program is launched. With DisableSilentRejection, composition problems throw instead
            // of silently dropping parts.
            var catalog = new DirectoryCatalog("./");
            container = new CompositionContainer(catalog, CompositionOptions.DisableSilentRejection);
            container.ComposeParts(this);

            LogVersionInformation(catalog);      
            InitializeDatabase();
            this.configuration = new ConfigurationManager(this.Database);

            var commandLineOptions = new CommandLineOptions();
            // If parsing fails, commandLineOptions stays a default instance, and the success check
            // keeps DisableDelivery from being acted on.
            var success = Parser.Default.ParseArguments<CommandLineOptions>(args).WithParsed(o => commandLineOptions = o).Tag == ParserResultType.Parsed;         
            if (success && commandLineOptions.DisableDelivery)
            {                                                
                logger.Warn("Disabling EMail and SMS delivery!!!");
                configuration.Current.PauseDelivery = true;
                configuration.SaveCurrent();
            }

            // If the SMTP start faults, the error is logged and impersonation is skipped.
            Task
                .Run(() => this.InitializeSmtpServer())
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        logger.Error("SMTP Server error: {0}", t.Exception.ToString());
                    }
                    else
                    {
                        this.ImpersonateUserIfConfigured();
                    }
                });

            Task
                .Run(() => InitializeWebServer())
                .ContinueWith(LogTaskError, TaskContinuationOptions.OnlyOnFaulted);

            // The monitor is built with modemClient, so it is started only when the modem client
            // connected.
            if(InitializeModemClient())
            {
                Task.Run(() => InitializeMonitor())
                    .ContinueWith(LogTaskError, TaskContinuationOptions.OnlyOnFaulted);
            }

            // Run blocks the main thread. Backup, close and log shutdown happen only after it
            // returns.
            InitializeCommandLineInterface();
            BackupAndCloseDatabase();
            // Setting the NLog configuration to null releases the configured targets before the
            // process ends.
            LogManager.Configuration = null;                
        }

        private void ImpersonateUserIfConfigured()
        {
            var settings = Properties.Settings.Default;
            if(!String.IsNullOrWhiteSpace(settings.ImpersonateUser))
            {
                // An empty or whitespace-only setting skips impersonation entirely.
                var windowsIdentity = new WindowsIdentity(settings.ImpersonateUser);
                this.impersonatedUser = windowsIdentity.Impersonate();
                logger.Trace("Impersonation complete");          
            }            
        }

        private void BackupAndCloseDatabase()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("Backing up database and closing the application");
            }

            // A fixed date format keeps '/' out of the file name; a second exit on the same day
            // reuses the same name.
            this.Database.Backup(string.Format("galrodex.db.{0}.backup", DateTime.Now.ToString("yyyyMMdd")));
            this.Database.Close();
        }

        private void LogVersionInformation(DirectoryCatalog catalog)
        {
            if (logger.IsInfoEnabled)
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                logger.Info("Galrodex v{0}", version);
                // container.Catalog is the same catalog that is iterated below, so the count
                // matches the listed types.
                logger.Info("Composed parts: {0}", container.Catalog.Parts.Count());
                foreach (var component in catalog.Parts)
                {
                    logger.Info("Type: {0}", component);
                }
            }
        }

        private void LogTaskError(Task t)
        {
            if (logger.IsFatalEnabled)
            {
                // This is attached only with OnlyOnFaulted, so t.Exception is set whenever it
                // runs.
                logger.Fatal(t.Exception.ToString());
            }
        }

        private void InitializeDatabase()
        {
            this.Database = new GalrodexDatabase(GALRODEX_DATABASE_PATH);
        }

        private bool InitializeModemClient()
        {
            try
            {
                if (logger.IsTraceEnabled)
                {
                    logger.Trace("Initializing the modem client");
                }

                var configurationEntry = this.configuration.Current;
                // The port string is checked with File.Exists. If that is false, the method
                // returns false and the monitor is never started.
                if (!File.Exists(configurationEntry.ModemSerialPort))
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("Modem not initialized, file does not exist: '{0}'", configurationEntry.ModemSerialPort);
                    }
                    return false;
                }
                
                // The serial port is opened with fixed framing of 8 data bits, no parity and one
                // stop bit, at the configured baud rate.
                this.modemClient = new ModemClient(configuration.Current.ModemSerialPort, configuration.Current.ModemBaudRate, Parity.None, 8, StopBits.One);
                // A failure to open the port or to connect is caught below and turned into a false
                // return.
                this.modemClient.Connect(configuration.Current.SimPin);

                return true;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Failed to initialize the modem client: {0}", e.Message);
                }

                return false;
            }
        }

        private void InitializeSmtpServer()
        {
            if (logger.IsTraceEnabled)
            {
                logger.Trace("Starting SMTP server");
            }
            // The spool service is given the same database, so incoming mail is stored alongside
            // the rest of the data.
            var spoolService = new Smtp.DatabaseSpoolService(this.Database);
            smtpServer = new SmtpServer(this.configuration.Current.Domain, spoolService);
            // The server's MEF imports are filled from the container before Start.
            container.SatisfyImportsOnce(this.smtpServer);
            smtpServer.Start();

            if (logger.IsTraceEnabled)
            {
                logger.Trace("SMTP server started");
            }
        }

        private void InitializeWebServer()
        {
            if (logger.IsTraceEnabled)
            {
                logger.Trace("Starting web server");
            }
            this.webServer = new Web.WebServer();
            container.SatisfyImportsOnce(this.webServer);
            this.webServer.Start();

            if (logger.IsTraceEnabled)
            {
                logger.Trace("Web server started");
            }
        }

        /// <summary>
        /// Because this is async void, the Task.Run task completes at the first incomplete await.
        /// This try/catch is therefore what logs failures from the monitor's Start.
        /// </summary>
        private async void InitializeMonitor()
        {
            try
            {
                if (logger.IsTraceEnabled)
                {
                    logger.Trace("Starting the monitor");
                }
                this.monitor = new Monitor(Database, modemClient, configuration);
                container.SatisfyImportsOnce(this.monitor);
                await this.monitor.Start();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Unhandled exception in the monitor: {0}", e.ToString());
                }                
            }
        }

        private void InitializeCommandLineInterface()
        {
            // The interface runs against the same database instance that is backed up and closed
            // afterwards.
            this.commandLineInterface = new CommandLineInterface(Database);
            commandLineInterface.Run();
        }
    }
}
