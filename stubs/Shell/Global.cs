// Stand-in for the client shell's global state (Client.Global), its feature names
// (Client.MetaData.Item) and its icon list (Client.Icon, blank images here).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PELDEBEX.Client.Global
{
    using PELDEBEX.Client.Framework.Default.Types;

    /// <summary>
    /// State the shell shares with its modules. The host sets LoginUserId and FrmMain; the
    /// contact/lead form reports the record it created through the Populated* values.
    /// </summary>
    public static class Global
    {
        public static Guid LoginUserId { get; set; }

        /// <summary>The shell's main window; workers use it to reach the UI thread.</summary>
        public static Form FrmMain { get; set; }

        public static Guid PopulatedContactId { get; set; }

        public static Guid PopulatedCompanyId { get; set; }

        public static ActionType PopulatedAction { get; set; }
    }
}

namespace PELDEBEX.Client.MetaData.Item
{
    /// <summary>
    /// Names of the client's features: module names and the names of the events they raise.
    /// </summary>
    public static class QueableFeature
    {
        public const string Email = "Email";
        public const string Contact = "Contact";
        public const string Lead = "Lead";
        public const string IMessage = "IMessage";
    }
}

namespace PELDEBEX.Client.Icon
{
    /// <summary>
    /// The shell's shared 16x16 icons. The art is not available, so every image is blank; the
    /// indexes are those the modules use.
    /// </summary>
    public static class ControlIconList
    {
        public const int Company = 0;
        public const int Contact = 1;
        public const int User = 2;
        public const int Save = 3;
        public const int Category = 4;
        public const int BulkEmail = 5;

        private static readonly Lazy<ImageList> List = new Lazy<ImageList>(CreateList);

        public static ImageList ImageList => List.Value;

        private static ImageList CreateList()
        {
            ImageList list = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
            for (int i = 0; i <= BulkEmail; i++)
                list.Images.Add(new Bitmap(16, 16));
            return list;
        }
    }
}
