using System.Collections.Generic;

namespace RoyalDocument
{
    /// <summary>
    /// A result set as it travels between client and server: named tables of typed columns and
    /// rows. It is serialized as XML, so values of types the reader does not know arrive as
    /// XmlNode arrays.
    /// </summary>
    public class RUDataSet
    {
        public RUDataTableCollection Tables { get; } = new RUDataTableCollection();
    }

    public class RUDataTableCollection : List<RUDataTable>
    {
        /// <summary>
        /// The table of that name, or null.
        /// </summary>
        public RUDataTable this[string tableName] => Find(table => table.TableName == tableName);
    }

    public class RUDataTable
    {
        public RUDataTable()
        {
        }

        public RUDataTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; set; }

        public List<RUDataColumn> Columns { get; } = new List<RUDataColumn>();

        public List<RUDataRow> Rows { get; } = new List<RUDataRow>();

        /// <summary>
        /// Appends the other table's rows to this one.
        /// </summary>
        public void Merge(RUDataTable table)
        {
            Rows.AddRange(table.Rows);
        }
    }

    public class RUDataColumn
    {
        public string Name { get; set; }

        public bool AllowDBNull { get; set; }

        public bool ReadOnly { get; set; }

        /// <summary>
        /// The name of the column's type, as Type.GetType reads it.
        /// </summary>
        public string DataType { get; set; }
    }

    public class RUDataRow
    {
        public List<object> ItemArray { get; } = new List<object>();

        public object this[int index] => ItemArray[index];
    }
}
