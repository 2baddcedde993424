// Stand-in for the client's shared caches (Client.Access.Cache.Shared): static look-ups over
// ServerProvider.Server. They read through to the server on every call, so they never go stale.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PELDEBEX.Client.Access.Cache.Shared
{
    // Imported inside the namespace so that no PELDEBEX.Client.* namespace hides these types.
    using PELDEBEX.Client.Access.Proxy;
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.ServerCluster.Object;
    using PELDEBEX.ServerCluster.Property;

    public static class ProjectDB
    {
        /// <summary>The project, or null.</summary>
        public static ProjectLong Read(Guid projectId)
        {
            return ServerProvider.Server.ProjectDB.Read(projectId);
        }
    }

    public static class UserDB
    {
        /// <summary>The server's login user.</summary>
        public static User CurrentUser()
        {
            return ServerProvider.Server.UserDB.Read(ServerProvider.Server.LoginUserId);
        }
    }

    public static class ContactDB
    {
        /// <summary>The contact as an entity item; null for Guid.Empty or an unknown id.</summary>
        public static IEntityItem ContactFromContactId(Guid contactId)
        {
            if (contactId == Guid.Empty)
                return null;
            ContactLong contact = ServerProvider.Server.ContactDB.Read(contactId);
            return contact == null ? null : new EntityItem(EntityType.Contact, contact.Contact.Id, contact.Contact.ToString());
        }
    }

    public static class CompanyDB
    {
        /// <summary>The company as an entity item; null for Guid.Empty or an unknown id.</summary>
        public static IEntityItem CompanyFromCompanyId(Guid companyId)
        {
            if (companyId == Guid.Empty)
                return null;
            CompanyLong company = ServerProvider.Server.CompanyDB.Read(companyId);
            return company == null ? null : new EntityItem(EntityType.Company, company.Company.Id, company.Company.CompanyName);
        }
    }

    public static class CommonDB
    {
        /// <summary>
        /// The user, contact, company or project as an entity item; null for other types or an
        /// unknown id.
        /// </summary>
        public static IEntityItem GetEntityItem(Entity entity)
        {
            switch (entity?.EntityType)
            {
                case EntityType.User:
                    User user = ServerProvider.Server.UserDB.Read(entity.Id);
                    return user == null ? null : new EntityItem(EntityType.User, user.Id, user.Name);
                case EntityType.Contact:
                    return ContactDB.ContactFromContactId(entity.Id);
                case EntityType.Company:
                    return CompanyDB.CompanyFromCompanyId(entity.Id);
                case EntityType.Project:
                    ProjectLong project = ServerProvider.Server.ProjectDB.Read(entity.Id);
                    return project == null ? null : new EntityItem(EntityType.Project, project.Project.Id, project.Project.Name);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The user, contact, company or project that has the address (any case), or null. All
        /// users see the same records here, so userId does not narrow the search.
        /// </summary>
        public static Entity GetEntityFromEmailAddress(Guid userId, string emailAddress)
        {
            return string.IsNullOrEmpty(emailAddress) ? null : ServerProvider.Server.EmailAddressDB.FindEntity(emailAddress);
        }
    }

    public static class EmailAddressDB
    {
        public static IList<EmailAddress> ReadAll(Entity entity)
        {
            return ServerProvider.Server.EmailAddressDB.ReadAll(entity);
        }

        public static void Insert(Entity entity, EmailAddress emailAddress)
        {
            ServerProvider.Server.EmailAddressDB.Insert(entity, emailAddress);
        }
    }

    public static class CategoryDB
    {
        /// <summary>
        /// A copy of the category tree, siblings sorted by the comparer (kept in stored order
        /// when it is null).
        /// </summary>
        public static CategoryTree Clone(IComparer comparer)
        {
            IList<CategoryItem> all = ServerProvider.Server.CategoryDB.LoadAll();
            return Build(null, all, comparer);
        }

        /// <summary>The category, or null.</summary>
        public static CategoryItem CategoryFromCategoryId(Guid categoryId)
        {
            return ServerProvider.Server.CategoryDB.LoadAll().FirstOrDefault(c => c.CategoryId == categoryId);
        }

        private static CategoryTree Build(CategoryItem category, IList<CategoryItem> all, IComparer comparer)
        {
            Guid id = category?.CategoryId ?? Guid.Empty;
            List<CategoryItem> children = all.Where(c => c.ParentId == id && c != category).ToList();
            if (comparer != null)
                children.Sort((x, y) => comparer.Compare(x, y));
            return new CategoryTree(category, children.Select(c => Build(c, all, comparer)).ToList());
        }
    }

    /// <summary>
    /// A node of the category tree. The root node has no category.
    /// </summary>
    public sealed class CategoryTree
    {
        public CategoryTree(CategoryItem category, IList<CategoryTree> children)
        {
            Category = category;
            Children = children;
        }

        /// <summary>The node's category; null for the root.</summary>
        public CategoryItem Category { get; }

        public IList<CategoryTree> Children { get; }

        /// <summary>
        /// Visits the root (the root node itself, not a CategoryItem) and then every category,
        /// depth-first, each parent before its children.
        /// </summary>
        public void Traverse(Action<object> visit)
        {
            visit((object)Category ?? this);
            foreach (CategoryTree child in Children)
                child.Traverse(visit);
        }
    }
}
