/*
 * Keeps the check boxes in a grid's first column in step with a select-all box. One method pushes
 * the box's state to every row, and the other sets the box from the rows.
 */
using System.Windows.Forms;

namespace GUI
{
    public class GUIHelper
    {
        public static void CheckBoxSelectAll_Click(DataGridView dgv, CheckBox ckb)
        {
            // Ending any open edit first keeps a half-edited cell from later overwriting the value
            // set below.
            dgv.EndEdit();
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                dgv.Rows[i].Cells[0].Value = ckb.Checked;
            }
        }

        public static void CellContentClick(DataGridView dgv, CheckBox ckb)
        {
            // Commit the click so the cell's Value holds the new state before it is read.
            dgv.CommitEdit(DataGridViewDataErrorContexts.Commit);
            // This starts false when there are no rows, so an empty grid leaves select-all
            // unchecked.
            bool all = dgv.Rows.Count > 0;
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                if (!(bool)dgv.Rows[i].Cells[0].Value)
                {
                    all = false;
                }
            }
            ckb.Checked = all;
        }
    }
}
