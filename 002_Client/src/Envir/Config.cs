/*
 * Holds the client's settings as static properties whose initialisers are the defaults, each
 * tagged with the section it belongs to. Network holds the server address, Graphics the size,
 * font, language and effects, and Game the HUD and chat translation. Weather holds wind and
 * tornado tuning, and AutoHunt the automatic hunting, selling, pickup, potions and skills. Other
 * code reads the values directly; for example, CEnvir.FontSize adds FontSizeMod to every point
 * size. Most properties have public setters, so any code can change a value while the client runs.
 */
using Library;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Client.Envir
{
    /// <summary>The client's settings, kept in Settings.ini beside the program (Library's ConfigReader).</summary>
    [ConfigPath("Settings.ini")]
    public static class Config
    {
        /// <summary>
        /// Together with Port, this is the server address; the defaults name the local machine on
        /// port 7000.
        /// </summary>
        [ConfigSection("Network")]
        public static string IPAddress { get; set; } = "127.0.0.1";
        [ConfigSection("Network")]
        public static int Port { get; set; } = 7000;

        /// <summary>
        /// The size the game is laid out at. CEnvir notes that the window can differ from it, which
        /// is why NPC sprites are drawn scaled.
        /// </summary>
        [ConfigSection("Graphics")]
        public static Size GameSize { get; set; } = new Size(1280, 960);
        [ConfigSection("Graphics")]
        public static string FontName { get; set; } = "Tahoma";
        /// <summary>
        /// Added to each point size before the DPI scaling in CEnvir.FontSize. With 2 here and a
        /// 120 DPI screen, a 9-point font becomes (9 + 2) * 96 / 120 = 8.8; the default 0 leaves
        /// sizes as given.
        /// </summary>
        [ConfigSection("Graphics")]
        public static int FontSizeMod { get; set; }
        [ConfigSection("Graphics")]
        public static string Language { get; set; } = "English";
        [ConfigSection("Graphics")]
        public static bool DrawEffects { get; set; } = true;
        [ConfigSection("Graphics")]
        public static bool DrawParticles { get; set; } = true;
        /// <summary>
        /// Thirty minutes by default, stored as a TimeSpan rather than a plain number.
        /// </summary>
        [ConfigSection("Graphics")]
        public static TimeSpan CacheDuration { get; set; } = TimeSpan.FromMinutes(30);

        [ConfigSection("Game")]
        public static bool ShowDiscordActivity { get; set; } = true;
        [ConfigSection("Game")]
        public static string ChatTranslationLanguage { get; set; } = string.Empty;
        [ConfigSection("Game")]
        public static bool UseModernPlayerHud { get; set; } = true;
        /// <summary>
        /// The HUD position defaults to the top-left corner (0,0), and because PlayerHudLocked
        /// defaults to false, it starts unlocked.
        /// </summary>
        [ConfigSection("Game")]
        public static Point PlayerHudLocation { get; set; } = new Point(0, 0);
        [ConfigSection("Game")]
        public static bool PlayerHudLocked { get; set; }
        [ConfigSection("Game")]
        public static int PlayerHudScalePercent { get; set; } = 100;

        /// <summary>
        /// Intensity levels here are whole numbers: 2 for weather overall and 1 for rain and dust.
        /// Fog below is a float starting at 1.
        /// </summary>
        [ConfigSection("Weather")]
        public static int WeatherIntensity { get; set; } = 2;
        [ConfigSection("Weather")]
        public static bool WeatherLowPerformance { get; set; }
        [ConfigSection("Weather")]
        public static int RainIntensity { get; set; } = 1;
        [ConfigSection("Weather")]
        public static int DustIntensity { get; set; } = 1;
        [ConfigSection("Weather")]
        public static float FogIntensity { get; set; } = 1F;
        /// <summary>
        /// The default 110 turns the wind 20 degrees away from straight down.
        /// </summary>
        [ConfigSection("Weather")]
        /// <summary>Screen heading in degrees (90 = down). Cyclone rain spawns past the edge the wind comes from, so a mostly downward heading lets it cover the view.</summary>
        public static float WindDirection { get; set; } = 110F;
        [ConfigSection("Weather")]
        public static float WindStrength { get; set; } = 6F;
        [ConfigSection("Weather")]
        public static float WindVariation { get; set; } = 3F;
        [ConfigSection("Weather")]
        public static float GustFrequency { get; set; } = 8F;
        [ConfigSection("Weather")]
        public static float GustStrength { get; set; } = 6F;
        [ConfigSection("Weather")]
        public static bool TornadoEnabled { get; set; } = true;
        [ConfigSection("Weather")]
        public static int MaxTornadoes { get; set; } = 2;
        [ConfigSection("Weather")]
        public static int TornadoParticleCount { get; set; } = 220;
        /// <summary>
        /// Cooldown, spawn chance and duration default to 90, 20 and 45. All are floats, so
        /// fractional values can be stored.
        /// </summary>
        [ConfigSection("Weather")]
        public static float TornadoCooldown { get; set; } = 90F;
        [ConfigSection("Weather")]
        public static float TornadoSpawnChance { get; set; } = 20F;
        [ConfigSection("Weather")]
        public static float TornadoDuration { get; set; } = 45F;
        [ConfigSection("Weather")]
        public static float TornadoSpeed { get; set; } = 1F;
        [ConfigSection("Weather")]
        public static float TornadoSize { get; set; } = 1F;
        [ConfigSection("Weather")]
        public static float TornadoRadius { get; set; } = 110F;
        [ConfigSection("Weather")]
        public static float TornadoHeight { get; set; } = 320F;
        [ConfigSection("Weather")]
        public static float TornadoForce { get; set; } = 1F;
        [ConfigSection("Weather")]
        public static float TornadoRotationSpeed { get; set; } = 1F;

        [ConfigSection("AutoHunt")]
        public static bool AutoHuntEnabled { get; set; }
        /// <summary>
        /// The map index and both cell coordinates start at -1 rather than 0, so an unset hunt spot
        /// stays distinct from map 0 or cell (0,0).
        /// </summary>
        [ConfigSection("AutoHunt")]
        public static int AutoHuntMapIndex { get; set; } = -1;
        [ConfigSection("AutoHunt")]
        public static int AutoHuntLocationX { get; set; } = -1;
        [ConfigSection("AutoHunt")]
        public static int AutoHuntLocationY { get; set; } = -1;
        [ConfigSection("AutoHunt")]
        public static bool AutoHuntSkipPassiveMonsters { get; set; } = true;
        [ConfigSection("AutoHunt")]
        public static int AutoTimeItemShape { get; set; } = 90;
        [ConfigSection("AutoHunt")]
        public static bool AutoReviveEnabled { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoSkillEnabled { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoUseBooksEnabled { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoSellInCityEnabled { get; set; }
        /// <summary>
        /// Of the three rarity switches, only Common starts on; Superior and Elite default to off.
        /// </summary>
        [ConfigSection("AutoHunt")]
        public static bool AutoSellRarityCommon { get; set; } = true;
        [ConfigSection("AutoHunt")]
        public static bool AutoSellRaritySuperior { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoSellRarityElite { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoBuyPotionsInCityEnabled { get; set; }
        /// <summary>
        /// Defaults to 20, as does the mana potion count after it.
        /// </summary>
        [ConfigSection("AutoHunt")]
        public static int AutoBuyHealthPotionCount { get; set; } = 20;
        [ConfigSection("AutoHunt")]
        public static int AutoBuyManaPotionCount { get; set; } = 20;
        [ConfigSection("AutoHunt")]
        public static bool AutoMoveToStorageInCityEnabled { get; set; }
        /// <summary>
        /// Unlike most auto-hunt switches, pickup starts on; AutoReplaceEnabled after it starts
        /// off.
        /// </summary>
        [ConfigSection("AutoHunt")]
        public static bool AutoPickupEnabled { get; set; } = true;
        [ConfigSection("AutoHunt")]
        public static bool AutoReplaceEnabled { get; set; }
        [ConfigSection("AutoHunt")]
        public static int PickupRange { get; set; } = 8;
        [ConfigSection("AutoHunt")]
        public static Rarity MinPickupRarity { get; set; } = Rarity.Common;
        /// <summary>Item types picked up; empty = all. Nothing sets it, so it is not a saved entry.</summary>
        public static HashSet<ItemType> PickupFilterTypes { get; } = new HashSet<ItemType>();
        [ConfigSection("AutoHunt")]
        public static bool AutoHPPotionEnabled { get; set; }
        /// <summary>
        /// Defaults to 50, while AutoMPPercent below defaults to 30; each pairs with the enable
        /// flag just before it.
        /// </summary>
        [ConfigSection("AutoHunt")]
        public static int AutoHPPercent { get; set; } = 50;
        [ConfigSection("AutoHunt")]
        public static bool AutoMPPotionEnabled { get; set; }
        [ConfigSection("AutoHunt")]
        public static int AutoMPPercent { get; set; } = 30;
        /// <summary>
        /// From here to AutoRagingWind, each spell has its own independent switch, and all default
        /// to off.
        /// </summary>
        [ConfigSection("AutoHunt")]
        public static bool AutoMagicShield { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoRenounce { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoElementalSuperiority { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoMagicResistance { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoResilience { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoPoison { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoFlamingSword { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoDragonRise { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoBladeStorm { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoDefiance { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoEndurance { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoSeismicSlam { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoEvasion { get; set; }
        [ConfigSection("AutoHunt")]
        public static bool AutoRagingWind { get; set; }
    }
}
