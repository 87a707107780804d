/*
 * Covers the account center's jobs (web checkout, balance recharge and refund, redeem codes,
 * Microsoft Store checkout and restore, and the device list) plus the host's Microsoft purchase
 * API, all against a TestHost. Most tests sign in with the shared phone and pass a script to
 * Ui.Center, which opens the center and runs it. Records opens a records window from a menu entry
 * and waits until it has finished loading, and Answer confirms the SDK's input dialog. Steps that
 * happen outside the app are played by the test itself: HttpClient opens checkout pages so the
 * server creates orders, and host.Server or MicrosoftStore settings decide whether payment
 * succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelriLia.StandIn;
using Xunit;

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>The account center's purchase, record, device and redeem jobs, and the host's Microsoft Store API.</summary>
    public class PurchaseJobsTests
    {
        /// <summary>
        /// Every test signs in with this phone, and server users are looked up by it afterwards.
        /// </summary>
        private const string Phone = "13900139000";

        private static string T(string key, params object[] args) => AuthUiText.T(key, args);

        /// <summary>
        /// A second client on the same server and app id with Market set to microsoft; with it,
        /// buy_now opens the Microsoft product picker, while host.Client goes to web checkout.
        /// </summary>
        private static ElsaZaClient MicrosoftClient(TestHost host)
        {
            return new ElsaZaClient(new ElsaZaConfig { AppId = "demo-app", AppDisplayName = "Demo", AppVersion = "1.0.0", ServerUrl = host.Url, Market = "microsoft" });
        }

        /// <summary>
        /// Clicks the menu entry, waits for the records window, then waits until the loading text
        /// is gone so assertions see the loaded rows.
        /// </summary>
        private static async Task<ElsaZaRecordsForm> Records(Control root, string menu)
        {
            await Ui.Click(root, menu);
            ElsaZaRecordsForm records = await Ui.Until(() => Ui.Form<ElsaZaRecordsForm>(), menu);
            await Ui.Until(() => !Ui.Shows(records, T("common.loading")), "records loaded");
            return records;
        }


        private static async Task Answer(string value)
        {
            Form dialog = await Ui.Until(() => Ui.Dialog(), "input dialog");
            // A null value leaves the field as it is and only confirms, which the refund and
            // delete steps use.
            if (value != null) Ui.Field<SdkFieldBox>(dialog, "_input").Value = value;
            await Ui.Click(dialog, T("common.ok"));
        }

        [Fact]
        public void WebCheckoutLeavesAnUnpaidOrderThatMyOrdersLists()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                Ui.Center(host.Client, async form =>
                {
                    await Ui.Click(form, T("action.buy_now"));
                    // No browser here: Process.Start fails and the form toasts its message.
                    await Ui.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.Name == "SdkToast" && (string)f.Tag == "error"), "open failure toast");
                    string token = host.Server.BuySessions().Single();
                    // The user opens the checkout page in a browser; the stand-in creates the order then.
                    using (HttpClient http = new HttpClient())
                    {
                        // Fetching the checkout page with the session token is what creates the
                        // order on the server.
                        await http.GetStringAsync(host.Url + "/purchase?sessionToken=" + token);
                    }
                    StandInOrder order = host.Server.Orders().Single();
                    Assert.Equal("PENDING", order.Status);
                    ElsaZaRecordsForm records = await Records(form, T("action.my_orders"));
                    // Ui.Screen() is the failure message, so a failed check reports what was on
                    // screen.
                    Assert.True(Ui.Shows(records, T("order.no", order.Id)) && Ui.Shows(records, AuthUiText.OrderStatusLabel("PENDING")), Ui.Screen());
                    records.Close();
                    await Ui.Click(form, T("action.restore"));
                    // With only an unpaid order on record, restore finds nothing.
                    await Ui.Until(() => Ui.OnScreen(T("license.restore_none")), "restore none");
                });
            }
        }

        [Fact]
        public void BalanceAccountRechargesAndRefundsOnlyWhatIsPaid()
        {
            using (TestHost host = new TestHost())
            {
                // Balance billing is set before signing in, so the center opens with the balance
                // layout.
                host.Server.BillingMode = "balance";
                host.SignIn(host.Client, Phone);
                Ui.Center(host.Client, async form =>
                {
                    // A new account has nothing refundable, and the refund button starts disabled.
                    Assert.True(Ui.Shows(form, T("balance.refundable", AuthUiText.AmountText(0))));
                    Assert.False(Ui.Button(form, T("action.refund")).Enabled);
                    await Ui.Click(form, T("action.recharge"));
                    string token = await Ui.Until(() => host.Server.BuySessions().SingleOrDefault(), "buy session");
                    using (HttpClient http = new HttpClient())
                    {
                        await http.GetStringAsync(host.Url + "/purchase?sessionToken=" + token);
                    }
                    // Under balance billing, the order the checkout page creates is a recharge.
                    Assert.Equal("RECHARGE", host.Server.Orders().Single().Kind);
                    ElsaZaRecordsForm records = await Records(form, T("action.recharge_records"));
                    Assert.True(Ui.Shows(records, T("order.kind_recharge")), Ui.Screen());
                    records.Close();
                });
                // Once the top-up is paid and usage deducted, the rest can be refunded; the request stays pending.
                host.Server.MarkOrderPaid(host.Server.Orders().Single().Id);
                // Charges 1200 to the account; since the records then show 3800 left, the paid
                // top-up comes to 3800 + 1200 = 5000.
                host.Server.RecordDeduction(Phone, 1200, "Export", "job_1");
                // A second center session reads the balance again after the server-side changes.
                Ui.Center(host.Client, async form =>
                {
                    ElsaZaRecordsForm records = await Records(form, T("action.deduct_records"));
                    Assert.True(Ui.Shows(records, "Export") && Ui.Shows(records, T("deduct.amount", AuthUiText.AmountText(1200)))
                        && Ui.Shows(records, T("deduct.balance_after", AuthUiText.AmountText(3800))), Ui.Screen());
                    records.Close();
                    // Refund turns on only once a paid balance is left, which is why the test
                    // waits for it.
                    await Ui.Until(() => Ui.Button(form, T("action.refund")).Enabled, "refund enabled");
                    await Ui.Click(form, T("action.refund"));
                    await Answer(null);
                    await Ui.Until(() => Ui.OnScreen(T("refund.submitted")) && Ui.Shows(form, T("refund.pending")), "refund pending");
                    Assert.False(Ui.Button(form, T("action.refund")).Enabled);
                });
                // The single refund request covers the whole remaining 3800, after which the
                // refund button is disabled again and the pending label shows.
                Assert.Equal(new[] { 3800 }, host.Server.User(Phone).RefundsCents);
            }
        }

        [Fact]
        public void RedeemIgnoresABlankCodeAndShowsTheRefusal()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                Ui.Center(host.Client, async form =>
                {
                    await Ui.Click(form, T("action.redeem_code"));
                    // A code of only spaces is dropped before any request: 300 ms later there is
                    // neither a toast nor a progress window.
                    await Answer("   ");
                    await Task.Delay(300);
                    Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Name == "SdkToast" || f.GetType().Name == "SdkProgressForm");
                    await Ui.Click(form, T("action.redeem_code"));
                    // A code with spaces around it does reach the server, and the refusal shown is
                    // the local text mapped from REDEEM_CODE_INVALID.
                    await Answer(" bad-code ");
                    string refusal = ErrorText.ServerErrorText("REDEEM_CODE_INVALID");
                    await Ui.Until(() => Ui.OnScreen(refusal), "redeem refusal");
                });
            }
        }

        [Fact]
        public void MicrosoftCheckoutEndsNotPurchasedAndRestoreFindsNothing()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                Ui.Center(MicrosoftClient(host), async form =>
                {
                    await Ui.Click(form, T("action.buy_now"));
                    MicrosoftProductPickerForm picker = await Ui.Until(() => Ui.Form<MicrosoftProductPickerForm>(), "product picker");
                    Assert.True(Ui.Shows(picker, T("purchase.microsoft_choose_hint")), Ui.Screen());
                    MicrosoftProductOptionCard[] cards = Ui.All(picker).OfType<MicrosoftProductOptionCard>().ToArray();
                    // The picker opens with the lifetime product selected.
                    Assert.Equal("ms_pro_lifetime", cards.Single(c => c.Selected).LookupKey);
                    MicrosoftProductOptionCard credits = cards.Single(c => c.LookupKey == "ms_credits_500");
                    // Control.OnClick is protected, so reflection raises the card's click to
                    // select the credits product.
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(credits, new object[] { EventArgs.Empty });
                    await Ui.Click(picker, T("purchase.microsoft_choose_confirm"));
                    // MicrosoftStore.NextPurchaseStatus is NOT_PURCHASED by default (the finally
                    // block in the host API test restores it), so the store step ends as cancelled
                    // and the order stays pending.
                    await Ui.Until(() => Ui.OnScreen(T("err.microsoft_store_cancelled")), "not purchased");
                    StandInOrder order = host.Server.Orders().Single();
                    Assert.Equal("ms_credits_500", order.LookupKey);
                    Assert.Equal("PENDING", order.Status);
                    // Restore verifies the lifetime product: not found while unpaid, retried for about 17 s.
                    await Ui.Click(form, T("action.restore"));
                    await Ui.Until(() => Ui.OnScreen(T("license.restore_none")), "restore none", 30000);
                    // Restore placed a new order for the lifetime product, after the credits
                    // order.
                    Assert.Equal("ms_pro_lifetime", host.Server.Orders().Last().LookupKey);
                });
            }
        }

        [Fact]
        public void HostPurchaseApisReportTheOutcome()
        {
            using (TestHost host = new TestHost())
            {
                Task<MicrosoftPurchaseOutcome> cancelled = null;
                // Without a signed-in account the call opens the login window first; closing it
                // ends the purchase with a null outcome.
                Ui.Drive(() => cancelled = ElsaZaUi.PurchaseMicrosoftAsync(host.Client, null), async () =>
                    (await Ui.Until(() => Ui.Form<ElsaZaLoginForm>(), "login form")).Close());
                Assert.Null(cancelled.Result);

                host.SignIn(host.Client, Phone);
                using (Form owner = new Form())
                {
                    Ui.Drive(() => owner.ShowDialog(), async () =>
                    {
                        Task<MicrosoftPurchaseOutcome> purchase = null;
                        // Ui.Post starts the purchase on the UI thread and stores its task for the
                        // later await.
                        await Ui.Post(() => purchase = ElsaZaUi.PurchaseMicrosoftAsync(host.Client, null));
                        await Ui.Click(await Ui.Until(() => Ui.Form<MicrosoftProductPickerForm>(), "picker"), T("purchase.microsoft_choose_confirm"));
                        // Ui.Until returns the task once it has been assigned; the second await
                        // then gets its outcome.
                        MicrosoftPurchaseOutcome outcome = await await Ui.Until(() => purchase, "purchase");
                        Assert.False(outcome.Ok);
                        Assert.Equal("NOT_PURCHASED", outcome.StoreStatus);

                        // A flow run directly with an owner and no picker step buys the lifetime
                        // product.
                        MicrosoftPurchaseFlow flow = new MicrosoftPurchaseFlow(host.Client, host.Client.Account, owner);
                        outcome = await flow.RunAsync();
                        Assert.False(outcome.Ok);
                        Assert.Equal("ms_pro_lifetime", host.Server.Orders().Last().LookupKey);

                        MicrosoftStore.NextPurchaseStatus = "SUCCEEDED";
                        // The handler marks the latest order paid when the flow reaches its
                        // opening_store stage, so the check that follows a SUCCEEDED store result
                        // finds it paid; the handler stays attached to this flow.
                        flow.StageChanged += stage => { if (stage == "opening_store") host.Server.MarkOrderPaid(host.Server.Orders().Last().Id); };
                        // The owner's handle may be read only on its own thread.
                        Control.CheckForIllegalCrossThreadCalls = true;
                        try { outcome = await flow.RunAsync(); }
                        finally { MicrosoftStore.NextPurchaseStatus = "NOT_PURCHASED"; Control.CheckForIllegalCrossThreadCalls = false; }
                        Assert.True(outcome.Ok, outcome.Message);
                        // The outcome names the order it paid, and the server shows that order as
                        // PAID.
                        Assert.Equal("PAID", host.Server.Orders().Single(o => o.Id == outcome.OrderId).Status);
                        owner.Close();
                    });
                }
            }
        }

        [Fact]
        public void DevicesListRenameAndRemoveASecondDevice()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                // The second client is created while XDG_CONFIG_HOME points to a sibling
                // directory, so it keeps its stored state apart from host.Client and signs in as
                // another device; the variable is restored before the center opens.
                string home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), other = home + "-second";
                Directory.CreateDirectory(other);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", other);
                ElsaZaClient second = host.NewClient();
                host.SignIn(second, Phone);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
                // The expected list row shows the second device's tail, formatted the same way the
                // records window formats it.
                string tail = T("device.tail", AuthUiText.DeviceTail(second.DeviceId));
                Ui.Center(host.Client, async form =>
                {
                    ElsaZaRecordsForm records = await Records(form, T("action.login_devices"));
                    Assert.True(Ui.Shows(records, tail) && Ui.Shows(records, T("device.current")), Ui.Screen());
                    await Ui.Click(records, T("action.rename_device"));
                    // The entered name has spaces around it, and both the list and the server show
                    // it trimmed; the server entry renamed is the second device's, not the current
                    // one's.
                    await Answer("  Office PC ");
                    await Ui.Until(() => Ui.Shows(records, "Office PC"), "renamed device");
                    Assert.Equal("Office PC", host.Server.User(Phone).Devices[second.DeviceId].Name);
                    await Ui.Click(records, T("action.delete_device"));
                    // Confirming the delete removes the second device from the list and from the
                    // server.
                    await Answer(null);
                    await Ui.Until(() => Ui.OnScreen(T("device.delete_ok")) && !Ui.Shows(records, tail), "device removed");
                    Assert.False(host.Server.User(Phone).Devices.ContainsKey(second.DeviceId));
                    records.Close();
                });
            }
        }
    }
}
