/*
 * Drives a DataGridViewWrapper through a real, shown WinForms form and checks that a keyed
 * DataTable and the grid bound to it stay in step. FruitGrid builds the shared fixture: an int key
 * column and a string column, filled with three rows after StartUIUpdate. Each test changes the
 * table through the wrapper and reads the result back from the wrapper itself, from its table's
 * DefaultView, or from the grid's rows. Application.DoEvents runs before the grid's own rows are
 * read, so pending window messages are handled first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Cytanor.Com.BaseUtil.UI;
using Xunit;

namespace Cytanor.Com.Tests
{
    /// <summary>
    /// A shown form with a grid kept by a DataGridViewWrapper: id (int, the key) and name. The grid
    /// has no new-row line: under Mono that line adds a pending row to the table's view.
    /// </summary>
    public sealed class FruitGrid : IDisposable
    {
        public readonly Form form = new Form();
        public readonly DataGridView gv = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };
        public readonly DataGridViewWrapper wrapper;

        public FruitGrid()
        {
            form.Controls.Add(gv);
            // The numbers 1 and 3 act as width weights when auto-fill is off; the width check in
            // the first test expects column 0 to take about a quarter of the grid.
            wrapper = new DataGridViewWrapper(gv, "fruit", new List<DataGridViewCollumnWrapper>
            {
                new DataGridViewCollumnWrapper("id", typeof(int), 1, true),
                new DataGridViewCollumnWrapper("name", typeof(string), 3, true),
            });
            // Show, StartUIUpdate and the three Adds run in this order; the tests that read
            // gv.Rows rely on the grid holding these rows once DoEvents has run.
            form.Show();
            wrapper.StartUIUpdate();
            wrapper.Add(1, "apple");
            wrapper.Add(2, "banana");
            wrapper.Add(3, "cherry");
            Application.DoEvents();
        }

        public void Dispose()
        {
            // The wrapper is disposed before the form that owns the grid it wraps.
            wrapper.Dispose();
            form.Dispose();
        }
    }

    /// <summary>
    /// Tests in the same xunit collection run one after another, never in parallel, so only one of
    /// these forms is pumping messages at a time.
    /// </summary>
    [Collection("windows")]
    public class DataGridViewWrapperTests
    {
        [Fact]
        public void KeepsAKeyedTableInTheGrid()
        {
            using (var grid = new FruitGrid())
            {
                var w = grid.wrapper;
                // Adding a key that is already present throws a plain Exception whose message
                // names the key column and the value.
                Assert.Equal("id:2  is already existed.", Assert.Throws<Exception>(() => w.Add(2, "kiwi")).Message);
                w.Set(2, "blueberry");
                w.AddOrUpdate(3, "cranberry");
                w.AddOrUpdate(4, "date");
                w.Remove(1);
                // Removing a key that is not in the table is expected not to throw.
                w.Remove(9);
                // Get takes the key as a single value or an object array, and the column by name
                // or by index; index 1 is name.
                Assert.Equal(("blueberry", "cranberry", 4), (w.Get(2, "name"), w.Get(3, 1), w.Get(new object[] { 4 }, "id")));
                Assert.Equal("id:1  is not found.", Assert.Throws<Exception>(() => w.Get(1, 0)).Message);
                Assert.True(w.Contains(new object[] { 4 }));
                // Enumerating as MxDataRow yields keys 2, 3 and 4: key 1 was removed, 2 and 3 were
                // renamed and 4 was added.
                Assert.Equal(new[] { "2 blueberry", "3 cranberry", "4 date" }, ((IEnumerable<MxDataRow>)w).Select(r => r["id"] + " " + r[1]));
                // The string indexer returns the index of the named column.
                Assert.Equal(1, w["name"]);

                // A null entry leaves id out of the search; "berry" matches part of a name, so
                // only blueberry and cranberry stay.
                w.Search(new object[] { null, "berry" });
                Assert.Equal(new[] { 2, 3 }, w.dt.DefaultView.Cast<DataRowView>().Select(r => (int)r["id"]));
                // GetSearchString(0, 3) builds a clause for column 0, and appending it ANDs it
                // onto the current RowFilter; appending an empty string leaves the filter as it
                // was.
                w.AppendSearchString(w.GetSearchString(0, 3));
                w.AppendSearchString("");
                Assert.Equal("name like '%berry%' AND id = 3", w.dt.DefaultView.RowFilter);
                Application.DoEvents();
                // Enumerating as DataGridViewRow reads the grid's shown rows, so only key 3 passes
                // the combined filter.
                Assert.Equal(new[] { 3 }, ((IEnumerable<DataGridViewRow>)w).Select(r => (int)r.Cells[0].Value));
                // An empty search clears the filter, so the grid shows all three rows again before
                // selection starts.
                w.Search("");
                Application.DoEvents();

                grid.gv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                grid.gv.ClearSelection();
                grid.gv.Rows[0].Selected = true;
                grid.gv.Rows[2].Selected = true;
                // Under FullRowSelect, grid rows 0 and 2 hold keys 2 and 4, so two rows are
                // counted.
                Assert.Equal(2, w.selectionCount);
                Assert.Equal(new[] { 2, 4 }, w.selectedKeys.Select(k => (int)k[0]).OrderBy(k => k));
                w.RemoveSelectedRows();
                Assert.Equal(new[] { 3 }, ((IEnumerable<MxDataRow>)w).Select(r => (int)r[0]));
                // DateRowViewEnumerator walks the grid's rows as DataRowViews; only key 3 is left
                // after the removal.
                var views = new DateRowViewEnumerator(grid.gv);
                Assert.True(views.MoveNext());
                Assert.Equal(3, views.Current["id"]);
                Assert.False(views.MoveNext());

                w.isAutoFillWidth = false;
                w.UpdateColumns();
                // With weights 1 and 3, column 0 should take a quarter of the grid width; the
                // range allows up to four pixels of rounding.
                Assert.InRange(grid.gv.Columns[0].Width * 4, grid.gv.Width - 4, grid.gv.Width);

                // PauseUIUpdate unbinds the grid at once; the binding must come back by itself,
                // and PumpUntil keeps messages flowing while it waits.
                w.PauseUIUpdate(100);
                Assert.Null(grid.gv.DataSource);
                Assert.True(Windows.PumpUntil(() => grid.gv.DataSource == w.dt), "the paused grid never came back");

                // Fifty more rows are taller than the form, so scrolling to the bottom must move
                // the first shown row past 0.
                for (int i = 10; i < 60; i++) w.Add(i, "row " + i);
                Application.DoEvents();
                w.ScrollDownToBottom();
                Assert.True(grid.gv.FirstDisplayedScrollingRowIndex > 0);
            }
        }

        [Fact]
        public void CellSelectionAfterASearchReadsTheShownRow()
        {
            using (var grid = new FruitGrid())
            {
                grid.gv.SelectionMode = DataGridViewSelectionMode.CellSelect;
                // Column 1 is name, so the filter leaves only the cherry row shown, which is row 0
                // of the grid but row 2 of the table.
                grid.wrapper.SearchByFilterString(grid.wrapper.GetSearchString(1, "cherry"));
                Application.DoEvents();
                Assert.Equal(1, grid.gv.RowCount);

                grid.gv.ClearSelection();
                grid.gv.Rows[0].Cells[1].Selected = true;
                // The selected cell must map to the shown row: selectionList holds that row's
                // whole value array, key 3 and cherry, not the table's first row.
                Assert.Equal(new object[] { 3, "cherry" }, Assert.Single(grid.wrapper.selectionList));
                Assert.Equal(new object[] { 3 }, Assert.Single(grid.wrapper.selectedKeys));

                // Only the selected row goes, so key 3 is removed while key 1 stays.
                grid.wrapper.RemoveSelectedRows();
                Assert.False(grid.wrapper.Contains(3));
                Assert.True(grid.wrapper.Contains(1));
            }
        }

        [Fact]
        public void RowViewsOfASearchedGridEndWithItsShownRows()
        {
            using (var grid = new FruitGrid())
            {
                grid.wrapper.Search(new object[] { null, "cherry" });
                Application.DoEvents();

                var views = new DateRowViewEnumerator(grid.gv);
                Assert.True(views.MoveNext());
                // Same, not Equal: the enumerator must hand back the very DataRowView object that
                // the filtered DefaultView holds.
                Assert.Same(grid.wrapper.dt.DefaultView[0], views.Current);
                Assert.False(views.MoveNext());
            }
        }

        [Fact]
        public void KeyIndexPastTheLastColumnIsLeftOut()
        {
            using (var grid = new FruitGrid())
            {
                // Index 2 is past the last of the two columns.
                grid.wrapper.SetPrimaryKey(new[] { 1, 2 });
                // The table's primary key keeps only the columns that exist, here name.
                Assert.Equal(new[] { "name" }, Array.ConvertAll(grid.wrapper.dt.PrimaryKey, c => c.ColumnName));
                // pkArray still records both indices exactly as they were passed in.
                Assert.Equal(new List<int> { 1, 2 }, grid.wrapper.pkArray);
            }
        }

        [Fact]
        public void SetOfAMissingKeyNamesTheKey()
        {
            using (var grid = new FruitGrid())
            {
                // Both Set overloads report a missing key with the same message, naming the key
                // column and value.
                Assert.Equal("id:9  is not found.", Assert.Throws<Exception>(() => grid.wrapper.Set(9, "x")).Message);
                Assert.Equal("id:9  is not found.", Assert.Throws<Exception>(() => grid.wrapper.Set(new object[] { 9 })).Message);
            }
        }

        [Fact]
        public void KeyListSearchWithNoValuesFiltersByKeysAlone()
        {
            using (var grid = new FruitGrid())
            {
                // A key list with no values filters the view down to keys 1 and 3.
                grid.wrapper.Search(new List<string> { "1", "3" });
                Assert.Equal(2, grid.wrapper.dt.DefaultView.Count);

                // The extra value narrows the keyed rows further, leaving only key 3.
                grid.wrapper.Search(new List<string> { "1", "3" }, "cher");
                Assert.Equal(3, Assert.Single(grid.wrapper.dt.DefaultView.Cast<DataRowView>())["id"]);
            }
        }
    }
}
