// Stand-in for the maker's TorneTec.Hbc.Data framework, which can't be had: the types and members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using TorneTec.Hbc.Data.Helpers.Misc;

namespace TorneTec.Hbc.Data
{
    public interface IObjectBase
    {
    }

    public interface IDataAccessor<T>
    {
        T GetValue(IObjectBase obj);
        void SetValue(IObjectBase obj, T value);
    }

    public interface IGenerator<T>
    {
        T Generate();
    }

    public interface IRelationAccessor
    {
        IEnumerable<IObjectBase> TopNodes { get; }
        IEnumerable<IObjectBase> Children(IObjectBase t);
        IResult CanAdd(IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower);
        IResult Add(IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower);
        IResult CanRemove(IEnumerable<IObjectBase> eN, IObjectBase parent);
        IResult Remove(IEnumerable<IObjectBase> eN, IObjectBase parent);
        event VoidFunctor<object> Changed;
    }

    public class Access
    {
        public Access(DataAspect dataAspect, TransactionAspect transactionAspect)
        {
            DataAspect = dataAspect;
            TransactionAspect = transactionAspect;
        }

        public DataAspect DataAspect { get; }
        public TransactionAspect TransactionAspect { get; }
    }

    public class TransactionAspect
    {
        public class TransactionEndEventArgs : EventArgs
        {
        }

        public event VoidFunctor<Access, TransactionEndEventArgs> Changed;

        internal void RaiseChanged(Access access)
        {
            Changed?.Invoke(access, new TransactionEndEventArgs());
        }
    }

    /// <summary>A named handle of typed entries, handed to the host with relation requests.</summary>
    public class Container
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public Container(string name, string description)
        {
        }

        public void Add(Type type, object value)
        {
            Add(type.FullName, type, value);
        }

        public void Add(string name, Type type, object value)
        {
            entries[name] = value;
        }
    }
}

namespace TorneTec.Hbc.Data.Management
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RelationAccessorAttribute : Attribute
    {
        public RelationAccessorAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public interface IInitializationInfo
    {
        Access BaseAccess { get; }
        Access Access { get; }
    }
}

namespace TorneTec.Hbc.Data.Helpers.Misc
{
    public interface IResult
    {
        bool Succeeded { get; }
    }

    public class Result : IResult
    {
        public static readonly IResult Success = new Result(true);
        public static readonly IResult Error = new Result(false);

        private Result(bool succeeded)
        {
            Succeeded = succeeded;
        }

        public bool Succeeded { get; }
    }

    /// <summary>The single-object forms of the relation calls.</summary>
    public static class RelationAccessorExtensions
    {
        public static IResult CanAdd(this IRelationAccessor relation, IObjectBase obj, IObjectBase parent, IObjectBase follower)
        {
            return relation.CanAdd(new[] { obj }, parent, follower);
        }

        public static IResult Add(this IRelationAccessor relation, IObjectBase obj, IObjectBase parent, IObjectBase follower)
        {
            return relation.Add(new[] { obj }, parent, follower);
        }

        public static IResult Add(this IRelationAccessor relation, IObjectBase child, IObjectBase parent)
        {
            return relation.Add(new[] { child }, parent, null);
        }

        public static IResult Remove(this IRelationAccessor relation, IObjectBase child, IObjectBase parent)
        {
            return relation.Remove(new[] { child }, parent);
        }
    }
}

namespace TorneTec.Hbc.Data.Helpers.RelationAccessor
{
    /// <summary>Functors called when the first handler subscribes to Changed and when the last one leaves.</summary>
    public class ChangedEventWrapper
    {
        public VoidFunctor<VoidFunctor<object>> ConnectFunctor { get; set; }
        public VoidFunctor<VoidFunctor<object>> UnConnectFunctor { get; set; }
    }

    /// <summary>A relation with no nodes that refuses every change, until a derived class says otherwise.</summary>
    public abstract class RelationAccessorBase : IRelationAccessor
    {
        private VoidFunctor<object> changed;

        protected ChangedEventWrapper ChangedWrapper { get; } = new ChangedEventWrapper();

        public event VoidFunctor<object> Changed
        {
            add
            {
                bool first = changed == null;
                changed += value;
                if (first)
                {
                    ChangedWrapper.ConnectFunctor?.Invoke(value);
                }
            }
            remove
            {
                if (changed == null)
                {
                    return;
                }
                changed -= value;
                if (changed == null)
                {
                    ChangedWrapper.UnConnectFunctor?.Invoke(value);
                }
            }
        }

        protected void RaiseEvent(object changedObject)
        {
            changed?.Invoke(changedObject);
        }

        public virtual IEnumerable<IObjectBase> TopNodes => Enumerable.Empty<IObjectBase>();

        public virtual IEnumerable<IObjectBase> Children(IObjectBase t)
        {
            return Enumerable.Empty<IObjectBase>();
        }

        public virtual IResult CanAdd(IEnumerable<IObjectBase> eN)
        {
            return Result.Error;
        }

        public virtual IResult CanAdd(IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower)
        {
            return CanAdd(eN);
        }

        public virtual IResult Add(IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower)
        {
            return Result.Error;
        }

        public virtual IResult CanRemove(IEnumerable<IObjectBase> eN)
        {
            return Result.Error;
        }

        public virtual IResult CanRemove(IEnumerable<IObjectBase> eN, IObjectBase parent)
        {
            return CanRemove(eN);
        }

        public virtual IResult Remove(IEnumerable<IObjectBase> eN, IObjectBase parent)
        {
            return Result.Error;
        }
    }

    /// <summary>Forwards to Decorated what a derived class does not override, and raises Changed when Decorated or a dependency does.</summary>
    public class DecoratorRelationAccessorWithChangedPropagation : RelationAccessorBase
    {
        private readonly List<IRelationAccessor> dependencies = new List<IRelationAccessor>();

        public IRelationAccessor Decorated { get; set; }

        protected void AddChangedDependency(IRelationAccessor dependency)
        {
            dependencies.Add(dependency);
        }

        /// <summary>Listens to Decorated and the dependencies while Changed has subscribers.</summary>
        protected void SetEventsEndRegistrationFunctors(Access access, string name)
        {
            ChangedWrapper.ConnectFunctor = handler =>
            {
                foreach (var source in dependencies.Prepend(Decorated))
                {
                    source.Changed += RaiseEvent;
                }
            };
            ChangedWrapper.UnConnectFunctor = handler =>
            {
                foreach (var source in dependencies.Prepend(Decorated))
                {
                    source.Changed -= RaiseEvent;
                }
            };
        }

        public override IEnumerable<IObjectBase> TopNodes => Decorated.TopNodes;

        public override IEnumerable<IObjectBase> Children(IObjectBase t)
        {
            return Decorated.Children(t);
        }

        public override IResult CanAdd(IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower)
        {
            return Decorated.CanAdd(eN, parent, follower);
        }

        public override IResult Add(IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower)
        {
            return Decorated.Add(eN, parent, follower);
        }

        public override IResult CanRemove(IEnumerable<IObjectBase> eN, IObjectBase parent)
        {
            return Decorated.CanRemove(eN, parent);
        }

        public override IResult Remove(IEnumerable<IObjectBase> eN, IObjectBase parent)
        {
            return Decorated.Remove(eN, parent);
        }
    }
}
