using System;
using System.Collections.Generic;
using CytaTro.Server.DraroTec;
using RoyalDocument;

namespace DraroTec.ManagementEndpoint.Module
{
    /// <summary>
    /// Builds a command's answer as SharedUtils reads it: a Result table of the declared columns
    /// and listed rows, and a Metadata table with the visible columns and the status.
    /// </summary>
    public class ResponseBuilder
    {
        private readonly RUDataTable result = new RUDataTable(SharedUtils.DATATABLE_RESULT);
        private readonly RUDataTable metadata = new RUDataTable(SharedUtils.DATATABLE_METADATA);
        private readonly List<string> visibleColumns = new List<string>();

        public ResponseBuilder()
        {
            metadata.Columns.Add(new RUDataColumn { Name = "Key", DataType = typeof(string).FullName });
            metadata.Columns.Add(new RUDataColumn { Name = "Value", DataType = typeof(string).FullName, AllowDBNull = true });
            RUDataSet.Tables.Add(result);
            RUDataSet.Tables.Add(metadata);
        }

        public RUDataSet RUDataSet { get; } = new RUDataSet();

        /// <summary>
        /// Declares the next column; a visible one joins the VisibleColumns metadata.
        /// </summary>
        public void AddPropertyInformationEntry(string name, string displayName, Type type, bool visible, bool allowNull)
        {
            result.Columns.Add(new RUDataColumn { Name = name, DataType = type.FullName, AllowDBNull = allowNull });
            if (visible)
            {
                visibleColumns.Add(name);
                SetMetadata(SharedUtils.METADATA_VISIBLECOLUMNS, string.Join(";", visibleColumns));
            }
        }

        /// <summary>
        /// Adds a row, its values in the order of the declared columns.
        /// </summary>
        public void AddListEntry(params object[] values)
        {
            RUDataRow row = new RUDataRow();
            row.ItemArray.AddRange(values);
            result.Rows.Add(row);
        }

        public void SetStatus(int status)
        {
            SetMetadata(SharedUtils.METADATA_RETURNCODE, status.ToString());
        }

        private void SetMetadata(string key, string value)
        {
            metadata.Rows.RemoveAll(row => Equals(row[0], key));
            RUDataRow row = new RUDataRow();
            row.ItemArray.AddRange(new object[] { key, value });
            metadata.Rows.Add(row);
        }
    }
}
