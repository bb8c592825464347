using System.Data;
using Newtonsoft.Json.Linq;

namespace SalesforceConnector
{
    partial class SalesforceDatasource
    {
        /// <summary>
        /// Populate a row from a Salesforce record
        /// </summary>
        private static void FillRowInfo(DataRow row, JToken item)
        {
            // A property missing from the record gives null, which SetColumnValue turns into
            // DBNull, false, or an unset cell.
            foreach (DataColumn column in row.Table.Columns)
            {
                SetColumnValue(row, column.ColumnName, item[column.ColumnName]?.ToString());
            }
        }
    }
}
