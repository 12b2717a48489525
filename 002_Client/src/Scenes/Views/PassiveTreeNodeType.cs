namespace Client.Scenes.Views
{
    /// <summary>The editor's add modes (PassiveTreeDialog.AddMode): 1 Keystone, 2 Notable, 3 Minor, 4 a decoration.</summary>
    internal static class PassiveTreeNodeType
    {
        public const int Main = 1;
        public const int Substat = 2;
        public const int Subnode = 3;
        public const int Decorative = 4;
    }
}
