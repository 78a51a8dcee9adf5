/*
 * Tests for DumpDataModel, a read-only tree that lists every object in the model at the top and,
 * below each object, the objects it links to. It refuses adds and removes and forwards change
 * events to its subscribers.
 */
using TorneTec.Hbc.Data;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    /// <summary>The data model as a tree.</summary>
    public class DumpTests
    {
        /// <summary>
        /// System → application → module, each linked through its own relation.
        /// </summary>
        private const string Model = @"
object system torneTec_EIF_TSystem
object application torneTec_EIF_Application
object module torneTec_EIF_SWModule
link torneTec_EIF_Application system application
link torneTec_EIF_SWModule application module";

        [Fact]
        public void DumpDataModelGivesEveryObjectWithTheObjectsItLinksTo()
        {
            var host = Load(Model);
            var dump = host.Relation("DumpDataModel");
            var all = new IObjectBase[] { host["system"], host["application"], host["module"] };

            Assert.Equal("system application module", Ids(dump.TopNodes));
            Assert.Equal("application", Ids(dump.Children(host["system"])));
            Assert.Equal("module", Ids(dump.Children(host["application"])));
            Assert.Empty(dump.Children(host["module"]));
            // The dump refuses any add, even one that repeats existing links.
            Assert.False(dump.CanAdd(all, host["system"], null).Succeeded);
            // It also refuses any remove.
            Assert.False(dump.CanRemove(all, null).Succeeded);
        }

        [Fact]
        public void DumpDataModelTellsItsSubscribersOfChangesUntilTheyLeave()
        {
            var host = Load(Model);
            var dump = host.Relation("DumpDataModel");
            var links = host.Relation("torneTec_EIF_SWModule");
            int told = 0;
            // The handler is kept in a variable because removing it needs the same delegate
            // instance that was added.
            torneTec.Common.Foundation.BasicDataStructureInterfaces.VoidFunctor<object> handler = changed => told++;

            dump.Changed += handler;
            // A change made through another relation reaches the dump's subscribers.
            links.Remove(new[] { host["module"] }, host["application"]);
            Assert.True(told > 0);

            dump.Changed -= handler;
            int before = told;
            links.Add(new[] { host["module"] }, host["application"], null);
            // After unsubscribing, re-adding the link must not raise the count.
            Assert.Equal(before, told);
        }
    }
}
