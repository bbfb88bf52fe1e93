using System.ComponentModel;
using System.Windows.Forms;

namespace ConDataGrid
{
    /// <summary>A click on a column header asks to sort by that column in that order.</summary>
    public class UserSortingOnColumnEventArgs : HandledEventArgs
    {
        public UserSortingOnColumnEventArgs(int indexOfColumnSorted, SortOrder sortOrder)
        {
            IndexOfColumnSorted = indexOfColumnSorted;
            SortOrder = sortOrder;
        }

        public int IndexOfColumnSorted { get; }
        public SortOrder SortOrder { get; }
    }
}
