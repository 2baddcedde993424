// Stand-in for the CRM server's e-mail types (ServerCluster.Email): the e-mail record and its
// per-user and file forms, and the bulk e-mail types (mailing types, merge tags, recipients,
// bulk e-mails and their sent items).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Email
{
    /// <summary>
    /// One e-mail. To may hold several addresses separated by ';', ',' or spaces; ToName is the
    /// name of the first.
    /// </summary>
    public class Email
    {
        public Email()
        {
        }

        /// <summary>
        /// Copies the e-mail data of another e-mail (for example the e-mail part of an EmailUser).
        /// </summary>
        public Email(Email source)
        {
            Id = source.Id;
            Subject = source.Subject;
            From = source.From;
            FromName = source.FromName;
            To = source.To;
            ToName = source.ToName;
            Date = source.Date;
            BodyText = source.BodyText;
            BodyHtml = source.BodyHtml;
        }

        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public string Subject { get; set; }

        [XmlAttribute]
        public string From { get; set; }

        [XmlAttribute]
        public string FromName { get; set; }

        [XmlAttribute]
        public string To { get; set; }

        [XmlAttribute]
        public string ToName { get; set; }

        [XmlAttribute]
        public DateTime Date { get; set; }

        /// <summary>Plain-text body, or null when the e-mail has none.</summary>
        public string BodyText { get; set; }

        /// <summary>HTML body, or null when the e-mail has none.</summary>
        public string BodyHtml { get; set; }
    }

    /// <summary>
    /// An e-mail as one user has it, with that user's item-new state.
    /// </summary>
    public class EmailUser : Email
    {
        public EmailUser()
        {
        }

        public EmailUser(Email source) : base(source)
        {
        }

        public ItemDirection ItemNewDirection { get; set; }

        public bool ItemNewIsKnown { get; set; }

        public bool ItemNewIsRead { get; set; }

        public DateTime ItemNewTimestamp { get; set; }
    }

    /// <summary>
    /// An e-mail read in full: BinaryFilePath is a MIME file of it, which the reader deletes.
    /// </summary>
    public class EmailLong : Email
    {
        public EmailLong()
        {
        }

        public EmailLong(Email source) : base(source)
        {
        }

        public string BinaryFilePath { get; set; }
    }

    /// <summary>
    /// Kinds of bulk mailing. Cluster is the mailing to contacts.
    /// </summary>
    public enum BulkMailType
    {
        Unknown,
        None,
        Employee,
        Cluster,
        Company,
        Project
    }

    /// <summary>
    /// Which record a merge tag takes its value from.
    /// </summary>
    public enum BulkMailTagCategory
    {
        General,
        Contact,
        Company
    }

    /// <summary>
    /// The fields a merge tag can stand for. Description: "label key,tag text,checked"; Category:
    /// the BulkMailType whose tag page lists the field ("Unknown": listed on no page, as no form opens for an unknown type).
    /// </summary>
    public enum BulkMailTagUsage
    {
        [Description("FirstName,{{FirstName}},true"), Category("Cluster")]
        FirstName,
        [Description("LastName,{{LastName}},true"), Category("Cluster")]
        LastName,
        [Description("Title,{{Title}},false"), Category("Cluster")]
        ContactTitle,
        [Description("MiddleName,{{MiddleName}},false"), Category("Cluster")]
        ContactMiddleName,
        [Description("JobTitle,{{JobTitle}},false"), Category("Cluster")]
        ContactJobTitle,
        [Description("Telephone,{{Telephone}},false"), Category("Cluster")]
        ContactTelephone,
        [Description("OfficeTelephone,{{OfficeTelephone}},false"), Category("Cluster")]
        ContactOfficeTelephone,
        [Description("MobileTelephone,{{MobileTelephone}},false"), Category("Cluster")]
        ContactMobileTelephone,
        [Description("FaxTelephone,{{FaxTelephone}},false"), Category("Cluster")]
        ContactFaxTelephone,
        [Description("OtherTelephone,{{OtherTelephone}},false"), Category("Cluster")]
        ContactOtherTelephone,
        [Description("Address,{{Address}},false"), Category("Cluster")]
        ContactAddress,
        [Description("OfficeAddress,{{OfficeAddress}},false"), Category("Cluster")]
        ContactOfficeAddress,
        [Description("OtherAddress,{{OtherAddress}},false"), Category("Cluster")]
        ContactOtherAddress,
        [Description("CompanyName,{{CompanyName}},true"), Category("Company")]
        CompanyName,
        [Description("Telephone,{{CompanyTelephone}},false"), Category("Company")]
        CompanyTelephone,
        [Description("OfficeTelephone,{{CompanyOfficeTelephone}},false"), Category("Company")]
        CompanyOfficeTelephone,
        [Description("Address,{{CompanyAddress}},false"), Category("Company")]
        CompanyAddress,
        [Description("FullName,{{FullName}},false"), Category("Unknown")]
        FullName,
        /// <summary>Custom-field tag built by the bulk worker.</summary>
        [Description("Extension,{{Extension}},false"), Category("Unknown")]
        Extension,
        /// <summary>Custom-field tag built by the tag pages.</summary>
        [Description("Attribute,{{Attribute}},false"), Category("Unknown")]
        Attribute
    }

    /// <summary>
    /// A merge tag: its caption (Label), its text in the mail (Name) and, per recipient, its Value.
    /// </summary>
    public class BulkMailTag
    {
        public BulkMailTag(string label, string name, bool exclude)
        {
            Label = label;
            Name = name;
            Exclude = exclude;
        }

        public string Label { get; set; }

        public string Name { get; set; }

        /// <summary>The flag given to the constructor (the third field of the usage description).</summary>
        public bool Exclude { get; set; }

        public BulkMailTagCategory Category { get; set; }

        public BulkMailTagUsage Usage { get; set; }

        public string Value { get; set; }

        /// <summary>The text that is dragged into the mail editor.</summary>
        public string MarkupText => Name;

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// One receiver of a bulk mail with its merge-tag values.
    /// </summary>
    public class BulkRecipient
    {
        public string EmailAddress { get; set; }

        public string ReceiverName { get; set; }

        public EntityType EntityType { get; set; }

        public Guid EntityId { get; set; }

        public List<BulkMailTag> Tags { get; } = new List<BulkMailTag>();
    }

    /// <summary>
    /// What the bulk mail wizard hands to the mail editor.
    /// </summary>
    public class BulkEmailInfo
    {
        public List<BulkRecipient> BulkRecipients { get; } = new List<BulkRecipient>();

        public IList<BulkMailTag> SelectedTags { get; set; } = new List<BulkMailTag>();

        public string Label { get; set; }

        public void AddRecipients(IEnumerable<BulkRecipient> recipients)
        {
            if (recipients != null)
                BulkRecipients.AddRange(recipients);
        }
    }

    /// <summary>
    /// A sent bulk e-mail in a category. The figures are counted by the server from its sent items
    /// whenever it is loaded; they are not stored.
    /// </summary>
    public class BulkEmailLong
    {
        [XmlAttribute]
        public Guid BulkEmailId { get; set; }

        [XmlAttribute]
        public Guid CategoryId { get; set; }

        [XmlAttribute]
        public string Label { get; set; }

        /// <summary>On whose behalf it was sent; for Blog, EntityId is a category id.</summary>
        [XmlAttribute]
        public EntityType EntityType { get; set; }

        [XmlAttribute]
        public Guid EntityId { get; set; }

        [XmlIgnore]
        public int Pending { get; set; }

        [XmlIgnore]
        public int Readed { get; set; }

        [XmlIgnore]
        public int Replied { get; set; }

        [XmlIgnore]
        public int Failed { get; set; }

        [XmlIgnore]
        public int UnResponsived { get; set; }

        [XmlIgnore]
        public int Total { get; set; }
    }

    /// <summary>
    /// One e-mail of a bulk e-mail, sent to one address, with its delivery state.
    /// </summary>
    public class BulkEmailSent
    {
        [XmlAttribute]
        public Guid BulkEmailId { get; set; }

        [XmlAttribute]
        public string EmailAddress { get; set; }

        [XmlAttribute]
        public bool IsPending { get; set; }

        [XmlAttribute]
        public bool IsRead { get; set; }

        [XmlAttribute]
        public bool IsReply { get; set; }

        [XmlAttribute]
        public bool IsSendOut { get; set; }
    }
}
