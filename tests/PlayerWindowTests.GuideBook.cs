using Client.Controls;
using Client.Scenes;
using Client.Scenes.Views;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

/// <summary>The guide book's travel button (with GuideBookDialog in the build).</summary>
public partial class PlayerWindowTests
{
    [Fact]
    public void GuideBookSendsTheBoatOnlyWhenTheServerUnlocksIt()
    {
        GameScene scene = new(new S.StartInformation { ObjectID = 1, Name = "Sakura", MapIndex = 1 });
        try
        {
            GuideBookDialog book = scene.GuideBookBox;
            book.Visible = true;
            DXButton travel = book.Controls.SelectMany(x => x.Controls).SelectMany(x => x.Controls).OfType<DXButton>().ElementAt(1);
            Assert.False(travel.Enabled);
            scene.SetTravelState(true);
            Assert.True(travel.Enabled);
            Sent();
            travel.OnMouseClick(Click);
            Assert.IsType<C.GuideBookBichonProvinceTravel>(Assert.Single(Sent()));
            Assert.False(book.Visible);
        }
        finally
        {
            scene.Dispose();
            Sent();
        }
    }
}
