/*
 * Turns the JSON body of the profile endpoint into a UserMeInfo that holds the user's bound
 * identities and signed-in devices. Parse reads the scalar fields with Json.Get and builds both
 * lists through Items, so a missing or non-array list gives an empty list rather than null. Every
 * property is filled only there, through private or internal setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>The signed-in user's profile from /v1/me.</summary>
    public class UserMeInfo
    {
        public string UserId { get; private set; }

        public string Nickname { get; private set; }

        public string AvatarUrl { get; private set; }

        /// <summary>1 anonymous, 2 formal account, 3 device account.</summary>
        public int UserType { get; private set; }

        public List<UserIdentityInfo> Identities { get; private set; }

        public List<UserDeviceInfo> Devices { get; private set; }

        /// <summary>
        /// The body must not be null, because its indexer is used directly to read the lists. The
        /// caller's currentDeviceId decides IsCurrent only for devices where Json.Get gives no
        /// isCurrent value.
        /// </summary>
        internal static UserMeInfo Parse(JObject body, string currentDeviceId)
        {
            // A missing userType becomes 0, which is none of the documented values 1 to 3.
            return new UserMeInfo
            {
                UserId = Json.Get<string>(body, "userId"),
                Nickname = Json.Get<string>(body, "nickname"),
                AvatarUrl = Json.Get<string>(body, "avatarUrl"),
                UserType = Json.Get<int?>(body, "userType") ?? 0,
                Identities = Items(body["identities"]).Select(i => new UserIdentityInfo
                {
                    Provider = Json.Get<string>(i, "provider"),
                    ProviderUserId = Json.Get<string>(i, "providerUserId"),
                    ProviderUserIdMasked = Json.Get<string>(i, "providerUserIdMasked"),
                }).ToList(),
                Devices = Items(body["devices"]).Select(d => new UserDeviceInfo
                {
                    DeviceId = Json.Get<string>(d, "deviceId"),
                    DeviceName = Json.Get<string>(d, "deviceName"),
                    IsCurrent = Json.Get<bool?>(d, "isCurrent") ?? string.Equals(Json.Get<string>(d, "deviceId"), currentDeviceId, StringComparison.Ordinal),
                    CreatedAt = Json.Get<string>(d, "createdAt"),
                    LastActiveAt = Json.Get<string>(d, "lastActiveAt"),
                }).ToList(),
            };
        }

        /// <summary>
        /// Elements that are not JSON objects are skipped.
        /// </summary>
        private static IEnumerable<JObject> Items(JToken list) => (list as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
    }

    /// <summary>A bound identity (phone or e-mail) of the user.</summary>
    public class UserIdentityInfo
    {
        public string Provider { get; internal set; }

        public string ProviderUserId { get; internal set; }

        public string ProviderUserIdMasked { get; internal set; }
    }

    /// <summary>A device the user is signed in on.</summary>
    public class UserDeviceInfo
    {
        public string DeviceId { get; internal set; }

        public string DeviceName { get; internal set; }

        /// <summary>
        /// When the body has no isCurrent value, this is an exact, case-sensitive match, so
        /// deviceId "ab1" against a current id of "AB1" gives false.
        /// </summary>
        public bool IsCurrent { get; internal set; }

        public string CreatedAt { get; internal set; }

        public string LastActiveAt { get; internal set; }
    }
}
