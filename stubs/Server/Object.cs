// Stand-in for the CRM server's object types (ServerCluster.Object): entity and item kinds, the
// entity reference with value equality, the id interfaces and the per-user "item new" state.
using System;
using System.Xml.Serialization;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>
    /// Kinds of records the client deals with. The LoadFrom* members are load types that the
    /// client's modules pass along with a selection.
    /// </summary>
    public enum EntityType
    {
        None,
        User,
        Contact,
        Company,
        Project,
        Campaign,
        Blog,
        Lead,
        LoadFromDB,
        LoadFromDB_NoGroup,
        LoadFromContactDB
    }

    /// <summary>
    /// Kinds of items that can be linked to entities.
    /// </summary>
    public enum ItemType
    {
        Email
    }

    /// <summary>
    /// Direction of an e-mail as seen by a user.
    /// </summary>
    public enum ItemDirection
    {
        Inbound,
        Outbound,
        Both
    }

    /// <summary>
    /// Something with an id.
    /// </summary>
    public interface IId<T>
    {
        T Id { get; }
    }

    /// <summary>
    /// Something with a Guid id.
    /// </summary>
    public interface IId : IId<Guid>
    {
    }

    /// <summary>
    /// A reference to one record: its type and id. Two references are equal when both match.
    /// </summary>
    public class Entity : IEquatable<Entity>
    {
        public Entity()
        {
        }

        public Entity(EntityType entityType, Guid id)
        {
            EntityType = entityType;
            Id = id;
        }

        public EntityType EntityType { get; set; }

        public Guid Id { get; set; }

        public bool Equals(Entity other)
        {
            return other != null && other.EntityType == EntityType && other.Id == Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Entity);
        }

        public override int GetHashCode()
        {
            return ((int)EntityType * 397) ^ Id.GetHashCode();
        }

        public override string ToString()
        {
            return EntityType + ":" + Id;
        }
    }

    /// <summary>
    /// The "new item" state of one item for one user and direction: whether the user has linked
    /// it to a record (known) and read it.
    /// </summary>
    public class ItemNew
    {
        public ItemNew()
        {
        }

        public ItemNew(Guid userId, ItemType itemType, Guid itemId, ItemDirection direction, bool isKnown, bool isRead)
        {
            UserId = userId;
            ItemType = itemType;
            ItemId = itemId;
            Direction = direction;
            IsKnown = isKnown;
            IsRead = isRead;
        }

        [XmlAttribute]
        public Guid UserId { get; set; }

        [XmlAttribute]
        public ItemType ItemType { get; set; }

        [XmlAttribute]
        public Guid ItemId { get; set; }

        [XmlAttribute]
        public ItemDirection Direction { get; set; }

        [XmlAttribute]
        public bool IsKnown { get; set; }

        [XmlAttribute]
        public bool IsRead { get; set; }

        /// <summary>
        /// When the item reached the user. The server sets it when a new state is stored without one.
        /// </summary>
        [XmlAttribute]
        public DateTime Timestamp { get; set; }
    }
}
