/*
 * Builds a radial sample pattern: a centre tap plus concentric rings of taps, with each offset's
 * ring index in RingOf and one weight per ring in RingWeight. Configure rebuilds only when an
 * input moves beyond a small tolerance, then increments Version, which HighlightSlot compares with
 * its StrokeVersion to know when to reapply.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SolvoTia
{
    internal sealed class TapPattern
    {
        internal readonly List<Vector2> Offsets = new List<Vector2>();
        internal readonly List<int> RingOf = new List<int>();
        internal float[] RingWeight = { 1f };
        internal int RingCount = 1;
        /// <summary>Bumps whenever offsets or weights change, so materials refresh
        /// only on an actual change.</summary>
        internal int Version;

        /// <summary>
        /// Because radius and cap start at -1, the first Configure with a non-negative radius and
        /// cap always rebuilds.
        /// </summary>
        float radius = -1f;
        int cap = -1;
        bool gaussian;
        float gain = -1f;

        /// <summary>Builds the tap pattern. The radius is in pixels at the caller's
        /// resolution; <paramref name="newCap"/> bounds the tap count.</summary>
        internal void Configure(float newRadius, int newCap, bool newGaussian, float newGain)
        {
            if (Mathf.Abs(newRadius - radius) < 0.01f && newCap == cap
                && newGaussian == gaussian && Mathf.Abs(newGain - gain) < 0.001f) return;
            radius = newRadius;
            cap = newCap;
            gaussian = newGaussian;
            gain = newGain;
            Build();
            Version++;
        }

        static int TapsOnRing(float ringRadius, float spacing)
        {
            // At least 6 taps per ring; beyond that, about one tap per spacing of circumference.
            return Mathf.Max(6, Mathf.CeilToInt(2f * Mathf.PI * ringRadius / spacing));
        }

        void Build()
        {
            Offsets.Clear();
            RingOf.Clear();

            Offsets.Add(Vector2.zero);
            RingOf.Add(0);

            int rings = 0;
            float spacing = 1.1f;
            // At radius 0.05 or less only the centre tap remains and RingCount is 1.
            if (radius > 0.05f)
            {
                // Widen the ring spacing until the tap budget fits.
                rings = 1;
                // Each pass counts the taps for ceil(radius/spacing) evenly spaced rings. For
                // example, radius 2 with spacing 1.1 gives 2 rings of 6 and 12 taps, 19 with the
                // centre. After 14 widenings the last spacing is kept even if the count still
                // exceeds cap.
                for (int guard = 0; guard < 14; guard++)
                {
                    rings = Mathf.Max(1, Mathf.CeilToInt(radius / spacing));
                    long planned = 1;
                    for (int k = 1; k <= rings; k++)
                        planned += TapsOnRing(radius * k / rings, spacing);
                    if (planned <= cap) break;
                    spacing *= 1.2f;
                }
            }

            float[] ringRadius = new float[rings + 1];
            for (int k = 1; k <= rings; k++)
            {
                float rr = radius * k / rings;
                ringRadius[k] = rr;
                int taps = TapsOnRing(rr, spacing);
                float step = 2f * Mathf.PI / taps;
                // Odd rings are turned by half a step, so their taps fall between those of
                // neighbouring rings.
                float rot = (k & 1) * 0.5f * step;
                for (int i = 0; i < taps; i++)
                {
                    float a = rot + i * step;
                    Offsets.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr);
                    RingOf.Add(k);
                }
            }

            RingCount = rings + 1;
            RingWeight = new float[RingCount];
            if (!gaussian)
            {
                for (int k = 0; k < RingCount; k++) RingWeight[k] = 1f;
                return;
            }

            // Gaussian per ring, normalised over all taps and scaled by the gain.
            float sigma = Mathf.Max(radius, 0.01f) / 2.2f;
            float[] ringMass = new float[RingCount];
            for (int k = 0; k < RingCount; k++)
                ringMass[k] = Mathf.Exp(-(ringRadius[k] * ringRadius[k]) / (2f * sigma * sigma));
            // The total counts every tap, so a ring's mass weighs in once per tap on it; the
            // centre's mass is exp(0) = 1.
            float total = 0f;
            for (int i = 0; i < RingOf.Count; i++) total += ringMass[RingOf[i]];
            // Each tap then gets mass/total times gain, capped at 0.98, so with gain 1 all taps
            // sum to at most 1.
            for (int k = 0; k < RingCount; k++)
                RingWeight[k] = Mathf.Clamp(ringMass[k] / total * gain, 0f, 0.98f);
        }
    }
}
