/*
 * Shows download progress in a grid column. The column passes a progress cell to its base as the
 * template and holds the bar colour. Each cell reads that colour through its owning column when it
 * paints its value as a filled bar with a centred percentage.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sample
{
    public class DataGridViewProgressColumn : DataGridViewColumn
    {
        public Color ProgressBarColor { get; set; }

        /// <summary>
        /// Handing a progress cell to the base constructor makes it the cell template, so rows
        /// added to this column get painted bars.
        /// </summary>
        public DataGridViewProgressColumn() : base(new DataGridViewProgressCell())
        {
        }
    }

    public class DataGridViewProgressCell : DataGridViewTextBoxCell
    {
        // Paints the cell's int value (0 to 100) as a bar in the column's ProgressBarColor,
        // with the percentage written over it.
        protected override void Paint(Graphics g, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // An empty formatted value lets the base draw the background and border without text,
            // so the percentage drawn below appears once.
            base.Paint(g, clipBounds, cellBounds, rowIndex, cellState, value, "", errorText, cellStyle, advancedBorderStyle, paintParts);
            int percent = Convert.ToInt32(value);
            Color color = ((DataGridViewProgressColumn)OwningColumn).ProgressBarColor;
            using (Brush bar = new SolidBrush(color))
            {
                // The bar is inset 2 px on each side, and the integer maths multiplies before
                // dividing. For example, a 104 px wide cell at 50 gives (100*50)/100 = 50 px, and
                // a null value converts to 0 and draws no bar.
                g.FillRectangle(bar, cellBounds.X + 2, cellBounds.Y + 2, (cellBounds.Width - 4) * percent / 100, cellBounds.Height - 4);
            }
            StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(percent + "%", cellStyle.Font, Brushes.Black, cellBounds, format);
        }
    }
}
