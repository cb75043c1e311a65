namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The component for the file ingestion service.
    /// </summary>
    public interface IFileIngestionSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
    }
}
