/*
 * Tests of the directory path view model's validation, driven only through its public members:
 * each test sets Value, sometimes with BeginEdit, EndEdit or LoadPath, then reads HasErrors,
 * ValidationError, GetErrors("Value"), IsMissing and IsDefault. Blank and relative paths are
 * errors as soon as Value is set, while a file in place of a folder and a missing folder show only
 * after EndEdit. Each test gets its own temporary folder, made by the constructor and removed by
 * Dispose.
 */
using System;
using System.IO;
using System.Linq;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    /// <summary>
    /// The rules of a directory path setting.
    /// </summary>
    public sealed class DirectoryPathTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives a Guid without hyphens; xUnit builds a new instance for each test,
        /// so no two tests share a folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "directory-path-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The last argument true allows a default location; the model built with false in the
        /// default-path test has no UseDefaultCommand.
        /// </summary>
        private readonly DirectoryPathViewModel _path = new DirectoryPathViewModel("FileIngestion", "Output path", "Browse", true);

        public DirectoryPathTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Deletes recursively, since one test writes a file inside the folder.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void BlankPathIsRequired()
        {
            _path.Value = "   ";

            Assert.True(_path.HasErrors);
            Assert.Equal(string.Format(LocalizedStrings.FieldIsRequiredError, "Output path"), _path.ValidationError);
            // The error list for Value holds exactly the message that ValidationError shows.
            Assert.Equal(new object[] { _path.ValidationError }, _path.GetErrors("Value").Cast<object>());
        }

        [Fact]
        public void RelativePathIsAnError()
        {
            _path.Value = Path.Combine("relative", "folder");
            Assert.Equal(LocalizedStrings.MustBeAbsolutePathError, _path.ValidationError);

            _path.Value = _folder;
            Assert.False(_path.HasErrors);
            Assert.Empty(_path.GetErrors("Value"));

            // Loading a valid path over an error tells the view that the error is gone.
            _path.Value = "relative";
            // The handler is attached after the relative path is set, so only a change raised by
            // LoadPath counts.
            var errorsChanged = false;
            _path.ErrorsChanged += (s, e) => errorsChanged = true;
            _path.LoadPath(_folder, false);
            Assert.True(errorsChanged);
            Assert.False(_path.HasErrors);
        }

        [Fact]
        public void FileInsteadOfFolderIsAnErrorWhenEditingEnds()
        {
            var file = Path.Combine(_folder, "file.txt");
            File.WriteAllText(file, string.Empty);

            _path.Value = file;
            // Setting Value to a file is not yet an error; the folder check waits for EndEdit.
            Assert.False(_path.HasErrors);
            _path.EndEdit();

            Assert.Equal(LocalizedStrings.PathMustBeDirectoryError, _path.ValidationError);
            Assert.False(_path.IsMissing);
        }

        [Fact]
        public void MissingFolderIsFlaggedNotAnError()
        {
            _path.Value = Path.Combine(_folder, "absent");
            _path.EndEdit();
            Assert.True(_path.IsMissing);
            // A folder that doesn't exist is flagged as missing but does not block saving as an
            // error would.
            Assert.False(_path.HasErrors);

            _path.Value = _folder;
            _path.EndEdit();
            Assert.False(_path.IsMissing);
        }

        [Fact]
        public void DefaultPathShowsPlaceholderUntilAnotherPathIsSet()
        {
            _path.Value = Path.Combine(_folder, "absent");
            _path.EndEdit();
            _path.LoadPath(null, true);

            Assert.True(_path.IsDefault);
            Assert.False(_path.IsMissing);
            Assert.Equal(LocalizedStrings.UsingDefaultLocation, _path.Value);
            Assert.False(_path.UseDefaultCommand.CanExecute(null));
            _path.BeginEdit();
            // While editing, the placeholder gives way to an empty box; ending the edit with no
            // input brings the default back.
            Assert.Equal(string.Empty, _path.Value);
            _path.EndEdit();
            Assert.Equal(LocalizedStrings.UsingDefaultLocation, _path.Value);
            Assert.True(_path.IsDefault);

            _path.Value = _folder;
            Assert.False(_path.IsDefault);
            Assert.True(_path.UseDefaultCommand.CanExecute(null));
            _path.Value = "relative";
            _path.UseDefaultCommand.Execute(null);
            Assert.True(_path.IsDefault);
            Assert.False(_path.HasErrors);

            var noDefault = new DirectoryPathViewModel("FileMoving", "Root", "Browse", false);
            Assert.Null(noDefault.UseDefaultCommand);
            Assert.Throws<NotSupportedException>(() => noDefault.LoadPath(null, true));
        }
    }
}
