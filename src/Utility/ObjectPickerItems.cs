using System;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// The kinds of object the object picker offers.
    /// </summary>
    [Flags]
    public enum ObjectPickerItems
    {
        Users = 0x1,
        Groups = 0x2,
        Builtin = 0x4,
        ServiceAccounts = 0x8,
    }
}
