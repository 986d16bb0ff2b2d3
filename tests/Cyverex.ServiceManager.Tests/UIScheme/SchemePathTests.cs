using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Xunit;

namespace Cyverex.ServiceManager.Tests.UIScheme;

/// <summary>
/// Scheme paths as the UI scheme controllers and the object schema factory read them.
/// </summary>
public class SchemePathTests
{
    [Fact]
    public void SchemePaths_EndingInGeneralEditOrWithAPlainSegmentAfterAComplexOne_AreRead()
    {
        const string id = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

        Assert.Equal(id, $"savedQueries/{id}/general/edit".GetObjectId());

        Assert.True($"savedQueries/{id}/defaultTarget::cyverex.graph.collectionSoftLink/edit".ParseSchemePath(out var root, out var complex));
        Assert.Equal($"savedQueries/{id}", root);
        Assert.Equal(new[] { Tuple.Create("defaultTarget", "cyverex.graph.collectionSoftLink") }, complex);
    }
}
