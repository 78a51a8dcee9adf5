/*
 * Exposes software-module entities as a configuration relation by decorating the kernel relation
 * of those entities. The constructor resolves every relation and accessor once. TopNodes keeps
 * only entities without a status child. Children expands only SWModule entities, searching the
 * occurrence relation with the IsForLibrary value as predicate.
 */
using System.Linq;
using System.Collections.Generic;
using torneTec.Common.Foundation.BasicDataStructures.Visitor;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using TorneTec.Hbc.Data.Management;
using torneTec.Common.Foundation.GraphAlgorithms;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.RelationAccessor;
using torneTec.EIF.Messages;
using torneTec.EIF.Dataobject.Definitions.SWModule;
using torneTec.EIF.Dataobject.Definitions;

namespace torneTec.EIF.Datahandler.MIMETO.Configuration
{
    /// <summary>
    /// Central relation for configuration
    /// </summary>
    [RelationAccessor("LibrarySWModules")]
    public class LibrarySWModules : DecoratorRelationAccessorWithChangedPropagation
    {

        private TorneTec.Hbc.Data.Access dataKernel, dataManagement;
        private Container Handle;
        private TorneTec.Hbc.Data.IRelationAccessor swModuleEntities, relSWModuleToOccurrence,
            relConfigurationEntitiesToStatus;
        private TorneTec.Hbc.Data.IDataAccessor<string> datEntityTypeName;
        private TorneTec.Hbc.Data.IDataAccessor<bool> datIsForLibrary;

        /// <summary>Initializes an instance of the class <see cref="LibrarySWModules" />.</summary>
        /// <param name="initInfo">Initialisation information.</param>
        public LibrarySWModules(IInitializationInfo initInfo)
        {
            dataKernel = initInfo.BaseAccess;
            dataManagement = initInfo.Access;

            // Both accesses go into Handle, the kernel one under the key "DataKernel"; Handle is
            // passed only to the relation lookups made on dataManagement.
            Handle = new Container("torneTec_EIF_Datahandler_Palladion_Configuration", "Handle handling configuration attempts");
            Handle.Add(typeof(TorneTec.Hbc.Data.Access), dataManagement);
            Handle.Add("DataKernel", typeof(TorneTec.Hbc.Data.Access), dataKernel);

            swModuleEntities =
                dataKernel.DataAspect.GetRelationAccessor("torneTec_EIF_SWModuleEntities");
            // Registered below as a changed dependency of this decorator; Children walks it
            // starting from a SWModule entity.
            relSWModuleToOccurrence =
                dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_Occurrence", Handle);
            relConfigurationEntitiesToStatus =
                dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_ConfigurationEntitiesTodSPACE_EIF_Cfg_Status", Handle);

            datEntityTypeName = dataKernel.DataAspect.GetDataAccessor<string>("EntityTypeName");
            datIsForLibrary = dataManagement.DataAspect.GetDataAccessor<bool>("IsForLibrary");

            // register decorated Relation!
            base.Decorated = swModuleEntities;

            // define dependencies
            base.AddChangedDependency(relSWModuleToOccurrence);

            SetEventsEndRegistrationFunctors(dataManagement, "LibrarySWModules");
        }

        /// <summary>Gets the top nodes.</summary>
        /// <value>The top nodes.</value>
        public override IEnumerable<IObjectBase> TopNodes
        {
            get
            {
                // Lazy filter: each enumeration queries the status relation for every top node and
                // keeps a node only when it has no status child at all.
                return from obj in this.swModuleEntities.TopNodes
                       where relConfigurationEntitiesToStatus.Children(obj).FirstOrDefault() == null
                       select obj;
            }
        }

        /// <summary>Get the children of the given node in a new relation.</summary>
        /// <param name="t">The node.</param>
        /// <returns>The child nodes.</returns>
        public override IEnumerable<IObjectBase> Children(IObjectBase t)
        {
            // The type name must match exactly; any other entity type gets an empty sequence, so
            // only SWModule entities have children here.
            if (datEntityTypeName.GetValue(t) == "torneTec_EIF_SWModule")       // check if it is a SWModule-Entity
            {
                CollectAllVisitor<IObjectBase> visitor = new CollectAllVisitor<IObjectBase>();
                // The search starts at t alone and walks relSWModuleToOccurrence, reading
                // IsForLibrary on visited nodes as the predicate; the visitor collects the result
                // returned through Elements.
                FindNodes.Find(relSWModuleToOccurrence, new IObjectBase[] { t }, visitor,
                    new Functor<IObjectBase, bool>(o => datIsForLibrary.GetValue(o)), null);
                
                return visitor.Elements;
            }
            return Enumerable.Empty<IObjectBase>();
        }
    }
}
