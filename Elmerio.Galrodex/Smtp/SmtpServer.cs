/*
 * Listens on TCP port 25 on all IPv4 addresses and starts an SmtpClientProcessor for each accepted
 * socket. It passes itself along, so sessions can read Domain, the filter lists and SpoolService.
 * Start binds and listens, then runs the accept loop on the thread pool and returns at once. Stop
 * clears isListening and closes the socket, which unblocks Accept and ends the loop. Sessions are
 * not tracked, so stopping ends accepting but leaves open sessions running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Elmerio.Galrodex.Smtp.Interfaces;

namespace Elmerio.Galrodex.Smtp
{
    public sealed class SmtpServer : IDisposable
    {
        #region Statics

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region Fields

        private Socket server;
        /// <summary>
        /// Read by the accept loop on a thread-pool thread; written by Stop and by that loop.
        /// </summary>
        private bool isListening;

        #endregion

        #region Properties

        public string Domain { get; private set; }

        /// <summary>
        /// MEF sender filters. All of them should be satisfied
        /// </summary>
        [ImportMany(typeof(ISenderFilter))]
        public List<ISenderFilter> SenderFilters { get; set; }

        /// <summary>
        /// MEF recipient filters. All of them should be satisfied
        /// </summary>
        [ImportMany(typeof(IRecipientFilter))]
        public List<IRecipientFilter> RecipientFilters { get; set; }

        /// <summary>
        /// Called by every session after DATA, possibly from several threads at once.
        /// </summary>
        public ISpoolService SpoolService { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// The filter lists are not set here; sessions enumerate them on MAIL and RCPT, so they are
        /// filled beforehand, for example by MEF composition.
        /// </summary>
        public SmtpServer(string domain, ISpoolService spoolService)
        {
            Domain = domain;
            SpoolService = spoolService;

            if (logger.IsTraceEnabled)
                logger.Trace("SMTP Server Configured. Domain = '{0}'", domain);
        }
        #endregion

        #region Methods

        public void Start()
        {
            logger.Trace("Starting SMTP Server");

            server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            logger.Trace("Socket created");

            IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Any, 25);
            server.Bind(serverEndPoint);
            logger.Trace("Socket bound");

            server.Listen(0);
            logger.Trace("Socket is listening");
            isListening = true;

            logger.Info("SMTP Server now listening on port 25");

            Task.Run(() => AcceptClients());
        }

        public void Stop()
        {
            // A listening socket has no connection to end: it is closed, which ends the accept loop.
            isListening = false;
            server.Close();
        }

        private void AcceptClients()
        {
            Socket client = null;
            while (isListening)
            {
                try
                {
                    // Blocks until a client connects, and throws once Stop has closed the socket.
                    client = server.Accept();

                    logger.Debug("Client '{0}' accepted:", client.RemoteEndPoint);

                    var client_processor = new SmtpClientProcessor(client, this);
                    // Returns at the session's first await, so the loop goes straight back to
                    // Accept.
                    client_processor.ProcessAsync();
                }
                catch (ObjectDisposedException)
                {
                    // The socket was closed; accepting again would fail the same way for ever.
                    isListening = false;
                }
                catch (Exception e)
                {
                    // Other failures are logged and the loop re-checks isListening; because Stop
                    // clears it before closing, the loop ends here too after Stop.
                    logger.Error("Failed to accept client connection: {0}", e.Message);
                }
            }
            // Also reached after Stop has already closed the socket; closing it again has no
            // further effect.
            server.Close();
            logger.Info("STMP Server stopped");
        }
        #endregion

        public void Dispose()
        {
            // The null check allows Dispose before Start.
            server?.Dispose();
        }
    }
}
