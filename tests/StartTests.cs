/*
 * Opens the PARTS table and checks the ready view, headers taken from the CSV's first line, and
 * four records plus the new row.
 */
using Xunit;

public unsafe class StartTests
{
    [Fact]
    public void OpenShowsTheTableInTheGrid() => TestHost.Run(() =>
    {
        CConDataView* bar = TestHost.Open();
        Assert.True(Module1.CConDataView_IsReady(bar));
        Assert.Equal(new[] { "PartNo", "Name", "Qty", "Note" }, System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Windows.Forms.DataGridViewColumn>(TestHost.Grid.Columns), c => c.HeaderText)));
        Assert.Equal(5, TestHost.Grid.RowCount);
        Assert.True(TestHost.Grid.Rows[4].IsNewRow);
        Assert.Equal("P3,Washer,40,", TestHost.Row(2));
        // The int at byte offset 32 of the view is looked up as a window titled PARTS.
        Assert.Equal("PARTS", Module1.FindWnd(*(int*)((byte*)bar + 32)).text);
        Assert.True(Module1.CConDataView_Requery(bar, false));
        Assert.Equal(5, TestHost.Grid.RowCount);
    });
}
