namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    using System.Diagnostics.CodeAnalysis;

    internal static class StringExtensions
    {
        /// <summary>
        ///     Converts the string representation of a logical value to its System.Boolean
        ///     equivalent, defaulting to false if the conversion fails.
        /// </summary>
        /// <param name="value">A string containing the value to convert.</param>
        /// <returns>The parsed value if value was parsed; otherwise, false.</returns>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Boolean.TryParse(System.String,System.Boolean@)", Justification = "Expecting false on parse failure")]
        public static bool ParseBoolOrDefault(this string value)
        {
            // TryParse leaves result false on failure, which is the documented default, so its
            // return value is not needed.
            bool result;
            // Parsing is case-insensitive and allows surrounding whitespace; null or any text
            // other than true or false gives false.
            bool.TryParse(value, out result);
            return result;
        }
    }
}
