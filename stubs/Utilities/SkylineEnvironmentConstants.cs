// Replaces SkylineEnvironmentConstants of the utilities library (NationalInstruments.Skyline.SkylineUtilities).
namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// Names shared by the services.
    /// </summary>
    public static class SkylineEnvironmentConstants
    {
        /// <summary>
        /// The group of services that are not installed in a group of their own.
        /// </summary>
        public const string DefaultServiceGroupName = "Default";
    }
}
