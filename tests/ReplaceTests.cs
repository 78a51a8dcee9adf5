/*
 * Tests for SWModuleReplace, which swaps an application's module for another. The add-ons move
 * into the new module's segments, and their symbols and calls keep their offsets. An add-on memory
 * is recopied from the library original that its status names. Service calls in the old module's
 * functions move to the function of the same name in the new module, next to the same neighbouring
 * calls. The old module is then marked deleted. Other tests cover CanAdd's overlap rule and a
 * library drop on a project module that becomes a replacement.
 */
using System.Linq;
using torneTec.EIF;
using TorneTec.Hbc.Data;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    /// <summary>Replacing a SW module of an application.</summary>
    public class ReplaceTests
    {
        /// <summary>
        /// Relation that performs the replacement when a module is added with the old module as
        /// follower.
        /// </summary>
        private const string Replace = "torneTec_EIF_Datahandler_MIMETO_Configuration_SWModuleReplace";

        // An application with the old module, an add-on copied from the library and the new module;
        // the old module calls a service in Init, between read and write; the new module's first function is named {0}.
        private const string Application = @"
object application torneTec_EIF_Application
object old torneTec_EIF_SWModule
object addOn torneTec_EIF_SWModule IsAddOnCode=true
object new torneTec_EIF_SWModule
link torneTec_EIF_SWModule application old addOn new
object newRam torneTec_EIF_Segment Address=2000 Length=500 Flags=17
object newRom torneTec_EIF_Segment Address=9000 Length=1000 Flags=33
link torneTec_EIF_Datahandler_MIMETO_Segment new newRam newRom
object libData torneTec_EIF_Segment Name=.data Length=100 Flags=20
object libCode torneTec_EIF_Segment Name=.code Length=200 Flags=36
object data torneTec_EIF_Segment Name=.data Address=1000 Length=100 Flags=20
object code torneTec_EIF_Segment Name=.code Address=5000 Length=200 Flags=36
link torneTec_EIF_Datahandler_MIMETO_Segment addOn data code
link torneTec_EIF_CopyConfig libData data
link torneTec_EIF_CopyConfig libCode code
object symbol torneTec_EIF_Symbol Address=1010
object addOnCall torneTec_EIF_SWModule_Occurrence Address=5020
object memory torneTec_EIF_Memory
link torneTec_EIF_Symbol addOn symbol
link torneTec_EIF_SWModule_Occurrence addOn addOnCall
link torneTec_EIF_Memory addOn memory
object lib torneTec_EIF_SWModule IsAddOnCode=true
object libMemory torneTec_EIF_Memory
link torneTec_EIF_Memory lib libMemory
object addOnStatus torneTec_EIF_Cfg_Status
link " + Status + @" addOn addOnStatus
link torneTec_EIF_Cfg_StatusTodSPACE_EIF_ConfigurationEntitiesOrig addOnStatus lib
object oldInit torneTec_EIF_SWModule_Occurrence Name=Init Flags=1
object read torneTec_EIF_SWModule_Occurrence Name=read Flags=1
object service torneTec_EIF_SWModule_Occurrence Name=Dem_SetEvent Flags=16 ServiceInstance=Dem ServiceID=7
object argument torneTec_EIF_SWModule_Occurrence Flags=8
object write torneTec_EIF_SWModule_Occurrence Name=write Flags=1
link torneTec_EIF_SWModule_Occurrence old oldInit
link torneTec_EIF_SWModule_Occurrence oldInit read service write
link torneTec_EIF_SWModule_Occurrence service argument
link torneTec_EIF_ApplicationServices old service
object newRead torneTec_EIF_SWModule_Occurrence Name=read Flags=1
object newWrite torneTec_EIF_SWModule_Occurrence Name=write Flags=1
object newInit torneTec_EIF_SWModule_Occurrence Flags=1 Name={0}
link torneTec_EIF_SWModule_Occurrence new newInit
link torneTec_EIF_SWModule_Occurrence newInit newRead newWrite";

        /// <summary>
        /// Adds "new" to the application with "old" as follower, which is how the replace relation
        /// learns which module to replace.
        /// </summary>
        private static void ReplaceOldByNew(Host host)
        {
            Assert.True(host.Relation(Replace).Add(new IObjectBase[] { host["new"] }, host["application"], host["old"]).Succeeded);
        }

        [Fact]
        public void ReplacingMovesTheAddOnsAndServiceCallsIntoTheNewModule()
        {
            // The new module's first function is named Init, matching the old function that holds
            // the service call.
            var host = Load(string.Format(Application, "Init"));

            ReplaceOldByNew(host);

            var segments = host.Relation("torneTec_EIF_Datahandler_MIMETO_Segment").Children(host["addOn"]).ToList();
            // Data moves from 1000 to the start of newRam at 2000, and code from 5000 to the start
            // of newRom at 9000.
            Assert.Equal(new ulong[] { 2000, 9000 }, segments.Select(s => host.Value<ulong>(s, "Address")));
            // The moved segments still link back to their library segments.
            Assert.Equal("libData libCode", Ids(segments.Select(s => host.Relation("torneTec_EIF_CopyConfigInverse").Children(s).Single())));
            // 1010 is offset 10 into data, so it becomes 2000 + 10 = 2010.
            Assert.Equal(2010ul, host.Value<ulong>(host["symbol"], "Address"));
            // 5020 is offset 20 into code, so it becomes 9000 + 20 = 9020.
            Assert.Equal(9020ul, host.Value<ulong>(host["addOnCall"], "Address"));
            // The old memory is marked deleted, and a fresh copy of libMemory, taken from the
            // add-on's original "lib", takes its place.
            Assert.True(host.Value<bool>(host["memory"], "IsDeleted"));
            var memory = host.Relation("torneTec_EIF_Memory").Children(host["addOn"]).Single();
            Assert.Equal("libMemory", Ids(host.Relation("torneTec_EIF_CopyConfigInverse").Children(memory)));
            var occurrences = host.Relation("torneTec_EIF_SWModule_Occurrence");
            var newInitChildren = occurrences.Children(host["newInit"]).ToList();
            // The service call is placed between read and write, the same neighbours it had in the
            // old Init.
            Assert.Equal(new[] { "read", "Dem_SetEvent", "write" }, newInitChildren.Select(o => host.Value<string>(o, "Name")));
            // The call keeps its argument below it.
            Assert.Equal("argument", Ids(occurrences.Children(newInitChildren[1])));
            // The application-services link now runs from the new module to the moved call.
            Assert.Same(newInitChildren[1], host.Relation("torneTec_EIF_ApplicationServices").Children(host["new"]).Single());
            Assert.Equal("addOn new", Ids(host.Relation("torneTec_EIF_SWModule").Children(host["application"])));
            Assert.True(host.Value<bool>(host["old"], "IsDeleted"));
        }

        [Fact]
        public void AServiceCallWithNoMatchingPlaceIsReported()
        {
            // Naming the new function Start leaves no Init for the service call to go into.
            var host = Load(string.Format(Application, "Start"));

            ReplaceOldByNew(host);

            // The new function keeps only its own occurrences.
            Assert.Equal("newRead newWrite", Ids(host.Relation("torneTec_EIF_SWModule_Occurrence").Children(host["newInit"])));
            Assert.True(host.Value<bool>(host["service"], "IsDeleted"));
            // Two relocator errors are expected.
            Assert.Equal(2, Object.CreateObject<ApplRoot>("torneTec.EIF.ApplRoot").Messages.Count(m => m.StartsWith("Error ServiceCall.Relocator")));
        }

        [Fact]
        public void CanAddRefusesAModuleOverlappingAnotherModulesSegments()
        {
            // "other" uses 100..150. The "overlapping" segment at 120..130 lies inside that range,
            // and the "free" segment at 300 lies outside it.
            var host = Load(@"
object application torneTec_EIF_Application
object parent torneTec_EIF_SWModule
object other torneTec_EIF_SWModule
link torneTec_EIF_SWModule application parent other
object used torneTec_EIF_Segment Address=100 Length=50 Flags=16
link torneTec_EIF_Datahandler_MIMETO_Segment other used
object overlapping torneTec_EIF_SWModule
object free torneTec_EIF_SWModule
object overlappingSegment torneTec_EIF_Segment Address=120 Length=10 Flags=17
object freeSegment torneTec_EIF_Segment Address=300 Length=10 Flags=17
link torneTec_EIF_Datahandler_MIMETO_Segment overlapping overlappingSegment
link torneTec_EIF_Datahandler_MIMETO_Segment free freeSegment");
            var replace = host.Relation(Replace);
            bool CanAdd(string id, string parent) => replace.CanAdd(new IObjectBase[] { host[id] }, host[parent], null).Succeeded;

            Assert.True(CanAdd("free", "parent"));
            Assert.False(CanAdd("overlapping", "parent"));
            // The same free module is refused when the parent is the application rather than a
            // module.
            Assert.False(CanAdd("free", "application"));
        }

        [Fact]
        public void DroppingALibraryModuleOnAProjectModuleReplacesIt()
        {
            // Without a status, core is a library module, and old is a module already in the
            // application.
            var host = Load(@"
object application torneTec_EIF_Application
object old torneTec_EIF_SWModule BaseSystemName=GW
link torneTec_EIF_SWModule application old
object core torneTec_EIF_SWModule BaseSystemName=GW");
            var projectSystemBase = host.Relation("ProjectSystemBase");

            // Dropping core with old as its parent replaces old instead of adding a child.
            Assert.True(projectSystemBase.Add(new IObjectBase[] { host["core"] }, host["old"], null).Succeeded);

            // The single module left in the application is the copy of core.
            var copy = host.Relation("torneTec_EIF_SWModule").Children(host["application"]).Single();
            Assert.Same(host["core"], host.OriginalOf(copy));
            Assert.True(host.Value<bool>(host["old"], "IsDeleted"));
        }
    }
}
