using System.Data;
using System.Windows.Forms;
using PELDEBEX.ServerCluster.Email;

namespace PELDEBEX.Client.Email.Action
{
    public partial class frmRecipientGrid
    {
        /// <summary>
        /// Builds the table that the grid edits: a column per selected tag, named after the tag
        /// and captioned with its label, and a row per recipient in BulkRecipients order holding
        /// the recipient's value for each tag (empty where the recipient lacks the tag).
        /// </summary>
        private void InitControls()
        {
            m_dtContact = new DataTable("Recipients");
            DataGridTableStyle tableStyle = new DataGridTableStyle { MappingName = m_dtContact.TableName };
            foreach (BulkMailTag tag in m_emailBulk.SelectedTags)
            {
                m_dtContact.Columns.Add(new DataColumn(tag.Name, typeof(string)) { Caption = tag.Label });
                tableStyle.GridColumnStyles.Add(new DataGridTextBoxColumn { MappingName = tag.Name, HeaderText = tag.Label, Width = 120 });
            }

            foreach (BulkRecipient recipient in m_emailBulk.BulkRecipients)
            {
                DataRow row = m_dtContact.NewRow();
                foreach (BulkMailTag tag in recipient.Tags)
                {
                    if (m_dtContact.Columns.Contains(tag.Name) && row.IsNull(tag.Name))
                        row[tag.Name] = tag.Value;
                }
                m_dtContact.Rows.Add(row);
            }

            m_gridContact.TableStyles.Add(tableStyle);
            m_gridContact.SetDataBinding(m_dtContact, string.Empty);
            ChangeUILanguage();
        }
    }
}
