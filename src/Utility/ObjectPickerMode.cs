namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// One scope of the object picker with the kinds of object it offers there.
    /// </summary>
    public sealed class ObjectPickerMode
    {
        public ObjectPickerMode(ObjectPickerItems items, ObjectPickerScopes scopes)
        {
            Items = items;
            Scopes = scopes;
        }

        public ObjectPickerItems Items { get; }

        public ObjectPickerScopes Scopes { get; }
    }
}
