using System.Globalization;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// A message with one clickable part, marked in its text with square brackets: for example
    /// "2 issues were detected. [Troubleshoot]" has the link "Troubleshoot". A text without
    /// brackets is all <see cref="Before"/>.
    /// </summary>
    public sealed class LinkString
    {
        public LinkString(string text)
            : this(text, null)
        {
        }

        private LinkString(string text, object[] args)
        {
            // The mark-up is found before the arguments are placed, so brackets in an argument
            // (such as a file name) stay part of the text.
            var start = text.IndexOf('[');
            var end = start < 0 ? -1 : text.IndexOf(']', start + 1);
            if (end < 0)
            {
                Before = FormatPart(text, args);
                Link = string.Empty;
                After = string.Empty;
                return;
            }

            Before = FormatPart(text.Substring(0, start), args);
            Link = FormatPart(text.Substring(start + 1, end - start - 1), args);
            After = FormatPart(text.Substring(end + 1), args);
        }

        /// <summary>
        /// Gets the text after the link.
        /// </summary>
        public string After { get; }

        /// <summary>
        /// Gets the text before the link.
        /// </summary>
        public string Before { get; }

        /// <summary>
        /// Gets the text of the link.
        /// </summary>
        public string Link { get; }

        /// <summary>
        /// Builds a link string from a format with its arguments, as <see cref="string.Format(string, object[])"/> does.
        /// </summary>
        public static LinkString Format(string format, params object[] args)
        {
            return new LinkString(format, args);
        }

        /// <summary>
        /// Returns the whole message without the mark-up.
        /// </summary>
        public override string ToString()
        {
            return Before + Link + After;
        }

        private static string FormatPart(string part, object[] args)
        {
            return args == null ? part : string.Format(CultureInfo.CurrentCulture, part, args);
        }
    }
}
