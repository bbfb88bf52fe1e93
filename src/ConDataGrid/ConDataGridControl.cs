/*
 * Wraps one ConDataGridView in a UserControl, docked to fill it, and hands that same grid instance
 * to callers that need its editing, sorting and printing members.
 */
using System.Windows.Forms;

namespace ConDataGrid
{
    /// <summary>The product's grid control: a UserControl holding one ConDataGridView.</summary>
    public class ConDataGridControl : UserControl
    {
        private readonly ConDataGridView m_gridView = new ConDataGridView();

        public ConDataGridControl()
        {
            m_gridView.Dock = DockStyle.Fill;
            Controls.Add(m_gridView);
        }

        public ConDataGridView GetGridViewControl()
        {
            return m_gridView;
        }
    }
}
