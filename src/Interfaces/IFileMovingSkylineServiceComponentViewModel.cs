namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The component for the file moving service.
    /// </summary>
    public interface IFileMovingSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
    }
}
