// Replacement for Simego SQL Tools (namespace Simego.SQLTools.Common), covering only the
// members this project calls. Written from the project's call sites, not from the original.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Simego.SQLTools.Common
{
    /// <summary>A table read from a database catalog.</summary>
    public abstract class SqlTable
    {
        protected SqlTable(string name) { Name = name; }

        public string Name { get; }

        /// <summary>T-SQL CREATE TABLE text for this table, built from what was read.</summary>
        public abstract string ScriptCreate();

        public override string ToString() { return Name; }
    }

    /// <summary>A column read from a database catalog.</summary>
    public abstract class SqlColumn
    {
        protected SqlColumn(string name) { Name = name; }

        public string Name { get; }

        /// <summary>True when the column is an IDENTITY column.</summary>
        public bool Identity { get; internal set; }

        /// <summary>IDENTITY increment; 0 when the column is not an identity.</summary>
        public long Increment { get; internal set; }

        internal long Seed { get; set; }

        public override string ToString() { return Name; }
    }

    /// <summary>A schema object (table or view) listed in sys.objects.</summary>
    public class SqlObject
    {
        public enum SqlObjectType { USER_TABLE, VIEW }

        internal SqlObject(string name, SqlObjectType type) { Name = name; Type = type; }

        public string Name { get; }
        public SqlObjectType Type { get; }

        public override string ToString() { return Name; }
    }

    /// <summary>
    /// Items keyed by name (case-insensitive, as SQL Server's default collation), loaded on
    /// first use and kept in catalog order. A missing name gives null.
    /// </summary>
    public sealed class SqlCollection<T> : IEnumerable<T> where T : class
    {
        private readonly Func<IEnumerable<KeyValuePair<string, T>>> load;
        private List<T> items;
        private Dictionary<string, T> byName;

        internal SqlCollection(Func<IEnumerable<KeyValuePair<string, T>>> load) { this.load = load; }

        private void EnsureLoaded()
        {
            if (items != null) return;
            var list = new List<T>();
            var map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in load())
            {
                if (map.ContainsKey(pair.Key)) continue;   // first one wins on a repeated name
                map.Add(pair.Key, pair.Value);
                list.Add(pair.Value);
            }
            byName = map;
            items = list;
        }

        public T this[string name]
        {
            get
            {
                EnsureLoaded();
                T value;
                return name != null && byName.TryGetValue(name, out value) ? value : null;
            }
        }

        public bool ContainsKey(string name)
        {
            EnsureLoaded();
            return name != null && byName.ContainsKey(name);
        }

        public IEnumerator<T> GetEnumerator() { EnsureLoaded(); return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
