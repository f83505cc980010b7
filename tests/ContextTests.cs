/*
 * Checks that a Context raises one PropertyChanged named SubContexts when an item is added to its
 * SubContexts collection, whichever of the three constructors built it.
 */
namespace ZALNERO.Atlas.Adapter.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using ZALNERO.Atlas.Adapter.DataService;
    using ZALNERO.Atlas.Interface;
    using Xunit;

    public class ContextTests
    {
        [Fact]
        public void EveryContextReportsChangesOfTheSubContextsItHolds()
        {
            var given = new ObservableCollection<IContext>();
            // The second context passes null for its sub-contexts, so Context must make a
            // collection of its own, while the third passes one that the next assertion expects it
            // to keep as the same instance.
            var contexts = new[] { new Context(), new Context(Guid.NewGuid(), "Patients", typeof(Patient), null), new Context(Guid.NewGuid(), "Sessions", typeof(Session), given, "Id") };
            Assert.Same(given, contexts[2].SubContexts);
            foreach (var context in contexts)
            {
                var changed = new List<string>();
                context.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
                context.SubContexts.Add(new Context());
                // Exactly one notification is expected per add, so a second event for the same add
                // would fail the test.
                Assert.Equal(new[] { "SubContexts" }, changed);
            }
        }
    }
}
