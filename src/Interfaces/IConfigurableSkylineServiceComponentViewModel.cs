namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// A service component that shows and edits its configuration.
    /// </summary>
    public interface IConfigurableSkylineServiceComponentViewModel : ISkylineServiceComponentViewModel
    {
    }
}
