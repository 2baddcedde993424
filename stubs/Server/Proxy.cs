// Stand-in for the client's server proxy (Client.Access.Proxy): the server interface IClientImpl
// with one interface per sub-database, the static ServerProvider that holds the server, and the
// root class of the in-memory server's XML data file (InMemoryServer is in InMemoryServer.cs).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PELDEBEX.Client.Access.Proxy
{
    // Imported inside the namespace so that no PELDEBEX.Client.* namespace hides these types.
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.ServerCluster.Email;
    using PELDEBEX.ServerCluster.MetaData;
    using PELDEBEX.ServerCluster.Object;
    using PELDEBEX.ServerCluster.Property;
    using PELDEBEX.ServerCluster.Relation;

    /// <summary>
    /// The CRM server as the client reaches it. Each sub-database is an interface of its own.
    /// </summary>
    public interface IClientImpl
    {
        /// <summary>The user the server acts for (owner of new relations).</summary>
        Guid LoginUserId { get; }

        IItemRelationDB ItemRelationDB { get; }

        IItemNewDB ItemNewDB { get; }

        IEmailDB EmailDB { get; }

        IContactDB ContactDB { get; }

        ICompanyDB CompanyDB { get; }

        IProjectDB ProjectDB { get; }

        IUserDB UserDB { get; }

        IContactMetaDB ContactMetaDB { get; }

        ICompanyMetaDB CompanyMetaDB { get; }

        IEmailAddressDB EmailAddressDB { get; }

        ICategoryDB CategoryDB { get; }

        IBulkEmailItemDB BulkEmailItemDB { get; }
    }

    public interface IItemRelationDB
    {
        /// <summary>True when the login user already owns this relation.</summary>
        bool Contains(EntityType leftType, Guid leftId, ItemType rightType, Guid rightId, ItemDirection direction);

        /// <summary>Stores the relation; an empty UserId becomes the login user.</summary>
        void Insert(ItemRelation relation);

        /// <summary>The item's relations owned by the user.</summary>
        IList<ItemRelation> ListAll(Guid userId, ItemType itemType, Guid itemId);

        /// <summary>The item's relations owned by other users.</summary>
        IList<ItemRelation> ListAllShared(Guid userId, ItemType itemType, Guid itemId);
    }

    public interface IItemNewDB
    {
        /// <summary>Stores the state for its user, item type, item and direction (insert or update).</summary>
        void Update(ItemNew itemNew);
    }

    public interface IEmailDB
    {
        /// <summary>
        /// Reads an e-mail (null if unknown). withBody false leaves the bodies out; writeFile true
        /// writes it as a MIME file to a new temporary file whose path is BinaryFilePath.
        /// </summary>
        EmailLong Read(Guid emailId, bool withBody, bool writeFile);

        /// <summary>
        /// The user's unknown e-mails whose sender (inbound) or first recipient (outbound) is the
        /// address, compared case-insensitively.
        /// </summary>
        IList<EmailUser> ReadAllUnknownByEmailAddress(Guid userId, string emailAddress);

        /// <summary>Takes the e-mail out of the user's mailbox; it is deleted when no user has it.</summary>
        void DeleteEmailFromSync(Guid emailId, Guid userId);
    }

    public interface IContactDB
    {
        /// <summary>The contact with all contact custom fields, or null.</summary>
        ContactLong Read(Guid contactId);
    }

    public interface ICompanyDB
    {
        /// <summary>The company with all company custom fields, or null.</summary>
        CompanyLong Read(Guid companyId);
    }

    public interface IProjectDB
    {
        ProjectLong Read(Guid projectId);
    }

    public interface IUserDB
    {
        User Read(Guid userId);
    }

    public interface IContactMetaDB
    {
        IList<ContactMeta> LoadAll();
    }

    public interface ICompanyMetaDB
    {
        IList<CompanyMeta> LoadAll();
    }

    public interface IEmailAddressDB
    {
        /// <summary>The addresses of a user, contact, company or project; throws for an unknown record.</summary>
        IList<EmailAddress> ReadAll(Entity entity);

        /// <summary>Adds an address to the record (a default one takes the default from the others).</summary>
        void Insert(Entity entity, EmailAddress emailAddress);

        /// <summary>The user, contact, company or project that has the address, or null.</summary>
        Entity FindEntity(string emailAddress);
    }

    public interface ICategoryDB
    {
        IList<CategoryItem> LoadAll();
    }

    public interface IBulkEmailItemDB
    {
        /// <summary>The category's bulk e-mails, with those of all its sub-categories when asked.</summary>
        IList<BulkEmailLong> LoadAllByCategoryId(Guid categoryId, bool withSubCategories);

        IList<BulkEmailSent> LoadAllBulkEmailSent(Guid bulkEmailId);

        /// <summary>The bulk e-mail with its figures, or null.</summary>
        BulkEmailLong Read(Guid bulkEmailId);
    }

    /// <summary>
    /// Holds the server the client talks to.
    /// </summary>
    public static class ServerProvider
    {
        public static IClientImpl Server { get; set; }
    }

    /// <summary>
    /// Root of the server's XML data file. An e-mail belongs to the users that have an ItemNew
    /// row for it; bulk e-mail figures are counted from BulkEmailsSent.
    /// </summary>
    [XmlRoot("ServerData")]
    public class ServerData
    {
        public List<User> Users { get; set; } = new List<User>();

        public List<ContactLong> Contacts { get; set; } = new List<ContactLong>();

        public List<CompanyLong> Companies { get; set; } = new List<CompanyLong>();

        public List<ProjectLong> Projects { get; set; } = new List<ProjectLong>();

        public List<ContactMeta> ContactMetas { get; set; } = new List<ContactMeta>();

        public List<CompanyMeta> CompanyMetas { get; set; } = new List<CompanyMeta>();

        public List<Email> Emails { get; set; } = new List<Email>();

        public List<ItemNew> ItemNews { get; set; } = new List<ItemNew>();

        public List<ItemRelation> ItemRelations { get; set; } = new List<ItemRelation>();

        [XmlArrayItem("Category")]
        public List<CategoryItem> Categories { get; set; } = new List<CategoryItem>();

        [XmlArrayItem("BulkEmail")]
        public List<BulkEmailLong> BulkEmails { get; set; } = new List<BulkEmailLong>();

        [XmlArrayItem("Sent")]
        public List<BulkEmailSent> BulkEmailsSent { get; set; } = new List<BulkEmailSent>();
    }
}
