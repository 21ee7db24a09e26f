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
            wrapper = new DataGridViewWrapper(gv, "fruit", new List<DataGridViewCollumnWrapper>
            {
                new DataGridViewCollumnWrapper("id", typeof(int), 1, true),
                new DataGridViewCollumnWrapper("name", typeof(string), 3, true),
            });
            form.Show();
            wrapper.StartUIUpdate();
            wrapper.Add(1, "apple");
            wrapper.Add(2, "banana");
            wrapper.Add(3, "cherry");
            Application.DoEvents();
        }

        public void Dispose()
        {
            wrapper.Dispose();
            form.Dispose();
        }
    }

    public class DataGridViewWrapperTests
    {
        [Fact]
        public void CellSelectionAfterASearchReadsTheShownRow()
        {
            using (var grid = new FruitGrid())
            {
                grid.gv.SelectionMode = DataGridViewSelectionMode.CellSelect;
                grid.wrapper.SearchByFilterString(grid.wrapper.GetSearchString(1, "cherry"));
                Application.DoEvents();
                Assert.Equal(1, grid.gv.RowCount);

                grid.gv.ClearSelection();
                grid.gv.Rows[0].Cells[1].Selected = true;
                Assert.Equal(new object[] { 3, "cherry" }, Assert.Single(grid.wrapper.selectionList));
                Assert.Equal(new object[] { 3 }, Assert.Single(grid.wrapper.selectedKeys));

                grid.wrapper.RemoveSelectedRows();
                Assert.False(grid.wrapper.Contains(3));
                Assert.True(grid.wrapper.Contains(1));
            }
        }

        [Fact]
        public void KeyIndexPastTheLastColumnIsLeftOut()
        {
            using (var grid = new FruitGrid())
            {
                grid.wrapper.SetPrimaryKey(new[] { 1, 2 });
                Assert.Equal(new[] { "name" }, Array.ConvertAll(grid.wrapper.dt.PrimaryKey, c => c.ColumnName));
                Assert.Equal(new List<int> { 1, 2 }, grid.wrapper.pkArray);
            }
        }

        [Fact]
        public void SetOfAMissingKeyNamesTheKey()
        {
            using (var grid = new FruitGrid())
            {
                Assert.Equal("id:9  is not found.", Assert.Throws<Exception>(() => grid.wrapper.Set(9, "x")).Message);
                Assert.Equal("id:9  is not found.", Assert.Throws<Exception>(() => grid.wrapper.Set(new object[] { 9 })).Message);
            }
        }

        [Fact]
        public void KeyListSearchWithNoValuesFiltersByKeysAlone()
        {
            using (var grid = new FruitGrid())
            {
                grid.wrapper.Search(new List<string> { "1", "3" });
                Assert.Equal(2, grid.wrapper.dt.DefaultView.Count);

                grid.wrapper.Search(new List<string> { "1", "3" }, "cher");
                Assert.Equal(3, Assert.Single(grid.wrapper.dt.DefaultView.Cast<DataRowView>())["id"]);
            }
        }
    }
}
