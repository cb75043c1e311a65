using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    /// <summary>
    /// Reads and writes the account of a service descriptor, the JSON file that describes a
    /// service. Writing the file back keeps every other property as it was read.
    /// </summary>
    public sealed class ServiceDescriptorUtilities
    {
        /// <summary>
        /// The name of the file, in the application data directory, that holds the public key
        /// used to encrypt account passwords, as RSA key XML.
        /// </summary>
        public const string PublicKeyFileName = "ServiceDescriptorPublicKey.xml";

        private const string UserAccountNameProperty = "UserAccountName";
        private const string UserAccountPasswordProperty = "UserAccountPassword";

        private JObject _descriptor;

        /// <summary>
        /// Gets whether a service descriptor file has been read.
        /// </summary>
        public bool IsFileLoaded => _descriptor != null;

        /// <summary>
        /// Loads the public key used to encrypt account passwords.
        /// </summary>
        /// <returns>A provider holding the key from the file, or null when no key can be loaded.</returns>
        public static RSACryptoServiceProvider GetPublicKey()
        {
            try
            {
                var xml = File.ReadAllText(Path.Combine(SkylinePathConstants.ApplicationDataDirectory, PublicKeyFileName));
                var rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(xml);
                return rsa;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (SecurityException)
            {
                return null;
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (XmlSyntaxException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a service descriptor file.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        public async Task ReadServiceDescriptorFileAsync(string path)
        {
            _descriptor = null;
            using (var reader = new StreamReader(path, Encoding.UTF8))
            {
                _descriptor = JObject.Parse(await reader.ReadToEndAsync().ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Writes the loaded service descriptor to a file.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        public async Task WriteServiceDescriptorFileAsync(string path)
        {
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                await writer.WriteAsync(_descriptor.ToString(Formatting.Indented)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gets the account the service runs as.
        /// </summary>
        /// <param name="name">The account name or "*"-prefixed SID, or null when none is set.</param>
        /// <param name="password">The encrypted password, or null when none is set.</param>
        public void GetUserAccountCredentials(out string name, out string password)
        {
            name = (string)_descriptor[UserAccountNameProperty];
            password = (string)_descriptor[UserAccountPasswordProperty];
        }

        /// <summary>
        /// Sets the account the service runs as. A null value removes the property.
        /// </summary>
        /// <param name="name">The account name or "*"-prefixed SID.</param>
        /// <param name="password">The encrypted password.</param>
        public void SetUserAccountCredentials(string name, string password)
        {
            SetProperty(UserAccountNameProperty, name);
            SetProperty(UserAccountPasswordProperty, password);
        }

        private void SetProperty(string property, string value)
        {
            if (value == null)
            {
                _descriptor.Remove(property);
            }
            else
            {
                _descriptor[property] = value;
            }
        }
    }
}
