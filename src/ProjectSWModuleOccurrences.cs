/*
 * Builds the project tree of software-module occurrences by decorating the kernel relation of
 * occurrence entities, choosing children from each node's Flags value. Reading TopNodes returns
 * nothing but loads the GUI library's filter table and filter relation into static fields shared
 * by all instances; GetEntities needs that table, so TopNodes must be read before Children.
 * Children picks a branch by flag and gathers occurrence children that have visible children and
 * pass the filter relation. It then hands each one to GetEntities, which classifies it with
 * GetType and hides it, replaces it with its own children, or keeps it.
 */
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.EIF.Dataobject.Definitions;
using torneTec.EIF.Dataobject.Definitions.SWModule;
using torneTec.EIF.GUI.Definitions;
using torneTec.EIF.GUI.Definitions.Interfaces;
using torneTec.EIF.Messages;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.RelationAccessor;
using TorneTec.Hbc.Data.Management;
using System;
using System.Collections.Generic;
using System.Linq;

namespace torneTec.EIF.Datahandler.MIMETO.Configuration
{
    /// <summary>
    /// Central relation for configuration
    /// </summary>
    [RelationAccessor("ProjectSWModuleOccurrences")]
    public class ProjectSWModuleOccurrences : DecoratorRelationAccessorWithChangedPropagation
    {
        private TorneTec.Hbc.Data.Access dataKernel, dataManagement;
        private Container Handle;
        private TorneTec.Hbc.Data.IRelationAccessor occurrenceEntities,
            relSWModuleOccurrence;
        private TorneTec.Hbc.Data.IDataAccessor<bool> datHasVisibleChildren;
        private TorneTec.Hbc.Data.IDataAccessor<UInt32> datFlags;
        private torneTec.EIF.GUI.Definitions.Interfaces.IFGUILibrary ifGUILib;
        /// <summary>
        /// Maps a type returned by GetType to a filter option; static, so the table from the latest
        /// TopNodes read on any instance applies to every instance.
        /// </summary>
        static private Dictionary<torneTec.EIF.Dataobject.Definitions.SWModule.Occurrence.Flags,
            torneTec.EIF.GUI.Definitions.FilterOptions>
            filtersDict;

        /// <summary>Initializes an instance of the class <see cref="ProjectSWModuleOccurrences" />.</summary>
        /// <param name="initInfo">Initialisation information.</param>
        public ProjectSWModuleOccurrences(IInitializationInfo initInfo)
        {
            dataKernel = initInfo.BaseAccess;
            dataManagement = initInfo.Access;
            InitMembers();
        }


        private void InitMembers()
        {
            Handle = new Container("torneTec_EIF_Datahandler_Palladion_Configuration", "Handle handling configuration attempts");
            Handle.Add(typeof(TorneTec.Hbc.Data.Access), dataManagement);
            Handle.Add("DataKernel", typeof(TorneTec.Hbc.Data.Access), dataKernel);

            datHasVisibleChildren =
                dataManagement.DataAspect.GetDataAccessor<bool>("HasVisibleChildren");
            datFlags = dataManagement.DataAspect.GetDataAccessor<UInt32>("Flags");

            occurrenceEntities =
                dataKernel.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_OccurrenceEntities");
            relSWModuleOccurrence =
                dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_Occurrence", Handle);

            // register decorated Relation!
            this.Decorated = occurrenceEntities;

            // define dependencies
            AddChangedDependency(relSWModuleOccurrence);

            SetEventsEndRegistrationFunctors(dataManagement, "ProjectSWModuleOccurrences");

            // The GUI library interface comes from an object created by its configuration name;
            // TopNodes reads the filter table and relation from it on each access.
            Object obj = Object.CreateObject<Object>("torneTec.EIF.GuiConfiguration");
            ifGUILib = Object.GetInterface<torneTec.EIF.GUI.Definitions.Interfaces.IFGUILibrary>(obj);
        }

        /// <summary>
        /// While null, Children admits every candidate child; otherwise only children with at least
        /// one child in this relation.
        /// </summary>
        static IRelationAccessor hasNamedChildren = null;
        /// <summary>Initiates the forest and gets the top nodes. </summary>
        /// <value>The top nodes.</value>
        public override IEnumerable<IObjectBase> TopNodes
        {
            get
            {
                // If GetFilters returns another type, the as cast stores null, and GetEntities
                // needs a non-null table.
                filtersDict = ifGUILib.GetFilters() as Dictionary<torneTec.EIF.Dataobject.Definitions.SWModule.Occurrence.Flags,
                torneTec.EIF.GUI.Definitions.FilterOptions>;

                hasNamedChildren = (IRelationAccessor)ifGUILib.GetFilterRelation();

                // The getter's only effect is refreshing the static filter state.
                return Enumerable.Empty<IObjectBase>();
            }
        }

        /// <summary>Returns the enumeration of all children from a given node. </summary>
        /// <param name="t">The node.</param>
        /// <returns>Returns all child nodes.</returns>
        public override IEnumerable<IObjectBase> Children(IObjectBase t)
        {
            // Each test uses (flags & X) == X, so a multi-bit flag matches only when all its bits
            // are set; branches are tried in order, so data objects and events win over Top, and
            // Top over TypeClass.
            UInt32 flags = datFlags.GetValue(t);

            //Independent of filter, some categories need to be always display
            if ((flags & (UInt32)Occurrence.Flags.TypeDataObject) == (UInt32)Occurrence.Flags.TypeDataObject
                || (flags & (UInt32)Occurrence.Flags.TypeEvent) == (UInt32)Occurrence.Flags.TypeEvent)
            {
                return Enumerable.Empty<IObjectBase>();
            }
            else if ((flags & (UInt32)(Occurrence.Flags.Top)) == (UInt32)(Occurrence.Flags.Top))
            {
                List<IObjectBase> elements = new List<IObjectBase>();

                var children = from o in relSWModuleOccurrence.Children(t)
                               where datHasVisibleChildren.GetValue(o)
                               select o;

                foreach (var c in children)
                {
                    // Each admitted child is passed to GetEntities, which may drop it or replace
                    // it with its own children.
                    if (hasNamedChildren == null ||
                        hasNamedChildren.Children(c).FirstOrDefault() != null)
                        elements.AddRange(GetEntities(c));
                }
                return elements;
            }
            else if ((flags & (UInt32)(Occurrence.Flags.TypeClass)) ==
                (UInt32)(Occurrence.Flags.TypeClass))
            {
                // A class node is stepped over: its first occurrence child becomes t and the
                // grandchildren are collected as for Top. Without such a child, control falls
                // through to the check below, still using the original flags.
                t = relSWModuleOccurrence.Children(t).FirstOrDefault();
                if (t != null)
                {
                    List<IObjectBase> elements = new List<IObjectBase>();

                    var children = from o in relSWModuleOccurrence.Children(t)
                                   where datHasVisibleChildren.GetValue(o)
                                   select o;

                    foreach (var c in children)
                    {
                        if (hasNamedChildren == null ||
                            hasNamedChildren.Children(c).FirstOrDefault() != null)
                            elements.AddRange(GetEntities(c));
                    }
                    return elements;
                }
            }

            if ((flags & (UInt32)Occurrence.Flags.TypeFunctionPrototype) == (UInt32)Occurrence.Flags.TypeFunctionPrototype
                || (flags & (UInt32)Occurrence.Flags.TypeInternalMethod) == (UInt32)Occurrence.Flags.TypeInternalMethod)
            {
                // Deferred query, evaluated again by Count, FirstOrDefault and the foreach below.
                var children = from o in relSWModuleOccurrence.Children(t)
                               where datHasVisibleChildren.GetValue(o)
                               select o;

                // A single visible child that is itself a prototype or internal method is skipped
                // by recursion. A chain prototype, prototype, method thus shows the method's
                // children directly.
                if (children.Count() == 1)
                {
                    var child = children.FirstOrDefault();
                    var childFlags = datFlags.GetValue(child);

                    if ((childFlags & (UInt32)Occurrence.Flags.TypeFunctionPrototype) == (UInt32)Occurrence.Flags.TypeFunctionPrototype
                        || (childFlags & (UInt32)Occurrence.Flags.TypeInternalMethod) == (UInt32)Occurrence.Flags.TypeInternalMethod)
                    {
                        return Children(child);
                    }
                }
                List<IObjectBase> elements = new List<IObjectBase>();

                foreach (var c in children)
                {
                    if (hasNamedChildren == null ||
                        hasNamedChildren.Children(c).FirstOrDefault() != null)
                        elements.AddRange(GetEntities(c));
                }
                return elements;
            }

            return Enumerable.Empty<IObjectBase>();
        }

        /// <summary>
        /// hide drops the node and temporarily_hide replaces it with its own Children, recursing
        /// back into Children. A type with no entry or another option keeps the node itself.
        /// </summary>
        private IEnumerable<IObjectBase> GetEntities(IObjectBase obj)
        {
            torneTec.EIF.GUI.Definitions.FilterOptions fo;

            if (filtersDict.TryGetValue(GetType(obj), out fo))
                switch (fo)
                {
                    case torneTec.EIF.GUI.Definitions.FilterOptions.hide:
                        return Enumerable.Empty<IObjectBase>();
                    case torneTec.EIF.GUI.Definitions.FilterOptions.temporarily_hide:
                        return Children(obj);
                }

            // in all other cases
            return new List<IObjectBase> { obj };
        }

        /// <summary>
        /// Overloads object.GetType rather than overriding it. The type is chosen in order class,
        /// data object, event, function prototype, internal method; no match or a NotSWPrototyped
        /// class gives the zero value of Occurrence.Flags. Example: flags with both TypeClass and
        /// TypeEvent bits give TypeClass.
        /// </summary>
        private torneTec.EIF.Dataobject.Definitions.SWModule.Occurrence.Flags GetType(IObjectBase obj)
        {
            UInt32 flags = datFlags.GetValue(obj);


            if ((flags & (UInt32)Occurrence.Flags.TypeClass)
                == (UInt32)Occurrence.Flags.TypeClass)
            {
                if ((flags & (UInt32)Occurrence.Flags.NotSWPrototyped)
                    == (UInt32)Occurrence.Flags.NotSWPrototyped)
                {
                    // not supported
                    return default(Occurrence.Flags);
                }
                else
                {
                    return Occurrence.Flags.TypeClass;
                }
            }
            else if ((flags & (UInt32)Occurrence.Flags.TypeDataObject)
                == (UInt32)Occurrence.Flags.TypeDataObject)
            {
                return Occurrence.Flags.TypeDataObject;
            }
            else if ((flags & (UInt32)Occurrence.Flags.TypeEvent)
                == (UInt32)Occurrence.Flags.TypeEvent)
            {
                return Occurrence.Flags.TypeEvent;
            }
            else if ((flags & (UInt32)Occurrence.Flags.TypeFunctionPrototype)
    == (UInt32)Occurrence.Flags.TypeFunctionPrototype)
            {
                return Occurrence.Flags.TypeFunctionPrototype;
            }
            else if ((flags & (UInt32)Occurrence.Flags.TypeInternalMethod)
    == (UInt32)Occurrence.Flags.TypeInternalMethod)
            {
                return Occurrence.Flags.TypeInternalMethod;
            }
            else
            {
                return default(Occurrence.Flags); //not visible
            }

        }
    }
}
