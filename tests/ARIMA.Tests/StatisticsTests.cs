/*
 * Tests the statistics behind fitting and order choice by rebuilding each expected value by hand.
 * The KPSS p-value is checked against a linear interpolation of critical-value tables. ndiffs, the
 * Box-Pierce and Ljung-Box tests and ChiPvalue each get a check. The autocovariance, ACF and PACF
 * are compared with exact sums and with AR(1) theory, and ACF2 with its plot limits. The three
 * starting-value methods are checked for their layouts. The invertibility flag is checked on an
 * MA(2). OLS, the information criteria and the standard errors are checked against their formulas,
 * and the small series helpers against results worked by hand.
 */
using System;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Xunit;

namespace ARIMA.Tests
{
    /// <summary>The statistics that the fits and the order choice rest on.</summary>
    public class StatisticsTests
    {
        private readonly ARIMA model = new ARIMA();

        [Theory]
        [InlineData("kpss_level", new[] { 0.347, 0.463, 0.574, 0.739 })]
        [InlineData("trend", new[] { 0.119, 0.146, 0.176, 0.216 })]
        public void KpssTest_ReadsThePValueOffTheTableFallingAsTheStatisticGrows(string type, double[] critical)
        {
            // The critical values belong to the 10%, 5%, 2.5% and 1% levels. The linear spline
            // maps a statistic lying between them to a p-value.
            IInterpolation table = LinearSpline.InterpolateSorted(critical, new[] { 0.1, 0.05, 0.025, 0.01 });
            double[] noise = Series.Arma(5, 200, 0, 0, 0);
            double[] walk = Series.Cumulated(Series.Arma(6, 200, 0, 0, 0));
            // With T = 200 the lag count is floor(3·14.14/13) = floor(3.26) = 3.
            int T = noise.Length, lags = (int)Math.Floor(3 * Math.Sqrt(T) / 13), inside = 0;
            double last_stat = 0, last_p = 0.1;
            // This design matrix has an intercept column and a time column 1..T, and is used to
            // remove a linear trend in the "trend" case.
            Matrix<double> trend = DenseMatrix.Build.Dense(T, 2, (t, c) => c == 0 ? 1 : t + 1);
            // About 150 steps mix in a growing share of random walk, so the statistic rises across
            // the table.
            for (double c = 0; c < 0.3; c += 0.002)
            {
                Vector<double> y = new DenseVector(noise.Select((e, t) => e + c * walk[t]).ToArray());
                Vector<double> res = y - y.Average();
                if (type == "trend")
                {
                    model.OLS(y, trend, false, out _, out _, out res);
                }
                Vector<double> cs = model.cumsum_Vec(res);
                // The statistic is the sum of squared partial sums of the residuals divided by T²
                // times the long-run variance from KPSS_testReg.
                double stat = cs * cs / (model.KPSS_testReg(res, T, lags) * T * T);
                double p = model.KPSS_Test(y, 0.05, type, out _);

                // Statistics outside the table are clamped to p = 0.1 below it and 0.01 above it.
                double expected = stat < critical[0] ? 0.1 : stat > critical[3] ? 0.01 : table.Interpolate(stat);
                Assert.Equal(expected, p, 10);
                // The p-value must not rise while the statistic rises.
                if (stat > last_stat)
                {
                    Assert.True(p <= last_p);
                }
                inside += stat > critical[0] && stat < critical[3] ? 1 : 0;
                last_stat = stat;
                last_p = p;
            }
            // At least 10 statistics must fall strictly inside the table, so the interpolation
            // itself is exercised.
            Assert.True(inside >= 10);
        }

        [Fact]
        public void Ndiffs_CountsTheDifferencesASeriesNeeds()
        {
            Vector<double> walk = new DenseVector(Series.Cumulated(Series.Arma(1, 300, 0, 0, 0)));
            Vector<double> noise = new DenseVector(Series.Arma(1, 300, 0, 0, 3));

            // A random walk needs one difference, while white noise around 3 needs none.
            Assert.Equal(1, model.ndiffs(walk, 3, 0.05, "kpss_level", out _));
            Assert.Equal(0, model.ndiffs(noise, 3, 0.05, "kpss_level", out _));
        }

        [Fact]
        public void BoxTests_PassWhiteNoiseAndRejectAnAutocorrelatedSeries()
        {
            double[] noise = Series.Arma(7, 300, 0, 0, 0);
            double[] persistent = Series.Arma(7, 300, 0.9, 0, 0);

            // Both tests use 20 lags, and phi 0.9 drives the p-value below 1e-6.
            Assert.InRange(model.BoxTest(noise, 20, "Box_Pierce"), 0.05, 1);
            Assert.InRange(model.BoxTest(noise, 20, "Box_Ljung"), 0.05, 1);
            Assert.InRange(model.BoxTest(persistent, 20, "Box_Pierce"), 0, 1e-6);
            Assert.InRange(model.BoxTest(persistent, 20, "Box_Ljung"), 0, 1e-6);
            // Ljung-Box weights every lag by (n+2)/(n-k) > 1, so its p-value is the smaller.
            Assert.True(model.BoxTest(noise, 20, "Box_Ljung") < model.BoxTest(noise, 20, "Box_Pierce"));
            // ChiPvalue returns the upper tail, so at the 95% quantile of χ²(3) it gives 0.05.
            Assert.Equal(0.05, model.ChiPvalue(ChiSquared.InvCDF(3, 0.95), 3), 10);
        }

        [Fact]
        public void CorrelationFunctions_OfAnAr1AndTheirPlotLimits()
        {
            // The mean is 2.5 and the deviations are ±1.5 and ±0.5. The squares sum to 5 and the
            // lag-1 products to 1.25, and both are divided by n - 1 = 3.
            double[] acv = model.AutoCovariance(new double[] { 1, 2, 3, 4 }, 1);
            Assert.Equal(5.0 / 3, acv[0], 10);
            Assert.Equal(1.25 / 3, acv[1], 10);

            double[] y = Series.Arma(8, 2000, 0.7, 0, 5);
            double[] acf = model.ACF(y, 10);
            double[] pacf = model.PACF(y, 10);
            // acf[0] is lag 0 and always 1. pacf[0], by contrast, is lag 1, which is why it is
            // compared with phi.
            Assert.Equal(1, acf[0], 10);
            for (int k = 1; k <= 3; k++)
            {
                // For an AR(1) the lag-k autocorrelation is 0.7^k: 0.7, 0.49, 0.343, checked to
                // one decimal.
                Assert.Equal(Math.Pow(0.7, k), acf[k], 1);
            }
            Assert.Equal(0.7, pacf[0], 1);
            Assert.All(pacf.Skip(1), v => Assert.InRange(v, -0.1, 0.1));

            model.ACF2(y, 10, out double maxu, out double minu);
            double[] acf_lags = acf.Skip(1).ToArray();
            Assert.Equal(Math.Max(acf_lags.Max(), pacf.Max()) + 0.2, maxu, 10);
            // The lower limit also includes the band -2/√2000 ≈ -0.045.
            Assert.Equal(Math.Min(Math.Min(acf_lags.Min(), pacf.Min()), -2 / Math.Sqrt(y.Length)) - 0.01, minu, 10);
        }

        [Fact]
        public void StartingValues_LayOutPhiThetaMeanFromTheInput()
        {
            double[] y = Series.Arma(9, 2000, 0.6, 0.3, 10);
            Vector<double> acv = new DenseVector(model.AutoCovariance(y, 20));
            // With the mean flag the estimates are laid out as [phi, theta, mean]. Without it
            // there are two entries.
            Vector<double> moments = model.estimate_arma_coef(new DenseVector(y), acv, 1, 1, true);
            Assert.Equal(3, moments.Count);
            Assert.Equal(0.6, moments[0], 1);
            Assert.Equal(0.3, moments[1], 1);
            Assert.Equal(10, moments[2], 0);
            Assert.Equal(2, model.estimate_arma_coef(new DenseVector(y), acv, 1, 1, false).Count);

            Vector<double> hannan_rissanen = model.hannan_rissen_estimation(new DenseVector(y), 1, 1, true);
            Assert.Equal(0.6, hannan_rissanen[0], 1);
            Assert.Equal(0.3, hannan_rissanen[1], 1);
            Assert.Equal(10, hannan_rissanen[2], 0);

            // The AR start moves OLS's constant to the end: [phi, mean * (1 - phi)].
            Vector<double> ar_start = model.alternative_coefficient_initialisation(Series.Arma(9, 2000, 0.6, 0, 10), 1, 0, 0, true);
            // The constant is 10·(1 - 0.6) = 4, hence the range 3.5 to 4.5.
            Assert.Equal(0.6, ar_start[0], 1);
            Assert.InRange(ar_start[1], 3.5, 4.5);
        }

        [Fact]
        public void ArimaFlag_CallsAnInvertibleMa2Invertible()
        {
            // theta = (1.2, 0.5): the roots of 1 + 1.2 z + 0.5 z^2 have modulus sqrt(2).
            var random = new Random(10);
            double[] y = new double[1000];
            double e1 = 0, e2 = 0;
            for (int t = 0; t < y.Length; t++)
            {
                double e = Normal.Sample(random, 0, 1);
                y[t] = 5 + e + 1.2 * e1 + 0.5 * e2;
                e2 = e1;
                e1 = e;
            }
            // The bool in the place named stationary in FitTests is read here as invertible for a
            // pure MA fit.
            model.arima(y, model.AutoCovariance(y, 20), 0, 0, 2, true, false, false, out _, out _, out _, out _,
                out Vector<double> coef, out _, out bool invertible, out _, out _, out _, out _);

            Assert.Equal(1.2, coef[0], 1);
            Assert.Equal(0.5, coef[1], 1);
            Assert.True(invertible);
        }

        [Fact]
        public void RegressionCriteriaAndStandardErrors_FollowTheirFormulas()
        {
            Matrix<double> X = DenseMatrix.OfArray(new double[,] { { 1, 0, 1 }, { 1, 1, 4 }, { 1, 2, 2 }, { 1, 3, 7 }, { 1, 5, 3 } });
            // Y is built exactly from coefficients 2, 3 and -1, so OLS must return them with zero
            // residuals.
            Vector<double> Y = X * new DenseVector(new double[] { 2, 3, -1 });
            model.OLS(Y, X, false, out Vector<double> coef, out _, out Vector<double> residuals);
            Assert.Equal(2, coef[0], 8);
            Assert.Equal(3, coef[1], 8);
            Assert.Equal(-1, coef[2], 8);
            Assert.All(residuals, r => Assert.Equal(0, r, 8));
            // A 4-row Y against the 5-row X throws ApplicationException.
            Assert.Throws<ApplicationException>(() => model.OLS(Y.SubVector(0, 4), X, false, out _, out _, out _));

            Vector<double> resid = new DenseVector(new double[] { 1, -1, 2, -2 });
            // With n = 100, k = 4 and log-likelihood -150: AIC = 300 + 8 = 308, AICc adds
            // 2·4·5/95, BIC = 300 + 4·ln 100, and Sigma = (1 + 1 + 4 + 4)/100 = 0.1.
            model.Compute_AIC_BIC_AICc(100, 4, -150, resid, out double AIC, out double AICc, out double BIC, out double Sigma);
            Assert.Equal(308, AIC, 10);
            Assert.Equal(308 + 2.0 * 4 * 5 / 95, AICc, 10);
            Assert.Equal(300 + 4 * Math.Log(100), BIC, 10);
            Assert.Equal(0.1, Sigma, 10);

            // The standard deviation divides by n - 1: the squares sum to 5 over 3.
            model.estimate_mean_and_sigma(new DenseVector(new double[] { 1, 2, 3, 4 }), out double sd, out double x_mean);
            Assert.Equal(Math.Sqrt(5.0 / 3), sd, 10);
            Assert.Equal(2.5, x_mean, 10);

            // Inverse Hessian of the negative log-likelihood of an AR(1) with phi 0.7 against its asymptotic values.
            double[] y = Series.Arma(11, 2000, 0.7, 0, 10);
            // For phi 0.7, asymptotic theory gives se(phi) = √((1 - 0.49)/2000) ≈ 0.016 and
            // se(mean) = 1/(0.3·√2000) ≈ 0.075. Both are checked within ±20%.
            Vector<double> se = model.coefficient_std_errors(new DenseVector(y), null, new DenseVector(new[] { 0.7, 10.0 }), 1, 1, 0, 0);
            Assert.InRange(se[0], 0.8 * Math.Sqrt(0.51 / 2000), 1.2 * Math.Sqrt(0.51 / 2000));
            Assert.InRange(se[1], 0.8 / 0.3 / Math.Sqrt(2000), 1.2 / 0.3 / Math.Sqrt(2000));
        }

        [Fact]
        public void SeriesHelpers_GiveTheResultsWorkedByHand()
        {
            Vector<double> squares = new DenseVector(new double[] { 1, 4, 9, 16, 25 });
            // Differencing squares twice gives 2s, and d = 0 returns the input. Lag 2 gives 9-1,
            // 16-4 and 25-9.
            Assert.Equal(new double[] { 2, 2, 2 }, model.diff2(squares, 2, 1).ToArray());
            Assert.Equal(squares.ToArray(), model.diff2(squares, 0, 1).ToArray());
            Assert.Equal(new double[] { 8, 12, 16 }, model.diff2(squares.ToArray(), 1, 2));
            Assert.Equal(new double[] { 3, 5, 7, 9 }, model.diff(squares).ToArray());
            Assert.Equal(new double[] { 1, 3, 6 }, model.cumsum_Vec(new DenseVector(new double[] { 1, 2, 3 })).ToArray());
            Assert.Equal(new double[] { 1, 3, 6 }, model.cumsum(DenseMatrix.OfArray(new double[,] { { 1, 2, 3 } })).ToArray());
            Matrix<double> columns = model.cumsum2(DenseMatrix.OfArray(new double[,] { { 1, 10 }, { 2, 20 }, { 3, 30 } }));
            // cumsum2 sums down each column, shown here in column-major order.
            Assert.Equal(new double[] { 1, 3, 6, 10, 30, 60 }, columns.ToColumnMajorArray());
            Assert.Equal(new double[] { 3, 2, 1 }, model.reverse(new DenseVector(new double[] { 1, 2, 3 })).ToArray());

            Vector<double> u = new DenseVector(new double[] { 1, 2, 3 });
            Vector<double> ones = new DenseVector(new double[] { 1, 1, 1 });
            // "full" has length 3 + 3 - 1 = 5, "same" keeps the central 3, and "valid" keeps only
            // the full overlap 1 + 2 + 3.
            Assert.Equal(new double[] { 1, 3, 6, 5, 3 }, model.convolution(u, ones, "full").ToArray());
            Assert.Equal(new double[] { 3, 6, 5 }, model.convolution(u, ones, "same").ToArray());
            Assert.Equal(new double[] { 6 }, model.convolution(u, ones, "valid").ToArray());
        }
    }
}
