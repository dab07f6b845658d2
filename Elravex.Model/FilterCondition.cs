/*
 * Stores a filter setting per key in the main SQLite database, with the whole object kept as JSON
 * in the Value column. Save looks up the row by Key and either rewrites that row's JSON or inserts
 * the given object. Load finds the row and builds a new object from its JSON, so the sort, order,
 * media and source settings travel only inside that JSON.
 */
using System;
using System.Linq;
using Elravex.SQLite;
using Elravex.Utils;
using Elravex.Utils.Extensions;

namespace Elravex.Model
{
    public class FilterCondition
    {
        internal const string CmdQueryConditionByKey =
            "select * from FilterCondition where Key= @key order by Id asc LIMIT 1";

        [AutoIncrement]
        [PrimaryKey]
        [Column("Id")]
        public int? Id { get; set; }
        [Unique]
        [Column("Key")]
        public String Key { get; set; }
        [Column("Value")]
        public String Value { get; private set; }
        [Ignore]
        public SortOrderType SortType { get; set; }
        [Ignore]
        public OrderSequence OrderSequence { get; set; }
        [Ignore]
        public MediaType MediaTypes { get; set; }
        [Ignore]
        public SoureType SourceTypes { get; set; }
        public FilterCondition()
        {
        }
        public FilterCondition(String json)
        {
            // Any failure, such as null or malformed JSON, is swallowed and leaves default values;
            // on success Value keeps the original JSON text.
            try
            {
                var condition = json.Deserialize<FilterCondition>();
                Key = condition.Key;
                Value = json;
                SortType = condition.SortType;
                OrderSequence = condition.OrderSequence;
                MediaTypes = condition.MediaTypes;
                SourceTypes = condition.SourceTypes;
            }
            catch (Exception)
            {
            }
        }

        public FilterCondition(FilterCondition copy)
        {
            // A null copy throws on the first read, which is swallowed and leaves defaults.
            try
            {
                Key = copy.Key;
                Value = copy.Value;
                SortType = copy.SortType;
                OrderSequence = copy.OrderSequence;
                MediaTypes = copy.MediaTypes;
                SourceTypes = copy.SourceTypes;
            }
            catch (Exception)
            {
            }
        }

        public static FilterCondition Load(String conditionKey)
        {
            try
            {
                var db = DataBaseHelper.InstanceMainDb;
                // If no row matches, FirstOrDefault gives null, the dereference throws and the
                // catch leads to the null return; unparsable stored JSON ends the same way.
                var filterCondition = db.Query<FilterCondition>(CmdQueryConditionByKey, conditionKey).FirstOrDefault();
                return filterCondition.Value.Deserialize<FilterCondition>();
            }
            catch (Exception)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
            return null;
        }

        public static bool Save(FilterCondition condition)
        {
            try
            {
                var db = DataBaseHelper.InstanceMainDb;
                var filterCondition = db.Query<FilterCondition>(CmdQueryConditionByKey, condition.Key).FirstOrDefault();
                // A found row keeps its Id and gets the new JSON, and the passed object is left
                // unchanged; otherwise the passed object takes its own JSON as Value and is
                // inserted.
                if (filterCondition != null)
                {
                    filterCondition.Value = condition.SerializeToJsonString();
                    db.Update(filterCondition);
                }
                else
                {
                    condition.Value = condition.SerializeToJsonString();
                    db.Insert(condition);
                }
            }
            catch (Exception)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                return false;
            }
            return true;
        }
    }
}
