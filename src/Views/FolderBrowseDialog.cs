/*
 * Wraps the Windows common open dialog, created through COM, as a folder picker. The constructor
 * creates the COM object; callers set Title, optionally subscribe to SelectingFolder, call
 * ShowDialog and then read SelectedFolder. ShowDialog forces folder-only, file-system-only
 * picking, and attaches a FileDialogEvents sink only while the dialog is shown and only if
 * SelectingFolder has subscribers, so a handler can reject the OK click and keep the dialog open.
 * Dispose releases the COM object, after which setting Title or calling ShowDialog throws
 * ObjectDisposedException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    public sealed class FolderBrowseDialog : IDisposable
    {
        #region Constants

        /// <summary>
        /// Passed to Marshal.GetTypeFromCLSID in the constructor to get the COM class that is
        /// instantiated as the IFileDialog.
        /// </summary>
        private static readonly Guid CLSID_FileOpenDialog = new Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7");

        #endregion // Constants

        #region Private data

        private bool _disposed;
        private string _title;
        /// <summary>
        /// Created once in the constructor and released only by Dispose; FileDialogEvents also
        /// reaches it through its owner to register and unregister itself.
        /// </summary>
        private readonly IFileDialog _dialog;

        #endregion // Private data

        #region Public event

        /// <summary>
        /// Occurs before a folder is selected, providing an opportunity to cancel the selection.
        /// </summary>
        public event EventHandler<SelectingFolderEventArgs> SelectingFolder;

        #endregion // Public event

        #region Public properties

        /// <summary>
        /// Gets the path of the folder selected via the folder browse dialog.
        /// </summary>
        public string SelectedFolder { get; private set; }

        /// <summary>
        /// Gets or sets the title of the dialog box.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }

                // SetTitle is called only on a real change, so setting the same title twice calls
                // it once. Since _title starts as null, setting null on a fresh dialog never calls
                // SetTitle.
                if (_title != value)
                {
                    _dialog.SetTitle(value);
                    _title = value;
                }
            }
        }

        #endregion // Public properties

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="FolderBrowseDialog"/> class.
        /// </summary>
        public FolderBrowseDialog()
        {
            // Getting the type from the class id and then Activator.CreateInstance is how the COM
            // object is created without a generated interop assembly.
            Type type = Marshal.GetTypeFromCLSID(CLSID_FileOpenDialog);
            _dialog = (IFileDialog)Activator.CreateInstance(type);
        }

        #endregion // Constructor

        #region Public methods

        /// <summary>
        /// Shows the dialog box.
        /// </summary>
        /// <param name="owner">IntPtr that specifies the handle of the owner window.</param>
        /// <returns>true if the action is the Open button; otherwise, false.</returns>
        public bool ShowDialog(IntPtr owner)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            // Get current options
            FILEOPENDIALOGOPTIONS currentOptions;
            // The existing options are read first and the folder flags are OR-ed in, so whatever
            // defaults the dialog already has are kept.
            _dialog.GetOptions(out currentOptions);

            // Set folder opition specific options
            currentOptions |= FILEOPENDIALOGOPTIONS.PICKFOLDERS | FILEOPENDIALOGOPTIONS.FORCEFILESYSTEM | FILEOPENDIALOGOPTIONS.DONTADDTORECENT;
            _dialog.SetOptions(currentOptions);

            // Handle events
            FileDialogEvents fileDialogEvents = null;
            // With no subscribers there is nothing to veto, so no sink is registered and the
            // result is read directly after Show returns.
            if (this.SelectingFolder != null)
            {
                fileDialogEvents = new FileDialogEvents(this);
            }

            try
            {
                // Show dialog box
                int hr = _dialog.Show(owner);

                // Handle errors
                if (hr == ErrorCancelledAsHR)
                {
                    // A user cancel is reported as false rather than an exception, and
                    // SelectedFolder keeps its earlier value.
                    return false;
                }

                // Any other failure HRESULT becomes an exception, typically a COMException;
                // DirectoryPath.BrowseForPath catches that type and shows it in a message box.
                Marshal.ThrowExceptionForHR(hr);

                // When the sink ran, it already read and approved the path in OnFileOk; otherwise
                // the path is read now. A null Result from the sink also falls back to
                // GetResultPath.
                this.SelectedFolder = fileDialogEvents?.Result ?? this.GetResultPath();
                return true;
            }
            finally
            {
                // Disposing the sink unregisters it from the dialog whether Show succeeded, was
                // cancelled or threw.
                fileDialogEvents?.Dispose();
            }
        }

        /// <summary>
        /// Releases all resources used by the <see cref="FolderBrowseDialog"/>.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing, so the COM object is released at most once.
            if (_disposed)
            {
                return;
            }

            Marshal.ReleaseComObject(_dialog);
            _disposed = true;
        }

        #endregion // Public methods

        #region Helper functions

        private string GetResultPath()
        {
            IShellItem result;
            // Valid only after the user confirmed a choice; it is called from ShowDialog after a
            // successful Show, or from OnFileOk while the dialog is still open.
            _dialog.GetResult(out result);

            try
            {
                string resultPath;
                result.GetDisplayName(SIGDN.FILESYSPATH, out resultPath);
                return resultPath;
            }
            finally
            {
                // The shell item is released in finally so it is freed even when GetDisplayName
                // throws.
                Marshal.ReleaseComObject(result);
            }
        }

        /// <summary>
        /// Returns true when the selection should be cancelled, and false when there are no
        /// handlers. The handler is copied to a local first so that an unsubscription between the
        /// null check and the call cannot leave a null delegate. All handlers share one args
        /// object, so a handler sees Cancel as left by the ones before it.
        /// </summary>
        private bool OnSelectingFolder(string folder)
        {
            var handler = this.SelectingFolder;
            if (handler == null)
            {
                return false;
            }

            var e = new SelectingFolderEventArgs(folder);
            handler(this, e);
            return e.Cancel;
        }

        #endregion // Helper functions

        #region Helper types

        /// <summary>
        /// Show's result is compared with ErrorCancelledAsHR; OnFileOk returns S_OK or S_FALSE, and
        /// every other callback returns E_NOTIMPL.
        /// </summary>
        private const int ErrorCancelledAsHR = unchecked((int)0x800704C7);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int S_OK = 0x00000000;
        private const int S_FALSE = 0x00000001;

        /// <summary>
        /// Method order must match the COM vtable order exactly, since calls go by slot and not by
        /// name. Show is marked PreserveSig so its HRESULT comes back as a value that ShowDialog
        /// can test for a cancel instead of an exception.
        /// </summary>
        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            // Defined on IModalWindow - repeated here due to requirements of COM interop
            [PreserveSig]
            int Show(IntPtr hwndOwner);

            // IFileDialog-Specific methods
            int SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
            int SetFileTypeIndex(uint iFileType);
            int GetFileTypeIndex(out uint piFileType);
            int Advise(IFileDialogEvents pfde, out uint pdwCookie);

            /// <summary>
            /// PreserveSig makes a failed Unadvise return a code instead of throwing, which
            /// FileDialogEvents.Dispose relies on.
            /// </summary>
            [PreserveSig]
            int Unadvise(uint dwCookie);

            int SetOptions(FILEOPENDIALOGOPTIONS fos);
            int GetOptions(out FILEOPENDIALOGOPTIONS pfos);
            int SetDefaultFolder(IntPtr psi);
            int SetFolder(IntPtr psi);
            int GetFolder(out IntPtr ppsi);
            int GetCurrentSelection(out IntPtr ppsi);
            int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            int GetFileName(out IntPtr pszName);
            int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            int SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            int SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            int GetResult(out IShellItem ppsi);
            int AddPlace(IntPtr psi, uint fdap);
            int SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            int Close(int hr);
            int SetClientGuid(IntPtr guid);
            int ClearClientData();
            int SetFilter(IntPtr pFilter);
        }

        /// <summary>
        /// Callback interface the dialog calls into; every method is PreserveSig so the returned
        /// int goes back to the dialog as the HRESULT.
        /// </summary>
        [ComImport]
        [Guid("973510db-7d7f-452b-8975-74a85828d354")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialogEvents
        {
            [PreserveSig]
            int OnFileOk(IFileDialog pfd);

            [PreserveSig]
            int OnFolderChanging(IFileDialog pfd, IShellItem psiFolder);

            [PreserveSig]
            int OnFolderChange(IFileDialog pfd);

            [PreserveSig]
            int OnSelectionChange(IFileDialog pfd);

            [PreserveSig]
            int OnShareViolation(IFileDialog pfd, IShellItem psi, IntPtr pResponse);

            [PreserveSig]
            int OnTypeChange(IFileDialog pfd);

            [PreserveSig]
            int OnOverwrite(IFileDialog pfd, IShellItem psi, IntPtr pResponse);
        }

        /// <summary>
        /// Bit flags combined with OR; ShowDialog adds only PICKFOLDERS, FORCEFILESYSTEM and
        /// DONTADDTORECENT.
        /// </summary>
        [Flags]
        private enum FILEOPENDIALOGOPTIONS : uint
        {
            OVERWRITEPROMPT = 0x00000002,
            STRICTFILETYPES = 0x00000004,
            NOCHANGEDIR = 0x00000008,
            PICKFOLDERS = 0x00000020,
            FORCEFILESYSTEM = 0x00000040,
            ALLNONSTORAGEITEMS = 0x00000080,
            NOVALIDATE = 0x00000100,
            ALLOWMULTISELECT = 0x00000200,
            PATHMUSTEXIST = 0x00000800,
            FILEMUSTEXIST = 0x00001000,
            CREATEPROMPT = 0x00002000,
            SHAREAWARE = 0x00004000,
            NOREADONLYRETURN = 0x00008000,
            NOTESTFILECREATE = 0x00010000,
            HIDEMRUPLACES = 0x00020000,
            HIDEPINNEDPLACES = 0x00040000,
            NODEREFERENCELINKS = 0x00100000,
            DONTADDTORECENT = 0x02000000,
            FORCESHOWHIDDEN = 0x10000000,
            DEFAULTNOMINIMODE = 0x20000000,
            FORCEPREVIEWPANEON = 0x40000000,
            SUPPORTSTREAMABLEITEMS = 0x80000000
        }

        [ComImport]
        [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            int BindToHandler(IntPtr pbc, IntPtr bhid, IntPtr riid, out IntPtr ppv);
            int GetParent(out IShellItem ppsi);

            int GetDisplayName(SIGDN sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            int GetAttributes(uint sfgaoMask, out IntPtr psfgaoAttribs);
            int Compare(ref IShellItem psi, uint hint, out int piOrder);
        }

        /// <summary>
        /// Only FILESYSPATH is used, in GetResultPath, to get a plain file-system path for the
        /// selected item.
        /// </summary>
        private enum SIGDN : int
        {
            NORMALDISPLAY = 0,
            PARENTRELATIVEPARSING = unchecked((int)0x80018001),
            DESKTOPABSOLUTEPARSING = unchecked((int)0x80028000),
            PARENTRELATIVEEDITING = unchecked((int)0x80031001),
            DESKTOPABSOLUTEEDITING = unchecked((int)0x8004c000),
            FILESYSPATH = unchecked((int)0x80058000),
            URL = unchecked((int)0x80068000),
            PARENTRELATIVEFORADDRESSBAR = unchecked((int)0x8007c001),
            PARENTRELATIVE = unchecked((int)0x80080001),
            PARENTRELATIVEFORUI = unchecked((int)0x80094001),
        }

        /// <summary>
        /// Event sink that lets SelectingFolder handlers approve or reject the OK click before the
        /// dialog closes. It lives only for one ShowDialog call and keeps the chosen path in
        /// Result.
        /// </summary>
        private sealed class FileDialogEvents : IFileDialogEvents, IDisposable
        {
            private readonly uint _cookie;
            private readonly FolderBrowseDialog _owner;

            public FileDialogEvents(FolderBrowseDialog owner)
            {
                _owner = owner;
                // The cookie returned by Advise is stored because Dispose needs it to unregister
                // this sink.
                _owner._dialog.Advise(this, out _cookie);
            }

            public string Result { get; private set; }

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "NationalInstruments.Skyline.ServerConfigurator.Views.FolderBrowseDialog+IFileDialog.Unadvise(System.UInt32)", Justification = "Can't throw from Dispose")]
            public void Dispose()
            {
                _owner._dialog.Unadvise(_cookie);
            }

            /// <summary>
            /// Runs when the user clicks OK. If a handler cancels, Result is cleared and S_FALSE is
            /// returned, which keeps the dialog open so the user can pick another folder; S_OK lets
            /// it close with Result set.
            /// </summary>
            public int OnFileOk(IFileDialog pfd)
            {
                try
                {
                    this.Result = _owner.GetResultPath();

                    try
                    {
                        if (_owner.OnSelectingFolder(this.Result))
                        {
                            this.Result = null;
                            return S_FALSE;
                        }
                    }
                    catch
                    {
                        // Result is cleared before rethrowing, so a path a handler failed on is
                        // not left behind for ShowDialog to report.
                        this.Result = null;
                        throw;
                    }

                    return S_OK;
                }
                finally
                {
                    Marshal.ReleaseComObject(pfd);
                }
            }

            /// <summary>
            /// This and the remaining callbacks do no work and report E_NOTIMPL; only OnFileOk
            /// takes part in the selection.
            /// </summary>
            public int OnFolderChanging(IFileDialog pfd, IShellItem psiFolder)
            {
                Marshal.ReleaseComObject(pfd);
                Marshal.ReleaseComObject(psiFolder);
                return E_NOTIMPL;
            }

            public int OnFolderChange(IFileDialog pfd)
            {
                Marshal.ReleaseComObject(pfd);
                return E_NOTIMPL;
            }

            public int OnSelectionChange(IFileDialog pfd)
            {
                Marshal.ReleaseComObject(pfd);
                return E_NOTIMPL;
            }

            public int OnShareViolation(IFileDialog pfd, IShellItem psi, IntPtr pResponse)
            {
                Marshal.ReleaseComObject(pfd);
                Marshal.ReleaseComObject(psi);
                return E_NOTIMPL;
            }

            public int OnTypeChange(IFileDialog pfd)
            {
                Marshal.ReleaseComObject(pfd);
                return E_NOTIMPL;
            }

            public int OnOverwrite(IFileDialog pfd, IShellItem psi, IntPtr pResponse)
            {
                Marshal.ReleaseComObject(pfd);
                Marshal.ReleaseComObject(psi);
                return E_NOTIMPL;
            }
        }

        #endregion // Helper types
    }
}
