/*
 * Builds a normalized one-dimensional Gaussian kernel as parallel Offset and Weight arrays,
 * reusing the arrays when the tap count stays the same. Each rebuild increments Version, so a
 * caller can compare it to notice new weights.
 */
using UnityEngine;

namespace SolvoTia
{
    /// <summary>
    /// Gauss weights for a blur, cached so they are only rebuilt when sigma or the
    /// sample cap actually change.
    /// </summary>
    internal sealed class BlurKernel
    {
        internal float[] Offset = new float[1];
        internal float[] Weight = new float[] { 1f };
        internal int Count = 1;
        internal int Version;

        private float sigma = -1f;
        private int cap = -1;

        internal void Configure(float newSigma, int newCap)
        {
            // Sigma has a floor of 0.3 and the cap a floor of 3. An even cap is raised to odd so
            // the kernel keeps a center tap.
            newSigma = Mathf.Max(newSigma, 0.3f);
            newCap = Mathf.Max(3, newCap);
            if ((newCap & 1) == 0)
                newCap++;

            if (Mathf.Abs(newSigma - sigma) < 0.005f && newCap == cap)
                return;

            sigma = newSigma;
            cap = newCap;

            float span = 3f * sigma;
            int halfWidth = Mathf.CeilToInt(span);
            float stride = 1f;
            // When the taps would exceed the cap, they are spread apart instead of dropped. For
            // example, sigma 4 gives a span of 12 and would need 25 taps; with a cap of 9,
            // halfWidth becomes 4 and stride becomes 3, so the 9 taps still cover -12 to +12.
            if (2 * halfWidth + 1 > cap)
            {
                halfWidth = (cap - 1) / 2;
                stride = span / halfWidth;
            }
            int count = 2 * halfWidth + 1;

            if (Offset.Length != count)
            {
                Offset = new float[count];
                Weight = new float[count];
            }

            float sum = 0f;
            for (int t = 0; t < count; t++)
            {
                float o = (t - halfWidth) * stride;
                Offset[t] = o;
                Weight[t] = Mathf.Exp(-(o * o) / (2f * sigma * sigma));
                sum += Weight[t];
            }
            for (int t = 0; t < count; t++)
                Weight[t] /= sum;

            Count = count;
            Version++;
        }
    }
}
