// Stand-in for the CRM server's record types (ServerCluster.Property): users, contacts,
// companies, projects, their long forms with addresses and custom-field values, and the address
// and phone types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PELDEBEX.ServerCluster.Property
{
    using PELDEBEX.ServerCluster.Extension;
    using PELDEBEX.ServerCluster.MetaData;

    /// <summary>
    /// An e-mail address of a record. A record has at most one default address.
    /// </summary>
    public class EmailAddress
    {
        [XmlAttribute]
        public string Email { get; set; }

        [XmlAttribute]
        public bool IsDefault { get; set; }

        public override string ToString()
        {
            return Email;
        }
    }

    /// <summary>
    /// A phone number; Label is "office", "mobile", "fax" or "other".
    /// </summary>
    public class PhoneNumber
    {
        [XmlAttribute]
        public string Number { get; set; }

        [XmlAttribute]
        public string Label { get; set; }

        [XmlAttribute]
        public bool IsDefault { get; set; }

        public override string ToString()
        {
            return Number;
        }
    }

    /// <summary>
    /// A postal address; Label is "office" or "other".
    /// </summary>
    public class PostAddress
    {
        [XmlAttribute]
        public string Street { get; set; }

        [XmlAttribute]
        public string City { get; set; }

        [XmlAttribute]
        public string Zip { get; set; }

        [XmlAttribute]
        public string Country { get; set; }

        [XmlAttribute]
        public string Label { get; set; }

        [XmlAttribute]
        public bool IsDefault { get; set; }

        /// <summary>
        /// One line, e.g. "Hafenstrasse 12, 20457 Hamburg, Germany"; empty parts are left out.
        /// </summary>
        public override string ToString()
        {
            string town = string.Join(" ", new[] { Zip, City }.Where(s => !string.IsNullOrEmpty(s)));
            return string.Join(", ", new[] { Street, town, Country }.Where(s => !string.IsNullOrEmpty(s)));
        }
    }

    /// <summary>
    /// A user of the CRM.
    /// </summary>
    public class User
    {
        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public string FirstName { get; set; }

        [XmlAttribute]
        public string LastName { get; set; }

        public string Name => (FirstName + " " + LastName).Trim();

        public List<EmailAddress> EmailAddresses { get; set; } = new List<EmailAddress>();

        public override string ToString()
        {
            return Name;
        }
    }

    public class Contact
    {
        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public string FirstName { get; set; }

        [XmlAttribute]
        public string LastName { get; set; }

        [XmlAttribute]
        public string MiddleName { get; set; }

        /// <summary>Title such as "Ms.".</summary>
        [XmlAttribute]
        public string Prefix { get; set; }

        [XmlAttribute]
        public string JobTitle { get; set; }

        /// <summary>The contact's company, or Guid.Empty.</summary>
        [XmlAttribute]
        public Guid CompanyId { get; set; }

        /// <summary>"First Last".</summary>
        public override string ToString()
        {
            return (FirstName + " " + LastName).Trim();
        }
    }

    public class Company
    {
        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public string CompanyName { get; set; }

        public override string ToString()
        {
            return CompanyName;
        }
    }

    public class Project
    {
        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string TicketId { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A contact with its addresses and custom-field values. ContactMetas lists every contact
    /// custom field; the server fills it on read.
    /// </summary>
    public class ContactLong
    {
        public Contact Contact { get; set; }

        public List<EmailAddress> EmailAddresses { get; set; } = new List<EmailAddress>();

        public List<PhoneNumber> PhoneNumbers { get; set; } = new List<PhoneNumber>();

        public List<PostAddress> PostAddresses { get; set; } = new List<PostAddress>();

        [XmlIgnore]
        public List<ContactMeta> ContactMetas { get; set; } = new List<ContactMeta>();

        public ExtensionData Extension { get; set; }
    }

    /// <summary>
    /// A company with its addresses and custom-field values; CompanyMetas is filled on read.
    /// </summary>
    public class CompanyLong
    {
        public Company Company { get; set; }

        public List<EmailAddress> EmailAddresses { get; set; } = new List<EmailAddress>();

        public List<PhoneNumber> PhoneNumbers { get; set; } = new List<PhoneNumber>();

        public List<PostAddress> PostAddresses { get; set; } = new List<PostAddress>();

        [XmlIgnore]
        public List<CompanyMeta> CompanyMetas { get; set; } = new List<CompanyMeta>();

        public ExtensionData Extension { get; set; }
    }

    public class ProjectLong
    {
        public Project Project { get; set; }

        public List<EmailAddress> EmailAddresses { get; set; } = new List<EmailAddress>();
    }
}
