namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// One file moving destination.
    /// </summary>
    public interface IFileMovingDestinationViewModel
    {
    }
}
