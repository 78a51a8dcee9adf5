/*
 * Tests for dropping library systems and modules into the project through the ProjectSystemBase
 * relation, and for the visible-occurrence tree that ProjectSWModuleOccurrences builds. Each test
 * loads a model text into a host with the plug-in, drives a relation's Add or CanAdd, and reads
 * the result back through other relations, data values and ApplRoot messages. Copies are traced to
 * their originals through the configuration status and CopyConfigInverse links. The last tests
 * combine the occurrence fixture with GUI filters and a filter relation.
 */
using System.Linq;
using torneTec.EIF;
using TorneTec.Hbc.Data;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    /// <summary>Copying library items into the project, and the filtered occurrence tree.</summary>
    public class CopyTests
    {
        /// <summary>
        /// Relation that links a module or application to its memory segments.
        /// </summary>
        private const string Segment = "torneTec_EIF_Datahandler_MIMETO_Segment";

        /// <summary>
        /// A project system: a system that has a configuration status linked to it. The library
        /// relations tell project copies apart from library items by this status.
        /// </summary>
        private const string ProjectSystem = @"
object project torneTec_EIF_TSystem BaseSystemName=GW
object projectStatus torneTec_EIF_Cfg_Status
link torneTec_EIF_ConfigurationEntitiesTodSPACE_EIF_Cfg_Status project projectStatus";

        /// <summary>
        /// Application with a RAM segment at 1000 (length 400) and a ROM segment at 5000 (length
        /// 1000), with 1000..1100 already taken by "used". The text ends in "Length=", so each
        /// caller's text must begin with the add-on code segment's length.
        /// </summary>
        private const string ProjectApplicationWithSegments = ProjectSystem + @"
object application torneTec_EIF_Application
link torneTec_EIF_Application project application
object ram torneTec_EIF_Segment Address=1000 Length=400 Flags=17
object rom torneTec_EIF_Segment Address=5000 Length=1000 Flags=33
link torneTec_EIF_Datahandler_MIMETO_Segment application ram rom
object used torneTec_EIF_Segment Address=1000 Length=100 Flags=20
link torneTec_EIF_Datahandler_MIMETO_Segment_Copy application used
object addOn torneTec_EIF_SWModule BaseSystemName=GW IsAddOnCode=true
object addOnData torneTec_EIF_Segment Name=.data Address=100 Length=64 Flags=20
object addOnCode torneTec_EIF_Segment Name=.code Address=200 Flags=36 Length=";

        [Fact]
        public void DroppingALibrarySystemOnTheRootCopiesItIntoTheProject()
        {
            // A library system with no status and values of several types, so the test can check
            // that each one is carried over.
            var host = Load("object lib torneTec_EIF_TSystem Name=GW_A Version=1.2 BaseSystemName=GW CPUCrystalFrequency=16000000 Flags=3");
            var projectSystemBase = host.Relation("ProjectSystemBase");
            int told = 0;
            // Counts Changed events so the test can check that subscribers hear of the drop.
            projectSystemBase.Changed += changed => told++;

            // A null parent drops the system on the root of the tree.
            Assert.True(projectSystemBase.Add(new IObjectBase[] { host["lib"] }, null, null).Succeeded);

            Assert.True(told > 0);

            var copy = projectSystemBase.TopNodes.Single();
            // Each value of the library system must reappear on the copy, read with its own type.
            Assert.Equal("GW_A 1.2 GW 16000000 3", string.Join(" ", host.Value<string>(copy, "Name"), host.Value<string>(copy, "Version"),
                host.Value<string>(copy, "BaseSystemName"), host.Value<uint>(copy, "CPUCrystalFrequency"), host.Value<uint>(copy, "Flags")));
            // The copy's status names the library system as its original.
            Assert.Same(host["lib"], host.OriginalOf(copy));
            // Copying leaves the library system in the library tree.
            Assert.Equal("lib", Ids(host.Relation("LibrarySystemBase").TopNodes));
        }

        [Fact]
        public void DroppingALibraryModuleOnAProjectSystemCopiesItWithItsFunctions()
        {
            // A library module whose occurrence tree is core → main → init → helper. Init has no
            // name of its own but is linked to an addressable named Core_Init.
            var host = Load(ProjectSystem + @"
object core torneTec_EIF_SWModule BaseSystemName=GW
object main torneTec_EIF_SWModule_Occurrence Flags=1 Address=10 IsFunction=true
object init torneTec_EIF_SWModule_Occurrence Flags=1 Address=20
object initFunction torneTec_EIF_Addressable Name=Core_Init IsFunction=true IsForLibrary=true
link torneTec_EIF_Addressable init initFunction
object helper torneTec_EIF_SWModule_Occurrence Flags=1 Address=30 IsFunction=true
link torneTec_EIF_SWModule_Occurrence core main
link torneTec_EIF_SWModule_Occurrence main init
link torneTec_EIF_SWModule_Occurrence init helper");

            Assert.True(host.Relation("ProjectSystemBase").Add(new IObjectBase[] { host["core"] }, host["project"], null).Succeeded);

            // Dropping a module on the project system creates the project's single application,
            // which gets its own status.
            var application = host.Relation("ProjectSystemBase").Children(host["project"]).Single();
            Assert.Single(host.Relation(Status).Children(application));
            var nodes = host.Relation("ProjectApplications").Children(application).ToList();
            // ProjectApplications gives the module copy first and then the copied function.
            Assert.Equal(2, nodes.Count);
            Assert.Same(host["core"], host.OriginalOf(nodes[0]));
            var function = nodes[1];
            Assert.Equal(20ul, host.Value<ulong>(function, "Address"));
            // The copied function takes the name Core_Init from the addressable linked to init.
            Assert.Equal("Core_Init", host.Value<string>(function, "Name"));
            var called = host.Relation("torneTec_EIF_SWModule_Occurrence").Children(function).Single();
            // Helper, called from init, is copied below the function with its address 30.
            Assert.Equal(30ul, host.Value<ulong>(called, "Address"));
            // The progress messages count added functions as "[done/total]", here one function.
            Assert.Equal(new[] { "GUI.Configuration [0/1]: Adding function 'Core_Init' ...", "GUI.Configuration [1/1]: Adding Software Module finished." },
                Object.CreateObject<ApplRoot>("torneTec.EIF.ApplRoot").Messages);
        }

        [Fact]
        public void DroppingALibraryAddOnRelocatesItsSegments()
        {
            // Appending 256 gives the add-on code segment a length of 256. The symbol at 210 lies
            // inside that segment (200 + 10).
            var host = Load(ProjectApplicationWithSegments + @"256
link torneTec_EIF_Datahandler_MIMETO_Segment addOn addOnData addOnCode
object symbol torneTec_EIF_Symbol Address=210
object memory torneTec_EIF_Memory
link torneTec_EIF_Symbol addOn symbol
link torneTec_EIF_Memory addOn memory");

            Assert.True(host.Relation("ProjectSystemBase").Add(new IObjectBase[] { host["addOn"] }, host["project"], null).Succeeded);

            // The add-on copy is linked into the application, not the project system.
            var copy = host.Relation("torneTec_EIF_SWModule").Children(host["application"]).Single();
            var segments = host.Relation(Segment).Children(copy).ToList();
            // The data segment lands at 1100, just past the used range 1000..1100 in RAM. The code
            // segment lands at the start of ROM, 5000.
            Assert.Equal(new ulong[] { 1100, 5000 }, segments.Select(s => host.Value<ulong>(s, "Address")));
            // Each relocated segment keeps a CopyConfigInverse link back to the library segment it
            // was copied from.
            Assert.Equal("addOnData addOnCode", Ids(segments.Select(s => host.Relation("torneTec_EIF_CopyConfigInverse").Children(s).Single())));
            var symbol = host.Relation("torneTec_EIF_Symbol").Children(copy).Single();
            // The symbol keeps its offset of 10 within the code segment: 200 + 10 becomes 5000 +
            // 10 = 5010.
            Assert.Equal(5010ul, host.Value<ulong>(symbol, "Address"));
            Assert.Equal("symbol", Ids(host.Relation("torneTec_EIF_CopyConfigInverse").Children(symbol)));
            var memory = host.Relation("torneTec_EIF_Memory").Children(copy).Single();
            // The memory has no address, yet it is copied and linked back to its original in the
            // same way.
            Assert.Equal("memory", Ids(host.Relation("torneTec_EIF_CopyConfigInverse").Children(memory)));
        }

        [Fact]
        public void AnAddOnWhoseSegmentsDoNotFitIsNotAdded()
        {
            // A code length of 2000 is more than the 1000 bytes of ROM, so the relocation fails.
            var host = Load(ProjectApplicationWithSegments + @"2000
link torneTec_EIF_Datahandler_MIMETO_Segment addOn addOnData addOnCode");

            Assert.False(host.Relation("ProjectSystemBase").Add(new IObjectBase[] { host["addOn"] }, host["project"], null).Succeeded);

            // A failed relocation adds nothing to the application.
            Assert.Empty(host.Relation("torneTec_EIF_SWModule").Children(host["application"]));
            // The add-on stays in the library entities.
            Assert.Equal("addOn", Ids(host.Relation("torneTec_EIF_SWModuleEntities").TopNodes));
            // Exactly one error message is expected.
            Assert.Equal("Error GUI.Configuration: Software Module could not be added because some Segments could not be relocated.",
                Object.CreateObject<ApplRoot>("torneTec.EIF.ApplRoot").Messages.Single());
        }

        [Fact]
        public void AModuleThatTheAddOnsCannotMoveIntoIsNotAddedAndTheAddOnsStay()
        {
            // The add-on, with a code length of 64, is already in the application. The core module
            // dropped next declares no segments.
            var host = Load(ProjectApplicationWithSegments + @"64
link torneTec_EIF_Datahandler_MIMETO_Segment addOn addOnData addOnCode
link torneTec_EIF_SWModule application addOn
object core torneTec_EIF_SWModule BaseSystemName=GW");

            Assert.False(host.Relation("ProjectSystemBase").Add(new IObjectBase[] { host["core"] }, host["project"], null).Succeeded);

            // The add-on stays in the application, and core is not added next to it.
            Assert.Equal("addOn", Ids(host.Relation("torneTec_EIF_SWModule").Children(host["application"])));
        }

        [Fact]
        public void ProjectSystemBaseRefusesDropsOutsideItsRules()
        {
            var host = Load(ProjectSystem + @"
object lib torneTec_EIF_TSystem BaseSystemName=GW
object application torneTec_EIF_Application
link torneTec_EIF_Application project application
object module torneTec_EIF_SWModule BaseSystemName=GW
link torneTec_EIF_SWModule application module
object core torneTec_EIF_SWModule BaseSystemName=GW
object other torneTec_EIF_SWModule BaseSystemName=XX IsAddOnCode=true
object addOn torneTec_EIF_SWModule BaseSystemName=GW IsAddOnCode=true
object occurrence torneTec_EIF_SWModule_Occurrence");
            var projectSystemBase = host.Relation("ProjectSystemBase");
            // Local helper that turns ids into objects and a null id into a null parent or
            // follower before asking CanAdd.
            bool CanAdd(string id, string parent, string follower = null) =>
                projectSystemBase.CanAdd(new IObjectBase[] { host[id] }, parent == null ? null : host[parent], follower == null ? null : host[follower]).Succeeded;

            // The one drop that passes: a matching add-on onto the project system with no
            // follower.
            Assert.True(CanAdd("addOn", "project"));
            Assert.False(CanAdd("lib", null));                  // a second project system
            Assert.False(CanAdd("project", null));              // already a project copy
            Assert.False(CanAdd("lib", "project"));             // a system onto a parent
            Assert.False(CanAdd("core", null));                 // a module on the root
            Assert.False(CanAdd("other", "project"));           // another base system
            Assert.False(CanAdd("addOn", "project", "module")); // a follower on a system
            Assert.False(CanAdd("core", "project"));            // a second non-add-on module
            // An occurrence is neither a system nor a module.
            Assert.False(CanAdd("occurrence", "project"));
        }

        /// <summary>
        /// Occurrence fixture. Top holds visible and invisible. Class reaches method only through
        /// classBody, and prototype reaches call only through single. Function holds data, class
        /// and call. Only some occurrences are marked HasVisibleChildren.
        /// </summary>
        private const string Occurrences = @"
object top torneTec_EIF_SWModule_Occurrence Flags=2
object visible torneTec_EIF_SWModule_Occurrence Flags=1 HasVisibleChildren=true
object invisible torneTec_EIF_SWModule_Occurrence Flags=1
object data torneTec_EIF_SWModule_Occurrence Flags=8 HasVisibleChildren=true
link torneTec_EIF_SWModule_Occurrence top visible invisible
link torneTec_EIF_SWModule_Occurrence data visible
object class torneTec_EIF_SWModule_Occurrence Flags=4 HasVisibleChildren=true
object classBody torneTec_EIF_SWModule_Occurrence Flags=1
object method torneTec_EIF_SWModule_Occurrence Flags=128 HasVisibleChildren=true
link torneTec_EIF_SWModule_Occurrence class classBody
link torneTec_EIF_SWModule_Occurrence classBody method
object prototype torneTec_EIF_SWModule_Occurrence Flags=1
object single torneTec_EIF_SWModule_Occurrence Flags=1 HasVisibleChildren=true
object call torneTec_EIF_SWModule_Occurrence Flags=16 HasVisibleChildren=true
link torneTec_EIF_SWModule_Occurrence prototype single
link torneTec_EIF_SWModule_Occurrence single call
object function torneTec_EIF_SWModule_Occurrence Flags=1
link torneTec_EIF_SWModule_Occurrence function data class call";

        [Fact]
        public void ProjectSWModuleOccurrencesGivesTheVisibleChildrenOfEachKind()
        {
            var host = Load(Occurrences);
            var occurrences = host.Relation("ProjectSWModuleOccurrences");
            // The top nodes are enumerated before any Children query, in the same order a view
            // would use.
            occurrences.TopNodes.ToList();

            // Of top's two children, only the one marked HasVisibleChildren appears.
            Assert.Equal("visible", Ids(occurrences.Children(host["top"])));
            // Data's only child, visible, does not appear under data, though it appears under top.
            Assert.Empty(occurrences.Children(host["data"]));
            // Class gives method, one level deeper; classBody in between is skipped.
            Assert.Equal("method", Ids(occurrences.Children(host["class"])));
            // Prototype gives call through single, which is skipped in the same way.
            Assert.Equal("call", Ids(occurrences.Children(host["prototype"])));
            Assert.Equal("data class call", Ids(occurrences.Children(host["function"])));
        }

        [Fact]
        public void TheGuiFiltersHideOccurrencesOrPutTheirChildrenInTheirPlace()
        {
            // Occurrences of the data-object kind are hidden outright. Class occurrences are
            // temporarily hidden, so their visible children take their place.
            var host = Load(Occurrences + @"
filter TypeDataObject hide
filter TypeClass temporarily_hide");
            var occurrences = host.Relation("ProjectSWModuleOccurrences");
            occurrences.TopNodes.ToList();

            // Data is gone, and class is replaced by its child method.
            Assert.Equal("method call", Ids(occurrences.Children(host["function"])));

            // A relation named "named" with top added below call becomes the GUI's filter
            // relation.
            var named = host.Relation("named");
            named.Add(new IObjectBase[] { host["top"] }, host["call"], null);
            Object.CreateObject<GuiConfiguration>("torneTec.EIF.GuiConfiguration").FilterRelation = named;
            // The top nodes are enumerated again so the new filter takes effect.
            occurrences.TopNodes.ToList();

            // With the filter relation set, only call is left under function.
            Assert.Equal("call", Ids(occurrences.Children(host["function"])));
        }
    }
}
