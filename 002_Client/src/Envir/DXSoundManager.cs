namespace Client.Envir
{
    /// <summary>
    /// Stand-in for the sound player: no sound files ship with the client, so Play plays nothing.
    /// </summary>
    public static class DXSoundManager
    {
        public static void Play(SoundIndex index) { }
    }

    public enum SoundIndex
    {
        None,
        Explosion,
        MagicFireStorm,
        PortalOpening,
        Monster193,
        Monster263,
        Monster264,
    }
}
