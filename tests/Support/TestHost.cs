using System;
using System.IO;
using BelriLia.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>The stand-in server on a free loopback port and a client with its own data folder.</summary>
    internal sealed class TestHost : IDisposable
    {
        public readonly StandInServer Server;
        public readonly string Url;
        public ElsaZaClient Client;

        public TestHost()
        {
            string dir = Path.Combine(Path.GetTempPath(), "elsaza-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Server = new StandInServer(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.json"));
            Server.Start();
            Url = Server.BaseUrl;
            Client = NewClient();
            TrialPromptStore.Reset();
            AuthUiText.Language = "en-US";
        }

        /// <summary>A new client on the same data folder, as a restarted host would make it.</summary>
        public ElsaZaClient NewClient()
        {
            ElsaZaClient client = new ElsaZaClient(new ElsaZaConfig { AppId = "demo-app", AppDisplayName = "Demo", AppVersion = "1.0.0", ServerUrl = Url });
            // The config is there before a form opens, so no late re-render clears what a test typed.
            System.Threading.Tasks.Task.Run(() => client.FetchAppConfigAsync()).Wait();
            return client;
        }

        /// <summary>Signs the client in by code through the client API, with the code the server sent.</summary>
        public void SignIn(ElsaZaClient client, string account)
        {
            System.Threading.Tasks.Task signIn = System.Threading.Tasks.Task.Run(async () =>
            {
                Assert.True((await client.Account.SendCodeAsync(account, "login", null, null)).IsSuccessStatusCode);
                Assert.True((await client.Account.LoginAsync("code", account, null, Server.LastCode(account), null, null, client.DeviceId, client.DeviceName)).IsSuccessStatusCode);
            });
            Assert.True(signIn.Wait(20000), "sign-in timed out");
            signIn.GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Ui.CloseAll();
            Server.Stop();
        }
    }
}
