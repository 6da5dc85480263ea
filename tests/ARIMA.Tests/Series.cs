using System;
using MathNet.Numerics.Distributions;
using Xunit;

// The library keeps state in static fields (standard errors, ARIMA2MA), so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ARIMA.Tests
{
    /// <summary>Series simulated from a fixed seed.</summary>
    static class Series
    {
        /// <summary>x_t = mean + phi (x_{t-1} - mean) + e_t + theta e_{t-1}, after a burn-in of 100 points.</summary>
        public static double[] Arma(int seed, int n, double phi, double theta, double mean)
        {
            var random = new Random(seed);
            double[] y = new double[n];
            double x = 0, e_prev = 0;
            for (int t = -100; t < n; t++)
            {
                double e = Normal.Sample(random, 0, 1);
                x = phi * x + e + theta * e_prev;
                e_prev = e;
                if (t >= 0)
                {
                    y[t] = mean + x;
                }
            }
            return y;
        }

        public static double[] Cumulated(double[] x)
        {
            double[] y = new double[x.Length];
            double sum = 0;
            for (int t = 0; t < x.Length; t++)
            {
                sum += x[t];
                y[t] = sum;
            }
            return y;
        }
    }
}
