/*
 * Wraps a tabular query result held as a list of rows, each a list of cell values, alongside a
 * list of column names whose positions match the cell positions. Cells are read by row and column
 * index or by column name, and the generic getters convert them with Convert.ChangeType. The row
 * indexer hands out a MySQLSelectionRow that reads the same row list and name list, so name
 * lookups on a row and on the selection agree.
 */
using System;
using System.Collections.Generic;

namespace CaldaTix.DBConnect
{
    public class MySQLSelection
    {
        private readonly List<List<object>> results = new List<List<object>>();

        private readonly List<string> rowNames = new List<string>();
        /// <summary>
        /// Stores the given lists themselves rather than copies, so later changes the caller makes
        /// to them show up here.
        /// </summary>
        public MySQLSelection(List<List<object>> source, List<string> row_names)
        {
            this.results = source;
            this.rowNames = row_names;
        }
        public MySQLSelection() { }

        public MySQLSelectionRow this[int RowIndex]
        {
            get
            {
                return new MySQLSelectionRow(this.results[RowIndex], this.rowNames);
            }
        }

        public int RowsCount
        {
            get
            {
                return this.results.Count;
            }
        }

        public int ColumnsCount
        {
            get
            {
                return this.rowNames.Count;
            }
        }

        public object this[int RowIndex, int ColumnIndex]
        {
            get
            {
                return this.results[RowIndex][ColumnIndex];
            }
        }

        public object this[int RowIndex, string ColumnName]
        {
            get
            {
                // An unknown column name makes IndexOf return -1, so the list indexer throws
                // ArgumentOutOfRangeException; every lookup by name in both classes behaves this
                // way.
                return this[RowIndex, this.rowNames.IndexOf(ColumnName)];
            }
        }

        public T GetValue<T>(int RowIndex, int ColumnIndex)
        {
            return (T)Convert.ChangeType(this.results[RowIndex][ColumnIndex], typeof(T));
        }

        public T GetValue<T>(int RowIndex, string ColumnName)
        {
            return GetValue<T>(RowIndex, this.rowNames.IndexOf(ColumnName));
        }

        public T GetNullableValue<T>(int RowIndex, string ColumnName)
        {
            int indexOfColumn = this.rowNames.IndexOf(ColumnName);
            var type = typeof(T);
            // For Nullable<U>, a null cell returns null; otherwise the value is converted to U,
            // because ChangeType cannot target Nullable<U>. For T = int? and a cell holding a long
            // 5, the target type becomes Int32 and 5 comes back as int?.
            if (type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                if(this.results[RowIndex][indexOfColumn] == null)
                {
                    return default(T);
                }
                type = Nullable.GetUnderlyingType(type);
            }
            return (T)Convert.ChangeType(this.results[RowIndex][indexOfColumn], type);
        }

        public string[] GetColumns()
        {
            return this.rowNames.ToArray();
        }

        /// <summary>
        /// Appends the other selection's rows as they are and adds only column names not yet
        /// present, so names stay unique.
        /// </summary>
        public void Merge(MySQLSelection selection)
        {
            this.results.AddRange(selection.results);
            foreach (var item in selection.rowNames)
            {
                if (!this.rowNames.Contains(item))
                {
                    this.rowNames.Add(item);
                }
            }
        }
    }

    public class MySQLSelectionRow
    {
        public MySQLSelectionRow(List<object> objects, List<string> row_names)
        {
            items = objects;
            rownames = row_names;
        }
        private List<object> items {get;set;}
        private List<string> rownames { get; set; }

        public object this[int Index]
        {
            get
            {
                return items[Index];
            }
        }

        public object this[string ColumnName]
        {
            get
            {
                return items[rownames.IndexOf(ColumnName)];
            }
        }

        public T GetValue<T>(int Index)
        {
            return (T)Convert.ChangeType(this.items[Index], typeof(T));
        }

        public T GetValue<T>(string ColumnName)
        {
            return GetValue<T>(this.rownames.IndexOf(ColumnName));
        }
        
    }
}
