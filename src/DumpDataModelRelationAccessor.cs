/*
 * Presents a read-only tree over the data-model entities. Its top nodes are the top nodes of each
 * per-entity-type "Entities" relation, leaving out the meta-model types. The children of a node
 * are collected by following each non-inverse relation defined on that node's entity type. The set
 * of entity-type relations is fixed once, in the constructor through InitMembers. Changes are
 * signalled by raising an event whenever a transaction on the kernel access changes; this hook is
 * only attached while ChangedWrapper is connected.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.Misc;
using TorneTec.Hbc.Data.Helpers.RelationAccessor;
using TorneTec.Hbc.Data.Management;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;

namespace torneTec.EIF.Datahandler.MIMETO.Configuration
{
    /// <summary>
    /// Diese Relation Accessorklasse generiert die Relationen für die EIF Meta Modell Beziehungen
    /// Sie enthält nur eine TopNodes Property, so dass im UI nur die Wurzelknoten aller Meta Model Elemente als Wurzelknoten dar gestellt werden.
    /// </summary>
    [RelationAccessor("DumpDataModel")]
    public class DumpDataModelRelationAccessor:RelationAccessorBase
    {
        #region Members
        /// <summary>
        /// Read from each relation definition in GetChildren to find the relation accessor to
        /// follow.
        /// </summary>
        private IDataAccessor<string> datName;

        private Access dataKernel;
        private Access dataManagement;

        /// <summary>
        /// Read together with the name, so GetRelationAccessor resolves that exact version of the
        /// relation.
        /// </summary>
        private IDataAccessor<int> datVersion;
        /// <summary>
        /// Maps a data object to its entity type; GetChildren uses only the first result.
        /// </summary>
        private IRelationAccessor relEntityType;
        /// <summary>
        /// Maps an entity type to its relation definitions, which carry Name and Version.
        /// </summary>
        private IRelationAccessor relRelations;
        /// <summary>
        /// Hält alle Relation Accessors die auf die einzelnen Daten Entitäten format EntityTypeName+ "Entities" heissen.
        /// </summary>
        private List<IRelationAccessor> allRelationEntities = new List<IRelationAccessor>();
        #endregion
        #region Constructor
        public DumpDataModelRelationAccessor (IInitializationInfo initInfo)
        {
            dataKernel = initInfo.BaseAccess;
            dataManagement = initInfo.Access;
            InitMembers ();
        }
        private void InitMembers()
        {
            datName = dataKernel.DataAspect.GetDataAccessor<string> ("Name");
            relEntityType = dataKernel.DataAspect.GetRelationAccessor ("EntityType");
            relRelations = dataKernel.DataAspect.GetRelationAccessor ("Relations");
            datVersion = dataKernel.DataAspect.GetDataAccessor<int> ("Version");
            IRelationAccessor entityTypesET = dataKernel.DataAspect.GetRelationAccessor ("EntityTypeEntities");
            // Bound to the EntityType type, unlike datName, which is read from relation
            // definitions.
            IDataAccessor<string> datETName = dataKernel.DataAspect.GetDataAccessor<string>("Name", "EntityType");
            foreach (IObjectBase et in entityTypesET.TopNodes) 
            {
                // Meta-model types are skipped. A type named "Property" adds nothing, while any
                // other name N adds the accessor "NEntities".
                if (!MetaModelEntityTypeNames.Contains(datETName.GetValue(et)))
                {
                    string entName = datETName.GetValue(et);
                    allRelationEntities.Add (dataKernel.DataAspect.GetRelationAccessor (entName + "Entities"));
                }
            }
            // Kernel and args are ignored, so every transaction-end change raises one event with
            // null.
            VoidFunctor<Access,TransactionAspect.TransactionEndEventArgs> triggerEvent = (kernel,args) => RaiseEvent(null);
            // Both functors use the same delegate instance, so the -= in UnConnectFunctor removes
            // exactly the handler added here.
            ChangedWrapper.ConnectFunctor = value => dataKernel.TransactionAspect.Changed += triggerEvent;
            ChangedWrapper.UnConnectFunctor = value => dataKernel.TransactionAspect.Changed -= triggerEvent;
        }
        #endregion
        #region public methods and properties
        /// <summary>
        /// A new list is built on each get, in the order of allRelationEntities. An object returned
        /// by two relations appears twice.
        /// </summary>
        public override IEnumerable<IObjectBase> TopNodes {get {  var items = new List<IObjectBase>();
                                                                  foreach (var relEntity in allRelationEntities)
                                                                  {
                                                                      items.AddRange(relEntity.TopNodes);
                                                                  }
                                                                    return items;
                                                                            }}

        public override IEnumerable<IObjectBase> Children (IObjectBase t)
        {
            return GetChildren (t);
        }
        /// <summary>
        /// Adding is refused for any input, and removal below is refused too, so the tree cannot be
        /// edited through this accessor.
        /// </summary>
        public override IResult CanAdd (IEnumerable<IObjectBase> eN)
        {
            return Result.Error;
        }
        public override IResult CanRemove (IEnumerable<IObjectBase> eN)
        {
            return Result.Error;
        }
        #endregion
        #region private methods
        private IEnumerable<IObjectBase> GetChildren (IObjectBase t)
        {
            IEnumerable<IObjectBase> retval = Enumerable.Empty<IObjectBase>();
            // First throws if the node has no entity type, so every node passed in needs one.
            IObjectBase et = relEntityType.Children (t).First();
            foreach (var rel in relRelations.Children(et))
            {
                string name = datName.GetValue (rel);
                int version = datVersion.GetValue (rel);
                // Relations named "...Inverse" are skipped, so children come only from the forward
                // direction.
                if(name.EndsWith("Inverse"))
                    continue;
                IRelationAccessor ireAcc = dataKernel.DataAspect.GetRelationAccessor (name, version);
                var children = ireAcc.Children (t); 
                // Concat is lazy, so each relation's children are read only when the caller
                // enumerates the result.
                retval = retval.Concat (children);
               
            }
            return retval;
        }
        #endregion
        #region Constants
        /// <value>Diese Namen kommen von den EIF MetaModel EntityType Entitäten</value>
        private static readonly HashSet<string> MetaModelEntityTypeNames = new HashSet<string> { "EntityType", "Property", "Relation", "EntityTypeSet", "ModelPart", "CustomProperty" };
        #endregion
    }
}
