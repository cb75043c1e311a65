namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The main window's view model.
    /// </summary>
    public interface IMainViewModel
    {
    }
}
