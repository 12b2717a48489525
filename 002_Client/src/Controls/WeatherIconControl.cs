/*
 * Shows one of eight embedded weather icons, chosen by WeatherIndex and scaled into the control's
 * display area. The icons are decoded on the first draw into shared 48x48 textures that every
 * instance reuses. Later draws only index into that array.
 */
using System.Drawing;
using Shared.Rendering;

namespace Client.Controls
{
    public sealed class WeatherIconControl : DXControl
    {
        private int _WeatherIndex;

        private static readonly string[] ResourceNames =
        {
            "Client.Assets.Weather.clear.png",
            "Client.Assets.Weather.rain.png",
            "Client.Assets.Weather.storm.png",
            "Client.Assets.Weather.snow.png",
            "Client.Assets.Weather.fog.png",
            "Client.Assets.Weather.blood.png",
            "Client.Assets.Weather.meteor.png",
            "Client.Assets.Weather.sand.png"
        };

        /// <summary>
        /// Indexed like ResourceNames; a slot whose resource is missing stays unset.
        /// </summary>
        private static readonly RenderTexture[] Textures = new RenderTexture[ResourceNames.Length];
        private static readonly object TextureLock = new object();
        private static bool TexturesLoaded;
        private const int IconSize = 48;

        public int WeatherIndex
        {
            get { return _WeatherIndex; }
            set
            {
                // Out-of-range values clamp, so 12 becomes 7 and -1 becomes 0; an unchanged value
                // skips the cache invalidation.
                var clamped = System.Math.Clamp(value, 0, ResourceNames.Length - 1);
                if (_WeatherIndex == clamped) return;
                _WeatherIndex = clamped;
                InvalidateParentChildCache();
            }
        }

        public WeatherIconControl()
        {
            Size = new System.Drawing.Size(26, 26);
            BackColour = Color.Empty;
            PassThrough = false;
        }

        private static void EnsureTextures()
        {
            // Double-checked: the unlocked test is the fast path, and the locked one stops two
            // threads from both loading.
            if (TexturesLoaded) return;
            lock (TextureLock)
            {
                if (TexturesLoaded) return;
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                for (int i = 0; i < ResourceNames.Length; i++)
                {
                    using (var stream = assembly.GetManifestResourceStream(ResourceNames[i]))
                    {
                        // A missing resource is skipped, and the IsValid check in DrawControl then
                        // skips its slot.
                        if (stream == null) continue;
                        using (var png = System.Drawing.Image.FromStream(stream))
                        {
                            var texture = RenderingPipelineManager.CreateTexture(
                                new System.Drawing.Size(IconSize, IconSize),
                                RenderTextureFormat.A8R8G8B8,
                                RenderTextureUsage.None,
                                RenderTexturePool.Managed);
                            using (var surface = RenderingPipelineManager.LockTexture(texture, TextureLockMode.WriteOnly))
                            using (var bmp = new System.Drawing.Bitmap(IconSize, IconSize, surface.Pitch, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, surface.DataPointer))
                            using (var g = System.Drawing.Graphics.FromImage(bmp))
                            {
                                RenderingPipelineManager.ConfigureGraphics(g);
                                g.Clear(System.Drawing.Color.Transparent);
                                // Scales each PNG to 48x48 whatever its source size.
                                g.DrawImage(png, new System.Drawing.Rectangle(0, 0, IconSize, IconSize));
                            }
                            Textures[i] = texture;
                        }
                    }
                }
                // Set after the loop even if some resources were missing, so loading is not
                // retried.
                TexturesLoaded = true;
            }
        }

        protected override void DrawControl()
        {
            base.DrawControl();
            EnsureTextures();
            var tex = Textures[_WeatherIndex];
            if (!tex.IsValid) return;
            // The whole 48x48 icon is scaled into DisplayArea, which is 26x26 unless the control
            // is resized.
            RenderingPipelineManager.DrawTexture(tex,
                new System.Drawing.Rectangle(0, 0, IconSize, IconSize),
                DisplayArea, Color.White);
        }
    }
}
