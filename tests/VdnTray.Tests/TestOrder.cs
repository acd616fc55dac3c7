using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// the pipe and the named events are the process's own: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("VdnTray.Tests.VtcCommsFirst", "VdnTray.Tests")]

namespace VdnTray.Tests
{
    /// <summary>
    /// VtcComms keeps the enable events it opened for the life of the process, so its test of a
    /// machine without them runs before anything makes them.
    /// </summary>
    public class VtcCommsFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName.Contains("VtcCommsTests") ? 0 : 1);
        }
    }
}
