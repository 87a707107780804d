namespace BelriLia.Sdk
{
    /// <summary>What the host tells the client: the server address and the app's identity.</summary>
    public class ElsaZaConfig
    {
        /// <summary>Base address of the ElsaZa server, e.g. http://127.0.0.1:5080 (a trailing slash is ignored).</summary>
        public string ServerUrl { get; set; }

        /// <summary>The app id; also names the app's data folder under ApplicationData/ElsaZa-Core.</summary>
        public string AppId { get; set; }

        public string AppDisplayName { get; set; }

        public string AppVersion { get; set; }

        /// <summary>The app's distribution market (e.g. "standard" or "microsoft"), sent with events.</summary>
        public string Market { get; set; }
    }
}
