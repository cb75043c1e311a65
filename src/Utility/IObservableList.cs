using System.Collections.Generic;
using System.Collections.Specialized;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// A list that reports its changes, so views can bind to it.
    /// </summary>
    /// <typeparam name="T">The type of the items.</typeparam>
    public interface IObservableList<T> : IList<T>, INotifyCollectionChanged
    {
    }
}
