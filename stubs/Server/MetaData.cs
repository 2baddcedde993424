// Stand-in for the CRM server's custom fields: their definitions (ServerCluster.MetaData), the
// values a record holds (ServerCluster.Extension) and the client helper that formats a value
// (Client.Utils.Common.CustomField).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace PELDEBEX.ServerCluster.MetaData
{
    public enum FieldType
    {
        Text,
        Number,
        Date,
        Boolean
    }

    /// <summary>
    /// A custom field: Name is its key in the records' values, Description its caption.
    /// </summary>
    public abstract class FieldMeta
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute]
        public FieldType FieldType { get; set; }

        public override string ToString()
        {
            return Description;
        }
    }

    public class ContactMeta : FieldMeta
    {
    }

    public class CompanyMeta : FieldMeta
    {
    }
}

namespace PELDEBEX.ServerCluster.Extension
{
    /// <summary>
    /// One stored custom-field value; the element name gives its type.
    /// </summary>
    public class ExtensionField
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlElement("Text", typeof(string))]
        [XmlElement("Number", typeof(decimal))]
        [XmlElement("Date", typeof(DateTime), DataType = "date")]
        [XmlElement("Boolean", typeof(bool))]
        public object Value { get; set; }
    }

    /// <summary>
    /// The custom-field values of one record.
    /// </summary>
    public class ExtensionData
    {
        [XmlElement("Field")]
        public List<ExtensionField> Fields { get; set; } = new List<ExtensionField>();

        /// <summary>Values by field name; null for a field the record has no value for.</summary>
        [XmlIgnore]
        public ExtensionValues Extensions => new ExtensionValues(Fields);
    }

    public sealed class ExtensionValues
    {
        private readonly List<ExtensionField> fields;

        public ExtensionValues(List<ExtensionField> fields)
        {
            this.fields = fields;
        }

        public object this[string name] => fields.FirstOrDefault(f => f.Name == name)?.Value;
    }
}

namespace PELDEBEX.Client.Utils.Common
{
    using PELDEBEX.ServerCluster.MetaData;

    public static class CustomField
    {
        /// <summary>
        /// Formats a custom-field value for display: dates as yyyy-MM-dd, booleans as Yes/No,
        /// anything else with the invariant culture.
        /// </summary>
        public static string GetValue(FieldMeta meta, object value)
        {
            if (value == null)
                return string.Empty;

            switch (meta.FieldType)
            {
                case FieldType.Date:
                    return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case FieldType.Boolean:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "Yes" : "No";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
