/*
 * Loads full contact or company records for a list of entities and turns each into a mail-merge
 * recipient carrying named tags (name, phone, address, custom fields). It also fills a DataTable
 * that has one column per requested tag. The worker's `_Run` builds the table columns from the
 * tags passed to the constructor, then walks the entities in order. For each entity it reads the
 * full record through the server proxy and calls the matching `CreateBulkRecipient` overload,
 * which builds its standard tags through `BuildBulkMailTag`. It then copies the values of
 * requested tags into a new row. `Data` exposes that table after a run, and the list of recipients
 * is the worker's result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using PELDEBEX.Client.Utils.Common;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Extension;
using PELDEBEX.ServerCluster.MetaData;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Property;
using PELDEBEX.Utils.Common;
using PELDEBEX.Library.ClientLibrary;
using Contact = PELDEBEX.ServerCluster.Property.Contact;
using Entity = PELDEBEX.ServerCluster.Object.Entity;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Language;
using Microsoft.Extensions.Logging;


namespace PELDEBEX.Client.Email.Action
{
    public class BulkWorker : PELDEBEX.Library.FormLibrary.AsyncWorker<IList<Entity>, IList<BulkRecipient>>
    {
        /// <summary>
        /// Captured once, when the worker is constructed; all record reads in `_Run` go through
        /// this proxy.
        /// </summary>
        readonly IClientImpl m_proxy = ServerProvider.Server;//初始化
        /// <summary>
        /// Null until `_Run` starts, then replaced by a fresh table on every run.
        /// </summary>
        DataTable m_bulkRecipients = null;
        /// <summary>
        /// The requested tags; each tag's `Name` becomes a string column, and recipient tags are
        /// matched to columns by that same `Name`.
        /// </summary>
        private readonly List<PELDEBEX.ServerCluster.Email.BulkMailTag> m_tags;
        /// <summary>
        /// Returns the table built by the most recent `_Run`, or null if the worker has not run
        /// yet.
        /// </summary>
        public DataTable Data
        {
            get
            {
                return m_bulkRecipients;
            }
        }

        public BulkWorker(List<PELDEBEX.ServerCluster.Email.BulkMailTag> tags)
        {
            m_tags = tags;
        }

        /// <summary>
        /// Splits the usage's description on commas. Part 0 with its spaces removed is appended to
        /// a prefix and used as a language key for the label. Part 1 becomes the tag name, and part
        /// 2 is parsed as the exclude flag. For example, a Company usage described as "A B,x,true"
        /// gives the label lookup "FormEmailSenderUI.BulkMailTag.Company.AB", the name "x" and
        /// exclude true. A description with fewer than three parts, or a third part that is not a
        /// boolean, throws.
        /// </summary>
        private static BulkMailTag BuildBulkMailTag(BulkMailTagUsage usage, BulkMailType type, string value)//构建发送邮件联系项
        {
            string prefix = "FormEmailSenderUI.BulkMailTag.";
            // Only Company and Cluster extend the prefix; any other type keeps the base prefix and
            // gets no Category below.
            if (type == BulkMailType.Company)
                prefix += "Company.";
            else if (type == BulkMailType.Cluster)
                prefix += "Contact.";
          
            string[] datas = Format.GetDescription(usage).Split(',');
            string labelName = datas[0];
            labelName = labelName.Replace(" ", string.Empty);
            labelName = LanguageService.GetString(prefix + labelName);
            bool exclude = System.Convert.ToBoolean(Format.GetDescription(usage).Split(',')[2]);
            BulkMailTag bulkMailTag = new BulkMailTag(labelName, datas[1], exclude);
            if (type == BulkMailType.Cluster)
                bulkMailTag.Category = BulkMailTagCategory.Contact;
            if (type == BulkMailType.Company)
                bulkMailTag.Category = BulkMailTagCategory.Company;
            bulkMailTag.Usage = usage;
            bulkMailTag.Value = value;
            return bulkMailTag;
        }

        /// <summary>
        /// Builds a contact recipient with its entity id, display name and default email, then its
        /// tags, in this order: five basic name fields, phones, post addresses, then one tag per
        /// custom field. Tag order matters, because `_Run` copies the first tag whose name matches
        /// a column.
        /// </summary>
        private static BulkRecipient CreateBulkRecipient(ContactLong rightContact)//联系人收件对象设置
        {
            BulkRecipient bulkRecipient = new BulkRecipient();
            bulkRecipient.ReceiverName = rightContact.Contact.ToString();
            bulkRecipient.EntityType = EntityType.Contact;
            bulkRecipient.EntityId = rightContact.Contact.Id;
            // Takes the first address flagged default. If none is flagged, `EmailAddress` keeps
            // whatever the `BulkRecipient` constructor set.
            if (rightContact.EmailAddresses != null && rightContact.EmailAddresses.Count > 0)
            {
                foreach (PELDEBEX.ServerCluster.Property.EmailAddress address in rightContact.EmailAddresses)
                {
                    if (address.IsDefault)
                    {
                        bulkRecipient.EmailAddress = address.Email;
                        break;
                    }
                }
            }

            // Add basic infomation of a contact as tags
            bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.FirstName, BulkMailType.Cluster, rightContact.Contact.FirstName));
            bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.LastName, BulkMailType.Cluster, rightContact.Contact.LastName));
            bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactJobTitle, BulkMailType.Cluster, rightContact.Contact.JobTitle));
            bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactTitle, BulkMailType.Cluster, rightContact.Contact.Prefix));
            bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactMiddleName, BulkMailType.Cluster, rightContact.Contact.MiddleName));

            // Add phone number as tags
            if (rightContact.PhoneNumbers != null && rightContact.PhoneNumbers.Count > 0)
            {
                // One phone can add two tags: the general telephone tag if it is the default, plus
                // a label-specific tag. Labels are compared as exact, case-sensitive strings, and
                // a label outside the four handled ones adds nothing beyond the default tag.
                foreach (PELDEBEX.ServerCluster.Property.PhoneNumber phoneNumber in rightContact.PhoneNumbers)
                {
                    string contactPhone = phoneNumber.ToString();
                    if (phoneNumber.IsDefault)
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactTelephone, BulkMailType.Cluster, contactPhone));
                    }

                    if (phoneNumber.Label == "office")
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactOfficeTelephone, BulkMailType.Cluster, contactPhone));
                    }
                    else if (phoneNumber.Label == "mobile")
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactMobileTelephone, BulkMailType.Cluster, contactPhone));
                    }
                    else if (phoneNumber.Label == "fax")
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactFaxTelephone, BulkMailType.Cluster, contactPhone));
                    }
                    else if (phoneNumber.Label == "other")
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactOtherTelephone, BulkMailType.Cluster, contactPhone));
                    }
                }
            }

            // Add post address as tags
            if (rightContact.PostAddresses != null && rightContact.PostAddresses.Count > 0)
            {
                // Unlike the company overload, this loop does not stop at the first default
                // address. A default address gives the general address tag, and "office" or
                // "other" labels add their own tags as well.
                foreach (PELDEBEX.ServerCluster.Property.PostAddress postAddress in rightContact.PostAddresses)
                {
                    string contactAddress = postAddress.ToString();
                    if (postAddress.IsDefault)
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactAddress, BulkMailType.Cluster, contactAddress));
                    }

                    if (postAddress.Label == "office")
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactOfficeAddress, BulkMailType.Cluster, contactAddress));
                    }
                    else if (postAddress.Label == "other")
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.ContactOtherAddress, BulkMailType.Cluster, contactAddress));
                    }
                }
            }

            // Add extension infomation of a contact as tags
            foreach (ContactMeta meta in rightContact.ContactMetas)
            {
                // Each doubled brace in the format string emits a literal brace, so the name is
                // the description wrapped in double braces with spaces turned into underscores.
                // For example, "Due Date" becomes "{{Due_Date}}". The raw description is used as
                // the label, and the tag is never excluded.
                string name = string.Format("{{{{{0}}}}}", meta.Description.Replace(" ", "_"));
                BulkMailTag extensionTag = new BulkMailTag(meta.Description, name, false);
                extensionTag.Category = BulkMailTagCategory.Contact;
                extensionTag.Usage = BulkMailTagUsage.Extension;

                // Every custom-field tag is added even when no value exists, so the recipient
                // always carries one tag per meta; missing data gives an empty string.
                if (rightContact.Extension != null)
                {
                    object value = rightContact.Extension.Extensions[meta.Name];
                    if (value != null)
                    {

                        // Converts the stored object to display text according to the meta's field
                        // definition.
                        string content = CustomField.GetValue(meta, value);
                        extensionTag.Value = content;
                    }
                    else
                    {
                        extensionTag.Value = String.Empty;
                    }

                }
                else
                {
                    extensionTag.Value = String.Empty;
                }

                bulkRecipient.Tags.Add(extensionTag);
            }
            return bulkRecipient;
        }

        /// <summary>
        /// Builds a company recipient the same way as the contact overload, but with fewer standard
        /// tags. These are the company name, the default and office telephone, and only the first
        /// default post address, followed by one tag per company custom field.
        /// </summary>
        private static BulkRecipient CreateBulkRecipient(CompanyLong rightCompany)//公司收件对象设置
        {
            BulkRecipient bulkRecipient = new BulkRecipient();
            bulkRecipient.ReceiverName = rightCompany.Company.ToString();
            bulkRecipient.EntityType = EntityType.Company;
            bulkRecipient.EntityId = rightCompany.Company.Id;
            // Stops at the first default email address, as in the contact overload.
            if (rightCompany.EmailAddresses != null && rightCompany.EmailAddresses.Count > 0)
            {
                foreach (PELDEBEX.ServerCluster.Property.EmailAddress address in rightCompany.EmailAddresses)
                {
                    if (address.IsDefault)
                    {
                        bulkRecipient.EmailAddress = address.Email;
                        break;
                    }
                }
            }

            // Add basic infomation of a company as tags
            bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.CompanyName, BulkMailType.Company, rightCompany.Company.CompanyName));
            
            // Add phone number as tags
            if (rightCompany.PhoneNumbers != null && rightCompany.PhoneNumbers.Count > 0)
            {
                foreach(PELDEBEX.ServerCluster.Property.PhoneNumber phoneNumber in rightCompany.PhoneNumbers)
                {
                    // A default office phone yields two tags, one for the general telephone and
                    // one for the office telephone.
                    string companyPhone = phoneNumber.ToString();
                    if (phoneNumber.IsDefault)
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.CompanyTelephone, BulkMailType.Company, companyPhone));
                    }

                    // Only the office label is turned into an extra company tag, stored under the
                    // office-telephone usage.
                    if (phoneNumber.Label == "office")
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.CompanyOfficeTelephone, BulkMailType.Company, companyPhone));
                    }
                }
            }

            // Add post address as tags
            if (rightCompany.PostAddresses != null && rightCompany.PostAddresses.Count > 0)
            {
                foreach (PELDEBEX.ServerCluster.Property.PostAddress postAddress in rightCompany.PostAddresses)
                {
                    string companyAddress = postAddress.ToString();
                    if (postAddress.IsDefault)
                    {
                        bulkRecipient.Tags.Add(BulkWorker.BuildBulkMailTag(BulkMailTagUsage.CompanyAddress, BulkMailType.Company, companyAddress));
                        break;//只取第一个查找到的
                    }
                }
            }

            // Add extension infomation of a company as tags
            foreach (CompanyMeta meta in rightCompany.CompanyMetas)
            {
                // Same naming scheme as the contact custom fields, but the Category is Company, so
                // contact and company fields with the same description produce the same tag name.
                string name = string.Format("{{{{{0}}}}}", meta.Description.Replace(" ", "_"));
                BulkMailTag extensionTag = new BulkMailTag(meta.Description, name, false);
                extensionTag.Category = BulkMailTagCategory.Company;
                extensionTag.Usage = BulkMailTagUsage.Extension;

                if (rightCompany.Extension != null)
                {
                    object value = rightCompany.Extension.Extensions[meta.Name];
                    if (value != null)
                    {
                        extensionTag.Value = CustomField.GetValue(meta, value);
                    }
                    else
                    {
                        extensionTag.Value = String.Empty;
                    }
                    
                }
                else
                {
                    extensionTag.Value = String.Empty;
                }

                bulkRecipient.Tags.Add(extensionTag);
            }
            return bulkRecipient;
        }

        #region Action Implementation
        /// <summary>
        /// Runs the whole load. It builds the table schema, reads each entity's full record, and
        /// appends one recipient and one table row for every record found. Progress is reported
        /// before the loop and after each entity. Any exception, including a duplicate column name
        /// or a malformed usage description, is logged. A message box is then shown and an empty
        /// list is returned, while `Data` keeps whatever rows were added before the failure.
        /// </summary>
        protected override IList<BulkRecipient> _Run(IList<Entity> param)//运行函数
        {
            try
            {
                // The fixed columns come first: SN is the 1-based position in the input list and
                // Status starts at 0. Tag columns are added after them, so a tag named "SN" or
                // "Status", or two tags with the same name, makes `Columns.Add` throw.
                m_bulkRecipients = new DataTable("bulkrecipients");

                DataColumn SNColumn = new DataColumn { ColumnName = "SN", Caption = "SN", DataType = typeof(int), AllowDBNull = false };
                m_bulkRecipients.Columns.Add(SNColumn);
                DataColumn status = new DataColumn { ColumnName = "Status", Caption = "Status", DataType = typeof(int), AllowDBNull = false };
                m_bulkRecipients.Columns.Add(status);

                foreach (PELDEBEX.ServerCluster.Email.BulkMailTag bulkMailTag in m_tags)
                {
                    // Tag columns allow nulls, because a recipient without a matching tag leaves
                    // its cell as DBNull.
                    DataColumn column = new DataColumn { ColumnName = bulkMailTag.Name, Caption = bulkMailTag.Label, DataType = typeof(string), AllowDBNull = true };
                    m_bulkRecipients.Columns.Add(column);
                }

                IList<BulkRecipient>  result = new List<BulkRecipient>();


                // `index` counts every input entity, including ones whose record is missing or
                // whose type is neither contact nor company. Progress therefore always reaches
                // `count`.
                int index = 0;
                int count = param.Count;
                base.OnWorkerProgress(index, count, LanguageService.GetString("InfoLoadingRightContact"));

                foreach(Entity entity in param)
                {
                    BulkRecipient bulkRecipient;

                    if(entity.EntityType == EntityType.Contact)
                    {
                        // A null read skips the entity: no recipient and no row are added, but
                        // `index` still advances.
                        ContactLong rightContact = m_proxy.ContactDB.Read(entity.Id);
                        if(rightContact != null)
                        {
                            bulkRecipient = CreateBulkRecipient(rightContact);

                            result.Add(bulkRecipient);

                            DataRow row = m_bulkRecipients.NewRow();

                            // SN comes from the input position, not the row count, so skipped
                            // entities leave gaps. For example, input [contact found, company
                            // missing, contact found] gives rows with SN 1 and 3.
                            row["SN"] = index + 1;
                            row["Status"] = 0;
                            // For each requested column, the value of the first recipient tag with
                            // the same name is used. Later tags with that name, such as a second
                            // "office" phone, are ignored.
                            foreach (PELDEBEX.ServerCluster.Email.BulkMailTag bulkMailTag in m_tags)
                            {
                                foreach (PELDEBEX.ServerCluster.Email.BulkMailTag recipientTag in bulkRecipient.Tags)
                                {
                                    if(bulkMailTag.Name == recipientTag.Name)
                                    {
                                        row[bulkMailTag.Name] = recipientTag.Value;
                                        break;
                                    }
                                }
                            }
                            m_bulkRecipients.Rows.Add(row);
                        }
                    }
                    else if(entity.EntityType == EntityType.Company)
                    {
                        // The company branch mirrors the contact branch, differing only in the
                        // record read and the overload it calls.
                        CompanyLong rightCompay = m_proxy.CompanyDB.Read(entity.Id);
                        if(rightCompay != null)
                        {
                            bulkRecipient = CreateBulkRecipient(rightCompay);

                            result.Add(bulkRecipient);

                            DataRow row = m_bulkRecipients.NewRow();

                            row["SN"] = index + 1;
                            row["Status"] = 0;
                            foreach (PELDEBEX.ServerCluster.Email.BulkMailTag bulkMailTag in m_tags)
                            {
                                foreach (PELDEBEX.ServerCluster.Email.BulkMailTag recipientTag in bulkRecipient.Tags)
                                {
                                    if (bulkMailTag.Name == recipientTag.Name)
                                    {
                                        row[bulkMailTag.Name] = recipientTag.Value;
                                        break;
                                    }
                                }
                            }
                            m_bulkRecipients.Rows.Add(row);
                        }
                    }
                    // Incremented for every entity, whether or not a row was produced, so the
                    // progress report covers the whole input list.
                    index++;
                    base.OnWorkerProgress(index, count, LanguageService.GetString("InfoLoadingRightContact"));
                }

                return result;
            }
            catch (Exception err)
            {
                m_logger.LogError(err, "DeduplicateAction error");
                PELDEBEX.Library.FormLibrary.PELDEBEXMessageBox.Show(LanguageService.GetString("InfoLoadingRightContact"), LanguageService.GetString("InfoLoadingRecords"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Callers get an empty result on failure rather than an exception, so they cannot
                // tell a failed load from an empty input list by the result alone.
                return new List<BulkRecipient>();
            }
        }
        #endregion Action Implementation

    }
}
