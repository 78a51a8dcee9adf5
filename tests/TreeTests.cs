/*
 * Tests for the tree relations. LibrarySystemBase and LibrarySWModules list items that have no
 * configuration status, and ProjectSystemBase lists those that have one. ProjectApplications lists
 * an application's modules and occurrences and tells its subscribers when module links change.
 */
using System.Linq;
using TorneTec.Hbc.Data;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    /// <summary>The library and project trees.</summary>
    public class TreeTests
    {
        /// <summary>
        /// "lib" and "project" differ only in that project has a status.
        /// </summary>
        private const string Systems = @"
object lib torneTec_EIF_TSystem BaseSystemName=GW
object project torneTec_EIF_TSystem BaseSystemName=GW
object status torneTec_EIF_Cfg_Status
link " + Status + " project status";

        [Fact]
        public void LibrarySystemBaseListsOnlyLibrarySystems()
        {
            // A system without BaseSystemName is not listed, and neither is the project system.
            var host = Load(Systems + @"
object noBase torneTec_EIF_TSystem");

            Assert.Equal("lib", Ids(host.Relation("LibrarySystemBase").TopNodes));
        }

        [Fact]
        public void LibrarySWModulesListsModulesWithoutStatusAndTheirLibraryFunctions()
        {
            // Library-marked occurrences at several depths: "direct" under the module, "nested"
            // under main, and "belowFunction" under nested.
            var host = Load($@"
object module torneTec_EIF_SWModule
object project torneTec_EIF_SWModule
object status torneTec_EIF_Cfg_Status
link {Status} project status
object main torneTec_EIF_SWModule_Occurrence
object nested torneTec_EIF_SWModule_Occurrence IsForLibrary=true
object belowFunction torneTec_EIF_SWModule_Occurrence IsForLibrary=true
object direct torneTec_EIF_SWModule_Occurrence IsForLibrary=true
link torneTec_EIF_SWModule_Occurrence module main direct
link torneTec_EIF_SWModule_Occurrence main nested
link torneTec_EIF_SWModule_Occurrence nested belowFunction");
            var librarySWModules = host.Relation("LibrarySWModules");

            Assert.Equal("module", Ids(librarySWModules.TopNodes));
            // Library occurrences are found at any depth, but none are listed below another one,
            // so belowFunction is left out.
            Assert.Equal("nested direct", Ids(librarySWModules.Children(host["module"])));
        }

        [Fact]
        public void ProjectSystemBaseListsProjectSystemsAndTheirApplications()
        {
            var host = Load(Systems + @"
object application torneTec_EIF_Application
link torneTec_EIF_Application project application");
            var projectSystemBase = host.Relation("ProjectSystemBase");

            Assert.Equal("project", Ids(projectSystemBase.TopNodes));
            // The project system's children are its applications.
            Assert.Equal("application", Ids(projectSystemBase.Children(host["project"])));
        }

        /// <summary>
        /// An application with a plain module and an add-on, each holding one occurrence. "later"
        /// is not linked yet.
        /// </summary>
        private const string Application = @"
object application torneTec_EIF_Application
object module torneTec_EIF_SWModule
object addOn torneTec_EIF_SWModule IsAddOnCode=true
link torneTec_EIF_SWModule application module addOn
object moduleOccurrence torneTec_EIF_SWModule_Occurrence
object addOnOccurrence torneTec_EIF_SWModule_Occurrence
link torneTec_EIF_SWModule_Occurrence module moduleOccurrence
link torneTec_EIF_SWModule_Occurrence addOn addOnOccurrence
object later torneTec_EIF_SWModule";

        [Fact]
        public void ProjectApplicationsGivesModulesThenOccurrencesOfNonAddOnModules()
        {
            var host = Load(Application);

            // Modules come first, in link order. Then come the occurrences of the non-add-on
            // modules only, so addOnOccurrence is missing.
            Assert.Equal("module addOn moduleOccurrence", Ids(host.Relation("ProjectApplications").Children(host["application"])));
        }

        [Fact]
        public void ProjectApplicationsTellsItsSubscribersWhenAModuleIsLinked()
        {
            var host = Load(Application);
            int told = 0;
            host.Relation("ProjectApplications").Changed += changed => told++;

            // The link is made through the plain module relation, not ProjectApplications itself.
            host.Relation("torneTec_EIF_SWModule").Add(new IObjectBase[] { host["later"] }, host["application"], null);

            Assert.True(told > 0);
        }
    }
}
