/*
 * Drives a modem over a serial port with text AT commands. It checks the SIM and enters its PIN,
 * sets text mode, sends messages, lists and deletes stored messages, and reads the signal
 * strength. Every exchange goes through SendAndReceive, which writes the command on a separate
 * thread and collects reply lines until one read times out. It drops echoed command lines and
 * lines starting with "^", then passes the joined text to a per-command callback that parses it or
 * throws. Connect must come first, because it opens the port that all other calls use.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace Elmerio.Galrodex.Sms
{
	public class ModemClient : IDisposable
	{
		private const double UDHL_LENGTH = 6;
		private const double MAX_SMS_LENGTH = 160;
		/// <summary>
		/// Captures the status after "+CPIN: " or "+CME ERROR: ", up to three words joined by
		/// spaces or dashes. "+CPIN: SIM PIN" gives "SIM PIN", and "+CME ERROR: SIM not inserted"
		/// gives "SIM not inserted", which SetSimPin then treats as a SIM failure.
		/// </summary>
		private const string PIN_RESPONSE_REGEX = @"(\+CPIN:|\+CME ERROR:)\ (?<response>\w*-* *\w* *\w*)";
		/// <summary>
		/// Matches either a numeric reference after "+CMGS: " or a numeric code after "+CMS ERROR:
		/// ". Only the first match in the reply is used, so at most one of the two groups succeeds.
		/// </summary>
		private const string SEND_SMS_RESPONSE_REGEX = @"(\+CMGS:\ (?<messageId>\d+))|\+CMS\ ERROR:\ (?<errorCode>\d+)";
		/// <summary>
		/// The text is taken from the line after the header, and the date stops before the "+" or "-"
		/// time zone suffix.
		/// </summary>
		private const string GET_SMS_RESPONSE_REGEX = @"\+CMGL:\ (?<messageId>\d+),\""(?<messageBox>.*?)\"",\""(?<phoneNumber>.*?)\"",(?<alpha>.*?),\""(?<messageDate>.*?)[+-].*\n(?<messageText>.*)";
		/// <summary>
		/// Captures the rssi of "rssi,ber", e.g. 23 of "23,99".
		/// </summary>
		private const string GET_SIGNAL_STRENGTH_RESPONSE_REGEX = @"\+CSQ:\s*(?<value>\d*),\d*";

		/// <summary>
		/// Static so that the static ExecuteWithTimeout can log too; all instances share it.
		/// </summary>
		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Opened by Connect, closed by Disconnect and disposed by Dispose. SendAndReceive resets
		/// its ReadTimeout for each command.
		/// </summary>
		private SerialPort port;

		public ModemClient(string portName, int baudRate = 115200, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
		{
			// Creating the port does not open it; nothing is sent until Connect.
			this.port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);

			if (logger.IsTraceEnabled)
				logger.Trace("Modem Client Configured with: Port={0}, Baudrate={1}", portName, baudRate);
		}

		/// <summary>
		/// Opens the port, settles the SIM state and then sets text mode. If either step throws,
		/// the port is left open. The PIN is sent only when the SIM reports "SIM PIN".
		/// </summary>
		public void Connect(string simPin = "")
		{
			if (logger.IsTraceEnabled)
				logger.Trace("Trying to open the serial port");

			this.port.Open();

			if (logger.IsTraceEnabled)
				logger.Trace("Serial port to modem opened");

			this.SetSimPin(simPin);
			this.EnableTextMode();
		}

		/// <summary>
		/// Runs three exchanges in order: parameters, recipient number, then body. It returns the
		/// message reference from "+CMGS:", which the body callback writes into messageId before
		/// SendAndReceive returns.
		/// </summary>
		public int SendSms(string phoneNumber, string message, SmsOptions smsOptions, ValidityScheme validityScheme = ValidityScheme.Days, byte validityValue = 1, DataCodingScheme dataCodingScheme = DataCodingScheme.Unicode)
		{
			var messageId = 0;

			// Text mode is set again before every send, so sending does not depend on the mode
			// left by earlier commands.
			this.EnableTextMode();

			var setTextParametersCommand = ATCommandFactory.CreateSetTextModeParametersCommand(smsOptions, validityScheme, validityValue, dataCodingScheme, 0);

			this.SendAndReceive(setTextParametersCommand, (response) =>
			{
				if (!response.Contains("OK"))
				{
					logger.Error("Error Received '{0}' from the modem in response to '{1}'", response, setTextParametersCommand);
					throw new Exceptions.GenericModemException("Failed to set the text mode parameters");
				}
			}, 2000);


			var sendMessageCommand = ATCommandFactory.CreateSendMessageCommand(phoneNumber);
			// The reply is rejected only if it contains "ERROR"; any other reply, including none
			// at all, lets the body be sent.
			this.SendAndReceive(sendMessageCommand, (response) =>
			{
				if (response.Contains("ERROR"))
				{
					logger.Error("Error Received '{0}' from the modem in response to '{1}'", response, sendMessageCommand);
					throw new Exceptions.InvalidPhoneNumberException("The modem did not accept the specified phone number");
				}
			});


            var sendMessageBodyCommand = ATCommandFactory.CreateSendMessageBodyCommand(message, dataCodingScheme);

            // Each read waits up to 5000 ms here. Because reading ends only on a timeout, this
            // exchange lasts at least 5 s after the last line, inside the 10000 ms cap.
            this.SendAndReceive(sendMessageBodyCommand, (response) =>
			{
				var regex = new Regex(SEND_SMS_RESPONSE_REGEX);
				var match = regex.Match(response);

				// The error code is checked first. "+CMS ERROR: 500" throws with code 500, and
				// "+CMGS: 12" passes both checks, leaving messageId at 12.
				if (match.Groups["errorCode"].Success)
				{
					logger.Error("Error Received '{0}' from the modem in response to '{1}'", response, sendMessageBodyCommand);
					throw new Exceptions.GenericModemException(string.Format("Failed to send the sms, error code: {0}", match.Groups["errorCode"].Value));
				}
				else if (!match.Groups["messageId"].Success)
				{
					logger.Error("Error Received '{0}' from the modem in response to '{1}'", response, sendMessageBodyCommand);
					throw new Exceptions.GenericModemException("Failed to send the sms but the modem did not return a proper error code");
				}
				else if (!int.TryParse(match.Groups["messageId"].Value, out messageId))
				{
					logger.Error("Error Received '{0}' from the modem in response to '{1}'", response, sendMessageBodyCommand);
					throw new Exceptions.GenericModemException("Failed to send the sms to the modem, the returned messageId was invalid");
				}
			}, 5000);

			return messageId;
		}

        /// <summary>
        /// Reads every stored message. A match whose index or date fails to parse is logged and
        /// skipped, so one bad entry does not fail the whole list.
        /// </summary>
        public List<Message> ListMessages()
		{
			var messages = new List<Message>();

			var listMessagesCommand = ATCommandFactory.CreateListMessagesCommand("ALL");

			this.SendAndReceive(listMessagesCommand, (response) =>
			{
				var responseRegex = new Regex(GET_SMS_RESPONSE_REGEX);
				var matches = responseRegex.Matches(response);

				foreach(Match match in matches)
				{
					try
					{
						// The date keeps only the part before the "+" or "-" zone suffix, parsed
						// as two-digit year/month/day,hour:minute:second. The zone offset is
						// dropped, and the result's Kind is Unspecified.
						var message = new Message
						{
							Id = long.Parse(match.Groups["messageId"].Value),
							Box = match.Groups["messageBox"].Value,
							PhoneNumber = match.Groups["phoneNumber"].Value,
							Date = DateTime.ParseExact(match.Groups["messageDate"].Value, "yy/MM/dd,HH:mm:ss", CultureInfo.InvariantCulture),
							Text = match.Groups["messageText"].Value
						};

						messages.Add(message);
					}
					catch (Exception e)
					{
						if (logger.IsErrorEnabled)
							logger.Error("Failed to decode message: {0}", e.Message);
					}
				}
			});

			return messages;
		}

		/// <summary>
		/// Takes a storage index such as Message.Id from ListMessages. Only a reply containing OK
		/// counts as success.
		/// </summary>
		public void DeleteMessage(long index)
		{
			var deleteMessageCommand = ATCommandFactory.CreateDeleteMessageCommmand(index);

			this.SendAndReceive(deleteMessageCommand, (response) =>
			{
				if(!response.Contains("OK"))
				{
					throw new Exceptions.GenericModemException(string.Format("Failed to delete sms message '{0}': '{1}'", index, response));
				}
			});
		}

		/// <summary>
		/// Only closes the port; the port can be opened again by Connect, whereas Dispose releases
		/// it.
		/// </summary>
		public void Disconnect()
		{
			this.port.Close();
		}

		/// <summary>
		/// Returns false, without throwing, when no line is exactly OK. It throws only when the
		/// port is not open.
		/// </summary>
		private bool TrySetSimPin(string simPin)
		{
			if (!this.port.IsOpen)
				throw new InvalidOperationException("Cannot set the pin before the port has been opened");

			var result = false;

			var responseProcessor = new Action<string>((response) =>
			{
				// One line must be exactly OK; status lines such as "+CPIN: READY" may follow it.
				if (Regex.IsMatch(response, "^OK\r?$", RegexOptions.Multiline))
					result = true;
				else
					logger.Warn("Failed to set the sim pin");
			});

			this.SendAndReceive(ATCommandFactory.CreateSetPinCommand(simPin), responseProcessor);

			return result;
		}

		private void SendAndReceive(string command, Action<string> responseProcessor, int readTimeout = 2000)
		{
			// ReadTimeout limits each single ReadLine. Since only a timeout ends the read loop,
			// every exchange lasts at least this long after the final line.
			this.port.ReadTimeout = readTimeout;

			var responseBuilder = new StringBuilder();
			// Shared with the reader thread through the closure; it is set only when the overall
			// wait fails.
			var stopReading = false;

			if (logger.IsTraceEnabled)
			    logger.Trace("Writing command to modem: {0}", command.StartsWith("AT+CPIN=") ? "AT+CPIN=\"****\"" : command);

            var targetMethod = new Action(() =>
			{
				// ASCII turns non-ASCII characters into '?', which is why Unicode bodies are
				// already hex text by this point.
				var commandBytes = Encoding.ASCII.GetBytes(command);
				port.Write(commandBytes, 0, commandBytes.Length);

				// Only a read timeout ends the loop normally. Any other exception leaves the
				// delegate, and ExecuteWithTimeout then returns false.
				try
				{
					while (!stopReading)
					{
						// ReadLine waits for the port's newline, and Trim removes the carriage
						// return and surrounding spaces.
						var receivedData = port.ReadLine().Trim();

						// Drops any line containing the trimmed command, such as the echoed
						// "AT+CMGF=1". A reply line that happens to contain the command text is
						// dropped too.
						if (receivedData.Contains(command.Trim())) //Skip command echo
							continue;

					    if (receivedData.StartsWith("^")) //Skip biquity status
                            continue;

                        responseBuilder.AppendLine(receivedData);
					}
				}
				catch (TimeoutException)
				{
					//Read Timeout, we finished reading the response, do nothing here
				}
			});

			// A reader that did not finish in 10000 ms, or failed, is stopped at its next line and
			// its partial response is not handed to the processor.
			if (!ModemClient.ExecuteWithTimeout(targetMethod, 10000)) //Never longer then 10000ms communication
			{
				stopReading = true;
				throw new Exceptions.GenericModemException(string.Format("No complete response from the modem to '{0}'", command.Trim()));
			}

			if (logger.IsTraceEnabled)
				logger.Trace("Received response from modem: {0}", responseBuilder.ToString());

			// The processor runs on the calling thread, so its exceptions reach the caller. Values
			// it sets, such as messageId, are ready when this method returns.
			responseProcessor(responseBuilder.ToString());
		}

		/// <summary>
		/// Runs the delegate on a new thread and returns whether it finished within the timeout
		/// without throwing; the thread keeps running after a timeout.
		/// </summary>
		public static bool ExecuteWithTimeout(Delegate method, int timeout)
		{
            var waitHandle = new ManualResetEvent(false);
			var success = false;
			var methodThread = new Thread(() =>
			{
				try
				{
					// The delegate is invoked with no arguments, so only parameterless delegates
					// work. Its exceptions arrive wrapped by reflection, which is why the log
					// prefers InnerException.
					method.Method.Invoke(method.Target, null);
					success = true;
				}
				catch (Exception e)
				{
					logger.Error("Modem communication failed: {0}", e.InnerException?.Message ?? e.Message);
				}
				finally
				{
					// Set in finally, so the waiter also wakes when the delegate throws; success
					// then decides the result.
					waitHandle.Set();
				}
			});

			methodThread.Start();
			// A delegate that throws after one second wakes the wait, but success stays false, so
			// the result is false. A delegate still running at the timeout also gives false.
			return waitHandle.WaitOne(timeout) && success;
		}

		private void EnableTextMode()
		{
			var setTextModeCommand = ATCommandFactory.CreateSetTextModeCommand();

			this.SendAndReceive(setTextModeCommand, (response) =>
			{
				if (!response.Contains("OK"))
				{
					logger.Error("Error Received '{0}' from the modem in response to '{1}'", response, setTextModeCommand);
					throw new Exceptions.GenericModemException("Failed to set the modem to text mode");
				}
			});
		}

		/// <summary>
		/// Queries the PIN status and maps each known state to success, a PIN attempt, or a
		/// specific exception.
		/// </summary>
		private void SetSimPin(string simPin)
		{
			var getPinStatusCommand = ATCommandFactory.CreateGetPinStatusCommand();

			this.SendAndReceive(getPinStatusCommand, (response) =>
			{
				var responseRegex = new Regex(PIN_RESPONSE_REGEX);
				var match = responseRegex.Match(response);

				if (match.Success)
				{
					switch (match.Groups["response"].Value)
					{
						case "READY":
							{
								if (logger.IsInfoEnabled)
									logger.Info("SIM Card Ready");

								break;
							}
						case "SIM PIN":
							{
								// This nested SendAndReceive runs after the status reader has
								// finished, because processors run only after reading ends.
								if (!this.TrySetSimPin(simPin))
								{
									if (logger.IsErrorEnabled)
										logger.Error("Invalid SIM Pin");

									throw new Exceptions.InvalidSimPinException();
								}
								else
								{
									if (logger.IsInfoEnabled)
										logger.Info("SIM Pin Set");
								}

								break;
							}
						case "SIM PIN2":
							{
								if (logger.IsErrorEnabled)
									logger.Error("SIM PIN2 Required");

								throw new Exceptions.Pin2RequiredException();
							}
						case "SIM PUK":
							{
								if (logger.IsErrorEnabled)
									logger.Error("SIM PUK Required");

								throw new Exceptions.Puk1RequiredException();
							}
						case "SIM PUK2":
							{
								if (logger.IsErrorEnabled)
									logger.Error("SIM PUK2 Required");

								throw new Exceptions.Puk2RequiredException();
							}
						// Any other status, including an error text captured after "+CME ERROR:",
						// ends up here.
						default:
							{
								if (logger.IsErrorEnabled)
									logger.Error("SIM FAILURE");

								throw new Exceptions.SimFailureException(response);
							}
					}
				}
				else
				{
					// Reached when the reply holds no "+CPIN:" or "+CME ERROR:" line at all.
					logger.Error("Error Received '{0}' from the modem in response to '{1}'", response, getPinStatusCommand);
					throw new Exceptions.GenericModemException("Unexpected response from modem");
				}
			});
		}

        /// <summary>
        /// Returns the first number of the "+CSQ:" reply as is, for example 23 from "+CSQ: 23,99".
        /// It never throws for a bad reply: it logs the reply and returns 0.
        /// </summary>
        public decimal GetSignalStrength()
        {
            var getSignalStrengthCommand = ATCommandFactory.CreateGetSignalStrengthCommand();

            decimal signalStrength = 0;

            this.SendAndReceive(getSignalStrengthCommand, (response) =>
            {
                var responseRegex = new Regex(GET_SIGNAL_STRENGTH_RESPONSE_REGEX);
                var match = responseRegex.Match(response);

                bool success = false;

                if (match.Success)
                {
                    var value = match.Groups["value"].Value;

                    // A failed parse, such as the empty value in "+CSQ: ,99", also sets
                    // signalStrength to 0 through the out parameter.
                    success = decimal.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out signalStrength);
                }
				else
				{
					if (logger.IsTraceEnabled)
						logger.Trace("No match");
				}

				if(!success && logger.IsErrorEnabled)
					logger.Error("Received '{0}' from the modem in response to '{1}'", response, getSignalStrengthCommand);
            });

            return signalStrength;
        }

		#region IDisposable methods

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The port is disposed only when cleanManaged is true. With no finalizer, a call with
		/// false does nothing.
		/// </summary>
		protected virtual void Dispose(bool cleanManaged)
		{
			if (cleanManaged)
			{
				this.port.Dispose();
			}
		}

		#endregion

    }
}
