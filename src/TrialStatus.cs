using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>
    /// The trial state of the app for the user: the running trial, if any, and the offers.
    /// JSON: { active: { kind: "DAYS"|"POINTS", expiresAt } | null, offers: [ { lookupKey, kind, days, points, forMembers } ] }.
    /// </summary>
    public class TrialStatus
    {
        private readonly List<TrialOffer> _offers;

        private TrialStatus(TrialFact active, List<TrialOffer> offers)
        {
            Active = active;
            _offers = offers;
        }

        public static TrialStatus Empty { get; } = new TrialStatus(null, new List<TrialOffer>());

        /// <summary>The running trial, or null.</summary>
        public TrialFact Active { get; }

        /// <summary>Never null; a null or malformed body gives <see cref="Empty"/>.</summary>
        public static TrialStatus Parse(JObject json)
        {
            if (json == null) { return Empty; }
            var active = json["active"] as JObject;
            var fact = active == null ? null : new TrialFact(Json.Get<string>(active, "kind"), Json.Get<string>(active, "expiresAt"));
            var offers = ((json["offers"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                .Select(o => new TrialOffer(Json.Get<string>(o, "lookupKey"), Json.Get<string>(o, "kind"), Json.Get<int?>(o, "days") ?? 0,
                    Json.Get<int?>(o, "points") ?? 0, Json.Get<bool?>(o, "forMembers") ?? false))
                .Where(o => !string.IsNullOrWhiteSpace(o.LookupKey))
                .ToList();
            return new TrialStatus(fact, offers);
        }

        /// <summary>Never null; a null or failed reply gives <see cref="Empty"/>.</summary>
        public static TrialStatus FromResponse(ApiResponse response)
        {
            return response != null && response.IsSuccessStatusCode ? Parse(response.JsonBody) : Empty;
        }

        /// <summary>
        /// The offer to launch: none while a trial runs; a member gets only offers made for members,
        /// anyone else the first offer. Null when there is none.
        /// </summary>
        public TrialOffer LaunchOffer(bool isMember)
        {
            return Active != null ? null : _offers.FirstOrDefault(o => !isMember || o.ForMembers);
        }
    }

    /// <summary>The running trial: days or points, and when it ends.</summary>
    public class TrialFact
    {
        internal TrialFact(string kind, string expiresAt)
        {
            IsDays = string.Equals(kind, "DAYS", StringComparison.OrdinalIgnoreCase);
            IsPoints = string.Equals(kind, "POINTS", StringComparison.OrdinalIgnoreCase);
            ExpiresAt = expiresAt;
        }

        public bool IsDays { get; }

        public bool IsPoints { get; }

        /// <summary>UTC ISO-8601 time, or null.</summary>
        public string ExpiresAt { get; }
    }

    /// <summary>A trial the user can claim with its lookup key.</summary>
    public class TrialOffer
    {
        internal TrialOffer(string lookupKey, string kind, int days, int points, bool forMembers)
        {
            LookupKey = lookupKey;
            IsDays = kind == null ? days > 0 : string.Equals(kind, "DAYS", StringComparison.OrdinalIgnoreCase);
            Days = days;
            Points = points;
            ForMembers = forMembers;
        }

        public bool IsDays { get; }

        public int Days { get; }

        public int Points { get; }

        public string LookupKey { get; }

        internal bool ForMembers { get; }
    }
}
