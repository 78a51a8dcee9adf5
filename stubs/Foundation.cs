// Stand-in for the maker's torneTec.Common.Foundation library, which can't be had: the delegates, visitor and search the plug-in calls.
using System.Collections.Generic;
using TorneTec.Hbc.Data;

namespace torneTec.Common.Foundation.BasicDataStructureInterfaces
{
    public delegate TResult Functor<T, TResult>(T arg);

    public delegate void VoidFunctor<T>(T arg);

    public delegate void VoidFunctor<T1, T2>(T1 arg1, T2 arg2);
}

namespace torneTec.Common.Foundation.BasicDataStructures.Visitor
{
    /// <summary>Keeps every node it is given, in order.</summary>
    public class CollectAllVisitor<T>
    {
        public List<T> Elements { get; } = new List<T>();

        public void Visit(T node)
        {
            Elements.Add(node);
        }
    }
}

namespace torneTec.Common.Foundation.GraphAlgorithms
{
    using torneTec.Common.Foundation.BasicDataStructureInterfaces;
    using torneTec.Common.Foundation.BasicDataStructures.Visitor;

    public static class FindNodes
    {
        /// <summary>
        /// Searches below the start nodes, depth first in child order: a node that matches is given to the visitor
        /// and not searched below, the others are searched below. The plug-in passes null as the last argument.
        /// </summary>
        public static void Find(IRelationAccessor relation, IEnumerable<IObjectBase> startNodes, CollectAllVisitor<IObjectBase> visitor,
            Functor<IObjectBase, bool> match, object unused)
        {
            foreach (var node in startNodes)
            {
                foreach (var child in relation.Children(node))
                {
                    if (match(child))
                    {
                        visitor.Visit(child);
                    }
                    else
                    {
                        Find(relation, new[] { child }, visitor, match, unused);
                    }
                }
            }
        }
    }
}
