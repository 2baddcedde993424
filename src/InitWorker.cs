using System.Collections.Generic;
using PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Property;

namespace PELDEBEX.Client.Email.Action
{
    /// <summary>
    /// Turns the selected entities into bulk e-mail recipients, each with its default e-mail
    /// address from the server. Entities without a default address are left out, so an empty
    /// result means the selection has no one to write to.
    /// </summary>
    public class InitWorker : AsyncWorker<IList<IEntityItem>, List<Recipient>>
    {
        /// <summary>
        /// The mailing type is taken as the forms pass it; it does not change who is listed.
        /// </summary>
        public InitWorker(BulkMailType bulkMailType)
        {
        }

        protected override List<Recipient> _Run(IList<IEntityItem> param)
        {
            List<Recipient> recipients = new List<Recipient>();
            int progress = 0;

            OnWorkerProgress(progress, param.Count, LanguageService.GetString("InfoLoadingRecords"));
            foreach (IEntityItem item in param)
            {
                foreach (EmailAddress address in EmailAddressDB.ReadAll(item.Entity))
                {
                    if (address.IsDefault)
                    {
                        recipients.Add(new Recipient(item.Name, address.Email, item.Entity));
                        break;
                    }
                }

                progress++;
                OnWorkerProgress(progress, param.Count, LanguageService.GetString("InfoLoadingRecords"));
            }

            return recipients;
        }
    }
}
