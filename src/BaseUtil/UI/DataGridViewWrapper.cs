/*
 * Keeps a DataTable as the data behind a WinForms DataGridView and offers keyed add, set, remove
 * and get, row filtering and reads of the selection on top of it. DataGridViewWrapper builds the
 * table's columns from a list of column settings, binds the table to the grid and makes column 0
 * the primary key; every keyed call then goes through DataRowCollection.Find or Contains on that
 * key. PauseUIUpdate unbinds the grid and starts autoUpdateUiTimer, whose callback stops the timer
 * and rebinds through StartUIUpdate, so bulk table changes made in between are not drawn row by
 * row. The search methods build DataView RowFilter expressions, and the enumerator classes walk
 * table rows, grid rows or bound row views by index.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Cytanor.Com.BaseUtil.UI
{
	/// <summary>
	/// Settings for one column: name and type become the DataColumn, while visible and fillWeight
	/// are applied by UpdateColumns to the grid column at the same position.
	/// </summary>
	public struct DataGridViewCollumnWrapper
	{
		public string collumName;
		public Type dataType;
		public float fillWeight;
		public bool visible;

		public DataGridViewCollumnWrapper(string in_collumName, Type in_dataType, float in_fillWeight, bool in_visible)
		{
			collumName = in_collumName; dataType = in_dataType; fillWeight = in_fillWeight; visible = in_visible;
		}
	}

	public class DataGridViewEventArgs : EventArgs
	{
		public DataRow row;

		public DataGridViewEventArgs()
		{ }

		/// <summary>
		/// The parameterless constructor leaves row null.
		/// </summary>
		public DataGridViewEventArgs(DataRow in_row)
		{
			row = in_row;
		}
	}

	/// <summary>
	/// Yields the DataRowView behind each grid row, from grid index 0 up to the row count of the
	/// table's DefaultView; gv.DataSource must be a DataTable, or the cast in Reset throws.
	/// </summary>
	public class DateRowViewEnumerator : IEnumerator<DataRowView>
	{
		DataGridView m_gv;
		int m_index;
		int m_maxIndex;

		public DataRowView Current { get { return (DataRowView)m_gv.Rows[m_index].DataBoundItem; } }

		object IEnumerator.Current { get { return (DataRowView)m_gv.Rows[m_index].DataBoundItem; } }

		public DateRowViewEnumerator(DataGridView in_gv)
		{
			m_gv = in_gv;
			Reset();
		}

		public void Dispose()
		{
			Reset();
		}

		/// <summary>
		/// The index is raised before the check, so the first call moves from -1 to 0; with 3 rows
		/// the calls return true, true, true, false.
		/// </summary>
		public bool MoveNext()
		{
			++m_index;
			return m_index < m_maxIndex;
		}

		public void Reset()
		{
			// Starting at -1 makes the first MoveNext land on row 0.
			m_index = -1;
			// The end is taken at Reset from the rows that the grid shows of its table.
			m_maxIndex = ((DataTable)m_gv.DataSource).DefaultView.Count;
		}
	}

	/// <summary>
	/// One row's values read by column position or by name; GetColIndexByName returns -1 for an
	/// unknown name, and indexing data at -1 throws IndexOutOfRangeException.
	/// </summary>
	public class MxDataRow : IEnumerable
	{
		MxDataRowCollection m_collection;
		public object[] data { get; set; }

		public object this[int index]
		{
			get { return data[index]; }
		}

		public object this[string colName]
		{
			get { return data[m_collection.GetColIndexByName(colName)]; }
		}

		public IEnumerator GetEnumerator()
		{
			return data.GetEnumerator();
		}

		public MxDataRow(MxDataRowCollection in_collection, object[] in_data)
		{
			m_collection = in_collection;
			data = in_data;
		}
	}

	/// <summary>
	/// Walks dt.Rows by position, with the end fixed when Reset runs, so rows added later are not
	/// reached until Reset is called again.
	/// </summary>
	public class MxDataRowCollectionEnumerator : IEnumerator<MxDataRow>
	{
		public MxDataRowCollection collection { get; set; }
		int m_currentIndex;
		int m_maxIndex;

		/// <summary>
		/// Each read of Current builds a new MxDataRow from the row's ItemArray, so two reads give
		/// two separate objects.
		/// </summary>
		public MxDataRow Current { get { return new MxDataRow(collection, collection.dt.Rows[m_currentIndex].ItemArray); } }
		object IEnumerator.Current { get { return new MxDataRow(collection, collection.dt.Rows[m_currentIndex].ItemArray); } }

		public MxDataRowCollectionEnumerator(MxDataRowCollection in_collection)
		{
			collection = in_collection;
			Reset();
		}

		public void Dispose()
		{
			Reset();
		}

		public bool MoveNext()
		{
			++m_currentIndex;
			return m_currentIndex < m_maxIndex;
		}

		public void Reset()
		{
			m_currentIndex = -1;
			m_maxIndex = collection.dt.Rows.Count;
		}
	}

	/// <summary>
	/// Base that pairs a DataTable with a column name to index map; the map is not filled here, and
	/// DataGridViewWrapper's constructor fills it in column order.
	/// </summary>
	public class MxDataRowCollection : IEnumerable<MxDataRow>
	{
		public DataTable dt { get; set; }

		protected Dictionary<string, int> m_colIndexes;

		public MxDataRow this[int index]
		{
			get { return new MxDataRow(this, dt.Rows[index].ItemArray); }
		}

		/// <summary>
		/// Unlike GetColIndexByName, an unknown name throws KeyNotFoundException from the
		/// dictionary instead of returning -1.
		/// </summary>
		public int this[string colName]
		{
			get { return m_colIndexes[colName]; }
		}

		public int GetColIndexByName(string colName)
		{
			if (m_colIndexes.ContainsKey(colName))
			{
				return m_colIndexes[colName];
			}
			return -1;
		}

		public IEnumerator<MxDataRow> GetEnumerator()
		{
			return new MxDataRowCollectionEnumerator(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new MxDataRowCollectionEnumerator(this);
		}
	}

	/// <summary>
	/// Walks a grid row collection; Current is null when the collection is empty or before the
	/// first MoveNext.
	/// </summary>
	public class DataGridViewRowEnumerator : System.Collections.Generic.IEnumerator<DataGridViewRow>
	{
		public DataGridViewRowCollection collection { get; set; }
		int m_currentIndex;
		int m_maxIndex;

		public DataGridViewRow Current
		{
			get
			{
				if (collection.Count == 0 || currentIndex < 0) return null;
				return collection[currentIndex];
			}
		}

		object System.Collections.IEnumerator.Current
		{
			get
			{
				if (collection.Count == 0 || currentIndex < 0) return null;
				return collection[currentIndex];
			}
		}

		/// <summary>
		/// Clamps an index past the end to the last row: with 5 rows, after the final MoveNext
		/// raises the index to 5, Current returns row 4 instead of throwing.
		/// </summary>
		protected int currentIndex
		{
			get
			{
				if (m_currentIndex >= collection.Count) return collection.Count - 1;
				return m_currentIndex;
			}
		}

		public DataGridViewRowEnumerator(DataGridViewRowCollection in_collection)
		{
			collection = in_collection;
			Reset();
		}

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			++m_currentIndex;
			return m_currentIndex < m_maxIndex;
		}

		public void Reset()
		{
			m_currentIndex = -1;
			m_maxIndex = collection.Count;
		}
	}

	/// <summary>
	/// Binds a DataTable to a DataGridView and keys its rows by primary key; enumerating it as
	/// DataGridViewRow walks the grid, while the inherited MxDataRow enumeration walks the table.
	/// </summary>
	public class DataGridViewWrapper : MxDataRowCollection, System.IDisposable, IEnumerable<DataGridViewRow>
	{
		public DataGridView gv { get; set; }

		/// <summary> 总行数 </summary>
		public int rowCount { get { return dt.Rows.Count; } }
		/// <summary> 总列数 </summary>
		public int colCount { get { return dt.Columns.Count; } }

		/// <summary>
		/// An index at or past the column count gives an empty string; a negative index reaches
		/// Columns[i] and throws.
		/// </summary>
		public string GetColName(int i)
		{
			if (i < dt.Columns.Count)
			{
				return dt.Columns[i].ColumnName;
			}
			return "";
		}

		/// <summary> 存放被选中行的数据 </summary>
		public List<object[]> selectionList
		{
			get
			{
				var retList = new List<object[]>();

				// In full-row mode the selected rows are read directly; in other modes each
				// selected cell contributes its row index to a set, so a row with three selected
				// cells is listed once.
				if (gv.SelectionMode == DataGridViewSelectionMode.FullRowSelect)
				{
					foreach (DataGridViewRow dgvr in gv.SelectedRows)
					{
						// The new-row line has no table row behind it.
						if (dgvr.IsNewRow) continue;
						var values = ((DataRowView)dgvr.DataBoundItem).Row.ItemArray;
						retList.Add(values);
					}
				}
				else
				{
					var rowIndexList = new HashSet<int>();
					foreach (DataGridViewCell dgvc in gv.SelectedCells)
					{
						if (dgvc.OwningRow.IsNewRow) continue;
						rowIndexList.Add(dgvc.RowIndex);
					}
					// The order of these rows follows the HashSet, not the grid order.
					foreach (var rowIndex in rowIndexList)
					{
						var values = ((DataRowView)gv.Rows[rowIndex].DataBoundItem).Row.ItemArray;
						retList.Add(values);
					}
				}

				return retList;
			}
		}

		/// <summary> 存放被选中行的pk数据 </summary>
		public List<object[]> selectedKeys
		{
			// Takes the values at the pkArray positions from each selected row: with pkArray {0,
			// 2} and a row [7, "a", 3.5], the key is [7, 3.5].
			get
			{
				var retList = new List<object[]>();
				foreach (var values in selectionList)
				{
					var keys = new List<object>();
					foreach (var index in pkArray)
					{
						keys.Add(values[index]);
					}
					retList.Add(keys.ToArray());
				}

				return retList;
			}
		}

		/// <summary>
		/// Counts SelectedRows only, so in cell-select mode it can differ from selectionList.Count.
		/// </summary>
		public int selectionCount
		{
			get { return gv.SelectedRows.Count; }
		}

		/// <summary>
		/// Matched to gv.Columns by position in UpdateColumns, so both lists must line up one to
		/// one.
		/// </summary>
		public List<DataGridViewCollumnWrapper> collumns { get; private set; }
		/// <summary> 搜索时自动忽略的字符串列表 </summary>
		public List<string> ignoredStringList { get; set; }
		/// <summary> 指定PK列(为PK的列下标)的序列 </summary>
		public List<int> pkArray { get; set; }
		/// <summary>
		/// Read by UpdateColumns; a change takes effect only on its next run.
		/// </summary>
		public bool isAutoFillWidth = true;
		public MxTimer autoUpdateUiTimer { get; set; }

		/// <summary>
		/// The table is bound to the grid before the columns are added; a duplicate column name
		/// throws when the column is added to the table.
		/// </summary>
		public DataGridViewWrapper(DataGridView in_gv, string tableName, List<DataGridViewCollumnWrapper> in_collumns)
		{
			gv = in_gv;
			dt = new DataTable(tableName);
			m_colIndexes = new Dictionary<string, int>();
			gv.DataSource = dt;
			collumns = in_collumns;
			int i = 0;
			foreach (var item in collumns)
			{
				DataColumn dc = new DataColumn(item.collumName, item.dataType);
				dt.Columns.Add(dc);
				m_colIndexes.Add(item.collumName, i++);
			}
			// The column settings are applied once the table's columns exist, and the key is then
			// set on column 0, so every single-key call expects the key in the first column.
			UpdateColumns();
			int[] pkIndexArray = { 0 };
			SetPrimaryKey(pkIndexArray);
			ignoredStringList = new List<string>();

			autoUpdateUiTimer = new MxTimer(onAutoUpdateUI, -1);
		}

		private void onAutoUpdateUI(MxTimer timer)
		{
			// Stopping first makes each Start produce one rebind.
			timer.Stop();
			if (gv != null) StartUIUpdate();
		}

		public void Dispose()
		{
			autoUpdateUiTimer.Dispose();
			if (dt != null) dt.Dispose();
		}

		/// <summary> 清除grid view内容 </summary>
		public void Clear()
		{
			// Unbinding around the clear keeps the grid from handling each row removal.
			PauseUIUpdate();
			dt.Rows.Clear();
			StartUIUpdate();
		}

		/// <summary> 清除排序 </summary>
		public void ResetSorting()
		{
			// An empty Sort shows the rows in table order again.
			dt.DefaultView.Sort = string.Empty;
		}

		/// <summary> 清除gv </summary>
		public void Reset()
		{
			Clear();
			ResetSorting();
		}

		/// <summary> 更新<see cref="DataGridViewCollumnWrapper"/>中的设置到列 </summary>
		public void UpdateColumns()
		{
			// Layout is suspended while visibility, weight and width are set on every column, then
			// resumed in one step.
			gv.SuspendLayout();
			float totalWeight = 0;
			for (int i = 0; i < gv.Columns.Count; i++)
			{
				var col = gv.Columns[i];
				var item = collumns[i];
				col.Visible = item.visible;
				// DataGridView rejects a FillWeight of zero or less, so a zero or negative weight
				// becomes 0.00001 and that column gets almost no width.
				col.FillWeight = Math.Max(0.00001f, item.fillWeight);
				if (col.Visible) totalWeight += col.FillWeight;
			}

			foreach (DataGridViewColumn col in gv.Columns)
			{
				if (col.Visible)
				{
					if (isAutoFillWidth)//如果表格宽度自动调节，则FillWeigth是生效的设置
					{
						col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
					}
					else//固定宽度模式
					{
						col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
						// Fixed mode splits the grid width by weight among the visible columns:
						// with gv.Width 600 and weights 1 and 2, the widths are 200 and 400.
						col.Width = (int)(gv.Width * col.FillWeight / totalWeight);
					}
				}
			}
			gv.ResumeLayout();
		}

		/// <summary> 设置列名 </summary>
		public void SetColName(params string[] values)
		{
			PauseUIUpdate();
			for (int i = 0; i < values.Length; i++)
			{
				dt.Columns[i].ColumnName = values[i];
			}
			StartUIUpdate();
		}

		delegate void PauseUIUpdateCallBack(int autoUpdateDelay);
		/// <summary>
		/// Runs on the grid's thread through a blocking Invoke, then unbinds the grid and starts
		/// the timer with the given delay.
		/// </summary>
		public void PauseUIUpdate(int autoUpdateDelay = -1)
		{
			if (gv.InvokeRequired)
			{
				gv.Invoke(new PauseUIUpdateCallBack(PauseUIUpdate), autoUpdateDelay);
				return;
			}
			gv.DataSource = null;
			autoUpdateUiTimer.delay = autoUpdateDelay;
			autoUpdateUiTimer.Start();
		}

		delegate void EventCallBack();
		/// <summary>
		/// Rebinds the table and applies the column settings again to the grid's columns.
		/// </summary>
		public void StartUIUpdate()
		{
			if (gv.InvokeRequired)
			{
				gv.Invoke(new EventCallBack(StartUIUpdate));
				return;
			}
			gv.DataSource = dt;
			UpdateColumns();
		}

		/// <summary> 添加行，只有当key/PK不重复时，才会添加成功，否则抛出异常 </summary>
		/// <param name="key">key值列表</param>
		/// <param name="values">其他列的值列表</param>
		public void Add(object key, params object[] values)
		{
			DataRow dr = dt.Rows.Find(key);
			if (dr != null)
			{
				throw new Exception(GetAlreadyExistExceptionString(key));
			}
			else
			{
				dt.Rows.Add(MergeArray(new object[] { key }, values));
			}
		}

		/// <summary> 添加行，只有当key/PK不重复时，才会添加成功，否则抛出异常 </summary>
		/// <param name="keys">key值列表</param>
		/// <param name="values">其他列的值列表</param>
		public void Add(object[] keys, params object[] values)
		{
			// The keys fill the first keys.Length columns, so the primary key columns must be the
			// leading columns, in the same order.
			DataRow dr = dt.Rows.Find(keys);
			if (dr != null)
			{
				throw new Exception(GetAlreadyExistExceptionString(keys));
			}
			else
			{
				dt.Rows.Add(MergeArray(keys, values));
			}
		}

		/// <summary> 设置行，设置内容到key/PK指定的行，只有当key/PK存在时，才会添加成功，否则抛出异常 </summary>
		/// <param name="key">key值列表</param>
		/// <param name="values">其他列的值列表</param>
		public void Set(object key, params object[] values)
		{
			// Writes values to columns 1 onward; the key column is left unchanged.
			DataRow dr = dt.Rows.Find(key);
			if (dr == null)
			{
				throw new Exception(GetKeyNotFoundExceptionString(key));
			}
			else
			{
				for (int i = 0; i < values.Length; i++)
				{
					dr.SetField(i + 1, values[i]);
				}
			}
		}

		/// <summary> 设置行，设置内容到key/PK指定的行，只有当key/PK存在时，才会添加成功，否则抛出异常 </summary>
		/// <param name="keys">key值列表</param>
		/// <param name="values">其他列的值列表</param>
		public void Set(object[] keys, params object[] values)
		{
			DataRow dr = dt.Rows.Find(keys);
			if (dr == null)
			{
				throw new Exception(GetKeyNotFoundExceptionString(keys));
			}
			else
			{
				for (int i = 0; i < values.Length; i++)
				{
					// Values start after the key columns: with a two-column key, values (x, y) go
					// to columns 2 and 3.
					dr.SetField(i + dt.PrimaryKey.Length, values[i]);
				}
			}
		}

		/// <summary>
		/// 设置主键（指定某些列作为主键）
		/// 下标从0，小于0或不小于列数都认为是不存在的列
		/// 
		/// 传null将重置主键
		/// </summary>
		public void SetPrimaryKey(int[] colIndexArray)
		{
			// Passing null clears the table key but leaves pkArray as it was.
			if (colIndexArray == null)
			{
				dt.PrimaryKey = null;
				return;
			}

			pkArray = new List<int>();
			pkArray.AddRange(colIndexArray);
			var pkList = new List<DataColumn>();
			// Indexes outside the column range are left out of the table key but still kept in
			// pkArray.
			foreach (var colIndex in colIndexArray)
			{
				if (colIndex >= 0 && colIndex < dt.Columns.Count)
				{
					pkList.Add(dt.Columns[colIndex]);
				}
			}

			dt.PrimaryKey = pkList.ToArray();
		}

		/// <summary> 添加/更新行，当key/PK已经存在时对其进行更新，不存在的话，就添加成功 </summary>
		/// <param name="key">key值</param>
		/// <param name="values">其他列的值列表</param>
		public void AddOrUpdate(object key, params object[] values)
		{
			// Contains picks the branch; Set or Add then runs its own Find on the same key.
			if (dt.Rows.Contains(key))
			{
				Set(key, values);
			}
			else
			{
				Add(key, values);
			}
		}

		/// <summary> 添加/更新行，当key/PK已经存在时对其进行更新，不存在的话，就添加成功 </summary>
		/// <param name="keys">key值列表</param>
		/// <param name="values">其他列的值列表</param>
		public void AddOrUpdate(object[] keys, params object[] values)
		{
			if (dt.Rows.Contains(keys))
			{
				Set(keys, values);
			}
			else
			{
				Add(keys, values);
			}
		}

		/// <summary> 删除行，如果key/PK不存在，什么都不会发生 </summary>
		/// <param name="key">key值</param>
		public void Remove(object key)
		{
			if (dt.Rows.Contains(key) == false) return;
			// Delete removes a row that was added and never accepted; otherwise the row stays in
			// the table marked Deleted, and the default view hides it.
			dt.Rows.Find(key).Delete();
		}

		/// <summary> 删除行，如果key/PK不存在，什么都不会发生 </summary>
		/// <param name="keys">key值列表</param>
		public void Remove(object[] keys)
		{
			if (dt.Rows.Contains(keys) == false) return;
			dt.Rows.Find(keys).Delete();
		}

		/// <summary> 删除GridView里的一行 </summary>
		public bool RemoveFirstGridViewRow()
		{
			try
			{
				// Removing row 0 moves every row up one, so the first shown row moves up too to
				// keep the same rows on screen; from row 10 it moves to row 9.
				if (gv.RowCount == 0) return false;
				gv.Rows.RemoveAt(0);
				int index = gv.FirstDisplayedScrollingRowIndex - 1;
				// False here also means the row was removed but the view was not shifted. A caught
				// error is logged and returns false.
				if (index < 0 || index >= gv.RowCount) return false;
				gv.FirstDisplayedScrollingRowIndex = index;
			}
			catch (Exception e)
			{
				Log.Exception(e);
				return false;
			}
			return true;
		}

		/// <summary> 删除trading data的一行 </summary>
		public bool RemoveFirstDataRow()
		{
			// Removes the table's first row; unlike RemoveFirstGridViewRow, a caught error is
			// logged and then thrown again.
			try
			{
				if (rowCount == 0) return false;
				dt.Rows.RemoveAt(0);
				int index = gv.FirstDisplayedScrollingRowIndex - 1;
				if (index < 0 || index >= dt.Rows.Count) return false;
				gv.FirstDisplayedScrollingRowIndex = index;
			}
			catch (Exception e)
			{
				Log.Exception(e);
				throw e;
			}
			return true;
		}

		/// <summary> 删除gv里选中的行 </summary>
		public void RemoveSelectedRows()
		{
			// selectedKeys builds its whole list before the loop starts, so removing rows does not
			// change what is walked.
			foreach (var values in selectedKeys)
			{
				if (Contains(values))
				{
					Remove(values);
				}
			}
		}

		/// <summary> 获取key/PK指定的行，colName指定的列上的值 </summary>
		/// <param name="key">key值</param>
		/// <param name="colName">列名</param>
		/// <returns>指定的值</returns>
		public object Get(object key, string colName)
		{
			if (dt.Rows.Contains(key) == false)
			{
				throw new Exception(GetKeyNotFoundExceptionString(key));
			}
			// Field<object> turns DBNull into null.
			return dt.Rows.Find(key).Field<object>(colName);
		}

		/// <summary> 获取key/PK指定的行，colName指定的列上的值 </summary>
		/// <param name="keys">key值列表</param>
		/// <param name="colName">列名</param>
		/// <returns>指定的值</returns>
		public object Get(object[] keys, string colName)
		{
			if (dt.Rows.Contains(keys) == false)
			{
				throw new Exception(GetKeyNotFoundExceptionString(keys));
			}
			return dt.Rows.Find(keys).Field<object>(colName);
		}

		/// <summary> 获取key/PK指定的行，colName指定的列上的值 </summary>
		/// <param name="key">key值</param>
		/// <param name="colIndex">第几列</param>
		/// <returns>指定的值</returns>
		public object Get(object key, int colIndex)
		{
			if (dt.Rows.Contains(key) == false)
			{
				throw new Exception(GetKeyNotFoundExceptionString(key));
			}
			return dt.Rows.Find(key).Field<object>(colIndex);
		}

		/// <summary> 获取key/PK指定的行，colName指定的列上的值 </summary>
		/// <param name="keys">key值列表</param>
		/// <param name="colIndex">第几列</param>
		/// <returns>指定的值</returns>
		public object Get(object[] keys, int colIndex)
		{
			if (dt.Rows.Contains(keys) == false)
			{
				throw new Exception(GetKeyNotFoundExceptionString(keys));
			}
			return dt.Rows.Find(keys).Field<object>(colIndex);
		}

		/// <summary> 根据filterString进行搜索 </summary>
		public void SearchByFilterString(string searchString)
		{
			// The filter applies to the DefaultView the grid shows; a malformed expression throws
			// when it is set.
			dt.DefaultView.RowFilter = searchString;
		}

		/// <summary> 根据单个string搜索 </summary>
		public void Search(object value)
		{
			SearchByFilterString(GetSearchString(0, new object[] { value }));
		}

		/// <summary> 根据字符串搜索 </summary>
		public void Search(params object[] values)
		{
			SearchByFilterString(GetSearchString(0, values));
		}

		/// <summary> 根据已有的filter字符串添加一个filter </summary>
		public void AppendSearchString(string str)
		{
			// A non-empty filter is joined with AND: "A = 1" plus "B = 2" gives "A = 1 AND B = 2".
			if (str == "") return;
			if (dt.DefaultView.RowFilter == "")
			{
				dt.DefaultView.RowFilter = str;
			}
			else
			{
				dt.DefaultView.RowFilter += " AND " + str;
			}
		}

		/// <summary> 根据values搜索，strList为与之一一对应的比较方式 </summary>
		/// <param name="strList">比较方式如：="{0}"</param>
		/// <param name="values">需要搜索的字符串，如果有null或者空的string则跳过, 在ignoreStringList里的值也会被跳过</param>
		public void Search(List<string> strList, params object[] values)
		{
			// Column 0 is matched against strList with IN and the values against columns 1 onward:
			// strList {"a","b"} with value "x" on a string column Name gives "<col0> in ('a','b')
			// AND Name like '%x%'".
			var retStrList = new List<string>();
			retStrList.Add(GetSearchString(0, strList));
			retStrList.Add(GetSearchString(1, values));
			// An empty part, where every value is skipped, is left out, as AppendSearchString does.
			retStrList.RemoveAll(string.IsNullOrEmpty);
			SearchByFilterString(string.Join(" AND ", retStrList));
		}

		/// <summary> 判断grid view里是否存在key/PK为key值的行 </summary>
		/// <param name="key">key值</param>
		public bool Contains(object key)
		{
			return dt.Rows.Contains(key);
		}

		/// <summary> 判断grid view里是否存在key/PK为key值列表的行 </summary>
		/// <param name="keys">key值列表</param>
		public bool Contains(object[] keys)
		{
			return dt.Rows.Contains(keys);
		}

		/// <summary> colIndex指定的列的值在 valueList 里面的搜索 </summary>
		public string GetSearchString(int colIndex, List<string> valueList)
		{
			// Single quotes in the values are doubled; the column name is used as it stands,
			// without brackets, and an empty list gives in ('').
			return string.Format("{0} in ('{1}')", dt.Columns[colIndex].ColumnName
				, string.Join("','", valueList.ConvertAll(v => v == null ? v : v.Replace("'", "''"))));
		}

		/// <summary> 从startColIndex开始的每一列的值进行查询, filterValues只能是string/正数 </summary>
		/// <param name="startColIndex">从第几列开始比较</param>
		public string GetSearchString(int startColIndex, params object[] values)
		{
			var strList = new List<string>();

			// Value i goes to column startColIndex + i, and the loop stops at the last column.
			for (int i = 0; i < values.Length && i + startColIndex < dt.Columns.Count; i++)
			{
				string originStr = values[i] == null ? null : values[i].ToString();

				//跳过空字符串
				if (originStr == null || originStr == "" || ignoredStringList.Contains(originStr)) continue;

				Type tp = dt.Columns[i + startColIndex].DataType;

				if (tp == typeof(string))
				{
					// String columns match on a substring with like '%…%'; other types compare
					// with = against the value's ToString text, without quotes.
					strList.Add(string.Format("{0} like '%{1}%'", dt.Columns[i + startColIndex].ColumnName, originStr.Replace("'", "''")));
				}
				else
				{
					strList.Add(string.Format("{0} = {1}", dt.Columns[i + startColIndex].ColumnName, originStr));
				}
			}

			if (strList.Count == 0) return "";

			return string.Join(" AND ", strList);
		}

		/// <summary> 滚动到底部 </summary>
		public void ScrollDownToBottom()
		{
			// Unlike Pause and StartUIUpdate, this marshals with BeginInvoke and does not wait.
			if (gv.RowCount == 0) return;

			if (gv.InvokeRequired)
			{
				gv.BeginInvoke(new EventCallBack(ScrollDownToBottom));
				return;
			}

			//滚动到表格底部
			gv.FirstDisplayedScrollingRowIndex = gv.RowCount - 1;
		}

		/// <summary> 判断gv的选中行和内部数据第几行相同 </summary>
		public bool IsTheSameRow(DataGridViewRow dgvr, DataRow dr)
		{
			// Compares each primary key column as text; the grid cells are looked up by the
			// table's column names, so the grid columns must use the same names.
			foreach (DataColumn dc in dt.PrimaryKey)
			{
				if (dgvr.Cells[dc.ColumnName].Value.ToString() != dr[dc.ColumnName].ToString())
				{
					return false;
				}
			}
			return true;
		}

		/// <summary> 键值不存在exception </summary>
		private string GetKeyNotFoundExceptionString(object value)
		{
			return GetKeyNotFoundExceptionString(new object[] { value });
		}

		/// <summary> 键值不存在exception </summary>
		private string GetKeyNotFoundExceptionString(object[] values)
		{
			return string.Format("{0} is not found.", GetPrimaryKeyString(values));
		}

		/// <summary> 键值已经存在exception </summary>
		private string GetAlreadyExistExceptionString(object value)
		{
			return string.Format("{0} is already existed.", GetPrimaryKeyString(value));
		}

		/// <summary> 键值已经存在exception </summary>
		private string GetAlreadyExistExceptionString(object[] values)
		{
			string s = GetPrimaryKeyString(values);
			return string.Format("{0} is already existed.", s);
		}

		/// <summary> 返回所有键的名字 </summary>
		private string GetPrimaryKeyString(object value)
		{
			return GetPrimaryKeyString(new object[] { value });
		}

		/// <summary> 返回所有键的名字 </summary>
		private string GetPrimaryKeyString(object[] values)
		{
			string s = "";
			for (int i = 0; i < dt.PrimaryKey.Length; i++)
			{
				DataColumn dc = dt.PrimaryKey[i];
				s += dc.ColumnName + ":";
				s += string.Format("{0} ", values[i]);
			}
			return s;
		}

		/// <summary> 拼接两个数组 </summary>
		private object[] MergeArray(object[] a, object[] b)
		{
			// Copies a first and then b, so the key values come before the other columns in the
			// new row.
			object[] c = new object[a.Length + b.Length];
			a.CopyTo(c, 0);
			b.CopyTo(c, a.Length);
			return c;
		}

		IEnumerator<DataGridViewRow> IEnumerable<DataGridViewRow>.GetEnumerator()
		{
			// Walks gv.Rows, so the grid's row order is used here rather than the table's.
			return new DataGridViewRowEnumerator(gv.Rows);
		}
	}
}
