/*
 * A DataGridView that visually merges runs of equal values down each column. When AutoMergeCell is
 * on, a cell whose value matches the cell directly above it is shown as empty and painted without
 * a top border. The formatting and painting overrides both use IsRepeatedCellValue for that
 * comparison, so the blanked text and the removed border stay in step.
 */
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing; // for Color

namespace Cytanor.Com.BaseUtil.UI.CustomControl
{
    public class AutoMergeGridView : DataGridView
    {
        [Category("Behavior"),
        Description("set to false if you want to disable cell auto merging."),
        DefaultValue(false)]
        public bool AutoMergeCell { get; set; }

        public AutoMergeGridView()
        {
            // DefaultValueAttribute does not set the property itself, so the constructor reads the
            // attribute and assigns its value (false), keeping the runtime start value equal to
            // the designer default.
            DefaultValueAttribute dv = (DefaultValueAttribute)TypeDescriptor.GetProperties(this)["AutoMergeCell"].Attributes[typeof(DefaultValueAttribute)];
            this.AutoMergeCell = (bool)dv.Value;
        }

        protected override void OnCellFormatting(
            DataGridViewCellFormattingEventArgs args)
        {
            base.OnCellFormatting(args);
            // Row 0 has no row above it to compare with, so it always shows its value; header cells
            // carry negative indexes and are left alone.
            if (args.RowIndex < 1 || args.ColumnIndex < 0 || !this.AutoMergeCell)
            {
                return;
            }
            if (IsRepeatedCellValue(args.RowIndex, args.ColumnIndex))
            {
                // Only the displayed text is blanked; the cell's underlying Value is unchanged,
                // and FormattingApplied stops the grid from formatting the empty string further.
                args.Value = string.Empty;
                args.FormattingApplied = true;
            }
        }

        private bool IsRepeatedCellValue(int rowIndex, int colIndex)
        {
            DataGridViewCell currCell = this.Rows[rowIndex].Cells[colIndex];
            DataGridViewCell preCell = this.Rows[rowIndex - 1].Cells[colIndex];
            // Reference equality covers two nulls or the same object; the string fallback catches
            // separately boxed equal values, e.g. two boxed 5s, or int 5 against string "5". A
            // null cell never matches a non-null one.
            return currCell.Value == preCell.Value || (currCell.Value != null && preCell.Value != null && currCell.Value.ToString() == preCell.Value.ToString());
        }

        protected override void OnCellPainting(
            DataGridViewCellPaintingEventArgs args)
        {
            base.OnCellPainting(args);

            if (!this.AutoMergeCell)
                {
                return;
            }
            // always hide bottom border
            args.AdvancedBorderStyle.Bottom =
                DataGridViewAdvancedCellBorderStyle.None;
            // This check comes after the bottom border is cleared, so header cells and row 0 lose
            // their bottom edge too; rows are then separated only by the lower cell's top border,
            // which the branch below keeps or removes.
            if (args.RowIndex < 1 || args.ColumnIndex < 0)
            {
                return;
            }
            if (IsRepeatedCellValue(args.RowIndex, args.ColumnIndex))
            {
                // hide to boarder
                args.AdvancedBorderStyle.Top =
                    DataGridViewAdvancedCellBorderStyle.None;
            }
            else
            {
                // restore to default style
                args.AdvancedBorderStyle.Top =
                    this.AdvancedCellBorderStyle.Top;
            }
        }
    }
}
