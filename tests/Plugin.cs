using System.Collections.Generic;
using System.Linq;
using torneTec.EIF.Datahandler.MIMETO.Configuration;
using TorneTec.Hbc.Data;
using Xunit;

// The plug-in keeps static caches, and the host its components.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The host's part: a stand-in host from a model text, with the plug-in loaded.</summary>
    internal static class Plugin
    {
        /// <summary>
        /// This relation links a project copy to its configuration status.
        /// </summary>
        public const string Status = "torneTec_EIF_ConfigurationEntitiesTodSPACE_EIF_Cfg_Status";

        public static Host Load(string model)
        {
            var host = new Host(model);
            // This loads the plug-in assembly, the one that defines LibrarySystemBase.
            host.LoadPlugIn(typeof(LibrarySystemBase).Assembly);
            return host;
        }

        public static IRelationAccessor Relation(this Host host, string name)
        {
            return host.Access.DataAspect.GetRelationAccessor(name);
        }

        public static T Value<T>(this Host host, IObjectBase obj, string name)
        {
            return host.Access.DataAspect.GetDataAccessor<T>(name).GetValue(obj);
        }

        /// <summary>The library object that a project copy's configuration status names as its original.</summary>
        public static IObjectBase OriginalOf(this Host host, IObjectBase copy)
        {
            // Single throws unless the copy has exactly one status and that status has one
            // original.
            var status = host.Relation(Status).Children(copy).Single();
            return host.Relation("torneTec_EIF_Cfg_StatusTodSPACE_EIF_ConfigurationEntitiesOrig").Children(status).Single();
        }

        public static string Ids(IEnumerable<IObjectBase> nodes)
        {
            // Ids are joined by spaces in enumeration order. Every node must be a DataObject, or
            // the cast throws.
            return string.Join(" ", nodes.Select(n => ((DataObject)n).Id));
        }
    }
}
