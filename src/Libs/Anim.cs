/*
 * Animation helpers: AF eases a float toward a target a step at a time, and AnimUtil blends colours.
 */
using System;
using System.Drawing;

namespace NorviZa.Libs
{
    /// <summary>An animated float: V moves toward the value given to To on each Step.</summary>
    public class AF
    {
        public float V;
        /// <summary>How fast V closes on the target: the share of the gap covered per second.</summary>
        public float speed = 12f;
        float target;

        public AF(float v) { V = v; target = v; }

        public void To(float t) { target = t; }

        /// <summary>Puts V at t at once, with nothing left to animate.</summary>
        public void Snap(float t) { V = t; target = t; }

        /// <summary>
        /// Moves V toward the target and returns true while it still moves; it lands exactly on the
        /// target once the gap is negligible.
        /// </summary>
        public bool Step(float dt)
        {
            float gap = target - V;
            if (Math.Abs(gap) <= Math.Max(0.002f, Math.Abs(target) * 0.002f))
            {
                bool moved = V != target;
                V = target;
                return moved;
            }
            V += gap * Math.Min(1f, dt * speed);
            return true;
        }
    }

    public static class AnimUtil
    {
        /// <summary>Blends a toward b by t, clamped to 0..1, channel by channel with alpha.</summary>
        public static Color Mix(Color a, Color b, float t)
        {
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return Color.FromArgb(
                (int)Math.Round(a.A + (b.A - a.A) * t), (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
        }
    }
}
