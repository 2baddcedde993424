using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Shell;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.Client.Email.Action.Tests
{
    /// <summary>
    /// Runs a test as the client shell would: on a UI thread with a main window, a server freshly
    /// loaded from the sample data, the login user of the data, and the shell's stand-in modules.
    /// </summary>
    public static class TestHost
    {
        public static InMemoryServer Server { get; private set; }

        /// <summary>
        /// One UI thread runs every test: under Mono, background workers post their completion to
        /// the first thread that used Windows Forms, so a thread per test would never get them.
        /// </summary>
        private static readonly BlockingCollection<System.Action> Work = StartUiThread();

        private static BlockingCollection<System.Action> StartUiThread()
        {
            BlockingCollection<System.Action> work = new BlockingCollection<System.Action>();
            Thread thread = new Thread(() =>
            {
                foreach (System.Action action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static void Run(System.Action body)
        {
            Exception failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try
                {
                    Server = InMemoryServer.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleData.xml"));
                    Server.Login(Server.Users[0].Id);
                    ServerProvider.Server = Server;
                    Global.Global.LoginUserId = Server.LoginUserId;
                    ShellModules.ResetTestState();
                    ModuleInfoCollection.InstanceOf().Clear();
                    ShellModules.RegisterAll();
                    ModuleInfoCollection.InstanceOf().RegisterModules(typeof(EmailAction).Assembly);
                    using (Form main = new Form())
                    {
                        IntPtr handle = main.Handle;
                        Global.Global.FrmMain = main;
                        body();
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    done.Set();
                }
            });
            if (!done.Wait(TimeSpan.FromSeconds(90)))
                throw new TimeoutException("The test's UI thread did not finish.");
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>The module registered under the name of its [Module] attribute.</summary>
        public static T Module<T>(string name) where T : class, IModule
        {
            return (T)ModuleInfoCollection.InstanceOf()[name].CreateModule(true);
        }

        /// <summary>
        /// Once a visible form of type T is open (a modal dialog included), runs the action on it
        /// from its message loop. A failing action closes the form and fails the test.
        /// </summary>
        public static void When<T>(Action<T> action) where T : Form
        {
            EventHandler handler = null;
            handler = (sender, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                Application.Idle -= handler;
                try
                {
                    action(form);
                }
                catch (Exception ex)
                {
                    Failure = ex;
                    form.Close();
                }
            };
            Application.Idle += handler;
        }

        /// <summary>The exception of a failed When action; Check rethrows it.</summary>
        public static Exception Failure { get; set; }

        public static void Check()
        {
            Exception failure = Failure;
            Failure = null;
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
