namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The component for the notebook execution service.
    /// </summary>
    public interface INotebookExecutionSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
    }
}
