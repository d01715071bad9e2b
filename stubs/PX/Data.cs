// Stand-in for the Acumatica framework (PX.Data): in-memory graphs, views, actions, events, dialogs and long operations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PX.Data
{
    public interface IBqlTable { }
    public interface ICurrentUserInformationProvider { Guid? GetUserId(); }
    public enum WebDialogResult { None, OK, Cancel }

    public class InjectDependencyAttribute : Attribute { }
    public class PXHiddenAttribute : Attribute { }
    public class PXButtonAttribute : Attribute { }
    public class PXStringAttribute : Attribute
    {
        public PXStringAttribute(int length) { }
        public bool IsUnicode { get; set; }
    }

    public class PXUIFieldAttribute : Attribute
    {
        public static readonly Dictionary<(object Row, Type Field, string State), bool> States = new();
        public string DisplayName { get; set; }
        public bool Visible { get; set; }
        /// <summary>
        /// SetEnabled and SetReadOnly ignore the cache and store state in one static dictionary
        /// keyed by row, field and state. Acumatica keeps these states on the cache's per-row
        /// attribute copies.
        /// </summary>
        public static void SetEnabled<F>(PXCache cache, object row, bool enabled) => States[(row, typeof(F), "Enabled")] = enabled;
        public static void SetReadOnly<F>(PXCache cache, object row, bool readOnly) => States[(row, typeof(F), "ReadOnly")] = readOnly;
    }

    public class PXCache { }

    public static class Events
    {
        public class RowSelected<T>
        {
            public RowSelected(PXCache cache, T row) { Cache = cache; Row = row; }
            public PXCache Cache { get; }
            public T Row { get; }
        }
    }

    public abstract class PXCacheExtension { }
    public abstract class PXCacheExtension<T> : PXCacheExtension where T : IBqlTable { }

    public static class PXCacheEx
    {
        private static readonly ConditionalWeakTable<object, PXCacheExtension> Extensions = new();
        public static TExt GetExtension<TExt>(this IBqlTable row) where TExt : PXCacheExtension, new() => (TExt)Extensions.GetValue(row, _ => new TExt());
    }

    public class PXGraph
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        public static IServiceProvider ServiceProvider { get; set; }
        internal readonly List<PXSelectBase> Views = new();
        internal readonly List<object> Updated = new();
        private readonly List<PXGraphExtension> _extensions = new();
        private readonly List<(object Owner, MethodInfo Method)> _handlers = new();
        private readonly PXCache _cache = new();

        public static T CreateInstance<T>() where T : PXGraph, new()
        {
            var graph = new T();
            // Only types whose direct base is PXGraphExtension<T> are attached, and no IsActive
            // method is consulted. Acumatica checks IsActive and also loads extensions that derive
            // from other extensions.
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(Types).Where(t => t.BaseType == typeof(PXGraphExtension<T>)))
            {
                var extension = (PXGraphExtension<T>)Activator.CreateInstance(type);
                extension.Base = graph;
                graph._extensions.Add(extension);
            }
            graph.Wire(graph);
            graph._extensions.ForEach(graph.Wire);
            graph._extensions.ForEach(e => e.Initialize());
            return graph;
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private void Wire(object owner)
        {
            var type = owner.GetType();
            foreach (var property in type.GetProperties(All).Where(p => p.IsDefined(typeof(InjectDependencyAttribute))))
                property.SetValue(owner, ServiceProvider?.GetService(property.PropertyType));
            foreach (var field in type.GetFields(All))
            {
                if (typeof(PXSelectBase).IsAssignableFrom(field.FieldType))
                {
                    var view = (PXSelectBase)Activator.CreateInstance(field.FieldType, this);
                    Views.Add(view);
                    field.SetValue(owner, view);
                }
                else if (typeof(PXAction).IsAssignableFrom(field.FieldType))
                {
                    var action = (PXAction)Activator.CreateInstance(field.FieldType);
                    var method = type.GetMethod(char.ToLower(field.Name[0]) + field.Name.Substring(1), All);
                    action.Graph = this;
                    action.Handler = method?.CreateDelegate<Func<PXAdapter, IEnumerable>>(owner);
                    field.SetValue(owner, action);
                }
            }
            _handlers.AddRange(type.GetMethods(All).Where(m => m.Name == "_").Select(m => (owner, m)));
        }

        internal void RaiseRowSelected(object row)
        {
            foreach (var (owner, method) in _handlers)
            {
                var args = method.GetParameters()[0].ParameterType;
                if (args.GetGenericTypeDefinition() == typeof(Events.RowSelected<>) && args.GetGenericArguments()[0].IsInstanceOfType(row))
                    method.Invoke(owner, new[] { Activator.CreateInstance(args, _cache, row) });
            }
        }

        internal void Persist()
        {
            foreach (var row in Updated.Where(r => !PXDatabase.Table(r.GetType()).Contains(r)))
                PXDatabase.Table(row.GetType()).Add(row);
            Updated.Clear();
        }

        public T GetExtension<T>() where T : PXGraphExtension => _extensions.OfType<T>().First();

        public void Clear()
        {
            // Clear only forgets each view's current row and the pending updates. Acumatica's
            // Clear also drops cached and queried records.
            Views.ForEach(v => v.current = null);
            Updated.Clear();
        }
    }

    public abstract class PXGraphExtension
    {
        public virtual void Initialize() { }
    }

    public abstract class PXGraphExtension<T> : PXGraphExtension where T : PXGraph
    {
        public T Base { get; internal set; }
    }

    public static class GraphHelper
    {
        public static T Clone<T>(this T graph) where T : PXGraph, new() => PXGraph.CreateInstance<T>();
        public static void PressButton(PXAction action) => action.Press();
    }

    public class PXAdapter
    {
        private readonly PXGraph _graph;
        public PXAdapter(PXGraph graph) { _graph = graph; }
        /// <summary>
        /// Get yields only the first declared view's current row, or nothing when that is null.
        /// Acumatica's adapter selects the records of the primary view.
        /// </summary>
        public IEnumerable Get() => _graph.Views.Take(1).Select(v => v.current).Where(r => r != null).ToList();
    }

    public class PXAction
    {
        internal PXGraph Graph;
        internal Func<PXAdapter, IEnumerable> Handler;
        public bool Enabled { get; private set; } = true;
        public void SetEnabled(bool enabled) => Enabled = enabled;
        public virtual void Press() => Handler(new PXAdapter(Graph));
    }

    public class PXAction<T> : PXAction { }

    public class PXSave<T> : PXAction<T>
    {
        public override void Press() => Graph.Persist();
    }

    public abstract class PXSelectBase
    {
        internal object current;
        public bool AllowUpdate { get; set; }
        public bool AllowSelect { get; set; }
        public WebDialogResult Answer { get; set; }
        /// <summary>
        /// AskExt returns the preset Answer at once. In Acumatica it shows the dialog and
        /// interrupts the request until the user answers.
        /// </summary>
        public WebDialogResult AskExt() => Answer;
    }

    public abstract class PXSelectBase<T> : PXSelectBase where T : class, IBqlTable, new()
    {
        protected readonly PXGraph Graph;
        protected PXSelectBase(PXGraph graph) { Graph = graph; }
        protected virtual bool Match(BqlContext context) => true;

        public virtual T Current
        {
            get => (T)current;
            set { current = value; Graph.RaiseRowSelected(value); }
        }

        public PXResultset<T> Select(params object[] args)
        {
            var result = new PXResultset<T>();
            foreach (T row in PXDatabase.Table(typeof(T)).Where(r => Match(new BqlContext(args, r))).ToList())
            {
                result.Add(new PXResult<T>(row));
                Graph.RaiseRowSelected(row);
            }
            return result;
        }

        public T SelectSingle(params object[] args) => Select(args).FirstOrDefault()?.Row;

        public T Update(T row)
        {
            Graph.Updated.Add(row);
            return row;
        }
    }

    public class PXSelect<T> : PXSelectBase<T> where T : class, IBqlTable, new()
    {
        public PXSelect(PXGraph graph) : base(graph) { }
    }

    public class PXSelect<T, W> : PXSelect<T> where T : class, IBqlTable, new() where W : IBqlWhere, new()
    {
        public PXSelect(PXGraph graph) : base(graph) { }
        protected override bool Match(BqlContext context) => new W().Match(context);
    }

    public class PXFilter<T> : PXSelectBase<T> where T : class, IBqlTable, new()
    {
        public PXFilter(PXGraph graph) : base(graph) { }
        public override T Current { get => base.Current ?? (base.Current = new T()); }
    }

    public static class PXSelectJoin<T, J, W> where T : class, IBqlTable where J : IBqlJoin, new() where W : IBqlWhere, new()
    {
        public static PXResultset<T> Select(PXGraph graph, params object[] args)
        {
            var join = new J();
            var result = new PXResultset<T>();
            foreach (var row in PXDatabase.Table(typeof(T)))
                foreach (var joined in PXDatabase.Table(join.Table))
                {
                    var context = new BqlContext(args, row, joined);
                    if (join.On.Match(context) && new W().Match(context))
                        result.Add((PXResult<T>)Activator.CreateInstance(typeof(PXResult<,>).MakeGenericType(typeof(T), join.Table), row, joined));
                }
            return result;
        }
    }

    public class PXResultset<T> : List<PXResult<T>> where T : class
    {
        public IEnumerable<U> RowCast<U>() where U : class => this.Select(r => r.Row as U);
    }

    public class PXResult<T>
    {
        public PXResult(T row) { Row = row; }
        public T Row { get; }
    }

    public class PXResult<T, U> : PXResult<T>
    {
        private readonly U _joined;
        public PXResult(T row, U joined) : base(row) { _joined = joined; }
        public void Deconstruct(out T row, out U joined) => (row, joined) = (Row, _joined);
    }

    public class PXException : Exception
    {
        public PXException(string message) : base(message) { }
    }

    public class PXOperationCompletedException : PXException
    {
        public PXOperationCompletedException(string message) : base(message) { }
    }

    public static class PXLongOperation
    {
        /// <summary>
        /// Runs the method inline on the calling thread, so its exceptions reach whoever pressed
        /// the action. Acumatica runs it as a background operation.
        /// </summary>
        public static void StartOperation(PXGraph graph, Action method) => method();
    }

    public static class PXTrace
    {
        /// <summary>
        /// Writes to standard error instead of the Acumatica trace log.
        /// </summary>
        public static void WriteError(Exception e) => Console.Error.WriteLine(e);
    }
}
