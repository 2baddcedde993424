// Stand-in for the event-argument classes of the client framework that the e-mail module sends
// and receives: e-mail association, arrived and removed e-mails, task/opportunity creation,
// compose requests, entity selections and the contact/lead form prefill.
using System;
using System.Collections.Generic;

namespace PELDEBEX.Client.Framework.Email.Action.EventArgs
{
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.Client.Shell;
    using PELDEBEX.ServerCluster.Object;
    using MailItem = PELDEBEX.ServerCluster.Email.Email;

    /// <summary>
    /// One e-mail as the user's mailbox sees it: direction, known (linked to a record) and read
    /// state, and when it arrived.
    /// </summary>
    public class NewEmailEventArgs : System.EventArgs
    {
        public NewEmailEventArgs(ItemDirection itemDirection, bool isKnown, MailItem email, bool isRead, DateTime timestamp)
        {
            ItemDirection = itemDirection;
            IsKnown = isKnown;
            Email = email;
            IsRead = isRead;
            Timestamp = timestamp;
        }

        public ItemDirection ItemDirection { get; }

        /// <summary>True once the e-mail is linked to a record.</summary>
        public bool IsKnown { get; set; }

        public MailItem Email { get; }

        public bool IsRead { get; }

        /// <summary>The e-mail's id.</summary>
        public Guid ItemId => Email.Id;

        public DateTime Timestamp { get; }

        public override string ToString()
        {
            return string.Format("{0} e-mail {1} \"{2}\" known={3} read={4}", ItemDirection, Email?.Id, Email?.Subject, IsKnown, IsRead);
        }
    }

    /// <summary>
    /// A batch of arrived e-mails.
    /// </summary>
    public class NewEmailEventArgsList : System.EventArgs
    {
        public List<NewEmailEventArgs> ArgsList { get; } = new List<NewEmailEventArgs>();

        public override string ToString()
        {
            return ShellLog.Describe(ArgsList);
        }
    }

    /// <summary>
    /// An e-mail to remove from the user's synchronised mail.
    /// </summary>
    public class RemoveEmailEventArgs : System.EventArgs
    {
        public RemoveEmailEventArgs(Guid emailItemId)
        {
            EmailItemId = emailItemId;
        }

        public Guid EmailItemId { get; }

        public override string ToString()
        {
            return "remove e-mail " + EmailItemId;
        }
    }

    public class RemoveEmailEventArgsList : System.EventArgs
    {
        public List<RemoveEmailEventArgs> ArgsList { get; } = new List<RemoveEmailEventArgs>();

        public override string ToString()
        {
            return ShellLog.Describe(ArgsList);
        }
    }

    /// <summary>
    /// Links e-mails to an entity. EntityType and ParentType are the load types of the caller's
    /// lists (LoadFromDB, LoadFromDB_NoGroup, LoadFromContactDB); ModuleName is the calling
    /// module (a QueableFeature name).
    /// </summary>
    public class AssociateEventArgs : System.EventArgs
    {
        public EntityType EntityType { get; set; }

        public IEntityItem Entity { get; set; }

        public EntityType ParentType { get; set; }

        public IEntityItem Parent { get; set; }

        public string ModuleName { get; set; }

        public IList<NewEmailEventArgs> Emails { get; set; } = new List<NewEmailEventArgs>();

        public override string ToString()
        {
            return string.Format("associate {0} with {1} {2} (parent {3} {4}) from {5}", ShellLog.Describe(Emails), EntityType, Entity?.Name, ParentType, Parent?.Name, ModuleName);
        }
    }

    /// <summary>
    /// Creates a task from the first e-mail of Args; Entity, when set, prefixes the title.
    /// </summary>
    public class CreateTaskFromEmailArgs : System.EventArgs
    {
        public CreateTaskFromEmailArgs(IList<NewEmailEventArgs> args, IEntityItem entity = null)
        {
            Args = args;
            Entity = entity;
        }

        public IList<NewEmailEventArgs> Args { get; }

        public IEntityItem Entity { get; set; }
    }

    /// <summary>
    /// Creates an opportunity from the first e-mail of Args; Entity, when set, prefixes the title.
    /// </summary>
    public class CreateOpportunityFromEmailArgs : System.EventArgs
    {
        public CreateOpportunityFromEmailArgs(IList<NewEmailEventArgs> args, IEntityItem entity = null)
        {
            Args = args;
            Entity = entity;
        }

        public IList<NewEmailEventArgs> Args { get; }

        public IEntityItem Entity { get; set; }
    }

    /// <summary>
    /// The result type of the association action (the module returns none).
    /// </summary>
    public class EmailEventArgs : System.EventArgs
    {
    }
}

namespace PELDEBEX.Client.Framework.Email.Editor.EventArgs
{
    using PELDEBEX.ServerCluster.Email;
    using PELDEBEX.ServerCluster.Object;
    using MailItem = PELDEBEX.ServerCluster.Email.Email;

    public enum ComposeNewEmailType
    {
        New,
        Reply,
        CompanyBulk,
        ProjectBulk
    }

    /// <summary>
    /// Asks the e-mail editor for a new e-mail: a plain one (Email) or a bulk one (BulkEmailInfo),
    /// sent on behalf of FromType/FromId, with the project's ticket id for a project bulk mail.
    /// </summary>
    public class ComposeNewEmailEventArgs : System.EventArgs
    {
        public ComposeNewEmailEventArgs(MailItem email, BulkEmailInfo bulkEmailInfo, string ticketId, ComposeNewEmailType type, EntityType fromType, Guid fromId)
        {
            Email = email;
            BulkEmailInfo = bulkEmailInfo;
            TicketId = ticketId;
            Type = type;
            FromType = fromType;
            FromId = fromId;
        }

        public MailItem Email { get; }

        public BulkEmailInfo BulkEmailInfo { get; }

        public string TicketId { get; }

        public ComposeNewEmailType Type { get; }

        public EntityType FromType { get; }

        public Guid FromId { get; }
    }
}

namespace PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs
{
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.Client.Shell;

    /// <summary>
    /// Several selected entities.
    /// </summary>
    public class MultiEntityArgs : System.EventArgs
    {
        public MultiEntityArgs(IList<IEntityItem> entities)
        {
            Entities = entities ?? new List<IEntityItem>();
        }

        public IList<IEntityItem> Entities { get; }

        public override string ToString()
        {
            return ShellLog.Describe(Entities);
        }
    }
}

namespace PELDEBEX.Client.Framework.Main.EventArgs
{
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.Client.Shell;
    using PELDEBEX.ServerCluster.Object;

    /// <summary>
    /// Asks a module to select items; LoadType is the load type of its list.
    /// </summary>
    public class SelectItemsArgs : System.EventArgs
    {
        public SelectItemsArgs(EntityType entityType, IEntityItem[] items)
        {
            EntityType = entityType;
            Items = items ?? new IEntityItem[0];
        }

        public EntityType EntityType { get; }

        public IEntityItem[] Items { get; }

        public EntityType LoadType { get; set; }

        public override string ToString()
        {
            return string.Format("select {0} {1} (load type {2})", EntityType, ShellLog.Describe(Items), LoadType);
        }
    }
}

namespace PELDEBEX.Client.Framework.Entity.EntityDetail.EventArgs
{
    using PELDEBEX.ServerCluster.Object;
    using PELDEBEX.ServerCluster.Property;

    /// <summary>
    /// Values to prefill the contact or lead form with.
    /// </summary>
    public class PopulateFormArgs : System.EventArgs
    {
        public PopulateFormArgs(string firstName, string lastName, string email, string company, EntityType entityType, Guid userId, User user)
        {
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            Company = company;
            EntityType = entityType;
            UserId = userId;
            User = user;
        }

        public string FirstName { get; }

        public string LastName { get; }

        public string Email { get; }

        public string Company { get; }

        public EntityType EntityType { get; }

        public Guid UserId { get; }

        public User User { get; }

        public override string ToString()
        {
            return string.Format("{0}: first \"{1}\", last \"{2}\", e-mail \"{3}\", company \"{4}\", user {5}", EntityType, FirstName, LastName, Email, Company, User?.Name ?? UserId.ToString());
        }
    }
}

namespace PELDEBEX.Client.Framework.Opportunity.EventArgs
{
    using PELDEBEX.Client.Shell;
    using PELDEBEX.ServerCluster.Object;

    /// <summary>
    /// Creates an opportunity with a title, related entities and the e-mail it came from.
    /// </summary>
    public class CreateOpportunityEventArgs : System.EventArgs
    {
        public CreateOpportunityEventArgs(string title, IList<Entity> entities)
        {
            Title = title;
            Entities = entities ?? new List<Entity>();
        }

        public string Title { get; }

        public IList<Entity> Entities { get; }

        public Guid EmailId { get; set; }

        public override string ToString()
        {
            return string.Format("\"{0}\", entities {1}, e-mail {2}", Title, ShellLog.Describe(Entities), EmailId);
        }
    }
}

namespace PELDEBEX.Client.Framework.Task
{
    using PELDEBEX.Client.Shell;
    using PELDEBEX.ServerCluster.Object;

    /// <summary>
    /// Creates a task with a title, related entities and a description.
    /// </summary>
    public class CreateTaskEventArgs : System.EventArgs
    {
        public CreateTaskEventArgs(string title, IList<Entity> entities)
        {
            Title = title;
            Entities = entities ?? new List<Entity>();
        }

        public string Title { get; }

        public IList<Entity> Entities { get; }

        public string Description { get; set; }

        public override string ToString()
        {
            return string.Format("\"{0}\", entities {1}, description {2} chars", Title, ShellLog.Describe(Entities), Description?.Length ?? 0);
        }
    }
}
