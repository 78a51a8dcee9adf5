/*
 * Replaces a base (non-add-on) SWModule beneath a parent SWModule and moves the parent's add-on
 * modules onto the new base. CanAdd rejects the new module when its segments would overlap
 * segments of the other base modules in the same application. Add works through each add-on in
 * turn: it relocates the add-on's segments through parameterized relation accessors, then shifts
 * symbols and occurrences by each segment's offset, drops the old memory objects and triggers GOT
 * relocation. When the follower passed to Add is not the new module, the follower's services are
 * re-homed next. For each service, a matching parent and follower occurrence is searched for in
 * the new module, first by name and flags and otherwise by walking the old ancestor path level by
 * level. Services that find a place are re-added as service calls, and every service that cannot
 * be placed produces error messages.
 */
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using torneTec.EIF.Messages.Definitions.Interfaces;
using torneTec.EIF.Messages.Definitions;
using System.Collections;
using torneTec.EIF.Dataobject.Definitions.Application;
using torneTec.EIF.Dataobject.Definitions.SWModule;
using ApplicationFlags = torneTec.EIF.Dataobject.Definitions.Application.Flags;



namespace torneTec.EIF.Datahandler.MIMETO.Configuration
{
    /// <summary>
    /// Registers the accessor under this relation name; InitMembers passes the same string to
    /// SetEventsEndRegistrationFunctors.
    /// </summary>
    [TorneTec.Hbc.Data.Management.RelationAccessor("torneTec_EIF_Datahandler_MIMETO_Configuration_SWModuleReplace")]
    public class SWModuleReplaceRelationAccessor : TorneTec.Hbc.Data.Helpers.RelationAccessor.DecoratorRelationAccessorWithChangedPropagation
    {

        #region members

        /// <summary>
        /// The base access: only the SWModuleEntities and Addressable relations are taken from it,
        /// both without the Handle container.
        /// </summary>
        private Access dataKernel;
        /// <summary>
        /// The management access: every data accessor and every other relation accessor in this
        /// class comes from it.
        /// </summary>
        private Access dataManagement;
        /// <summary>
        /// Holds both Access instances and is passed when most relation accessors are created,
        /// including the parameterized Segment_Relocated and MemoryGOT_Relocated accessors
        /// requested later.
        /// </summary>
        private Container Handle;
        /// <summary>
        /// An empty container handed only to the service-call relation accessor.
        /// </summary>
        private Container Flags;
        private IDataAccessor<string> datEntityTypeName;
        private IDataAccessor<string> datName;
        private IDataAccessor<bool> datIsAddOnCode;
        private IDataAccessor<uint> datFlags;
        private IDataAccessor<ulong> datAddress;
        private IDataAccessor<ulong> datLength;
        private IDataAccessor<bool> datIsMoveable;
        private IDataAccessor<IObjectBase> datParentSWModule;
        private IDataAccessor<bool> datClearSWModuleSymbols;
        private IRelationAccessor relSWModuleEntities;
        private IRelationAccessor relApplicationToSWModule;
        private IRelationAccessor relApplicationToSWModuleInverse;
        private IRelationAccessor relCopyConfig;
        private IRelationAccessor relCopyConfigInverse;
        private IRelationAccessor relConfigObjOriginal;
        private IRelationAccessor relAddressable;
        private IRelationAccessor relSymbol;
        private IRelationAccessor relOccurrence;
        private IRelationAccessor relOccurrenceInverse;
        private IRelationAccessor relMemory;
        private IRelationAccessor relApplication2Segment;
        private IRelationAccessor relApplication2SegmentCopy;
        private IRelationAccessor relServiceCalls;
        private IDataAccessor<bool> datIsDeleted;
        private IDataAccessor<uint> datServiceID;
        private IDataAccessor<string> datServiceInstance;
        private IRelationAccessor relServices;
        private IDataAccessor<bool> datIsFunction;

        /// <summary>
        /// Describes one old add-on segment. The range startAddress to endAddress is treated as
        /// half-open by the interval checks, and offset is the signed distance from the old
        /// segment's start to its relocated copy's start.
        /// </summary>
        struct structSegmentsAddress
        {
            public ulong startAddress;
            public ulong endAddress;
            public long offset;
        }

        /// <summary>
        /// In UpdateServices, on input, origservice is the service, parent is its occurrence
        /// parent, and previous and follower are its nearest non-moveable siblings. In the entries
        /// that UpdateServices adds to the output list, origservice holds the old parent and
        /// previous holds the old service, while parent and follower point into the new module.
        /// </summary>
        struct structSvcLocationInfo
        {
            public IObjectBase origservice;
            public IObjectBase parent;
            public IObjectBase previous;
            public IObjectBase follower;
        }

        #endregion


        /// <summary>
        /// Keeps both accesses before InitMembers runs, because every accessor lookup there depends
        /// on them.
        /// </summary>
        public SWModuleReplaceRelationAccessor(TorneTec.Hbc.Data.Management.IInitializationInfo initInfo)
        {
            this.dataKernel = initInfo.BaseAccess;
            this.dataManagement = initInfo.Access;

            InitMembers();

        }

        /// <summary>
        /// Must run before any other member is used. It fills the containers first, because the
        /// relation lookups below receive Handle or Flags.
        /// </summary>
        private void InitMembers()
        {

            Flags = new Container("Flags", "");
            // Handle carries the management access under its type and the base access under the
            // key DataKernel, so the accessors created with it can reach both.
            Handle = new Container("torneTec_EIF_Datahandler_Palladion_Configuration", "Handle handling configuration attempts");
            Handle.Add(typeof(Access), this.dataManagement);
            Handle.Add("DataKernel", typeof(Access), this.dataKernel);

            datEntityTypeName = this.dataManagement.DataAspect.GetDataAccessor<String>("EntityTypeName");
            datName = this.dataManagement.DataAspect.GetDataAccessor<String>("Name");
            datIsAddOnCode = this.dataManagement.DataAspect.GetDataAccessor<Boolean>("IsAddOnCode");
            datFlags = this.dataManagement.DataAspect.GetDataAccessor<UInt32>("Flags");
            datAddress = this.dataManagement.DataAspect.GetDataAccessor<UInt64>("Address");
            datLength = this.dataManagement.DataAspect.GetDataAccessor<UInt64>("Length");
            datParentSWModule = this.dataManagement.DataAspect.GetDataAccessor<IObjectBase>("ParentSWModule");
            datClearSWModuleSymbols = this.dataManagement.DataAspect.GetDataAccessor<bool>("ClearParentSWModuleSymbols");
            datIsMoveable = this.dataManagement.DataAspect.GetDataAccessor<Boolean>("IsMoveable");

            relSWModuleEntities = this.dataKernel.DataAspect.GetRelationAccessor("torneTec_EIF_SWModuleEntities");
            relApplicationToSWModule = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule", this.Handle);
            relApplicationToSWModuleInverse = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_SWModuleInverse", this.Handle);
            relCopyConfig = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_CopyConfig", this.Handle);
            relCopyConfigInverse = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_CopyConfigInverse", this.Handle);
            relConfigObjOriginal = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Configuration_Object_Original", this.Handle);
            relAddressable = this.dataKernel.DataAspect.GetRelationAccessor("torneTec_EIF_Addressable");
            relSymbol = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_Symbol", this.Handle);
            relOccurrence = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_Occurrence", this.Handle);
            relOccurrenceInverse = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_SWModule_OccurrenceInverse", this.Handle);
            relMemory = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_Memory", this.Handle);
            relApplication2Segment = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_MIMETO_Segment", this.Handle);
            relApplication2SegmentCopy = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_MIMETO_Segment_Copy", this.Handle);
            // This is the only relation created with the Flags container as well; Add later uses
            // it to re-insert relocated services.
            relServiceCalls = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_Servicehandler_MIMETO_dsEcuService_ServiceCall", this.Handle, this.Flags);
            datIsDeleted = this.dataManagement.DataAspect.GetDataAccessor<bool>("IsDeleted");
            // The services of a module are read through this relation in UpdateServices, which
            // passes the module being replaced.
            relServices = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_ApplicationServices", false);
            datServiceID = this.dataManagement.DataAspect.GetDataAccessor<uint>("ServiceID");
            datServiceInstance = this.dataManagement.DataAspect.GetDataAccessor<string>("ServiceInstance");
            datIsFunction = this.dataManagement.DataAspect.GetDataAccessor<bool>("IsFunction");

            // Makes the kernel SWModuleEntities relation the decorated relation that this accessor
            // wraps.
            this.Decorated = relSWModuleEntities;
            // Changes on the application-to-SWModule relation and on the occurrence relation are
            // registered as dependencies of this accessor, since Add rewrites both.
            this.AddChangedDependency(relApplicationToSWModule);
            this.AddChangedDependency(relOccurrence);
            this.SetEventsEndRegistrationFunctors(this.dataManagement, "torneTec_EIF_Datahandler_MIMETO_Configuration_SWModuleReplace");

        }

        /// <summary>
        /// Accepts any non-null sequence, including an empty one; only a null argument yields
        /// Error.
        /// </summary>
        public override IResult CanAdd(System.Collections.Generic.IEnumerable<IObjectBase> eN)
        {
            if (eN == null)
            {
                return Result.Error;
            }

            return Result.Success;
        }

        /// <summary>
        /// Allows a new base module under parent only if parent is an SWModule and the new module's
        /// segments collide with no segment of the other base modules in the same application.
        /// Every path that does not reach the overlap check returns Error.
        /// </summary>
        public override IResult CanAdd(System.Collections.Generic.IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower)
        {
            // True when every bit of flagType is set in flagValue. For example, flagValue 0x6 with
            // flagType 0x4 gives true, and with flagType 0x9 gives false; a flagType of 0 always
            // gives true.
            Func<uint, uint, bool> compareTypeFunc = (flagValue, flagType) =>
            {
                if ((flagValue & flagType) == flagType)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };

            if (eN == null)
            {
                return Result.Error;
            }

            if (parent == null)
            {
                return Result.Error;
            }

            string parentEntityTypeName = this.datEntityTypeName.GetValue(parent);

            // Replacement is only defined beneath an SWModule, so any other parent type is refused
            // before the entities are looked at.
            if (parentEntityTypeName != "torneTec_EIF_SWModule")
            {
                return Result.Error;
            }

            foreach (var entity in eN)
            {
                // Only entities that are SWModules and not add-on code are checked; entities that
                // are add-ons or other types are skipped.
                if (this.datEntityTypeName.GetValue(entity) == "torneTec_EIF_SWModule" && this.datIsAddOnCode.GetValue(entity) == false)
                {
                    // When parent is itself add-on code, no entity passes this test, so the method
                    // ends with Error.
                    if (this.datIsAddOnCode.GetValue(parent) == false)
                    {
                        var segsNew = this.relApplication2Segment.Children(entity);
                        // The parent's own ParentSWModule value is used to find the owning
                        // application through the inverse relation. If no application is found,
                        // the loop moves on to the next entity.
                        var parentAppl = this.relApplicationToSWModuleInverse.Children(this.datParentSWModule.GetValue(parent)).FirstOrDefault();
                        if (parentAppl != null)
                        {
                            var swModules = this.relApplicationToSWModule.Children(parentAppl);
                            // The other base modules of that application are the ones whose
                            // address space must stay free; parent itself is excluded because its
                            // segments are being replaced.
                            var exclusionObj = swModules.Where(o => this.datIsAddOnCode.GetValue(o) == false && o != parent);
                            if (exclusionObj.Any())
                            {
                                foreach (var exObj in exclusionObj)
                                {
                                    var exSegs = this.relApplication2Segment.Children(exObj);
                                    // Segments flagged Original are skipped, so only segments
                                    // without that flag take part in the overlap test.
                                    var segs = exSegs.Where(s => !compareTypeFunc(this.datFlags.GetValue(s), (uint)ApplicationFlags.Original));
                                    foreach (var seg in segs)
                                    {
                                        var startAddressSeg = this.datAddress.GetValue(seg);
                                        // Both ranges are treated as closed: the end is start plus
                                        // length and is included in the comparisons below.
                                        var endAddressSeg = startAddressSeg + this.datLength.GetValue(seg);

                                        foreach (var segNew in segsNew)
                                        {
                                            var startAddressNewObj = this.datAddress.GetValue(segNew);
                                            var endAddressNewObj = startAddressNewObj + this.datLength.GetValue(segNew);

                                            // Checks three cases: the existing segment starts
                                            // inside the new one, ends inside it, or encloses it.
                                            // For example, an existing segment 0x100..0x200 and a
                                            // new one 0x200..0x300 count as overlapping, because
                                            // endAddressSeg 0x200 lies within 0x200..0x300.
                                            if ((startAddressSeg >= startAddressNewObj && startAddressSeg <= endAddressNewObj) ||
                                                endAddressSeg >= startAddressNewObj && endAddressSeg <= endAddressNewObj ||
                                                startAddressSeg < startAddressNewObj && endAddressSeg > endAddressNewObj)
                                            {
                                                return Result.Error;
                                            }
                                        }
                                    }

                                }
                            }

                            // The result is decided by the first entity that reaches this point;
                            // later entities in eN are not checked.
                            return Result.Success;

                        }
                    }

                }

            }

            // Reached when no entity qualified, or when no owning application was found.
            return Result.Error;

        }

        /// <summary>
        /// Uses only the first element of eN as the new base module. follower is treated as the
        /// module being replaced, and parent's add-on children are moved onto the new module one
        /// add-on at a time.
        /// </summary>
        public override IResult Add(System.Collections.Generic.IEnumerable<IObjectBase> eN, IObjectBase parent, IObjectBase follower)
        {

            IObjectBase addonObj = follower;
            IObjectBase newObj = eN.FirstOrDefault();
            // A lazy query: it is enumerated twice below, and the relation changes made inside the
            // loop happen between those enumerations.
            IEnumerable<IObjectBase> oldParentAddons = this.relApplicationToSWModule.Children(parent).Where(s => this.datIsAddOnCode.GetValue(s) == true);
            IList<structSvcLocationInfo> structSvcLocInfo = new List<structSvcLocationInfo>();

            // Collects the segments of all add-ons before any change. UpdateMovedSegments removes
            // them from the parent's copied segments, so relocation only matches against segments
            // that belong to no add-on.
            var segsToReplace = new List<IObjectBase>();
            foreach (var addon in oldParentAddons)
            {
                foreach (var segment in this.relApplication2Segment.Children(addon))
                {
                    segsToReplace.Add(segment);
                }
            }

            foreach (var addon in oldParentAddons)
            {
                var exclusionSegList = new List<IObjectBase>();
                var newSegList = new List<structSegmentsAddress>();

                // OpcodeModification segments are kept apart: they are not relocated or re-linked,
                // only marked deleted with the others.
                var addonSegments = this.relApplication2Segment.Children(addon).Where(s => this.datName.GetValue(s) != "OpcodeModification").ToList();
                var addonOpCodeSegments = this.relApplication2Segment.Children(addon).Where(s => this.datName.GetValue(s) == "OpcodeModification").ToList();

                foreach (var segment in addonSegments)
                {
                    // For each relocatable segment, records the segment its copy-config link
                    // points back to. The loop further down re-links each relocated segment to
                    // this source by name.
                    var segRelation = this.relCopyConfigInverse.Children(segment).FirstOrDefault();
                    exclusionSegList.Add(segRelation);
                }

                
                // Creates the relocated segments for this add-on. On Error the method returns at
                // once, and changes already made for earlier add-ons in this loop are not undone
                // here.
                var result = UpdateMovedSegments(newObj, addon, parent, segsToReplace, null);

                if (!result.Succeeded)
                {
                    return Result.Error;
                }


                // Detaches the old segments so that the following query sees only the segments
                // produced by the relocation, plus the opcode segments filtered out by name.
                foreach (var segment in addonSegments)
                {
                    this.relApplication2Segment.Remove(segment, addon);
                }


                // Each relocated segment is paired by Name with the old add-on segment and with
                // its original source, so names are expected to be unique within an add-on.
                foreach (var newSegment in this.relApplication2Segment.Children(addon).Where(s => this.datName.GetValue(s) != "OpcodeModification"))
                {
                    var oldSegment = exclusionSegList.Where(s => this.datName.GetValue(s).Equals(this.datName.GetValue(newSegment))).FirstOrDefault();
                    var newOtherSegment = addonSegments.Where(s => this.datName.GetValue(s).Equals(this.datName.GetValue(newSegment))).FirstOrDefault();
                    // Moves the relocated segment's copy-config link from the old add-on segment
                    // over to the original source segment.
                    this.relCopyConfig.Add(newSegment, oldSegment);
                    this.relCopyConfig.Remove(newSegment, newOtherSegment);


                    // generate structSegmentsAddress list

                    var newSegmentsAddressInfo = new structSegmentsAddress();
                    newSegmentsAddressInfo.startAddress = this.datAddress.GetValue(newOtherSegment);
                    newSegmentsAddressInfo.endAddress = newSegmentsAddressInfo.startAddress + this.datLength.GetValue(newOtherSegment);
                    // Computed in unsigned arithmetic and then cast, so a move downward gives a
                    // negative offset in an unchecked context. For example, old 0x3000 and new
                    // 0x1000 give -0x2000; old 0x1000 with length 0x200 and new 0x3000 give a
                    // range of 0x1000..0x1200 and an offset of +0x2000.
                    newSegmentsAddressInfo.offset = (long)(this.datAddress.GetValue(newSegment) - newSegmentsAddressInfo.startAddress);

                    newSegList.Add(newSegmentsAddressInfo);

                }
                // The old segments are flagged rather than only unlinked; the opcode segments,
                // which stay linked, are flagged as well.
                for (int i = 0; i < addonSegments.Count; ++i)
                {
                    this.datIsDeleted.SetValue(addonSegments[i], true);
                }
                for (int i = 0; i < addonOpCodeSegments.Count; ++i)
                {
                    this.datIsDeleted.SetValue(addonOpCodeSegments[i], true);
                }


                // Both calls need newSegList to hold the old ranges, and they run only after every
                // relocated segment has been paired.
                this.UpdateMovedSymbols(newSegList, addon);
                this.UpdateMovedOccurrences(newSegList, addon);



                IObjectBase originalObject = this.relConfigObjOriginal.Children(addon).FirstOrDefault();
                // The children are copied into a list first, because the loop removes each memory
                // object from the add-on's memory relation while walking them.
                IList<IObjectBase> oldMemory = new List<IObjectBase>(this.relMemory.Children(addon));
                for (int i = 0; i < oldMemory.Count; ++i)
                {
                    IObjectBase mem = oldMemory[i];
                    // The memory object's source is taken through the inverse copy-config link,
                    // and that link is removed before the object is detached and flagged.
                    IObjectBase memoryRel = this.relCopyConfigInverse.Children(mem).FirstOrDefault();

                    this.relCopyConfig.Remove(mem, memoryRel);
                    this.relMemory.Remove(mem, addon);
                    this.datIsDeleted.SetValue(mem, true);

                }
                // originalObject comes from the add-on's original-object relation and may be null
                // if the add-on has none.
                this.UpdateMovedGot(originalObject, addon);
            }

            // Holds one space-separated function path per relocated service, in the same order as
            // structSvcLocInfo, so the re-add loop below can look entries up by position.
            var trackingOccurrences = new List<string>();

            //Service location processing
            if (addonObj != newObj)
            {
                //HandleServices code
                this.UpdateServices(addonObj, newObj, ref structSvcLocInfo);
                // At this point each entry's previous field is the old service, and origservice is
                // its old parent.
                foreach (var svcInfo in structSvcLocInfo)
                {
                    IList<IObjectBase> svcPath = new List<IObjectBase>();
                    // TrackServicePath lists ancestors from the nearest upward, so the list is
                    // reversed to run from the root down, and only function occurrences are kept
                    // for the message text.
                    this.TrackServicePath(svcInfo.previous, ref svcPath);
                    svcPath = svcPath.Reverse().ToList();
                    svcPath = svcPath.Where(o => this.datIsFunction.GetValue(o) == true).ToList();
                    StringBuilder svcPathString = new StringBuilder();
                    for (int i = 0; i < svcPath.Count; ++i)
                    {
                        svcPathString.Append(this.datName.GetValue(svcPath[i]));
                        svcPathString.Append(" ");
                    }
                    trackingOccurrences.Add(svcPathString.ToString());
                    // Detaches the old service from its old parent before the replaced module is
                    // flagged deleted.
                    this.relOccurrence.Remove(svcInfo.previous, svcInfo.origservice);
                }

                // The replaced module is only flagged, not removed from any relation here.
                this.datIsDeleted.SetValue(addonObj, true);
                addonObj = null;
            }



            // Reads ClearParentSWModuleSymbols on every SWModule under parent, after all
            // relocation and service work above.
            var subaddons = this.relApplicationToSWModule.Children(parent);
            foreach (var subaddon in subaddons)
            {
                this.datClearSWModuleSymbols.GetValue(subaddon);
            }


            // Only non-empty when services were gathered in the block above, so
            // trackingOccurrences has an entry at every loopPos used here.
            if (structSvcLocInfo.Any())
            {
                int loopPos = 0;
                foreach (var svcInfo in structSvcLocInfo)
                {
                    IResult result = Result.Error;
                    try
                    {
                        // Inserts the old service object under the new parent, in front of the
                        // found follower; a null follower comes from a search that found the
                        // parent but no follower.
                        result = this.relServiceCalls.Add(svcInfo.previous, svcInfo.parent, svcInfo.follower);
                    }
                    catch (Exception)
                    {
                    }

                    if (!result.Succeeded)
                    {
                        // Reports the service with the path tracked before it was detached from
                        // its old parent.
                        SvcRelocateErrorMsg(svcInfo.previous, trackingOccurrences[loopPos]);
                    }
                    // The old service object is flagged whether the insert succeeded or not.
                    this.datIsDeleted.SetValue(svcInfo.previous, true);
                    ++loopPos;
                }
            }


            return Result.Success;
        }
       
        /// <summary>
        /// Always allows removal, whatever the argument.
        /// </summary>
        public override IResult CanRemove(System.Collections.Generic.IEnumerable<IObjectBase> eN)
        {
            return Result.Success;
        }


        /// <summary>
        /// Relocates the add-on's segments onto the new module in two groups, inner and outer,
        /// through a Segment_Relocated accessor built for each group. It returns Error when either
        /// accessor yields fewer or more children than the add-on has segments in that group. The
        /// follower parameter is not read.
        /// </summary>
        private IResult UpdateMovedSegments(IObjectBase newObj, IObjectBase objAddon, IObjectBase parent, IList<IObjectBase> exclusionSegmentsList, IObjectBase follower)
        {
            Func<uint, uint, bool> compareTypeFunc = (flagValue, flagType) =>
            {
                if ((flagValue & flagType) == flagType)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };


            var allAddonSegs = this.relApplication2Segment.Children(objAddon);
            // Only segments of the new module flagged Original are offered as relocation targets.
            var segsParentNew = this.relApplication2Segment.Children(newObj).Where(s => compareTypeFunc(this.datFlags.GetValue(s), (uint)ApplicationFlags.Original));

            var segsApp = this.relApplication2SegmentCopy.Children(parent);
            // Leaves out every add-on segment collected by Add, so the accessor only sees copied
            // segments of the parent that belong to no add-on.
            var segsAppCopy = segsApp.Except(exclusionSegmentsList);

            // The add-on and copied segments are selected with the CfgFlags values, while the new
            // module's segments below use the ApplicationFlags values.
            var segsAppCopyROM = segsAppCopy.Where(s => compareTypeFunc(this.datFlags.GetValue(s), (uint)CfgFlags.InnerSegment));
            var segsRomAddon = allAddonSegs.Where(s => compareTypeFunc(this.datFlags.GetValue(s), (uint)CfgFlags.InnerSegment));
            var romCountParameter = segsRomAddon.Count();

            // With no inner add-on segments this group is skipped entirely, and the same holds for
            // the outer group further down.
            if (romCountParameter > 0)
            {
                var segsRomNew = segsParentNew.Where(s => compareTypeFunc(this.datFlags.GetValue(s), (uint)ApplicationFlags.InnerSegment));
                // The accessor is parameterized with the add-on segments, the target segments and
                // the copied parent segments; its children for the add-on are the relocated
                // segments.
                IRelationAccessor copyRelationRom = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_MIMETO_Segment_Relocated", this.Handle, segsRomAddon, segsRomNew, segsAppCopyROM);
                var copiedParamsROM = copyRelationRom.Children(objAddon);

                // For example, three inner add-on segments with only two relocated children give
                // Error, and the outer group is then never processed.
                if (copiedParamsROM.Count() != romCountParameter)
                {
                    return Result.Error;
                }
            }

            var segsAppCopyCode = segsAppCopy.Where(s => compareTypeFunc(this.datFlags.GetValue(s), (uint)CfgFlags.OuterSegment));

            var segsCodeAddon = allAddonSegs.Where(s => compareTypeFunc(this.datFlags.GetValue(s), (uint)CfgFlags.OuterSegment));

            var codeCountParameter = segsCodeAddon.Count();

            if (codeCountParameter > 0)
            {
                var segsCodeNew = segsParentNew.Where(s => compareTypeFunc(this.datFlags.GetValue(s), (uint)ApplicationFlags.OuterSegment));

                IRelationAccessor copyRelationCode = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_MIMETO_Segment_Relocated", this.Handle, segsCodeAddon, segsCodeNew, segsAppCopyCode);

                var copiedParamsCode = copyRelationCode.Children(objAddon);

                if (copiedParamsCode.Count() != codeCountParameter)
                {
                    return Result.Error;
                }

            }

            return Result.Success;
        }

        /// <summary>
        /// Shifts each symbol of segmentsParent that lies inside one of the old segment ranges by
        /// that range's offset. Symbols outside all ranges keep their address. Always returns
        /// Success.
        /// </summary>
        private IResult UpdateMovedSymbols(IList<structSegmentsAddress> oldSegmentsInfo, IObjectBase segmentsParent)
        {
            // Half-open check: a symbol at exactly endAddress belongs to no range. For example,
            // with range 0x1000..0x1200, the address 0x1200 is left unchanged.
            Func<ulong, ulong, ulong, bool> f_checkInInterval = (currentAddress, startAddress, endAddress) =>
            {
                if (currentAddress >= startAddress &&
                    currentAddress < endAddress)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };


            var symbols = this.relSymbol.Children(segmentsParent);

            foreach (var symbol in symbols)
            {
                var symbolAddress = this.datAddress.GetValue(symbol);


                foreach (var segment in oldSegmentsInfo)
                {
                    if (f_checkInInterval(symbolAddress, segment.startAddress, segment.endAddress) == true)
                    {
                        // Adding the offset cast to ulong also moves addresses downward in an
                        // unchecked context. For example, 0x3100 with offset -0x2000 becomes
                        // 0x1100.
                        var newAddress = symbolAddress + (ulong)segment.offset;
                        this.datAddress.SetValue(symbol, newAddress);
                        // Stops at the first matching range, so where ranges overlap, only the
                        // earliest entry in the list applies.
                        break;
                    }


                }

            }

            return Result.Success;
        }

        /// <summary>
        /// Same rule as UpdateMovedSymbols, applied to the occurrences of segmentsParent: each
        /// occurrence inside an old range is shifted by that range's offset, and the first match
        /// wins.
        /// </summary>
        private IResult UpdateMovedOccurrences(IList<structSegmentsAddress> oldSegmentsInfo, IObjectBase segmentsParent)
        {

            Func<ulong, ulong, ulong, bool> f_checkInInterval = (currentAddress, startAddress, endAddress) =>
            {
                if (currentAddress >= startAddress &&
                    currentAddress < endAddress)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };


            var occurrences = this.relOccurrence.Children(segmentsParent);

            foreach (var occurrence in occurrences)
            {
                var occurrenceAddress = this.datAddress.GetValue(occurrence);

                foreach (var segment in oldSegmentsInfo)
                {
                    if (f_checkInInterval(occurrenceAddress, segment.startAddress, segment.endAddress) == true)
                    {
                        var newAddress = occurrenceAddress + (ulong)segment.offset;
                        this.datAddress.SetValue(occurrence, newAddress);
                        break;
                    }

                }

            }

            return Result.Success;
        }

        /// <summary>
        /// Builds a MemoryGOT_Relocated accessor parameterized with originalObj and enumerates its
        /// children for newObj. The enumeration is the only action taken, and Success is always
        /// returned.
        /// </summary>
        private IResult UpdateMovedGot(IObjectBase originalObj, IObjectBase newObj)
        {
            var GOTrel = this.dataManagement.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_MIMETO_MemoryGOT_Relocated", this.Handle, originalObj);
            GOTrel.Children(newObj);

            return Result.Success;
        }




        /// <summary>
        /// For each service of prevObj, finds a place in newObj and appends the new location to
        /// newServiceInfo. Services with no place produce error messages and are flagged deleted.
        /// Always returns Success.
        /// </summary>
        private IResult UpdateServices(IObjectBase prevObj, IObjectBase newObj, ref IList<structSvcLocationInfo> newServiceInfo)
        {

            Func<uint, uint, bool> f_checkHasBit = (flagValue, flagType) =>
            {
                if ((flagValue & flagType) == flagType)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };

            IList<IObjectBase> oldServicesObj = this.relServices.Children(prevObj).ToList();

            foreach (var oldService in oldServicesObj)
            {
                structSvcLocationInfo svcLocationInfo = new structSvcLocationInfo();
                structSvcLocationInfo newSvcLocationInfo = new structSvcLocationInfo();
                IResult searchResult = Result.Error;
                svcLocationInfo.origservice = oldService;
                // The service's occurrence parent is the first entry of the inverse occurrence
                // relation.
                svcLocationInfo.parent = this.relOccurrenceInverse.Children(oldService).FirstOrDefault();

                // Fills previous and follower with the nearest non-moveable siblings; the
                // conventional search needs these to place the service.
                this.previousNeighborsSearch(oldService, ref svcLocationInfo);

                newSvcLocationInfo.parent = null;

                // The conventional search is tried only when the old parent carries the
                // TypeFunctionPrototype bit. Otherwise searchResult is still Error, and the
                // extensive search runs.
                if (f_checkHasBit(this.datFlags.GetValue(svcLocationInfo.parent), (uint)Occurrence.Flags.TypeFunctionPrototype))
                {
                    searchResult = conventionalLocationSearch(newObj, svcLocationInfo, ref newSvcLocationInfo);
                }
                if (!searchResult.Succeeded)
                {
                    searchResult = extensiveLocationSearch(newObj, svcLocationInfo, ref newSvcLocationInfo);
                }

                if (searchResult.Succeeded)
                {
                    var testf = this.relOccurrence.Children(oldService).First();
                    // Fields are reassigned for Add: origservice now holds the old parent and
                    // previous holds the old service, while parent and follower remain from the
                    // search.
                    newSvcLocationInfo.origservice = svcLocationInfo.parent;
                    newSvcLocationInfo.previous = svcLocationInfo.origservice;
                    newServiceInfo.Add(newSvcLocationInfo);
                }
                else
                {
                    // On failure the path is built the same way as in Add: ancestors from the root
                    // down, function occurrences only, with names joined by spaces.
                    IList<IObjectBase> serviceStr = new List<IObjectBase>();
                    this.TrackServicePath(svcLocationInfo.origservice, ref serviceStr);
                    serviceStr = serviceStr.Reverse().ToList();
                    serviceStr = serviceStr.Where(o => this.datIsFunction.GetValue(o) == true).ToList();
                    StringBuilder svcPathString = new StringBuilder();
                    for (int i = 0; i < serviceStr.Count; ++i)
                    {
                        svcPathString.Append(this.datName.GetValue(serviceStr[i]));
                        svcPathString.Append(" ");
                    }
                    SvcRelocateErrorMsg(svcLocationInfo.origservice, svcPathString.ToString());
                    this.datIsDeleted.SetValue(svcLocationInfo.origservice, true);
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Posts two ERROR messages under the category ServiceCall.Relocator through the message
        /// interface of the application root object. The first names the service's instance, ID and
        /// old location path; the second asks for a new service call. Always returns Success.
        /// </summary>
        private IResult SvcRelocateErrorMsg(IObjectBase service, string servicePath)
        {
            string serviceInstance = this.datServiceInstance.GetValue(service);
            uint serviceID = this.datServiceID.GetValue(service);

            torneTec.EIF.Object myObj = torneTec.EIF.Object.CreateObject<torneTec.EIF.Object>(
                    "torneTec.EIF.ApplRoot");

            IFMessages msgInterface = torneTec.EIF.Object.GetInterface<IFMessages>(myObj);
            msgInterface.AddMessage(MessageType.ERROR,
                "ServiceCall.Relocator",
                null,
                "The service call with the parrameters: \r\n - ServiceInstance '{0}'\r\n - ServiceID '{1} '\r\ncould not be added, because the old location in the parent object '{2}' is no longer available.",
                serviceInstance, serviceID, servicePath);

            msgInterface.AddMessage(MessageType.ERROR,
               "ServiceCall.Relocator",
               null,
               "Please add a new service call to the appropriate location and set the service call parameters accordingly.");

            return Result.Success;
        }

        /// <summary>
        /// Collects every TypeEvent occurrence below obj into serviceOccurrenceList, depth-first.
        /// Occurrences that are not events are descended into, while events are not. The list is
        /// shared across the recursion, so duplicates are skipped wherever they occur.
        /// </summary>
        private IResult FindServices(IObjectBase obj, ref IList<IObjectBase> serviceOccurrenceList)
        {
            Func<uint, uint, bool> f_checkHasBit = (flagValue, flagType) =>
            {
                if ((flagValue & flagType) == flagType)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };

            var children = this.relOccurrence.Children(obj);

            if (children.Any())
            {
                
                foreach (var service in children)
                {
                    if (f_checkHasBit(this.datFlags.GetValue(service), (uint)Occurrence.Flags.TypeEvent))
                    {
                        // A duplicate is an entry with equal Name, ServiceInstance, ServiceID and
                        // Address; the first one found is kept.
                        if (!(serviceOccurrenceList.Any(s => this.datName.GetValue(s) == this.datName.GetValue(service) &&
                        this.datServiceInstance.GetValue(s) == this.datServiceInstance.GetValue(service) && this.datServiceID.GetValue(s) == this.datServiceID.GetValue(service)
                        && this.datAddress.GetValue(s) == this.datAddress.GetValue(service))))
                        {
                            serviceOccurrenceList.Add(service);
                        }
                    }
                    else
                    {
                        this.FindServices(service, ref serviceOccurrenceList);
                    }

                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Appends obj's ancestors to parentList by repeatedly taking the first inverse-occurrence
        /// parent. obj itself is not added, and the list ends at the root, so callers reverse it to
        /// run from the root down.
        /// </summary>
        private IResult TrackServicePath(IObjectBase obj, ref IList<IObjectBase> parentList)
        {

            IObjectBase parent = this.relOccurrenceInverse.Children(obj).FirstOrDefault();
            if (parent != null)
            {
                parentList.Add(parent);
                TrackServicePath(parent, ref parentList);
            }

            return Result.Success;
        }

        /// <summary>
        /// Collects the descendants of obj whose Name equals prevParent's and whose flags contain
        /// all of prevParent's bits. A match is not descended into, while every other occurrence
        /// is. Because the list is shared, a nested call reports Error only while nothing at all
        /// has been collected yet.
        /// </summary>
        private IResult FindParentMatch(IObjectBase obj, IObjectBase prevParent, IList<IObjectBase> serviceOccurrenceList)
        {
            Func<uint, uint, bool> f_checkHasBit = (flagValue, flagType) =>
            {
                if ((flagValue & flagType) == flagType)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };
            var prevParentName = this.datName.GetValue(prevParent);
            var prevParentFlags = this.datFlags.GetValue(prevParent);
            var children = this.relOccurrence.Children(obj);

            if (children.Any())
            {

                foreach (var service in children)
                {

                    if (this.datName.GetValue(service) == prevParentName && f_checkHasBit(this.datFlags.GetValue(service), prevParentFlags))
                    {
                        serviceOccurrenceList.Add(service);
                    }
                    else
                    {
                        this.FindParentMatch(service, prevParent, serviceOccurrenceList);
                    }

                }
            }

            if (serviceOccurrenceList.Count == 0)
            {
                return Result.Error;
            }

            return Result.Success;
        }

        /// <summary>
        /// Depth-first pre-order search below obj, through function prototypes and internal methods
        /// only, for the first occurrence with prevParent's Name and with all of prevParent's flag
        /// bits set. Returns null when there is none.
        /// </summary>
        private IObjectBase conventionalParentSearch(IObjectBase obj, IObjectBase prevParent)
        {
            Func<uint, uint, bool> compareTypeFunc = (flagValue, flagType) =>
            {
                if ((flagValue & flagType) == flagType)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };

            var prevParentName = this.datName.GetValue(prevParent);
            var prevParentFlags = this.datFlags.GetValue(prevParent);
            // Children of any other type are neither matched nor descended into, so a matching
            // parent below such a child is not found.
            var children = this.relOccurrence.Children(obj).Where(s => compareTypeFunc(this.datFlags.GetValue(s), (uint)Occurrence.Flags.TypeFunctionPrototype) ||
                                                                 compareTypeFunc(this.datFlags.GetValue(s), (uint)Occurrence.Flags.TypeInternalMethod));

            if (children.Any())
            {

                foreach (var service in children)
                {
                    if (this.datName.GetValue(service) == prevParentName && compareTypeFunc(this.datFlags.GetValue(service), prevParentFlags))
                    {
                        return service;
                    }

                    // The first match found in a child's subtree is returned before the remaining
                    // siblings are tried.
                    IObjectBase newParent = conventionalParentSearch(service, prevParent);
                    if (newParent != null)
                    {
                        return newParent;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds, among the old parent's occurrence children, the nearest non-moveable sibling
        /// before and after service. For example, in [A fixed, B moveable, S, C moveable, D fixed],
        /// previous becomes A and follower becomes D. Either stays null when no such sibling
        /// exists.
        /// </summary>
        private IResult previousNeighborsSearch(IObjectBase service, ref structSvcLocationInfo oldSvcLocation)
        {
            var serviceList = this.relOccurrence.Children(oldSvcLocation.parent).ToList();
            oldSvcLocation.previous = null;
            oldSvcLocation.follower = null;
            // If service is not in the list, IndexOf gives -1: previous stays null and the
            // follower search starts at index 0.
            var serviceIndex = serviceList.IndexOf(service);

            if (serviceIndex > 0)
            {
                for (int i = serviceIndex - 1; i >= 0; --i)
                {
                    if (this.datIsMoveable.GetValue(serviceList[i]) == false)
                    {
                        oldSvcLocation.previous = serviceList[i];
                        break;
                    }
                }
            }

            if (serviceIndex < serviceList.Count - 1)
            {
                for (int i = serviceIndex + 1; i < serviceList.Count; ++i)
                {
                    if (this.datIsMoveable.GetValue(serviceList[i]) == false)
                    {
                        oldSvcLocation.follower = serviceList[i];
                        break;
                    }
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Locates the new parent through conventionalParentSearch, then the new follower among
        /// that parent's children by the old follower's exact Name and flags. When the follower's
        /// name and flags occur more than once, the old previous sibling is used to tell the
        /// candidates apart.
        /// </summary>
        private IResult conventionalLocationSearch(IObjectBase obj, structSvcLocationInfo oldSvcLocation, ref structSvcLocationInfo newSvcLocation)
        {
            newSvcLocation.parent = null;
            newSvcLocation.previous = null;
            newSvcLocation.follower = null;


            newSvcLocation.parent = conventionalParentSearch(obj, oldSvcLocation.parent);

            if (newSvcLocation.parent == null)
            {
                return Result.Error;
            }


            // With no old follower, finding the parent is enough, and the service is re-added with
            // a null follower.
            if (oldSvcLocation.follower == null)
            {
                return Result.Success;
            }

            var parentNeighbors = this.relOccurrence.Children(newSvcLocation.parent);
            var oldSvcFollowerName = this.datName.GetValue(oldSvcLocation.follower);
            var oldSvcFollowerFlags = this.datFlags.GetValue(oldSvcLocation.follower);

            // Unlike the parent search, this comparison requires flags that are exactly equal, not
            // just a superset of bits.
            var sameNameList = parentNeighbors.Where(s => this.datName.GetValue(s) == oldSvcFollowerName && this.datFlags.GetValue(s) == oldSvcFollowerFlags);
            IResult searchResult = Result.Error;

            int loopLength = sameNameList.Count();
            // A single match is taken directly; zero matches leave searchResult at Error.
            if (loopLength == 1)
            {
                newSvcLocation.follower = sameNameList.First();
                searchResult = Result.Success;
            }
            else
            {
                if (loopLength > 1)
                {
                    var oldSvcPreviousName = this.datName.GetValue(oldSvcLocation.previous);
                    var oldSvcPreviousFlags = this.datFlags.GetValue(oldSvcLocation.previous);
                    var oldSvcPreviousOccurrences = parentNeighbors.Where(s => this.datName.GetValue(s) == oldSvcPreviousName && this.datFlags.GetValue(s) == oldSvcPreviousFlags);
                    if (oldSvcPreviousOccurrences.Any())
                    {
                        var newOccurrences = parentNeighbors.ToList();
                        IList<int> foundLocations = new List<int>();
                        // Looks for adjacent pairs in which the old previous sibling's name and
                        // flags are followed directly by the old follower's, and records the
                        // position of the follower. For example, in [X, F, P, F] with previous P
                        // and follower F, only position 3 is recorded, so index 3 is chosen.
                        for (int i = 0; i < newOccurrences.Count - 1; ++i)
                        {
                            if (oldSvcPreviousName == this.datName.GetValue(newOccurrences[i]) && oldSvcPreviousFlags == this.datFlags.GetValue(newOccurrences[i]) &&
                                oldSvcFollowerName == this.datName.GetValue(newOccurrences[i + 1]) && oldSvcFollowerFlags == this.datFlags.GetValue(newOccurrences[i + 1]))
                            {
                                foundLocations.Add(i + 1);
                            }
                        }

                        // Two or more matching pairs are as ambiguous as none, and both leave the
                        // result at Error.
                        if (foundLocations.Count == 1)
                        {
                            newSvcLocation.follower = newOccurrences[foundLocations.First()];
                            searchResult = Result.Success;
                        }
                    }
                }
            }

            return searchResult;
        }

        /// <summary>
        /// Walks the old service's ancestor path from the root down, matching each level's
        /// occurrence among the new module's children through findObjInChildren and descending into
        /// each match. The root of the old path is assumed to correspond to obj. The last match
        /// becomes the new parent, and the service's following non-event sibling becomes the new
        /// follower.
        /// </summary>
        private IResult extensiveLocationSearch(IObjectBase obj, structSvcLocationInfo oldSvcInfo, ref structSvcLocationInfo newSvcInfo)
        {
            IObjectBase parentRecord = null;
            IResult searchResult = Result.Error;
            IList<IObjectBase> parentList = new List<IObjectBase>();
            this.TrackServicePath(oldSvcInfo.origservice, ref parentList);
            parentList = parentList.Reverse().ToList();

            // parentChildren and oldParentChildren always describe the same level: the children of
            // the new match and of the old ancestor.
            IEnumerable<IObjectBase> parentChildren = this.relOccurrence.Children(obj);
            IEnumerable<IObjectBase> oldParentChildren = this.relOccurrence.Children(parentList.First());

            for (int i = 1; i < parentList.Count; ++i)
            {
                searchResult = this.findObjInChildren(parentList[i], oldParentChildren, parentChildren, ref parentRecord);

                if (!searchResult.Succeeded)
                {
                    // A single level that cannot be matched ends the whole search with Error.
                    return Result.Error;
                }
                else
                {
                    parentChildren = this.relOccurrence.Children(parentRecord);
                    oldParentChildren = this.relOccurrence.Children(parentList[i]);
                }
            }


            // If the path holds only the root, the loop does not run and the parent stays null.
            newSvcInfo.parent = parentRecord;
            // Passing the service itself makes findObjInChildren look for the next non-event
            // sibling after it. When no such sibling exists, the follower is null and the result
            // is Success.
            return this.findObjInChildren(oldSvcInfo.origservice, oldParentChildren, parentChildren, ref newSvcInfo.follower);
        }

        /// <summary>
        /// Finds the counterpart of searchedObj among newChildren. It tries three approaches in
        /// order: a unique name-and-flags match (only when searchedObj has addressable children),
        /// the same position in the non-event list, and finally a run-length signature of the flags
        /// that follow searchedObj in the old list. Events are ignored on both sides.
        /// </summary>
        private IResult findObjInChildren(IObjectBase searchedObj, IEnumerable<IObjectBase> oldChildren, IEnumerable<IObjectBase> newChildren, ref IObjectBase foundObj)
        {           

            Func<uint, uint, bool> compareTypeFunc = (flagValue, flagType) =>
            {
                if ((flagValue & flagType) == flagType)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            };


            // Event occurrences are dropped from the new side, so positions below count only
            // non-event children.
            IList<IObjectBase> newChildrenContainer = newChildren.Where(o => compareTypeFunc(this.datFlags.GetValue(o), (uint)Occurrence.Flags.TypeEvent) == false).ToList();           
        	IList<IObjectBase> oldChildrenContainer = new List<IObjectBase>();
            int searchIndex = 0;

            // An event is replaced by the first non-event sibling after it in the full old list;
            // the follower is then located through that sibling.
            if (compareTypeFunc(this.datFlags.GetValue(searchedObj), (uint)Occurrence.Flags.TypeEvent) == true)
            {
                oldChildrenContainer = oldChildren.ToList();
                searchIndex = oldChildrenContainer.IndexOf(searchedObj);
                searchedObj = null;

                // When the event is the last old child, nothing follows it, and the method reports
                // Success with a null result.
                if (searchIndex != (oldChildrenContainer.Count - 1))
                {
                    for (int i = searchIndex; i < oldChildrenContainer.Count; ++i)
                    {
                        IObjectBase obj = oldChildrenContainer[i];
                        if (compareTypeFunc(this.datFlags.GetValue(obj), (uint)Occurrence.Flags.TypeEvent) == false)
                        {
                            searchedObj = obj;
                            break;
                        }
                    }
                }

                if (searchedObj == null)
                {
                    foundObj = null;
                    return Result.Success;
                }
            }

            // The index is recomputed in the old list without events, so it can be compared with
            // positions in newChildrenContainer.
            oldChildrenContainer = oldChildren.Where(o => compareTypeFunc(this.datFlags.GetValue(o), (uint)Occurrence.Flags.TypeEvent) == false).ToList();
            searchIndex = oldChildrenContainer.IndexOf(searchedObj);


            string searchedObjName = this.datName.GetValue(searchedObj);
            uint searchedObjFlags = this.datFlags.GetValue(searchedObj);

            IObjectBase searchedObj2 = null;

            //Search using parents children and address

            if (newChildrenContainer.Any())
            {
                // The name-and-flags shortcut is used only for objects with addressable children,
                // and only when exactly one new child matches.
                if(this.relAddressable.Children(searchedObj).Any())
                { 
                    var childrenNameFlagsMatch = newChildrenContainer.Where(s => this.datName.GetValue(s) == searchedObjName && this.datFlags.GetValue(s) == searchedObjFlags);
                    if (1 == childrenNameFlagsMatch.Count())
                    {
                        foundObj = childrenNameFlagsMatch.First();
                        return Result.Success;
                    }
                }
            }

            // Positional match: the new child at the same index among non-events is taken if its
            // Name and flags are equal to those of searchedObj.
            if (searchIndex < newChildrenContainer.Count)
            {
                searchedObj2 = newChildrenContainer[searchIndex];
                if (this.datName.GetValue(searchedObj2) == searchedObjName && this.datFlags.GetValue(searchedObj2) == searchedObjFlags)
                {
                    foundObj = searchedObj2;
                    return Result.Success;
                }
            }


            //Search using flags

            IList<uint> frontFlagsVal = new List<uint>();
            IList<uint> frontFlagsCount = new List<uint>();
            // Builds up to four runs of equal flags going backward from the element before
            // searchedObj, then reverses them into list order.
            if (searchIndex > 0)
            {
                int containerCount = 0;
                int iteratedTimes = searchIndex - 1;
                var frontObject = oldChildrenContainer[iteratedTimes];
                uint testFlags = this.datFlags.GetValue(frontObject);
                uint testCount = 1;


                //fill flag count
                while (iteratedTimes > 0 && containerCount < 3)
                {
                    iteratedTimes--;
                    frontObject = oldChildrenContainer[iteratedTimes];
                    var nextFlags = this.datFlags.GetValue(frontObject);

                    if (testFlags == nextFlags)
                    {
                        testCount++;

                    }
                    else
                    {
                        frontFlagsVal.Add(testFlags);
                        frontFlagsCount.Add(testCount);
                        testFlags = nextFlags;
                        testCount = 1;
                        containerCount++;
                    }
                }

                frontFlagsVal.Add(testFlags);
                frontFlagsCount.Add(testCount);

                frontFlagsVal = frontFlagsVal.Reverse().ToList();
                frontFlagsCount = frontFlagsCount.Reverse().ToList();
            }


            IList<uint> backFlagsVal = new List<uint>();
            IList<uint> backFlagsCount = new List<uint>();
            // Builds, in list order, up to four runs of equal flags starting right after
            // searchedObj; this signature drives the match below.
            if (searchIndex < oldChildrenContainer.Count - 1)
            {
                int containerCount = 0;
                int iteratedTimes = searchIndex + 1;
                var backObject = oldChildrenContainer[iteratedTimes];

                uint testFlags = this.datFlags.GetValue(backObject);
                uint testCount = 1;

                while (iteratedTimes < oldChildrenContainer.Count - 1 && containerCount < 3)
                {
                    iteratedTimes++;
                    backObject = oldChildrenContainer[iteratedTimes];
                    var nextFlags = this.datFlags.GetValue(backObject);

                    if (testFlags == nextFlags)
                    {
                        testCount++;

                    }
                    else
                    {
                        backFlagsVal.Add(testFlags);
                        backFlagsCount.Add(testCount);
                        testFlags = nextFlags;
                        testCount = 1;
                        containerCount++;
                    }
                }

                backFlagsVal.Add(testFlags);
                backFlagsCount.Add(testCount);
            }

            IList<uint> newSegFlagsVal = new List<uint>();
            IList<uint> newSegFlagsCount = new List<uint>();

            // Fewer than two runs after searchedObj give too little context, so the search ends
            // with Error.
            if (backFlagsVal.Count > 1)
            {

                // Run-length encodes the flags of the whole new non-event list. For example, flags
                // A A B B B C D D give values A, B, C, D and counts 2, 3, 1, 2.
                var frontObject = newChildrenContainer[0];
                var testFlags = this.datFlags.GetValue(frontObject);
                uint testCount = 1;

                for (int i = 1; i < newChildrenContainer.Count; ++i)
                {
                    frontObject = newChildrenContainer[i];
                    var nextFlags = this.datFlags.GetValue(frontObject);

                    if (testFlags == nextFlags)
                    {
                        testCount++;
                    }
                    else
                    {
                        newSegFlagsVal.Add(testFlags);
                        newSegFlagsCount.Add(testCount);
                        testFlags = this.datFlags.GetValue(frontObject);
                        testCount = 1;
                    }
                }

                newSegFlagsVal.Add(testFlags);
                newSegFlagsCount.Add(testCount);
            }
            else
            {
                foundObj = null;
                return Result.Error;
            }



            bool searchFound = false;
            IList<uint> newSegFlagsValOmit = newSegFlagsVal;
            IList<uint> newSegFlagsCountOmit = newSegFlagsCount;
            int newSegFlagsValIndex = 0;
            int indexSum = 0;
            // Finds the first new run with the same flag value as the first following run. That
            // run only needs at least as many elements, while the runs after it must match exactly
            // in both value and count.
            newSegFlagsValIndex = newSegFlagsValOmit.IndexOf(backFlagsVal[0]);

            while (newSegFlagsValIndex != -1)
            {

                if (newSegFlagsCountOmit[newSegFlagsValIndex] >= backFlagsCount[0])
                {
                    searchFound = true;
                    //verification loop
                    for (int i = 1; i < backFlagsVal.Count; ++i)
                    {
                        if (newSegFlagsValIndex + i < newSegFlagsValOmit.Count)
                        {
                            if (newSegFlagsValOmit[newSegFlagsValIndex + i] == backFlagsVal[i] &&
                                newSegFlagsCountOmit[newSegFlagsValIndex + i] == backFlagsCount[i])
                            {
                                continue;
                            }
                            else
                            {
                                searchFound = false;
                                break;
                            }
                        }
                        else
                        {
                            searchFound = false;
                            break;
                        }
                    }


                    // indexSum becomes the absolute run index of the match. For example, with new
                    // counts 2, 3, 1, 2 and following runs B×2, C×1, D×2, the match is run 1: 2+3
                    // = 5, minus 2, minus 1 gives index 2, the element just before the last two
                    // Bs.
                    if (searchFound == true)
                    {
                        //iterate in new list
                        indexSum += newSegFlagsValIndex;
                        int indexSum2 = 0;
                        for (int i = 0; i <= indexSum; ++i)
                        {
                            indexSum2 += (int)newSegFlagsCount[i];
                        }
                        indexSum2 -= (int)backFlagsCount[0];
                        indexSum2--;

                        foundObj = newChildrenContainer[indexSum2];
                        return Result.Success;
                    }
                }

                // On a miss, the lists are cut past the tried run and indexSum advances by the
                // same amount, so it keeps pointing at the absolute position in the full run list.
                ++newSegFlagsValIndex;
                indexSum = indexSum + newSegFlagsValIndex;

                newSegFlagsValOmit = newSegFlagsValOmit.Skip(newSegFlagsValIndex).ToList();
                newSegFlagsCountOmit = newSegFlagsCountOmit.Skip(newSegFlagsValIndex).ToList();

                newSegFlagsValIndex = newSegFlagsValOmit.IndexOf(backFlagsVal[0]);
            }

            // No run in the new list carries the following signature, so no counterpart is found.
            return Result.Error;

        }

    }
}
