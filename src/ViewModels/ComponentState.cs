/*
 * Enumerates three component states: None, Good and Bad.
 */
#region Using Directives
#endregion

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    public enum ComponentState
    {
        /// <summary>
        /// None is zero, so unassigned fields default to it.
        /// </summary>
        None,
        Good,
        Bad
    }
}
