/*
 * Base for the configurable components shown in the configurator. Each component gets a fixed Name
 * and IsTopLevel at construction, plus DisplayName, State and Status, which only derived classes
 * set and which raise a change notification only when the value really changes. Derived classes
 * must supply applying and reverting changes. Showing a component is optional and by default
 * finishes at once.
 */
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    public abstract class ComponentViewModel : ViewModel, IComponentViewModel, IDisposable
    {
        public string DisplayName
        {
            get { return _displayName; }
            protected set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        public bool IsTopLevel { get; }

        public string Name { get; }

        public ComponentState State
        {
            get { return _state; }
            protected set
            {
                if (_state != value)
                {
                    _state = value;
                    OnPropertyChanged("State");
                }
            }
        }

        public string Status
        {
            get { return _status; }
            protected set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// The scheduler is passed in by the caller. After every modified component has applied,
        /// the caller performs whatever restarts the components scheduled on it.
        /// </summary>
        public abstract Task ApplyChangesAsync(IRestartScheduler restartScheduler);

        public virtual Task ShowComponentAsync(CancellationToken token) => Task.CompletedTask;

        public abstract void RevertChanges();

        /// <summary>
        /// DisplayName starts equal to Name, and only a derived class can change it later.
        /// </summary>
        protected ComponentViewModel(string name, bool topLevel)
        {
            _displayName = name;
            Name = name;
            IsTopLevel = topLevel;
        }

        /// <summary>
        /// Once Dispose(bool) has set the disposed flag, repeated calls return early. Cleanup
        /// therefore runs at most once, as long as overrides call the base method.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overrides should call this base method so the flag is set; without it, every later
        /// Dispose call would repeat their cleanup.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }

        private string _displayName;
        private bool _disposed;
        private ComponentState _state;
        private string _status;
    }
}
