/*
 * Removes a batch of emails from the sync store for the logged-in user on a background worker,
 * reporting progress as it goes.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.FormLibrary;

namespace PELDEBEX.Client.Email.Action
{
    public class RemoveWorker : AsyncWorker<IList<RemoveEmailEventArgs>, bool>
    {
        private readonly IClientImpl m_server;

        protected override bool _Run(IList<RemoveEmailEventArgs> param)
        {
            int progress = 0;
            int progressMax = param.Count;

            // Reports 0 of N before any deletion, so the count is shown even for an empty list.
            OnWorkerProgress(progress, progressMax, LanguageService.GetString(LocalStrings.stRemovingItemsFromInbox, progress, progressMax));

            foreach (RemoveEmailEventArgs args in param)
            {
                // Deletions run one at a time in list order, with progress reported after each.
                m_server.EmailDB.DeleteEmailFromSync(args.EmailItemId, Client.Global.Global.LoginUserId);
                progress++;
                OnWorkerProgress(progress, progressMax, LanguageService.GetString(LocalStrings.stRemovingItemsFromInbox, progress, progressMax));
            }

            // True is reached only once every item has been processed.
            return true;
        }

        public RemoveWorker()
        {
            m_server = ServerProvider.Server;
        }
    }
}
