/*
 * Reads the allowed sign-in methods and the bindable methods out of an app config object. Each
 * entry is trimmed and lower-cased, so " Phone " counts as phone. A missing or non-array list, or
 * a null config, gives an empty set. Bindable methods are always listed phone before email,
 * whatever order the config uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>A kind of account identity.</summary>
    public enum AuthMethod
    {
        Phone,
        Email,
    }

    /// <summary>The sign-in and bind methods the app config allows.</summary>
    public class AuthMethodConfig
    {
        /// <summary>
        /// Holds the normalised sign-in method names, compared ordinally after lower-casing.
        /// </summary>
        private readonly HashSet<string> _auth;
        /// <summary>
        /// Holds at most two entries, filled once in the constructor.
        /// </summary>
        private readonly List<AuthMethod> _bindable = new List<AuthMethod>();

        internal AuthMethodConfig(JObject config)
        {
            _auth = Names(config?["authMethods"]);
            var bindable = Names(config?["bindableMethods"]);
            if (bindable.Contains("phone")) { _bindable.Add(AuthMethod.Phone); }
            if (bindable.Contains("email")) { _bindable.Add(AuthMethod.Email); }
        }

        public bool HasPhone() => _auth.Contains("phone");

        public bool HasEmail() => _auth.Contains("email");

        public bool HasAnonymous() => _auth.Contains("anonymous");

        public IReadOnlyList<AuthMethod> BindableMethods() => _bindable;

        private static HashSet<string> Names(JToken list)
        {
            // Null entries become empty strings before normalising.
            var names = (list as JArray)?.Select(t => ((string)t ?? string.Empty).Trim().ToLowerInvariant());
            return new HashSet<string>(names ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        }
    }

    /// <summary>Result of the silent bootstrap sign-in.</summary>
    public class BootstrapResult
    {
        internal BootstrapResult(bool authenticated)
        {
            Authenticated = authenticated;
        }

        public bool Authenticated { get; }
    }
}
