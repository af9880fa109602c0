/*
 * Shared test support: one Windows Forms UI thread for the window tests (the program runs its
 * forms on one such thread), a wait for conditions that the program meets asynchronously, and a
 * plain reader for the stand-in speakers' state, so a test can check a change by a second read.
 * Tests run one at a time, since the program's configuration and logging are process-wide.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ixteVia.Tests
{
    internal static class UiThread
    {
        private static readonly Control _marshal;

        static UiThread()
        {
            Control created = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                created = new Control();
                created.CreateControl();
                _ = created.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            _marshal = created;
        }

        /// <summary>Runs the function on the UI thread, where awaits come back to the same thread.</summary>
        public static T Run<T>(Func<Task<T>> function, int timeoutMs = 30000)
        {
            var done = new TaskCompletionSource<T>();
            _marshal.BeginInvoke(new Action(async () =>
            {
                try { done.SetResult(await function()); }
                catch (Exception ex) { done.SetException(ex); }
            }));
            if (!done.Task.Wait(timeoutMs))
            {
                throw new TimeoutException("UI thread work did not finish");
            }
            return done.Task.Result;
        }

        public static void Run(Func<Task> function, int timeoutMs = 30000) =>
            Run(async () => { await function(); return true; }, timeoutMs);

        public static T Run<T>(Func<T> function) => Run<T>(() => Task.FromResult(function()), 30000);

        public static void Run(Action action) => Run(() => { action(); return true; });
    }

    internal static class Wait
    {
        /// <summary>Waits until the condition holds, checking it on the UI thread.</summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (UiThread.Run(condition))
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }

    internal static class Speaker
    {
        public const string LivingRoom = "127.0.0.2";
        public const string Kitchen = "127.0.0.3";
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>The stand-in speaker's answer to a GET under /ipcontrol/v1.</summary>
        public static JObject Get(string ip, string path) =>
            JObject.Parse(_client.GetStringAsync($"http://{ip}/ipcontrol/v1/{path}").GetAwaiter().GetResult());

        /// <summary>The latest requests the stand-in speaker received, oldest first, as "METHOD /path".</summary>
        public static string[] Requests(string ip) =>
            JArray.Parse(_client.GetStringAsync($"http://{ip}/requests").GetAwaiter().GetResult()).ToObject<string[]>();

        public static void Post(string ip, string path, string json = "{}") =>
            _client.PostAsync($"http://{ip}/ipcontrol/v1/{path}", new StringContent(json)).GetAwaiter().GetResult();
    }

    internal static class Members
    {
        private const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        /// <summary>A field of the object, private ones included (the forms keep their controls in private fields).</summary>
        public static T Field<T>(this object target, string name) => (T)target.GetType().GetField(name, Any).GetValue(target);

        /// <summary>Calls a method of the object, private ones included, as its event handler would.</summary>
        public static object Call(this object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, Any, null, Array.ConvertAll(args, a => a.GetType()), null).Invoke(target, args);

        /// <summary>Calls an async method and waits for it on the UI thread (the timeout picks the overload that awaits).</summary>
        public static void Await(this object target, string name, params object[] args) =>
            UiThread.Run(() => (Task)target.Call(name, args), 30000);
    }

    internal static class Dialog
    {
        /// <summary>Acts on the dialog whose title starts with the text once it opens (on the UI thread).</summary>
        public static Task On(string title, Action<Form> act) => Task.Run(() => Xunit.Assert.True(Wait.Until(() =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.StartsWith(title));
            if (dialog != null) act(dialog);
            return dialog != null;
        }, 15000)));

        /// <summary>Closes the dialog with the result, as its button would, after typing the text into its first text box.</summary>
        public static Task Answer(string title, DialogResult result, string text = null) => On(title, dialog =>
        {
            if (text != null) dialog.Controls.OfType<TextBox>().First().Text = text;
            dialog.DialogResult = result;
        });

        /// <summary>Whether the window system shows the window: Mono's Form.Visible reads false for a rebuilt window on screen.</summary>
        public static bool OnScreen(Form form) => (bool)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI")
            .GetMethod("IsVisible", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { form.Handle });

        /// <summary>
        /// Closes the main window. A closed window's list load still ends in its start-up
        /// auto-connect; marked as done, it cannot reach for a favourite a later test saves.
        /// </summary>
        public static void CloseMain(ixteVia.UI.DeviceForm form) => UiThread.Run(() =>
        {
            typeof(ixteVia.UI.DeviceForm).GetField("_hasAutoConnectedOnStartup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, true);
            if (!form.IsDisposed) form.Close();
        });
    }
}
