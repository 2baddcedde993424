/*
 * Handles the email module's actions: associating mails, composing bulk emails, turning an email
 * into a task or opportunity, removing emails, and batching notifications about received emails.
 * Actions arrive through the handlers registered in RegisterHandlers and each returns an EventArgs
 * result, usually null. Received-email events are queued under LockObject by
 * OnModelUpdateRcvdEmail. A background thread started in Initialize drains that queue and raises
 * one "ModelUpdatedRcvdEmail" event per batch. The wait before each batch grows when events come
 * in quickly and resets after a quiet minute, so bursts of incoming mail produce fewer, larger
 * notifications.
 */
namespace PELDEBEX.Client.Email.Action
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Extensions.Logging;
    using PELDEBEX.Client.Access.Cache.Shared;
    using PELDEBEX.Client.Access.Proxy;
    using PELDEBEX.Client.Framework;
    using PELDEBEX.Client.Framework.Attributes;
    using PELDEBEX.Client.Framework.Business;
    using PELDEBEX.Client.Framework.Email.Action.EventArgs;
    using PELDEBEX.Client.Framework.Email.Editor.EventArgs;
    using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
    using PELDEBEX.Client.Framework.Opportunity.EventArgs;
    using PELDEBEX.Client.Framework.Task;
    using PELDEBEX.Client.Language;
    using PELDEBEX.Client.Main.Forms;
    using PELDEBEX.Library.FormLibrary;
    using PELDEBEX.ServerCluster.Email;
    using PELDEBEX.ServerCluster.Object;
    using PELDEBEX.ServerCluster.Relation;
    using PELDEBEX.Utils.Common;
    using PELDEBEX.Utils.Mail;

    [Module("Email.Action.Modules.EmailAction")]
    public sealed class EmailAction : BaseClass
    {
        /// <summary>
        /// Logger named after the declaring type, found by reflection, and shared by all instances.
        /// </summary>
        private static readonly ILogger Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Created on the first non-project bulk email and reused after that. OnDisposeBulkTagForm
        /// closes and disposes it, then resets it to null.
        /// </summary>
        private FrmBulkTags _frmBulkTags;
        /// <summary>
        /// Queue of received-email events waiting for the next batch. Both the handler and the
        /// worker thread read and change it only while holding LockObject.
        /// </summary>
        private readonly NewEmailEventArgsList _queuedNewEmailEventArgs;
        private static readonly object LockObject = new object();
        /// <summary>
        /// Start of the current batch window, or MinValue while no window is open. Only the import
        /// thread reads and writes it.
        /// </summary>
        private static DateTime _lastStopWatch = DateTime.MinValue;
        /// <summary>
        /// Time of the last received-email event, used to measure the gap to the next one. MinValue
        /// means no event has been seen yet.
        /// </summary>
        private static DateTime _dtLastQueuedEmailEvent = DateTime.MinValue;
        /// <summary>
        /// Seconds the import thread waits after first seeing queued events before it flushes them.
        /// It starts at 5, rises by one per rapid event up to 60, and falls back to 5 after a gap
        /// of over a minute.
        /// </summary>
        private static int _nSecondAccumulate = 5;

        public EmailAction()
        {
            // The queue is created before the handlers are registered, so an action routed here
            // can never find it null.
            this._queuedNewEmailEventArgs = new NewEmailEventArgsList();

            ModuleInfoCollection.OnModuleInitializing(this, LanguageService.GetString("M_EMAILACTION_DESCRIPTION"));

            this.RegisterHandlers();
        }

        public override void RegisterHandlers()
        {
            // Each name below is bound to its handler. Other modules start these by calling
            // PerformAction with the same string.
            base.RegisterHandlers();

            base.AddSupportedAction("MailAssociate", this.OnMailAssociate, true);
            base.AddSupportedAction("BulkEmail", this.OnBulkEmail, true);
            base.AddSupportedAction("ShowBulkTagForm", this.OnShowBulkTagForm, true);
            base.AddSupportedAction("DisposeBulkTagForm", this.OnDisposeBulkTagForm, true);
            base.AddSupportedAction("ModelUpdateRcvdEmail", this.OnModelUpdateRcvdEmail, true);
            base.AddSupportedAction("ModelRemoveEmail", this.OnModelRemoveEmail, true);
            base.AddSupportedAction("CreateTaskFromEmail", this.OnCreateTaskFromEmail, true);
            base.AddSupportedAction("CreateOpportunityFromEmail", this.OnCreateOpportunityFromEmail, true);
        }

        public override void Initialize()
        {
            try
            {
                Logger.LogDebug("EmailAction.Initialize");

                // Background thread, so it does not keep the process alive on exit. Queued
                // received-email events are only delivered once this loop is running.
                new Thread(this.ImportEmailByBatch) { Name = "Email Batch Import", IsBackground = true }.Start();

                Logger.LogDebug("EmailAction.Initialize OK");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "EmailAction.Initialize failed.");
            }
        }

        #region Action Event Handlers
        private EventArgs OnMailAssociate(string actionName, object sender, EventArgs args)
        {
            // A direct cast, so arguments of another type throw an InvalidCastException here.
            AssociateEventArgs e = (AssociateEventArgs)args;
            return this.MailAssociate(e);
        }

        private EventArgs OnBulkEmail(string actionName, object sender, EventArgs args)
        {
            MultiEntityArgs x;
            BulkMailType type;
            BulkEmailInfo bulkEmailInfo;

            using (frmBulkType frm = new frmBulkType())
            {
                x = (MultiEntityArgs)args;
                // An empty selection ends the action before any dialog opens. This also keeps
                // GetBulkMailType from indexing an empty list.
                if (x.Entities.Count == 0)
                {
                    return null;
                }
                // The first selected entity decides the type. For example, a first item that is a
                // Company gives Company even if later items are contacts; anything other than
                // Company or Project gives Unknown.
                type = GetBulkMailType(x.Entities);

                if (type == BulkMailType.Unknown)
                {
                    // The type-choice dialog is shown only when the type could not be inferred.
                    // Cancelling ends the action with nothing composed.
                    if (frm.ShowDialog() == DialogResult.Cancel)
                    {
                        return null;
                    }
                    type = frm.BulkEmailType;
                }
            }

            // The flag is true for every selection whose first entity is not a Project.
            using (FrmBulkEmail frmBulkEmail = new FrmBulkEmail(x.Entities[0].EntityType != EntityType.Project, type))
            {
                frmBulkEmail.InitRecipientList(x.Entities);

                if (!frmBulkEmail.HasEmailRecipients)
                {
                    // The recipient list is built before the dialog is shown, so a selection
                    // without email addresses gets a warning instead of an empty form.
                    PELDEBEXMessageBox.Show(LanguageService.GetString("S_BULKMAILNOEMAIL"), LanguageService.GetString("S_EXCLAMATION"),
                                                                                                       MessageBoxButtons.OK,
                                                                                                       MessageBoxIcon.Warning);
                    return null;
                }

                if (frmBulkEmail.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }

                bulkEmailInfo = frmBulkEmail.BulkEmailInfo;

                // A confirmed dialog with no recipients is treated the same as a cancel.
                if (bulkEmailInfo == null || bulkEmailInfo.BulkRecipients == null || bulkEmailInfo.BulkRecipients.Count == 0)
                {
                    return null;
                }
            }

            // A single project opens a ProjectBulk composition whose sender context is the project
            // itself. The project record is read from ProjectDB to supply its id string.
            if (x.Entities.Count == 1 && x.Entities[0].EntityType == EntityType.Project)
            {

                EntityType toType = x.Entities[0].EntityType;
                Guid fromId = x.Entities[0].Id;
                string ticketID = ProjectDB.Read(x.Entities[0].Id).Project.TicketId;
                Actions.PerformAction("ComposeNewEmail", "EmailEditor", this, new
                                                                               ComposeNewEmailEventArgs(
                                                                                   null, bulkEmailInfo, ticketID,
                                                                                   ComposeNewEmailType.ProjectBulk,
                                                                                   toType, fromId
                                                                               ));

            }
            else
            {
                // The tag form is created lazily and kept across calls. Later bulk emails only
                // replace its tags and show it again.
                if (this._frmBulkTags == null)
                {
                    this._frmBulkTags = new FrmBulkTags();

                }

                this._frmBulkTags.SetTags(bulkEmailInfo.SelectedTags);
                this._frmBulkTags.Show();
                // A single contact becomes the sender context for the CompanyBulk composition.
                // Every other selection uses the logged-in user instead.
                if (x.Entities.Count == 1 && x.Entities[0].EntityType == EntityType.Contact)
                {

                    EntityType toType = x.Entities[0].EntityType;
                    Guid fromId = x.Entities[0].Id;
                    Actions.PerformAction("ComposeNewEmail", "EmailEditor", this, new
                                                                                   ComposeNewEmailEventArgs(
                                                                                       null, bulkEmailInfo, null,
                                                                                       ComposeNewEmailType.
                                                                                            CompanyBulk,
                                                                                       toType, fromId
                                                                                   ));
                }
                else
                {
                    Actions.PerformAction("ComposeNewEmail", "EmailEditor", this, new
                                                                                   ComposeNewEmailEventArgs(
                                                                                       null, bulkEmailInfo, null,
                                                                                       ComposeNewEmailType.
                                                                                            CompanyBulk,
                                                                                       EntityType.User,
                                                                                       Global.Global.LoginUserId
                                                                                   ));
                }
            }
            return null;
        }

        private static BulkMailType GetBulkMailType(IList<IEntityItem> selectedObjects)
        {
            // Only selectedObjects[0] is inspected, so the caller must pass a non-empty list.
            BulkMailType bulkMailType = BulkMailType.Unknown;

            if (selectedObjects[0].EntityType == EntityType.Company)
            {
                bulkMailType = BulkMailType.Company;
            }
            else if (selectedObjects[0].EntityType == EntityType.Project)
            {
                bulkMailType = BulkMailType.Project;
            }
            return bulkMailType;
        }

        private EventArgs OnShowBulkTagForm(string actionName, object sender, EventArgs args)
        {
            // Only redisplays an existing form. This does nothing before the first bulk email or
            // after disposal.
            if (this._frmBulkTags != null)
                this._frmBulkTags.Show();

            return null;
        }

        private EventArgs OnDisposeBulkTagForm(string actionName, object sender, EventArgs args)
        {
            if (this._frmBulkTags != null)
            {
                // The field is set to null after disposal, so the next bulk email builds a new
                // form. DisposeModule calls this handler with null arguments, which it never
                // reads.
                this._frmBulkTags.CloseForm();
                _frmBulkTags.Dispose();
                _frmBulkTags = null;

            }
            return null;
        }
        private EventArgs OnModelUpdateRcvdEmail(string actionName, object sender, EventArgs args)
        {
            NewEmailEventArgsList eeal = args as NewEmailEventArgsList;

            // Arguments of the wrong type return EventArgs.Empty, while every accepted call
            // returns null.
            if (eeal == null)
            {
                return EventArgs.Empty;
            }

            Logger.LogDebug("================OnModelUpdateRcvdEmail===================>{CurrentTime}", DateTime.Now);

            lock (LockObject)
            {
                // The gap since the previous event tunes the batch delay. Under 5 seconds adds
                // one, up to 60; over 60 resets it to 5; anything in between leaves it as is. For
                // example, events at 0 s, 2 s and 4 s move it from 5 to 6 to 7.
                if (_dtLastQueuedEmailEvent != DateTime.MinValue)
                {
                    TimeSpan timeSpanLastEmail = DateTime.UtcNow - _dtLastQueuedEmailEvent;

                    // The timestamp is updated before the gap is compared, so each event is
                    // measured against the one just before it.
                    _dtLastQueuedEmailEvent = DateTime.UtcNow;
                    Logger.LogDebug("emails timeSpanLastEmail......{TotalSeconds}", timeSpanLastEmail.TotalSeconds);

                    if (timeSpanLastEmail.TotalSeconds < 5)
                    {
                        if (_nSecondAccumulate < 60)
                            _nSecondAccumulate++;
                    }
                    else if (timeSpanLastEmail.TotalSeconds > 60)
                    {
                        _nSecondAccumulate = 5;
                    }
                }
                else
                {
                    _dtLastQueuedEmailEvent = DateTime.UtcNow;
                }
                // Events are added in the same lock as the timing update, so the import thread
                // never sees a half-updated queue.
                this._queuedNewEmailEventArgs.ArgsList.AddRange(eeal.ArgsList);
            }

            return null;
        }

        private EventArgs OnModelRemoveEmail(string actionName, object sender, EventArgs args)
        {
            Logger.LogDebug("==============OnModelRemoveEmail==============>{CurrentTime}", DateTime.UtcNow);

            RemoveEmailEventArgsList eeal = (RemoveEmailEventArgsList)args;
            // Received-email events are queued, but removals run straight away on the caller's
            // thread.
            bool success = new RemoveWorker().Run(eeal.ArgsList,
                                                  false,
                                                  false,
                                                  false);
            if (success)
            {
                // Other modules hear about the removal only when the worker reports success.
                ModuleInfoCollection.DefaultModule.RaiseSupportedEvent("ModelRemovedEmail", this, eeal);
            }

            return null;
        }

        private EventArgs OnCreateTaskFromEmail(string actionName, object sender, EventArgs args)
        {
            CreateTaskFromEmailArgs x = (CreateTaskFromEmailArgs)args;
            // Only the first email in the arguments is used; any others are ignored.
            NewEmailEventArgs argE = x.Args[0];
            // If the Task module has no primary instance yet, one is created, so the request is
            // never dropped.
            IModule taskModule = ModuleInfoCollection.InstanceOf()["Task"].PrimaryModule;
            if (taskModule == null)
            {
                taskModule = ModuleInfoCollection.InstanceOf()["Task"].CreateModule(true);
            }

            IList<ItemRelation> relationsList = ServerProvider.Server.ItemRelationDB.ListAll(Global.Global.LoginUserId, ItemType.Email, argE.Email.Id);

            // The user's own relations take priority. Shared relations are read only when the
            // email has none of its own.
            if (relationsList.Count == 0)
            {
                relationsList = ServerProvider.Server.ItemRelationDB.ListAllShared(Global.Global.LoginUserId, ItemType.Email, argE.Email.Id);
            }

            IList<Entity> entities = new List<Entity>();
            foreach (ItemRelation relation in relationsList)
            {
                Entity entity = new Entity { EntityType = relation.LeftType, Id = relation.LeftId };
                // Keeps one entry per left-side type and id, so an entity linked to the email
                // twice is added once, under Entity's equality.
                if (!entities.Contains(entity))
                {
                    entities.Add(entity);
                }
            }

            string description;
            try
            {
                EmailLong email = ServerProvider.Server.EmailDB.Read(argE.Email.Id, true, true);
                using (MailMessage mail = new MailMessage(email.BinaryFilePath))
                {
                    // The file at BinaryFilePath is deleted right after the message is opened from
                    // it. The body is then read from the already-opened message.
                    System.IO.File.Delete(email.BinaryFilePath);
                    if (String.IsNullOrEmpty(mail.BodyPlainText))
                    {
                        // For mails with only an HTML body, the plain text is built from the HTML
                        // so that the description is not empty.
                        mail.MakePlainBodyFromHtmlBody();
                    }
                    description = mail.BodyPlainText;

                    // The description is capped before trimming. A 5000-character body keeps its
                    // first 4000 characters, and trimming can shorten that further.
                    description = description.Substring(0, Math.Min(description.Length, 4000)).Trim();
                }
            }
            catch (Exception exc)
            {
                // Any failure while reading or parsing the mail aborts the action. No task is
                // created and the user gets a warning.
                Logger.LogError(exc, "Load email failed. " + argE.Email.Id);
                PELDEBEXMessageBox.Show(LanguageService.GetString("S_LOADEMAILFAIL"),
                                     LanguageService.GetString("S_CAPTION"),
                                     MessageBoxButtons.OK,
                                     MessageBoxIcon.Warning);
                return null;
            }

            // The title is the subject on its own, or "entity[subject]" when x.Entity is set. For
            // example, "X" with subject "Hello" gives "X[Hello]".
            taskModule.PerformAction("ModelCreateTask", Global.Global.FrmMain, new CreateTaskEventArgs(x.Entity == null ? argE.Email.Subject : string.Format("{0}[{1}]", x.Entity, argE.Email.Subject), entities)
            {
                Description = description
            }
            );

            return null;
        }

        private EventArgs OnCreateOpportunityFromEmail(string actionName, object sender, EventArgs args)
        {
            CreateOpportunityFromEmailArgs x = (CreateOpportunityFromEmailArgs)args;
            NewEmailEventArgs argE = x.Args[0];
            IModule oppModule = ModuleInfoCollection.InstanceOf()["Opportunity"].PrimaryModule;
            if (oppModule == null)
            {
                oppModule = ModuleInfoCollection.InstanceOf()["Opportunity"].CreateModule(true);
            }

            // Related entities are gathered the same way as for tasks, but no mail body is loaded.
            // The email id is passed instead.
            IList<ItemRelation> relationsList = ServerProvider.Server.ItemRelationDB.ListAll(Global.Global.LoginUserId, ItemType.Email, argE.Email.Id);

            if (relationsList.Count == 0)
            {
                relationsList = ServerProvider.Server.ItemRelationDB.ListAllShared(Global.Global.LoginUserId, ItemType.Email, argE.Email.Id);
            }

            List<Entity> entities = new List<Entity>();
            foreach (ItemRelation relation in relationsList)
            {
                Entity entity = new Entity(relation.LeftType, relation.LeftId);
                if (!entities.Contains(entity))
                {
                    entities.Add(entity);
                }
            }


            // The opportunity module is sent the action name "ModelCreateTask", with a
            // CreateOpportunityEventArgs payload.
            oppModule.PerformAction("ModelCreateTask", Global.Global.FrmMain, new CreateOpportunityEventArgs(x.Entity == null ? argE.Email.Subject : string.Format("{0}[{1}]", x.Entity, argE.Email.Subject), entities)
            {
                EmailId = argE.Email.Id
            }
                );
            return null;
        }
        #endregion

        private void ImportEmailByBatch()
        {
            // The loop runs for the life of the process. Each pass ends in a one-second sleep,
            // even after an exception.
            while (true)
            {
                try
                {
                    int count;
                    using (TimedLock.Lock(LockObject))
                    {
                        // Only the count is read under the lock, so the incoming-event handler is
                        // blocked as briefly as possible.
                        count = this._queuedNewEmailEventArgs.ArgsList.Count;
                    }

                    if (count == 0)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    // The window opens on the first pass that finds queued events. Later events
                    // join it without restarting it.
                    if (_lastStopWatch == DateTime.MinValue)
                    {
                        _lastStopWatch = DateTime.UtcNow;
                    }

                    TimeSpan timeSpanLastEmail = DateTime.UtcNow - _lastStopWatch;
                    Logger.LogDebug("next imports emails in {Seconds} seconds...",
                                  timeSpanLastEmail.TotalSeconds);
                    // With the delay at 5, a window opened at T flushes on the first poll after
                    // T+5, which is about six seconds because of the one-second sleeps.
                    if (timeSpanLastEmail.TotalSeconds > _nSecondAccumulate)
                    {
                        // The window is closed before draining, so events arriving after this
                        // point open a new window on a later pass.
                        _lastStopWatch = DateTime.MinValue;

                        NewEmailEventArgsList argsList = new NewEmailEventArgsList();
                        using (TimedLock.Lock(LockObject))
                        {
                            // Copying and clearing happen in one locked step. An event that
                            // arrives while the batch is being raised lands in the next batch
                            // instead of being lost or sent twice.
                            argsList.ArgsList.AddRange(this._queuedNewEmailEventArgs.ArgsList);

                            this._queuedNewEmailEventArgs.ArgsList.Clear();
                        }

                        // The event is raised outside the lock, so subscribers can take their time
                        // without blocking new events from being queued.
                        ModuleInfoCollection.DefaultModule.RaiseSupportedEvent("ModelUpdatedRcvdEmail", this, argsList);
                        Logger.LogDebug("{Count} emails imported, notified others", argsList.ArgsList.Count);
                    }
                }
                catch (Exception exception)
                {
                    // Errors are logged and the loop carries on, so one failed batch does not stop
                    // later imports.
                    Logger.LogError(exception, "");
                }
                Thread.Sleep(1000);

            }
        }

        private EmailEventArgs MailAssociate(AssociateEventArgs args)
        {
            try
            {
                AssociateWorker worker = new AssociateWorker();
                // The worker gathers a contact id and a follow-up action while it runs. Those are
                // passed to ItemAction once the worker finishes.
                worker.Run(args, true, true, Global.Global.FrmMain);

                ItemAction.DoAction(worker.PopulatedContactId, worker.PopulatedAction);
            }
            catch (Exception e)
            {
                // Any failure during association or the follow-up action is logged and shown as a
                // warning. The method returns null whether or not it succeeded.
                Logger.LogError(e, "");
                PELDEBEXMessageBox.Show(LanguageService.GetString("M_EMAIL_FAILED_TO_ASSOCIATE", LanguageService.GetString("S_EMAIL").ToLower()),
                               LanguageService.GetString("M_INFO_VFCOUTLOOK_FAILED_TO_ASSOCIATE_MSG"),
                               MessageBoxButtons.OK,
                               MessageBoxIcon.Warning);
            }
            return null;
        }

        protected override void DisposeModule()
        {
            ModuleInfoCollection.OnModuleDisposing(this, LanguageService.GetString("S_EMAIL_MANAGE_MODULE_DISPOSING"));

            // The bulk tag form is closed and released before the module reports that it has been
            // disposed.
            this.OnDisposeBulkTagForm(null, null, null);

            ModuleInfoCollection.OnModuleDisposed(this);
        }
    }
}
