namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// An account or group chosen in the object picker.
    /// </summary>
    public sealed class PickedObject
    {
        public PickedObject(string name, string className, string sid)
        {
            Name = name;
            ClassName = className;
            Sid = sid;
        }

        /// <summary>
        /// Gets the directory class of the object, such as "user".
        /// </summary>
        public string ClassName { get; }

        /// <summary>
        /// Gets the name of the object.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the security identifier in string form, or null when it was not fetched.
        /// </summary>
        public string Sid { get; }
    }
}
