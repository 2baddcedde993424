// Stand-in for the client framework's default types (Client.Framework.Default): item action
// kinds, the custom default-action names and the general event arguments that carry one value or
// a list of updated items.
using System.Collections.Generic;

namespace PELDEBEX.Client.Framework.Default.Types
{
    /// <summary>
    /// What was done to an item.
    /// </summary>
    public enum ActionType
    {
        None,
        New,
        Edit
    }

    /// <summary>
    /// Names of the custom default actions of the entity modules.
    /// </summary>
    public static class DefaultAction
    {
        /// <summary>Lead form: take the values to prefill (PopulateFormArgs).</summary>
        public const string Custom13210 = "DefaultAction.Custom13210";

        /// <summary>Contact module: select the given items (SelectItemsArgs).</summary>
        public const string Custom13211 = "DefaultAction.Custom13211";
    }

    /// <summary>
    /// How a list of items changed.
    /// </summary>
    public enum ItemUpdatedType
    {
        Create,
        Update,
        Delete
    }
}

namespace PELDEBEX.Client.Framework.Default.EventArgs
{
    using PELDEBEX.Client.Framework.Default.Types;
    using PELDEBEX.Client.Shell;

    /// <summary>
    /// Event arguments carrying one value.
    /// </summary>
    public class ParameterEventArgs<T> : System.EventArgs
    {
        public ParameterEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public override string ToString()
        {
            return ShellLog.Describe(Value);
        }
    }

    /// <summary>
    /// Event arguments telling that items were created, updated or deleted.
    /// </summary>
    public class ItemUpdatedEventArgs<T> : System.EventArgs
    {
        public ItemUpdatedEventArgs(IList<T> items, ItemUpdatedType type)
        {
            Items = items;
            Type = type;
        }

        public IList<T> Items { get; }

        public ItemUpdatedType Type { get; }

        public override string ToString()
        {
            return Type + " " + ShellLog.Describe(Items);
        }
    }
}
