/*
 * Tests model fitting at a fixed order on simulated series whose true parameters are known. arima
 * is checked for recovered coefficients and for how its AIC, AICc, BIC, sigma and residual count
 * relate. arima_final is fed an undifferenced series and has to agree with arima on the series
 * differenced beforehand. current_best has to return that same AIC. A drift term has to absorb a
 * linear trend. dlib_estimation is called directly to check its coefficient range and its reported
 * objective. The seeded Series helpers make every run give the same data.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Xunit;

namespace ARIMA.Tests
{
    /// <summary>Fitting a model of a given order through the native optimiser.</summary>
    public class FitTests
    {
        /// <summary>
        /// xUnit builds a new FitTests for each test, so each test gets its own instance. The
        /// assembly attribute in Series.cs still makes all tests run one after another.
        /// </summary>
        private readonly ARIMA model = new ARIMA();

        [Fact]
        public void Arima_RecoversArma11AndComputesItsStatistics()
        {
            // This simulates seed 1, 300 points, phi 0.6, theta 0.3 and mean 10. The ranges below
            // allow about ±0.15 around phi and theta.
            double[] y = Series.Arma(1, 300, 0.6, 0.3, 10);
            model.arima(y, model.AutoCovariance(y, 20), 1, 0, 1, true, false, false,
                out double AIC, out double BIC, out double AICc, out double Sigma, out Vector<double> coef,
                out Vector<double> resid, out bool stationary, out double p_box, out double sigma,
                out double negative_loglike, out Vector<double> std_errors);

            // With the mean flag set, the layout is [phi, theta, mean].
            Assert.Equal(3, coef.Count);
            Assert.InRange(coef[0], 0.45, 0.75);
            Assert.InRange(coef[1], 0.15, 0.45);
            Assert.InRange(coef[2], 9.7, 10.5);
            Assert.True(stationary);
            Assert.Equal(y.Length, resid.Count);
            // The native sigma and the C# residuals come from the same residual recursion.
            Assert.Equal(Sigma, sigma * sigma, 6);
            Assert.InRange(sigma, 0.85, 1.15);
            // Here k = 4, counting phi, theta, mean and the noise variance, so AIC = 2·4 +
            // 2·negative log-likelihood.
            Assert.Equal(2 * 4 + 2 * negative_loglike, AIC, 8);
            // At n = 300 AICc adds 2·4·5/295 ≈ 0.14 to AIC. BIC instead uses a penalty of 4·ln 300
            // ≈ 22.8 in place of 8, so the three must come out in this order.
            Assert.True(AIC < AICc && AICc < BIC);
            Assert.InRange(p_box, 0.05, 1);
            Assert.All(std_errors, se => Assert.InRange(se, 1e-3, 0.5));
        }

        [Fact]
        public void ArimaFinal_DifferencesItselfAndCurrentBestReturnsTheAic()
        {
            double[] x = Series.Arma(2, 300, 0.5, 0.2, 1);
            // Cumulating an ARMA(1,1) with mean 1 gives a series that needs one difference. diff2
            // of that series returns 299 of the original points, the first one being lost.
            double[] y = Series.Cumulated(x);
            double[] dy = model.diff2(y, 1, 1);
            double[] acv = model.AutoCovariance(dy, 20);
            model.arima(dy, acv, 1, 1, 1, true, false, false, out double AIC, out _, out _, out _,
                out Vector<double> coef, out _, out _, out _, out _, out _, out _);
            // arima_final gets the raw y with d = 1 but the acv of dy. Its agreement with the fit
            // on dy shows that it differences y itself.
            model.arima_final(y, acv, 1, 1, 1, true, false, false, out double AIC_final, out _, out _, out _,
                out Vector<double> coef_final, out _, out _, out _, out _, out _);

            // d > 0 fits no mean.
            Assert.Equal(2, coef.Count);
            Assert.Equal(coef[0], coef_final[0], 4);
            Assert.Equal(coef[1], coef_final[1], 4);
            Assert.Equal(AIC, AIC_final, 4);
            // current_best refits dy and returns the AIC of that fit.
            Assert.Equal(AIC, model.current_best(dy, acv, 1, 1, 1, true, false, false, out _), 4);
        }

        [Fact]
        public void Arima_WithDriftFitsTheTrendAndReturnsPhiThetaMean()
        {
            double[] y = Series.Arma(3, 300, 0.5, 0.3, 10);
            for (int t = 0; t < y.Length; t++)
            {
                // The trend adds 0.02 per step, about 6 over 300 points. A plain mean therefore
                // lands near 10 + 0.02·149.5 ≈ 13, inside the 11.5–16 range checked below.
                y[t] += 0.02 * t;
            }
            model.arima(y, model.AutoCovariance(y, 20), 1, 0, 1, true, true, false, out double AIC_drift, out _, out _, out _,
                out Vector<double> coef, out _, out _, out _, out _, out _, out _);
            model.arima(y, model.AutoCovariance(y, 20), 1, 0, 1, true, false, false, out double AIC_plain, out _, out _, out _,
                out Vector<double> coef_plain, out _, out _, out _, out _, out _, out _);

            Assert.Equal(3, coef.Count);
            // The drift takes the trend, so the mean is the level at t = 0, not the average level.
            Assert.InRange(coef[2], 9.3, 10.7);
            Assert.InRange(coef_plain[2], 11.5, 16);
            // The drift fit has the lower AIC even though it carries an extra parameter.
            Assert.True(AIC_drift < AIC_plain);
        }

        [Fact]
        public void DlibEstimation_KeepsToTheInvertibleRegionAndReportsItsObjective()
        {
            // White noise with mean 0.3: an unconstrained conditional fit prefers |theta| > 1.
            double[] y = Series.Arma(17, 300, 0, 0, 0.3);
            // The zero vector gives starting values for the three coefficients, phi, theta and
            // mean.
            Vector<double> start = new DenseVector(3);
            Vector<double> coef = model.dlib_estimation(start, 1, 1, 0, true, false, false, new DenseVector(y),
                out double objective, out double sigma);

            Assert.True(Math.Abs(coef[0]) < 1 && Math.Abs(coef[1]) < 1);
            int n = y.Length;
            double s2 = sigma * sigma + 1e-9;
            // The objective has to equal the Gaussian negative log-likelihood n/2·ln 2π + n/2·ln
            // s2 + n·σ²/(2·s2). Here s2 = σ² + 1e-9, so the logarithm stays finite even at σ = 0,
            // and the last term is close to n/2.
            Assert.Equal(n / 2.0 * Math.Log(2 * Math.PI) + n / 2.0 * Math.Log(s2) + n * sigma * sigma / (2 * s2), objective, 6);
        }
    }
}
