/*
 * Presents the project's copied TSystems as a tree and lets the user drop TSystems and software
 * modules into it by deep-copying them. TopNodes shows only TSystems that carry a status object,
 * and Children shows each TSystem's applications. CanAdd allows a TSystem only at the root and a
 * software module only under a TSystem, application or software module. Add then copies each
 * dropped object through DeepCopy, and every clone gets a new status linked back to its source;
 * later duplicate and alias checks follow that status back to the source. Add-on modules have
 * their segments, symbols, occurrences and GOT memory relocated, while other modules pull in their
 * library functions through a static per-module cache of cloned functions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Management;
using TorneTec.Hbc.Data.Helpers.RelationAccessor;
using torneTec.Common.Foundation.BasicDataStructureInterfaces;
using torneTec.EIF.GUI.Definitions.Interfaces;
using torneTec.EIF.Messages.Definitions;
using torneTec.EIF.Messages.Definitions.Interfaces;

namespace torneTec.EIF.Datahandler.MIMETO.Configuration.Relation
{
  using TorneTec.Hbc.Data.Helpers.Misc;
  using torneTec.EIF.Dataobject.Definitions.Application;

  #region Relation Type Code
  /// <summary>
  /// This relation type connects a Project System with its child Project System base folders.
  /// </summary>
  [RelationAccessor( "ProjectSystemBase" )]
  public class ProjectSystemBase : DecoratorRelationAccessorWithChangedPropagation
  {
    #region MEMBERS AND INITIALIZATION
    /// <summary>
    /// Main data access (TorneTec.EIF.dll)
    /// </summary>
    private Access dataKernel;

    /// <summary>
    /// Management data access (EIF.dll)
    /// </summary>
    private Access dataManagement;

    /// <summary>
    /// Container passed to most relation accessors below. It holds the management access under its
    /// type and the kernel access under the key "DataKernel".
    /// </summary>
    private Container Handle;

    /// <summary>
    /// Every dispatch in this class switches on the string this accessor returns, such as
    /// "torneTec_EIF_TSystem" or "torneTec_EIF_SWModule_Occurrence".
    /// </summary>
    IDataAccessor<string> datEntityTypeName;
    IDataAccessor<string> datName;
    IDataAccessor<string> datVersion;
    IDataAccessor<string> datBaseSystemName;
    IDataAccessor<string> datPackage;
    IDataAccessor<uint> datCPUCrystalFrequency;
    IDataAccessor<bool> datIsAddOnCode;
    IDataAccessor<ulong> datAddress;
    IDataAccessor<uint> datFlags;
    IDataAccessor<bool> datIsFunction;
    IDataAccessor<bool> datIsMoveable;
    /// <summary>
    /// Points an occurrence at its owning software module. It supplies the key for cacheFunctions,
    /// the module to copy for a root occurrence, and the base system name used in CanAdd.
    /// </summary>
    IDataAccessor<IObjectBase> datParentSWModule;

    /// <summary>
    /// Kernel relation that this accessor decorates. Its top nodes are filtered in TopNodes and
    /// checked in CanAdd.
    /// </summary>
    IRelationAccessor systemEntities;
    IRelationAccessor relTSystemToApplication;
    IRelationAccessor relTSystemToApplicationInverse;
    IRelationAccessor relApplicationToSWModule;
    IRelationAccessor relApplicationToSWModuleInverse;
    IRelationAccessor relSWModuleToOccurrence;
    IRelationAccessor relLibrarySWModules;
    /// <summary>
    /// Together with relStatusToOrigCfgEnt this forms the path entity to status to original entity.
    /// An entity that has any status child counts as a project copy, and the original at the end of
    /// the path is the object it was cloned from.
    /// </summary>
    IRelationAccessor relCfgEntToStatus;
    IRelationAccessor relStatusToOrigCfgEnt;
    IRelationAccessor relProjectOccurrences;
    IRelationAccessor relAddressable;

    /// <summary>
    /// Consulted both in CanAdd and in DeepCopy when a software module goes under another software
    /// module or an application.
    /// </summary>
    IRelationAccessor relSWModuleReplace;

    /// <summary>
    /// Each generator makes an empty entity of one type, which CreateClone or GetApplicationObject
    /// then fills and links.
    /// </summary>
    IGenerator<IObjectBase> genTSystem;
    IGenerator<IObjectBase> genSWModule;
    IGenerator<IObjectBase> genApplication;
    IGenerator<IObjectBase> genSWModuleOccurrence;
    IGenerator<IObjectBase> genStatus;

    /// <summary>
    /// Set to true on a clone that fails a later step. The object is not removed; it is only
    /// marked.
    /// </summary>
    IDataAccessor<bool> datIsDeleted;
    /// <summary>
    /// The interface fMainGUI
    /// </summary>
    private IFMainGUI ifMainGUI = null;

    /// <summary>
    /// Static, so it is shared by every instance of this accessor. The outer key is an occurrence's
    /// parent software module, and the inner map goes from a source function occurrence to its
    /// single clone. Example: if function F of module M is reached twice while copying, the first
    /// visit stores cacheFunctions[M][F] = F', and the second returns F' without copying F's
    /// children again.
    /// </summary>
    private static Dictionary<IObjectBase, Dictionary<IObjectBase, IObjectBase>> cacheFunctions
        = new Dictionary<IObjectBase, Dictionary<IObjectBase, IObjectBase>>();

    /// <summary>
    /// Used only by CreateMovedSegments. The first relation lists segments of a module or
    /// application, the second the relocated copies already held by the application.
    /// </summary>
    IRelationAccessor relApplication2Segment;
    IRelationAccessor relApplication2SegmentCopy;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectSystemBase"/> class.
    /// </summary>
    /// <param name="initInfo"></param>
    public ProjectSystemBase( IInitializationInfo initInfo )
    {
      // Both accesses must be set before InitMembers, which reads each of them.
      dataKernel = initInfo.BaseAccess;
      dataManagement = initInfo.Access;
      InitMembers();
    }

    /// <summary>
    /// Initializer
    /// </summary>
    private void InitMembers()
    {
      // Created first because most relation accessors below are requested with it.
      Handle = new Container( "torneTec_EIF_Datahandler_Palladion_Configuration", "Handle handling configuration attemps" );
      Handle.Add( typeof( Access ), dataManagement );
      Handle.Add( "DataKernel", typeof( Access ), dataKernel );

      //common
      datEntityTypeName = dataManagement.DataAspect.GetDataAccessor<string>( "EntityTypeName" );
      datName = dataManagement.DataAspect.GetDataAccessor<string>( "Name" );
      datVersion = dataManagement.DataAspect.GetDataAccessor<string>( "Version" );
      datBaseSystemName = dataManagement.DataAspect.GetDataAccessor<string>( "BaseSystemName" );
      datPackage = dataManagement.DataAspect.GetDataAccessor<string>( "Package" );
      datCPUCrystalFrequency = dataManagement.DataAspect.GetDataAccessor<uint>( "CPUCrystalFrequency" );

      //systembase
      systemEntities = dataKernel.DataAspect.GetRelationAccessor( "torneTec_EIF_TSystemEntities" );

      //swmodule
      datIsAddOnCode = dataManagement.DataAspect.GetDataAccessor<bool>( "IsAddOnCode" );

      //occurrence
      datAddress = dataManagement.DataAspect.GetDataAccessor<ulong>( "Address" );
      datFlags = dataManagement.DataAspect.GetDataAccessor<uint>( "Flags" );
      datIsFunction = dataManagement.DataAspect.GetDataAccessor<bool>( "IsFunction" );

      //status
      relCfgEntToStatus = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_ConfigurationEntitiesTodSPACE_EIF_Cfg_Status", Handle );

      //orig entities
      relStatusToOrigCfgEnt = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Cfg_StatusTodSPACE_EIF_ConfigurationEntitiesOrig", Handle );


      //rels to handle
      relTSystemToApplication = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Application", Handle );
      // The inverse relations come from the kernel access without Handle. They walk from an
      // application up to its TSystem, or from a module up to its application.
      relTSystemToApplicationInverse = dataKernel.DataAspect.GetRelationAccessor( "torneTec_EIF_ApplicationInverse" );
      relApplicationToSWModule = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_SWModule", Handle );
      relApplicationToSWModuleInverse = dataKernel.DataAspect.GetRelationAccessor( "torneTec_EIF_SWModuleInverse" );
      relSWModuleToOccurrence = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_SWModule_Occurrence", Handle );
      // Children of a library module are the function occurrences that DeepCopy copies into a new
      // non-add-on module.
      relLibrarySWModules = dataManagement.DataAspect.GetRelationAccessor( "LibrarySWModules" );
      // Its children are shared between a source occurrence and its clone rather than copied.
      relAddressable = dataKernel.DataAspect.GetRelationAccessor( "torneTec_EIF_Addressable", Handle );

      relApplication2Segment = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Datahandler_MIMETO_Segment", Handle );
      relApplication2SegmentCopy = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Datahandler_MIMETO_Segment_Copy", Handle );
      // Read only in TopNodes.
      relProjectOccurrences = dataManagement.DataAspect.GetRelationAccessor( "ProjectSWModuleOccurrences", Handle );

      // Replacement relation used when a module is dropped on a module. Its CanAdd result decides
      // which branch DeepCopy takes.
      relSWModuleReplace = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Datahandler_MIMETO_Configuration_SWModuleReplace", Handle );


      //generators
      genTSystem = dataManagement.DataAspect.GetGenerator<IObjectBase>( "torneTec_EIF_TSystem" );
      // genSWModuleOccurrence is also used for the wrapper function-call occurrence in
      // CreateClone.
      genSWModule = dataManagement.DataAspect.GetGenerator<IObjectBase>( "torneTec_EIF_SWModule" );
      genSWModuleOccurrence = dataManagement.DataAspect.GetGenerator<IObjectBase>( "torneTec_EIF_SWModule_Occurrence" );
      genApplication = dataManagement.DataAspect.GetGenerator<IObjectBase>( "torneTec_EIF_Application" );
      genStatus = dataManagement.DataAspect.GetGenerator<IObjectBase>( "torneTec_EIF_Cfg_Status" );


      //others
      datIsDeleted = dataManagement.DataAspect.GetDataAccessor<bool>( "IsDeleted" );
      // DeepCopy copies an occurrence only when this is false. For any other occurrence it returns
      // null.
      datIsMoveable = dataManagement.DataAspect.GetDataAccessor<bool>( "IsMoveable" );
      datParentSWModule = dataManagement.DataAspect.GetDataAccessor<IObjectBase>( "ParentSWModule" );


      //set this as the decorator for this relation
      this.Decorated = systemEntities;

      // Registers the application, module and occurrence relations as dependencies, so that
      // changes in them feed this accessor's changed propagation.
      AddChangedDependency( relTSystemToApplication );
      AddChangedDependency( relApplicationToSWModule );
      AddChangedDependency( relSWModuleToOccurrence );

      // Called last, after every accessor field has been assigned.
      this.SetEventsEndRegistrationFunctors( dataManagement, "ProjectSystemBase" );
    }
    #endregion

    #region METHODS

    /// <summary>
    /// Gets an IEnumerable containing all the top nodes in the data structure manager by the accessor.
    /// </summary>
    public override IEnumerable<IObjectBase> TopNodes
    {
      get
      {
        // The project occurrences' top nodes are read only for the effect of reading; the value is
        // discarded.
        _ = relProjectOccurrences.TopNodes;
        // Keeps only TSystems that have a status child, so only clones made by CreateClone appear
        // and library TSystems stay hidden. The filter is lazy and runs again on each enumeration.
        return systemEntities.TopNodes.Where( obj => relCfgEntToStatus.Children( obj ).FirstOrDefault() != null );
      }
    }

    /// <summary>
    /// Gets an IEnumerable with all children for an objectbase instance.
    /// In this case, returns the applications of a TSystem.
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    public override IEnumerable<IObjectBase> Children( IObjectBase t )
    {
      // Only TSystems have children here. Applications, modules and occurrences return an empty
      // sequence, so the tree seen through this accessor is two levels deep.
      if ( datEntityTypeName.GetValue( t ) == "torneTec_EIF_TSystem" )
      {
        return relTSystemToApplication.Children( t );
      }
      return Enumerable.Empty<IObjectBase>();
    }

    /// <summary> Gets the function clone from the cache list; if it does not exist, a clone is created and added to the cache
    /// 
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    private IObjectBase GetFunctionFromCache( IObjectBase obj, out bool addChildren )
    {
      // Stays false on the null path, so a caller that falls back to a fresh clone sets its own
      // value.
      addChildren = false;

      // Example: for occurrence F owned by module M, the lookup is cacheFunctions[M][F]. An
      // occurrence without a parent module is never cached.
      IObjectBase swModule = datParentSWModule.GetValue( obj );
      if ( swModule != null )
      {
        Dictionary<IObjectBase, IObjectBase> cacheSWFunctions;
        // The inner map for a module is created on first use and stays until ResetFunctionsCache
        // removes it.
        if ( !cacheFunctions.TryGetValue( swModule, out cacheSWFunctions ) )
        {
          cacheSWFunctions = new Dictionary<IObjectBase, IObjectBase>();
          cacheFunctions.Add( swModule, cacheSWFunctions );
        }

        IObjectBase objNew = null;
        // On a miss, the occurrence is cloned and addChildren is reported true so the caller
        // copies its child occurrences. On a hit, the existing clone is returned with addChildren
        // false, which stops the same function's subtree from being copied twice.
        if ( !cacheSWFunctions.TryGetValue( obj, out objNew ) )
        {
          //clone occurrence and do a new function call
          addChildren = true;
          return UpdateFunctionsCache( cacheSWFunctions, obj );
        }
        else
        {
          return objNew;
        }
      }
      // Null tells DeepCopy to fall back to CreateClone for this occurrence.
      return null;
    }

    /// <summary>
    /// Creates a clone of the given occurrence and add it to the cache
    /// </summary>
    /// <param name="cacheSWFunctions"></param>
    /// <param name="obj"></param>
    /// <returns></returns>
    private IObjectBase UpdateFunctionsCache( Dictionary<IObjectBase, IObjectBase> cacheSWFunctions, IObjectBase obj )
    {
      // Passing false gives a plain occurrence clone with its own status, not wrapped in a new
      // function call.
      IObjectBase objNew = CreateClone( obj, false );
      // Dictionary.Add throws on a duplicate key; this is reached only after TryGetValue has
      // missed for obj.
      cacheSWFunctions.Add( obj, objNew );
      return objNew;
    }

    /// <summary>
    /// Resets the Functions cache. To call after a sw module has been added
    /// </summary>
    /// <param name="swModule"></param>
    private void ResetFunctionsCache( IObjectBase swModule )
    {
      // Drops the whole inner map for that key. It does nothing if the key is absent.
      cacheFunctions.Remove( swModule );
    }

    /// <summary>
    /// Determines whether the given eN enumeration can be added  as a child to
    /// the specified parent.
    /// </summary>
    /// <param name="eN">The enumorable element name.</param>
    /// <param name="parent">The parent element.</param>
    /// <returns>
    /// 	<c>true</c> if the specified eN can be added; otherwise, <c>false</c>.
    /// </returns>
    public override IResult CanAdd( IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower )
    {
      // A null sequence is an error, while an empty sequence skips the loop and returns Success.
      if ( eN == null )
      {
        return Result.Error;
      }
      // Each dropped object is checked on its own, and the first failing object fails the whole
      // drop.
      foreach ( IObjectBase obj in eN )
      {
        string objDropEntityType = datEntityTypeName.GetValue( obj );
        // The empty string stands for "no parent", so the parent-type comparisons below never
        // match at root level.
        string parentEntityType = "";
        if ( parent != null )
        {
          parentEntityType = datEntityTypeName.GetValue( parent );
        }
        // Only TSystems and software modules may be dropped. Any other entity type fails at once.
        switch ( objDropEntityType )
        {
          case "torneTec_EIF_TSystem":
            if ( parent != null )
            {
              return Result.Error; //tsystem only in root level
            }
            break;
          case "torneTec_EIF_SWModule":
            if ( parent == null ) //software module can not be droped in root level
            {
              return Result.Error;
            }
            break;
          default:
            return Result.Error;
        }

        // Root drops are always TSystems, because a module at root was rejected above.
        if ( parent == null ) //tsystem addition in root
        {
          //validation for add only copy of tsystem files that do not exist in current project
          if ( relCfgEntToStatus.Children( obj ).FirstOrDefault() != null )
          {
            return Result.Error;
          }

          // This test does not depend on obj. Once the project holds any copied TSystem, every
          // further root drop fails, so the project keeps at most one.
          if ( systemEntities.TopNodes.Where( o => relCfgEntToStatus.Children( o ).FirstOrDefault() != null ).Any() )
          {
            return Result.Error;
          }
          // A root TSystem skips all the parent-based checks below.
          continue;
        }

        // Positional insertion with a follower is allowed only under an application. Drops onto a
        // TSystem or module must append.
        if ( parentEntityType == "torneTec_EIF_TSystem" || parentEntityType == "torneTec_EIF_SWModule" )
        {
          if ( follower != null )
          {
            return Result.Error;
          }
        }

        //check if object is add in correct objects
        if ( parentEntityType != "torneTec_EIF_TSystem" && parentEntityType != "torneTec_EIF_SWModule" && parentEntityType != "torneTec_EIF_Application" )
        {
          // Parent must be a TSystem, a software module or an application; any other parent type
          // returns Error here.
          return Result.Error;
        }

        //if n-level add, only take the top level
        if ( CheckIfAlreadyAdded( parent, obj ) != false )
        {
          // Rejects a module already present in the target application, either as a copy of obj or
          // as a second non-add-on module.
          return Result.Error;
        }

        //BaseSystem name must be same
        if ( datBaseSystemName.GetValue( obj ) != GetBaseSystemNameFromParentTSystem( parent ) )
        {
          // Example: dropping a module onto an application compares the module's BaseSystemName
          // with that of the application's TSystem, found through the inverse relation.
          return Result.Error;
        }

        //addition only for original entities. replaced entities are not allowed
        if ( relCfgEntToStatus.Children( obj ).FirstOrDefault() != null )
        {
          // A dropped object that already has a status is itself a project copy, so only library
          // originals can be added.
          return Result.Error;
        }
        if ( parentEntityType == "torneTec_EIF_SWModule" )
        {
          // The whole dropped sequence is passed here, not only the current object.
          if ( relSWModuleReplace.CanAdd( eN, parent, follower ).Succeeded == false )
          {
            return Result.Error;
          }
        }

      }
      return Result.Success;
    }

    /// <summary>
    /// Tries the adding of the given eN enumeration as a child to the specified parent.
    /// </summary>
    /// <param name="eN">The enumorable element name.</param>
    /// <param name="parent">The parent element.</param>
    /// <returns>The result of the adding process.</returns>
    public override IResult Add( IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower )
    {
      // Add runs the full CanAdd validation first and changes nothing when it fails.
      if ( CanAdd( eN, parent, follower ).Succeeded )
      {
        if ( ifMainGUI == null )
        {
          // The main GUI object is created on first use and its interface kept in the field for
          // later calls.
          torneTec.EIF.Object mainGUI = Object.CreateObject<torneTec.EIF.Object>( "torneTec.EIF.MainGUI" );
          ifMainGUI = mainGUI.GetInterface<IFMainGUI>();
        }
        // The wait cursor is turned on before the loop and off again after it.
        ifMainGUI.ShowWaitCursor( true );
        IResult result = Result.Success;
        foreach ( IObjectBase obj in eN )
        {
          // A failed copy marks the result as Error but the loop goes on, and copies already made
          // are kept.
          if ( DeepCopy( obj, null, parent, follower ) == null )
          {
            result = Result.Error;
          }
        }
        ifMainGUI.ShowWaitCursor( false );

        return result;
      }
      return Result.Error;
    }

    /// <summary>
    /// Determines whether the given eN enumeration can be removed as a child from
    /// the specified parent.
    /// </summary>
    /// <param name="eN">The enumorable element name.</param>
    /// <param name="parent">The parent element.</param>
    /// <returns>
    /// 	<c>true</c> if the eN can be removed; otherwise, <c>false</c>.
    /// </returns>
    public override IResult CanRemove( IEnumerable<IObjectBase> eN, IObjectBase parent )
    {
      // Removal through this relation is always refused, and Remove likewise returns Error without
      // changing anything.
      return Result.Error;
    }

    /// <summary>
    /// Gets removes the specified eN enumerationh from the specified parent.
    /// </summary>
    /// <param name="eN">The enumorable element name.</param>
    /// <param name="parent">The parent element.</param>
    /// <returns>The result of the removing process.</returns>
    public override IResult Remove( IEnumerable<IObjectBase> eN, IObjectBase parent )
    {
      return Result.Error;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Creates a deep copy of the given object below the new parent.
    /// </summary>
    /// <param name="oldObj"></param>
    /// <param name="parentOld"></param>
    /// <param name="parentNew"></param>
    /// <param name="follower"></param>
    /// <returns></returns>
    private IObjectBase DeepCopy( IObjectBase oldObj, IObjectBase parentOld, IObjectBase parentNew, IObjectBase follower )
    {
      // parentOld is null for top-level and library calls and set only when recursing into child
      // occurrences.
      string entityType = datEntityTypeName.GetValue( oldObj );
      switch ( entityType )
      {
        case "torneTec_EIF_TSystem":
          {
            // Copies only the TSystem's own values. parentNew and follower are unused here; an
            // application is created later by GetApplicationObject when a module is dropped on
            // this TSystem.
            return CreateClone( oldObj, false );
          }
        case "torneTec_EIF_SWModule":
          {
            // The application root object supplies the progress and message interfaces used below.
            torneTec.EIF.Object objApplRoot = Object.CreateObject<torneTec.EIF.Object>( "torneTec.EIF.ApplRoot" );
            IObjectBase objNew = CreateClone( oldObj, false );
            // This may create an application with its own status when parentNew is a TSystem that
            // has none.
            IObjectBase objAppl = GetApplicationObject( parentNew );
            // A non-add-on module gets its library functions copied; an add-on module instead has
            // its contents relocated.
            if ( datIsAddOnCode.GetValue( oldObj ) == false )
            {
              // Add the functions of the library software module
              IFMessagesProgress ifMessagesProgress = objApplRoot.GetInterface<IFMessagesProgress>();
              IEnumerable<IObjectBase> enumFunctions = relLibrarySWModules.Children( oldObj );
              // The progress range is the function count. The lazy sequence is counted here and
              // then enumerated again in the loop.
              int iProgressHandle = ifMessagesProgress.GetProgressHandle( "GUI.Configuration", enumFunctions.Count() );
              int iCurrent = 0;
              foreach ( IObjectBase oldFunction in enumFunctions )
              {
                ifMessagesProgress.AddMessage( iProgressHandle, iCurrent++, "GUI.Configuration", "Adding function '{0}' ...", datName.GetValue( oldFunction ) );
                // With parentOld null each function is handled as a root occurrence.
                // GetDropSWModuleObject returns objNew itself because it is a module, so the
                // function lands in the new module.
                DeepCopy( oldFunction, null, objNew, null );
              }
              ifMessagesProgress.AddMessage( iProgressHandle, iCurrent, "GUI.Configuration", "Adding Software Module finished." );
              ifMessagesProgress.ReleaseProgressHandle( iProgressHandle );
            }
            else if ( CreateMovedSegments( oldObj, objNew, objAppl ) == false )
            {
              // On a relocation failure an error message is added and the clone is marked deleted,
              // then set to null so it is not linked anywhere.
              IFMessages ifMessages = objApplRoot.GetInterface<IFMessages>();
              ifMessages.AddMessage( MessageType.Error, "GUI.Configuration", null, "Software Module could not be added because some Segments could not be relocated." );
              datIsDeleted.SetValue( objNew, true );
              objNew = null;
            }
            else
            {
              // These three helpers always return true, so their results are not checked.
              CreateMovedSymbols( oldObj, objNew );
              CreateMovedOccurrences( oldObj, objNew );
              CreateGOTMemory( oldObj, objNew );
            }
            if ( objNew != null )
            {
              // If the replacement relation rejects the clone, the module is appended to the
              // application at follower, and a non-add-on module is also registered in the
              // replacement relation. Otherwise the module is appended at the end and replaces at
              // parentNew.
              if ( relSWModuleReplace.CanAdd( objNew, parentNew, follower ).Succeeded == false )
              {
                if ( relApplicationToSWModule.Add( objNew, objAppl, follower ).Succeeded == false )
                {
                  datIsDeleted.SetValue( objNew, true );
                  return null;
                }
                if ( datIsAddOnCode.GetValue( objNew ) == false )
                {
                  if ( relSWModuleReplace.Add( objNew, objAppl, objNew ).Succeeded == false )
                  {
                    // Finds the entries of the application's modules that are this clone and marks
                    // them deleted, undoing the add made just before.
                    List<IObjectBase> enumSWModules = relApplicationToSWModule.Children( objAppl ).Where( sw => sw == objNew ).ToList();
                    for ( int i = 0; i < enumSWModules.Count; i++ )
                    {
                      datIsDeleted.SetValue( enumSWModules[i], true );
                    }
                    return null;
                  }
                }
              }
              else
              {
                if ( relApplicationToSWModule.Add( objNew, objAppl, null ).Succeeded == false )
                {
                  datIsDeleted.SetValue( objNew, true );
                  return null;
                }
                // The result of this add is not checked.
                relSWModuleReplace.Add( objNew, objAppl, parentNew );
              }
            }

            // Clears the cache entry keyed by the source module once its copy is complete.
            ResetFunctionsCache( oldObj );
            return objNew;
          }
        case "torneTec_EIF_SWModule_Occurrence":
          {
            // Stays null for occurrences whose IsMoveable value is true, and DeepCopy returns that
            // null.
            IObjectBase newObj = null;

            //only function calls, variables are not allowed to move
            if ( datIsMoveable.GetValue( oldObj ) == false )
            {
              //swApication->swModule
              if ( parentOld == null ) //is root occurrence
              {
                // A root occurrence needs a target module: either one in the target that was
                // cloned from the same source module, or a new copy of that source module.
                IObjectBase dropSWModule = GetDropSWModuleObject( parentNew, oldObj );
                if ( dropSWModule == null )
                {
                  // Recursion copies the occurrence's source module below parentNew. A null result
                  // aborts this occurrence.
                  dropSWModule = DeepCopy( datParentSWModule.GetValue( oldObj ), null, parentNew, null );
                }
                if ( dropSWModule == null )
                {
                  return null;
                }
                parentNew = dropSWModule;
              }
              else
              {
                // Nested occurrences are appended below their new parent, never placed before a
                // follower.
                follower = null;
              }

              bool createChildren = true;
              // Only function occurrences go through the cache. Other occurrences are always
              // cloned fresh with their children.
              if ( datIsFunction.GetValue( oldObj ) )
              {
                //torneTec_EIF_SWModule_Occurrence
                newObj = GetFunctionFromCache( oldObj, out createChildren );
              }
              if ( newObj == null )
              {
                newObj = CreateClone( oldObj, false );
                createChildren = true;
              }
              // The result of this add is not checked.
              relSWModuleToOccurrence.Add( newObj, parentNew, follower );
              //clone childrens

              if ( createChildren )
              {
                //createing childrens that are again occurrences
                foreach ( IObjectBase child in relSWModuleToOccurrence.Children( oldObj ) )
                {
                  // Recurses with the source occurrence as parentOld, so each child takes the
                  // nested path above.
                  DeepCopy( child, oldObj, newObj, null );
                }
              }
            }
            return newObj;
          }
      }

      // Any other entity type returns null, which Add reports as Error.
      return null;
    }

    /// <summary>
    /// Checks whether the given object was already added to the application of the parent
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="obj"></param>
    /// <returns></returns>
    private bool CheckIfAlreadyAdded( IObjectBase parent, IObjectBase obj )
    {
      // Only software modules are checked; every other type is reported as not yet added.
      string objEntityType = datEntityTypeName.GetValue( obj );
      if ( objEntityType == "torneTec_EIF_SWModule" )
      {
        IObjectBase parentAppl = null;
        string parentEntityType = datEntityTypeName.GetValue( parent );
        switch ( parentEntityType )
        {
          case "torneTec_EIF_SWModule":
            // For a module parent, its application is found through the inverse relation.
            parentAppl = relApplicationToSWModuleInverse.Children( parent ).FirstOrDefault();
            break;
          case "torneTec_EIF_Application":
            parentAppl = parent;
            break;
          case "torneTec_EIF_TSystem":
            // For a TSystem parent, its first application is used. If it has none, the check is
            // skipped and false is returned.
            parentAppl = relTSystemToApplication.Children( parent ).FirstOrDefault();
            break;
        }
        if ( parentAppl != null )
        {
          int count = 0;
          IEnumerable<IObjectBase> swModules = relApplicationToSWModule.Children( parentAppl );
          bool isAddonCode = datIsAddOnCode.GetValue( obj );
          foreach ( IObjectBase swModule in swModules )
          {
            //Multiple SWModules check for non AddOnCode
            if ( datIsAddOnCode.GetValue( swModule ) == false )
            {
              // Counts non-add-on modules seen so far, including the current one.
              count++;
            }

            //if dropped object was added with alias Check, we don't need to do any check so return
            if ( obj == relStatusToOrigCfgEnt.Children( relCfgEntToStatus.Children( swModule ).FirstOrDefault() ).FirstOrDefault() )
            {
              // The current module was cloned from obj, found by following its status to its
              // original, so obj is already in the application.
              return true;
            }

            // Example: the application holds add-on A then normal B, and a normal X is dropped on
            // the application. A leaves count at 0, B raises it to 1, and true is returned. A drop
            // onto a module skips this rule, which lets a module be replaced.
            if ( count != 0 && isAddonCode == false && parentEntityType != "torneTec_EIF_SWModule" )
            {
              return true;
            }
          }

        }
        return false;
      }
      return false;

    }

    /// <summary>
    /// Returns the application object form dropped object
    /// </summary>
    /// <param name="dropObj"></param>
    /// <returns></returns>
    private IObjectBase GetApplicationObject( IObjectBase dropObj )
    {
      // Maps the drop target to the application that should receive a module.
      string strObjEntityType = datEntityTypeName.GetValue( dropObj );
      switch ( strObjEntityType )
      {
        case "torneTec_EIF_TSystem":
          IObjectBase objAppl = relTSystemToApplication.Children( dropObj ).FirstOrDefault();
          if ( objAppl == null )
          {
            // A missing application is generated with its own status, so it counts as a project
            // entity, and is linked under the TSystem.
            objAppl = genApplication.Generate();
            IObjectBase objStatus = genStatus.Generate();
            relCfgEntToStatus.Add( objStatus, objAppl, null );
            relTSystemToApplication.Add( objAppl, dropObj, null );
          }
          return objAppl;
        case "torneTec_EIF_Application":
          return dropObj;
        case "torneTec_EIF_SWModule":
          // Uses the parent module's application. First throws InvalidOperationException when none
          // exists.
          return relApplicationToSWModuleInverse.Children( datParentSWModule.GetValue( dropObj ) ).First();
        case "torneTec_EIF_SWModule_Occurrence":
          return relApplicationToSWModuleInverse.Children( datParentSWModule.GetValue( dropObj ) ).First();

      }
      return null;
    }

    /// <summary>
    /// Finds the module in the drop target that was cloned from the occurrence's parent module, or
    /// null when there is none yet.
    /// </summary>
    private IObjectBase GetDropSWModuleObject( IObjectBase dropObj, IObjectBase oldOccurrenceObj )
    {
      IEnumerable<IObjectBase> enumSWModules = null;
      string objDropEntityType = datEntityTypeName.GetValue( dropObj );
      switch ( objDropEntityType )
      {
        case "torneTec_EIF_TSystem":
          IObjectBase objAppl = relTSystemToApplication.Children( dropObj ).FirstOrDefault();
          if ( objAppl != null )
          {
            enumSWModules = relApplicationToSWModule.Children( objAppl );
          }
          else
          {
            // A TSystem without an application gets one here, and null is returned so the caller
            // copies the source module into it.
            GetApplicationObject( dropObj );
            return null;
          }

          break;
        case "torneTec_EIF_Application":
          enumSWModules = relApplicationToSWModule.Children( dropObj );
          break;
        case "torneTec_EIF_SWModule":
          // Dropping onto a module uses that module directly, without matching by original.
          return dropObj;
        case "torneTec_EIF_SWModule_Occurrence":
          IObjectBase parentAppl = GetApplicationObject( dropObj );
          enumSWModules = relApplicationToSWModule.Children( parentAppl );
          break;
      }

      // Each candidate module is matched by following its status to its original and comparing
      // that with the occurrence's parent module.
      IObjectBase parentSWModule = datParentSWModule.GetValue( oldOccurrenceObj );
      if ( parentSWModule != null )
      {
        foreach ( IObjectBase sw in enumSWModules )
        {
          if ( parentSWModule == relStatusToOrigCfgEnt.Children(
              relCfgEntToStatus.Children( sw ).FirstOrDefault() ).FirstOrDefault() )
          {
            return sw;
          }
        }
      }

      // Null here makes DeepCopy create a new module copy.
      return null;
    }


    /// <summary>
    /// Returns BaseSystemName from the TSystem the object is droped
    /// </summary>
    /// <param name="dropObj"></param>
    /// <returns></returns>
    private string GetBaseSystemNameFromParentTSystem( IObjectBase dropObj )
    {
      // Resolves the BaseSystemName that CanAdd compares against the dropped object's own value.
      string objDropEntityType = datEntityTypeName.GetValue( dropObj );
      switch ( objDropEntityType )
      {
        case "torneTec_EIF_TSystem":
          return datBaseSystemName.GetValue( dropObj );
        case "torneTec_EIF_Application":
          // An application takes the value from the TSystem it belongs to, reached through the
          // inverse relation.
          IObjectBase tsystem = relTSystemToApplicationInverse.Children( dropObj ).FirstOrDefault();
          if ( tsystem != null )
          {
            return datBaseSystemName.GetValue( tsystem );
          }
          break;
        case "torneTec_EIF_SWModule":
          // Modules and occurrences use their parent module's value.
          IObjectBase swModule = datParentSWModule.GetValue( dropObj );
          if ( swModule != null )
          {
            return datBaseSystemName.GetValue( swModule );
          }
          break;
        case "torneTec_EIF_SWModule_Occurrence":
          IObjectBase objSWModule = datParentSWModule.GetValue( dropObj );
          //object SWModule
          if ( objSWModule != null )
          {
            return datBaseSystemName.GetValue( objSWModule );
          }
          break;
      }
      // Returned when the type is not listed or no source object was found.
      return "";
    }

    /// <summary>
    /// Gets a clone of the element. Except children and dependencys
    /// </summary>
    /// <param name="srcObj"></param>
    /// <returns></returns>
    private IObjectBase CreateClone( IObjectBase srcObj, bool createParentFcnCall )
    {
      // Returns null for entity types other than TSystem, module and occurrence, and then no
      // status is created.
      IObjectBase retObj = null;
      string objDropEntityType = datEntityTypeName.GetValue( srcObj );

      switch ( objDropEntityType )
      {
        case "torneTec_EIF_TSystem":
          // Only the listed values are copied; children and relations are left to the caller.
          retObj = genTSystem.Generate();
          datName.SetValue( retObj, datName.GetValue( srcObj ) );
          datVersion.SetValue( retObj, datVersion.GetValue( srcObj ) );
          datBaseSystemName.SetValue( retObj, datBaseSystemName.GetValue( srcObj ) );
          datCPUCrystalFrequency.SetValue( retObj, datCPUCrystalFrequency.GetValue( srcObj ) );
          datFlags.SetValue( retObj, datFlags.GetValue( srcObj ) );
          break;
        case "torneTec_EIF_SWModule":
          // IsAddOnCode is copied here so the DeepCopy checks on the clone see the source's value.
          retObj = genSWModule.Generate();
          datName.SetValue( retObj, datName.GetValue( srcObj ) );
          datVersion.SetValue( retObj, datVersion.GetValue( srcObj ) );
          datBaseSystemName.SetValue( retObj, datBaseSystemName.GetValue( srcObj ) );
          datIsAddOnCode.SetValue( retObj, datIsAddOnCode.GetValue( srcObj ) ); //add on code is flase by creation default
          datPackage.SetValue( retObj, datPackage.GetValue( srcObj ) );
          break;
        case "torneTec_EIF_SWModule_Occurrence":
          {
            // New occurrence holding the source's address and flags.
            IObjectBase retObjOccurrence = genSWModuleOccurrence.Generate();
            datAddress.SetValue( retObjOccurrence, datAddress.GetValue( srcObj ) );
            datFlags.SetValue( retObjOccurrence, datFlags.GetValue( srcObj ) );

            //children shared
            IEnumerable<IObjectBase> addressableChildren = relAddressable.Children( srcObj );
            // The addressable children themselves are added under the clone, so source and clone
            // share the same objects.
            if ( addressableChildren.Any() )
            {
              relAddressable.Add( addressableChildren, retObjOccurrence, null );
            }

            // When set, the clone is placed under a new occurrence flagged
            // ConfigurationAddedFcnCall, and that wrapper is returned. Every call in this class
            // passes false.
            if ( createParentFcnCall )
            {
              IObjectBase swModuleOccurrenceFcnCall = genSWModuleOccurrence.Generate();
              datAddress.SetValue( swModuleOccurrenceFcnCall, datAddress.GetValue( srcObj ) );
              datFlags.SetValue( swModuleOccurrenceFcnCall, (UInt32)Flags.ConfigurationAddedFcnCall );
              IObjectBase status = genStatus.Generate();
              // The wrapped clone gets its own status linked to the source, in addition to the
              // status given to the returned wrapper below.
              relCfgEntToStatus.Add( status, retObjOccurrence, null );
              relStatusToOrigCfgEnt.Add( srcObj, status, null );


              relSWModuleToOccurrence.Add( retObjOccurrence, swModuleOccurrenceFcnCall, null );
              retObj = swModuleOccurrenceFcnCall;
            }
            else
            {
              retObj = retObjOccurrence;
            }
            break;
          }
      }

      if ( retObj != null )
      {
        // Every clone gets a new status pointing back at srcObj. TopNodes, CanAdd and
        // CheckIfAlreadyAdded rely on this to tell copies from originals.
        IObjectBase newStatus = genStatus.Generate();
        relCfgEntToStatus.Add( newStatus, retObj, null );
        relStatusToOrigCfgEnt.Add( srcObj, newStatus, null );
      }

      return retObj;
    }

    private bool CreateMovedSegments( IObjectBase origSWModule, IObjectBase newSWModule, IObjectBase appl )
    {
      // True only when every bit of flagType is set in flagValue. Example: a flagValue of 0b0110
      // matches a flagType of 0b0010 but not 0b1010.
      Func<uint, uint, bool> compareTypeFunc = delegate( uint flagValue, uint flagType )
        {
          if ( ( flagValue & flagType ) == flagType )
          {
            return true;
          }
          return false;
        };

      IEnumerable<IObjectBase> enumSegmentsOrig = relApplication2Segment.Children( origSWModule );
      // Takes the application's segments that have the Original bit set.
      IEnumerable<IObjectBase> enumSegmentsAppl = relApplication2Segment.Children( appl ).Where( s => compareTypeFunc( datFlags.GetValue( s ), (uint) Flags.Original ) );

      IEnumerable<IObjectBase> enumSegmentRelocatedOrg = relApplication2SegmentCopy.Children( appl );
      // Relocated segments are the copies lacking the Original bit; they are then split into inner
      // and outer.
      IEnumerable<IObjectBase> enumRelocatedSegments = enumSegmentRelocatedOrg.Where( s => ( datFlags.GetValue( s ) & (uint) Flags.Original ) != (uint) Flags.Original );
      IEnumerable<IObjectBase> enumSegmentsInner = enumRelocatedSegments.Where( s => compareTypeFunc( datFlags.GetValue( s ), (uint) Flags.InnerSegment ) );
      IEnumerable<IObjectBase> enumSegmentsOuter = enumRelocatedSegments.Where( s => compareTypeFunc( datFlags.GetValue( s ), (uint) Flags.OuterSegment ) );

      //innersegmente
      IEnumerable<IObjectBase> enumSegmentInnerCopyOrig = enumSegmentsOrig.Where( s => compareTypeFunc( datFlags.GetValue( s ), (uint) CfgFlags.InnerSegment ) );
      int count = enumSegmentInnerCopyOrig.Count();
      if ( count > 0 )
      {
        IEnumerable<IObjectBase> enumSegmentsApplInner = enumSegmentsAppl.Where( s => compareTypeFunc( datFlags.GetValue( s ), (uint) Flags.InnerSegment ) );
        // The relocated accessor is built from the source inner segments, the application's
        // original inner segments and the existing relocated inner ones. Reading its children for
        // the new module produces the relocated segments.
        IRelationAccessor relApplication2SegmentRelocatedInner = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Datahandler_MIMETO_Segment_Relocated", Handle, enumSegmentInnerCopyOrig, enumSegmentsApplInner, enumSegmentsInner );
        IEnumerable<IObjectBase> enumSWAppSegmentsRelocated = relApplication2SegmentRelocatedInner.Children( newSWModule );
        // Every source segment must come back relocated. Example: 3 inner source segments but only
        // 2 returned gives false, and DeepCopy then discards the module.
        if ( enumSWAppSegmentsRelocated.Count() != count )
        {
          return false;
        }
      }

      //outersegmente
      IEnumerable<IObjectBase> enumSegmentsOrgOuter = enumSegmentsOrig.Where( s => compareTypeFunc( datFlags.GetValue( s ), (uint) CfgFlags.OuterSegment ) );
      // Outer segments get the same treatment with their own accessor and count.
      count = enumSegmentsOrgOuter.Count();
      if ( count > 0 )
      {
        IEnumerable<IObjectBase> enumSegmentsApplOuter = enumSegmentsAppl.Where( s => compareTypeFunc( datFlags.GetValue( s ), (uint) Flags.OuterSegment ) );
        IRelationAccessor relApplication2SegmentRelocatedOuter = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Datahandler_MIMETO_Segment_Relocated", Handle,
          enumSegmentsOrgOuter, enumSegmentsApplOuter, enumSegmentsOuter );
        IEnumerable<IObjectBase> enumSWAppSegmentsOuterRelocated = relApplication2SegmentRelocatedOuter.Children( newSWModule );
        if ( enumSWAppSegmentsOuterRelocated.Count() != count )
        {
          return false;
        }
      }

      // A module with no inner or outer segments also returns true.
      return true;

    }

    private bool CreateMovedSymbols( IObjectBase origSWModule, IObjectBase newSWModule )
    {
      // The relocated-symbol accessor is bound to the source module. Reading children for the new
      // module is done only for its effect, and the method always returns true.
      IRelationAccessor relSWModuleSymbolRelocated = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Datahandler_MIMETO_Symbol_Relocated", Handle, origSWModule );
      relSWModuleSymbolRelocated.Children( newSWModule );

      return true;
    }

    private bool CreateMovedOccurrences( IObjectBase origSWModule, IObjectBase newSWModule )
    {
      // Same pattern for occurrences, bound to the source module. The children are read only for
      // their effect.
      IRelationAccessor relOccurrenceRelocated = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Datahandler_MIMETO_Occurrence_Relocated", Handle, origSWModule );
      relOccurrenceRelocated.Children( newSWModule );

      return true;
    }

    private bool CreateGOTMemory( IObjectBase origSWModule, IObjectBase newSWModule )
    {
      // Same pattern for GOT memory. The children are read only for their effect, and the method
      // always reports success.
      IRelationAccessor relMemoryGOTRelocated = dataManagement.DataAspect.GetRelationAccessor( "torneTec_EIF_Datahandler_MIMETO_MemoryGOT_Relocated", Handle, origSWModule );
      relMemoryGOTRelocated.Children( newSWModule );

      return true;
    }

    #endregion

  }
  #endregion
}
