/*
 * Turns a list of selected contact and company entities into bulk-mail recipients, and fills a
 * table with one row per recipient. The constructor stores the chosen tags, and those tags decide
 * the table's columns. _Run reads each entity's full record through the server proxy and hands it
 * to the matching ConvertToRecipient overload. Each overload builds fixed tags through
 * CreateTagFromUsage and adds one tag per custom field, and _Run then copies the selected tag
 * values into the row. Any exception stops the run: it is logged and shown to the user, an empty
 * list is returned, and Data keeps whatever rows were already added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Forms;

using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.MetaData;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Language;

namespace PELDEBEX.Client.Email.Action
{
    /// <summary>
    /// 选择联系人和公司的过程实际上是一个查找实体的过程
    /// 得到一个实体的列表 我们在此处将实体映射为实际可用的对象
    /// </summary>
    public class Worker : AsyncWorker<IList<EntityBase>, IList<BulkRecipient>>
    {
        #region The Async Worker of Getting recipient information

        /// <summary>
        /// The list reference is stored as given and read again in _Run for both the column set and
        /// the row values. A null list makes the foreach in _Run throw, which lands in its catch
        /// block and yields an empty result.
        /// </summary>
        public Worker(List<BulkMailTag> tags)
        {
            m_selectedTags = tags;
        }

        #region Instance and Method Fields
        /// <summary>
        /// The logger is keyed on the declaring type, so its output is grouped under this worker
        /// class.
        /// </summary>
        private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The server proxy is captured once, when the worker is built, and serves every ContactDB
        /// and CompanyDB read in _Run.
        /// </summary>
        private readonly IClientImpl m_server = ServerProvider.Server;

        /// <summary>
        /// This is null until _Run starts, and each run replaces it with a fresh table.
        /// </summary>
        private DataTable m_dtContact = null;

        /// <summary>
        /// Before any run this returns null. After a failed run it returns the partly filled table,
        /// not an empty one.
        /// </summary>
        public DataTable Data { get { return m_dtContact; } }

        /// <summary>
        /// Selected tags to be used for data organization
        /// </summary>
        private List<BulkMailTag> m_selectedTags;
        #endregion
        
        /// <summary>
        /// Build a BulkMailTag (TagDescription) from the BulkMailTagUsage enum, the value stored is the "gettable" value
        /// </summary>
        /// <param name="tagUsage"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static BulkMailTag CreateTagFromUsage(BulkMailTagUsage tagUsage, BulkMailType bulkMailType, string value)
        {
            // A bulkMailType other than COMPANY or CONTACT leaves the key without a type segment.
            string strLanguageKey = "Form.Email.Action.frmBulkEmail.TagDescription.";
            if (bulkMailType == BulkMailType.COMPANY)
                strLanguageKey += "Company.";
            else if (bulkMailType == BulkMailType.CONTACT)
                strLanguageKey += "Contact.";
            // The enum description is read as comma-separated fields: field 0 gives the display
            // text, field 1 goes to the tag constructor, and field 2 is a boolean. A description
            // with fewer than three fields throws an IndexOutOfRangeException.
            var tagDescription = Format.getDescription(tagUsage as Enum);
            var str = tagDescription.Split(',')[0];
            // Spaces are stripped so the text forms one key segment. For a description such as
            // "Job Title,T,true" on a contact, the lookup key ends in "Contact.JobTitle".
            str = str.Replace(" ", string.Empty);
            str = LanguageService.GetString(strLanguageKey + str);
            var tagCategory = (BulkMailType)System.Enum.Parse(typeof(BulkMailType), Format.getCategory(tagUsage as Enum));
            // Convert.ToBoolean accepts only true or false text (case-insensitive), and any other
            // text in field 2 throws a FormatException.
            var ifCustomerUsed = System.Convert.ToBoolean(Format.getDescription(tagUsage as Enum).Split(',')[2]);//关联客户需求
            BulkMailTag tag = new BulkMailTag(str, tagDescription.Split(',')[1], ifCustomerUsed);
            // The category comes from the bulkMailType argument and is not the category parsed
            // from the enum just above.
            if (bulkMailType == BulkMailType.CONTACT)
            {
                tag.Category = BulkMailTagCategory.CONTACT;
            }
            if (bulkMailType == BulkMailType.COMPANY)
            {
                tag.Category = BulkMailTagCategory.COMPANY;
            }
            tag.Usage = tagUsage;
            // The value is stored as passed and may be null when the source field is empty on the
            // server object.
            tag.Value = value;
            return tag;
        }

        /// <summary>
        /// Convert contact object from server to client BulkRecipient
        /// </summary>
        /// <param name="contactLong"></param>
        /// <returns></returns>
        private static BulkRecipient ConvertToRecipient(ContactLong contactLong)
        {
            BulkRecipient recipient = new BulkRecipient() { ReceiverName = contactLong.Contact.ToString()/*显示在发送邮件对话框中的列表名称*/};
            recipient.EntityType = EntityType.CONTACT;
            recipient.EntityId = contactLong.Contact.Id;
            // Only the first address flagged IsDefault is used. If no address is flagged,
            // EmailAddress keeps whatever default BulkRecipient gives it.
            if (contactLong.EmailAddresses != null && contactLong.EmailAddresses.Count > 0)
            {
                foreach (var emailAddress in contactLong.EmailAddresses)
                {
                    if (emailAddress.IsDefault)
                    {
                        recipient.EmailAddress = emailAddress.Address;
                        break;
                    }
                }
            }

            //1. Construct pre-defined email variables
            recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_FIRST_NAME, BulkMailType.CONTACT, contactLong.Contact.FirstName));
            // The five name and position tags are added for every contact in a fixed order,
            // whether or not their values are set.
            recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_LAST_NAME, BulkMailType.CONTACT, contactLong.Contact.LastName));
            recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_POSITION, BulkMailType.CONTACT, contactLong.Contact.JobTitle));
            recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_PREFIX, BulkMailType.CONTACT, contactLong.Contact.Prefix));
            recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_MIDDLE_NAME, BulkMailType.CONTACT, contactLong.Contact.MiddleName));

            // One phone can yield two tags: a default tag plus a label tag. Labels are matched
            // exactly and case-sensitively, so an unlisted label adds only the default tag, if
            // any. Two phones with the same label add two tags with the same name, and _Run uses
            // the first of them.
            if (contactLong.PhoneNumbers != null && contactLong.PhoneNumbers.Count > 0)
            {
                foreach (var phoneNumber in contactLong.PhoneNumbers)
                {
                    var phoneAddress = phoneNumber.ToString();
                    if (phoneNumber.IsDefault)
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_DEFAULT_PHONE_NUMBER, BulkMailType.CONTACT, phoneAddress));
                    if (phoneNumber.Label == "Business")
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_BUSINESS_PHONE_NUMBER, BulkMailType.CONTACT, phoneAddress));
                    else if (phoneNumber.Label == "Mobile Phone")
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_MOBILE_PHONE_NUMBER, BulkMailType.CONTACT, phoneAddress));
                    else if (phoneNumber.Label == "Business Fax")
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_FAX, BulkMailType.CONTACT, phoneAddress));
                    else if (phoneNumber.Label == "Home")
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_HOME_PHONE_NUMBER, BulkMailType.CONTACT, phoneAddress));
                }
            }
            // There is no break here, unlike the company version, so every default address adds
            // its own default-address tag. Business and Home labels each add their own tag as
            // well.
            if (contactLong.PostAddresses != null && contactLong.PostAddresses.Count > 0)
            {
                foreach (var postAddress in contactLong.PostAddresses)
                {
                    var address = postAddress.ToString();
                    if (postAddress.IsDefault)
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_DEFAULT_ADDRESS, BulkMailType.CONTACT, address));
                    if (postAddress.Label == "Business")
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_BUSINESS_ADDRESS, BulkMailType.CONTACT, address));
                    if (postAddress.Label == "Home")//关联客户需求
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.CONTACT_HOME_ADDRESS, BulkMailType.CONTACT, address));
                }
            }

            foreach (var contactMeta in contactLong.ContactMetas)
            {
                // The placeholder is the field description with spaces replaced by "%%", wrapped
                // in brackets and suffixed with C1 for contact fields. For example, "Account
                // Manager" becomes "[Account%%ManagerC1]".
                string customerField = string.Format("[{0}C1]", contactMeta.Description.Replace(" ", "%%"));
                BulkMailTag customTag = new BulkMailTag(contactMeta.Description, customerField, false);
                customTag.Category = BulkMailTagCategory.CONTACT;
                // Every custom field gets the CONTACT_CUSTOMER usage, so only Category tells
                // contact fields from company fields.
                customTag.Usage = BulkMailTagUsage.CONTACT_CUSTOMER;
                // Without an Extension object, every custom tag is still added, with an empty
                // value, so the tag set stays the same across recipients.
                if (contactLong.Extension != null)
                {
                    // The extension entry is looked up by the meta Name, not by its Description. A
                    // null entry becomes an empty string rather than a null value.
                    string val = contactLong.Extension.Extensions[contactMeta.Name] != null ? contactLong.Extension.Extensions[contactMeta.Name].ToString() : string.Empty;
                    customTag.Value = val;
                }
                else
                    customTag.Value = string.Empty;

                recipient.Tags.Add(customTag);
            }
            return recipient;
        }

        /// <summary>
        /// Convert company object from server to client BulkRecipient
        /// </summary>
        /// <param name="companyLong"></param>
        /// <returns></returns>
        private static BulkRecipient ConvertToRecipient(CompanyLong companyLong)
        {
            BulkRecipient recipient = new BulkRecipient() { ReceiverName = companyLong.Company.ToString() };
            recipient.EntityType = EntityType.COMPANY;
            recipient.EntityId = companyLong.Company.Id;
            if (companyLong.EmailAddresses != null && companyLong.EmailAddresses.Count > 0)
            {
                foreach (var emailAddress in companyLong.EmailAddresses)
                {
                    if (emailAddress.IsDefault)
                    {
                        recipient.EmailAddress = emailAddress.Address;
                        break;
                    }
                }
            }

            //1. Construct predefined email variables

            recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.COMPANY_NAME, BulkMailType.COMPANY, companyLong.Company.CompanyName));

            // Only two kinds of phone tag are made for a company: the default phone and phones
            // labelled "Business Fax". All other labels are ignored.
            if (companyLong.PhoneNumbers != null && companyLong.PhoneNumbers.Count > 0)
            {
                foreach (var phoneNumber in companyLong.PhoneNumbers)
                {
                    var phoneAddress = phoneNumber.ToString();
                    if (phoneNumber.IsDefault)
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.COMPANY_DEFAULT_PHONE_NUMBER, BulkMailType.COMPANY, phoneAddress));
                    if (phoneNumber.Label == "Business Fax")
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.COMPANY_FAX, BulkMailType.COMPANY, phoneAddress));
                }
            }
            // Only the first default address is turned into a tag, because the break ends the
            // loop. Non-default addresses add nothing.
            if (companyLong.PostAddresses != null && companyLong.PostAddresses.Count > 0)
            {
                foreach (var postAddress in companyLong.PostAddresses)
                {
                    var address = postAddress.ToString();
                    if (postAddress.IsDefault)
                    {
                        recipient.Tags.Add(CreateTagFromUsage(BulkMailTagUsage.COMPANY_DEFAULT_ADDRESS, BulkMailType.COMPANY, address));
                        break;
                    }
                }
            }
            #region custom fields
            foreach (var contactMeta in companyLong.CompanyMetas)
            {

                // This uses the same placeholder scheme as contact custom fields but with the C2
                // suffix. For example, "Tax Code" becomes "[Tax%%CodeC2]".
                string customerField = string.Format("[{0}C2]", contactMeta.Description.Replace(" ", "%%"));
                BulkMailTag customTag = new BulkMailTag(contactMeta.Description, customerField, false);
                customTag.Category = BulkMailTagCategory.COMPANY;
                // Company custom fields also use the CONTACT_CUSTOMER usage, and the COMPANY
                // category is what distinguishes them.
                customTag.Usage = BulkMailTagUsage.CONTACT_CUSTOMER;
                if (companyLong.Extension != null)
                {
                    string val = companyLong.Extension.Extensions[contactMeta.Name] != null ? companyLong.Extension.Extensions[contactMeta.Name].ToString() : string.Empty;
                    customTag.Value = val;
                }
                else
                    customTag.Value = string.Empty;

                recipient.Tags.Add(customTag);
            }
            #endregion
            return recipient;
        }

        /// <summary>
        /// Main running method of the asynchronized worker
        /// </summary>
        /// <param name="param">Selected contact or group entity</param>
        /// <returns>List of BulkRecipients</returns>
        protected override IList<BulkRecipient> _Run(IList<EntityBase> param)
        {
            try
            {
                #region build data table to store contact information
                // A new table is built on every run, so rows from an earlier run never carry over
                // into Data.
                m_dtContact = new DataTable("Contacts");
                DataColumn column = new DataColumn()
                {
                    ColumnName = "ID",
                    Caption = "ID",
                    DataType = typeof(int),
                    AllowDBNull = false,
                };
                m_dtContact.Columns.Add(column);

                // Every row gets PARENTID 0 below, so the table is a flat list with no nesting.
                column = new DataColumn()
                {
                    ColumnName = "PARENTID",
                    Caption = "PARENTID",
                    DataType = typeof(int),
                    AllowDBNull = false,
                };
                m_dtContact.Columns.Add(column);

                // Each selected tag becomes a nullable string column named after tag.Name. Two
                // selected tags with the same Name make Columns.Add throw, which the catch below
                // turns into an empty result.
                foreach (var tag in m_selectedTags)
                {
                    column = new DataColumn()
                    {
                        ColumnName = tag.Name,
                        Caption = tag.Label,
                        DataType = typeof(string),
                        AllowDBNull = true
                    };
                    m_dtContact.Columns.Add(column);
                }
                #endregion

                IList<BulkRecipient> recipients = new List<BulkRecipient>();
                // index counts every input entity, including ones that are skipped, so progress
                // always reaches total.
                int index = 0;
                int total = param.Count;
                // The first report shows 0 of total before any server read takes place.
                OnWorkerProgress(index, total, "Query recipient information...");
                foreach (EntityBase entity in param)
                {
                    // Entities that are neither CONTACT nor COMPANY produce no recipient and no
                    // row, but they still advance progress.
                    if (entity.EntityType == EntityType.CONTACT)
                    {
                        // A null read result skips the entity silently, without a recipient or a
                        // row.
                        ContactLong _contact = m_server.ContactDB.Read(entity.Id);
                        if (_contact != null)
                        {
                            BulkRecipient recipency = ConvertToRecipient(_contact);
                            recipients.Add(recipency);

                            //给表格赋值
                            DataRow dataRow = m_dtContact.NewRow();
                            // The row ID is the entity's position in the input, counted from 1, so
                            // skipped entities leave gaps. If the second of three reads returns
                            // null, the IDs are 1 and 3.
                            dataRow["ID"] = index + 1;
                            dataRow["PARENTID"] = 0;
                            // For each selected column, the first recipient tag with the same Name
                            // supplies the value. Columns with no matching tag stay DBNull.
                            foreach (BulkMailTag seltag in m_selectedTags)
                            {
                                BulkMailTag seltag1 = seltag;
                                foreach (BulkMailTag tag in recipency.Tags)
                                {
                                    BulkMailTag tag1 = tag;
                                    if (seltag1.Name == tag1.Name)
                                    {
                                        dataRow[seltag1.Name] = tag1.Value;
                                        break;
                                    }
                                }
                            }

                            m_dtContact.Rows.Add(dataRow);
                        }
                    }
                    else if (entity.EntityType == EntityType.COMPANY)
                    {
                        // The company branch mirrors the contact branch: a null read skips the
                        // entity, and row IDs follow the input position.
                        CompanyLong _company = m_server.CompanyDB.Read(entity.Id);
                        if (_company != null)
                        {
                            BulkRecipient recipency = ConvertToRecipient(_company);
                            recipients.Add(recipency);

                            //给表格赋值
                            DataRow dataRow = m_dtContact.NewRow();
                            dataRow["ID"] = index + 1;
                            dataRow["PARENTID"] = 0;

                            foreach (BulkMailTag seltag in m_selectedTags)
                            {
                                BulkMailTag seltag1 = seltag;
                                foreach (BulkMailTag tag in recipency.Tags)
                                {
                                    BulkMailTag tag1 = tag;
                                    if (seltag1.Name == tag1.Name)
                                    {
                                        dataRow[seltag1.Name] = tag1.Value;
                                        break;
                                    }
                                }
                            }

                            m_dtContact.Rows.Add(dataRow);


                        }
                    }
                    // The increment runs for every entity, including skipped ones, so the next row
                    // ID and the progress count stay tied to the input position.
                    index++;
                    OnWorkerProgress(index, total, "Query recipient information...");
                }
                // Recipients keep the input order, minus the entities that were skipped, and they
                // line up one-to-one with the table rows.
                return recipients;
            }
            catch (Exception e)
            {
                // Any failure, whether a server read, tag construction or a column clash, discards
                // the recipients gathered so far. It is logged at Debug level and reported in a
                // warning box.
                m_logger.Debug("Failed to query recipient information!", e);
                string strCaption = LanguageService.GetString("Form.Email.Action.Worker._Run.Catpion");
                PELDEBEXMessageBox.Show(e.Message, strCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return new List<BulkRecipient>();
            }
        }

        #endregion
    }
}
