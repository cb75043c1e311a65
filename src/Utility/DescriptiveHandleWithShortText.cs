using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Wraps a descriptive handle and adds a short text, such as the validation error that an
    /// apply issue's longer description explains.
    /// </summary>
    public sealed class DescriptiveHandleWithShortText : IDescriptiveHandle
    {
        private readonly IDescriptiveHandle _handle;

        public DescriptiveHandleWithShortText(IDescriptiveHandle handle, string shortText)
        {
            _handle = handle;
            ShortText = shortText;
        }

        public string Description
        {
            get { return _handle.Description; }
            set { _handle.Description = value; }
        }

        public bool IsClosed => _handle.IsClosed;

        public string ShortText { get; set; }

        public void Dispose()
        {
            _handle.Dispose();
        }
    }
}
