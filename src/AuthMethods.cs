namespace BelriLia.Sdk
{
    /// <summary>Helpers for the sign-in methods.</summary>
    public static class AuthMethods
    {
        /// <summary>The account kind the server uses for a method: "phone", "email", or "" if none.</summary>
        public static string AccountKind(AuthMethod method)
        {
            return method switch
            {
                AuthMethod.Phone => "phone",
                AuthMethod.Email => "email",
                _ => string.Empty
            };
        }
    }
}
