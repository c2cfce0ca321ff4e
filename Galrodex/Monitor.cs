/*
 * Runs an endless polling cycle that moves messages between a GSM modem and email. Each cycle
 * reloads configuration and records the modem signal strength. It copies waiting SMS from the
 * modem into the database and deletes them from the modem. Unless delivery is paused, it also
 * forwards stored SMS as email and stored emails as SMS. Each forwarding try is recorded as a
 * DeliveryAttempt whose status decides whether the item is picked up again in a later cycle.
 */
using System;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Elmerio.Galrodex.Sms;
using Elmerio.Galrodex.Sms.Exceptions;
using Elmerio.Galrodex.Sms.Interfaces;
using Elmerio.Galrodex.Model;
using Elmerio.Galrodex.Interfaces;
using NLog;
using System.ComponentModel.Composition;
using Elmerio.Galrodex.Model.Configuration;
using Elmerio.Galrodex.Helpers;

namespace Elmerio.Galrodex
{
	public class Monitor
	{
		/// <summary>
		/// Filled by MEF composition with every exported pre-delivery processor; the email-to-SMS
		/// path calls them before normal delivery.
		/// </summary>
		[ImportMany(typeof(IPreDeliveryEMailProcessor))]
		public List<IPreDeliveryEMailProcessor> PreDeliveryEMailProcessors { get; set; }

		/// <summary>
		/// AllowDefault lets composition leave this null when no parser is exported, in which case
		/// ReadIncomingSmsToDatabase uses the raw modem text.
		/// </summary>
		[Import(typeof(ISmsTextParser), AllowDefault = true)]
		public ISmsTextParser SmsTextParser { get; set; }

		static Logger logger = LogManager.GetCurrentClassLogger();

		IDatabase database;
		ModemClient modemClient;
		ConfigurationManager configuration;

		public Monitor(IDatabase database, ModemClient modemClient, ConfigurationManager configuration)
		{
			this.database = database;
			this.modemClient = modemClient;
			this.configuration = configuration;
		}
		
		/// <summary>
		/// Never returns: each pass runs one cycle and then waits 30 seconds. The cycle counter
		/// only advances once Reload has succeeded.
		/// </summary>
		public async Task Start()
		{
			for(int cycleCount = 0; ; )
			{
				// A cycle that fails is logged, and the next one starts as usual.
				try
				{
					// Reloaded at the start of each cycle, so settings read later through
					// configuration.Current reflect the file as of this cycle.
					configuration.Reload();
					logger.Trace("Cycle {0}", cycleCount++);

					GetModemSignalStrength();

					ReadIncomingSmsToDatabase();
					// When delivery is paused, incoming SMS are still read into the database and
					// removed from the modem, but nothing is forwarded until the flag is cleared.
					if(!configuration.Current.PauseDelivery)
					{
						DeliverUndeliveredSmsToEMail();
						DeliverUndeliveredEMailsToSms();
					}
				}
				catch(Exception ex)
				{
					if(logger.IsErrorEnabled)
						logger.Error("Monitor cycle failed: {0}", ex.Message);
				}
				await Task.Delay(30000);
			}
		}

		/// <summary>
		/// Any exception from reading the modem or inserting the entry is caught and ignored, so a
		/// failed reading never stops the rest of the cycle.
		/// </summary>
		void GetModemSignalStrength()
		{
			try
			{
				decimal signalStrength = modemClient.GetSignalStrength();
				var entry = new SignalStrengthEntry(signalStrength);
				lock(database)
				{
					database.Insert(entry);
				}

				if(logger.IsTraceEnabled)
					logger.Trace("Signal strength: {0}", signalStrength);
			}
			catch
			{
				
			}
		}

		/// <summary>
		/// Stores each modem message as an IncomingSms and then deletes it from the modem. When the
		/// text starts with initials that match a known user, those initials become the recipient
		/// and only the rest is kept as the text. Otherwise a message from the same number as the
		/// SMS stored just before it, with different text, is appended to that SMS as another part
		/// of a multipart message.
		/// </summary>
		void ReadIncomingSmsToDatabase()
		{
			var smsMessages = modemClient.ListMessages();
			if(logger.IsTraceEnabled)
				logger.Trace("Processing {0} message{1}", smsMessages.Count(), smsMessages.Count() == 1 ? "" : "s");

			// Only SMS inserted earlier in this same call can become previousSms, so multipart
			// joining never spans cycles.
			IncomingSms previousSms = null;

			foreach(var message in smsMessages)
			{
				logger.Trace("Processing SMS with id {0}", message.Id);

				string smsText = SmsTextParser != null ? SmsTextParser.ParseText(message.Text) : message.Text;

				IncomingSms sms = new IncomingSms {
					Id = (int)message.Id,
					DateReceived = message.Date,
					MobileNumber = message.PhoneNumber,
				};

				bool recipientInitialsExist = false;
				// For example "AB hello" yields initials "AB" and text " hello", which keeps the
				// leading space. Text without a space yields null initials.
				var result = ExtractInitialsAndBody(smsText);
				sms.RecipientInitials = result.Item1;
				if(sms.RecipientInitials != null)
				{
					// Initials are compared case-insensitively, so "ab" matches a user with
					// initials "AB".
					recipientInitialsExist = database.QueryKnownUsers(u => u.Initials != null && u.Initials.ToLower() == sms.RecipientInitials.ToLower()).Count() > 0;
				}

				if(recipientInitialsExist)
				{
					sms.Text = result.Item2;
					if(logger.IsTraceEnabled)
						logger.Trace("Received an sms from '{0}' to '{1}': '{2}", sms.MobileNumber, sms.RecipientInitials, sms.Text);
				}
				else
				{
					sms.Text = smsText;

					// When the initials are unknown, RecipientInitials stays set on the SMS even
					// though the full text is kept.
					if(previousSms != null && previousSms.MobileNumber == sms.MobileNumber && previousSms.Text != smsText)
					{
						if(logger.IsTraceEnabled)
							logger.Trace("Received another part of a multipart message from '{0}' to '{1}': ''{2}'", sms.MobileNumber, previousSms.RecipientInitials ?? "?", sms.Text);
						// previousSms is not replaced here, so a third part from the same number
						// is appended to the same first SMS.
						previousSms.Text += sms.Text;
						sms = null;

						database.Update(previousSms);
					}
					else
					{
						logger.Trace("Recipient user not found");
					}
				}

				try
				{
					// Stored before it is deleted from the modem, so a failing insert leaves it there.
					if(sms != null)
					{
						database.Insert(sms);
						logger.Trace("Setting previous message with id: {0}", sms.Id);
						previousSms = sms;
					}

					// Runs for merged parts as well, so the modem copy of a part is deleted once
					// its text has been appended to the earlier SMS.
					modemClient.DeleteMessage(message.Id);
				}
				catch(GenericModemException ex)
				{
					if(logger.IsErrorEnabled)
						logger.Error(ex.Message);
				}
				catch(Exception ex)
				{
					if(logger.IsErrorEnabled)
						logger.Error(ex.ToString());
				}
			}
		}

		/// <summary>
		/// Splits at the first space only. The second item keeps that space, and the whole text
		/// comes back unchanged when there are no initials.
		/// </summary>
		Tuple<string, string> ExtractInitialsAndBody(string text)
		{
			int index = text.IndexOf(' ');
			string initials = null;

			if(index > -1)
			{
				initials = text.Substring(0, index);
				text = text.Substring(index);
			}

			return new Tuple<string, string>(initials, text);
		}

		void DeliverUndeliveredSmsToEMail()
		{
			// Picks SMS whose status is none of Delivered, FailedPermanently or InProgress and
			// that arrived less than IncomingSmsValidityPeriod hours ago. The Where is deferred,
			// so Count and the foreach each run the query again with a fresh DateTime.Now.
			var undeliveredSmsCollection =
				database.QueryIncomingSmsWithoutStatus(
					DeliveryStatusValue.Delivered,
					DeliveryStatusValue.FailedPermanently,
					DeliveryStatusValue.InProgress
					)
				.Where(s => (DateTime.Now - s.DateReceived).TotalHours < configuration.Current.IncomingSmsValidityPeriod)
				;

			if(undeliveredSmsCollection.Count() == 0)
				return;

			if(logger.IsTraceEnabled)
				logger.Trace("Attempting to deliver {0} sms to email", undeliveredSmsCollection.Count());

			// One SMTP client is created per batch and disposed after all SMS in it have been
			// tried.
			using(var client = GetSmtpClient())
			{
				foreach(var sms in undeliveredSmsCollection)
				{
					DeliveryAttempt deliveryAttempt = new DeliveryAttempt {
						Date = DateTime.Now,
					};
					deliveryAttempt.Status = DeliveryStatusValue.InProgress.ToString();

					// The attempt is stored as InProgress first. It is linked to the SMS and saved
					// with its final status only by the Update at the end of the loop body.
					database.Insert(deliveryAttempt);

					// The sender user needs to be known
					var senderUser = database.QueryKnownUsers(u => u.MobileNumber != null && u.MobileNumber == sms.MobileNumber && (((u.IsTemporary && DateTime.Now < u.ExpirationDate) || u.IsTemporary == false))).FirstOrDefault();
					// A sender counts as known only if the mobile number matches and the user is
					// either not temporary or has not yet expired.
					if(senderUser == null)
					{
						deliveryAttempt.Status = DeliveryStatusValue.FailedPermanently.ToString();
						deliveryAttempt.Error = String.Format("The sender with mobile number '{0}' is not a known user", sms.MobileNumber);
						if(logger.IsErrorEnabled)
							logger.Error(deliveryAttempt.Error);
					}
					else if(!senderUser.IsAllowedToSendSms)
					{
						deliveryAttempt.Status = DeliveryStatusValue.FailedPermanently.ToString();
						deliveryAttempt.Error = String.Format("Received an sms from {0}, but this sender is not allowed to send sms", sms.MobileNumber);
						if(logger.IsTraceEnabled)
							logger.Trace(deliveryAttempt.Error);
					}
					else
					{
						// Recipients come from the SMS initials, then from whoever last mailed
						// this sender, then from the configured fallback user.
						var recipients = FindEMailRecipientsForSms(sms, senderUser);
						if(recipients.Count() == 0)
						{
							deliveryAttempt.Status = DeliveryStatusValue.FailedPermanently.ToString();
							deliveryAttempt.Error = String.Format("Recipients for sms from '{0}' with Id '{1}' could not be determined", sms.MobileNumber, sms.Id);
							if(logger.IsErrorEnabled)
								logger.Error(deliveryAttempt.Error);
						}
						else
						{
							try
							{
								// SEND THE EMAIL
								var subject = String.Format("[Galrodex] Bericht van {0}", senderUser.MobileNumber);
								var emailBody = String.Format("{0}\nNummer is bekend als {1} {2}\nOntvangen op: {3}\n\n{4}\n\nPS: Je kan antwoorden op deze email, maar vergeet niet om je antwoord in het onderwerp te schrijven.",
								                          subject,
								                          senderUser.Name,
								                          senderUser.Surname,
								                          sms.DateReceived,
								                          sms.Text);

								var fromDisplayName = String.Format("{0} {1}", senderUser.Surname, senderUser.Name);
								// The sender's address is the mobile number at the configured
								// domain. Replies to it reach the email-to-SMS path, which takes
								// the part before '@' as the number.
								var fromAddress = String.Format("{0}@{1}", senderUser.MobileNumber, configuration.Current.Domain);

								SendMail(
									client,
									new MailAddress(fromAddress, fromDisplayName),
									recipients.ToList(),
									subject,
									emailBody
								);
								deliveryAttempt.Status = DeliveryStatusValue.Delivered.ToString();
								if(logger.IsTraceEnabled)
									logger.Trace("EMail from {0} has been delivered to {1} recipient{2}", fromDisplayName, recipients.Count(), recipients.Count() == 1 ? "": "s");
							}
							catch(Exception ex)
							{
								if(logger.IsTraceEnabled)
									logger.Trace("Failed to deliver the email: {0}", ex.Message);
								// Once the attempts recorded for this SMS exceed
								// SendMailRetryCount, for example 4 against a count of 3, the
								// attempt is marked FailedPermanently and the SMS is no longer
								// selected. Otherwise Failed leaves it eligible for the next
								// cycle.
								if(database.QueryDeliveryAttemptsForIncomingSms(sms).Count() > configuration.Current.SendMailRetryCount)
								{
									deliveryAttempt.Status = DeliveryStatusValue.FailedPermanently.ToString();
									deliveryAttempt.Error = "To many retries";
									logger.Trace("Marked the message as 'Failed Permanently', too many retries");
								}
								else
								{
									deliveryAttempt.Status = DeliveryStatusValue.Failed.ToString();
									deliveryAttempt.Error = ex.Message;
								}
							}
						}
					}

					// This single Update stores whichever status the branches above set, including
					// Delivered.
					deliveryAttempt.IncomingSmsId = sms.Id;
					database.Update(deliveryAttempt);
				}
			}
		}

		void DeliverUndeliveredEMailsToSms()
		{
			// Selects emails younger than IncomingEMailValidityPeriod hours whose status is none
			// of Delivered, FailedPermanently, HandledByPreprocessor or InProgress. Like the SMS
			// query, it is re-evaluated on each Count and enumeration.
			var undeliveredEMailCollection =
				database.QueryIncomingEMailWithoutStatus(
					DeliveryStatusValue.Delivered,
					DeliveryStatusValue.FailedPermanently,
					DeliveryStatusValue.HandledByPreprocessor,
					DeliveryStatusValue.InProgress
				)
				.Where(e => (DateTime.Now - e.DateReceived).TotalHours < configuration.Current.IncomingEMailValidityPeriod);

			if(undeliveredEMailCollection.Count() == 0)
				return;

			if(logger.IsTraceEnabled)
				logger.Trace("Attempting to deliver {0} mails to sms", undeliveredEMailCollection.Count());
			foreach(var eMail in undeliveredEMailCollection)
			{
				DeliveryAttempt deliveryAttempt = new DeliveryAttempt {
					Date = DateTime.Now
				};
				deliveryAttempt.Status = DeliveryStatusValue.InProgress.ToString();
				database.Insert(deliveryAttempt);

				// First pass the mail over to all processors that should have a chance to deal with this message
				if(!PreDeliveryEMailProcessors.OrderByDescending(e => e.Priority).All(p => p.ProcessEmail(eMail) == PreDeliveryProcessingResult.ProccessedAndUnhandled))
				{
					// Processors run from highest Priority down. All stops at the first one that
					// returns anything other than ProccessedAndUnhandled, so lower-priority
					// processors are not called and normal delivery is skipped. With no
					// processors, All is true and delivery goes ahead.
					deliveryAttempt.Status = DeliveryStatusValue.HandledByPreprocessor.ToString();
					if(logger.IsTraceEnabled)
						logger.Trace("EMail to SMS handled by preprocessor");
				}
				else
				{
					// So far so good, now handle the regular stuff

					// Sender has to be known
					var senderUser = database.QueryKnownUsers(u => u.EMailAddress != null && u.EMailAddress.ToLower() == eMail.SenderAddress.ToLower())
						.FirstOrDefault();
					KnownUser recipientUser = null;

					if(senderUser == null)
					{
						deliveryAttempt.Status = DeliveryStatusValue.FailedPermanently.ToString();
						deliveryAttempt.Error = String.Format("There is no known user for the sender with address '{0}'", eMail.SenderAddress);
						if(logger.IsErrorEnabled)
							logger.Error(deliveryAttempt.Error);
					}
					else
					{
						// Recipient needs to be known
						var atSignIndex = eMail.RecipientAddress.IndexOf('@');
						// An index of 0 ("@host") or -1 (no '@') leaves no usable mobile number.
						if(atSignIndex <= 0)
						{
							deliveryAttempt.Status = DeliveryStatusValue.FailedPermanently.ToString();
							deliveryAttempt.Error = String.Format("The recipient for mail from '{0}' with Id '{1}' is invalid", eMail.SenderAddress, eMail.Id);
							if(logger.IsErrorEnabled)
								logger.Error(deliveryAttempt.Error);
						}
						else
						{
							var mobileNumber = eMail.RecipientAddress.Substring(0, atSignIndex);
							// The part before '@' must equal a user's MobileNumber exactly. A
							// temporary user only counts while its expiration date lies in the
							// future.
							recipientUser = database.QueryKnownUsers(u => u.MobileNumber != null && u.MobileNumber == mobileNumber && (!u.IsTemporary || (u.IsTemporary && DateTime.Now < u.ExpirationDate))).FirstOrDefault();
							if(recipientUser == null)
							{
								// When temporary recipients are not allowed, recipientUser stays
								// null and the check below fails the attempt permanently.
								if(configuration.Current.AllowTemporaryRecipients)
								{
									// Create a temporary recipient for this mobile number
									recipientUser = CreateTemporaryRecipient(mobileNumber, configuration.Current.TemporaryRecipientExistenseDuration);
									database.Insert(recipientUser);
									if(logger.IsTraceEnabled)
										logger.Trace("Created a temporary recipient with mobile number '{0}'", mobileNumber);
								}
							}
							else
							{
								//If a user already exists and is a temporary user, delay its end date
								if(recipientUser.IsTemporary)
								{
									// Each email to an existing temporary recipient pushes its
									// expiration further out by
									// TemporaryRecipientExistenseDuration hours.
									recipientUser.ExpirationDate = recipientUser.ExpirationDate.AddHours(configuration.Current.TemporaryRecipientExistenseDuration);
									database.Update (recipientUser);
									if (logger.IsTraceEnabled)
										logger.Trace("Delayed the expiration date for temporary recipient with mobile number '{0}'", mobileNumber);
								}
							}

							if(recipientUser == null)
							{
								deliveryAttempt.Status = DeliveryStatusValue.FailedPermanently.ToString();
								deliveryAttempt.Error = String.Format("There is no known user for the recipient with mobile number '{0}'", mobileNumber);
								if(logger.IsErrorEnabled)
									logger.Error(deliveryAttempt.Error);
							}
							else
							{
								// SEND THE SMS
								var messageText = String.Format("{0} {1}", GSMCharacterEncoder.ToGsmCharacters(EncodedWordDecoder.Decode(eMail.Subject ?? "")), senderUser.Initials);

								// The SMS text is the decoded subject converted to GSM characters,
								// followed by a space and the sender's initials. A null subject
								// gives an empty body before the initials.
								try
								{
									// Asks for a delivery report and a reply path, passing
									// ValidityScheme.Days with 1 and ASCII data coding.
									modemClient.SendSms(recipientUser.MobileNumber, messageText, SmsOptions.RequestDeliveryReport | SmsOptions.RequestReplyPath, ValidityScheme.Days, 1, DataCodingScheme.Ascii);
									deliveryAttempt.Status = DeliveryStatusValue.Delivered.ToString();
									if(logger.IsTraceEnabled)
										logger.Trace("EMail from {0} delivered to {1}", senderUser.Initials, recipientUser.Initials);
								}
								catch(Exception ex)
								{
									// Only attempts not flagged Ignore are counted against
									// SendSmsRetryCount. Exceeding it makes the failure permanent,
									// which in turn triggers the notification mail below.
									if(database.QueryDeliveryAttemptsForIncomingEMail(eMail, (d) => !d.Ignore).Count() > configuration.Current.SendSmsRetryCount)
									{
										deliveryAttempt.Status = DeliveryStatusValue.FailedPermanently.ToString();
										deliveryAttempt.Error = "To many retries";
										if (logger.IsErrorEnabled)
											logger.Error ("Email to sms delivery failed permanently, to many retries");
									}
									else
									{
										deliveryAttempt.Status = DeliveryStatusValue.Failed.ToString();
										deliveryAttempt.Error = ex.Message;
										if (logger.IsErrorEnabled)
											logger.Error("EMail to sms delivery failed: {0}", ex.Message);
									}
								}
							}
						}
					}

					// If sending failed, send this info back to the user
					if(senderUser != null)
					{
						// The bounce mail only goes out for permanent failures where the sender is
						// a known user, since it is addressed to that user's email address.
						if(deliveryAttempt.Status == DeliveryStatusValue.FailedPermanently.ToString())
						{
							SendFailedPermanentlyMail(eMail, senderUser, recipientUser);
						}
					}
				}

				// Save the outcome of delivery attempt
				deliveryAttempt.IncomingEMailId = eMail.Id;
				// Runs for every email, including those handled by a preprocessor, so each one
				// ends with a stored attempt linked to it.
				database.Update(deliveryAttempt);
			}
		}

		/// <summary>
		/// Builds an unsaved user that can receive SMS but not email, named after the number,
		/// expiring existenseDuration hours from now. The caller inserts it.
		/// </summary>
		static KnownUser CreateTemporaryRecipient(string mobileNumber, int existenseDuration)
		{
			return new KnownUser {
				CanReceiveEMail = false,
				CanReceiveSms = true,
				IsAllowedToSendSms = true,
				Created = DateTime.Now,
				MobileNumber = mobileNumber,
				Modified = DateTime.Now,
				Name = mobileNumber,
				Surname = "Temporary Recipient",
				IsTemporary = true,
				ExpirationDate = DateTime.Now.AddHours(existenseDuration),
			};
		}

		/// <summary>
		/// Mails the sender a summary of all delivery attempts for the email. Failures are logged
		/// and swallowed so they do not affect the caller's delivery bookkeeping.
		/// </summary>
		void SendFailedPermanentlyMail(IncomingEMail eMail, KnownUser sender, KnownUser recipient)
		{
			try
			{
				var deliveryAttempts = database.QueryDeliveryAttemptsForIncomingEMail(eMail);

				var subject =
					String.Format(
						"[Galrodex] Uw bericht naar {0} werd niet afgeleverd",
						recipient != null ? String.Format("{0} {1}", recipient.Name, recipient.Surname) : eMail.RecipientAddress
					);
				var body = new StringBuilder();
				body.AppendFormat("We hebben {0} maal geprobeerd maar het bericht kon niet worden afgeleverd\n\n", deliveryAttempts.Count());
				body.AppendFormat("Origineel bericht: {0}\n\n", eMail.Subject);

				body.AppendLine("Fout details:\n");
				foreach(var deliveryAttempt in deliveryAttempts)
				{
					body.AppendFormat("\tPoging: {0}\n\t{1}\n\t{2}\n", 
					                  deliveryAttempt.Date,
					                  deliveryAttempt.Status,
					                  deliveryAttempt.Error);
				}

				using(SmtpClient client = GetSmtpClient())
				{
					// The mail is both from and to the sender's own address.
					SendMail(client, new MailAddress(sender.EMailAddress, String.Format("{0} {1}", sender.Surname, sender.Name)), sender, subject, body.ToString());
				}
				if(logger.IsTraceEnabled)
					logger.Trace("Delivered a 'failed permanently' notification mail to {0}: {1}", sender.EMailAddress, subject);
			}
			catch(Exception ex)
			{
				if(logger.IsErrorEnabled)
					logger.Error("Failed to deliver a 'failed permanently' notification mail to {0}: {1}", sender.EMailAddress, ex.Message);
			}
		}

		/// <summary>
		/// Each call builds a new client from the current configuration with a 10 second timeout.
		/// Callers dispose it through using.
		/// </summary>
		SmtpClient GetSmtpClient()
		{
			var currentConfiguration = configuration.Current;
			if(logger.IsTraceEnabled)
				logger.Trace("Using SMTP server '{0}:{1}", currentConfiguration.OutgoingSmtpHostname, currentConfiguration.OutgoingSmtpPort);
			var smtpClient =
				new SmtpClient(currentConfiguration.OutgoingSmtpHostname, currentConfiguration.OutgoingSmtpPort) {
				EnableSsl = currentConfiguration.OutgoingSmtpEnableSsl,
				Timeout = 10000,
			};
			// Credentials are set only when a username is configured, and a missing password
			// becomes an empty string.
			if(!string.IsNullOrWhiteSpace(currentConfiguration.OutgoingSmtpUsername))
				smtpClient.Credentials = new System.Net.NetworkCredential(currentConfiguration.OutgoingSmtpUsername, currentConfiguration.OutgoingSmtpPassword ?? "");
			return smtpClient;
		}

		/// <summary>
		/// Single-recipient overload that wraps the user in a one-element list.
		/// </summary>
		void SendMail(SmtpClient client, MailAddress from, KnownUser recipient, string subject, string body)
		{
			SendMail(client, from, new List<KnownUser>(new[] { recipient }), subject, body);
		}

		/// <summary>
		/// Every recipient's EMailAddress is added to To under a "Surname Name" display name.
		/// </summary>
		void SendMail(SmtpClient client, MailAddress from, IList<KnownUser> recipients, string subject, string body)
		{
			var message = new MailMessage {
				From = from,
				Subject = subject,
				Body = body
			};

			foreach(var recipient in recipients)
			{
				var recipientDisplayName = String.Format("{0} {1}", recipient.Surname, recipient.Name);
				if(logger.IsTraceEnabled)
					logger.Trace("Adding recipient to mail from {0}: {1}", from.DisplayName, recipientDisplayName);
				message.To.Add(new MailAddress(recipient.EMailAddress, recipientDisplayName));
			}


			// The send is limited to 15 seconds. If ExecuteWithTimeout reports false, a
			// TimeoutException is thrown, which the callers treat like any other send failure.
			if(!TimedMethod.ExecuteWithTimeout(() => { client.Send(message); }, 15000))
			{
				logger.Trace("Timeout Exception");
				throw new System.TimeoutException("Failed to connect to the SMTP server");
			}
		}

		/// <summary>
		/// Returns an empty list when no step finds anyone. The caller then marks the SMS
		/// FailedPermanently.
		/// </summary>
		IEnumerable<KnownUser> FindEMailRecipientsForSms(IncomingSms sms, KnownUser sender)
		{
			List<KnownUser> ret = new List<KnownUser>();

			//If this sms contains recipient initials, try to use those
			if(sms.RecipientInitials != null)
			{
				logger.Trace("This sms has initials: {0}", sms.RecipientInitials);
				ret = database.QueryKnownUsers(k => k.Initials != null && k.Initials.ToLower() == sms.RecipientInitials.ToLower()).ToList();
			}

			// The fallback steps only run when the initials are missing or matched no user.
			if(ret.Count == 0)
			{
				//If recipient initials cannot be extracted, try to find to whom was sent the last message
				var lastSender = FindEMailRecipientForSmsFromPreviousCommunications(sender);

				// A previous correspondent without initials counts as found, so the configured
				// fallback is not used in that case.
				if(lastSender != null && lastSender.Initials != null)
				{
					ret = database.QueryKnownUsers(u => u.Initials != null && u.Initials.ToLower() == lastSender.Initials.ToLower()).ToList();
				}

				//If none of that succeeds, and the fallback recipient is specified, use that
				else if(configuration.Current.FallbackRecipientId != 0)
				{
					// A FallbackRecipientId of 0 means no fallback is configured.
					ret = database.QueryKnownUsers(u => u.Id == configuration.Current.FallbackRecipientId).ToList();
				}
			}

			return ret;
		}

		KnownUser FindEMailRecipientForSmsFromPreviousCommunications(KnownUser sender)
		{
			// Uses the same number@domain form as the From address on forwarded SMS, so it matches
			// mails that were replies to this sender.
			var mobileAddress = String.Format("{0}@{1}", sender.MobileNumber, configuration.Current.Domain);

			var user = database.FindLastKnownUserWhoSentMailToMobile(mobileAddress);

			if(user != null && logger.IsTraceEnabled)
				logger.Trace("Found the last person who mailed to the user sending the sms: {0} {1} <{2}>", user.Name, user.Surname, user.EMailAddress);
			return user;
		}
	}
}
