using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Common;

public class DateExtensionTests
{
    [Fact]
    public void AnOffsetTime_IsShownAsTheSameInstantAsItsUtcTime()
    {
        var offsetTime = new DateTimeOffset(2024, 3, 1, 12, 0, 0, TimeSpan.FromHours(2));

        Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc).FormatWithTimeZone(), offsetTime.FormatWithTimeZone());
    }
}
