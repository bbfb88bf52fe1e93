/*
 * Holds the numeric ids for commands, controls, window messages, dialogs and strings, and the text
 * templates that use them. Menu lines are "text|id": an unindented line without id opens a popup,
 * and two leading spaces mark its items. Toolbar buttons are "text|id" pairs that the rows frame
 * splits on '|', creating one button per entry with that id. Dialog lines are "kind|id|text". The
 * ids inside the templates are written as decimal numbers, so they must stay equal to the
 * constants: 26042 is ID_AUTO_VIEW, and the menu's 57635 is 0xE123, ID_EDIT_CUT.
 */
using System.Collections.Generic;

// Command and control ids, and the menu, toolbar and dialog templates that the stand-ins load.
internal partial class Module1
{
    // Rows view commands
    internal const uint ID_COLUMNS_FREEZE = 26000, ID_COLUMNS_UNFREEZE = 26001, ID_COLUMNS_HIDE = 26002,
        ID_COLUMNS_SHOW_HIDDEN = 26003, ID_ALIGN_LEFT = 26004, ID_ALIGN_RIGHT = 26005, ID_ALIGN_CENTER = 26006,
        ID_ALIGN_DEFAULT = 26007, ID_ADD_ROW = 26008, ID_GOTO_NEW_ROW = 26009, ID_EDIT_EDIT = 26010,
        ID_SELECT_COLUMN = 26011, ID_LINK = 26012, ID_LABEL = 26013, ID_LINK_AND_LABEL = 26014,
        ID_REPEAT_COLLAPSE = 26015, ID_SHOW_ACTIVE_COLUMNS = 26016, ID_SHOW_EMPTY_COLUMNS = 26017,
        ID_SET_LAYOUT = 26018, ID_ESCAPE = 26019, ID_SORT = 26020;
    /// <summary>
    /// These ids lie outside the 26000 to 26020 run. WM_SORT_COLUMN is 1025, WM_USER (0x400) plus
    /// one; the view's map sends it to CConRowsView_OnSortColumn, with the order in wParam and the
    /// column in lParam.
    /// </summary>
    internal const uint ID_PREV_ROW = 26073, ID_NEXT_ROW = 26074, ID_COLLAPSE_EMPTY = 26078, ID_COLLAPSE_ALL = 26079,
        ID_COLLAPSE_ALL_REVERSE = 26080, ID_GRID_ACTION = 26112, ID_CANCEL_EDIT = 19104, WM_SORT_COLUMN = 1025;
    /// <summary>
    /// These are the standard MFC ids for the edit and print-preview commands, so the view's map
    /// handles the framework's own Edit entries. In decimal, 0xE122 is 57634, the Copy item's id in
    /// the options menu template.
    /// </summary>
    internal const uint ID_EDIT_CLEAR = 0xE120, ID_EDIT_COPY = 0xE122, ID_EDIT_CUT = 0xE123, ID_EDIT_PASTE = 0xE125,
        ID_EDIT_SELECT_ALL = 0xE12A, ID_FILE_PRINT_PREVIEW = 0xE109, IDR_PREVIEW = 30723;

    // Frame commands and controls
    internal const uint ID_TOGGLE_LINK_OPTION = 26030, ID_TOGGLE_LABEL_OPTION = 26031, IDC_LINK_COMBO = 26036,
        IDC_LABEL_COMBO = 26037, ID_SYNCHRONIZE = 26040, ID_RELOAD = 26041, ID_AUTO_VIEW = 26042,
        ID_AUTO_SELECT = 26043, ID_EMPTY = 26044, IDC_TOOLBAR = 26045, IDC_ROWS_FRAME = 26046, WM_KICKIDLE = 0x036A;

    // Data view (bar) commands
    internal const uint ID_BROWSE = 26050, ID_OPTIONS = 26051, IDR_OPTIONS_MENU = 26060, IDC_DATA_VIEW = 26061,
        WM_DOCK_STATE_CHANGED = 1041;

    // Dialogs and strings
    internal const uint IDD_COLUMN_SORT = 26176, IDD_PROGRESS = 26070, WM_UI_INIT = 26071,
        WM_DATA_EXCHANGE = 26072, IDS_NO_PREVIEW = 61705;

    /// <summary>Menu templates: "text|id" lines, a popup's items indented by two spaces under a line without id.</summary>
    internal static readonly Dictionary<uint, string[]> MenuTemplates = new Dictionary<uint, string[]>
    {
        [IDR_OPTIONS_MENU] = new[]
        {
            "Options",
            "  Auto View|26042",
            "  Auto Select|26043",
            "  Link Option|26030",
            "  Label Option|26031",
            "  Add Row|26008",
            "  Go To New Row|26009",
            "  Cut|57635",
            "  Copy|57634",
            "  Paste|57637",
            "  Synchronize|26040",
            "  Reload|26041",
        },
    };

    /// <summary>The rows frame's toolbar buttons: "text|id".</summary>
    internal static readonly string[] ToolBarButtons =
    {
        "Link|26012", "Label|26013", "Link and Label|26014", "Link Option|26030", "Label Option|26031",
        "Auto View|26042", "Auto Select|26043", "Synchronize|26040", "Reload|26041",
    };

    /// <summary>Dialog templates: "kind|id|text" lines.</summary>
    internal static readonly Dictionary<uint, string[]> DialogTemplates = new Dictionary<uint, string[]>
    {
        [IDD_PROGRESS] = new[] { "progress|44027|", "button|2|Cancel" },
        [IDD_COLUMN_SORT] = new[]
        {
            "radio|26192|Column name", "combo|26177|", "radio|26178|Ascending", "radio|26179|Descending",
            "radio|26193|Column number", "combo|26180|", "radio|26181|Ascending", "radio|26182|Descending",
            "radio|26194|Column date", "combo|26183|", "radio|26184|Ascending", "radio|26185|Descending",
            "radio|26195|Column time", "combo|26186|", "radio|26187|Ascending", "radio|26188|Descending",
            "radio|26196|Storage type", "combo|26189|", "radio|26190|Ascending", "radio|26191|Descending",
            "button|1|OK", "button|2|Cancel",
        },
    };

    /// <summary>String table.</summary>
    internal static readonly Dictionary<uint, string> Strings = new Dictionary<uint, string>
    {
        [IDS_NO_PREVIEW] = "The print preview could not be started.",
    };
}
