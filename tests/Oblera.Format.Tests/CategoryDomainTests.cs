/*
 * Checks that the category domain map sends built-in category names to their domain and holds no
 * key for a name it does not know.
 */
using Oblera.Format;
using Xunit;

namespace Oblera.Format.Tests;

public class CategoryDomainTests
{
    [Fact]
    public void KnownCategoriesMapToTheirDomain()
    {
        var map = CategoryDomain.GetCategoryDomainMap();
        Assert.Equal(CategoryDomainEnum.Physical, map["OST_Walls"]);
        Assert.Equal(CategoryDomainEnum.Rooms, map["OST_Rooms"]);
        Assert.Equal(CategoryDomainEnum.Link, map["OST_RvtLinks"]);
        Assert.False(map.ContainsKey("OST_NoSuchCategory"));
    }
}
