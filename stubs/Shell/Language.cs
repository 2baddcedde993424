// Stand-in for the client's language service and its string-key constants (Client.Language,
// PELDEBEX.Language) and for the entity-name helper of the client library. There are no
// translations: GetString returns the key, followed by any arguments, and every constant's value
// is its own dotted name.
using System.Linq;

namespace PELDEBEX.Client.Language
{
    /// <summary>
    /// Called when the user interface language changes.
    /// </summary>
    public delegate void LanguageChangedDlg(object sender, string language);

    /// <summary>
    /// Gives the text for a resource key. This stand-in has no texts: it returns the key itself,
    /// followed by the arguments separated by spaces ("KEY arg1 arg2").
    /// </summary>
    public static class LanguageService
    {
        public static event LanguageChangedDlg LanguageChanged;

        /// <summary>The current language name; "en" until SetLanguage is called.</summary>
        public static string CurrentLanguage { get; private set; } = "en";

        public static string GetString(string key, params object[] args)
        {
            if (args == null || args.Length == 0)
                return key;
            return key + " " + string.Join(" ", args.Select(a => a?.ToString() ?? string.Empty));
        }

        /// <summary>Sets the language and raises LanguageChanged.</summary>
        public static void SetLanguage(string language)
        {
            CurrentLanguage = language;
            LanguageChanged?.Invoke(null, language);
        }

        /// <summary>Keys of the e-mail action module's message boxes.</summary>
        public static class EmailAction
        {
            public static class MessageBoxText
            {
                public const string ActionCancelledByUser = "EmailAction.MessageBoxText.ActionCancelledByUser";
                public const string AssociationEntity = "EmailAction.MessageBoxText.AssociationEntity";
                public const string AssociationWorkerCurrentItem = "EmailAction.MessageBoxText.AssociationWorkerCurrentItem";
                public const string Contact = "EmailAction.MessageBoxText.Contact";
                public const string Email = "EmailAction.MessageBoxText.Email";
                public const string EmailHasBeenAlreadyAssociated = "EmailAction.MessageBoxText.EmailHasBeenAlreadyAssociated";
                public const string InternalErrorOccurred = "EmailAction.MessageBoxText.InternalErrorOccurred";
                public const string LinkingEntityErrorOccurred = "EmailAction.MessageBoxText.LinkingEntityErrorOccurred";
                public const string QuestionEmailAlreadyAssociated = "EmailAction.MessageBoxText.QuestionEmailAlreadyAssociated";
                public const string ReadingFormInformationErrorOccurred = "EmailAction.MessageBoxText.ReadingFormInformationErrorOccurred";
                public const string SavingFormInformationErrorOccurred = "EmailAction.MessageBoxText.SavingFormInformationErrorOccurred";
            }

            public static class MessageBoxTitle
            {
                public const string Associate = "EmailAction.MessageBoxTitle.Associate";
                public const string AssociateMultiAssociation = "EmailAction.MessageBoxTitle.AssociateMultiAssociation";
                public const string Execution = "EmailAction.MessageBoxTitle.Execution";
                public const string IncompleteInformation = "EmailAction.MessageBoxTitle.IncompleteInformation";
            }
        }
    }

    public static class LocalStrings
    {
        public const string stOpenBulkEmailQueue = "LocalStrings.stOpenBulkEmailQueue";
        public const string stRemovingItemsFromInbox = "LocalStrings.stRemovingItemsFromInbox";
    }

    public static class ResourceStringConstant
    {
        public const string ADD_RECIPIENTS = "ResourceStringConstant.ADD_RECIPIENTS";
        public const string AddRecipients = "ResourceStringConstant.AddRecipients";
        public const string CHECK_MAIL_DETAIL_IMFORMATION = "ResourceStringConstant.CHECK_MAIL_DETAIL_IMFORMATION";
        public const string CHECK_RECIPIENTS = "ResourceStringConstant.CHECK_RECIPIENTS";
        public const string CONFIRM_SEND_MAIL = "ResourceStringConstant.CONFIRM_SEND_MAIL";
        public const string Close = "ResourceStringConstant.Close";
        public const string Delete = "ResourceStringConstant.Delete";
        public const string EmailAddress = "ResourceStringConstant.EmailAddress";
        public const string FINAL_CONFIRM_BULK_MAIL = "ResourceStringConstant.FINAL_CONFIRM_BULK_MAIL";
        public const string Inquire = "ResourceStringConstant.Inquire";
        public const string MailContentInComplete = "ResourceStringConstant.MailContentInComplete";
        public const string Name = "ResourceStringConstant.Name";
        public const string PREVIOUS_PAGE = "ResourceStringConstant.PREVIOUS_PAGE";
        public const string SELECT_IDENTITY = "ResourceStringConstant.SELECT_IDENTITY";
    }

    public static class Caption
    {
        public static class Column
        {
            public const string BulkEmailAnalysis = "Caption.Column.BulkEmailAnalysis";
            public const string BulkEmailLabel = "Caption.Column.BulkEmailLabel";
            public const string Record = "Caption.Column.Record";
        }

        public static class TreeNode
        {
            public const string Analysis = "Caption.TreeNode.Analysis";
            public const string System = "Caption.TreeNode.System";
        }

        public static class Action
        {
            public const string TotalEmail = "Caption.Action.TotalEmail";
        }
    }

    public static class EntityName
    {
        public const string Category = "EntityName.Category";
    }
}

namespace PELDEBEX.Language
{
    public static class Mail
    {
        public static class Action
        {
            public const string BulkEmailAnalysis = "Mail.Action.BulkEmailAnalysis";
        }

        public static class Target
        {
            public const string NoReponse = "Mail.Target.NoReponse";
            public const string Opened = "Mail.Target.Opened";
            public const string Pending = "Mail.Target.Pending";
            public const string Replied = "Mail.Target.Replied";
            public const string TotalSent = "Mail.Target.TotalSent";
            public const string Undeliverable = "Mail.Target.Undeliverable";
        }
    }

    public static class Error
    {
        public const string AnotherClientFailure = "Error.AnotherClientFailure";
        public const string CSSFailure = "Error.CSSFailure";
    }

    public static class Info
    {
        public const string RecordExportFailure = "Info.RecordExportFailure";
    }

    public static class ActionPopup
    {
        public const string Export = "ActionPopup.Export";
    }
}

namespace PELDEBEX.Library.ClientLibrary
{
    using PELDEBEX.ServerCluster.Object;

    /// <summary>
    /// Entity helpers of the client library.
    /// </summary>
    public static class Entity
    {
        /// <summary>
        /// The resource key of an entity type's name: "EntityName.Contact", with ".Plural" when not
        /// singular and ".Short" for the short form. Pass it to LanguageService.GetString for text.
        /// </summary>
        public static string GetEntityName(EntityType entityType, bool singular, bool shortForm)
        {
            return "EntityName." + entityType + (singular ? string.Empty : ".Plural") + (shortForm ? ".Short" : string.Empty);
        }
    }
}
