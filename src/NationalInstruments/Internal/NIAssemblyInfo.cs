#pragma warning disable 1591


namespace NationalInstruments.Internal
{
    internal class NIAssemblyInfo
    {
        public const string Version = "21.5.0.0";
        public const string ReadableFileVersion = "21.5.0f2761";
        public const string FileVersion = "21.5.0.51913";

        public NIAssemblyInfo()
        {
        }
    }
}
