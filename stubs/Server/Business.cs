// Stand-in for the client framework's business objects (Client.Framework.Business): the entity
// item that lists and selections hold, and the category item of the bulk e-mail categories.
using System;
using System.Xml.Serialization;

namespace PELDEBEX.Client.Framework.Business
{
    // Imported inside the namespace: PELDEBEX.Client.Framework.Entity is a namespace and would
    // otherwise hide the Entity type.
    using PELDEBEX.ServerCluster.Object;

    /// <summary>
    /// A record as the client shows it: its type, id and display name.
    /// </summary>
    public interface IEntityItem
    {
        EntityType EntityType { get; }

        Guid Id { get; }

        string Name { get; }

        Entity Entity { get; }
    }

    public class EntityItem : IEntityItem
    {
        public EntityItem(EntityType entityType, Guid id, string name)
        {
            EntityType = entityType;
            Id = id;
            Name = name;
        }

        public EntityType EntityType { get; }

        public Guid Id { get; }

        public string Name { get; }

        public Entity Entity => new Entity(EntityType, Id);

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A bulk e-mail category. Roots have ParentId Guid.Empty.
    /// </summary>
    public class CategoryItem
    {
        [XmlAttribute]
        public Guid CategoryId { get; set; }

        [XmlAttribute]
        public Guid ParentId { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>The same text as Name.</summary>
        public string CategoryName => Name;

        public override string ToString()
        {
            return Name;
        }
    }
}
