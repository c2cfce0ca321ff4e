/*
 * Runs one SMTP session over an accepted socket: ProcessAsync sends the greeting, reads lines and
 * hands each non-empty one to ProcessCommand, which dispatches on the lower-cased verb. The
 * handlers share sessionState and currentMessage and enforce the order HELO/EHLO, MAIL, one or
 * more RCPT, then DATA; commands out of order get a 503. DATA reads the body up to a lone '.',
 * parses it with MailParser and passes the message to the server's spool service. It then starts a
 * fresh message that keeps the HELO details. Replies go through WriteLine and reads through
 * ReadLine, which turns read failures into end of session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Elmerio.Galrodex.Smtp.Exceptions;

namespace Elmerio.Galrodex.Smtp
{
    public class SmtpClientProcessor
    {
        #region Statics

        private const string END_OF_LINE = "\r\n";
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Needs an angle-bracketed form with at least one character on either side of '@'. The
        /// match is greedy, so it runs from the first '&lt;' to the last '&gt;', and an empty
        /// '&lt;&gt;' path does not match.
        /// </summary>
        private static readonly Regex EMAIL_ADDRESS_REGEX = new Regex("<.+@.+>", RegexOptions.IgnoreCase);

        #endregion

        #region Fields

        private Socket client;
        private NetworkStream networkStream;
        private StreamReader streamReader;
        /// <summary>
        /// Where the session is in the command order; each handler checks it before acting and
        /// advances it on success.
        /// </summary>
        private SmtpSessionState sessionState;
        /// <summary>
        /// Message under construction, filled by HELO, MAIL, RCPT and DATA and replaced after DATA
        /// or RSET.
        /// </summary>
        private SmtpMessage currentMessage;
        private SmtpServer server;

        #endregion

        #region Constructors

        public SmtpClientProcessor(Socket client, SmtpServer server)
        {
            this.client = client;
            networkStream = new NetworkStream(client);
            streamReader = new StreamReader(networkStream);
            this.server = server;

            InitializeSession();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Sets the pre-HELO state with an empty message; called only from the constructor.
        /// </summary>
        private void InitializeSession()
        {
            sessionState = SmtpSessionState.Connected;
            currentMessage = new SmtpMessage();
        }

        /// <summary>
        /// Returns to the caller at its first await, so the accept loop is not held up by this
        /// session. The read loop ends when ReadLine yields null, either at end of stream or after
        /// any read error.
        /// </summary>
        public async void ProcessAsync()
        {
            await Task.Run(() =>
            {
                // Inside the task, so a client that is already gone ends only its own session.
                WriteLine(SmtpResponseMessage.WELCOME, server.Domain);
                string receivedLine;

                while ((receivedLine = ReadLine()) != null)
                {
                    // Blank lines are skipped without any reply.
                    if (receivedLine != string.Empty)
                        ProcessCommand(receivedLine);
                }
                logger.Info("Client disconnected");
                client.Close();
            }).ContinueWith(t =>
            {
                // Exception handler
                if (t.IsFaulted && logger.IsErrorEnabled)
                {
                    foreach (var exception in t.Exception.InnerExceptions)
                    {
                        logger.Error("{0}: {1}", exception, exception.InnerException != null ? exception.InnerException.ToString() : "(no inner exception)");
                    }
                }

                // Runs however the task ended, so reader, stream and socket are released after a
                // normal end and after an exception alike.
                CleanUp();
            });
        }

        /// <summary>
        /// Releases the three objects opened in the constructor; called only from ProcessAsync's
        /// continuation.
        /// </summary>
        private void CleanUp()
        {
            streamReader.Dispose();
            networkStream.Dispose();
            client.Dispose();
        }

        private void ProcessCommand(string command)
        {
            logger.Trace("Command received from client '{0}': {1}", client.RemoteEndPoint, command);
            string[] parts = command.ToLower().Split(' ');
            switch (parts[0].Replace(END_OF_LINE, ""))
            {
                case "helo":
                case "ehlo":
                    HandleHeloCommand(parts);
                    return;
                case "mail":
                    HandleMailCommand(parts);
                    return;
                case "rcpt":
                    HandleRcptCommand(parts);
                    return;
                case "data":
                    HandleDataCommand();
                    return;
                case "rset":
                    HandleRsetCommand();
                    return;
                case "noop":
                    HandleNoopCommand();
                    return;
                case "quit":
                    HandleQuitCommand();
                    return;
            }

            // Reached only when no case returned, so an unknown verb gets 500.
            WriteLine(SmtpResponseMessage.COMMAND_SYNTAX_ERROR);
        }

        private void HandleHeloCommand(string[] parts)
        {
            // HELO/EHLO is accepted only in Connected, and no handler ever returns to that state,
            // so a second greeting always gets 503.
            if (sessionState != SmtpSessionState.Connected)
            {
                WriteLine(SmtpResponseMessage.INVALID_COMMAND_ORDER);
                return;
            }
            // Exactly one argument: 'helo mx.example' passes, while 'helo' gets 501, and so does
            // 'helo  mx.example', whose two spaces give an empty third part.
            if (parts.Length != 2)
            {
                WriteLine(SmtpResponseMessage.COMMAND_PARAMETERS_SYNTAX_ERROR);
                return;
            }

            // The peer's IP and announced name are recorded once and carried into every later
            // message of the session.
            currentMessage.ServerAddress = ((IPEndPoint)client.RemoteEndPoint).Address;
            currentMessage.ServerDomain = parts[1];
            sessionState = SmtpSessionState.HeloCommandReceived;

            WriteLine(SmtpResponseMessage.HELO, server.Domain);
        }

        private void HandleMailCommand(string[] parts)
        {
            string senderAddress = null;

            // Also accepted in DataCommandReceived, the state left when DATA returns before
            // spooling because header extraction failed.
            if (sessionState != SmtpSessionState.HeloCommandReceived && sessionState != SmtpSessionState.DataCommandReceived)
            {
                WriteLine(SmtpResponseMessage.INVALID_COMMAND_ORDER);
                return;
            }
            if (parts.Length < 2 || !TryExtractEMailAddress(String.Join("", parts), out senderAddress))
            {
                WriteLine(SmtpResponseMessage.COMMAND_PARAMETERS_SYNTAX_ERROR);
                return;
            }
            // All stops at the first rejecting filter, so the highest Priority filter is asked
            // first and lower ones are skipped after a rejection. With no filters, every sender is
            // accepted.
            if (server.SenderFilters.OrderByDescending(f => f.Priority).All(f => f.SenderAccepted(senderAddress)) == false)
            {
                WriteLine(SmtpResponseMessage.SENDER_ADDRESS_REJECTED);
                return;
            }

            currentMessage.SenderAddress = new MailAddress(senderAddress);
            // The state moves on, so a second MAIL before DATA gets 503.
            sessionState = SmtpSessionState.MailCommandReceived;

            WriteLine(SmtpResponseMessage.OK);
        }

        private void HandleRcptCommand(string[] parts)
        {
            string recipientAddress = null;

            // RCPT needs a prior MAIL and may repeat, each accepted address being added to the
            // list.
            if (sessionState != SmtpSessionState.MailCommandReceived && sessionState != SmtpSessionState.RcptCommandReceived)
            {
                WriteLine(SmtpResponseMessage.INVALID_COMMAND_ORDER);
                return;
            }
            if (parts.Length < 2 || !TryExtractEMailAddress(String.Join("", parts), out recipientAddress))
            {
                WriteLine(SmtpResponseMessage.COMMAND_PARAMETERS_SYNTAX_ERROR);
                return;
            }
            // Same ordering and short-circuit as the sender filters; a rejected recipient leaves
            // the state and earlier recipients untouched.
            if (server.RecipientFilters.OrderByDescending(f => f.Priority).All(f => f.RecipientAccepted(recipientAddress)) == false)
            {
                WriteLine(SmtpResponseMessage.RECIPIENT_ADDRESS_REJECTED);
                return;
            }

            currentMessage.RecipientAddresses.Add(new MailAddress(recipientAddress));
            sessionState = SmtpSessionState.RcptCommandReceived;
            WriteLine(SmtpResponseMessage.OK);
        }

        private void HandleDataCommand()
        {

            // DATA needs at least one accepted recipient.
            if (sessionState != SmtpSessionState.RcptCommandReceived)
            {
                WriteLine(SmtpResponseMessage.INVALID_COMMAND_ORDER);
                return;
            }

            WriteLine(SmtpResponseMessage.START_MAIL_INPUT);
            sessionState = SmtpSessionState.DataCommandReceived;

            StringBuilder dataStringBuilder = new StringBuilder();
            string dataLine;

            // Lines are collected up to one that is exactly '.'. AppendLine ends each with
            // Environment.NewLine rather than CRLF.
            while ((dataLine = ReadLine()) != null && dataLine != ".")
            {
                dataStringBuilder.AppendLine(dataLine);
            }

            // The client went away mid-body: nothing is spooled, no reply is sent and the state
            // stays DataCommandReceived.
            if (dataLine == null)
                return;

            string data = dataStringBuilder.ToString();
            currentMessage.Headers = MailParser.GetHeaders(data).Select(i => new KeyValuePair<string, string>(i.Item1, i.Item2)).ToList();
            if (currentMessage.Headers == null)
            {
                WriteLine(SmtpResponseMessage.SERVER_ERROR, "Failed to extract the headers");
                logger.Error("Failed to extract the headers from the mail");
                return;
            }
            // Header names are compared case-insensitively; without a Subject header the default
            // pair gives a null Subject.
            currentMessage.Subject = currentMessage.Headers.FirstOrDefault(h => h.Key.ToLower() == "subject").Value;
            currentMessage.Body = MailParser.GetBody(data);

            logger.Trace("Data received from client '{0}': {1}", client.RemoteEndPoint, currentMessage.Body);
            logger.Debug("Mail received from client '{0}' with subject: {1}", client.RemoteEndPoint, currentMessage.Subject);
            try
            {
                // The spool service is shared by all sessions of the server, so it may be called
                // from several threads at once.
                server.SpoolService.Spool(currentMessage);
                logger.Trace("Message from client '{0}' spooled", client.RemoteEndPoint);
                WriteLine(SmtpResponseMessage.OK);
            }
            catch (SpoolException spoolException)
            {
                // Both failure paths answer 554, with the exception's text placed in
                // SERVER_ERROR's placeholder.
                WriteLine(SmtpResponseMessage.SERVER_ERROR, spoolException.Message);
                logger.Error("Spool exception {0}: {1}", spoolException.Message, spoolException.InnerException != null ? spoolException.InnerException.Message : "");
            }
            catch (Exception e)
            {
                WriteLine(SmtpResponseMessage.SERVER_ERROR, e.Message);
                logger.Error("Unexpected exception while trying to spool the message: {0}", e.Message);
            }
            finally
            {
                // Runs whether spooling succeeded or failed, so the next MAIL can start a new
                // message on the same connection without a new HELO.
                sessionState = SmtpSessionState.HeloCommandReceived;
                currentMessage = new SmtpMessage()
                {
                    ServerAddress = currentMessage.ServerAddress,
                    ServerDomain = currentMessage.ServerDomain
                };
            }
        }

        private void HandleQuitCommand()
        {
            WriteLine(SmtpResponseMessage.GOODBYE);
            // Reads from the closed socket fail, and ReadLine turns that into null, ending the
            // loop in ProcessAsync.
            client.Close();
        }

        private void HandleRsetCommand()
        {
            // RSET before HELO gets 503.
            if (sessionState == SmtpSessionState.Connected)
            {
                WriteLine(SmtpResponseMessage.INVALID_COMMAND_ORDER);
                return;
            }

            // The mail transaction is reset as after DATA; the HELO stays.
            sessionState = SmtpSessionState.HeloCommandReceived;
            currentMessage = new SmtpMessage { ServerAddress = currentMessage.ServerAddress, ServerDomain = currentMessage.ServerDomain };
            WriteLine(SmtpResponseMessage.OK);
        }

        private void HandleNoopCommand()
        {
            WriteLine(SmtpResponseMessage.OK);
        }

        private string ReadLine()
        {
            try
            {
                // Returns the line without its CR/LF, or null at end of stream.
                return streamReader.ReadLine();
            }
            catch (Exception e)
            {
                // Any failure, such as a reset or closed connection, is logged at trace level and
                // treated as end of stream.
                if (logger.IsTraceEnabled)
                    logger.Trace(e.Message);

                return null;
            }
        }

        private void WriteLine(string line, params object[] args)
        {
            // Example: WELCOME with domain 'mx.example' becomes '220 mx.example GALRODEX
            // SMTP\r\n'. Replies without a placeholder ignore extra arguments, as HELO does with
            // the domain.
            line = string.Format(line, args) + END_OF_LINE;
            // ASCII encoding replaces any non-ASCII character, such as one in an exception
            // message, with '?'.
            byte[] data = Encoding.ASCII.GetBytes(line);

            client.Send(data);
            logger.Trace("Response sent to client '{0}': {1}", client.RemoteEndPoint, line);
        }

        private bool TryExtractEMailAddress(string input, out string eMailAddress)
        {
            var match = EMAIL_ADDRESS_REGEX.Match(input);

            if (!match.Success)
            {
                eMailAddress = null;
                return false;
            }

            eMailAddress = match.Value.Substring(1, match.Value.Length - 2);
            try
            {
                // Constructed only to validate; MailAddress throws FormatException on a form it
                // rejects.
                new MailAddress(eMailAddress);
            }
            catch (FormatException)
            {
                // Not an address that MailAddress takes: answered as a bad argument.
                eMailAddress = null;
                return false;
            }
            return true;
        }
        #endregion
    }
}
