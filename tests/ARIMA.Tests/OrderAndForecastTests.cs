/*
 * Tests order selection and forecasting. auto_arima has to difference a random walk once and leave
 * a stationary AR(1) undifferenced. It also has to finish on a noisy sine wave.
 * ARIMA_out_of_sample has to pull forecasts 30 steps ahead back to the mean. ARIMA_forecast_New is
 * compared with forecasts and 95% bounds computed by hand for an AR(1) and for a once-differenced
 * series with drift. Both forecast checks use the shared z95 multiplier.
 */
using System;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Xunit;

namespace ARIMA.Tests
{
    /// <summary>Choosing the order, forecasting held-out points, forecasting with bounds.</summary>
    public class OrderAndForecastTests
    {
        private readonly ARIMA model = new ARIMA();
        /// <summary>
        /// InvCDF at 0.025 gives about -1.96, so z95 ≈ 1.96, the two-sided 95% normal multiplier.
        /// </summary>
        private static readonly double z95 = -Normal.InvCDF(0, 1, 0.025);

        [Fact]
        public void AutoArima_DifferencesARandomWalkOnceAndNotAStationaryAr1()
        {
            // Arma with phi = theta = 0 is unit white noise, so cumulating it gives a random walk.
            model.auto_arima(Series.Cumulated(Series.Arma(1, 300, 0, 0, 0)), 5, 5, out _, out int d_walk, out _);
            model.auto_arima(Series.Arma(2, 300, 0.5, 0, 10), 5, 5, out int p, out int d, out int q);

            Assert.Equal(1, d_walk);
            Assert.Equal(0, d);
            // Any order other than pure noise passes here.
            Assert.True(p > 0 || q > 0);
        }

        [Fact]
        public void AutoArima_RunsThroughASeasonalSeriesWhoseFitsReachTheEdgeOfTheRegion()
        {
            // Some of the orders searched here exhaust the optimiser's evaluations on a flat ridge.
            double[] noise = Series.Arma(4, 400, 0, 0, 0);
            // This is a sine with period 12 and amplitude 5 on top of unit noise. The test asks
            // only that the search completes with d = 0 and some AR order.
            double[] y = noise.Select((e, t) => 5 * Math.Sin(t * 2 * Math.PI / 12) + e).ToArray();
            model.auto_arima(y, 5, 5, out int p, out int d, out int q);

            Assert.Equal(0, d);
            Assert.True(p > 0);
        }

        [Fact]
        public void OutOfSample_ForecastsEachHeldOutPointTowardsTheMean()
        {
            double[] y = Series.Arma(2, 300, 0.5, 0, 10);
            // The first 270 of the 300 points train the model and the last 30 are forecast. After
            // 30 steps 0.5^30 ≈ 1e-9, so the forecast should sit at the mean, 10.
            Vector<double> forecast = model.ARIMA_out_of_sample(y, 270);

            Assert.Equal(30, forecast.Count);
            Assert.InRange(forecast[29], 9.7, 10.3);
        }

        [Fact]
        public void ForecastNew_Ar1MatchesTheForecastsAndBoundsWorkedByHand()
        {
            double sigma = 2;
            // This is an AR(1) with phi 0.5 and mean 10 whose last value is 12. The residuals are
            // zeros and the horizon is 3.
            Vector<double> forecast = model.ARIMA_forecast_New(new double[] { 9, 11, 12 }, 1, 0, 0,
                new DenseVector(new double[] { 0.5, 10 }), true, new DenseVector(3), 3, sigma * sigma, 0.95,
                out Vector<double> lower, out Vector<double> upper);

            // Each step halves the distance from the mean: 10 + 0.5·2 = 11, then 10.5, then 10.25.
            double[] expected = { 11, 10.5, 10.25 };
            // The psi weights are 1, 0.5 and 0.25, so the summed squares are 1, 1.25 and 1.3125.
            // At h = 1 the bounds are 11 ± 1.96·2·1 ≈ 11 ± 3.92.
            double[] psi_squares = { 1, 1.25, 1.3125 };
            for (int h = 0; h < 3; h++)
            {
                Assert.Equal(expected[h], forecast[h], 10);
                Assert.Equal(expected[h] + z95 * sigma * Math.Sqrt(psi_squares[h]), upper[h], 6);
                Assert.Equal(expected[h] - z95 * sigma * Math.Sqrt(psi_squares[h]), lower[h], 6);
            }
        }

        [Fact]
        public void ForecastNew_DifferencedOnceIntegratesBackAndWidensAsSqrtH()
        {
            double sigma = 1.5;
            // This is ARIMA(0,1,0) with a drift of 2. From the last value 6 it forecasts 8 and
            // then 10. Every psi weight is 1, so the half-width is z95·1.5·√h.
            Vector<double> forecast = model.ARIMA_forecast_New(new double[] { 1, 3, 6 }, 0, 1, 0,
                new DenseVector(new double[] { 2 }), true, new DenseVector(2), 2, sigma * sigma, 0.95,
                out Vector<double> lower, out Vector<double> upper);

            Assert.Equal(8, forecast[0], 10);
            Assert.Equal(10, forecast[1], 10);
            for (int h = 0; h < 2; h++)
            {
                Assert.Equal(z95 * sigma * Math.Sqrt(h + 1), upper[h] - forecast[h], 3);
                Assert.Equal(z95 * sigma * Math.Sqrt(h + 1), forecast[h] - lower[h], 3);
            }
        }
    }
}
