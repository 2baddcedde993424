// Stand-in for the client shell's module framework (Client.Framework): the module interface, the
// two module base classes with their registry of named actions, the [Module] attribute, the
// collection of registered modules, the default module that takes raised events, and the
// shell-wide action helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PELDEBEX.Client.Framework.Attributes
{
    /// <summary>
    /// Marks a class as a module and gives the name under which the shell registers it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ModuleAttribute : Attribute
    {
        public ModuleAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace PELDEBEX.Client.Framework
{
    using PELDEBEX.Client.Framework.Attributes;
    using PELDEBEX.Client.Framework.Default.Types;
    using PELDEBEX.Client.Shell;

    /// <summary>
    /// A module of the client: it performs named actions, may show a window and raises events.
    /// </summary>
    public interface IModule : IDisposable
    {
        /// <summary>Runs the handler registered for the action and returns its result.</summary>
        System.EventArgs PerformAction(string action, object sender, System.EventArgs args);

        /// <summary>Shows the module's window (modal or not) and returns the dialog result.</summary>
        DialogResult ShowUI(bool modal, Control owner, bool activate);

        /// <summary>Tells the shell that something happened in this module.</summary>
        void RaiseSupportedEvent(string name, object sender, System.EventArgs args);

        void Initialize();

        void RegisterHandlers();
    }

    /// <summary>
    /// The named actions of one module.
    /// </summary>
    internal sealed class ActionRegistry
    {
        private readonly Dictionary<string, Func<string, object, System.EventArgs, System.EventArgs>> handlers =
            new Dictionary<string, Func<string, object, System.EventArgs, System.EventArgs>>();
        private readonly object gate = new object();

        public void Add(string name, Func<string, object, System.EventArgs, System.EventArgs> handler)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            // Registering a name again replaces the earlier handler.
            lock (gate) handlers[name] = handler;
        }

        public System.EventArgs Perform(object module, string action, object sender, System.EventArgs args)
        {
            Func<string, object, System.EventArgs, System.EventArgs> handler;
            lock (gate)
            {
                if (action == null || !handlers.TryGetValue(action, out handler))
                    throw new NotSupportedException(string.Format("Module {0} has no action \"{1}\".", module.GetType().Name, action));
            }
            return handler(action, sender, args);
        }
    }

    /// <summary>
    /// Base of a module without a window. PerformAction runs the handler registered with
    /// AddSupportedAction; an unknown action throws NotSupportedException.
    /// </summary>
    public abstract class BaseClass : IModule
    {
        private readonly ActionRegistry actions = new ActionRegistry();
        private bool disposed;

        public System.EventArgs PerformAction(string action, object sender, System.EventArgs args)
        {
            return actions.Perform(this, action, sender, args);
        }

        /// <summary>A module without a window has nothing to show.</summary>
        public virtual DialogResult ShowUI(bool modal, Control owner, bool activate)
        {
            return DialogResult.None;
        }

        /// <summary>Passes the event to the shell's default module.</summary>
        public virtual void RaiseSupportedEvent(string name, object sender, System.EventArgs args)
        {
            ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(name, sender, args);
        }

        /// <summary>Called once by the shell after the module is created.</summary>
        public virtual void Initialize()
        {
        }

        /// <summary>Registers the module's actions; derived modules add theirs after calling base.</summary>
        public virtual void RegisterHandlers()
        {
        }

        /// <summary>Registers an action; isPublic (whether the shell lists it) is not used by this stand-in.</summary>
        protected void AddSupportedAction(string name, Func<string, object, System.EventArgs, System.EventArgs> handler, bool isPublic)
        {
            actions.Add(name, handler);
        }

        /// <summary>Releases what the module holds; called once by Dispose.</summary>
        protected virtual void DisposeModule()
        {
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            DisposeModule();
        }
    }

    /// <summary>
    /// Base of a module that is a window, with the same action registry as BaseClass.
    /// </summary>
    public class BaseForm : Form, IModule
    {
        private readonly ActionRegistry actions = new ActionRegistry();

        public System.EventArgs PerformAction(string action, object sender, System.EventArgs args)
        {
            return actions.Perform(this, action, sender, args);
        }

        /// <summary>
        /// Shows the window: modal returns the dialog's result, otherwise the window stays open and
        /// DialogResult.None is returned.
        /// </summary>
        public virtual DialogResult ShowUI(bool modal, Control owner, bool activate)
        {
            IWin32Window ownerWindow = (IWin32Window)owner?.FindForm() ?? owner;
            if (modal)
                return ownerWindow == null ? ShowDialog() : ShowDialog(ownerWindow);

            if (!Visible)
            {
                if (ownerWindow == null)
                    Show();
                else
                    Show(ownerWindow);
            }
            if (activate)
                Activate();
            return DialogResult.None;
        }

        public virtual void RaiseSupportedEvent(string name, object sender, System.EventArgs args)
        {
            ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(name, sender, args);
        }

        public virtual void Initialize()
        {
        }

        public virtual void RegisterHandlers()
        {
        }

        /// <summary>Registers an action; isPublic (whether the shell lists it) is not used by this stand-in.</summary>
        protected void AddSupportedAction(string name, Func<string, object, System.EventArgs, System.EventArgs> handler, bool isPublic)
        {
            actions.Add(name, handler);
        }
    }

    /// <summary>
    /// One registered module: its name, type and the instances made of it.
    /// </summary>
    public sealed class ModuleInfo
    {
        private readonly List<IModule> instances = new List<IModule>();
        private readonly object gate = new object();

        internal ModuleInfo(string name, Type moduleType, IModule primary)
        {
            Name = name;
            ModuleType = moduleType;
            PrimaryModule = primary;
            if (primary != null)
                instances.Add(primary);
        }

        public string Name { get; }

        public Type ModuleType { get; }

        /// <summary>The shared instance; null until one is created or registered.</summary>
        public IModule PrimaryModule { get; private set; }

        /// <summary>
        /// Makes a new instance of the module type (its constructor registers its handlers). With
        /// asPrimary it becomes the PrimaryModule.
        /// </summary>
        public IModule CreateModule(bool asPrimary)
        {
            IModule module = (IModule)Activator.CreateInstance(ModuleType);
            lock (gate)
            {
                instances.Add(module);
                if (asPrimary)
                    PrimaryModule = module;
            }
            return module;
        }

        internal void DisposeAll()
        {
            List<IModule> all;
            lock (gate)
            {
                all = instances.Distinct().ToList();
                instances.Clear();
                PrimaryModule = null;
            }
            foreach (IModule module in all)
                module.Dispose();
        }
    }

    /// <summary>
    /// The modules the shell knows, by name, and the shell's module notifications.
    /// </summary>
    public sealed class ModuleInfoCollection
    {
        private static readonly ModuleInfoCollection Instance = new ModuleInfoCollection();
        private static readonly ShellDefaultModule Default = new ShellDefaultModule();
        private readonly Dictionary<string, ModuleInfo> modules = new Dictionary<string, ModuleInfo>();
        private readonly object gate = new object();

        private ModuleInfoCollection()
        {
        }

        public static ModuleInfoCollection InstanceOf()
        {
            return Instance;
        }

        /// <summary>The module that takes the events raised to the shell.</summary>
        public static IModule DefaultModule => Default;

        /// <summary>The registered module; KeyNotFoundException for an unknown name.</summary>
        public ModuleInfo this[string name]
        {
            get
            {
                lock (gate)
                {
                    if (name != null && modules.TryGetValue(name, out ModuleInfo info))
                        return info;
                }
                throw new KeyNotFoundException(string.Format("No module is registered as \"{0}\".", name));
            }
        }

        public IList<ModuleInfo> Modules
        {
            get { lock (gate) return modules.Values.ToList(); }
        }

        /// <summary>Registers a module type; instances are made on demand. Replaces an earlier registration.</summary>
        public ModuleInfo Register(string name, Type moduleType)
        {
            if (moduleType == null || !typeof(IModule).IsAssignableFrom(moduleType))
                throw new ArgumentException("A module type must implement IModule.", nameof(moduleType));
            return Add(new ModuleInfo(name, moduleType, null));
        }

        /// <summary>Registers an existing instance as the primary module. Replaces an earlier registration.</summary>
        public ModuleInfo Register(string name, IModule instance)
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));
            return Add(new ModuleInfo(name, instance.GetType(), instance));
        }

        /// <summary>Registers every class of the assembly that carries [Module], under the attribute's name.</summary>
        public IList<ModuleInfo> RegisterModules(Assembly assembly)
        {
            List<ModuleInfo> added = new List<ModuleInfo>();
            foreach (Type type in assembly.GetTypes())
            {
                ModuleAttribute attribute = type.GetCustomAttribute<ModuleAttribute>();
                if (attribute != null && !type.IsAbstract)
                    added.Add(Register(attribute.Name, type));
            }
            return added;
        }

        /// <summary>Disposes every instance made of every module (the host calls it on exit).</summary>
        public void DisposeAll()
        {
            foreach (ModuleInfo info in Modules)
                info.DisposeAll();
        }

        /// <summary>Disposes all instances and forgets all registrations (for tests).</summary>
        public void Clear()
        {
            DisposeAll();
            lock (gate) modules.Clear();
        }

        private ModuleInfo Add(ModuleInfo info)
        {
            if (string.IsNullOrEmpty(info.Name))
                throw new ArgumentException("A module needs a name.");
            lock (gate) modules[info.Name] = info;
            return info;
        }

        public static void OnModuleInitializing(IModule module, string description)
        {
            ShellLog.Write("Module initializing: {0} ({1})", module?.GetType().Name, description);
        }

        public static void OnModuleDisposing(IModule module, string description)
        {
            ShellLog.Write("Module disposing: {0} ({1})", module?.GetType().Name, description);
        }

        public static void OnModuleDisposed(IModule module)
        {
            ShellLog.Write("Module disposed: {0}", module?.GetType().Name);
        }
    }

    /// <summary>
    /// An event raised to the shell: its name, sender and arguments.
    /// </summary>
    public sealed class SupportedEventRaisedArgs : System.EventArgs
    {
        public SupportedEventRaisedArgs(string name, object sender, System.EventArgs args)
        {
            Name = name;
            Sender = sender;
            Args = args;
        }

        public string Name { get; }

        public object Sender { get; }

        public System.EventArgs Args { get; }

        public override string ToString()
        {
            return Name + ": " + ShellLog.Describe(Args);
        }
    }

    /// <summary>
    /// The shell's default module: events raised to it are written to the shell log, kept in
    /// RaisedEvents and passed on through the static EventRaised event.
    /// </summary>
    public sealed class ShellDefaultModule : BaseClass
    {
        private static readonly List<SupportedEventRaisedArgs> Raised = new List<SupportedEventRaisedArgs>();

        /// <summary>Raised (on the raising thread) for every event the default module takes.</summary>
        public static event EventHandler<SupportedEventRaisedArgs> EventRaised;

        /// <summary>The events raised so far, oldest first.</summary>
        public static IList<SupportedEventRaisedArgs> RaisedEvents
        {
            get { lock (Raised) return Raised.ToList(); }
        }

        public static void ClearRaisedEvents()
        {
            lock (Raised) Raised.Clear();
        }

        public override void RaiseSupportedEvent(string name, object sender, System.EventArgs args)
        {
            SupportedEventRaisedArgs e = new SupportedEventRaisedArgs(name, sender, args);
            lock (Raised) Raised.Add(e);
            ShellLog.Write("Event {0}", e);
            EventRaised?.Invoke(this, e);
        }
    }

    /// <summary>
    /// Performs an action of a module found by name.
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// Looks the module up by name, uses its primary instance (created when there is none) and
        /// performs the action on it.
        /// </summary>
        public static System.EventArgs PerformAction(string action, string module, object sender, System.EventArgs args)
        {
            ModuleInfo info = ModuleInfoCollection.InstanceOf()[module];
            IModule instance = info.PrimaryModule ?? info.CreateModule(true);
            return instance.PerformAction(action, sender, args);
        }
    }

    /// <summary>
    /// Opens an item after an action on it (the shell's item window); here it is written to the log.
    /// </summary>
    public static class ItemAction
    {
        public static void DoAction(Guid id, ActionType action)
        {
            ShellLog.Write("ItemAction.DoAction: {0} {1}", action, id);
        }
    }

    /// <summary>
    /// Names of actions that several modules answer.
    /// </summary>
    public static class ActionKeyConstant
    {
        /// <summary>Asks the business panel for its selected entities (ParameterEventArgs&lt;IList&lt;IEntityItem&gt;&gt;).</summary>
        public const string GetSelectorValue = "ActionKeyConstant.GetSelectorValue";
    }
}
