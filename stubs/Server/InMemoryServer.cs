// Stand-in for the CRM server: an in-memory server behind IClientImpl, loaded from an XML data
// file (ServerData) and changed by the calls (relations inserted, item-new state stored, e-mails
// deleted, addresses and contacts added). Nothing is written back to the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace PELDEBEX.Client.Access.Proxy
{
    using MimeKit;
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.ServerCluster.Email;
    using PELDEBEX.ServerCluster.Extension;
    using PELDEBEX.ServerCluster.MetaData;
    using PELDEBEX.ServerCluster.Object;
    using PELDEBEX.ServerCluster.Property;
    using PELDEBEX.ServerCluster.Relation;

    /// <summary>
    /// The server with all its data in memory. Each sub-database property starts as the server
    /// itself and may be replaced (e.g. by a test's wrapper that makes a call throw). Calls are
    /// safe from several threads; results are copies of the stored data.
    /// </summary>
    public sealed class InMemoryServer : IClientImpl, IItemRelationDB, IItemNewDB, IEmailDB, IContactDB, ICompanyDB,
        IProjectDB, IUserDB, IContactMetaDB, ICompanyMetaDB, IEmailAddressDB, ICategoryDB, IBulkEmailItemDB
    {
        private static readonly char[] AddressSeparators = { ';', ',', ' ' };
        private readonly object gate = new object();
        private readonly ServerData data;

        public InMemoryServer(ServerData data)
        {
            this.data = data;
            ItemRelationDB = this;
            ItemNewDB = this;
            EmailDB = this;
            ContactDB = this;
            CompanyDB = this;
            ProjectDB = this;
            UserDB = this;
            ContactMetaDB = this;
            CompanyMetaDB = this;
            EmailAddressDB = this;
            CategoryDB = this;
            BulkEmailItemDB = this;
        }

        /// <summary>
        /// Reads a ServerData XML file.
        /// </summary>
        public static InMemoryServer Load(string xmlPath)
        {
            using (FileStream stream = File.OpenRead(xmlPath))
            {
                return new InMemoryServer((ServerData)new XmlSerializer(typeof(ServerData)).Deserialize(stream));
            }
        }

        public Guid LoginUserId { get; private set; }

        public IItemRelationDB ItemRelationDB { get; set; }

        public IItemNewDB ItemNewDB { get; set; }

        public IEmailDB EmailDB { get; set; }

        public IContactDB ContactDB { get; set; }

        public ICompanyDB CompanyDB { get; set; }

        public IProjectDB ProjectDB { get; set; }

        public IUserDB UserDB { get; set; }

        public IContactMetaDB ContactMetaDB { get; set; }

        public ICompanyMetaDB CompanyMetaDB { get; set; }

        public IEmailAddressDB EmailAddressDB { get; set; }

        public ICategoryDB CategoryDB { get; set; }

        public IBulkEmailItemDB BulkEmailItemDB { get; set; }

        #region Host members

        /// <summary>
        /// Acts for the given user from now on; throws for an unknown user.
        /// </summary>
        public void Login(Guid userId)
        {
            lock (gate)
            {
                if (!data.Users.Any(u => u.Id == userId))
                    throw new ArgumentException("Unknown user " + userId, nameof(userId));
                LoginUserId = userId;
            }
        }

        public IList<User> Users
        {
            get { lock (gate) return data.Users.Select(Clone).ToList(); }
        }

        public IList<Contact> Contacts
        {
            get { lock (gate) return data.Contacts.Select(c => Clone(c.Contact)).ToList(); }
        }

        public IList<Company> Companies
        {
            get { lock (gate) return data.Companies.Select(c => Clone(c.Company)).ToList(); }
        }

        public IList<Project> Projects
        {
            get { lock (gate) return data.Projects.Select(p => Clone(p.Project)).ToList(); }
        }

        /// <summary>
        /// Every user, contact, company and project as an entity item, in that order.
        /// </summary>
        public IList<IEntityItem> ListEntities()
        {
            lock (gate)
            {
                return data.Users.Select(u => new EntityItem(EntityType.User, u.Id, u.Name))
                    .Concat(data.Contacts.Select(c => new EntityItem(EntityType.Contact, c.Contact.Id, c.Contact.ToString())))
                    .Concat(data.Companies.Select(c => new EntityItem(EntityType.Company, c.Company.Id, c.Company.CompanyName)))
                    .Concat(data.Projects.Select(p => new EntityItem(EntityType.Project, p.Project.Id, p.Project.Name)))
                    .Cast<IEntityItem>().ToList();
            }
        }

        /// <summary>
        /// The login user's e-mails with the user's item-new state, newest first.
        /// </summary>
        public IList<EmailUser> ListEmails()
        {
            lock (gate)
                return EmailsOf(LoginUserId).ToList();
        }

        /// <summary>
        /// Ids of the categories without a parent.
        /// </summary>
        public IList<Guid> RootCategoryIds
        {
            get { lock (gate) return data.Categories.Where(c => c.ParentId == Guid.Empty).Select(c => c.CategoryId).ToList(); }
        }

        /// <summary>
        /// Adds a contact (for the lead form). It joins the company of that name when there is one,
        /// and the e-mail address, when given, becomes its default address.
        /// </summary>
        public Guid CreateContact(string firstName, string lastName, string email, string companyName)
        {
            lock (gate)
            {
                CompanyLong company = string.IsNullOrEmpty(companyName) ? null
                    : data.Companies.FirstOrDefault(c => string.Equals(c.Company.CompanyName, companyName, StringComparison.OrdinalIgnoreCase));
                ContactLong contact = new ContactLong
                {
                    Contact = new Contact
                    {
                        Id = Guid.NewGuid(),
                        FirstName = firstName,
                        LastName = lastName,
                        CompanyId = company?.Company.Id ?? Guid.Empty
                    },
                    Extension = new ExtensionData()
                };
                if (!string.IsNullOrEmpty(email))
                    contact.EmailAddresses.Add(new EmailAddress { Email = email, IsDefault = true });
                data.Contacts.Add(contact);
                return contact.Contact.Id;
            }
        }

        #endregion

        #region IItemRelationDB

        bool IItemRelationDB.Contains(EntityType leftType, Guid leftId, ItemType rightType, Guid rightId, ItemDirection direction)
        {
            lock (gate)
            {
                return data.ItemRelations.Any(r => r.UserId == LoginUserId && r.LeftType == leftType && r.LeftId == leftId
                    && r.RightType == rightType && r.RightId == rightId && r.Direction == direction);
            }
        }

        void IItemRelationDB.Insert(ItemRelation relation)
        {
            lock (gate)
            {
                ItemRelation stored = Clone(relation);
                if (stored.UserId == Guid.Empty)
                    stored.UserId = LoginUserId;
                data.ItemRelations.Add(stored);
            }
        }

        IList<ItemRelation> IItemRelationDB.ListAll(Guid userId, ItemType itemType, Guid itemId)
        {
            lock (gate)
                return data.ItemRelations.Where(r => r.RightType == itemType && r.RightId == itemId && r.UserId == userId).Select(Clone).ToList();
        }

        IList<ItemRelation> IItemRelationDB.ListAllShared(Guid userId, ItemType itemType, Guid itemId)
        {
            lock (gate)
                return data.ItemRelations.Where(r => r.RightType == itemType && r.RightId == itemId && r.UserId != userId).Select(Clone).ToList();
        }

        #endregion

        #region IItemNewDB

        void IItemNewDB.Update(ItemNew itemNew)
        {
            lock (gate)
            {
                ItemNew stored = data.ItemNews.FirstOrDefault(n => n.UserId == itemNew.UserId && n.ItemType == itemNew.ItemType
                    && n.ItemId == itemNew.ItemId && n.Direction == itemNew.Direction);
                if (stored == null)
                {
                    stored = Clone(itemNew);
                    if (stored.Timestamp == default(DateTime))
                        stored.Timestamp = DateTime.Now;
                    data.ItemNews.Add(stored);
                    return;
                }
                stored.IsKnown = itemNew.IsKnown;
                stored.IsRead = itemNew.IsRead;
                if (itemNew.Timestamp != default(DateTime))
                    stored.Timestamp = itemNew.Timestamp;
            }
        }

        #endregion

        #region IEmailDB

        EmailLong IEmailDB.Read(Guid emailId, bool withBody, bool writeFile)
        {
            EmailLong email;
            lock (gate)
            {
                Email stored = data.Emails.FirstOrDefault(e => e.Id == emailId);
                if (stored == null)
                    return null;
                email = new EmailLong(stored);
            }
            if (!withBody)
            {
                email.BodyText = null;
                email.BodyHtml = null;
            }
            if (writeFile)
                email.BinaryFilePath = WriteMimeFile(email);
            return email;
        }

        IList<EmailUser> IEmailDB.ReadAllUnknownByEmailAddress(Guid userId, string emailAddress)
        {
            lock (gate)
            {
                return EmailsOf(userId).Where(e => !e.ItemNewIsKnown && (
                    (e.ItemNewDirection != ItemDirection.Outbound && SameAddress(e.From, emailAddress))
                    || (e.ItemNewDirection != ItemDirection.Inbound && SameAddress(SplitAddresses(e.To).FirstOrDefault(), emailAddress))))
                    .ToList();
            }
        }

        void IEmailDB.DeleteEmailFromSync(Guid emailId, Guid userId)
        {
            lock (gate)
            {
                data.ItemNews.RemoveAll(n => n.UserId == userId && n.ItemType == ItemType.Email && n.ItemId == emailId);
                if (!data.ItemNews.Any(n => n.ItemType == ItemType.Email && n.ItemId == emailId))
                    data.Emails.RemoveAll(e => e.Id == emailId);
            }
        }

        #endregion

        #region Record sub-databases

        ContactLong IContactDB.Read(Guid contactId)
        {
            lock (gate)
            {
                ContactLong stored = data.Contacts.FirstOrDefault(c => c.Contact.Id == contactId);
                if (stored == null)
                    return null;
                ContactLong result = Clone(stored);
                result.ContactMetas = data.ContactMetas.Select(Clone).ToList();
                return result;
            }
        }

        CompanyLong ICompanyDB.Read(Guid companyId)
        {
            lock (gate)
            {
                CompanyLong stored = data.Companies.FirstOrDefault(c => c.Company.Id == companyId);
                if (stored == null)
                    return null;
                CompanyLong result = Clone(stored);
                result.CompanyMetas = data.CompanyMetas.Select(Clone).ToList();
                return result;
            }
        }

        ProjectLong IProjectDB.Read(Guid projectId)
        {
            lock (gate)
            {
                ProjectLong stored = data.Projects.FirstOrDefault(p => p.Project.Id == projectId);
                return stored == null ? null : Clone(stored);
            }
        }

        User IUserDB.Read(Guid userId)
        {
            lock (gate)
            {
                User stored = data.Users.FirstOrDefault(u => u.Id == userId);
                return stored == null ? null : Clone(stored);
            }
        }

        IList<ContactMeta> IContactMetaDB.LoadAll()
        {
            lock (gate)
                return data.ContactMetas.Select(Clone).ToList();
        }

        IList<CompanyMeta> ICompanyMetaDB.LoadAll()
        {
            lock (gate)
                return data.CompanyMetas.Select(Clone).ToList();
        }

        #endregion

        #region IEmailAddressDB

        IList<EmailAddress> IEmailAddressDB.ReadAll(Entity entity)
        {
            lock (gate)
                return AddressesOf(entity).Select(Clone).ToList();
        }

        void IEmailAddressDB.Insert(Entity entity, EmailAddress emailAddress)
        {
            lock (gate)
            {
                List<EmailAddress> addresses = AddressesOf(entity);
                if (emailAddress.IsDefault)
                    addresses.ForEach(a => a.IsDefault = false);
                EmailAddress existing = addresses.FirstOrDefault(a => SameAddress(a.Email, emailAddress.Email));
                if (existing != null)
                    existing.IsDefault |= emailAddress.IsDefault;
                else
                    addresses.Add(Clone(emailAddress));
            }
        }

        Entity IEmailAddressDB.FindEntity(string emailAddress)
        {
            lock (gate)
            {
                Func<List<EmailAddress>, bool> has = list => list.Any(a => SameAddress(a.Email, emailAddress));
                User user = data.Users.FirstOrDefault(u => has(u.EmailAddresses));
                if (user != null)
                    return new Entity(EntityType.User, user.Id);
                ContactLong contact = data.Contacts.FirstOrDefault(c => has(c.EmailAddresses));
                if (contact != null)
                    return new Entity(EntityType.Contact, contact.Contact.Id);
                CompanyLong company = data.Companies.FirstOrDefault(c => has(c.EmailAddresses));
                if (company != null)
                    return new Entity(EntityType.Company, company.Company.Id);
                ProjectLong project = data.Projects.FirstOrDefault(p => has(p.EmailAddresses));
                return project == null ? null : new Entity(EntityType.Project, project.Project.Id);
            }
        }

        #endregion

        #region Categories and bulk e-mails

        IList<CategoryItem> ICategoryDB.LoadAll()
        {
            lock (gate)
                return data.Categories.Select(Clone).ToList();
        }

        IList<BulkEmailLong> IBulkEmailItemDB.LoadAllByCategoryId(Guid categoryId, bool withSubCategories)
        {
            lock (gate)
            {
                HashSet<Guid> categoryIds = new HashSet<Guid> { categoryId };
                if (withSubCategories)
                {
                    // Adds children until no category is added any more (any depth).
                    int count;
                    do
                    {
                        count = categoryIds.Count;
                        foreach (CategoryItem category in data.Categories.Where(c => categoryIds.Contains(c.ParentId)).ToList())
                            categoryIds.Add(category.CategoryId);
                    }
                    while (categoryIds.Count != count);
                }
                return data.BulkEmails.Where(b => categoryIds.Contains(b.CategoryId)).Select(WithFigures).ToList();
            }
        }

        IList<BulkEmailSent> IBulkEmailItemDB.LoadAllBulkEmailSent(Guid bulkEmailId)
        {
            lock (gate)
                return data.BulkEmailsSent.Where(s => s.BulkEmailId == bulkEmailId).Select(Clone).ToList();
        }

        BulkEmailLong IBulkEmailItemDB.Read(Guid bulkEmailId)
        {
            lock (gate)
            {
                BulkEmailLong stored = data.BulkEmails.FirstOrDefault(b => b.BulkEmailId == bulkEmailId);
                return stored == null ? null : WithFigures(stored);
            }
        }

        /// <summary>
        /// A copy of the bulk e-mail with its figures counted from its sent items.
        /// </summary>
        private BulkEmailLong WithFigures(BulkEmailLong stored)
        {
            BulkEmailLong result = Clone(stored);
            List<BulkEmailSent> sent = data.BulkEmailsSent.Where(s => s.BulkEmailId == stored.BulkEmailId).ToList();
            result.Pending = sent.Count(s => s.IsPending);
            result.Readed = sent.Count(s => s.IsRead);
            result.Replied = sent.Count(s => s.IsReply);
            result.Failed = sent.Count(s => !s.IsSendOut && !s.IsPending && !s.IsRead && !s.IsReply);
            result.UnResponsived = sent.Count(s => s.IsSendOut && !s.IsRead && !s.IsReply);
            result.Total = sent.Count;
            return result;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The user's e-mails, newest first. Rows for both directions make the direction Both; the
        /// e-mail is known or read only when all its rows are.
        /// </summary>
        private IEnumerable<EmailUser> EmailsOf(Guid userId)
        {
            foreach (Email email in data.Emails.OrderByDescending(e => e.Date))
            {
                List<ItemNew> rows = data.ItemNews.Where(n => n.UserId == userId && n.ItemType == ItemType.Email && n.ItemId == email.Id).ToList();
                if (rows.Count == 0)
                    continue;
                bool inbound = rows.Any(n => n.Direction != ItemDirection.Outbound);
                bool outbound = rows.Any(n => n.Direction != ItemDirection.Inbound);
                yield return new EmailUser(email)
                {
                    ItemNewDirection = inbound && outbound ? ItemDirection.Both : inbound ? ItemDirection.Inbound : ItemDirection.Outbound,
                    ItemNewIsKnown = rows.All(n => n.IsKnown),
                    ItemNewIsRead = rows.All(n => n.IsRead),
                    ItemNewTimestamp = rows.Max(n => n.Timestamp)
                };
            }
        }

        /// <summary>
        /// The stored address list of a user, contact, company or project; throws for others.
        /// </summary>
        private List<EmailAddress> AddressesOf(Entity entity)
        {
            List<EmailAddress> addresses = null;
            switch (entity?.EntityType)
            {
                case EntityType.User:
                    addresses = data.Users.FirstOrDefault(u => u.Id == entity.Id)?.EmailAddresses;
                    break;
                case EntityType.Contact:
                    addresses = data.Contacts.FirstOrDefault(c => c.Contact.Id == entity.Id)?.EmailAddresses;
                    break;
                case EntityType.Company:
                    addresses = data.Companies.FirstOrDefault(c => c.Company.Id == entity.Id)?.EmailAddresses;
                    break;
                case EntityType.Project:
                    addresses = data.Projects.FirstOrDefault(p => p.Project.Id == entity.Id)?.EmailAddresses;
                    break;
            }
            if (addresses == null)
                throw new ArgumentException("No record " + entity, nameof(entity));
            return addresses;
        }

        private static string[] SplitAddresses(string addresses)
        {
            return (addresses ?? string.Empty).Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool SameAddress(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the e-mail as a MIME message (plain and/or HTML part as it has them) to a new
        /// temporary file and returns its path.
        /// </summary>
        private static string WriteMimeFile(Email email)
        {
            MimeMessage message = new MimeMessage();
            if (!string.IsNullOrEmpty(email.From))
                message.From.Add(new MailboxAddress(email.FromName ?? string.Empty, email.From));
            string[] to = SplitAddresses(email.To);
            for (int i = 0; i < to.Length; i++)
                message.To.Add(new MailboxAddress(i == 0 ? email.ToName ?? string.Empty : string.Empty, to[i]));
            message.Subject = email.Subject ?? string.Empty;
            message.Date = email.Date == default(DateTime) ? DateTimeOffset.Now : new DateTimeOffset(email.Date);
            message.Body = new BodyBuilder { TextBody = email.BodyText, HtmlBody = email.BodyHtml }.ToMessageBody();

            string path = Path.Combine(Path.GetTempPath(), "peldebex-mail-" + Guid.NewGuid().ToString("N") + ".eml");
            message.WriteTo(path);
            return path;
        }

        /// <summary>
        /// A deep copy through the XML serializer, so callers never hold the stored objects.
        /// </summary>
        private static T Clone<T>(T item)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, item);
                using (StringReader reader = new StringReader(writer.ToString()))
                    return (T)serializer.Deserialize(reader);
            }
        }

        #endregion
    }
}
