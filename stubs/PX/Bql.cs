// Stand-in for the Acumatica framework (PX.Data BQL): conditions evaluated on the in-memory rows.
using System;
using System.Linq;
using System.Reflection;

namespace PX.Data
{
    public class BqlContext
    {
        private readonly object[] _args;
        private readonly object[] _rows;
        private int _next;

        internal BqlContext(object[] args, params object[] rows) { _args = args; _rows = rows; }

        internal static PropertyInfo PropertyOf(Type field) => field.DeclaringType.GetProperty(char.ToUpper(field.Name[0]) + field.Name.Substring(1));

        internal object Field(Type field) => PropertyOf(field).GetValue(_rows.First(r => r.GetType() == field.DeclaringType));

        internal object Next() => _args[_next++];
    }

    public interface IBqlWhere { bool Match(BqlContext context); }
    public interface IBqlComparison { bool Match(object value, BqlContext context); }
    public interface IBqlOperand { object Value(BqlContext context); }
    public interface IBqlJoin { Type Table { get; } IBqlWhere On { get; } }

    public class Where<F, C> : IBqlWhere where C : IBqlComparison, new()
    {
        public virtual bool Match(BqlContext context) => new C().Match(context.Field(typeof(F)), context);
    }

    public class Where<F, C, N> : Where<F, C> where C : IBqlComparison, new() where N : IBqlWhere, new()
    {
        public override bool Match(BqlContext context) => base.Match(context) && new N().Match(context);
    }

    public class And<F, C> : Where<F, C> where C : IBqlComparison, new() { }
    public class On<F, C, N> : Where<F, C, N> where C : IBqlComparison, new() where N : IBqlWhere, new() { }

    public class InnerJoin<T, O> : IBqlJoin where O : IBqlWhere, new()
    {
        public Type Table => typeof(T);
        public IBqlWhere On => new O();
    }

    public class IsNull : IBqlComparison
    {
        public bool Match(object value, BqlContext context) => value == null;
    }

    public class IsNotNull : IBqlComparison
    {
        public bool Match(object value, BqlContext context) => value != null;
    }

    public class Equal<V> : IBqlComparison
    {
        public bool Match(object value, BqlContext context)
        {
            var operand = typeof(IBqlOperand).IsAssignableFrom(typeof(V)) ? ((IBqlOperand)Activator.CreateInstance(typeof(V))).Value(context) : context.Field(typeof(V));
            return value != null && value.Equals(operand);
        }
    }

    public class Required<F> : IBqlOperand
    {
        public object Value(BqlContext context) => context.Next();
    }
}

namespace PX.Data.BQL
{
    public abstract class BqlString
    {
        /// <summary>
        /// Field&lt;F&gt; is empty in this stub and serves only as a type tag that
        /// BqlContext.PropertyOf resolves to a property. The framework's field classes also carry
        /// comparison helpers such as IsEqual.
        /// </summary>
        public abstract class Field<F> { }

        public abstract class Constant<T> : IBqlOperand
        {
            private readonly string _value;
            protected Constant(string value) { _value = value; }
            public object Value(BqlContext context) => _value;
        }
    }

    public abstract class BqlInt { public abstract class Field<F> { } }
    public abstract class BqlGuid { public abstract class Field<F> { } }
}
