// Stand-in for the Acumatica framework (PX.Data): the database as in-memory tables whose rows are the stored objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PX.Data
{
    public enum PXDbType { Int, NVarChar }

    public static class PXDatabase
    {
        private static readonly Dictionary<Type, List<object>> Tables = new();

        internal static List<object> Table(Type type) => Tables.TryGetValue(type, out var table) ? table : Tables[type] = new List<object>();

        public static void Load(IEnumerable<object> rows)
        {
            Tables.Clear();
            foreach (var row in rows)
                Table(row.GetType()).Add(row);
        }

        public static bool Update<T>(params PXDataFieldParam[] fields)
        {
            var rows = Table(typeof(T)).Where(row => fields.OfType<PXDataFieldRestrict>().All(f => Equals(f.Property.GetValue(row), f.Value))).ToList();
            foreach (var row in rows)
                foreach (var field in fields.OfType<PXDataFieldAssign>())
                    field.Property.SetValue(row, field.Value);
            return rows.Count > 0;
        }

        public static bool Insert<T>(params PXDataFieldAssign[] fields) where T : new()
        {
            var row = new T();
            foreach (var field in fields)
                field.Property.SetValue(row, field.Value);
            Table(typeof(T)).Add(row);
            return true;
        }
    }

    public abstract class PXDataFieldParam
    {
        internal readonly PropertyInfo Property;
        internal readonly object Value;
        protected PXDataFieldParam(Type field, object value) { Property = BqlContext.PropertyOf(field); Value = value; }
    }

    public abstract class PXDataFieldAssign : PXDataFieldParam
    {
        protected PXDataFieldAssign(Type field, object value) : base(field, value) { }
    }

    public class PXDataFieldAssign<F> : PXDataFieldAssign
    {
        /// <summary>
        /// The PXDbType argument is ignored here and in the restrict form below; values are matched
        /// and set through the field's property, while Acumatica uses the type for its SQL
        /// parameter.
        /// </summary>
        public PXDataFieldAssign(PXDbType type, object value) : base(typeof(F), value) { }
    }

    public abstract class PXDataFieldRestrict : PXDataFieldParam
    {
        protected PXDataFieldRestrict(Type field, object value) : base(field, value) { }
    }

    public class PXDataFieldRestrict<F> : PXDataFieldRestrict
    {
        public PXDataFieldRestrict(PXDbType type, object value) : base(typeof(F), value) { }
    }
}
