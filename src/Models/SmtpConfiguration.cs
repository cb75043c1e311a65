using System.Net.Mail;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Defines SMTP configurations.
    /// </summary>
    internal sealed class SmtpConfiguration
    {
        /// <summary>
        /// Gets or sets the email address that is used as the sender.
        /// </summary>
        public MailAddress FromAddress
        {
            // Holds the sender address parsed as a MailAddress. The class performs no validation
            // of its own.
            get; set;
        }

        /// <summary>
        /// Gets or sets the SMTP host.
        /// </summary>
        public string Host
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the password of the email account for authentication with the SMTP server.
        /// </summary>
        public string Password
        {
            // The password is kept here as a plain string in memory.
            get; set;
        }

        /// <summary>
        /// Gets or sets the SMTP port.
        /// </summary>
        public ushort Port
        {
            // The ushort type limits the port to 0 through 65535. Zero is not rejected here.
            get; set;
        }

        /// <summary>
        /// Indicates if authentication is required to connect to the SMTP server.
        /// </summary>
        public bool RequireAuthentication
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the amount of time in milliseconds that should be allotted to send a message,
        /// after which the SMTP connection will be aborted.
        /// </summary>
        public int Timeout
        {
            // Given in milliseconds. The class does not check the range, so zero or negative
            // values pass through to whatever consumes it.
            get; set;
        }

        /// <summary>
        /// Gets or sets the username of the email account for authentication with the SMTP server.
        /// </summary>
        public string UserName
        {
            get; set;
        }

        /// <summary>
        /// Indicates if a secure connection is used to connect to the SMTP server.
        /// </summary>
        public bool UseSsl
        {
            get; set;
        }
    }
}
