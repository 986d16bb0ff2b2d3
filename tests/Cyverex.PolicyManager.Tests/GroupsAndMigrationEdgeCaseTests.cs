using System;
using Xunit;

namespace Cyverex.PolicyManager.Tests
{
    public class GroupsAndMigrationEdgeCaseTests
    {
        // a whole number read from Graph's JSON is stored as long; the typed getter gives it as the asked type
        [Fact]
        public void GraphObject_gives_a_stored_long_as_nullable_int_and_as_enum_member()
        {
            var graphObject = new global::GraphObject();
            graphObject.Set("count", 5L);
            graphObject.Set("day", 2L);

            Assert.Equal(5, graphObject.Get<int?>("count"));
            Assert.Equal(DayOfWeek.Tuesday, graphObject.Get<DayOfWeek>("day"));
        }
    }
}
