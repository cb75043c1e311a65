// Replaces the account lookups of the utilities library (NationalInstruments.Skyline.SkylineUtilities.WindowsObjects),
// through System.Security.Principal.
using System;
using System.Security.Principal;

namespace NationalInstruments.Skyline.SkylineUtilities.WindowsObjects
{
    /// <summary>
    /// The kind of a Windows security object.
    /// </summary>
    public enum WindowsObjectType
    {
        /// <summary>The object could not be looked up.</summary>
        Unknown,
        /// <summary>An account that can log on, such as a user or a service account.</summary>
        AccessToken,
        /// <summary>A group of accounts.</summary>
        Group
    }

    /// <summary>
    /// A Windows security object: its kind, name, domain and SID.
    /// </summary>
    public sealed class WindowsObject
    {
        internal WindowsObject(WindowsObjectType objectType, string name, string domain, string sid)
        {
            ObjectType = objectType;
            Name = name;
            Domain = domain;
            Sid = sid;
        }

        /// <summary>Gets the object's kind.</summary>
        public WindowsObjectType ObjectType { get; }

        /// <summary>Gets the object's name without its domain, or null when it is unknown.</summary>
        public string Name { get; }

        /// <summary>Gets the object's domain, or null when it is unknown.</summary>
        public string Domain { get; }

        /// <summary>Gets the object's SID.</summary>
        public string Sid { get; }
    }

    /// <summary>
    /// Looks up Windows security objects by SID or by name.
    /// </summary>
    public sealed class WindowsObjectFactory
    {
        /// <summary>
        /// Looks up the object with the SID <paramref name="sid"/>.
        /// </summary>
        /// <exception cref="ArgumentException"><paramref name="sid"/> is not a valid SID.</exception>
        public WindowsObject GetObjectFromSid(string sid)
        {
            return Create(new SecurityIdentifier(sid));
        }

        /// <summary>
        /// Looks up the object named <paramref name="name"/>, as "name" or "domain\name".
        /// </summary>
        public WindowsObject GetObjectFromName(string name)
        {
            try
            {
                return Create((SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier)));
            }
            catch (IdentityNotMappedException)
            {
                return new WindowsObject(WindowsObjectType.Unknown, null, null, null);
            }
        }

        private static WindowsObject Create(SecurityIdentifier sid)
        {
            string account;
            try
            {
                account = sid.Translate(typeof(NTAccount)).Value;
            }
            catch (IdentityNotMappedException)
            {
                return new WindowsObject(WindowsObjectType.Unknown, null, null, sid.Value);
            }

            var separator = account.IndexOf('\\');
            var type = IsGroup(sid) ? WindowsObjectType.Group : WindowsObjectType.AccessToken;
            return new WindowsObject(type, account.Substring(separator + 1), separator < 0 ? string.Empty : account.Substring(0, separator), sid.Value);
        }

        /// <summary>
        /// The built-in aliases (S-1-5-32-…), Everyone and Authenticated Users are groups.
        /// </summary>
        private static bool IsGroup(SecurityIdentifier sid)
        {
            return sid.Value.StartsWith("S-1-5-32-", StringComparison.Ordinal)
                || sid.IsWellKnown(WellKnownSidType.WorldSid)
                || sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid);
        }
    }
}
