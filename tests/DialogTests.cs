/*
 * Drives the sort dialog through TestHost: SortDialog feeds a script of host commands to
 * Module1.s_input for the modal loop and captures what the run prints. The tests then check the
 * dumped control states and the order of the grid's first column. A third test fills a colour
 * combo whose owner object gets its window handle through CreateWnd.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static TestHost;

public unsafe class DialogTests
{
    /// <summary>Opens the sort dialog on the view with these host commands for the modal loop; returns what it printed.</summary>
    private static string SortDialog(string commands)
    {
        // Each line is one host command read by the dialog's modal loop, and the script must end
        // with ok or cancel.
        Module1.s_input = new StringReader(commands);
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Cmd(Module1.ID_SORT);
        }
        finally
        {
            // Restoring in finally puts the console back even when the dialog throws, so later
            // tests print normally.
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>
    /// The first cell of the first four rows, the record keys in display order.
    /// </summary>
    private static string[] Keys => Enumerable.Range(0, 4).Select(i => (string)Grid.Rows[i].Cells[0].Value).ToArray();

    [Fact]
    public void TheSortDialogShowsTheSortAndOkSortsAsChosen() => Run(() =>
    {
        Open();
        Module1.CConRowsView_OnSortColumn(RowsView, 1, 2);
        string output = SortDialog("cmd 26179 dlg\ncmd 26193 dlg\ndump\nok\n");
        string[] lines = output.Split('\n');
        // Each assertion matches one line of the dump by the control's kind and id.
        Assert.Contains(lines, l => l.Contains(" combo id=26177 ") && l.Contains("sel=2") && !l.Contains("disabled"));
        Assert.Contains(lines, l => l.Contains(" radio id=26193 ") && l.Contains("checked"));
        Assert.Contains(lines, l => l.Contains(" combo id=26180 ") && !l.Contains("disabled"));
        Assert.Contains(lines, l => l.Contains(" combo id=26183 ") && l.Contains("disabled"));
        // Ok applies the chosen sort, so the key order must change.
        Assert.Equal(new[] { "P2", "P4", "P1", "P3" }, Keys);
        Assert.Equal(CSortInfo.SORTORDER.Ascending, Module1.CSortInfoArray_GetAt(&RowsView->m_sortInfo, 0)->m_order);
    });

    [Fact]
    public void CancelLeavesTheRecordsAndResetClearsEveryGroup() => Run(() =>
    {
        Open();
        Module1.CConRowsView_OnSortColumn(RowsView, 1, 0);
        string output = SortDialog("cmd 26179 dlg\ncall ResetForReuse\ncall ResetForReuse\ndump\ncancel\n");
        Assert.DoesNotContain(output.Split('\n'), l => l.Contains(" radio id=2619") && l.Contains("checked"));
        Assert.Contains(output.Split('\n'), l => l.Contains(" combo id=26177 ") && l.Contains("disabled"));
        // Cancel keeps the order that OnSortColumn set before the dialog opened.
        Assert.Equal(new[] { "P4", "P3", "P2", "P1" }, Keys);
    });

    [Fact]
    public void PopulateColorComboFillsTheHostsColours() => Run(() =>
    {
        var combo = (CComboColor*)Module1.@new((uint)sizeof(CComboColor));
        // The owner pointer makes CreateWnd write the handle into the combo object, where
        // PopulateColorCombo finds its window.
        int hwnd = Module1.CreateWnd(combo, 0, 1, "combo", "", 0);
        Module1.PopulateColorCombo(combo);
        Assert.Equal(Module1.HostColors, Module1.FindWnd(hwnd).items);
    });
}
