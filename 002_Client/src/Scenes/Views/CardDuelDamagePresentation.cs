/*
 * Animates a drop in life points. Start records the clamped before and after values and the start
 * time. Value eases the shown number down over 450 ms, Rise lifts it up to 22 px over 700 ms, and
 * Opacity fades it out between 150 and 700 ms. A gain in life gives Damage 0, which shows no
 * effect.
 */
using System;

namespace Client.Scenes.Views
{
    internal sealed class CardDuelDamagePresentation
    {
        public const int CountdownMilliseconds = 450;
        public const int DurationMilliseconds = 700;
        public const int RisePixels = 22;

        public int Before { get; private set; }
        public int After { get; private set; }
        public int Damage => Math.Max(0, Before - After);
        public long Started { get; private set; }

        public void Seed(int lifePoints)
        {
            Before = After = Math.Max(0, lifePoints);
            Started = 0;
        }

        public void Start(int before, int after, long now)
        {
            Before = Math.Max(0, before);
            After = Math.Max(0, after);
            Started = now;
        }

        public bool Active(long now) => Damage != 0 && now - Started < DurationMilliseconds;

        public int Value(long now)
        {
            if (Damage == 0) return After;
            double progress = Math.Clamp((now - Started) / (double)CountdownMilliseconds, 0, 1);
            // This is an ease-out curve. At progress 0.5 the factor is 1 - 0.25 = 0.75, so a drop
            // from 1000 to 400 shows 550.
            return Before - (int)Math.Round(Damage * (1 - ((1 - progress) * (1 - progress))));
        }

        public int Rise(long now) => (int)Math.Round(RisePixels * Math.Clamp((now - Started) / (double)DurationMilliseconds, 0, 1));

        public float Opacity(long now) => Damage == 0 ? 0 : (float)(1 - Math.Clamp((now - Started - 150) / 550d, 0, 1));
    }
}
