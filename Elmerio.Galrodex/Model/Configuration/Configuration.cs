/*
 * Defines the single settings row kept in the SQLite table ConfigurationEntry, covering the
 * inbound mail domain, retry counts, modem serial settings, outgoing SMTP, temporary recipients,
 * validity periods and a delivery pause. Each setting except the last is tagged with a
 * ConfigurationDescriptionAttribute that gives a display name, a description and a declared value
 * type. The declared type is written by hand and is not checked against the property's own type,
 * so the two must be kept in step when a setting is added or changed.
 */
using System;
using System.Net.Mail;
using SQLite;

namespace Elmerio.Galrodex.Model.Configuration
{
    /// <summary>
    /// Maps the class to the named table, so renaming the class does not rename the table.
    /// </summary>
    [Table("ConfigurationEntry")]
    public class ConfigurationEntry
    {
        /// <summary>
        /// Auto-incremented key; the settings carry no key of their own, so each saved entry is
        /// told apart only by this number.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        [ConfigurationDescription("Domain", "The domain name Galrodex should use for the incoming smtp server"
                                , typeof (string))]
        public string Domain { get; set; }

        [ConfigurationDescription("Send sms2mail retry count"
            , "The amount of times Galrodex should try to send an e-mail before failing it permanently", typeof (int))]
        public int SendMailRetryCount { get; set; }

        [ConfigurationDescription("Send mail2sms retry count"
            , "The amount of time Galrodex should try to send an sms before failing it permanently", typeof (int))]
        public int SendSmsRetryCount { get; set; }

        [ConfigurationDescription("Modem serial port"
                          , "The name of the serial port on which the modem is connected", typeof (string))]
        public string ModemSerialPort { get; set; }

        [ConfigurationDescription("Modem baudrate"
                                , "The baudrate of the serial port on which the modem is connected", typeof (int))]
        public int ModemBaudRate { get; set; }

        [ConfigurationDescription("SIM pin"
                                , "The pin code Galrodex should use to unlock the sim card in the modem", typeof(string))]
        public string SimPin { get; set; }

        [ConfigurationDescription("Outgoing SMTP hostname"
                                , "The hostname of the SMTP server to use for outgoing mail", typeof(string))]
        public string OutgoingSmtpHostname { get; set; }

        [ConfigurationDescription("Outgoing SMTP port"
                                , "The port of the SMTP server to use for outgoing mail", typeof(int))]
        public int OutgoingSmtpPort { get; set; }

        [ConfigurationDescription("Outgoing SMTP username"
                                , "If required, the username for the outgoing SMTP server", typeof(string))]
        public string OutgoingSmtpUsername { get; set; }

        [ConfigurationDescription("Outgoing SMTP password"
                                , "If required, the password for the outgoing SMTP server", typeof(string))]
        public string OutgoingSmtpPassword { get; set; }

        [ConfigurationDescription("Enable SSL for the outgoing SMTP"
                                , "Specifies whether or not SSL should be enabled for the outgoing SMTP server", typeof(bool))]
        public bool OutgoingSmtpEnableSsl { get; set; }

        [ConfigurationDescription("Allow temporary sms recipients"
                                , "Specified whether or not known mail users can send sms messages to unknown recipients", typeof(bool))]
        public bool AllowTemporaryRecipients { get; set; }

        /// <summary>
        /// Measured in hours, per the description; there is no range check, so 0 or a negative
        /// value is stored as given.
        /// </summary>
        [ConfigurationDescription("Temporary sms existense duration"
                                , "Specifies how long (in hours) a temporary recipient will be stored in the system", typeof(int))]
        public int TemporaryRecipientExistenseDuration { get; set; }

        /// <summary>
        /// Kept as free text rather than a number or TimeZoneInfo, so parsing the offset is up to
        /// whoever reads it.
        /// </summary>
        [ConfigurationDescription("Timezone"
                                , "The timezone offset of the location where Galrodex is hosted", typeof(string))]
        public string Timezone { get; set; }

        /// <summary>
        /// Both validity periods are in hours, per their descriptions; for example, 48 means
        /// delivery stops being tried two days after receipt.
        /// </summary>
        [ConfigurationDescription("EMail2Sms Validity Period"
                                , "After this period (in hours) Galrodex will no longer try to deliver the message", typeof(int))]
        public int IncomingEMailValidityPeriod { get; set; }

        [ConfigurationDescription("Sms2EMail Validity Period"
                                , "After this period (in hours) Galrodex will no longer try to deliver the message", typeof(int))]
        public int IncomingSmsValidityPeriod { get; set; }

        [ConfigurationDescription("Pause Delivery"
                                , "When set to true, Galrodex will receive emails and sms but will not deliver them until it's set to false", typeof(bool))]
        public bool PauseDelivery { get; set; }

        /// <summary>
        /// Holds a recipient id, not an address; the attribute declares int to match.
        /// </summary>
        [ConfigurationDescription("Fallback Recipient"
                                , "The recipient who will receive incoming sms messages by e-mail if the real recipient could not be determined", typeof(int))]
        public int FallbackRecipientId { get; set; }

        /// <summary>
        /// Has no ConfigurationDescription, unlike every other setting, so it has no display name,
        /// description or declared type.
        /// </summary>
        public int WebServerFileCacheMaxSize { get; set; }
    }


    /// <summary>
    /// Carries no AttributeUsage, so the .NET defaults apply: it may be placed on any target, at
    /// most once each.
    /// </summary>
    public class ConfigurationDescriptionAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Set by hand from the constructor, for example typeof(int) on SendMailRetryCount; nothing
        /// ties it to the property it tags.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// Leaves all three values null; they can then be set through named arguments on the
        /// attribute.
        /// </summary>
        public ConfigurationDescriptionAttribute()
        {

        }

        public ConfigurationDescriptionAttribute(string displayName, string description, Type type)
        {
            DisplayName = displayName;
            Description = description;
            Type = type;
        }
    }
}
