// Stand-in for the ElsaZa server: the records it keeps in memory (users, devices, messages, orders, uploads).
using System.Collections.Generic;

namespace BelriLia.StandIn
{
    /// <summary>A user account: guest (type 1) or formal (type 2), with its identities, devices and messages.</summary>
    public sealed class StandInUser
    {
        public string Id { get; set; }
        public int Type { get; set; }
        public string Nickname { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string PasswordHash { get; set; }
        public string AvatarId { get; set; }
        /// <summary>The device a guest belongs to (guests only).</summary>
        public string GuestDeviceId { get; set; }
        public Dictionary<string, StandInDevice> Devices { get; } = new Dictionary<string, StandInDevice>();
        public HashSet<string> ReadNotices { get; } = new HashSet<string>();
        public List<StandInMessage> Messages { get; } = new List<StandInMessage>();
        /// <summary>The wallet refunds requested, in cents; each stays pending.</summary>
        public List<int> RefundsCents { get; } = new List<int>();
        /// <summary>The deductions from the balance, oldest first; only a test's own call makes one.</summary>
        public List<StandInDeduction> Deductions { get; } = new List<StandInDeduction>();

        public bool HasPassword => PasswordHash != null;

        /// <summary>The sign-in identity shown as the session's provider: phone first, then email.</summary>
        public string Provider => Phone != null ? "phone" : Email != null ? "email" : null;

        public string Identity(string provider) => provider == "phone" ? Phone : provider == "email" ? Email : null;

        public void SetIdentity(string provider, string value)
        {
            Phone = provider == "phone" ? value : Phone;
            Email = provider == "email" ? value : Email;
        }
    }

    /// <summary>A device a user signed in from.</summary>
    public sealed class StandInDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CreatedAt { get; set; }
        public string LastActiveAt { get; set; }
    }

    /// <summary>A message a user sent to the developer, with its image ids and the developer's replies.</summary>
    public sealed class StandInMessage
    {
        public string Id { get; set; }
        public string Content { get; set; }
        public string CreatedAt { get; set; }
        public List<string> ImageIds { get; } = new List<string>();
        public List<StandInReply> Replies { get; } = new List<StandInReply>();
    }

    /// <summary>A developer reply; BuyerReadAt is set once the user has read it.</summary>
    public sealed class StandInReply
    {
        public string Content { get; set; }
        public string CreatedAt { get; set; }
        public string BuyerReadAt { get; set; }
    }

    /// <summary>An order (web checkout or Microsoft Store); it stays PENDING until a test marks it paid.</summary>
    public sealed class StandInOrder
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string Market { get; set; }
        public string Kind { get; set; }
        public string LookupKey { get; set; }
        public string StoreProductId { get; set; }
        public string Plan { get; set; }
        public string GrantKind { get; set; }
        public int AmountCents { get; set; }
        public string Status { get; set; }
        public string CreatedAt { get; set; }
        public string PaidAt { get; set; }
        public string ServiceTicket { get; set; }
    }

    /// <summary>A deduction from a user's balance for billed usage.</summary>
    public sealed class StandInDeduction
    {
        public string RefId { get; set; }
        public string Description { get; set; }
        public int AmountCents { get; set; }
        public int BalanceAfterCents { get; set; }
        public string CreatedAt { get; set; }
    }

    /// <summary>Something a client sent in: kind "log" (zip), "problem", "contact" or "event".</summary>
    public sealed class StandInSubmission
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string UserId { get; set; }
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();
        public string FileName { get; set; }
        public byte[] Data { get; set; }
        public string CreatedAt { get; set; }
    }
}
