/*
 * Reply lines sent by the client processor, each starting with its three-digit SMTP reply code.
 * Any {0} placeholder is filled by WriteLine's string.Format, which also appends CRLF.
 */
namespace Elmerio.Galrodex.Smtp
{
    public static class SmtpResponseMessage
    {
        public const string WELCOME = "220 {0} GALRODEX SMTP";
        public const string HELO = "250 Hello";
        public const string OK = "250 OK";
        public const string START_MAIL_INPUT = "354 End data with <CR><LF>.<CR><LF>";

        public const string GOODBYE = "221 Goodbye";

        #region Error Codes
        public const string COMMAND_SYNTAX_ERROR = "500 Syntax error command not recognized";

        public const string COMMAND_PARAMETERS_SYNTAX_ERROR = "501 Syntax error in command arguments";

        public const string INVALID_COMMAND_ORDER = "503 Bad sequence of commands";

        /// <summary>
        /// The failure text goes into {0}, after the literal words 'Server error'.
        /// </summary>
        public const string SERVER_ERROR = "554 Server error {0}";

        public const string DISK_FULL = "452 There is no space left on the server";

        public const string INVALID_ADDRESS_TYPE = "513 Address type is incorrect";

        public const string INVALID_MESSAGE_SIZE = "523 The message is big";
        #endregion

        #region Filtering Codes
        /// <summary>
        /// Both filter rejections share code 550 and differ only in their text.
        /// </summary>
        public const string SENDER_ADDRESS_REJECTED = "550 Sender Address Rejected";

        public const string RECIPIENT_ADDRESS_REJECTED = "550 Recipient Address Rejected";

        public const string RELAY_DENIED = "551 User not local or invalid address. Relay Denied";
        #endregion
    }
}
