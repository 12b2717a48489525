namespace Client.Scenes.Views
{
    /// <summary>
    /// One map cell's layered images, by library file and 1-based image number (0 = none), as
    /// SakuraPetals scans them for trees. No map files ship, so the open grid's cells have none.
    /// </summary>
    public sealed class Cell
    {
        public int MiddleFile { get; set; }
        public int MiddleImage { get; set; }
        public int FrontFile { get; set; }
        public int FrontImage { get; set; }
    }
}
