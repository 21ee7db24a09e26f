/*
 * Checks the custom controls on shown forms. A PictureBoxWrapper subclass draws a single-colour
 * image and shows it in its PictureBox, rescaling with the box. An AutoMergeGridView blanks a cell
 * that repeats the one above. An MxChart fed raw window messages reports press, drag and release.
 * A ComboBoxItem shows text but carries a value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cytanor.Com.BaseUtil.UI;
using Cytanor.Com.BaseUtil.UI.CustomControl;
using Xunit;

namespace Cytanor.Com.Tests
{
    [Collection("windows")]
    public class ControlTests
    {
        class Painter : PictureBoxWrapper
        {
            public Color color = Color.Red;

            public Painter(PictureBox pb) : base(pb) { }

            public override void Redraw()
            {
                // width and height come from the wrapper; the finished bitmap is handed over
                // through m_pbImageBuffer.
                var image = new Bitmap(width, height);
                using (var g = Graphics.FromImage(image)) g.Clear(color);
                m_pbImageBuffer = image;
            }
        }

        [Fact]
        public void PictureBoxShowsWhatIsDrawnInTheBackgroundAndRescales()
        {
            using (var form = new Form())
            {
                var pb = new PictureBox { Size = new Size(40, 30) };
                form.Controls.Add(pb);
                form.Show();
                using (var painter = new Painter(pb))
                {
                    // Update finishes drawing in the background, but the image reaches the
                    // PictureBox only once this thread pumps messages.
                    painter.Update().Wait();
                    Assert.True(Windows.PumpUntil(() => pb.Image != null), "nothing was shown");
                    // 20,15 is the centre of the 40 by 30 box.
                    Assert.Equal(Color.Red.ToArgb(), ((Bitmap)pb.Image).GetPixel(20, 15).ToArgb());

                    painter.color = Color.Blue;
                    painter.Update().Wait();
                    Assert.True(Windows.PumpUntil(() => ((Bitmap)pb.Image).GetPixel(20, 15).ToArgb() == Color.Blue.ToArgb()));

                    pb.Size = new Size(80, 50);
                    // The image follows the new size without any pumping.
                    Assert.Equal(new Size(80, 50), pb.Image.Size);
                    pb.Size = new Size(0, 50);
                    // A zero width is ignored and the image keeps its last size.
                    Assert.Equal(new Size(80, 50), pb.Image.Size);
                }
            }
        }

        class MergeGrid : AutoMergeGridView
        {
            public object Format(int column, int row, string value)
            {
                var e = new DataGridViewCellFormattingEventArgs(column, row, value, typeof(string), new DataGridViewCellStyle());
                OnCellFormatting(e);
                return e.Value;
            }
        }

        [Fact]
        public void MergedGridShowsARepeatedValueOnce()
        {
            using (var form = new Form())
            {
                var grid = new MergeGrid { AllowUserToAddRows = false };
                form.Controls.Add(grid);
                grid.Columns.Add("shoe", "shoe");
                grid.Columns.Add("hand", "hand");
                grid.Rows.Add(1, "a");
                grid.Rows.Add(1, "b");
                // A string "1" under two int 1s still merges, so cells are compared by what they
                // show, not by the stored type.
                grid.Rows.Add("1", "b");
                grid.Rows.Add(2, "b");
                form.Show();

                Assert.False(grid.AutoMergeCell);
                Assert.Equal("1", grid.Rows[1].Cells[0].FormattedValue);
                grid.AutoMergeCell = true;
                Assert.Equal(new object[] { "1", "", "", "2" }, new[] { 0, 1, 2, 3 }.Select(i => grid.Rows[i].Cells[0].FormattedValue));
                // The hand column blanks rows 2 and 3 even though the shoe changes at row 3, so
                // each column merges on its own.
                Assert.Equal(new object[] { "a", "b", "", "" }, new[] { 0, 1, 2, 3 }.Select(i => grid.Rows[i].Cells[1].FormattedValue));
                // Header cells, as the grid formats them.
                Assert.Equal(new object[] { "shoe", "2" }, new[] { grid.Format(0, -1, "shoe"), grid.Format(-1, 3, "2") });
            }
        }

        class DragChart : MxChart
        {
            public void Send(int msg, int x, int y)
            {
                // lParam packs y into the high 16 bits and x into the low 16; masking x keeps a
                // negative value out of y's bits. For x = -15 and y = 25 that gives (25 << 16) |
                // 0xFFF1, and the chart reports -15, so it reads the low word as signed.
                var m = Message.Create(Handle, msg, IntPtr.Zero, (IntPtr)((y << 16) | (x & 0xffff)));
                WndProc(ref m);
            }
        }

        [Fact]
        public void ChartReportsMouseDrags()
        {
            using (var form = new Form())
            using (var chart = new DragChart())
            {
                form.Controls.Add(chart);
                form.Show();
                var events = new List<string>();
                chart.MouseStartDrag += (s, e) => events.Add("start " + e.Button + " " + e.X + "," + e.Y);
                chart.MouseDrag += (s, e) => events.Add("drag " + e.Button + " " + e.X + "," + e.Y);
                chart.MouseEndDrag += (s, e) => events.Add("end " + e.Button + " " + e.X + "," + e.Y);

                // This move comes before any press and yields no event; the move at the press
                // point adds no drag either.
                chart.Send(0x200, 5, 5);
                chart.Send(0x201, 10, 20);
                chart.Send(0x200, 10, 20);
                chart.Send(0x200, -15, 25);
                chart.Send(0x202, -15, 25);
                chart.Send(0x207, 1, 2);
                chart.Send(0x200, 3, 4);
                chart.Send(0x208, 3, 4);

                Assert.Equal(new[] { "start Left 10,20", "drag Left -15,25", "end Left -15,25", "start Middle 1,2", "drag Middle 3,4", "end Middle 3,4" }, events);
            }
        }

        [Fact]
        public void ListControlShowsTheTextAndCarriesTheValue()
        {
            using (var form = new Form())
            {
                var box = new ComboBox();
                form.Controls.Add(box);
                box.Items.Add(new ComboBoxItem<int>("Banker", 1));
                box.Items.Add(new ComboBoxItem<int>("Player", 2));
                form.Show();
                box.SelectedIndex = 1;

                // The box shows the item's text, while the value rides along on the selected item.
                Assert.Equal("Player", box.Text);
                Assert.Equal(2, ((ComboBoxItem<int>)box.SelectedItem).value);
            }
        }
    }
}
