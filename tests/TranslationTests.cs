/*
 * Sends chat lines through ChatTranslationManager.ReceiveChat into a new GameScene and returns the
 * text its chat box history gains. Show changes the static translation language only for the
 * duration of the call, restoring it and disposing the scene afterwards.
 */
using System.Diagnostics;
using Client.Envir;
using Client.Scenes;
using Client.Translation;
using Library;
using Xunit;
using S = Library.Network.ServerPackets;

namespace Tests;

/// <summary>Chat translation through ChatTranslationManager, its worker and the shipped es-en phrase table, as the game scene's chat log shows it.</summary>
[Collection("Controls")]
public class TranslationTests
{
    private static List<string> Show(string language, params (string Text, MessageType Type)[] lines)
    {
        // Config is static, so the previous language is saved here and restored in finally.
        string configured = Config.ChatTranslationLanguage;
        GameScene scene = new(new S.StartInformation { Name = "Sakura", MapIndex = 1 });
        try
        {
            Config.ChatTranslationLanguage = language;
            // Only entries added after this count are returned.
            int start = scene.ChatBox.History.Count;
            foreach ((string text, MessageType type) in lines)
                ChatTranslationManager.ReceiveChat(text, type, null);
            // Each input line should produce exactly one history entry, translated or not, so the
            // loop calls ProcessPendingResults until that many have appeared.
            for (Stopwatch clock = Stopwatch.StartNew(); scene.ChatBox.History.Count < start + lines.Length; Thread.Sleep(5))
            {
                Assert.True(clock.ElapsedMilliseconds < 5000, "The translated lines were not shown in time.");
                ChatTranslationManager.ProcessPendingResults();
            }
            return scene.ChatBox.History.Skip(start).Select(x => x.Text).ToList();
        }
        finally
        {
            Config.ChatTranslationLanguage = configured;
            scene.Dispose();
        }
    }

    /// <summary>
    /// The expected values require " EN " to match "en", the sender prefix and bracketed item links
    /// to stay untouched with "[T]" in front, and the line to stay unchanged for a Shout without
    /// "(!)", a GameMaster line without "/gm", an empty speaker, English text, or the "fr" and
    /// "off" settings.
    /// </summary>
    [Theory]
    [InlineData("en", MessageType.Normal, "Kenji: hola amigos", "[T] Kenji: hello friends")]
    [InlineData(" EN ", MessageType.Shout, "(!)Ana: ¿Dónde está la tienda?", "[T] (!)Ana: Where is the shop?")]
    [InlineData("en", MessageType.Group, "(!@)Eva: gracias", "[T] (!@)Eva: thanks")]
    [InlineData("en", MessageType.Guild, "(#)Eva: vamos a la mazmorra", "[T] (#)Eva: let's go to the dungeon")]
    [InlineData("en", MessageType.WhisperIn, "Pepe=> muchas gracias", "[T] Pepe=> thank you very much")]
    [InlineData("en", MessageType.GameMaster, "/gm hola", "[T] /gm hello")]
    [InlineData("en", MessageType.Normal, "Kenji: Vendo [Espada de hierro:12] y [Escudo:7] barato", "[T] Kenji: Selling [Espada de hierro:12] and [Escudo:7] cheap")]
    [InlineData("en", MessageType.Shout, "Ana: hola", "Ana: hola")]
    [InlineData("en", MessageType.GameMaster, "hola amigos", "hola amigos")]
    [InlineData("en", MessageType.Normal, ": hola", ": hola")]
    [InlineData("en", MessageType.Normal, "Kenji: hello friends", "Kenji: hello friends")]
    [InlineData("fr", MessageType.Normal, "Kenji: hola amigos", "Kenji: hola amigos")]
    [InlineData("off", MessageType.Normal, "Kenji: hola amigos", "Kenji: hola amigos")]
    public void ChatLineIsSplitProtectedAndComposed(string language, MessageType type, string text, string shown)
    {
        Assert.Equal(new[] { shown }, Show(language, (text, type)));
    }

    [Fact]
    public void LinesAreShownInTheOrderTheyArrived()
    {
        (string, MessageType)[] lines = Enumerable.Range(1, 40)
            .Select(i => (i % 2 == 0 ? $"Kenji: hola amigos {i}" : $"Kenji: hello {i}", MessageType.Normal)).ToArray();
        // Even-numbered lines are Spanish and come back translated, while odd-numbered lines are
        // English and stay as they are. The assertion checks that all 40 keep their arrival order.
        Assert.Equal(Enumerable.Range(1, 40).Select(i => i % 2 == 0 ? $"[T] Kenji: hello friends {i}" : $"Kenji: hello {i}"), Show("en", lines));
    }
}
