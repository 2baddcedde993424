/*
 * Links a batch of e-mails to a chosen entity by storing item relations. It marks newly linked
 * e-mails as known and announces the linked e-mails through the default module. _Run walks the
 * requested e-mails and counts down `counter`, so AssociateEntity knows how many remain when it
 * asks whether to continue. AssociateEmail picks a path from the module name, the load types and
 * whether an entity or only a parent is given. It either opens the populate form through
 * PopulateContact or links directly, then records the address with EnsureEmailAddress and pulls in
 * other unknown mail from that address with AssignKnownEmails. returnList, applyToAll, answer,
 * contact and contactLoadType are shared across all e-mails of a run, and PopulateContact
 * exchanges results with the form through Global.Global fields that it clears before and after.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Entity.EntityDetail.EventArgs;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.Client.Framework.Main.EventArgs;
using PELDEBEX.Client.Global;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.Library.ClientLibrary;
using PELDEBEX.Client.Language;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.Client.Framework.Default.Types;
using PELDEBEX.Client.MetaData.Item;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Client.Email.Action
{
    /// <summary>
    /// Runs as an AsyncWorker: _Run does the linking and returns the linked e-mails, and _RunAfter
    /// returns its argument after optionally asking the contact module to select a contact chosen
    /// through the populate form.
    /// </summary>
    public class AssociateWorker : AsyncWorker<AssociateEventArgs, IList<NewEmailEventArgs>>
    {
        #region Class Level Fields

        /// <summary>
        /// Every e-mail that AssociateEntity links, in link order, including e-mails found by
        /// AssignKnownEmails; _Run returns it and raises it as a create notification when it is not
        /// empty.
        /// </summary>
        private readonly List<NewEmailEventArgs> returnList;

        /// <summary>
        /// Set through the ref argument of the multi-association dialog; once true, the dialog is
        /// not shown again and the stored answer decides for every later call of AssociateEntity.
        /// </summary>
        private bool applyToAll;
        /// <summary>
        /// The last answer from the multi-association dialog. When applyToAll is set, this answer
        /// is reused for every later e-mail.
        /// </summary>
        private DialogResult answer;
        /// <summary>
        /// Requested e-mails not yet finished, counting the current one: set to the batch size and
        /// decremented after each e-mail, so with 3 e-mails it reads 3, 2 and 1 while they are
        /// processed.
        /// </summary>
        private int counter;
        /// <summary>
        /// Arguments of the current run, so every e-mail in the batch uses the same entity, parent,
        /// load types and module.
        /// </summary>
        private AssociateEventArgs param;
        /// <summary>
        /// Contact chosen through the populate form in the contact-database branch of
        /// AssociateEmail; a later e-mail of the same batch replaces it, and _RunAfter selects
        /// whichever is left.
        /// </summary>
        private IEntityItem contact;
        /// <summary>
        /// Load type handed to the contact module when _RunAfter selects the contact;
        /// AssociateEmail copies it from the parent load type for each e-mail, except in the
        /// contact-database branch.
        /// </summary>
        private EntityType contactLoadType;
        /// <summary>
        /// Id of populated contact item 
        /// </summary>
        private Guid contactId;
        
        /// <summary>
        /// Represent Action that populateForm was performed (if action was successfull)
        /// </summary>
        private ActionType action;

        #endregion

        #region Class Properties

        /// <summary>
        /// Contact id reported by the populate form in the latest successful PopulateContact call;
        /// Guid.Empty until such a call.
        /// </summary>
        public Guid PopulatedContactId
        {
            get { return this.contactId; }
            private set { this.contactId = value; }
        }

        /// <summary>
        /// Action reported by the populate form in the latest successful PopulateContact call.
        /// </summary>
        public ActionType PopulatedAction
        {
            get { return this.action; }
            private set { this.action = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Create an instance of AssociateWorker.
        /// </summary>
        public AssociateWorker()
        {
            this.returnList = new List<NewEmailEventArgs>();

            this.contactId = Guid.Empty;

            this.applyToAll = false;
            this.counter = 0;
            // Starts as No, so the applyToAll check in AssociateEntity blocks nothing until the
            // user has answered the dialog.
            this.answer = DialogResult.No;
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Handles the e-mails in list order; a null argument returns an empty list without raising
        /// any event. Cancellation is checked only after an e-mail finishes, so the current one is
        /// always completed.
        /// </summary>
        protected override IList<NewEmailEventArgs> _Run(AssociateEventArgs param)
        {
            if (param == null)
                return new List<NewEmailEventArgs>();

            this.param = param;

            // Set before the loop so the dialog in AssociateEntity can report how many e-mails
            // follow the current one.
            this.counter = this.param.Emails.Count;
            foreach (NewEmailEventArgs email in this.param.Emails)
            {
                // AssociateEmail returns nothing; an e-mail that fails or is declined is simply
                // absent from returnList, and the loop moves on to the next.
                this.AssociateEmail(this.param.EntityType, this.param.Entity, this.param.ParentType, this.param.Parent, this.param.ModuleName, email);
                this.counter--;
                if (IfCancel)
                    break;
            }

            // Only when at least one e-mail was linked is the notification raised, and it carries
            // the whole list, including e-mails linked through AssignKnownEmails.
            if (this.returnList.Count != 0)
            {
                ItemUpdatedEventArgs<PELDEBEX.Client.Framework.Email.Action.EventArgs.NewEmailEventArgs> arg
                    = new ItemUpdatedEventArgs<PELDEBEX.Client.Framework.Email.Action.EventArgs.NewEmailEventArgs>
                        (this.returnList, ItemUpdatedType.Create);

                ModuleInfoCollection.DefaultModule.RaiseSupportedEvent
                    (MetaData.Item.QueableFeature.Email, null, arg);
            }

            return this.returnList;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Performs the association of the email with the correspondent entity.
        /// </summary>
        /// <param name="entityLoadType">The load type of entity that the email will be associated</param>
        /// <param name="entity">The entity that the email will be associated</param>
        /// <param name="parentLoadType">The load type of parent that the email will be associated</param>
        /// <param name="parent">The parent.</param>
        /// <param name="module">The module.</param>
        /// <param name="item">The email item.</param>
        private void AssociateEmail(EntityType entityLoadType, IEntityItem entity, EntityType parentLoadType, IEntityItem parent, string module, NewEmailEventArgs item)
        {
            // Reset for each e-mail so the override made in the contact-database branch for one
            // e-mail does not carry over to the next.
            this.contactLoadType = parentLoadType;

            // Unknown e-mails take the module-specific paths below; known e-mails only receive
            // relations to a given entity.
            if (!item.IsKnown)
            {
                // For contact and lead modules the branch depends on the load type and on whether
                // an entity or only a parent is given; combinations not matched here leave the
                // e-mail untouched.
                if (module == QueableFeature.Contact || module == QueableFeature.Lead)
                {
                    // No entity yet: the populate form creates or chooses one, prefilled from the
                    // e-mail and using the parent's name as company when the parent is a company;
                    // afterwards other unknown mail from the same address is linked to the result.
                    if (entityLoadType == EntityType.LoadFromDB && entity == null && parent != null)
                    {
                        if (!this.PopulateContact(parent, item, out IEntityItem contactItem, out string replyTo))
                            return;

                        // replyTo is null for outgoing mail whose To list is empty, and then no
                        // further e-mails are searched.
                        if (replyTo != null)
                            this.AssignKnownEmails(contactItem, replyTo);
                    }
                    else if (entityLoadType == EntityType.LoadFromDB && entity != null)
                    {
                        // Existing entity: this e-mail is linked first, with the duplicate message
                        // and the multi-association question; only after that is the address
                        // recorded on the entity.
                        if (!this.AssociateEntity(entity, parent, item, true))
                            return;

                        if (!this.EnsureEmailAddress(entity, item, out string account))
                            return;

                        // An entity item is fetched for entity.Entity and used as the target for
                        // the other unknown e-mails from the same address.
                        IEntityItem contactItem = CommonDB.GetEntityItem(entity.Entity);
                        this.AssignKnownEmails(contactItem, account);
                    }
                    else if (entityLoadType == EntityType.LoadFromDB_NoGroup && entity == null && parent != null)
                    {
                        if (!this.PopulateContact(parent, item, out IEntityItem contactItem, out string replyTo))
                            return;

                        if (replyTo != null)
                            this.AssignKnownEmails(contactItem, replyTo);
                    }
                    else if (entityLoadType == EntityType.LoadFromDB_NoGroup && entity != null)
                    {
                        // Without grouping, an existing entity is passed to the form as its
                        // starting item instead of being linked directly; if the form reports
                        // neither a contact nor a company, that entity becomes the target.
                        if (!this.PopulateContact(entity, item, out IEntityItem contactItem, out string replyTo))
                            return;

                        if (replyTo != null)
                            this.AssignKnownEmails(contactItem, replyTo);
                    }
                    else if (entityLoadType == EntityType.LoadFromContactDB && parentLoadType == EntityType.LoadFromContactDB)
                    {
                        // Switched before the form opens so that _RunAfter selects the resulting
                        // contact with LoadFromDB_NoGroup, whatever the parent load type was.
                        this.contactLoadType = EntityType.LoadFromDB_NoGroup;
                        if (!this.PopulateContact(parent, item, out IEntityItem contactItem, out string replyTo))
                            return;

                        this.contact = contactItem;
                        if (replyTo != null)
                            this.AssignKnownEmails(contactItem, replyTo);
                    }
                }
                else if (module == QueableFeature.IMessage)
                {
                    // For the IMessage module the e-mail is linked straight to the given entity,
                    // whatever the load type.
                    if (!this.AssociateEntity(entity, parent, item, true))
                        return;

                    if (!this.EnsureEmailAddress(entity, item, out string account))
                        return;

                    // Other e-mails are searched only when an address was found for this one.
                    if (account != null)
                    {
                        IEntityItem contactItem = CommonDB.GetEntityItem(entity.Entity);
                        this.AssignKnownEmails(contactItem, account);
                    }
                }
            }
            else
            {
                // Known e-mails are linked only when an entity is given; no address is recorded
                // and no other e-mails are searched.
                if (item.IsKnown && entity != null)
                    this.AssociateEntity(entity, parent, item, true);
            }
        }

        /// <summary>
        /// Performs the association of the entity with the correspondent parent.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="item">The email.</param>
        /// <param name="showWarning">false to Not show Warning Box</param>
        private bool AssociateEntity(IEntityItem entity, IEntityItem parent, NewEmailEventArgs item, bool showWarning)
        {
            // After the user applied an answer to all remaining e-mails, an answer other than Yes
            // makes every later call return false at once, including calls from PopulateContact
            // and AssignKnownEmails.
            if (this.applyToAll && this.answer != DialogResult.Yes)
                return false;

            // Builds the relations to store: one per direction for the entity, and the same set
            // for a campaign parent. For example, a two-way e-mail under a campaign parent gives
            // four relations, inbound and outbound on each side.
            List<ItemRelation> itemRelationList = new List<ItemRelation>();
            // A null parent is allowed and gives only the entity's relations.
            if (parent != null && parent.EntityType == PELDEBEX.ServerCluster.Object.EntityType.Campaign)
            {
                if (item.ItemDirection == ItemDirection.Both)
                {
                    itemRelationList.Add(new ItemRelation (
                            parent.EntityType,
                            parent.Id,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.Email.Id,
                            ItemDirection.Inbound));

                    itemRelationList.Add(new ItemRelation (
                            parent.EntityType,
                            parent.Id,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.Email.Id,
                            ItemDirection.Outbound));

                    itemRelationList.Add(new ItemRelation (
                            entity.EntityType,
                            entity.Id,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.Email.Id,
                            ItemDirection.Inbound));

                    itemRelationList.Add(new ItemRelation (
                            entity.EntityType,
                            entity.Id,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.Email.Id,
                            ItemDirection.Outbound));
                }
                else
                {
                    itemRelationList.Add(new ItemRelation (
                            parent.EntityType,
                            parent.Id,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.Email.Id,
                            item.ItemDirection));

                    itemRelationList.Add(new ItemRelation (
                            entity.EntityType,
                            entity.Id,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.Email.Id,
                            item.ItemDirection));
                }
            }
            else
            {
                if (item.ItemDirection == ItemDirection.Both)
                {
                    itemRelationList.Add(new ItemRelation (
                            entity.EntityType,
                            entity.Id,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.Email.Id,
                            ItemDirection.Inbound));

                    itemRelationList.Add(new ItemRelation (
                            entity.EntityType,
                            entity.Id,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.Email.Id,
                            ItemDirection.Outbound));
                }
                else
                {
                    itemRelationList.Add(new ItemRelation (
                            entity.EntityType,
                            entity.Id,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.Email.Id,
                            item.ItemDirection));
                }
            }

            // Campaign relations are always stored as inbound, so for a two-way e-mail the
            // campaign's two entries become identical; the insert loop checks Contains before each
            // one.
            foreach (ItemRelation relation in itemRelationList)
            {
                if (relation.LeftType == PELDEBEX.ServerCluster.Object.EntityType.Campaign)
                    relation.Direction = ItemDirection.Inbound;
            }

            // The warning path serves the e-mails the user asked for; PopulateContact and
            // AssignKnownEmails pass false and skip both the duplicate message and the question.
            if (showWarning)
            {
                // Stays true only if every relation is already stored; a single missing relation
                // is enough to continue.
                bool allStored = true;
                try
                {
                    m_logger.LogDebug("the method contains of ItemRelationDB goes here");
                    foreach (ItemRelation relation in itemRelationList)
                    {
                        if (!ServerProvider.Server.ItemRelationDB.Contains(relation.LeftType, relation.LeftId, relation.RightType, relation.RightId, relation.Direction))
                        {
                            allStored = false;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A lookup failure shows a general error and leaves the e-mail unlinked and
                    // out of returnList.
                    m_logger.LogError(ex, "The sentence of try has a error.");
                    PELDEBEXMessageBox.Show(LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.InternalErrorOccurred), LanguageService.GetString(LanguageService.EmailAction.MessageBoxTitle.Associate), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                // All relations already exist: the user is told, and the e-mail is neither changed
                // nor added to returnList.
                if (allStored)
                {
                    PELDEBEXMessageBox.Show(LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.EmailHasBeenAlreadyAssociated, LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.AssociationEntity).ToLower(), item.Email.Subject, PELDEBEX.Library.ClientLibrary.Entity.GetEntityName(entity.EntityType, true, false), entity.Name), LanguageService.GetString(LanguageService.EmailAction.MessageBoxTitle.Associate), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                // The question is asked only while more requested e-mails remain and no "apply to
                // all" answer has been given. Its answer, together with applyToAll, governs the
                // later e-mails through the check at the top.
                if (!this.applyToAll && this.counter > 0)
                {
                    // The count passed to the dialog is counter - 1, the e-mails after this one:
                    // with 4 e-mails and the second in progress, counter is 3 and the dialog
                    // reports 2.
                    this.answer = FrmMessageBox.Show(LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.QuestionEmailAlreadyAssociated, LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.AssociationEntity).ToLower(), item.Email.Subject, PELDEBEX.Library.ClientLibrary.Entity.GetEntityName(entity.EntityType, true, false).ToLower(), entity.Name), LanguageService.GetString(LanguageService.EmailAction.MessageBoxTitle.AssociateMultiAssociation), MessageBoxButtons.YesNo, MessageBoxIcon.Question, counter - 1, ref this.applyToAll);
                    if (this.answer != DialogResult.Yes)
                        return false;
                }
            }

            // Each relation is checked again right before insertion, so an e-mail that is already
            // partly linked only gets its missing relations.
            try
            {
                m_logger.LogDebug("the method InsertList of ItemRelationDB goes here");
                foreach (ItemRelation relation in itemRelationList)
                {
                    if (!ServerProvider.Server.ItemRelationDB.Contains(relation.LeftType, relation.LeftId, relation.RightType, relation.RightId, relation.Direction))
                        ServerProvider.Server.ItemRelationDB.Insert(relation);
                }

                m_logger.LogDebug("the method InsertList of ItemRelationDB has finished");
            }
            catch (Exception ex)
            {
                // A failure part way can leave some relations stored and others not; the e-mail is
                // then neither marked known nor returned.
                m_logger.LogError(ex, "The sentence of try has a error.");
                PELDEBEXMessageBox.Show(LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.InternalErrorOccurred), LanguageService.GetString(LanguageService.EmailAction.MessageBoxTitle.Associate), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // Only on the first link: the user's new-item entries for the e-mail's directions are
            // updated as known, keeping the read state, and the flag is then set so later calls
            // skip this step.
            if (!item.IsKnown)
            {
                m_logger.LogDebug("Updating item_new ...");
                // A two-way e-mail updates both the inbound and the outbound entry; a one-way
                // e-mail updates only its own direction.
                if (item.ItemDirection == ItemDirection.Both || item.ItemDirection == ItemDirection.Inbound)
                {
                    ItemNew itemNewInbound = new ItemNew
                        (
                            Global.Global.LoginUserId,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.ItemId,
                            ItemDirection.Inbound,
                            true,
                            item.IsRead
                        );
                    ServerProvider.Server.ItemNewDB.Update(itemNewInbound);
                }

                if (item.ItemDirection == ItemDirection.Both || item.ItemDirection == ItemDirection.Outbound)
                {
                    ItemNew itemNewOutbound = new ItemNew
                        (
                            Global.Global.LoginUserId,
                            PELDEBEX.ServerCluster.Object.ItemType.Email,
                            item.ItemId,
                            ItemDirection.Outbound,
                            true,
                            item.IsRead
                        );
                    ServerProvider.Server.ItemNewDB.Update(itemNewOutbound);
                }

                // Set on the event argument object itself, which is also what returnList holds and
                // what _Run raises.
                item.IsKnown = true;
                m_logger.LogDebug("Updating item_new has finished");
            }

            // Reached only after all relations were stored.
            this.returnList.Add(item);
            return true;
        }

        /// <summary>
        /// Sees whether the sender e-mail address exist in the database.
        /// Adds it to the e-mail addresses of the entity if it doesn't exist.
        /// </summary>
        private bool EnsureEmailAddress(IEntityItem myItem, NewEmailEventArgs item, out string account)
        {
            // Returns true when some entity already has the address or it was added to this one.
            // It returns false for an empty recipient list or a read or insert error, and
            // AssociateEmail then stops for this e-mail, though its relations already exist.
            account = null;

            // Incoming or two-way mail uses the sender. Outgoing mail uses the first non-empty entry
            // of To, split on ';', ',' or space; an empty To gives no address.
            if (item.ItemDirection == ItemDirection.Both || item.ItemDirection == ItemDirection.Inbound)
                account = item.Email.From;

            else
            {
                string[] to = item.Email.To.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (to.Length != 0)
                    account = to[0];
                else
                    return false;
            }
                
            // Any entity holding the address counts, not only myItem, and in that case nothing is
            // added.
            if (CommonDB.GetEntityFromEmailAddress(Global.Global.LoginUserId, account) != null)
                return true;
            

            IList<PELDEBEX.ServerCluster.Property.EmailAddress> emailAddresses;

            try
            {
                // Read only to decide whether the new address becomes the default.
                emailAddresses = PELDEBEX.Client.Access.Cache.Shared.EmailAddressDB.ReadAll(myItem.Entity);
            }
            catch (Exception ex)
            {
                this.m_logger.LogError(ex, "Exception in EnsureEmailAddress");
                
                PELDEBEXMessageBox.Show(LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.ReadingFormInformationErrorOccurred, LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.Contact).ToLower()), LanguageService.GetString(PELDEBEX.Client.Language.LanguageService.EmailAction.MessageBoxTitle.IncompleteInformation), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // Stored lower-cased, and marked default only when the entity has no addresses yet: a
            // contact with none gets it as default, while one with two gets it as non-default.
            PELDEBEX.ServerCluster.Property.EmailAddress editEmailAddress = new PELDEBEX.ServerCluster.Property.EmailAddress
                {
                    Email = account.ToLower(),
                    IsDefault = emailAddresses.Count == 0
                };

            try
            {
                PELDEBEX.Client.Access.Cache.Shared.EmailAddressDB.Insert(myItem.Entity, editEmailAddress);
            }
            catch (Exception ex)
            {
                this.m_logger.LogError(ex, "Exception in EnsureEmailAddress");
                PELDEBEXMessageBox.Show(LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.SavingFormInformationErrorOccurred, LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.Contact).ToLower()), LanguageService.GetString(LanguageService.EmailAction.MessageBoxTitle.IncompleteInformation), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method extracts name information from the given email.
        /// It's used to retrieve first name, last name and company name of a new contact or lead from e-mail.
        /// </summary>
        /// <param name="item">EmailAction of the current email.</param>
        /// <param name="firstName">Extraxted first name of the contact.</param>
        /// <param name="lastName">Extracted last name of the contact.</param>
        /// <param name="company">Extracted company name of the contact</param>
        private static void ExtractNames(NewEmailEventArgs item, out string firstName, out string lastName, out string company)
        {
            // Each output stays null unless the address or the name yields that part.
            firstName = null;
            lastName = null;
            company = null;

            // The address comes from the same source as in PopulateContact, so the company and the
            // prefilled address agree.
            string account = null;
            if (item.ItemDirection == ItemDirection.Both || item.ItemDirection == ItemDirection.Inbound)
                account = item.Email.From;

            else
            {
                string[] to = item.Email.To.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (to.Length != 0)
                    account = to[0];
            }
            
            if (!string.IsNullOrEmpty(account) && account.IndexOf('@') != -1)
            {
                account = account.Substring(account.IndexOf('@') + 1);
                if (account.IndexOf('.') != -1)
                    company = PELDEBEX.Utils.Common.Format.CapFirstLetter(account.Substring(0, account.IndexOf('.')));
            }

            // The name is the display name when present, otherwise the address; for outgoing mail
            // it is the first To entry.
            string name = null;
            if (item.ItemDirection == ItemDirection.Both || item.ItemDirection == ItemDirection.Inbound)
            {
                if (item.Email.FromName != null)
                    name = item.Email.FromName;
                else if (item.Email.From != null)
                    name = item.Email.From;
            }
            else
            {
                if (item.Email.ToName != null)
                    name = item.Email.ToName;
                else
                {
                    string[] to = item.Email.To.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (to.Length != 0)
                        name = to[0];
                }
            }

            if (!string.IsNullOrEmpty(name))
            {
                if (name.IndexOf('@') != -1)
                    name = name.Substring(0, name.IndexOf('@')).Trim();

                // Separators are tried in the order comma, dot, underscore, space, and only the
                // first one found is used; a name with none becomes the first name as a whole. A
                // comma means "Last, First", so "Smith, John" gives last name Smith and first name
                // John.
                if (name.IndexOf(',') != -1)
                {
                    string[] splitIt = name.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitIt.Length > 1)
                    {
                        lastName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                        firstName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[1]);
                        return;
                    }
                    // With one part left, its position against the comma decides: "Smith," gives
                    // last name Smith, while ",John" gives first name John.
                    if (splitIt.Length == 1)
                    {
                        if (name.IndexOf(splitIt[0], StringComparison.Ordinal) < name.IndexOf(','))
                        {
                            lastName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                            return;
                        }
                        firstName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                        return;
                    }
                }
                else if (name.IndexOf('.') != -1)
                {
                    // Dot, underscore and space mean "First Last", and only the first two parts
                    // are used: "john.smith" gives first name john and last name smith, both
                    // formatted.
                    string[] splitIt = name.Split(new[] { '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitIt.Length > 1)
                    {
                        firstName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                        lastName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[1]);
                        return;
                    }
                    if (splitIt.Length == 1)
                    {
                        // One part before the dot is a first name ("john." gives john); one part
                        // after it is a last name (".smith" gives smith).
                        if (name.IndexOf(splitIt[0], StringComparison.Ordinal) < name.IndexOf('.'))
                        {
                            firstName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                            return;
                        }
                        lastName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                        return;
                    }
                }
                else if (name.IndexOf('_') != -1)
                {
                    // Same rule as the dot case with underscores: "jane_doe" gives first name jane
                    // and last name doe.
                    string[] splitIt = name.Split(new[] { '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitIt.Length > 1)
                    {
                        firstName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                        lastName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[1]);
                        return;
                    }
                    if (splitIt.Length == 1)
                    {
                        if (name.IndexOf(splitIt[0], StringComparison.Ordinal) < name.IndexOf('_'))
                        {
                            firstName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                            return;
                        }
                        lastName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                        return;
                    }
                }
                else if (name.IndexOf(' ') != -1)
                {
                    // Reached only when no comma, dot or underscore is present; "jane doe" gives
                    // first name jane and last name doe.
                    string[] splitIt = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitIt.Length > 1)
                    {
                        firstName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                        lastName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[1]);
                        return;
                    }
                    if (splitIt.Length == 1)
                    {
                        if (name.IndexOf(splitIt[0], StringComparison.Ordinal) < name.IndexOf(' '))
                        {
                            firstName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                            return;
                        }
                        lastName = PELDEBEX.Utils.Common.Format.CapFirstLetter(splitIt[0]);
                        return;
                    }
                }
                else
                    firstName = PELDEBEX.Utils.Common.Format.CapFirstLetter(name);
            }
        }

        /// <summary>
        /// Show the populate of Contact or Lead Form used to get the correspondent contact or lead from the sender email.
        /// </summary>
        /// <param name="myItem">EntityItem to populate. Normaly NULL.</param>
        /// <param name="item">EmailAction used to populate from.</param>
        /// <param name="contactItem">Retrieved contact or lead from the populate.</param>
        /// <param name="replyTo">The sender address, or the first recipient address of an outgoing email.</param>
        private bool PopulateContact(IEntityItem myItem, NewEmailEventArgs item, out IEntityItem contactItem, out string replyTo)
        {
            // Returns false only when the form is not closed with OK; otherwise it links the
            // e-mail to the result and returns true.
            contactItem = null;
            replyTo = null;

            if (item.ItemDirection == ItemDirection.Both || item.ItemDirection == ItemDirection.Inbound)
                replyTo = item.Email.From;

            else
            {
                string[] to = item.Email.To.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (to.Length != 0)
                    replyTo = to[0];
            }

            // Names from the e-mail prefill the form, but a company passed as myItem replaces the
            // extracted company with its own name.
            ExtractNames(item, out string firstName, out string lastName, out string company);
            if (myItem != null)
            {
                if (myItem.EntityType == ServerCluster.Object.EntityType.Company)
                    company = myItem.Name;
            }

            // The form reports its result through these global ids, so they are cleared first so
            // that an earlier form's result is not read.
            Global.Global.PopulatedContactId = Guid.Empty;
            Global.Global.PopulatedCompanyId = Guid.Empty;

            // The prefill always targets the contact type; the module is created from the lead
            // entry, and the arguments reach it through PerformAction with Custom13210 before its
            // UI is shown.
            PopulateFormArgs e = new PopulateFormArgs(firstName, lastName, replyTo, company, ServerCluster.Object.EntityType.Contact, Global.Global.LoginUserId, UserDB.CurrentUser());
            IModule module = ModuleInfoCollection.InstanceOf()[QueableFeature.Lead].CreateModule(false);
            module.PerformAction(DefaultAction.Custom13210, this, e);

            // ShowUI runs through FrmMain.Invoke, which executes it on the thread owning the main
            // form and waits for the dialog result.
            if ((DialogResult)Global.Global.FrmMain.Invoke(new Func<bool, System.Windows.Forms.Control, bool, DialogResult>(module.ShowUI), new object[] { true, null, true }) != DialogResult.OK)
            {
                m_logger.LogDebug( "(DialogResult)Global.Global.FrmMain.Invoke(new Func<bool, System.Windows.Forms.Control, bool, DialogResult>(module.ShowUI), new object[] { true, null, false }) != DialogResult.OK");
                return false;
            }

            // The target is the reported contact, or the reported company when the contact lookup
            // gives null, or else the item that was passed in.
            IEntityItem updatedContact = ContactDB.ContactFromContactId(Global.Global.PopulatedContactId);
            IEntityItem updatedCompany = CompanyDB.CompanyFromCompanyId(Global.Global.PopulatedCompanyId);
            contactItem = updatedContact ?? updatedCompany ?? myItem;

            // Linked without the message or the question, but still blocked by an answer other
            // than Yes applied to all; the result is ignored, so this method returns true even
            // then.
            AssociateEntity(contactItem, null, item, showWarning: false);
            // Copied before the globals are reset so callers can still read the form's result
            // through the properties.
            this.PopulatedContactId = Global.Global.PopulatedContactId;
            this.PopulatedAction = Global.Global.PopulatedAction;
            Global.Global.PopulatedContactId = Guid.Empty;
            Global.Global.PopulatedCompanyId = Guid.Empty;
            Global.Global.PopulatedAction = ActionType.None;

            m_logger.LogDebug("AssociateEntity(contactItem, null, item, false); - finished successfully executed with variable contactItem = {contactItem}", contactItem?.Name);
            return true;
        }

        /// <summary>
        /// Tries to looking for an account in contact/lead arround email base on replyTo.
        /// If it exists, try to associate all the emails that it sent or received (in the database) form or to that account in the entity item.
        /// </summary>
        private void AssignKnownEmails(IEntityItem entity, string replyTo)
        {
            // Links the user's still unknown e-mails with this address to the entity, reporting
            // progress for each. It returns after a message on a read error, on cancellation, or
            // at the first failed link, keeping the links already made.
            IList<EmailUser> knownEmail;

            try
            {
                m_logger.LogDebug("In method assignKnownEmails(IEntityItem entity, string replyTo)");
                knownEmail = ServerProvider.Server.EmailDB.ReadAllUnknownByEmailAddress(Global.Global.LoginUserId, replyTo);
                m_logger.LogDebug("out method assignKnownEmails(IEntityItem entity, string replyTo)");
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "ReadAllUnknownByEmailAddress has failed");
                PELDEBEXMessageBox.Show(LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.ReadingFormInformationErrorOccurred, LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.Email).ToLower()), LanguageService.GetString(LanguageService.EmailAction.MessageBoxTitle.IncompleteInformation), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Progress starts at 0 of the total; each step then reports a zero-based index and
            // builds its text from the one-based position, so the third of five e-mails passes
            // index 2 with count 5 and a text built from 3 and 5.
            this.OnWorkerProgress(0, knownEmail.Count, null);
            for (int i = 0; i < knownEmail.Count; i++)
            {
                // Built from the stored record with its own direction and its own known and read
                // flags, so AssociateEntity updates new-item entries only for e-mails still
                // unknown.
                NewEmailEventArgs ee = new NewEmailEventArgs(knownEmail[i].ItemNewDirection, knownEmail[i].ItemNewIsKnown, new PELDEBEX.ServerCluster.Email.Email(knownEmail[i]), knownEmail[i].ItemNewIsRead, knownEmail[i].ItemNewTimestamp);

                // Checked before each e-mail; after this return, _Run sees the same flag and stops
                // the batch.
                if (IfCancel)
                {
                    PELDEBEXMessageBox.Show(LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.ActionCancelledByUser), LanguageService.GetString(PELDEBEX.Client.Language.LanguageService.EmailAction.MessageBoxTitle.Execution), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                OnWorkerProgress(i, knownEmail.Count, LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.AssociationWorkerCurrentItem, LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.Email).ToLower(), ee.Email.Subject, i + 1, knownEmail.Count));
                // A false result also comes from an answer other than Yes applied to all, which
                // shows this linking error and ends the loop.
                if (!this.AssociateEntity(entity, null, ee, false))
                {
                    PELDEBEXMessageBox.Show(LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.LinkingEntityErrorOccurred, LanguageService.GetString(LanguageService.EmailAction.MessageBoxText.Email).ToLower()), LanguageService.GetString(LanguageService.EmailAction.MessageBoxTitle.IncompleteInformation), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
            }
        }

        /// <summary>
        /// When the contact-database branch produced a contact, asks the contact module through
        /// Custom13211 to select it with the stored load type; the list itself is returned
        /// unchanged.
        /// </summary>
        protected override IList<NewEmailEventArgs> _RunAfter(IList<NewEmailEventArgs> param)
        {
            if (this.contact != null)
            {
                SelectItemsArgs e = new SelectItemsArgs(this.contact.EntityType, new IEntityItem[] { this.contact })
                {
                    LoadType = this.contactLoadType
                };
                ModuleInfoCollection.InstanceOf()[QueableFeature.Contact].PrimaryModule.PerformAction(DefaultAction.Custom13211, this, e);
            }
            return param;
        }


        #endregion
    }
}
