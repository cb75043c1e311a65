using System;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Where the object picker looks for objects.
    /// </summary>
    [Flags]
    public enum ObjectPickerScopes
    {
        Local = 0x1,
        Domain = 0x2,
        ExternalDomain = 0x4,
        JoinedDomain = 0x8,

        /// <summary>
        /// The whole directory of the domain this computer belongs to.
        /// </summary>
        EntireDirectory = Domain | JoinedDomain,
    }
}
