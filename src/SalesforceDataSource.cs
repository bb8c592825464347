/*
 * Exposes Salesforce objects and picklists to the host datasource framework as DataTables,
 * choosing behaviour by comparing the requested object-type GUID with two fields. For objects,
 * GetData first obtains a schema, either from a bracketed column list in the query or from a
 * cached or fetched object description. It then builds "SELECT … FROM … WHERE" text from that
 * schema and the filter tree, and loads each returned JSON token into a new row. Picklist values
 * come from the helper and are filtered locally through a DataView, using the same where-clause
 * builder. Schemas and object-name lists are kept in the process-wide default MemoryCache under
 * keys built from the connection string's token value.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Diagnostics;
using Intelledox.Datasource;
using Intelledox.Model;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace SalesforceConnector
{
    partial class SalesforceDatasource : DatasourceProvider
    {
        /// <summary>
        /// GetData, GetSchema and ObjectList compare against this GUID to take the object path;
        /// ObjectTypes advertises it to the host.
        /// </summary>
        private Guid _objectType_SfObject = new Guid("96a6d865-2160-491d-8b69-de595ed06ae2");
        /// <summary>
        /// GetData takes the picklist path only on an exact match with this GUID, but GetSchema
        /// returns the picklist schema for any GUID other than the object one.
        /// </summary>
        private Guid _objectType_SfPicklist = new Guid("c0f05b11-d421-47fc-a036-510007559f06");
        /// <summary>
        /// MemoryCache.Default is shared by the whole process, so entries outlive this instance;
        /// the "salesforce-schema-" and "salesforce-objectlist-" key prefixes keep the two kinds of
        /// entry apart.
        /// </summary>
        private ObjectCache _cache = MemoryCache.Default;
        /// <summary>
        /// Used as a sliding expiry, so a cached entry is evicted once 60 seconds pass without it
        /// being accessed.
        /// </summary>
        private double _cacheSlidingExpirationSeconds = 60;

        /// <summary>
        /// Key fields are the schema columns themselves, so the caller gets exactly what GetSchema
        /// returns.
        /// </summary>
        public override DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            return GetSchema(connectionString, query, objectType, criteria, username, password, windowsAuthentication);
        }

        /// <summary>
        /// Run query and return results
        /// </summary>
        public override DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            // Stays null when objectType matches neither GUID, so the caller then receives null.
            DataTable result = null;

            if (objectType == _objectType_SfObject)
            {
                // Passes true, which GetSalesforceSchema inverts, so the helper built for a schema
                // fetch here gets false as its last argument.
                result = GetSalesforceSchema(connectionString, query, objectType, criteria, username, password, true);
                var columnsToSelect = new List<string>();

                // The query may carry a column list after the object name, e.g. "Account
                // [Id|Name]" gives selectList "Id|Name", columns Id and Name, and query "Account".
                if (query.Contains('[') &&
                    query.Contains(']'))
                {
                    // A selection of columns has been specified.
                    string selectList = query.Substring(query.IndexOf('[')).Replace("]", "").Replace("[", "").Trim();
                    // The pipe wins whenever one is present; the comma is used only when there is
                    // no pipe at all, so "A,B|C" splits into "A,B" and "C".
                    char separator = '|';
                    if (selectList.Contains(",") && !selectList.Contains("|"))
                        separator = ',';

                    foreach (string column in selectList.Split(new char[] { separator },
                        StringSplitOptions.RemoveEmptyEntries))
                    {
                        columnsToSelect.Add(column.Trim());
                    }

                    // Leaves only the text before the bracket, so it can be used as the FROM
                    // target.
                    query = query.Substring(0, query.IndexOf('[')).Trim();
                }

                var sfQuery = string.Empty;
                // With no explicit list every schema column is selected, e.g. a schema of Id and
                // Name gives "SELECT Id, Name".
                if (columnsToSelect.Count == 0)
                {
                    sfQuery = "SELECT " + String.Join(", ",
                    result.Columns.Cast<DataColumn>().Select(x => x.ColumnName));

                }
                else
                {
                    sfQuery = "SELECT " + String.Join(", ", columnsToSelect);
                }

                // Add from
                sfQuery = sfQuery + " FROM " + query;

                // The schema's column types decide how each filter value is quoted. A null
                // criteria throws inside the builder, where it is logged and turned into an empty
                // string, so no WHERE is appended.
                var whereClause = ApplyWhereClauseRecursive(criteria, result);
                if (!String.IsNullOrEmpty(whereClause))
                {
                    sfQuery = sfQuery + " WHERE " + whereClause;
                }

                var salesforceHelper = new SalesforceHelper(connectionString, username, password, true);

                // BeginLoadData suspends notifications, index maintenance and constraints while
                // rows are added; EndLoadData turns them back on and can throw if the loaded rows
                // break a constraint.
                result.BeginLoadData();
                foreach (JToken item in salesforceHelper.ReadObject(sfQuery))
                {
                    var row = result.NewRow();
                    FillRowInfo(row, item);
                    result.Rows.Add(row);
                }

                result.EndLoadData();
            }
            else if (objectType == _objectType_SfPicklist)
            {
                // This helper is built with false as its last argument, unlike the object path,
                // which uses true.
                var salesforceHelper = new SalesforceHelper(connectionString, username, password, false);
                // The object-type GUID, not the picklist one, is passed along with the query and
                // the fixed six-column picklist schema from GetSchema.
                result = salesforceHelper.GetPicklistValues(_objectType_SfObject, query,
                        GetSchema(connectionString, query, objectType, criteria, username, password, windowsAuthentication));

                // Picklist values are already in memory, so the filter is applied locally as a
                // DataView RowFilter expression built by the same clause builder.
                ApplyFilterCriteria(ref result, criteria);
            }

            return result;
        }

        /// <summary>
        /// The ref parameter lets the filtered copy replace the caller's table. With null criteria
        /// the table is returned untouched.
        /// </summary>
        private void ApplyFilterCriteria(ref DataTable data, DataFilter criteria)
        {
            string filterText = "";

            try
            {
                if (criteria != null)
                {
                    DataView view = new DataView(data);
                    filterText = ApplyWhereClauseRecursive(criteria, data);
                    view.RowFilter = filterText;
                    // ToTable builds a new table holding only the rows that pass RowFilter, in the
                    // view's order.
                    data = view.ToTable();
                }
            }
            catch
            {
                //Ignore filter error
            }
        }

        /// <summary>
        /// The whole result is materialised by GetData first; the reader then walks the in-memory
        /// rows.
        /// </summary>
        public override IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            var dataTable = GetData(connectionString, query, objectType, criteria, username, password, windowsAuthentication);
            return dataTable.CreateDataReader();
        }


        /// <summary>
        /// Returns a datatable representing the schema of a query
        /// </summary>
        public override DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            DataTable resultTable = null;

            // Only the object type consults Salesforce; every other GUID falls through to the
            // fixed picklist columns without any remote call.
            if (objectType == _objectType_SfObject)
            {
                resultTable = GetSalesforceSchema(connectionString, query, objectType, criteria, username, password, false);
            }
            else
            {
                resultTable = new DataTable();
                resultTable.Columns.Add(new DataColumn("active", typeof(bool)));
                resultTable.Columns.Add(new DataColumn("defaultValue", typeof(bool)));
                resultTable.Columns.Add(new DataColumn("label", typeof(string)));
                resultTable.Columns.Add(new DataColumn("value", typeof(string)));
                resultTable.Columns.Add(new DataColumn("controllerValue", typeof(string)));
                resultTable.Columns.Add(new DataColumn("controllerLabel", typeof(string)));
            }
            return resultTable;
        }

        /// <summary>
        /// Gets the schema information from Salesforce (with a local cache)
        /// </summary>
        private DataTable GetSalesforceSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool useDbCache = false)
        {
            DataTable resultTable = null;
            if (objectType == _objectType_SfObject)
            {
                // A bracketed list produces columns added by name only, which DataTable types as
                // string; no remote call or caching happens. Filters on these columns therefore
                // always take the quoted string branches of ComparisonSQL.
                if (query.Contains('[') &&
                    query.Contains(']'))
                {
                    resultTable = new DataTable();

                    string selectList = query.Substring(query.IndexOf('[')).Replace("]", "").Replace("[", "").Trim();
                    char separator = '|';
                    if (selectList.Contains(",") && !selectList.Contains("|"))
                        separator = ',';

                    foreach (string column in selectList.Split(new char[] { separator }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        resultTable.Columns.Add(column.Trim());
                    }

                    return resultTable;
                }


                // Returns an empty string when the connection string has no token key, which
                // disables caching below.
                var token = ExtractConnectionStringValue(connectionString, "token");

                // For example, token "abc" and query "Account" give
                // "salesforce-schema-abc-Account", so each token and object pair is cached
                // separately.
                string cacheKey = "salesforce-schema-" + token + "-" + query;

                if (!string.IsNullOrEmpty(token) && _cache.Contains(cacheKey))
                {
                    // A copy is handed out so that rows GetData later adds to the result never
                    // reach the cached table.
                    resultTable = ((DataTable)_cache[cacheKey]).Copy();
                }
                else
                {
                    // The helper's last argument is the inverse of useDbCache, so GetData (true)
                    // passes false and GetSchema (false) passes true.
                    var salesforceHelper = new SalesforceHelper(connectionString, username, password, !useDbCache);
                    resultTable = salesforceHelper.GetObjectSchema(objectType, query);
                    if (!string.IsNullOrEmpty(token))
                    {
                        var policy = new CacheItemPolicy();
                        policy.SlidingExpiration = TimeSpan.FromSeconds(_cacheSlidingExpirationSeconds);
                        // Add leaves an existing entry in place if another call stored the key
                        // first; the stored copy stays independent of the table returned here.
                        _cache.Add(cacheKey, resultTable.Copy(), policy);
                    }
                }
            }
            return resultTable;
        }

        /// <summary>
        /// Searches for tables/objects, using a prefix string to help narrow down the result
        /// </summary>
        public override string[] ObjectList(string connectionString, Guid objectType, string username, string password,
            bool windowsAuthentication, string prefixText)
        {
            var names = new List<string>();

            if (objectType == _objectType_SfObject)
            {
                // An empty connection string yields an empty list, which is still sorted and
                // prefix-filtered below.
                if (!string.IsNullOrEmpty(connectionString))
                {
                    var token = ExtractConnectionStringValue(connectionString, "token");

                    string cacheKey = "salesforce-objectlist-" + token;

                    if (!string.IsNullOrEmpty(token) && _cache.Contains(cacheKey))
                    {
                        // The cached list instance itself is used, so the Sort below reorders the
                        // very list held in the cache.
                        names = (List<string>)_cache[cacheKey];
                    }
                    else
                    {
                        var salesforceHelper = new SalesforceHelper(connectionString, username, password, true);
                        foreach (var item in salesforceHelper.GetObjectTypes())
                        {
                            names.Add(item.name);
                        }

                        if (!string.IsNullOrEmpty(token))
                        {
                            var policy = new CacheItemPolicy();
                            policy.SlidingExpiration = TimeSpan.FromSeconds(_cacheSlidingExpirationSeconds);
                            // The list is stored by reference, so the Sort that follows also sorts
                            // the cached copy.
                            _cache.Add(cacheKey, names, policy);
                        }
                    }
                }
            }

            // List.Sort uses the default culture-sensitive string comparer.
            names.Sort();

            string[] result;
            if (!string.IsNullOrEmpty(prefixText))
            {
                // Percent signs are stripped, so "Acc%" acts as the plain prefix "Acc", matched
                // case-insensitively.
                prefixText = prefixText.Replace("%", "");
                result = names.Where(item => item.StartsWith(prefixText, StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            else
            {
                result = names.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Returns both supported types; GetData, GetSchema and ObjectList recognise these GUIDs.
        /// </summary>
        public override ObjectType[] ObjectTypes()
        {
            return new ObjectType[] { 
                new ObjectType(_objectType_SfObject, "Salesforce Object", true, true),
                new ObjectType(_objectType_SfPicklist, "Picklist", false, true)
                };
        }

        /// <summary>
        /// Tests that we can connect to the database using this provider.
        /// </summary>
        public override bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication)
        {
            var salesforceHelper = new SalesforceHelper(connectionString, userName, password, true);
            return true;
        }

        /// <summary>
        /// DbConnectionStringBuilder parses "key=value;" pairs and matches keys case-insensitively;
        /// a missing key gives an empty string, and a malformed string makes the ConnectionString
        /// setter throw.
        /// </summary>
        private string ExtractConnectionStringValue(string connectionString, string key)
        {
            string result = string.Empty;
            DbConnectionStringBuilder dbBuilder = new DbConnectionStringBuilder();
            dbBuilder.ConnectionString = connectionString;

            if (dbBuilder.ContainsKey(key))
                result = dbBuilder[key].ToString();

            return result;
        }
        
        /// <summary>
        /// Filter for data
        /// </summary>
        protected string ApplyWhereClauseRecursive(DataFilter criteria, DataTable schema)
        {
            // Walks the DataFilter tree depth first and returns an empty string when nothing
            // usable is found.
            string whereClause = "";
            try
            {
                // Compound joins its children with AND and AnyCompound with OR. Empty child
                // results are skipped and the group is parenthesised, e.g. children "a = 1", "",
                // "b = 2" under AnyCompound give "(a = 1 OR b = 2)".
                if (criteria.DataFilterType == ClauseType.Compound || criteria.DataFilterType == ClauseType.AnyCompound)
                {
                    string compoundWhereClause = "";
                    string tempWhere = null;
                    string compoundText = "";
                    foreach (DataFilter subMultiAns in criteria.SubFilters)
                    {
                        tempWhere = ApplyWhereClauseRecursive(subMultiAns, schema);
                        if (!string.IsNullOrEmpty(tempWhere))
                        {
                            if (!string.IsNullOrEmpty(compoundWhereClause))
                            {
                                // compoundText is set only after the first non-empty child, so a
                                // separator goes before each later child and never before the
                                // first.
                                compoundWhereClause += compoundText + tempWhere;
                            }
                            else
                            {
                                compoundWhereClause = tempWhere;
                            }

                            if (criteria.DataFilterType == ClauseType.Compound)
                                compoundText = " AND ";
                            else
                                compoundText = " OR ";
                        }
                    }

                    if (compoundWhereClause.Length > 0)
                    {
                        whereClause = "(" + compoundWhereClause + ")";
                    }
                }
                else if (criteria.DataFilterType == ClauseType.SimpleComparison)
                {
                    // A null FieldValue contributes no condition, so the parent group just skips
                    // it.
                    if (criteria.FieldValue != null)
                    {
                        whereClause = ComparisonSQL(criteria, schema);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and the empty initial value is returned, which discards
                // the clause for this whole subtree.
                LogEvent(ex.ToString(), EventLogEntryType.Error);
            }

            return whereClause;
        }

        /// <summary>
        /// Returns an empty string when the field is not in the schema, so filters on unknown
        /// columns drop out of the clause.
        /// </summary>
        protected virtual string ComparisonSQL(DataFilter criteria, DataTable schema)
        {
            string sql = null;
            bool fieldBeforeClause = true;
            if (schema.Columns.Contains(criteria.FieldName))
            {
                DataColumn column = schema.Columns[criteria.FieldName];
                // An int column is left unquoted only when the value parses as an int; otherwise
                // the value falls to the quoted string handling in the last branch.
                if (column.DataType == typeof(int) && int.TryParse(criteria.FieldValue, out _))
                {
                    sql = GetComparisonTypeSignVal(criteria, out fieldBeforeClause, false);
                }
                else if (column.DataType == typeof(DateTime) && DateTime.TryParse(criteria.FieldValue, out _))
                {
                    // The reformatted date is written back into criteria.FieldValue, so the
                    // DataFilter object passed in keeps the new text after this call.
                    criteria.FieldValue = DateTime.Parse(criteria.FieldValue).ToString("yyyy-MM-dd HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentCulture);
                    sql = GetComparisonTypeSignVal(criteria, out fieldBeforeClause, true);
                }
                else if (column.DataType == typeof(bool) && bool.TryParse(criteria.FieldValue, out _))
                {
                    sql = GetComparisonTypeSignVal(criteria, out fieldBeforeClause, false);
                }
                else
                {
                    // In this branch a value containing "%" always becomes a LIKE, whatever
                    // CompareType is, e.g. "Ac%" gives " like 'Ac%'".
                    if (criteria.FieldValue.IndexOf('%') > -1)
                    {
                        sql = " like '" + EscapeText(criteria.FieldValue) + "'";
                    }
                    else
                    {
                        sql = GetComparisonTypeSignVal(criteria, out fieldBeforeClause, true);
                    }
                }
            }

            if (!string.IsNullOrEmpty(sql))
            {
                // For InString-style signs the field goes on the right as a wrapped pattern, e.g.
                // "'abc' like '%'+Name+'%'".
                return fieldBeforeClause ?
                    (FixFieldName(criteria.FieldName) + sql) :
                    (sql + " '%'+" + FixFieldName(criteria.FieldName) + "+'%'");
            }
            return "";
        }

        protected virtual string FixFieldName(string value)
        {
            // Names with a space or hyphen are bracketed, e.g. "Due Date" becomes "[Due Date]".
            if (value.IndexOf(' ') > -1 || value.IndexOf('-') > -1)
            {
                return "[" + value + "]";
            }

            return value;
        }

        protected string GetComparisonTypeSignVal(DataFilter multiAnswer, out bool fieldBeforeClause, bool isQuoted)
        {
            // Only InString and NotInString set this to false.
            fieldBeforeClause = true;
            switch (multiAnswer.CompareType)
            {
                case ComparisonType.Begins:
                    return " like '" + EscapeText(multiAnswer.FieldValue) + "%'";
                case ComparisonType.Contains:
                    return " like '%" + EscapeText(multiAnswer.FieldValue) + "%'";
                case ComparisonType.DoesNotContain:
                    return " not like '%" + EscapeText(multiAnswer.FieldValue) + "%'";
                case ComparisonType.Ends:
                    return " like '%" + EscapeText(multiAnswer.FieldValue) + "'";
                case ComparisonType.GreaterThan:
                    // Values that parse as int are never treated as dates. For a date on day D,
                    // "greater than" becomes ">= midnight of D+1", so any time during D itself is
                    // excluded.
                    if (!int.TryParse(multiAnswer.FieldValue, out _)
                        && DateTime.TryParse(multiAnswer.FieldValue, out _))
                    {
                        return " >= '" + Convert.ToDateTime(multiAnswer.FieldValue).Date.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentCulture) + "'";
                    }
                    else
                    {
                        if (isQuoted)
                        {
                            return " > '" + EscapeText(multiAnswer.FieldValue) + "'";
                        }
                        else
                        {
                            return " > " + EscapeText(multiAnswer.FieldValue);
                        }
                    }
                // For a date on day D this becomes ">= midnight of D", so the whole of D is
                // included.
                case ComparisonType.GreaterThanSame:
                    if (!int.TryParse(multiAnswer.FieldValue, out _)
                        && DateTime.TryParse(multiAnswer.FieldValue, out _))
                    {
                        return " >= '" + Convert.ToDateTime(multiAnswer.FieldValue).Date.ToString("yyyy-MM-dd HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentCulture) + "'";
                    }
                    else
                    {
                        if (isQuoted)
                        {
                            return " >= '" + EscapeText(multiAnswer.FieldValue) + "'";
                        }
                        else
                        {
                            return " >= " + EscapeText(multiAnswer.FieldValue);
                        }
                    }
                // For a date on day D this becomes "< midnight of D", so the whole of D is
                // excluded.
                case ComparisonType.LessThan:
                    if (!int.TryParse(multiAnswer.FieldValue, out _)
                        && DateTime.TryParse(multiAnswer.FieldValue, out _))
                    {
                        return " < '" + Convert.ToDateTime(multiAnswer.FieldValue).Date.ToString("yyyy-MM-dd HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentCulture) + "'";
                    }
                    else
                    {
                        if (isQuoted)
                        {
                            return " < '" + EscapeText(multiAnswer.FieldValue) + "'";
                        }
                        else
                        {
                            return " < " + EscapeText(multiAnswer.FieldValue);
                        }
                    }
                // For a date on day D this becomes "< midnight of D+1", so every time during D is
                // included.
                case ComparisonType.LessThanSame:
                    if (!int.TryParse(multiAnswer.FieldValue, out _)
                        && DateTime.TryParse(multiAnswer.FieldValue, out _))
                    {
                        return " < '" + Convert.ToDateTime(multiAnswer.FieldValue).Date.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentCulture) + "'";
                    }
                    else
                    {
                        if (isQuoted)
                        {
                            return " <= '" + EscapeText(multiAnswer.FieldValue) + "'";
                        }
                        else
                        {
                            return " <= " + EscapeText(multiAnswer.FieldValue);
                        }
                    }
                // Excludes the whole day D, from 00:00:00 through 23:59:59.
                case ComparisonType.NotEquals:
                    if (!int.TryParse(multiAnswer.FieldValue, out _)
                        && DateTime.TryParse(multiAnswer.FieldValue, out _))
                    {
                        return " not between '" + Convert.ToDateTime(multiAnswer.FieldValue).Date.ToString("yyyy-MM-dd HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentCulture) + "' and '" + Convert.ToDateTime(multiAnswer.FieldValue).Date.AddDays(1).AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentCulture) + "'";
                    }
                    else
                    {
                        if (isQuoted)
                        {
                            return " <> '" + EscapeText(multiAnswer.FieldValue) + "'";
                        }
                        else
                        {
                            return " <> " + EscapeText(multiAnswer.FieldValue);
                        }
                    }
                // The value becomes the left operand; ComparisonSQL appends the field wrapped in
                // '%' wildcards after "like".
                case ComparisonType.InString:
                    fieldBeforeClause = false;
                    return "'" + EscapeText(multiAnswer.FieldValue) + "' like ";
                case ComparisonType.NotInString:
                    fieldBeforeClause = false;
                    return "'" + EscapeText(multiAnswer.FieldValue) + "' not like ";
                // Equality for a date on day D matches any time from 00:00:00 through 23:59:59 of
                // D.
                default:
                    if (!int.TryParse(multiAnswer.FieldValue, out _)
                        && DateTime.TryParse(multiAnswer.FieldValue, out _))
                    {
                        return " between '" + Convert.ToDateTime(multiAnswer.FieldValue).Date.ToString("yyyy-MM-dd HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentCulture) + "' and '" + Convert.ToDateTime(multiAnswer.FieldValue).Date.AddDays(1).AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss", System.Threading.Thread.CurrentThread.CurrentCulture) + "'";
                    }
                    else
                    {
                        if (isQuoted)
                        {
                            // There is no leading space, so the field name is joined straight on,
                            // e.g. "Name= 'x'".
                            return "= '" + EscapeText(multiAnswer.FieldValue) + "'";
                        }
                        else
                        {
                            return " = " + EscapeText(multiAnswer.FieldValue);
                        }
                    }
            }
        }

        protected string EscapeText(string value)
        {
            // Backslashes are doubled and single quotes doubled, e.g. O'Brien becomes O''Brien.
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Populate datatable
        /// </summary>
        private static void SetColumnValue(DataRow currentRow, string columnName, string value)
        {
            // Columns missing from the table are ignored. String columns take the raw value. Empty
            // values become DBNull where allowed; otherwise bool columns get false and other types
            // are left unset.
            try
            {
                if (currentRow.Table.Columns.Contains(columnName))
                {
                    if (currentRow.Table.Columns[columnName].DataType == typeof(string))
                    {
                        currentRow[columnName] = value;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(value) && currentRow.Table.Columns[columnName].AllowDBNull)
                        {
                            currentRow[columnName] = DBNull.Value;
                        }
                        else if (string.IsNullOrEmpty(value))
                        {
                            if (currentRow.Table.Columns[columnName].DataType == typeof(bool))
                                currentRow[columnName] = false;
                        }
                        else if (currentRow.Table.Columns[columnName].DataType == typeof(decimal))
                        {
                            //If value contains scientific notation, convert
                            if (value.IndexOf("E",
                                StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                // Scientific notation is parsed through double first, e.g. "1.5E3"
                                // becomes 1500.
                                currentRow[columnName] = Convert.ToDecimal(Convert.ToDouble(value));
                            }
                            else
                            {
                                currentRow[columnName] = Convert.ToDecimal(value);
                            }
                        }
                        else if (currentRow.Table.Columns[columnName].DataType == typeof(DateTime))
                        {
                            try
                            {
                                // Parsing with en-US fixes month/day order regardless of the
                                // server culture; an unparseable date leaves the cell unset.
                                System.Globalization.CultureInfo us = new System.Globalization.CultureInfo("en-US");
                                DateTime dtResult = DateTime.Parse(value, us);
                                currentRow[columnName] = dtResult;
                            }
                            catch { }
                        }
                        else
                        {
                            currentRow[columnName] = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Other conversion failures are rethrown as the datasource exception, with the
                // original exception as the inner exception.
                throw new IntelledoxDatasourceException(String.Format("Error populating datatable", ex.Message), ex);
            }
        }
    }
}
