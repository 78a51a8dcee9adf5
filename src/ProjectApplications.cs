/*
 * Exposes an application's children as one relation: its software modules first, then the
 * occurrences of those modules that are not add-on code. The constructor takes the kernel and
 * management access objects from the init info and wires everything in one pass. The wrapped
 * relation is the kernel's application-entities relation. Changes in the two software-module
 * relations of the management access are propagated as changes of this accessor.
 */
using System.Collections.Generic;
using System.Linq;
using torneTec.EIF.Dataobject.Definitions.Application;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.RelationAccessor;
using TorneTec.Hbc.Data.Management;
using torneTec.EIF.GUI.Definitions;

namespace torneTec.EIF.Datahandler.MIMETO.Configuration
{
    [RelationAccessorAttribute("ProjectApplications")]
    public class ProjectApplications : DecoratorRelationAccessorWithChangedPropagation
    {

        private Access dataKernel;
        private Access dataManagement;

        private IRelationAccessor applicationsEntities;
        private IDataAccessor<string> datEntityTypeName;
        /// <summary>
        /// Carries the management access and, under the key "DataKernel", the kernel access into
        /// the two software-module relation lookups.
        /// </summary>
        private Container Handle;

        private IRelationAccessor relApplicationToSWModule;
        private IRelationAccessor relSWModuleToOccurrence;

        private IDataAccessor<bool> datIsAddOnCode;

        #region Constructors

        public ProjectApplications(IInitializationInfo initInfo)
        {
            this.dataKernel = initInfo.BaseAccess;
            this.dataManagement = initInfo.Access;

            this.InitMembers();
        }

        private void InitMembers()
        {
            // The container must be filled before the lookups below that receive it.
            Handle = new Container("torneTec_EIF_Datahandler_Palladion", "");
            Handle.Add(typeof(Access), dataManagement);
            Handle.Add("DataKernel", typeof(Access), dataKernel);

            this.applicationsEntities = dataKernel.DataAspect.GetRelationAccessor("torneTec_EIF_ApplicationEntities");
            this.datEntityTypeName = dataKernel.DataAspect.GetDataAccessor<string>("EntityTypeName");

            this.datIsAddOnCode = dataManagement.DataAspect.GetDataAccessor<bool>("IsAddOnCode");
            this.relApplicationToSWModule = dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule", Handle);
            this.relSWModuleToOccurrence = dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_Occurrence", Handle);

            this.Decorated = applicationsEntities;

            // Registering both relations lets a change to either one, such as a module being
            // added, raise this accessor's changed notification.
            AddChangedDependency(this.relApplicationToSWModule);
            AddChangedDependency(this.relSWModuleToOccurrence);
            
            SetEventsEndRegistrationFunctors(dataManagement, "ProjectApplications");
        }

        #endregion

        public override IEnumerable<IObjectBase> TopNodes
        {
            // Reports no root nodes, so this relation is only browsed from an already known
            // object.
            get { return Enumerable.Empty<IObjectBase>(); }
        }

        public override System.Collections.Generic.IEnumerable<TorneTec.Hbc.Data.IObjectBase> Children(TorneTec.Hbc.Data.IObjectBase t)
        {
            // The module list is read here and again inside GetSWModuleOccurrences. An add-on
            // module is still listed itself; only its occurrences are left out.
            return this.relApplicationToSWModule.Children(t).Concat(GetSWModuleOccurrences(t));
        }

        #region SW Module related mehtods

        /// <summary>
        /// Returns the occurrences of the SWModules of the passed object base, skipping add-on code modules.
        /// </summary>
        /// <param name="t">initial object for which successor shall be found</param>
        /// <returns>collection with found successor SWModule occurrence</returns>
        private IEnumerable<IObjectBase> GetSWModuleOccurrences(IObjectBase t)
        {
            var occurrences = new List<IObjectBase>();
            var swModules = relApplicationToSWModule.Children(t);

            foreach (var swModule in swModules)
            {
                // With modules A (add-on) and B, only B's occurrences are collected.
                if (!datIsAddOnCode.GetValue(swModule))
                {
                    occurrences.AddRange(relSWModuleToOccurrence.Children(swModule));
                }
            }
            
            return occurrences;
        }

        #endregion

    }
}
