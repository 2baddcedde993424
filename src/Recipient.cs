using System;
using PELDEBEX.Client.Framework.BaseTreeList;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.Client.Email.Action
{
    /// <summary>
    /// 邮件收件人结构体
    /// </summary>
    public class Recipient : IBaseTreeListArgs, PELDEBEX.ServerCluster.Object.IId, IId<System.Guid>
    {
        /// <summary>
        /// 邮件地址
        /// </summary>
        public string EmailAddress;

        /// <summary>
        /// 名称
        /// </summary>
        public string Name;

        /// <summary>
        /// 实体
        /// </summary>
        public PELDEBEX.ServerCluster.Object.Entity Entity;

        /// <summary>
        /// 邮件收件人结构体
        /// </summary>
        /// <param name="name"></param>
        /// <param name="emailAddress"></param>
        /// <param name="entity"></param>
        public Recipient(string name, string emailAddress, PELDEBEX.ServerCluster.Object.Entity entity)
        {
            // Fields are stored as given with no null check; a null address makes UID null.
            Name = name;
            EmailAddress = emailAddress;
            Entity = entity;
        }

        /// <summary>
        /// 图片索引
        /// </summary>
        public int ImageIndex => 0;

        /// <summary>
        /// 父级主键，此处无用
        /// </summary>
        public string ParentID => System.Guid.Empty.ToString();

        /// <summary>
        /// 主键，邮件收件人无主键，因此转换为string，用于UI树节点ID
        /// </summary>
        public string UID => EmailAddress?.ToLower();
        /// <summary>
        /// Highlighting is fixed off: the setter discards any value, so a tree list that sets this
        /// will always read false back.
        /// </summary>
        public bool IfHighlight
        {
            get => false; set { }
        }

        /// <summary>
        /// Every recipient reports the same empty Guid here, so this Id cannot tell recipients
        /// apart; code that needs a distinct key has to use UID instead.
        /// </summary>
        Guid IId<System.Guid>.Id => System.Guid.Empty;
    }
}
