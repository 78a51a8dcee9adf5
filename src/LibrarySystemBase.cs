/*
 * Decorates the system entities relation so that it lists only systems with a BaseSystemName and
 * no configuration status, and gives them no children. InitMembers builds a Container holding both
 * Access objects and passes it when fetching the status relation from the management access. It
 * then points Decorated at the system relation and registers change propagation under the name
 * "LibrarySystemBase".
 */
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Management;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using TorneTec.Hbc.Data.Helpers.RelationAccessor;

namespace torneTec.EIF.Datahandler.MIMETO.Configuration
{
    /// <summary>
    /// Diese Relation Accessor Klasse liefert als Wurzelknoten die Systeme, die einen BaseSystemName besitzen
    /// und keinen Konfigurationsstatus haben. Sie dekoriert den Standard RelationAccessor der Systeme.
    /// </summary>
    [TorneTec.Hbc.Data.Management.RelationAccessor( "LibrarySystemBase" )]
    public class LibrarySystemBase:DecoratorRelationAccessorWithChangedPropagation
    {
        #region Private
        Access dataKernel;
        Access dataManagement;
        /// <summary>
        /// Holds the management Access under its type and the kernel Access under "DataKernel".
        /// Only the status relation lookup receives it.
        /// </summary>
        Container Handle;
        IDataAccessor<string> systemBase;
        IRelationAccessor systemEntities;
        /// <summary>
        /// A system with any child in this relation counts as configured and is filtered out of
        /// TopNodes.
        /// </summary>
        IRelationAccessor relConfigurationEntitiesToStatus;
        #endregion
        #region Constructor
        public LibrarySystemBase( IInitializationInfo initInfo )
        {
            dataKernel = initInfo.BaseAccess;
            dataManagement = initInfo.Access;
            InitMembers();
        }
        void InitMembers()
        {
            Handle = new Container(
                "torneTec_EIF_Datahandler_Dalmerex_Configuration",
                "Handle handling configuration attempts"
                );
            Handle.Add( typeof( Access ), dataManagement );
            Handle.Add(
                "DataKernel",
                typeof( Access ),
                dataKernel
                );
            systemBase = dataKernel.DataAspect.GetDataAccessor<string>( "BaseSystemName" );
            systemEntities = dataKernel.DataAspect.GetRelationAccessor( "torneTec_EIF_TSystemEntities" );
            relConfigurationEntitiesToStatus = dataManagement.DataAspect.GetRelationAccessor(
                "torneTec_EIF_ConfigurationEntitiesTodSPACE_EIF_Cfg_Status",
                Handle
                );
            // The base decorator forwards to the system entities relation except where this class
            // overrides.
            Decorated = systemEntities;
            SetEventsEndRegistrationFunctors( dataManagement, "LibrarySystemBase" );
        }
        #endregion

        public override IEnumerable<IObjectBase> TopNodes
        {
            get
            {
                // The query is deferred, so the status and name are re-read each time it is
                // enumerated. Only an empty string excludes a system by name; a null value is not
                // equal to "" and passes.
                return
                    from system in systemEntities.TopNodes
                    where
                        relConfigurationEntitiesToStatus.Children( system ).FirstOrDefault() == null &&
                        systemBase.GetValue( system ) != ""
                    select system;
            }
        }

        /// <summary>
        /// No node has children here, so the systems appear as a flat list.
        /// </summary>
        public override IEnumerable<IObjectBase> Children( IObjectBase t ) 
        { 
            return Enumerable.Empty<IObjectBase>(); 
        }
    }
}
