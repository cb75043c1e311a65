/*
 * Wraps the Windows directory object picker COM component so a user can choose users, groups,
 * built-in or service accounts from local or domain scopes and get back each choice's name, class
 * and string SID. The constructor creates the COM object, and SetModes initializes it: each
 * ObjectPickerMode becomes one scope record, the first one is marked as the starting scope, and
 * the objectSid attribute is requested. ShowDialog runs the modal dialog, reads the selection list
 * from the HGLOBAL of the returned data object, and converts it with DSSelectionListToArray.
 * Dispose releases the COM object, after which ShowDialog throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Owns one COM picker instance for its whole lifetime and releases it in Dispose.
    /// </summary>
    internal sealed class ObjectPickerDialog : IDisposable
    {
        /// <summary>
        /// Set only by Dispose. It is checked by Dispose and by ShowDialog.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Typed native array handle, so that DSOP_INIT_INFO can carry the scope records as a
        /// handle field. AllocateHandle creates the handle and fills it from the collection in one
        /// step.
        /// </summary>
        private class SafeScopeArrayHandle : SafeStructArrayHandle<DSOP_SCOPE_INIT_INFO>
        {
            public static SafeScopeArrayHandle AllocateHandle(ICollection<DSOP_SCOPE_INIT_INFO> scopes)
            {
                var handle = new SafeScopeArrayHandle();
                handle.Allocate(scopes);
                return handle;
            }
        }

        /// <summary>
        /// The only attribute name handed to the picker. DSSelectionListToArray accepts at most one
        /// fetched attribute and treats it as the SID.
        /// </summary>
        private const string SidAttributeName = "objectSid";

        #region Interfaces

        /// <summary>
        /// PreserveSig makes failure HRESULTs come back as ints, which callers pass to
        /// Marshal.ThrowExceptionForHR. Because the interface is IUnknown-based, its methods must
        /// stay in vtable order.
        /// </summary>
        [ComImport]
        [Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDsObjectPicker
        {
            [PreserveSig] int Initialize(ref DSOP_INIT_INFO pInitInfo);
            /// <summary>
            /// ShowDialog treats a null ppdoSelections as no selection and returns false.
            /// </summary>
            [PreserveSig] int InvokeDialog(IntPtr hwndParent, out NativeMethods.IDataObject ppdoSelections);
        }

        #endregion

        #region Native Structures

        /// <summary>
        /// Uplevel filter bits. PopulateScopeItems ORs them into flBothModes only.
        /// </summary>
        [Flags]
        private enum DSOP_FILTER : uint
        {
            INCLUDE_ADVANCED_VIEW = 0x0001,
            USERS = 0x0002,
            BUILTIN_GROUPS = 0x0004,
            WELL_KNOWN_PRINCIPALS = 0x0008,
            UNIVERSAL_GROUPS_DL = 0x0010,
            UNIVERSAL_GROUPS_SE = 0x0020,
            GLOBAL_GROUPS_DL = 0x0040,
            GLOBAL_GROUPS_SE = 0x0080,
            DOMAIN_LOCAL_GROUPS_DL = 0x0100,
            DOMAIN_LOCAL_GROUPS_SE = 0x0200,
            CONTACTS = 0x0400,
            COMPUTERS = 0x0800,
            SERVICE_ACCOUNTS = 0x1000,
            PASSWORDSETTINGS_OBJECTS = 0x2000
        }

        /// <summary>
        /// Every value carries the high bit, so OR-ing values keeps it set; for example, USERS |
        /// LOCAL_GROUPS gives 0x80000003.
        /// </summary>
        [Flags]
        private enum DSOP_DOWNLEVEL_FILTER : uint
        {
            USERS = 0x80000001,
            LOCAL_GROUPS = 0x80000002,
            GLOBAL_GROUPS = 0x80000004,
            COMPUTERS = 0x80000008,
            WORLD = 0x80000010,
            AUTHENTICATED_USER = 0x80000020,
            ANONYMOUS = 0x80000040,
            BATCH = 0x80000080,
            CREATOR_OWNER = 0x80000100,
            CREATOR_GROUP = 0x80000200,
            DIALUP = 0x80000400,
            INTERACTIVE = 0x80000800,
            NETWORK = 0x80001000,
            SERVICE = 0x80002000,
            SYSTEM = 0x80004000,
            EXCLUDE_BUILTIN_GROUPS = 0x80008000,
            TERMINAL_SERVER = 0x80010000,
            ALL_WELLKNOWN_SIDS = 0x80020000,
            LOCAL_SERVICE = 0x80040000,
            NETWORK_SERVICE = 0x80080000,
            REMOTE_LOGON = 0x80100000,
            INTERNET_USER = 0x80200000,
            OWNER_RIGHTS = 0x80400000,
            SERVICES = 0x80800000,
            LOCAL_LOGON = 0x81000000,
            THIS_ORG_CERT = 0x82000000,
            IIS_APP_POOL = 0x84000000,
            ALL_APP_PACKAGES = 0x88000000,
            LOCAL_ACCOUNTS = 0x90000000,
        }

        /// <summary>
        /// SetModes sets MULTISELECT only when multiSelect is true.
        /// </summary>
        [Flags]
        private enum DSOP_FLAG : uint
        {
            MULTISELECT = 0x0001,
            SKIP_TARGET_COMPUTER_DC_CHECK = 0x0002
        }

        /// <summary>
        /// Passed by ref to Initialize, so the field order must match the native layout. cbSize is
        /// filled with Marshal.SizeOf of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DSOP_INIT_INFO
        {
            public uint cbSize;
            public string pwzTargetComputer;
            public uint cDsScopeInfos;
            public SafeScopeArrayHandle aDsScopeInfos;
            public DSOP_FLAG flOptions;
            public uint cAttributesToFetch;
            public SafeStringArrayHandle apwzAttributeNames;
        }

        /// <summary>
        /// SetModes adds STARTING_SCOPE to the first record; PopulateScopeItems adds the
        /// DEFAULT_FILTER bits. A record left with flScope zero before STARTING_SCOPE is added is
        /// rejected.
        /// </summary>
        [Flags]
        private enum DSOP_SCOPE_FLAG : uint
        {
            STARTING_SCOPE = 0x0001,
            WANT_PROVIDER_WINNT = 0x0002,
            WANT_PROVIDER_LDAP = 0x0004,
            WANT_PROVIDER_GC = 0x0008,
            WANT_SID_PATH = 0x0010,
            WANT_DOWNLEVEL_BUILTIN_PATH = 0x0020,
            DEFAULT_FILTER_USERS = 0x0040,
            DEFAULT_FILTER_GROUPS = 0x0080,
            DEFAULT_FILTER_COMPUTERS = 0x0100,
            DEFAULT_FILTER_CONTACTS = 0x0200,
            DEFAULT_FILTER_SERVICE_ACCOUNTS = 0x0400,
            DEFAULT_FILTER_PASSWORDSETTINGS_OBJECTS = 0x0800
        }

        /// <summary>
        /// Built from ObjectPickerScopes by ScopesToScopeType; zero is never returned.
        /// </summary>
        [Flags]
        private enum DSOP_SCOPE_TYPE : uint
        {
            TARGET_COMPUTER = 0x0001,
            UPLEVEL_JOINED_DOMAIN = 0x0002,
            DOWNLEVEL_JOINED_DOMAIN = 0x0004,
            ENTERPRISE_DOMAIN = 0x0008,
            GLOBAL_CATALOG = 0x0010,
            EXTERNAL_UPLEVEL_DOMAIN = 0x0020,
            EXTERNAL_DOWNLEVEL_DOMAIN = 0x0040,
            WORKGROUP = 0x0080,
            USER_ENTERED_UPLEVEL_SCOPE = 0x0100,
            USER_ENTERED_DOWNLEVEL_SCOPE = 0x0200
        }

        /// <summary>
        /// Embedded in DSOP_FILTER_FLAGS, which is embedded in DSOP_SCOPE_INIT_INFO, so all three
        /// sit inline in each scope record.
        /// </summary>
        private struct DSOP_UPLEVEL_FILTER_FLAGS
        {
            public DSOP_FILTER flBothModes;
            public DSOP_FILTER flMixedModeOnly;
            public DSOP_FILTER flNativeModeOnly;
        }

        /// <summary>
        /// One record per ObjectPickerMode; pwzDcName, pwzADsPath and hr are left at their
        /// defaults.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DSOP_SCOPE_INIT_INFO
        {
            public uint cbSize;
            public DSOP_SCOPE_TYPE flType;
            public DSOP_SCOPE_FLAG flScope;
            public DSOP_FILTER_FLAGS FilterFlags;
            public string pwzDcName;
            public string pwzADsPath;
            public int hr;
        }

        private struct DSOP_FILTER_FLAGS
        {
            public DSOP_UPLEVEL_FILTER_FLAGS Uplevel;
            public DSOP_DOWNLEVEL_FILTER flDownlevel;
        }

        /// <summary>
        /// Copied one at a time out of the locked HGLOBAL. Only pwzName, pwzClass and
        /// pvarFetchedAttributes are used, and PtrToStructure copies the strings into managed
        /// memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DS_SELECTION
        {
            public string pwzName;
            public string pwzADsPath;
            public string pwzClass;
            public string pwzUPN;
            public IntPtr pvarFetchedAttributes;
            public uint flScopeType;
        }

        /// <summary>
        /// Leading part of the native selection list. The DS_SELECTION records start immediately
        /// after it, at Marshal.SizeOf of this header.
        /// </summary>
        private struct DS_SELECTION_LIST_Header
        {
            public uint cItems;
            public uint cFetchedAttributes;
        }
        #endregion

        private static readonly Guid CLSID_DsObjectPicker = new Guid("17D6CCD8-3B7B-11D2-B9E0-00C04FD8DBF7");
        /// <summary>
        /// Registered in ShowDialog to get the clipboard format id under which the data object
        /// holds the selection list.
        /// </summary>
        private static readonly string CFSTR_DSOP_DS_SELECTION_LIST = "CFSTR_DSOP_DS_SELECTION_LIST";

        /// <summary>
        /// Created in the constructor and released in Dispose.
        /// </summary>
        private IDsObjectPicker _picker;

        /// <summary>
        /// Activates the COM class by CLSID, so any activation failure surfaces here rather than in
        /// SetModes or ShowDialog.
        /// </summary>
        public ObjectPickerDialog()
        {
            var type = Marshal.GetTypeFromCLSID(CLSID_DsObjectPicker);
            _picker = (IDsObjectPicker)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Null or empty modes throw before any native call. A mode with no scopes or no items
        /// throws from the helpers, also before Initialize. For example, SetModes(true, a, b)
        /// builds two records, marks a's as STARTING_SCOPE, and sets MULTISELECT.
        /// </summary>
        public void SetModes(bool multiSelect, params ObjectPickerMode[] modes)
        {
            if (modes is null)
            {
                throw new ArgumentNullException(nameof(modes));
            }

            if (modes.Length == 0)
            {
                throw new ArgumentException("Must specify at least one mode", nameof(modes));
            }

            var scopes = new List<DSOP_SCOPE_INIT_INFO>(modes.Length);

            foreach (var mode in modes)
            {
                // cbSize is the marshaled size of the record, and the scope type comes from
                // ScopesToScopeType, which throws on an empty scope set.
                var scope = new DSOP_SCOPE_INIT_INFO
                {
                    cbSize = (uint)Marshal.SizeOf(default(DSOP_SCOPE_INIT_INFO)),
                    flType = ScopesToScopeType(mode.Scopes),
                };

                PopulateScopeItems(mode.Items, ref scope);

                // Only the first record gets STARTING_SCOPE, so modes[0] decides which scope the
                // dialog opens on.
                if (scopes.Count == 0)
                {
                    scope.flScope |= DSOP_SCOPE_FLAG.STARTING_SCOPE;
                }

                scopes.Add(scope);
            }

            // cAttributesToFetch is 1 to match the single-element attribute name array allocated
            // below.
            var info = new DSOP_INIT_INFO
            {
                cbSize = (uint)Marshal.SizeOf(default(DSOP_INIT_INFO)),
                cDsScopeInfos = (uint)scopes.Count,
                cAttributesToFetch = 1,
            };

            if (multiSelect)
            {
                info.flOptions = DSOP_FLAG.MULTISELECT;
            }

            // Both native arrays exist only for the Initialize call; the using blocks dispose them
            // as soon as it returns or throws.
            using (info.aDsScopeInfos = SafeScopeArrayHandle.AllocateHandle(scopes))
            using (info.apwzAttributeNames = SafeStringArrayHandle.AllocateHandle(new[] { SidAttributeName }))
            {
                // A failing HRESULT from Initialize becomes an exception here.
                Marshal.ThrowExceptionForHR(_picker.Initialize(ref info));
            }
        }

        /// <summary>
        /// Returns true with the picked objects, or false with objects set to null when the dialog
        /// returns no data object. A zero owner handle is rejected before the dialog is shown.
        /// </summary>
        public bool ShowDialog(IntPtr owner, out PickedObject[] objects)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (owner == IntPtr.Zero)
            {
                throw new ArgumentException("Object picker dialog must have an owner", nameof(owner));
            }

            // Failure HRESULTs throw; a success code with a null data object goes to the false
            // branch below.
            Marshal.ThrowExceptionForHR(_picker.InvokeDialog(owner, out NativeMethods.IDataObject results));

            if (results is null)
            {
                objects = null;
                return false;
            }

            // Asks for the selection list as content, covering all items (lindex -1), in global
            // memory.
            var format = new NativeMethods.FORMATETC
            {
                cfFormat = (ushort)NativeMethods.RegisterClipboardFormat(CFSTR_DSOP_DS_SELECTION_LIST),
                dwAspect = NativeMethods.DVASPECT.CONTENT,
                lindex = -1,
                tymed = NativeMethods.TYMED.HGLOBAL
            };

            var medium = new NativeMethods.STGMEDIUM
            {
                tymed = NativeMethods.TYMED.HGLOBAL
            };

            // From here on, the outer finally releases the medium whether or not the checks below
            // pass.
            Marshal.ThrowExceptionForHR(results.GetData(ref format, ref medium));
            try
            {
                // Rejects anything other than a non-null HGLOBAL, so that GlobalLock only ever
                // receives a global memory handle.
                if (medium.tymed != NativeMethods.TYMED.HGLOBAL || medium.data == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Retrieved medium did not contain an HGLOBAL");
                }

                // The locked pointer is valid only until GlobalUnlock in the finally, so
                // DSSelectionListToArray copies everything it needs into managed objects before
                // returning.
                var listPtr = NativeMethods.GlobalLock(medium.data);
                try
                {
                    if (listPtr == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Retrieved medium contained a null HGLOBAL");
                    }

                    objects = DSSelectionListToArray(listPtr);
                    return true;
                }
                finally
                {
                    NativeMethods.GlobalUnlock(medium.data);
                }
            }
            finally
            {
                NativeMethods.ReleaseStgMedium(ref medium);
            }
        }

        /// <summary>
        /// A second call returns early, so the COM object is released at most once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Marshal.ReleaseComObject(_picker);

            _disposed = true;
        }

        /// <summary>
        /// Reads the header, then walks cItems DS_SELECTION records laid out back to back after it.
        /// With cItems 2 and one fetched attribute, it reads two records, decodes each record's own
        /// VARIANT, and returns two PickedObjects. If no attribute was fetched, every SID is null;
        /// if more than one was fetched, it throws. The attribute silences the warning for the
        /// ignored SafeArrayUnaccessData result.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "NationalInstruments.Skyline.ServerConfigurator.NativeMethods.SafeArrayUnaccessData(System.IntPtr)",
            Justification = "Status check unnecessary")]
        private static PickedObject[] DSSelectionListToArray(IntPtr listPtr)
        {
            var header = Marshal.PtrToStructure<DS_SELECTION_LIST_Header>(listPtr);
            var selPtr = listPtr + Marshal.SizeOf(default(DS_SELECTION_LIST_Header));
            var selSize = Marshal.SizeOf(default(DS_SELECTION));

            // Sized from cItems, so a count of zero yields an empty array and a successful true
            // result.
            var objects = new PickedObject[header.cItems];

            if (header.cFetchedAttributes > 1)
            {
                throw new InvalidOperationException("Unexpected number of retrieved attributes");
            }

            // The index is a long so it can cover the full uint range of cItems.
            for (long index = 0; index < header.cItems; ++index)
            {
                var sel = Marshal.PtrToStructure<DS_SELECTION>(selPtr);

                string sid = null;
                if (header.cFetchedAttributes >= 1)
                {
                    // pvarFetchedAttributes points at the first VARIANT; only that one is read,
                    // because at most one attribute is allowed.
                    var variant = Marshal.PtrToStructure<NativeMethods.VARIANT>(sel.pvarFetchedAttributes);

                    // Only this exact vt combination is decoded as SID bytes. EMPTY leaves sid
                    // null, and any other type throws.
                    if (variant.vt == (NativeMethods.VARTYPE.NULL | NativeMethods.VARTYPE.I1 | NativeMethods.VARTYPE.ARRAY))
                    {
                        // Locks the safe array and yields a pointer to its data, the binary SID.
                        // The finally below pairs this with SafeArrayUnaccessData.
                        Marshal.ThrowExceptionForHR(NativeMethods.SafeArrayAccessData(variant.data1, out IntPtr sidPtr));
                        try
                        {
                            var sidCvt = IntPtr.Zero;
                            try
                            {
                                // The converted string is freed with LocalFree in the finally. On
                                // failure, the Win32Exception is built from the last Win32 error.
                                if (!NativeMethods.ConvertSidToStringSid(sidPtr, out sidCvt))
                                {
                                    throw new Win32Exception();
                                }

                                sid = Marshal.PtrToStringUni(sidCvt);
                            }
                            finally
                            {
                                if (sidCvt != IntPtr.Zero)
                                {
                                    NativeMethods.LocalFree(sidCvt);
                                }
                            }
                        }
                        finally
                        {
                            NativeMethods.SafeArrayUnaccessData(variant.data1);
                        }
                    }
                    else if (variant.vt != NativeMethods.VARTYPE.EMPTY)
                    {
                        throw new InvalidOperationException("Unexpected variant type for SID attribute");
                    }
                }

                objects[index] = new PickedObject(sel.pwzName, sel.pwzClass, sid);

                // Advances by the marshaled record size, matching the back-to-back layout.
                selPtr += selSize;
            }

            return objects;
        }

        /// <summary>
        /// ORs bits into the scope record for each item flag. For example, Users|Builtin sets
        /// DEFAULT_FILTER_USERS and DEFAULT_FILTER_SERVICE_ACCOUNTS, uplevel USERS, and downlevel
        /// USERS|SYSTEM|LOCAL_SERVICE|NETWORK_SERVICE.
        /// </summary>
        private static void PopulateScopeItems(ObjectPickerItems items, ref DSOP_SCOPE_INIT_INFO scope)
        {
            if (items.HasFlag(ObjectPickerItems.Users))
            {
                // Exact match for domain (not well-known) users.
                scope.flScope |= DSOP_SCOPE_FLAG.DEFAULT_FILTER_USERS;
                scope.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.USERS;
                scope.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.USERS;
            }

            if (items.HasFlag(ObjectPickerItems.Groups))
            {
                // Exact match for domain (not well-known) groups.
                scope.flScope |= DSOP_SCOPE_FLAG.DEFAULT_FILTER_GROUPS;
                scope.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.UNIVERSAL_GROUPS_SE | DSOP_FILTER.GLOBAL_GROUPS_SE | DSOP_FILTER.DOMAIN_LOCAL_GROUPS_SE;
                scope.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.LOCAL_GROUPS | DSOP_DOWNLEVEL_FILTER.GLOBAL_GROUPS;
            }

            // Builtin only widens Users or Groups chosen in the same mode, so Builtin alone adds
            // nothing and ends in the exception below.
            if (items.HasFlag(ObjectPickerItems.Builtin))
            {
                if (items.HasFlag(ObjectPickerItems.Users))
                {
                    scope.flScope |= DSOP_SCOPE_FLAG.DEFAULT_FILTER_SERVICE_ACCOUNTS;
                    scope.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.SYSTEM | DSOP_DOWNLEVEL_FILTER.LOCAL_SERVICE | DSOP_DOWNLEVEL_FILTER.NETWORK_SERVICE;
                }

                if (items.HasFlag(ObjectPickerItems.Groups))
                {
                    scope.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.BUILTIN_GROUPS;
                    scope.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.ALL_WELLKNOWN_SIDS;
                }
            }

            if (items.HasFlag(ObjectPickerItems.ServiceAccounts))
            {
                scope.flScope |= DSOP_SCOPE_FLAG.DEFAULT_FILTER_SERVICE_ACCOUNTS;
                scope.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.SERVICE_ACCOUNTS;
            }

            // Every branch that adds filter bits also sets a flScope bit, either directly or
            // through Users or Groups. A zero flScope therefore means the mode selected nothing.
            if (scope.flScope == 0)
            {
                throw new ArgumentException("Mode must include at least one item");
            }
        }

        /// <summary>
        /// Maps scope flags by OR. For example, Local|Domain gives
        /// TARGET_COMPUTER|ENTERPRISE_DOMAIN|GLOBAL_CATALOG. A value with none of the four
        /// recognized flags throws.
        /// </summary>
        private static DSOP_SCOPE_TYPE ScopesToScopeType(ObjectPickerScopes scopes)
        {
            var type = default(DSOP_SCOPE_TYPE);

            if (scopes.HasFlag(ObjectPickerScopes.Local))
            {
                type |= DSOP_SCOPE_TYPE.TARGET_COMPUTER;
            }

            if (scopes.HasFlag(ObjectPickerScopes.Domain))
            {
                type |= DSOP_SCOPE_TYPE.ENTERPRISE_DOMAIN | DSOP_SCOPE_TYPE.GLOBAL_CATALOG;
            }

            if (scopes.HasFlag(ObjectPickerScopes.ExternalDomain))
            {
                type |= DSOP_SCOPE_TYPE.EXTERNAL_UPLEVEL_DOMAIN;
            }

            if (scopes.HasFlag(ObjectPickerScopes.JoinedDomain))
            {
                type |= DSOP_SCOPE_TYPE.UPLEVEL_JOINED_DOMAIN;
            }

            if (type == default)
            {
                throw new ArgumentException("Mode must contain at least one scope");
            }

            return type;
        }
    }
}
