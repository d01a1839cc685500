/*
 * Maps icon names to one-character string constants meant to be drawn with an icon font; a value
 * shows its icon only when the font in use has a glyph at that code point. The class is public and
 * every member is const, so other assemblies compile the values into their own code and must be
 * rebuilt to see a change. Several names share one value and render the same glyph.
 */
namespace Melreto.Studio.Iconography;

public static class MaterialSymbols
{
    /// <summary>
    /// Each value is a single escaped character, and editing it changes the glyph for every user of
    /// the name.
    /// </summary>
    public const string AccountCircle = "\uE4C4";
    /// <summary>
    /// Has the same value as Schema.
    /// </summary>
    public const string AccountTree = "\uE67C";
    public const string Add = "\uE3D4";
    public const string Android = "\uE008";
    public const string Api = "\uE946";
    public const string Archive = "\uE00C";
    public const string ArrowUpward = "\uE08E";
    public const string Article = "\uE0A8";
    public const string AutoAwesome = "\uE6A2";
    /// <summary>
    /// Has the same value as Delete, so these two names cannot both be case labels in one switch
    /// statement.
    /// </summary>
    public const string AutoDelete = "\uE4A6";
    public const string Badge = "\uE6F6";
    public const string CheckCircle = "\uE184";
    public const string ChevronLeft = "\uE138";
    /// <summary>
    /// Has the same value as KeyboardArrowRight.
    /// </summary>
    public const string ChevronRight = "\uE13A";
    public const string Close = "\uE4F6";
    public const string CloudDone = "\uE1B0";
    public const string CloudOff = "\uE1B6";
    public const string Code = "\uE1BC";
    public const string ContentCopy = "\uE1CA";
    public const string CreditCard = "\uE1D2";
    /// <summary>
    /// Has the same value as Memory.
    /// </summary>
    public const string Cpu = "\uE610";
    public const string DarkMode = "\uE330";
    public const string DataObject = "\uE860";
    public const string Database = "\uE1DE";
    public const string Delete = "\uE4A6";
    public const string DeleteSweep = "\uEC54";
    public const string Description = "\uE23A";
    public const string DesktopMac = "\uE32E";
    /// <summary>
    /// Has the same value as DesktopMac, so both names draw one glyph.
    /// </summary>
    public const string DesktopWindows = "\uE32E";
    public const string DeveloperBoard = "\uE9C2";
    public const string Devices = "\uEBA4";
    public const string Download = "\uE20A";
    public const string Draft = "\uE230";
    public const string EditNote = "\uE34C";
    public const string Error = "\uE4E2";
    public const string ExpandLess = "\uE13C";
    /// <summary>
    /// Has the same value as KeyboardArrowDown.
    /// </summary>
    public const string ExpandMore = "\uE136";
    public const string Feedback = "\uE16E";
    /// <summary>
    /// Has the same value as Save.
    /// </summary>
    public const string FileSave = "\uE248";
    public const string Filter = "\uE266";
    public const string Folder = "\uE24A";
    /// <summary>
    /// Has the same value as Folder.
    /// </summary>
    public const string FolderData = "\uE24A";
    public const string FolderManaged = "\uE256";
    /// <summary>
    /// Has the same value as FolderManaged.
    /// </summary>
    public const string FolderOpen = "\uE256";
    public const string FolderZip = "\uE958";
    /// <summary>
    /// Has the same value as Speed.
    /// </summary>
    public const string Gauge = "\uE628";
    public const string Handyman = "\uE5D4";
    public const string HelpOutline = "\uE3E8";
    public const string Home = "\uE2C2";
    public const string ImageSearch = "\uE2CA";
    public const string Info = "\uE2CE";
    public const string Insights = "\uE156";
    public const string Ios = "\uE516";
    public const string KeyboardArrowDown = "\uE136";
    public const string KeyboardArrowRight = "\uE13A";
    public const string KeyboardCommandKey = "\uE1C4";
    public const string Language = "\uE288";
    public const string LightMode = "\uE472";
    public const string Login = "\uE428";
    public const string ManageAccounts = "\uE4CC";
    public const string ManageSearch = "\uE30C";
    public const string Memory = "\uE610";
    public const string MoreVert = "\uE208";
    public const string NewReleases = "\uE60C";
    public const string NoteAlt = "\uE348";
    public const string OpenInNew = "\uE5DE";
    public const string Pages = "\uE710";
    public const string PersonAdd = "\uE4D0";
    public const string PushPin = "\uE3E2";
    public const string QrCode2 = "\uE3E6";
    /// <summary>
    /// Has the same value as QrCode2, so both names draw one glyph.
    /// </summary>
    public const string QrCode2Add = "\uE3E6";
    public const string Refresh = "\uE036";
    public const string Route = "\uE6EC";
    public const string Save = "\uE248";
    public const string Schema = "\uE67C";
    public const string Screenshot = "\uE10E";
    public const string Sdk = "\uE390";
    public const string SecurityUpdateWarning = "\uE412";
    public const string Settings = "\uE272";
    public const string Smartphone = "\uE1E0";
    public const string Speed = "\uE628";
    public const string SpaceDashboard = "\uE6D6";
    public const string TabletMac = "\uE1E6";
    public const string Target = "\uE47C";
    public const string Timeline = "\uE154";
    public const string UploadFile = "\uE61E";
    public const string Visibility = "\uE220";
    public const string VisibilityOff = "\uE224";
    public const string Warning = "\uE4E0";
    /// <summary>
    /// Has the same value as Warning.
    /// </summary>
    public const string WarningAmber = "\uE4E0";
    public const string WifiHigh = "\uE4EA";
    public const string Window = "\uE5DA";
}
