using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// This class is an abstract class that contains common MV-VM methods, properties, 
    /// and data members used by all the associated view models. Since this class does not
    /// take any dependencies at this level, all of its methods are scoped as virtual in
    /// case any derived classes want to provide other functionality on their own.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fires the PropertyChanged event when a property changes.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "Required for CallerMemberName")]
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // With CallerMemberName, a call without arguments reports the calling property's name.
            // Derived classes that pass explicit strings must keep them equal to the property
            // names.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// This event is invoked from the OnPropertyChanged method which is later overridden
        /// by derived classes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
