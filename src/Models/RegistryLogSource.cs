using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Security;
using Microsoft.Win32;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Provides access to SystemLink log files specified in the Windows registry.
    /// </summary>
    internal sealed class RegistryLogSource : ISystemReportSource, IDisposable
    {
        /// <summary>
        /// Opened lazily on the first enumeration and held until Dispose, so every subkey lookup
        /// during one report reuses a single handle.
        /// </summary>
        private RegistryKey _logsKey;

        // Registry key name used for SystemLink log configuration utility.
        private const string RegistryKeyName = @"SOFTWARE\National Instruments\Skyline\ConfigurationUtility\CurrentVersion\Logs";

        // Registry value name for the path to a log file.
        private const string LogPathValueName = "Path";

        // Registry value name for indicating if subdirectories should be included recursively.
        private const string RecursiveValueName = "Recursive";

        /// <inheritdoc/>
        public Task PrepareReportAsync(SystemReport report, CancellationToken token)
        {
            // Reports without the Logs flag have no log list, so there is nothing to add.
            if (!report.Contents.HasFlag(SystemReportContents.Logs))
            {
                return Task.CompletedTask;
            }

            foreach (var subKeyName in EnumerateLogKeyNames())
            {
                try
                {
                    // Subkey names come from GetSubKeyNames, so _logsKey is non-null whenever this
                    // loop body runs. If a subkey is deleted between enumeration and open, logKey
                    // is null and the next line throws NullReferenceException, which none of the
                    // catches below handle.
                    using (var logKey = _logsKey.OpenSubKey(subKeyName))
                    {
                        string path = logKey.GetStringValue(LogPathValueName);
                        if (string.IsNullOrWhiteSpace(path))
                        {
                            continue;
                        }

                        // Passing null reads the key's default value, which serves as the display
                        // name and falls back to the subkey name.
                        var name = logKey.GetStringValue(null);
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            name = subKeyName;
                        }

                        // A path that is not an existing file is treated as a directory, even when
                        // nothing exists at that path. The report records any later failure in
                        // readme.txt.
                        if (File.Exists(path))
                        {
                            // The subkey name becomes the report key, and SortedList.Add throws on
                            // a duplicate name. That ArgumentException is not among the catches
                            // below, so it leaves the loop.
                            report.AddLogFile(new LogFile(path, subKeyName, name));
                        }
                        else
                        {
                            var recursive = logKey.GetBoolValue(RecursiveValueName);
                            report.AddLogFile(new LogFileDirectory(path, subKeyName, name, recursive ?? false));
                        }
                    }
                }
                catch (FormatException)
                {
                    // Ignore if the registry entry for the subkey is malformed.
                }
                catch (IOException)
                {
                    // Ignore if there is some problem accessing the registry.
                }
                catch (InvalidCastException)
                {
                    // Ignore if the registry entry for the subkey is the wrong type.
                }
                catch (SecurityException)
                {
                    // Ignore if application does not have permission to access the subkey.
                }
                catch (UnauthorizedAccessException)
                {
                    // Ignore if application does not have permission to access the subkey.
                }
            }

            return Task.CompletedTask;
        }

        #region IDisposable Support
        /// <inheritdoc/>
        public void Dispose()
        {
            _logsKey?.Dispose();
            _logsKey = null;
        }
        #endregion

        private IEnumerable<string> EnumerateLogKeyNames()
        {
            try
            {
                if (_logsKey == null)
                {
                    // The 64-bit view is read explicitly so that a 32-bit process still sees the
                    // native key rather than the WOW6432Node copy.
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        _logsKey = hklm.OpenSubKey(RegistryKeyName);
                    }
                }

                if (_logsKey != null)
                {
                    return _logsKey.GetSubKeyNames();
                }
            }
            catch (IOException)
            {
                // Ignore if there is some problem accessing the registry.
            }
            catch (SecurityException)
            {
                // Ignore if application does not have permission to access the key.
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore if application does not have permission to access the key.
            }

            // A missing key or an access failure yields an empty list, so a report is still
            // produced with no registry-listed logs.
            return Enumerable.Empty<string>();
        }
    }
}
