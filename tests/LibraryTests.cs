using Library;
using Xunit;

namespace Tests;

public class LibraryTests
{
    [Fact]
    public void IslandTravelFramesRunTenSeconds()
    {
        Assert.Equal(0, IslandTravel.FrameAt(0));
        Assert.Equal(IslandTravel.FrameCount - 1, IslandTravel.FrameAt(100));
    }
}
