using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>Drives the real forms as a user would: find, type, click, wait for what shows.</summary>
    internal static class Ui
    {
        private static readonly Control Marshal = StartUiThread();

        /// <summary>One long-lived UI thread with its own message loop runs every form of every test.</summary>
        private static Control StartUiThread()
        {
            Control marshal = null;
            using (System.Threading.ManualResetEventSlim ready = new System.Threading.ManualResetEventSlim())
            {
                System.Threading.Thread thread = new System.Threading.Thread(() =>
                {
                    marshal = new Control();
                    marshal.CreateControl();
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true, Name = "ui" };
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
            return marshal;
        }

        /// <summary>Runs the action on the UI thread and rethrows what it threw.</summary>
        public static void OnUiThread(Action action)
        {
            Exception failure = null;
            Marshal.Invoke(new Action(() => { try { action(); } catch (Exception ex) { failure = ex; } }));
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Runs <paramref name="show"/> (which may open a modal dialog) on the UI thread while the script drives it.</summary>
        public static void Drive(Action show, Func<Task> script)
        {
            Exception failure = null;
            OnUiThread(() =>
            {
                Timer timer = new Timer { Interval = 30 };
                timer.Tick += async delegate
                {
                    timer.Stop();
                    try { await script(); }
                    catch (Exception ex) { failure = ex; CloseAll(); }
                };
                timer.Start();
                show();
                timer.Dispose();
            });
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Pumps messages until the probe answers non-null/true.</summary>
        public static async Task<T> Until<T>(Func<T> probe, string what, int timeoutMs = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                T value = probe();
                if (value != null && !(value is bool b && !b))
                {
                    await Task.Delay(1); // what was queued before, such as a form's Shown work, runs first
                    return value;
                }
                if (DateTime.UtcNow > end) throw new TimeoutException("waited for: " + what + "\n" + Screen());
                await Task.Delay(30);
            }
        }

        /// <summary>Opens the account center as ElsaZaUi does and runs the script once the page has loaded (or failed to).</summary>
        public static ElsaZaAccountCenterForm Center(ElsaZaClient client, Func<ElsaZaAccountCenterForm, Task> script)
        {
            ElsaZaAccountCenterForm shown = null;
            Drive(() => shown = ElsaZaUi.ShowAccountCenter(client, null), async () =>
            {
                ElsaZaAccountCenterForm form = await Until(() => Form<ElsaZaAccountCenterForm>(), "account center");
                await Until(() => form.LoadError != null || Shows(form, AuthUiText.T("action.logout")), "page loaded");
                await script(form);
                if (!form.IsDisposed) form.Close();
            });
            return shown;
        }

        public static T Form<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
        }

        /// <summary>The topmost open SdkDialog window, or the one showing the text.</summary>
        public static Form Dialog(string text = null)
        {
            return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "SdkDialogForm" && (text == null || Shows(f, text)));
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static SdkButton Button(Control root, string text)
        {
            return All(root).OfType<SdkButton>().FirstOrDefault(b => b.Visible && b.Text.StartsWith(text, StringComparison.Ordinal));
        }

        /// <summary>Clicks as a user would: the click arrives through the message loop, so a modal dialog it opens does not block the script.</summary>
        public static async Task Click(Control root, string text)
        {
            SdkButton button = await Until(() => Button(root, text), "button " + text);
            await Post(button.PerformClick);
        }

        /// <summary>Queues the action on the UI thread and lets it start.</summary>
        public static async Task Post(Action action)
        {
            Marshal.BeginInvoke(action);
            await Task.Delay(1);
        }

        /// <summary>True when a visible control of the form shows the text.</summary>
        public static bool Shows(Control root, string text)
        {
            return All(root).Any(c => c.Visible && (c.Text ?? "").Contains(text));
        }

        /// <summary>The texts of every open window, toasts and dialogs included.</summary>
        public static string Screen()
        {
            return string.Join("\n", Application.OpenForms.Cast<Form>().Where(f => f.Visible).Select(f =>
                f.GetType().Name + ": " + string.Join(" | ", All(f).Where(c => c.Visible && !string.IsNullOrEmpty(c.Text)).Select(c => c.Text))));
        }

        public static bool OnScreen(string text)
        {
            return Screen().Contains(text);
        }

        public static T Field<T>(object owner, string name)
        {
            Type type = owner.GetType();
            FieldInfo field = null;
            for (; field == null && type != null; type = type.BaseType)
                field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return (T)field.GetValue(owner);
        }

        public static void CloseAll()
        {
            if (Marshal.InvokeRequired) { OnUiThread(CloseAll); return; }
            foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList())
            {
                try { f.Close(); } catch { }
            }
        }
    }
}
