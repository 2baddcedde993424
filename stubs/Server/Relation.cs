// Stand-in for the CRM server's relation type (ServerCluster.Relation): the link between an
// entity and an item, owned by the user who made it.
using System;
using System.Xml.Serialization;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Relation
{
    /// <summary>
    /// Links an entity (left) to an item (right) in one direction.
    /// </summary>
    public class ItemRelation
    {
        public ItemRelation()
        {
        }

        public ItemRelation(EntityType leftType, Guid leftId, ItemType rightType, Guid rightId, ItemDirection direction)
        {
            LeftType = leftType;
            LeftId = leftId;
            RightType = rightType;
            RightId = rightId;
            Direction = direction;
        }

        [XmlAttribute]
        public EntityType LeftType { get; set; }

        [XmlAttribute]
        public Guid LeftId { get; set; }

        [XmlAttribute]
        public ItemType RightType { get; set; }

        [XmlAttribute]
        public Guid RightId { get; set; }

        [XmlAttribute]
        public ItemDirection Direction { get; set; }

        /// <summary>
        /// The owner. Left empty by the client; the server fills in its login user on insert.
        /// </summary>
        [XmlAttribute]
        public Guid UserId { get; set; }
    }
}
