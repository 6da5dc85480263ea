/*
 * Selects, fits, checks and forecasts ARIMA(p, d, q) models for one series. auto_arima picks d by
 * repeated KPSS tests, then scores (p, q) pairs by AIC through current_best. current_best screens
 * moment-based starting coefficients and refines them in a native optimiser that reads instance
 * fields and writes ret_value, so dlib_estimation must fill those right before optimise. arima and
 * arima_final add residuals, information criteria, a Ljung-Box p-value and Hessian-based standard
 * errors, whose likelihood reads static fields set by coefficient_std_errors. ARIMA_out_of_sample
 * fits a prefix, and ARIMA_forecast_New forecasts the differenced series, integrates it back and
 * builds psi-weight intervals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using System.Runtime.InteropServices;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Differentiation;

namespace ARIMA
{
    /// <summary>
    /// Every method lives on this one class. Helpers are usually called on a fresh ARIMA instance,
    /// so the instance fields that one native fit writes stay off the caller's object, while the
    /// static fields below are shared by every instance.
    /// </summary>
    public class ARIMA
    {
        #region globalvariablesForDLIB
        /// <summary>
        /// Model order, flags and data handed to the native routine by optimise. dlib_estimation
        /// overwrites these fields and ret_value on every call, so a second fit on the same
        /// instance replaces the first fit's inputs.
        /// </summary>
        private int p_global;
        private int q_global;
        private int d_global;
        private double[] Y_global;
        private int n_global;
        /// <summary>
        /// Exchange buffer for the native call. Going in, it holds the starting coefficients, then
        /// a starting sigma, then one extra slot. Afterwards the same positions are read back as
        /// the fitted coefficients, sigma and the objective value.
        /// </summary>
        private double[] ret_value;
        /// <summary>
        /// Flags marshalled to the native bool parameters. likelihood_expand reads the drift flags
        /// from a newly built instance, where they keep their default false.
        /// </summary>
        private bool global_intercept;
        private bool global_drift;
        private bool global_quad_drift;
        #endregion
        /// <summary>
        /// Shared inputs for z_expand. ARIMA2MA stores the orders and the AR/MA coefficients here
        /// before differentiating through z_handle, because the delegate handed to
        /// NumericalDerivative takes only z. Being static, they are overwritten by any later
        /// ARIMA2MA call on any instance.
        /// </summary>
        public static int p_taylor;
        public static int q_taylor;
        public static int d_taylor;
        public static double[] phi_taylor;
        public static double[] theta_taylor;
        private double[] ret_value_taylor;
        private int order_taylor;
        /// <summary>
        /// Shared inputs for likelihood_expand. coefficient_std_errors sets them before the Hessian
        /// is evaluated, because the delegate handed to NumericalHessian receives only the
        /// coefficient array.
        /// </summary>
        public static double[] global_data_std_error;
        public static int p_std_error;
        public static int q_std_error;
        public static bool intercept_std_error;
        #region functionsAndStructures
        #region imported_native_functions
        /// <summary>
        /// Native optimiser entry point, called with the C calling convention. The double arrays go
        /// in as pointers to their elements, so values the routine writes into ret show up in
        /// ret_value afterwards. The bool parameters use the default P/Invoke marshalling for bool.
        /// </summary>
        [DllImport("MA_mycode.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "min_wrapper")]
        public static extern double min_wrapper(int p, // number of AR terms
                                                int q, // number of MA terms
                                                int d, // number of differences
                                                double[] Y, // pointer to first element of array containing regressors
                                                int n, // number of time intervals, parameters and errors
                                                double[] ret, // array of length equal to number of optimised parameters zero initially
                                                // on exit contains optimised parameters
                                                bool intercept, // intercept flag
                                                bool drift, // use drift
                                                bool quad_drift); // use quadratic drift

        #endregion
        #region wrapper_function_declarations

        /// <summary>
        /// Runs the native routine on whatever the instance fields currently hold. dlib_estimation
        /// discards the double it returns and reads the results from ret_value instead. ret_value
        /// must already be sized to the coefficient count plus two.
        /// </summary>
        public double optimise()
        {
            return min_wrapper(p_global, q_global, d_global, Y_global, n_global, ret_value, 
                            global_intercept, global_drift, global_quad_drift);
        }
        #endregion wrapper_function
        #region auto_arima
        /// <summary>
        /// Chooses an ARIMA order and reports it through the out parameters. d comes from ndiffs on
        /// the raw series. p and q come from a greedy AIC search on the differenced series: four
        /// seed models, then single-axis scans, then diagonal steps down and up. The maxp and maxq
        /// arguments are replaced by 5 inside the body. The final model is only printed, together
        /// with its stationarity check and a Ljung-Box p-value.
        /// </summary>
        public void auto_arima(double[] input, int maxp, int maxq, out int optimal_p, out int optimal_d, out int optimal_q)
        {
            // Lags 0..20 of autocovariance feed the moment estimates in estimate_arma_coef. With p
            // and q at most 5, those estimates read lags up to 10.
            int maxlag = 20;
            int p = 3;
            int q = 2;
            int d = 0;
            bool intercept = true;
            bool drift = false;
            bool quad_drift = false;
            ARIMA auto_Arima_wrapper = new ARIMA();
            // Covariances of the raw series. They are replaced below when the series is
            // differenced, so the moment estimates match the data actually fitted.
            double[] acv = auto_Arima_wrapper.AutoCovariance(input, maxlag);
            auto_Arima_wrapper.ACF(input, maxlag);
            Vector<double> yvec = new DenseVector(input);
            Vector<double> Y = new DenseVector(input);
            // Any value other than "trend" makes KPSS_Test regress on a constant only, so this
            // tests level stationarity.
            string kpssarg = "kpss_level";
            double alpha = 0.05;
            int max_d = 3;
            string warning;
            // ndiffs returns how many first differences (0 to 3) it applied before the KPSS
            // p-value stopped falling below 0.05. That count becomes the reported d.
            optimal_d = auto_Arima_wrapper.ndiffs(Y, max_d, alpha, kpssarg, out warning);
            d = optimal_d;
            int wanted_d = d;
            // A differenced series is fitted without an intercept. current_best also derives the
            // intercept from d itself, so this flag and d agree.
            if (wanted_d > 0)
            {
                // diff2 applies d first differences and shortens the series by d values. For
                // example, [1, 4, 9, 16] with d = 2 becomes [2, 2].
                input = auto_Arima_wrapper.diff2(input, wanted_d, 1);
                acv = auto_Arima_wrapper.AutoCovariance(input, maxlag);
                intercept = false;
            }
            yvec = new DenseVector(input);
            int current_best_index = 0;
            int optimal_d_temp = wanted_d;
            int optimal_q_temp = 0;
            // Starting value far above realistic AICs, so the first candidate replaces it whenever
            // its AIC is below 1e16.
            double current_best_value = 10000000000000000;
            p = 2;
            q = 2;
            Vector<double> current_best_arma_coef;
            // Four seed models, (2,2), (0,0), (1,0) and (0,1), are scored in turn. A later seed
            // replaces the best only when its AIC is strictly lower, so ties keep the earlier one.
            // current_best throws if the native fit still yields NaN or infinity, and that
            // exception leaves auto_arima.
            double check_AIC_two_two = auto_Arima_wrapper.current_best(input, acv, p, d, q, intercept, drift, quad_drift, out current_best_arma_coef);
            // The (2,2) coefficients are kept before the comparison. Because the starting value is
            // 1e16, they remain the best unless that AIC is even larger.
            Vector<double> optimal_arma_coef = current_best_arma_coef;
            if (current_best_value > check_AIC_two_two)
            {
                current_best_value = check_AIC_two_two;
                // From here on, current_best_index holds the best p and optimal_q_temp the best q.
                current_best_index = p;
                optimal_q_temp = q;
            }
            p = 0;
            q = 0;
            double check_AIC_zero = auto_Arima_wrapper.current_best(input, acv, p, d, q, intercept, drift, quad_drift, out current_best_arma_coef);
            if (current_best_value > check_AIC_zero)
            {
                current_best_value = check_AIC_zero;
                optimal_arma_coef = current_best_arma_coef;
                current_best_index = p;
                optimal_q_temp = q;
            }
            p = 1;
            q = 0;
            double check_AIC_one = auto_Arima_wrapper.current_best(input, acv, p, d, q, intercept, drift, quad_drift, out current_best_arma_coef);
            if (current_best_value > check_AIC_one)
            {
                current_best_value = check_AIC_one;
                optimal_arma_coef = current_best_arma_coef;
                current_best_index = p;
                optimal_q_temp = q;
            }
            p = 0;
            q = 1;
            double check_AIC_zero_one = auto_Arima_wrapper.current_best(input, acv, p, d, q, intercept, drift, quad_drift, out current_best_arma_coef);
            if (current_best_value > check_AIC_zero_one)
            {
                current_best_value = check_AIC_zero_one;
                optimal_arma_coef = current_best_arma_coef;
                current_best_index = p;
                optimal_q_temp = q;
            }
            // now do a full search
            maxp = 5;
            maxq = 5;
            // maxp and maxq were just set to 5, so the scans below cover orders 0 to 5 whatever
            // the caller passed. The outputs start from the best seed model.
            optimal_p = current_best_index;
            optimal_q = optimal_q_temp;
            // The p scan holds q at the seed's q and d at the value found above, and tries p =
            // 0..5 except the current best. An improvement moves current_best_index at once, so
            // the q scan that follows uses the new p.
            double temp_value;
            // scan p space first
            for (int i = 0; i < maxp + 1; i++)
            {
                if (i != current_best_index)
                {
                    temp_value = auto_Arima_wrapper.current_best(input, acv, i, optimal_d_temp, optimal_q_temp, intercept, drift, quad_drift, out current_best_arma_coef);
                    if (current_best_value > temp_value)
                    {
                        optimal_arma_coef = current_best_arma_coef;
                        current_best_index = i;
                        current_best_value = temp_value;
                    }
                }
            }

            // scan q space 

            for (int j = 0; j < maxq + 1; j++)
            {
                // The q scan fixes p at the best found so far and tries q = 0..5. The skip test
                // compares against the current best q, which moves as improvements are found.
                if (j != optimal_q_temp)
                {
                    temp_value = auto_Arima_wrapper.current_best(input, acv, current_best_index, optimal_d_temp, j, intercept, drift, quad_drift, out current_best_arma_coef);
                    if (current_best_value > temp_value)
                    {
                        optimal_arma_coef = current_best_arma_coef;
                        optimal_q_temp = j;
                        current_best_value = temp_value;
                    }
                }
            }
            // create bounding window
            int[] window_bounds = new int[] { current_best_index, optimal_q_temp };
            // Diagonal step-down. minimum is taken once, before the loop, while the bounds checks
            // use the moving best. Example: best (3, 2) gives minimum 2, and k = 1 tries (2, 1).
            // If that wins, k = 2 would need (0, -1) and is skipped; otherwise k = 2 tries (1, 0).
            int minimum = window_bounds.Min();
            for (int k = 1; k < maxp + 1; k++)
            {
                if ((minimum - k) >= 0)
                {
                    if ((current_best_index - k) >= 0 && (optimal_q_temp - k) >= 0)
                    {
                        temp_value = auto_Arima_wrapper.current_best(input, acv, current_best_index - k, optimal_d_temp, optimal_q_temp - k, intercept, drift, quad_drift, out current_best_arma_coef);
                        if (current_best_value > temp_value)
                        {
                            current_best_value = temp_value;
                            optimal_arma_coef = current_best_arma_coef;
                            current_best_index = current_best_index - k;
                            optimal_q_temp = optimal_q_temp - k;
                        }
                    }
                }
            }
            // inside window look for optimum
            for (int l = 1; l < maxp + 1; l++)
            {
                // Steps p and q up together, while the larger of the two stays within maxp.
                if (Math.Max(current_best_index, optimal_q_temp) + l <= maxp)
                {
                    // An accepted step moves both orders, so later values of l add to the new
                    // position. For example, from (1, 1), if l = 1 is accepted the best becomes
                    // (2, 2), and l = 2 then tries (4, 4).
                    temp_value = auto_Arima_wrapper.current_best(input, acv, current_best_index + l, optimal_d_temp, optimal_q_temp + l, intercept, drift, quad_drift, out current_best_arma_coef);
                    if (current_best_value > temp_value)
                    {
                        current_best_value = temp_value;
                        optimal_arma_coef = current_best_arma_coef;
                        current_best_index = current_best_index + l;
                        optimal_q_temp = optimal_q_temp + l;
                    }
                }
            }
            optimal_p = current_best_index;
            optimal_q = optimal_q_temp;
            // The check is printed but does not change the chosen order. When d > 0, yvec holds
            // the differenced series.
            bool test_f = auto_Arima_wrapper.stat_invert_test_fn(optimal_arma_coef, optimal_p, optimal_d, optimal_q, intercept, drift, yvec);
            Console.WriteLine(" Final Coefficients Stationary/Invertible = {0}", test_f);
            // Residuals of the chosen model on the series actually fitted, differenced when d > 0.
            // They have the same length as that series and feed the Ljung-Box check below.
            Vector<double> resid_arma = ARMA_residuals(input, optimal_p, optimal_q, optimal_arma_coef);

            string type = "Box_Ljung";
            int pBox_lag = 20;
            // ARMA_residuals returns as many values as its input, so copying yvec.Count entries
            // fills x exactly.
            double[] x = new double[resid_arma.Count];
            for (int i = 0; i < yvec.Count; i++)
            {
                x[i] = resid_arma[i];
            }
            // Ljung-Box test at 20 lags on the residuals. A small p-value means autocorrelation is
            // left in them.
            double p_value_BoxTest = auto_Arima_wrapper.BoxTest(x, pBox_lag, type);
            Console.WriteLine("p_value_BoxTest   {0}", p_value_BoxTest);
            Console.WriteLine(" ======================== {0}");
        }
        #endregion auto_arima
        #region ARIMA
        /// <summary>
        /// Fits one ARIMA(p, d, q) to input as given, without differencing it, and returns fit
        /// statistics. acv must hold autocovariances of that same input up to at least lag p + q.
        /// The intercept argument is replaced: d == 0 forces an intercept and d &gt; 0 removes it.
        /// final_coef comes back as AR terms, MA terms, then the intercept if any; drift terms are
        /// fitted but left out of final_coef. Throws when the native objective is still NaN or
        /// infinity after a second start.
        /// </summary>
        public void arima(double[] input, double[] acv, 
            int p, int d, int q, bool intercept, bool drift, bool quad_drift, 
            out double AIC, out double BIC,  out double AICc, out double Sigma, 
            out Vector<double> final_coef, out Vector<double> resid_arma, 
            out bool coef_stat_invert_test, out double p_value_bt, out double sigma_squre,
            out double loglike, out Vector<double> coef_std_errors)
        {
            ARIMA arima_wrapper = new ARIMA();
            #region useful paremeters
            if (d == 0)
            {
                intercept = true;
            }
            else
            {
                intercept = false;
            }
            // Counts of optional terms. They size the coefficient vector handed to the native fit,
            // laid out as AR, MA, intercept, drift, quadratic drift.
            int num_intercept = 0;
            if( intercept)
            {
                num_intercept = 1;
            }
            int num_drift = 0;
            if( drift)
            {
                num_drift = 1;
            }
            int num_quad_drift = 0;
            if( quad_drift)
            {
                num_quad_drift = 1;
            }
            #endregion useful parameters
            Vector<double> yvec = new DenseVector(input);
            Vector<double> acv_vec = new DenseVector(acv);

            Vector<double> initial_coefs = new DenseVector(1);
            double current_best_value = 0;
            Vector<double> current_best = new DenseVector(1);

            #region parameters==0
            // A white-noise model has nothing to optimise. The single coefficient is the sample
            // mean, and sigma_squre receives the sample standard deviation, because
            // estimate_mean_and_sigma takes the square root of the variance.
            if (p == 0 && q == 0)
            {
                final_coef = new DenseVector(1);
                final_coef[0] = 0;
                sigma_squre = 0;
                double x_mean = 0;
                arima_wrapper.estimate_mean_and_sigma(yvec, out sigma_squre, out x_mean);
                final_coef[0] = x_mean;
            }
            else
            {
                initial_coefs = estimate_arma_coef(yvec, acv_vec, p, q, intercept); // initial parameter values;

                bool test_init_coef = arima_wrapper.stat_invert_test_fn(initial_coefs, p, d, q, intercept, drift, yvec);
                if (p== 0 && q == 0)
                {
                    test_init_coef = true;
                }
                else
                {
                    test_init_coef = arima_wrapper.stat_invert_test_fn(initial_coefs, p, d, q, intercept, drift, yvec);
                }
                // If the moment estimates are not both stationary and invertible, or contain a
                // zero or non-finite value, the code falls back to Hannan-Rissanen regression. If
                // that also fails the check, every starting value is set to 0.
                if (!test_init_coef)
                {
                    initial_coefs = arima_wrapper.hannan_rissen_estimation(yvec, p, q, intercept);

                    bool temp_init_test = arima_wrapper.stat_invert_test_fn(initial_coefs, p, d, q, intercept, drift, yvec);
                    if (!temp_init_test)
                    {
                        for (int i = 0; i < initial_coefs.Count; i++)
                        {
                            initial_coefs[i] = 0;
                        }
                    }

                    // Appends zero starts for drift and quadratic drift after the AR, MA and
                    // intercept entries. With p = 1, q = 1, an intercept and drift, the layout is
                    // [phi1, theta1, mean, 0].
                    DenseVector temp = new DenseVector(initial_coefs.Count + num_drift + num_quad_drift);
                    for (int i = 0; i < (initial_coefs.Count); i++)
                    {
                        temp[i] = initial_coefs[i];
                    }
                    for (int i = 0; i < num_drift + num_quad_drift; i++)
                    {
                        temp[(i + p + q) + num_intercept] = 0;
                    }
                    initial_coefs = temp;
                }
                else
                {
                    DenseVector temp = new DenseVector(initial_coefs.Count + num_drift + num_quad_drift);
                    for (int i = 0; i < (initial_coefs.Count); i++)
                    {
                        temp[i] = initial_coefs[i];
                    }
                    for (int i = 0; i < num_drift + num_quad_drift; i++)
                    {
                        temp[(i + p + q) + num_intercept] = 0;
                    }
                    initial_coefs = temp;
                }
                Console.WriteLine("initial arma_coef = {0}", initial_coefs);
                double llhood_val = 0;
                // The out arguments bind by position. current_best_value receives the last
                // ret_value slot (the objective), and llhood_val receives the sigma slot, whatever
                // the names suggest.
                current_best = arima_wrapper.dlib_estimation(initial_coefs, p, q, d, intercept, drift, quad_drift, yvec, out current_best_value, out llhood_val);

                Console.WriteLine("likelihood function optimal value = {0}", current_best_value);
                // x != x is true only for NaN, so this tests for a non-finite objective. On
                // failure a second start from alternative_coefficient_initialisation is tried,
                // with a warning printed when that start is not stationary/invertible.
                if (current_best_value != current_best_value || current_best_value == Double.PositiveInfinity || current_best_value == Double.NegativeInfinity)
                {
                    initial_coefs = arima_wrapper.alternative_coefficient_initialisation(input, p, d, q, intercept);

                    bool tempp = arima_wrapper.stat_invert_test_fn(initial_coefs, p, d, q, intercept, drift, yvec);
                    if (tempp == false)
                    {
                        Console.WriteLine("WARNING: initial values not stationary/invertible");
                    }

                    current_best = arima_wrapper.dlib_estimation(initial_coefs, p, q, d, intercept, drift, quad_drift, yvec, out current_best_value, out llhood_val);
                }
                // If the objective is still non-finite after the second start, the fit is
                // abandoned with an exception. The exception propagates out of auto_arima and
                // ARIMA_out_of_sample too.
                if (current_best_value != current_best_value || current_best_value == Double.PositiveInfinity || current_best_value == Double.NegativeInfinity)
                {
                    Console.WriteLine("Warning message: Optimal parameters are not stationary and/or invertible");
                    throw new System.Exception("dlib return NaN or Infinity. Optimal parameters may not be stationary and/or invertible");
                }
                Vector<double> new_current = new DenseVector(1);
                // Keeps the first p + q + num_intercept fitted values and drops the drift terms.
                // With an intercept, the one index equal to p + q takes current_best[p + q], which
                // is the intercept.
                if (p + q + num_intercept > 0)
                {
                    new_current = new DenseVector(p + q + num_intercept);
                    for (int i = 0; i < (p + q + num_intercept); i++)
                    {
                        if (i < p + q)
                        {
                            new_current[i] = current_best[i];
                        }
                        else if (intercept == true)
                        {
                            new_current[i] = current_best[p + q];
                        }
                    }
                }
                else
                {
                    new_current = current_best;
                }
                final_coef = new_current;
                // sigma_squre here is the fitted sigma from the native call, not squared.
                // ARIMA_out_of_sample squares the matching value from arima_final before building
                // intervals.
                sigma_squre = llhood_val;
            }
            #endregion parameters==0

            // Residuals and standard errors use final_coef, so drift terms play no part in them.
            resid_arma = ARMA_residuals(input, p, q, final_coef);
            coef_std_errors = coefficient_std_errors(yvec, resid_arma, final_coef, sigma_squre, p, d, q);
            if (p==0 && q==0)
            {
                // For white noise, the objective is computed directly as the negative Gaussian
                // log-likelihood n/2 ln(2 pi) + n/2 ln(s^2) + RSS / (2 s^2). 1e-9 is added to s^2
                // so a zero spread cannot divide by zero. Example: n = 100, s = 2 and RSS = 400
                // give 91.89 + 69.31 + 50 ≈ 211.2.
                current_best_value = (yvec.Count / 2.0) * Math.Log(2 * Math.PI) + (yvec.Count / 2.0) * Math.Log((sigma_squre * sigma_squre) + Math.Pow(10, -9)) + (0.5 * (1 / (sigma_squre * sigma_squre + Math.Pow(10, -9))) * ((resid_arma.ToRowMatrix() * resid_arma.ToColumnMatrix())[0, 0]));
                
            }

            // current_best_value is treated as a quantity to minimise. Its negation is passed to
            // the criteria as the log-likelihood ML.
            int nstar = yvec.Count;
            int npar = final_coef.Count + 1; // plus 1 is for the sigma_squared
            double ML = -1 * current_best_value;
            Compute_AIC_BIC_AICc(nstar, npar, ML, resid_arma, out AIC, out AICc, out BIC, out Sigma);
            // Reported alongside the fit; a false value does not stop the method.
            coef_stat_invert_test = arima_wrapper.stat_invert_test_fn(final_coef, p, d, q, intercept, drift, yvec);
            //calculate Box-Ljung on innovations

            string type = "Box_Ljung";
            // Ljung-Box at 20 lags on the residuals. ChiPvalue is given 20 degrees of freedom,
            // with no reduction for fitted parameters.
            int pBox_lag = 20;
            double[] x = new double[resid_arma.Count];
            for (int i = 0; i < yvec.Count; i++)
            {
                x[i] = resid_arma[i];
            }
            p_value_bt = arima_wrapper.BoxTest(x, pBox_lag, type);
            // loglike returns the minimised objective itself, which is the negative of ML.
            loglike = current_best_value;
        }
        #endregion ARIMA

        #region arima post croston fit
        /// <summary>
        /// Same fit as arima, except that input is differenced d times here first. Callers
        /// therefore pass the undifferenced series, with acv computed from the differenced one.
        /// When the moment starting values fail the stationarity/invertibility check, it goes
        /// straight to zeros without a Hannan-Rissanen attempt. It does not return the
        /// log-likelihood. Residuals and standard errors refer to the differenced series.
        /// </summary>
        public void arima_final(double[] input, double[] acv,
            int p, int d, int q, bool intercept, bool drift, bool quad_drift,
            out double AIC, out double BIC, out double AICc, out double Sigma,
            out Vector<double> final_coef, out Vector<double> resid_arma,
            out bool coef_stat_invert_test, out double p_value_bt, out double sigma_squre, out Vector<double> coef_std_error)
        {
            #region first diff input if necesary
            // diff2 with lag 1 removes d values from the front of the series.
            if (d > 0)
            {
                input = diff2(input, d,1);
            }
            #endregion first diff input if necesary
            ARIMA arima_wrapper = new ARIMA();
            #region useful paremeters
            if (d == 0)
            {
                intercept = true;
            }
            else
            {
                intercept = false;
            }
            int num_intercept = 0;
            if (intercept)
            {
                num_intercept = 1;
            }
            int num_drift = 0;
            if (drift)
            {
                num_drift = 1;
            }
            int num_quad_drift = 0;
            if (quad_drift)
            {
                num_quad_drift = 1;
            }
            #endregion useful parameters
            Vector<double> yvec = new DenseVector(input);
            Vector<double> acv_vec = new DenseVector(acv);

            Vector<double> initial_coefs = new DenseVector(1);
            double current_best_value = 0;
            Vector<double> current_best = new DenseVector(1);

            #region parameters==0
            if (p == 0 && q == 0)
            {
                final_coef = new DenseVector(1);
                final_coef[0] = 0;
                sigma_squre = 0;
                double x_mean = 0;
                arima_wrapper.estimate_mean_and_sigma(yvec, out sigma_squre, out x_mean);
                final_coef[0] = x_mean;
            }
            else
            {
                initial_coefs = estimate_arma_coef(yvec, acv_vec, p, q, intercept); // initial parameter values;

                bool test_init_coef = arima_wrapper.stat_invert_test_fn(initial_coefs, p, d, q, intercept, drift, yvec);
                if (p == 0 && q == 0)
                {
                    test_init_coef = true;
                }
                else
                {
                    test_init_coef = arima_wrapper.stat_invert_test_fn(initial_coefs, p, d, q, intercept, drift, yvec);
                }
                // Whenever the moment estimates fail the check, every starting value is set to 0.
                if (!test_init_coef)
                {
                    bool temp_init_test = false;
                    if (!temp_init_test)
                    {
                        Console.WriteLine("In here");
                        for (int i = 0; i < initial_coefs.Count; i++)
                        {
                            initial_coefs[i] = 0;
                        }
                    }

                    DenseVector temp = new DenseVector(initial_coefs.Count + num_drift + num_quad_drift);
                    for (int i = 0; i < (initial_coefs.Count); i++)
                    {
                        temp[i] = initial_coefs[i];
                    }
                    for (int i = 0; i < num_drift + num_quad_drift; i++)
                    {
                        temp[(i + p + q) + num_intercept] = 0;
                    }
                    initial_coefs = temp;
                }
                else
                {
                    DenseVector temp = new DenseVector(initial_coefs.Count + num_drift + num_quad_drift);
                    for (int i = 0; i < (initial_coefs.Count); i++)
                    {
                        temp[i] = initial_coefs[i];
                    }
                    for (int i = 0; i < num_drift + num_quad_drift; i++)
                    {
                        temp[(i + p + q) + num_intercept] = 0;
                    }
                    initial_coefs = temp;
                }
                Console.WriteLine("initial arma_coef = {0}", initial_coefs);
                double llhood_val = 0;
                // Positional out binding as in arima: current_best_value gets the objective slot
                // and llhood_val gets the sigma slot.
                current_best = arima_wrapper.dlib_estimation(initial_coefs, p, q, d, 
                    intercept, drift, quad_drift, yvec, out current_best_value, out llhood_val);

                Console.WriteLine("likelihood function optimal value = {0}", current_best_value);
                if (current_best_value != current_best_value || current_best_value == Double.PositiveInfinity || current_best_value == Double.NegativeInfinity)
                {
                    initial_coefs = arima_wrapper.alternative_coefficient_initialisation(input, p, d, q, intercept);

                    bool tempp = arima_wrapper.stat_invert_test_fn(initial_coefs, p, d, q, intercept, drift, yvec);
                    if (tempp == false)
                    {
                        Console.WriteLine("WARNING: initial values not stationary/invertible");
                    }

                    current_best = arima_wrapper.dlib_estimation(initial_coefs, p, q, d, 
                        intercept, drift, quad_drift, yvec, out current_best_value, out llhood_val);
                }
                if (current_best_value != current_best_value || current_best_value == Double.PositiveInfinity || current_best_value == Double.NegativeInfinity)
                {
                    Console.WriteLine("Warning message: Optimal parameters are not stationary and/or invertible");
                    throw new System.Exception("dlib return NaN or Infinity. Optimal parameters may not be stationary and/or invertible");
                }
                Vector<double> new_current = new DenseVector(1);
                if (p + q + num_intercept > 0)
                {
                    new_current = new DenseVector(p + q + num_intercept);
                    for (int i = 0; i < (p + q + num_intercept); i++)
                    {
                        if (i < p + q)
                        {
                            new_current[i] = current_best[i];
                        }
                        else if (intercept == true)
                        {
                            new_current[i] = current_best[p + q];
                        }
                    }
                }
                else
                {
                    new_current = current_best;
                }
                final_coef = new_current;
                // sigma_squre carries the fitted sigma. ARIMA_out_of_sample squares it to get a
                // variance for the intervals.
                sigma_squre = llhood_val;
            }
            #endregion parameters==0

            resid_arma = ARMA_residuals(input, p, q, final_coef);
            coef_std_error = coefficient_std_errors(yvec, resid_arma, final_coef, sigma_squre, p, d, q);
            // White-noise objective recomputed from the residuals. sigma_squre holds the sample
            // standard deviation in this case, so its square is the variance.
            if (p == 0 && q == 0)
            {
                current_best_value = (yvec.Count / 2.0) * Math.Log(2 * Math.PI) + (yvec.Count / 2.0) * Math.Log((sigma_squre * sigma_squre) + Math.Pow(10, -9)) + (0.5 * (1 / (sigma_squre * sigma_squre + Math.Pow(10, -9))) * ((resid_arma.ToRowMatrix() * resid_arma.ToColumnMatrix())[0, 0]));

            }

            Console.WriteLine("likelihood value = {0}", current_best_value);
            int nstar = yvec.Count;
            int npar = final_coef.Count + 1; // plus 1 is for the sigma_squared
            // ML is the log-likelihood the criteria expect, the negation of the minimised
            // objective.
            double ML = -1 * current_best_value;
            Compute_AIC_BIC_AICc(nstar, npar, ML, resid_arma, out AIC, out AICc, out BIC, out Sigma);
            coef_stat_invert_test = arima_wrapper.stat_invert_test_fn(final_coef, p, d, q, intercept, drift, yvec);
            //calculate Box-Ljung on innovations

            string type = "Box_Ljung";
            int pBox_lag = 20;
            double[] x = new double[resid_arma.Count];
            for (int i = 0; i < yvec.Count; i++)
            {
                x[i] = resid_arma[i];
            }
            p_value_bt = arima_wrapper.BoxTest(x, pBox_lag, type);
        }
        #endregion ARIMA post croston fit


        #region estimate sigmasquared and mean
        /// <summary>
        /// Computes the sample mean and the sample standard deviation (the square root of the n - 1
        /// variance). Despite its name, sigma_squre is not squared; the white-noise objective
        /// squares it where a variance is needed.
        /// </summary>
        public void estimate_mean_and_sigma(Vector<double> data, out double sigma_squre, out double x_mean) //location scale
        {
            DescriptiveStatistics x_bar = new DescriptiveStatistics(data); // mean and variance
            sigma_squre = Math.Sqrt(x_bar.Variance);
            x_mean = x_bar.Mean;
        }
        #endregion estimate sigmasquared and mean

        #region ARIMA helper functions
        #region estimate_model_parameters_for_given_p_q_and_d
        /// <summary>
        /// Fits one candidate order and returns its AIC for auto_arima's search; final_coef returns
        /// the fitted AR, MA and intercept values. It follows arima's steps, except that failed
        /// moment starting values go straight to zeros. It throws when the native objective is
        /// still non-finite after the alternative start.
        /// </summary>
        public double current_best(double[] input, double[] acv, int p, int d, int q, bool intercept, bool drift, bool quad_drift, out Vector<double> final_coef)
        {
            // d decides the intercept, whatever the caller passed.
            if( d == 0)
            {
                intercept = true;
            }
            else
            {
                intercept = false;
            }
            int num_intercept = 0;
            if( intercept)
            {
                num_intercept = 1;
            }
            int num_drift = 0;
            if( drift)
            {
                num_drift = 1;
            }
            int num_quad_drift = 0;
            if( quad_drift)
            {
                num_quad_drift = 1;
            }
            ARIMA current_wrapper = new ARIMA();

            #region fit_coefs
            Vector<double> yvec = new DenseVector(input);
            Vector<double> acv_vec = new DenseVector(acv);
            Vector<double> initial_coefs = new DenseVector(1);
            double current_best_value = 0;
            double sigma_tmp = 0.0;
            Vector<double> current_best = new DenseVector(1);

            #region parameters==0
            if (p == 0 && q == 0)
            {
                final_coef = new DenseVector(1);
                final_coef[0] = 0;
                sigma_tmp = 0;
                double x_mean = 0;
                current_wrapper.estimate_mean_and_sigma(yvec, out sigma_tmp, out x_mean);
                final_coef[0] = x_mean;
            }
            else
            {
                initial_coefs = estimate_arma_coef(yvec, acv_vec, p, q, intercept); // initial parameter values;

                bool test_init_coef = current_wrapper.stat_invert_test_fn(initial_coefs, p, d, q, intercept, drift, yvec);

                // When the moment estimates fail the check, every AR, MA and intercept start is
                // set to 0.
                if (!test_init_coef)
                {
                    Console.WriteLine("Coefficients are not stationary and/or invertible");
                    bool temp_init_test = false;
                    if (!temp_init_test)
                    {
                        Console.WriteLine("In here");
                        for (int i = 0; i < initial_coefs.Count; i++)
                        {
                            initial_coefs[i] = 0;
                        }
                    }
                    DenseVector temp = new DenseVector(initial_coefs.Count + num_drift + num_quad_drift);
                    for (int i = 0; i < (initial_coefs.Count); i++)
                    {
                        temp[i] = initial_coefs[i];
                    }
                    for (int i = 0; i < num_drift + num_quad_drift; i++)
                    {
                        temp[(i + p + q) + num_intercept] = 0;
                    }
                    initial_coefs = temp;
                    
                }
                else
                {
                    DenseVector temp = new DenseVector(initial_coefs.Count + num_drift + num_quad_drift);
                    for (int i = 0; i < (initial_coefs.Count); i++)
                    {
                        temp[i] = initial_coefs[i];
                    }
                    for (int i = 0; i < num_drift + num_quad_drift; i++)
                    {
                        temp[(i + p + q) + num_intercept] = 0;
                    }
                    initial_coefs = temp;
                }
                Console.WriteLine("initial arma_coef = {0}", initial_coefs);
                double llhood_val = 0;
                // Positional out binding: current_best_value gets the native objective and
                // llhood_val gets the fitted sigma.
                current_best = current_wrapper.dlib_estimation(initial_coefs, p, q, d, 
                    intercept, drift, quad_drift, yvec, out current_best_value, out llhood_val);

                Console.WriteLine("likelihood function optimal value = {0}", current_best_value);
                if (current_best_value != current_best_value || current_best_value == Double.PositiveInfinity || current_best_value == Double.NegativeInfinity)
                {
                    initial_coefs = current_wrapper.alternative_coefficient_initialisation(input, p, d, q, intercept);

                    bool tempp = current_wrapper.stat_invert_test_fn(initial_coefs, p, d, q, intercept, drift, yvec);
                    if (tempp == false)
                    {
                        Console.WriteLine("WARNING: initial values not stationary/invertible");
                    }

                    current_best = current_wrapper.dlib_estimation(initial_coefs, p, q, d, 
                        intercept, drift, quad_drift, yvec, out current_best_value, out llhood_val);
                }
                if (current_best_value != current_best_value || current_best_value == Double.PositiveInfinity || current_best_value == Double.NegativeInfinity)
                {
                    Console.WriteLine("Warning message: Optimal parameters are not stationary and/or invertible");
                    throw new System.Exception("dlib return NaN or Infinity. Optimal parameters may not be stationary and/or invertible");
                }
                Vector<double> new_current = new DenseVector(1);
                if (p + q + num_intercept > 0)
                {
                    new_current = new DenseVector(p + q + num_intercept);
                    for (int i = 0; i < (p + q + num_intercept); i++)
                    {
                        if (i < p + q)
                        {
                            new_current[i] = current_best[i];
                        }
                        else if (intercept == true)
                        {
                            new_current[i] = current_best[p + q];
                        }
                    }
                }
                else
                {
                    new_current = current_best;
                }
                final_coef = new_current;
                sigma_tmp = llhood_val;
            }
            #endregion parameters==0
            // The residuals feed both the white-noise objective and the Sigma output of
            // Compute_AIC_BIC_AICc.
            Vector<double> resids_arma = ARMA_residuals(input, p, q, final_coef);
            if (p == 0 && q == 0)
            {
                current_best_value = (yvec.Count / 2.0) * Math.Log(2 * Math.PI) + (yvec.Count / 2.0) * Math.Log((sigma_tmp * sigma_tmp) + Math.Pow(10, -9)) + (0.5 * (1 / (sigma_tmp * sigma_tmp + Math.Pow(10, -9))) * ((resids_arma.ToRowMatrix() * resids_arma.ToColumnMatrix())[0, 0]));

            }

            int nstar = yvec.Count;
            int npar = final_coef.Count + 1; // plus 1 is for the sigma_squared
            // AIC = 2 npar - 2 ML. For example, three coefficients plus sigma and ML = -150 give 8
            // + 300 = 308.
            double ML = -1 * current_best_value;
            double AIC, BIC, AICc,out_sigma;
            Compute_AIC_BIC_AICc(nstar, npar, ML, resids_arma, out AIC,out AICc,out BIC,out out_sigma);

            #endregion fit_coefs

            Console.WriteLine("p = {0}", p);
            Console.WriteLine("q = {0}", q);
            Console.WriteLine("AIC = {0}", AIC);
            return AIC;

        }
        #endregion estimate_model_parameters_for_given_p_q_and_d

        #region ndiffs
        /// <summary>
        /// Counts how many first differences are needed before the KPSS test stops rejecting
        /// stationarity at level alpha, up to maxd. Example with alpha = 0.05: the raw series gives
        /// p-value 0.01 and is rejected, one difference gives 0.1, so the result is 1. warning
        /// reports the message from the test on the undifferenced series.
        /// </summary>
        public int ndiffs(Vector<double> y, int maxd, double alpha, string test, out string warning)
        {
            bool hypo = true;
            string warning_new = "";
            double q1 = KPSS_Test(y, alpha, test, out warning_new);
            warning = warning_new;
            // KPSS_Test returns an interpolated p-value, so q1 < alpha means stationarity is
            // rejected and another difference is wanted.
            if (q1 < alpha)
            {
                hypo = true;
            }
            else
            {
                hypo = false;
            }

            int current_d = 0;
            Vector<double> dy = y;
            while (hypo && current_d < maxd)
            {
                current_d = current_d + 1;
                dy = diff(dy, 1);
                q1 = KPSS_Test(dy, alpha, test, out warning_new);
                if (q1 < alpha)
                {
                    hypo = true;
                }
                else
                {
                    hypo = false;
                }

                // A NaN p-value ends the search at the current d.
                if (double.IsNaN(q1))
                {
                    hypo = false;
                }
            }
            Console.WriteLine(" d   {0}", current_d);
            return current_d;
        }
        /// <summary>
        /// Computes the KPSS statistic and a p-value interpolated from a four-entry critical-value
        /// table. The series is regressed on a constant, or for "trend" on a constant and the time
        /// index 1..T. The residual partial sums are squared and summed, and the sum is divided by
        /// T^2 times a Bartlett-weighted long-run variance. The level and trend forms use different
        /// tables.
        /// </summary>
        public double KPSS_Test(Vector<double> y, double alpha, string type, out string warning)
        {
            int T = y.Count;
            // Truncation lag floor(3 sqrt(T) / 13). For example, T = 100 gives floor(2.31) = 2.
            int defaultLags = (int)Math.Floor(3 * Math.Sqrt(T) / 13);
            MatrixBuilder<double> M = Matrix<double>.Build;
            // Design matrix of ones. For a trend test the second column becomes 1, 2, ..., T via r
            // + c + 1 with c = 0. Otherwise that column is dropped and only the constant remains.
            Matrix<double> D = M.Dense(T, 2, 1);
            if (type == "trend")
            {
                D.SetSubMatrix(0, T, 1, 1, M.Dense(T, 1, (r, c) => r + c + 1));
            }
            else
            {
                D = D.RemoveColumn(1);
            }
            // OLS through the normal equations. With the constant only, mu is the sample mean and
            // res is the demeaned series.
            Vector<double> mu = (D.Transpose() * D).Inverse() * ((D.Transpose() * y));
            Vector<double> yMu = D * mu;
            Vector<double> res = y - yMu;

            // Partial sums S_t of the residuals; s2 is then the sum of S_t squared.
            Vector<double> cs = cumsum_Vec(res);
            double s2 = cs * cs; // dot product
            // The autocovariance loop in KPSS_testReg needs fewer lags than observations.
            if (defaultLags >= T)
            {
                throw new System.NotImplementedException("Number of lags can't exceed number of observations");
            }
            double s2h_l = KPSS_testReg(res, T, defaultLags);
            // KPSS = sum S_t^2 / (T^2 * long-run variance). Larger values point away from
            // stationarity.
            double KPSSstat = s2 / (s2h_l * T * T);

            double[] crit_vals;
            if (type == "trend")
            {
                crit_vals = new double[4] { 0.216, 0.176, 0.146, 0.119 };
            }
            else
            {
                crit_vals = new double[4] { 0.739, 0.574, 0.463, 0.347 };
            }
            // Upper-tail probabilities paired with the critical values above, from 0.01 at the
            // largest value to 0.1 at the smallest.
            double[] crit_probs = new double[4] { 0.01, 0.025, 0.05, 0.1 };

            double crit_val = 0;
            warning = "";
            // The p-value is interpolated linearly between tabulated critical values and clamped
            // to [0.01, 0.1]. For the level test, a statistic of 0.40 lies between 0.347 and 0.463
            // and gives 0.1 - 0.05*(0.053/0.116) ≈ 0.077.
            if (KPSSstat < crit_vals[3])
            {
                // A statistic outside the table is clamped to the end probability, and the warning
                // says the true p-value lies beyond it.
                crit_val = crit_probs[3];
                warning = "Actual p value is larger than the printed value (p = 0.1)";
            }
            else if (KPSSstat > crit_vals[0])
            {
                crit_val = crit_probs[0];
                warning = "Actual p value is smaller than the printed value (p = 0.01)";
            }
            else if (KPSSstat >= crit_vals[3] && KPSSstat < crit_vals[2])
            {
                crit_val = crit_probs[3] + (crit_probs[2] - crit_probs[3]) * (KPSSstat - crit_vals[3]) / (crit_vals[2] - crit_vals[3]);
            }
            else if (KPSSstat >= crit_vals[2] && KPSSstat < crit_vals[1])
            {
                crit_val = crit_probs[2] + (crit_probs[1] - crit_probs[2]) * (KPSSstat - crit_vals[2]) / (crit_vals[1] - crit_vals[2]);
            }
            else if (KPSSstat >= crit_vals[1] && KPSSstat < crit_vals[0])
            {
                crit_val = crit_probs[1] + (crit_probs[0] - crit_probs[1]) * (KPSSstat - crit_vals[1]) / (crit_vals[0] - crit_vals[1]);
            }
            return crit_val;
        }
        public void KPSS_Test2(Vector<double> y, string type, int[] lags)
        {
            int T = y.Count;
            MatrixBuilder<double> M = Matrix<double>.Build;
            Matrix<double> D = M.Dense(T, 2, 1);
            if (type == "trend")
            {
                D.SetSubMatrix(0, T, 1, 1, M.Dense(T, 1, (r, c) => r + c + 1));
            }
            else
            {
                D = D.RemoveColumn(1);
            }
            Vector<double> mu = (D.Transpose() * D).Inverse() * ((D.Transpose() * y));
            Vector<double> yMu = D * mu;
            Vector<double> res = y - yMu;

            Vector<double> cs = cumsum_Vec(res);
            double s2 = cs * cs; // dot product
            int num_lags = lags.Length;
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> s2h_l = VB.Dense(num_lags);
            Vector<double> KPSSstat = VB.Dense(num_lags);

            if (lags[num_lags - 1] >= T)
            {
                throw new System.NotImplementedException("Number of lags can't exceed number of observations");
            }
            for (int i = 0; i < num_lags; i++)
            {
                s2h_l[i] = KPSS_testReg(res, T, lags[i]);
                KPSSstat[i] = s2 / (s2h_l[i] * T * T);
            }
        }
        public double KPSS_testReg2(Vector<double> res, int T, int testLags)
        {
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> gammaIntHat = VB.Dense(testLags + 1);
            int length = res.Count;
            for (int i = 0; i < testLags + 1; i++)
            {
                Vector<double> a = res.SubVector(i, length - i);
                Vector<double> b = res.SubVector(0, length - i);
                gammaIntHat[i] = (a * b) / length;
            }
            double gg = 0;
            for (int i = 0; i < testLags; i++)
            {
                gg = gg + ((1 - (i + 1) / ((double)testLags + 1)) * gammaIntHat[i + 1]);
            }
            double s2Ahat = gammaIntHat[0] + 2 * gg;
            return s2Ahat;
        }

        /// <summary>
        /// Long-run variance estimate. It computes lag-i autocovariances gamma_i = sum res[t]
        /// res[t-i] / n for i = 0..L, with L = testLags, then returns gamma_0 + 2 sum (1 - i/(L+1))
        /// gamma_i. With L = 2 the weights are 2/3 and 1/3.
        /// </summary>
        public double KPSS_testReg(Vector<double> res, int T, int testLags)
        {
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> gammaIntHat = VB.Dense(testLags + 1);
            int length = res.Count;
            for (int i = 0; i < testLags + 1; i++)
            {
                // a is the series shifted by i and b its unshifted head, both n - i long, so a * b
                // is the lag-i cross-product sum. It is divided by n, not n - i.
                Vector<double> a = res.SubVector(i, length - i);
                Vector<double> b = res.SubVector(0, length - i);

                gammaIntHat[i] = (a * b) / length;
            }
            double gg = 0;
            for (int i = 0; i < testLags; i++)
            {
                // Bartlett weight for lag i + 1: 1 - (i + 1)/(testLags + 1).
                gg = gg + ((1 - (i + 1) / ((double)testLags + 1)) * gammaIntHat[i + 1]);
            }
            double s2Ahat = gammaIntHat[0] + 2 * gg;

            return s2Ahat;
        }
        /// <summary>
        /// Running sum y[i] = x[0] + ... + x[i]. It needs at least one element, because x[0] is
        /// read unconditionally. For example, [1, 2, 3] gives [1, 3, 6].
        /// </summary>
        public Vector<double> cumsum_Vec(Vector<double> x)
        {
            int x_dim = x.Count;
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> y = VB.Dense(x_dim);
            y[0] = x[0];
            double xi = 0;
            for (int i = 1; i < x_dim; i++)
            {
                xi = x[i];
                y[i] = y[i - 1] + xi;
            }

            return y;
        }
        #endregion ndiffs
        #region apply
        /// <summary>
        /// Running sum of the first row of x; other rows are ignored. For example, the row [2, 2,
        /// 2] gives [2, 4, 6].
        /// </summary>
        public Vector<double> cumsum(Matrix<double> x)
        {
            Vector<double> y = x.Row(0);

            for (int i = 0; i < y.Count; i++)
            {
                double xi = y[i];
                if (i > 0)
                {
                    y[i] = y[i - 1] + xi;
                }
            }
            return y;
        }

        /// <summary>
        /// Replaces each column of x with its running sum from the top. output refers to the same
        /// matrix as x, so the argument itself is modified and also returned.
        /// </summary>
        public Matrix<double> cumsum2(Matrix<double> x)
        {
            Matrix<double> output = x;
            for (int j = 0; j < output.ColumnCount; j++)
            {
                Matrix<double> data_now = output.Column(j).ToRowMatrix();

                Vector<double> y = cumsum(data_now);

                output.SetSubMatrix(0, output.RowCount, j, 1, y.ToColumnMatrix());
            }
            return output;
        }
        #endregion

        #region diff2

        /// <summary>
        /// Applies lag differencing `difference` times; each pass drops lag values from the front.
        /// difference 0 returns xv unchanged.
        /// </summary>
        public Vector<double> diff2(Vector<double> xv, int difference, int lag)
        {
            Vector<double> xv_test = diff(xv, lag);
            Vector<double> input_data = xv_test;
            for (int i = 1; i < difference; i++)
            {
                input_data = diff(input_data, lag);
            }
            if (difference == 0)
            {
                input_data = xv;
            }
            return input_data;
        }

        /// <summary>
        /// Computes out[i] = x[i + lag] - x[i], of length n - lag. For example, lag 1 on [10, 12,
        /// 15] gives [2, 3].
        /// </summary>
        public Vector<double> diff(Vector<double> xv, int lag)
        {
            int xLength = xv.Count;
            Vector<double> output = Vector<double>.Build.Dense(xLength - lag);
            for (int i = 0; i < xLength - lag; i++)
            {
                output[i] = xv[i + lag] - xv[i];
            }
            return output;
        }

        /// <summary>
        /// Array form of the lag difference.
        /// </summary>
        public double[] diff(double[] x, int lag)
        {
            Vector<double> xv = new DenseVector(x);
            int xLength = xv.Count;
            Vector<double> output = Vector<double>.Build.Dense(xLength - lag);
            for (int i = 0; i < xLength - lag; i++)
            {
                output[i] = xv[i + lag] - xv[i];
            }
            return output.ToArray();
        }

        /// <summary>
        /// Array form of diff2. difference 0 returns the input values; d = 1 turns [10, 12, 15]
        /// into [2, 3].
        /// </summary>
        public double[] diff2(double[] x, int difference, int lag)
        {
            Vector<double> xv = new DenseVector(x);
            Vector<double> xv_test = diff(xv, lag);
            Vector<double> input_data = xv_test;
            for (int i = 1; i < difference; i++)
            {
                input_data = diff(input_data, lag);
            }
            if (difference == 0)
            {
                input_data = xv;
            }

            return input_data.ToArray();
        }
        #endregion
        #region BoxTest
        /// <summary>
        /// Portmanteau test on x over lags 1..lag. Box_Pierce uses Q = n sum r_k^2, and Box_Ljung
        /// uses Q = n (n + 2) sum r_k^2 / (n - k). The p-value is the chi-squared upper tail with
        /// lag degrees of freedom. Any other type string returns 0.
        /// </summary>
        public double BoxTest(double[] x, int lag, string type)
        {
            ARIMA current_wrapper = new ARIMA();
            // Autocorrelations of x itself for lags 0..lag.
            double[] cor = current_wrapper.ACF(x, lag);
            double[] corrs = new double[lag];
            // Drops the lag-0 autocorrelation, which is 1.
            Array.Copy(cor, 1, corrs, 0, lag);
            int n = x.Length;

            double obs = 0;

            for (int i = 0; i < lag; i++)
            {
                obs = obs + corrs[i] * corrs[i];
            }

            double obsL = 0;
            for (int i = 0; i < lag; i++)
            {
                // Here i is the lag minus one, so n - i - 1 equals n - k.
                obsL = obsL + corrs[i] * corrs[i] * (1.0 / (n - i - 1));
            }

            double p = 0;

            if (type == "Box_Pierce")
            {
                double f_Box_Pierce = n * obs;
                p = ChiPvalue(f_Box_Pierce, lag);
            }

            if (type == "Box_Ljung")
            {
                double f_Box_Ljung = n * (n + 2) * obsL;
                p = ChiPvalue(f_Box_Ljung, lag);
            }

            return p;
        }
        #endregion
        #region InvertibilityTest
        /// <summary>
        /// Returns true only when every coefficient is finite and nonzero and the AR polynomial 1 -
        /// phi_1 z - ... - phi_p z^p has all its roots outside the unit circle, as does the MA
        /// polynomial. The roots are found as eigenvalues of companion matrices. AR terms are read
        /// at indices 0..p-1 and MA terms at p..p+q-1. Trailing intercept or drift entries are
        /// checked only for being finite and nonzero, so an intercept of exactly 0 fails the test.
        /// </summary>
        private bool stat_invert_test_fn(
            Vector<double> arma_coef, int p, int d, int q, bool intercept, bool drift, Vector<double> data)
        {
            bool arma_test;
            bool coef_test_isnan = false;
            // test isfinite, 0 and isnan
            for (int i = 0; i < arma_coef.Count; i++)
            {
                if (arma_coef[i] != arma_coef[i] || arma_coef[i] == Double.PositiveInfinity || arma_coef[i] == Double.NegativeInfinity)
                {
                    coef_test_isnan = true;
                }
                // A zero coefficient fails the test. This also keeps the divisions by phi_p and
                // theta_q below finite.
                if (arma_coef[i] == 0)
                {
                    coef_test_isnan = true;
                }
            }
            if (!coef_test_isnan)
            {
                #region stationary test
                bool test_stationary = true;
                if (p > 0)
                {
                    // Companion matrix of the AR polynomial: ones on the subdiagonal, 1/phi_p in
                    // the top-right corner and -phi_i/phi_p below it. Its characteristic
                    // polynomial is the AR polynomial divided by -phi_p, so its eigenvalues are
                    // that polynomial's roots.
                    Matrix<double> stationary_test_mat = new DenseMatrix(p, p);
                    for (int i = 1; i < p; i++)
                    {
                        for (int j = 0; j < p - 1; j++)
                        {
                            if (i - 1 == j)
                            {
                                stationary_test_mat[i, j] = 1;
                            }
                        }
                    }
                    stationary_test_mat[0, p - 1] = 1 / arma_coef[p - 1];
                    for (int i = 1; i < p; i++)
                    {
                        stationary_test_mat[i, p - 1] = -(arma_coef[i - 1]) / (arma_coef[p - 1]);
                    }
                    // Example p = 1, phi = 0.5: the 1x1 matrix is [2], the root 2 lies outside the
                    // unit circle and the test passes. phi = 2 gives root 0.5 and fails.
                    Vector<System.Numerics.Complex> stationary_test_value = stationary_test_mat.Evd().EigenValues;
                    double eigen_calc = 0;
                    for (int i = 0; i < p; i++)
                    {
                        eigen_calc = (stationary_test_value[i].Real * stationary_test_value[i].Real) + (stationary_test_value[i].Imaginary * stationary_test_value[i].Imaginary);
                        // A squared modulus of at most 1 means a root on or inside the unit
                        // circle, so a unit root also fails.
                        if (eigen_calc <= 1)
                        {
                            test_stationary = false;
                        }
                    }
                }
                #endregion
                #region invertibility
                bool test_invertibility = true;
                if (q > 0)
                {
                    // This is the companion of 1 + theta_1 z + ... + theta_q z^q, for the MA
                    // coefficients at indices p..p+q-1: -1/theta_q in the corner and
                    // -theta_i/theta_q below it.
                    Matrix<double> invertible_test_mat = new DenseMatrix(q, q);
                    for (int i = 1; i < q; i++)
                    {
                        for (int j = 0; j < q; j++)
                        {
                            if (i - 1 == j)
                            {
                                invertible_test_mat[i, j] = 1;
                            }
                        }
                    }
                    invertible_test_mat[0, q - 1] = -1 / arma_coef[p + q - 1];
                    for (int i = 1; i < q; i++)
                    {
                        invertible_test_mat[i, q - 1] = -(arma_coef[p + i - 1]) / (arma_coef[p + q - 1]);
                    }
                    Vector<System.Numerics.Complex> invertible_test_value = invertible_test_mat.Evd().EigenValues;
                    double eigen_calc = 0;
                    for (int i = 0; i < q; i++)
                    {
                        eigen_calc = (invertible_test_value[i].Real * invertible_test_value[i].Real) + (invertible_test_value[i].Imaginary * invertible_test_value[i].Imaginary);
                        // Example q = 1, theta = 0.5: the matrix is [-2] and |root|^2 = 4 > 1, so
                        // the model counts as invertible. theta = 2 gives 0.25 and fails.
                        if (eigen_calc <= 1)
                        {
                            test_invertibility = false;
                        }
                    }
                }
                else
                {
                    test_invertibility = true;
                } // if q==0 then test_q = true.
                #endregion
                if (!test_stationary || !test_invertibility)
                {
                    arma_test = false;
                }
                else
                {
                    arma_test = true;
                }
            }
            else
            {
                arma_test = false;
            }
            return (arma_test);
        }
        #endregion InvertibilityTest
        #region dlib
        /// <summary>
        /// Runs the native optimiser from initial_guess and returns the fitted values in the same
        /// layout. It copies the orders, flags and data into the instance fields, builds ret_value
        /// as [initial_guess..., sample standard deviation of Y, 0] and calls optimise. It then
        /// reads sigma from the slot after the coefficients and llhood_value from the last slot.
        /// Callers bind these outs positionally to differently named variables.
        /// </summary>
        public Vector<double> dlib_estimation(Vector<double> initial_guess,
            int p, int q, int d, bool intercept, bool drift, bool quad_drift, 
            Vector<double> Y, out double llhood_value, out double sigma)
        {
            #region setup
            int n = Y.Count;
            p_global = p;
            q_global = q;
            d_global = d;
            n_global = n;
            global_intercept = intercept;
            global_drift = drift;
            global_quad_drift = quad_drift;
            // Y is copied into a plain array because the native routine takes a pointer to
            // doubles.
            Y_global = new double[n];
            for (int i = 0; i < n; i++)
            {
                Y_global[i] = Y[i];
            }
            // Example: p = 1 and q = 1 with an intercept give three coefficients and a five-slot
            // buffer [phi, theta, mean, sd(Y), 0].
            ret_value = new double[initial_guess.Count + 2];
            for (int i = 0; i < initial_guess.Count; i++)
            {
                ret_value[i] = initial_guess[i];
            }
            DescriptiveStatistics x_temp = new DescriptiveStatistics(Y);
            // The starting sigma is the sample standard deviation of the fitted series; the final
            // slot starts at 0.
            ret_value[initial_guess.Count] = Math.Sqrt(x_temp.Variance);
            #endregion setup
            optimise();
            DenseVector optimal_coef = new DenseVector(initial_guess.Count);
            for (int i = 0; i < initial_guess.Count; i++)
            {
                optimal_coef[i] = ret_value[i];
            }
            // sigma and llhood_value come from the two slots after the coefficients.
            sigma = ret_value[initial_guess.Count];
            llhood_value = ret_value[initial_guess.Count + 1];
            return optimal_coef;
        }
        #endregion dlib
        #region Compute_AIC_BIC_AICc
        /// <summary>
        /// AIC = 2k - 2 ML. AICc = AIC + 2k (n / (n - k - 1) - 1), which equals AIC + 2k(k + 1)/(n
        /// - k - 1). BIC = AIC + k (ln n - 2) = k ln n - 2 ML. Sigma = residual sum of squares / n.
        /// Example: n = 100, k = 4, ML = -200 give AIC 408, AICc 408.42 and BIC 418.42. If n equals
        /// k + 1, the AICc division is by zero and gives infinity.
        /// </summary>
        public void Compute_AIC_BIC_AICc(int nstar, int npar, double ML, Vector<double> resid_arma, out double AIC,out double AICc,out double BIC,out double Sigma)
        {
            AIC = (2 * npar) - (2 * ML);
            AICc = AIC + ((2 * npar) * ((nstar+0.0)/(nstar - npar - 1)-1));
            BIC = AIC + (npar * (Math.Log(nstar) - 2));
            Sigma = resid_arma.ToRowMatrix().Multiply(resid_arma.ToColumnMatrix())[0, 0] / nstar;
        }
        #endregion
        #region ARMA_residuals
        /// <summary>
        /// Computes one-step residuals e_t = x_t - c - sum phi_i x_{t-i} - sum theta_j e_{t-j},
        /// with coef laid out as AR terms, MA terms and an optional trailing mean. Pre-sample
        /// residuals are zero, and the first p residuals stay 0. When q exceeds p, the buffer gets
        /// q - p leading zero slots so the MA window never reaches a negative index. The returned
        /// vector has the same length as data.
        /// </summary>
        private Vector<double> ARMA_residuals(double[] data, int p, int q, Vector<double> coef)
        {
            DenseVector data_d = new DenseVector(data);
            int data_dim = data_d.Count;
            int p_minus_q = 0;
            if ((p - q) < 0)
            {
                p_minus_q = Math.Abs(p - q);
            }

            DenseVector resid_arma = new DenseVector(data_dim + p_minus_q);
            double intercept = 0;
            // A coefficient beyond p + q is taken as the mean and turned into the constant c =
            // mean (1 - sum phi). For example, phi = 0.5 and mean 10 give c = 5. With p = q = 0
            // and a one-element coef, c is that mean and the residuals are the demeaned data.
            if (p + q < coef.Count)
            {
                intercept = coef[coef.Count - 1];
            }

            double p_array = 0;
            for (int i = 0; i < p; i++)
            {
                p_array = p_array + coef[i];
            }
            intercept = intercept * (1 - p_array);

            DenseVector phi = new DenseVector(p + 1);
            Vector<double> phi_temp_p;
            if (p > 0)
            {
                phi_temp_p = coef.SubVector(0, p);
                // Reversed so it lines up with a window of past values read oldest first; the dot
                // product then gives phi_1 x_{t-1} + ... + phi_p x_{t-p}.
                phi = (DenseVector)reverse(phi_temp_p);
            }
            DenseVector theta = new DenseVector(q + 1);
            if (q > 0)
            {
                Vector<double> theta_temp_q = coef.SubVector(p, q);
                theta = (DenseVector)reverse(theta_temp_q);
            }
            // t indexes the padded buffer, and the data index is t - p_minus_q. Example p = 1, q =
            // 2: the padding is 1. The first pass uses x0 and two zero residuals to compute the
            // residual of x1, and the residual of x0 stays 0.
            for (int t = p + p_minus_q; t < (data_dim + p_minus_q); t++)
            {
                if (p > 0 && q > 0)
                {
                    Vector<double> data_part = data_d.SubVector(t - p - p_minus_q, p);

                    Vector<double> resid_part = resid_arma.SubVector(t - q, q);
                    double inner_product = data_part * phi;
                    double inner_product2 = resid_part * theta;
                    resid_arma[t] = data_d[t - p_minus_q] - intercept - inner_product - inner_product2;
                }
                else if (p > 0 && q == 0)
                {
                    Vector<double> data_part = data_d.SubVector(t - p, p);
                    double inner_product = data_part * phi;
                    resid_arma[t] = data_d[t - p_minus_q] - intercept - inner_product;
                }
                else if (p == 0 && q > 0)
                {
                    Vector<double> resid_part = resid_arma.SubVector(t - q, q);
                    double inner_product = resid_part * theta;
                    resid_arma[t] = data_d[t - p_minus_q] - intercept - inner_product;
                }
                else if (p == 0 && q == 0)
                {
                    resid_arma[t] = data_d[t - p_minus_q] - intercept;
                }
            }
            // Drops the padding so that index i matches data[i].
            return resid_arma.SubVector(p_minus_q, data_dim);
        }
        #endregion ARMA_residuals

        #region ARMA_residuals_Wrong
        private Vector<double> ARMA_residuals_Wrong(double[] data, int p, int q, Vector<double> coef)
        {
            DenseVector data_d = new DenseVector(data);
            int data_dim = data_d.Count;
            int p_minus_q = 0;
            if ((p - q) < 0)
            {
                p_minus_q = Math.Abs(p - q);
            }

            DenseVector resid_arma = new DenseVector(data_dim + p_minus_q);
            double intercept = 0;
            if (p + q < coef.Count)
            {
                intercept = coef[coef.Count - 1];
            }

            DenseVector phi = new DenseVector(p + 1);
            Vector<double> phi_temp_p;
            if (p > 0)
            {
                phi_temp_p = coef.SubVector(0, p);
                phi = (DenseVector)reverse(phi_temp_p);
            }
            DenseVector theta = new DenseVector(q + 1);
            if (q > 0)
            {
                Vector<double> theta_temp_q = coef.SubVector(p, q);
                theta = (DenseVector)reverse(theta_temp_q);
            }
            for (int t = p + p_minus_q; t < (data_dim); t++)
            {
                if (p > 0 && q > 0)
                {
                    Vector<double> data_part = data_d.SubVector(t - p, p);

                    Vector<double> resid_part = resid_arma.SubVector(t - q, q);
                    double inner_product = data_part * phi;
                    double inner_product2 = resid_part * theta;
                    resid_arma[t] = data_d[t - p_minus_q] - intercept - inner_product - inner_product2;
                }
                else if (p > 0 && q == 0)
                {
                    Vector<double> data_part = data_d.SubVector(t - p, p);
                    double inner_product = data_part * phi;
                    resid_arma[t] = data_d[t - p_minus_q] - intercept - inner_product;
                }
                else if (p == 0 && q > 0)
                {
                    Vector<double> resid_part = resid_arma.SubVector(t - q, q);
                    double inner_product = resid_part * theta;
                    resid_arma[t] = data_d[t - p_minus_q] - intercept - inner_product;
                }
                else if (p == 0 && q == 0)
                {
                    resid_arma[t] = data_d[t - p_minus_q] - intercept;
                }
            }
            return resid_arma.SubVector(p_minus_q, data_dim);
        }
        #endregion ARMA_residuals_Wrong
        #region apply_reverse
        /// <summary>
        /// Returns a new vector in reverse order and leaves the argument unchanged. VectorReverse,
        /// by contrast, reverses in place.
        /// </summary>
        public Vector<double> reverse(Vector<double> coef)
        {
            DenseVector new_val = new DenseVector(coef.Count);
            for (int i = 0; i < coef.Count; i++)
            {
                new_val[i] = coef[coef.Count - 1 - i];
            }
            return new_val;
        }
        #endregion apply_reverse

        #region acv2phi
        /// <summary>
        /// Method-of-moments starting values. AR terms come from extended Yule-Walker equations on
        /// acv. The autocovariances of the AR-filtered series, v_i = sum_j sum_k e_j e_k gamma(|i +
        /// j - k|) with e = (-1, phi_1..phi_p), are then factored into MA terms by
        /// estimate_MA_coef. Returns [phi..., theta..., mean] with an intercept, else [phi...,
        /// theta...]. acv must reach lag p + q.
        /// </summary>
        public Vector<double> estimate_arma_coef(Vector<double> data, Vector<double> acv, int p, int q, bool intercept)
        {
            Matrix<double> ar_params = new DenseMatrix((p + 1));
            if (p > 0)
            {
                ar_params = estimate_ar_coef(acv, p, q);
            }

            DenseVector ar_params_data_vec = new DenseVector(p + 1);
            if (p > 0)
            {

                for (int i = 0; i < p; i++)
                {
                    ar_params_data_vec[i] = ar_params[i, 0];
                }
            }
            Vector<double> m_auco = acv;
            // e = (-1, phi_1, ..., phi_p, 0); the loops stop at index p, so the trailing spare
            // slot is not read. (-1, phi) is the negation of (1, -phi), and a product of two
            // entries is unchanged by that sign flip.
            DenseVector roots = new DenseVector(1);
            roots[0] = -1;
            Matrix<double> e = roots.ToColumnMatrix().Stack(ar_params_data_vec.ToColumnMatrix()); //ar.params.as.matrix
            DenseVector v = new DenseVector(q + 1);
            // Example p = 1, q = 1: v_0 = (1 + phi^2) gamma_0 - 2 phi gamma_1 and v_1 = (1 +
            // phi^2) gamma_1 - phi (gamma_0 + gamma_2).
            for (int i = 0; i < q + 1; i++)
            {
                double v2_val = 0;
                for (int j = 0; j < p + 1; j++)
                {
                    for (int k = 0; k < p + 1; k++)
                    {
                        v2_val = v2_val + e[j, 0] * e[k, 0] * m_auco[System.Math.Abs(i + j - k)];
                    }
                }
                v[i] = v2_val;
            }
            DenseVector ma_params = new DenseVector(q + 1);
            if (q > 0)
            {
                ma_params = (DenseVector)estimate_MA_coef(v, q);
            }
            // The sample mean of the data is the intercept start.
            DescriptiveStatistics x_bar = new DescriptiveStatistics(data); // mean and variance
            double mean_est = x_bar.Mean;
            DenseVector mean_est_vec = new DenseVector(1);
            mean_est_vec[0] = mean_est;
            DenseVector vec_all = new DenseVector(p + q + 1);
            if (intercept == false)
            {
                vec_all = new DenseVector(p + q);
                for (int i = 0; i < p; i++)
                {
                    vec_all[i] = ar_params[i, 0];
                }
                for (int i = 0; i < q; i++)
                {
                    vec_all[p + i] = ma_params[i];
                }
            }
            else
            {
                for (int i = 0; i < p; i++)
                {
                    vec_all[i] = ar_params[i, 0];
                }
                for (int i = 0; i < q; i++)
                {
                    vec_all[p + i] = ma_params[i];
                }
                for (int i = 0; i < 1; i++)
                {
                    vec_all[p + q + i] = mean_est_vec[i];
                }
            }

            return vec_all;
        }
        #endregion acv2phi

        /// <summary>
        /// Least-squares solution (R^T R)^-1 R^T r of the extended Yule-Walker equations gamma(q +
        /// k) = sum_j phi_j gamma(q + k - j), k = 1..p. Here R[i, j] = gamma(|q + i - j|) and r =
        /// gamma(q + 1..q + p). Returns a p x 1 matrix. Examples: p = 1, q = 0 gives phi =
        /// gamma1/gamma0, and p = 1, q = 1 gives gamma2/gamma1.
        /// </summary>
        public Matrix<double> estimate_ar_coef(Vector<double> acv, int p, int q)
        {
            Matrix<double> res = new DenseMatrix(p, p);
            // Right-hand side gamma(q + 1) .. gamma(q + p) as a p x 1 column.
            Matrix<double> input = acv.ToColumnMatrix().SubMatrix(q + 1, p, 0, 1);
            for (int i = 0; i < p; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    res[i, j] = acv[Math.Abs(q + i - j)];
                }
            }
            Matrix<double> temp = (res.Transpose().Multiply(res)).Inverse().Multiply(res.Transpose());
            Matrix<double> Z2 = temp.Multiply(input);
            return Z2;
        }

        /// <summary>
        /// Finds tau with sum_j tau_j tau_{j+i} = m_auoc[i] for i = 0..q by Newton steps tau &lt;-
        /// tau - J^-1 f, then returns theta_i = tau_i / tau_0. Example c = (1.25, 0.5), q = 1: the
        /// root tau = (1, 0.5) gives theta = 0.5.
        /// </summary>
        public Vector<double> estimate_MA_coef(Vector<double> m_auoc, int q)
        {
            DenseVector theta = new DenseVector(q + 1);
            DenseVector final_result = new DenseVector(q);
            // The starting point (sqrt|c0|, 0, ..., 0) matches lag 0 exactly and leaves the other
            // lags unmatched.
            theta[0] = Math.Sqrt(Math.Abs(m_auoc[0]));
            Matrix<double> Tval = compute_T(theta, q); // q
            Vector<double> f_val = compute_f(theta, m_auoc, q);
            Vector<double> first = theta - (Tval.Multiply(f_val));
            bool test = false;
            int iter = 0;
            while (!test)
            {
                iter += 1;
                theta = (DenseVector)first;
                Tval = compute_T(theta, q);
                f_val = compute_f(theta, m_auoc, q);
                first = theta - (Tval.Multiply(f_val));
                // Stops when the leading term is within 1e-5 of 1; after 10000 iterations the loop
                // ends regardless.
                if (Math.Abs(first[0] - 1) < 0.00001)
                {
                    test = true;
                }
                if (iter > 10000)
                {
                    test = true;
                }
            }

            for (int i = 0; i < q; i++)
            {
                // Dividing by tau_0 gives MA coefficients with an implied leading 1.
                final_result[i] = first[i + 1] / first[0];
            }

            return final_result;
        }
        /// <summary>
        /// Builds the Jacobian of compute_f, A[r, i] = tau_{r+i} + tau_{i-r} (terms with indices
        /// outside 0..q are 0), from shifted copies of tau, and returns its inverse. A1 carries the
        /// tau_{r+i} part and the transpose of A2 the tau_{i-r} part. Only the A from the last pass
        /// is used.
        /// </summary>
        public Matrix<double> compute_T(Vector ta, int q)
        {
            Matrix<double> A = new DenseMatrix(q + 1, q + 1);
            Matrix<double> A1 = new DenseMatrix(q + 1, q + 1);
            Matrix<double> A2 = new DenseMatrix(q + 1, q + 1);
            for (int i = 0; i < (q + 1); i++)
            {
                Vector<double> temp_col_1 = ta.SubVector(i, q + 1 - i);
                Matrix<double> temp_col_1_matrix = temp_col_1.ToColumnMatrix();
                A1.SetSubMatrix(0, q + 1 - i, i, 1, temp_col_1_matrix);
                Vector<double> temp_col_2 = ta.SubVector(0, q + 1 - i);
                Matrix<double> temp_col_2_matrix = temp_col_2.ToColumnMatrix();
                A2.SetSubMatrix(i, q + 1 - i, i, 1, temp_col_2_matrix);
                Matrix<double> temp_col_2_matrix_transpose = A2.Transpose();
                A = A1 + temp_col_2_matrix_transpose;
            }

            Matrix<double> T_out = A.Inverse();

            return T_out;
        }

        /// <summary>
        /// f_i = sum_{j=0}^{q-i} tau_j tau_{j+i} - m_auoc[i], the mismatch Newton's method drives
        /// to zero. Each term is a dot product of one-element subvectors.
        /// </summary>
        public Vector<double> compute_f(Vector<double> ta, Vector<double> m_auoc, int q)
        {
            DenseVector f = new DenseVector(q + 1);
            double temp = 0;
            for (int i = 0; i < (q + 1); i++)
            {
                temp = 0;
                for (int j = 0; j < (q + 1 - i); j++)
                {
                    Vector<double> temp1 = ta.SubVector(j, 1);
                    Vector<double> temp2 = ta.SubVector(j + i, 1);
                    temp = temp + (temp1 * temp2);
                }
                f[i] = temp - m_auoc[i];
            }
            return f;
        }
        #region AutoCovariance
        /// <summary>
        /// Sample autocovariances for lags 0..maxLag: v_k = sum_{j &gt;= k} (x_j - mean)(x_{j-k} -
        /// mean) / (N - 1), with the same N - 1 divisor at every lag. Lags of N or more give 0. For
        /// example, [1, 2, 3] gives v = (1, 0, -0.5). Empty input makes Average throw.
        /// </summary>
        public double[] AutoCovariance(double[] input, int maxLag)
        {
            int N = input.Length;
            double[] v = new double[maxLag + 1];
            double inputMean = input.Average();

            double temp;
            for (int k = 0; k < maxLag + 1; k++)
            {
                temp = 0;
                int i = 0;
                for (int j = k; j < N; j++)
                {
                    temp = temp + ((input[j] - inputMean) * (input[i] - inputMean));
                    i = i + 1;
                }
                v[k] = (1.0 / (N - 1.0)) * temp;
            }

            return v;
        }
        #endregion
        #region ACF
        /// <summary>
        /// Autocorrelations for lags 0..maxLag: each autocovariance divided by the lag-0 value. A
        /// constant series gives 0/0, that is NaN.
        /// </summary>
        public double[] ACF(double[] input, int maxLag)
        {
            double[] acfValue = new double[maxLag + 1];
            double acvValue = AutoCovariance(input, maxLag)[0];
            for (int i = 0; i < maxLag + 1; i++)
            {
                acfValue[i] = AutoCovariance(input, maxLag)[i] / acvValue;
            }
            return acfValue;
        }
        #endregion
        #region PACF
        /// <summary>
        /// Partial autocorrelations for lags 1..maxLag, with maxLag capped at the series length.
        /// For each k it solves the (k+1)x(k+1) Toeplitz system of autocorrelations against
        /// rho_1..rho_{k+1} by matrix inversion and keeps the last entry of the solution. Lag 1
        /// reduces to rho_1.
        /// </summary>
        public double[] PACF(double[] input, int maxLag)
        {
            if (maxLag > input.Length)
            {
                maxLag = input.Length;
            }
            double[] pacfValue = new double[maxLag];

            double[] rho = ACF(input, maxLag + 1);
            Matrix<double> rhoM = DenseMatrix.OfColumnArrays(new double[][] { rho });
            Matrix<double> rhoH = rhoM.SubMatrix(1, maxLag, 0, 1);

            Matrix<double> d = DenseMatrix.Create(maxLag, maxLag, 0);
            Matrix<double> rhoK = DenseMatrix.Create(maxLag, 1, 0);
            int iRho;
            for (int i = 0; i < maxLag; i++)
            {
                for (int j = 0; j < maxLag; j++)
                {
                    iRho = Math.Abs(i - j);
                    d[i, j] = rho[iRho];
                }
            }

            for (int k = 0; k < maxLag; k++)
            {
                Matrix<double> c = d.SubMatrix(0, k + 1, 0, k + 1);

                Matrix<double> a = rhoH.SubMatrix(0, k + 1, 0, 1);

                rhoK = (c.Inverse()).Multiply(a);
                pacfValue[k] = rhoK[k, 0];
            }
            return pacfValue;
        }
        #endregion

        #region ACF2
        /// <summary>
        /// Computes plot limits that cover the ACF and PACF values for lags 1..maxLag and the band
        /// plus or minus 2/sqrt(n); maxLag is capped at n - 1. minu is the lowest value or
        /// -2/sqrt(n), whichever is smaller, less 0.01. maxu is the largest ACF or PACF value plus
        /// 0.2. For example, n = 100 gives a band of plus or minus 0.2.
        /// </summary>
        public void ACF2(double[] input, int maxLag, out double maxu, out double minu)
        {
            int xl = input.Length;


            if (maxLag > (xl - 1))
            {
                maxLag = xl - 1;
            }

            double[] acf = ACF(input, maxLag);
            double[] acfValues = new double[maxLag];

            Array.Copy(acf, 1, acfValues, 0, maxLag);

            double[] pacfValues = PACF(input, maxLag);

            double minA = acfValues.Min();
            double maxA = acfValues.Max();
            double minP = pacfValues.Min();
            double maxP = pacfValues.Max();

            double upper = 2.0 / Math.Sqrt(xl);
            double lower = -upper;

            minu = Math.Min(minA, minP);
            minu = Math.Min(minu, lower) - 0.01;
            maxu = Math.Max((maxP + 0.2), (maxA + 0.2));
        }


        #endregion
        #region Pvalue
        /// <summary>
        /// Upper-tail probability P(X &gt; x) for a chi-squared variable with df degrees of
        /// freedom. ChiSquared.CDF takes the degrees of freedom first.
        /// </summary>
        public double ChiPvalue(double x, double df)
        {
            double d = ChiSquared.CDF(df, x);
            return (1 - d);
        }
        #endregion

        #region apply_square
        /// <summary>
        /// Column-wise mean of entries raised to pow: result[i] = sum_j x[j, i]^pow / rows, so pow
        /// 2 gives mean squares. The result has one entry per column.
        /// </summary>
        private Vector<double> apply(Matrix<double> matrix, int pow)
        {
            Vector<double> result = matrix.Row(0);

            for (int i = 0; i < matrix.ColumnCount; i++)
            {
                Vector<double> x = matrix.Column(i);
                double altered_val = 0;
                for (int j = 0; j < matrix.RowCount; j++)
                {
                    altered_val += Math.Pow(x[j], pow);
                }
                result[i] = altered_val / matrix.RowCount;
            }
            return result;
        }
        #endregion

        #region alternative_coefficient_initialisation
        /// <summary>
        /// Second set of starting values, used by the fitters when the first native run returns a
        /// non-finite objective. It picks a regression-based estimator according to which of p, d
        /// and q are zero. It returns AR terms, then MA terms, plus a trailing value in the d == 0
        /// cases. p = q = 0 with d == 0 matches no branch and returns a single 0.
        /// </summary>
        public Vector<double> alternative_coefficient_initialisation(double[] data, int p,
            int d, int q, bool intercept)
        {
            Vector<double> beta = new DenseVector(1);
            if (p != 0 && d == 0 && q == 0) // AR(p) model
            {
                DenseVector data_new = new DenseVector(data);
                Vector<double> arma_coef;
                Vector<double> stderr;
                Vector<double> residuals;
                double x_mean;
                double sigma2_e;
                ARIMA current_wrapper = new ARIMA();
                // AR_OLS returns [c, phi_1..phi_p] when intercept is true. The swap below moves c
                // to the end to match the native layout [phi..., c].
                current_wrapper.AR_OLS(data_new, p, intercept, out arma_coef, out stderr, out residuals, out x_mean, out sigma2_e);
                if (intercept)
                {
                    Vector<double> temp = arma_coef.Clone();
                    for (int i = 0; i < p; i++)
                    {
                        arma_coef[i] = temp[i + 1];
                    }
                    arma_coef[p] = temp[0];
                }
                beta = arma_coef;
            }
            else if (p == 0 && d == 0 && q != 0) //MA(q) model
            {
                DenseVector data_new = new DenseVector(data);
                Vector<double> MA_coefs;
                ARIMA current_wrapper = new ARIMA();
                // MA_Durbin returns [theta..., sigma, intercept], with the last slot 0 when there
                // is no intercept. sigma is skipped and the last slot kept.
                current_wrapper.MA_Durbin(data_new, q, intercept, out MA_coefs);
                DenseVector true_MA_coefs = new DenseVector(q + 1);
                for (int i = 0; i < q; i++)
                {
                    true_MA_coefs[i] = MA_coefs[i];
                }
                true_MA_coefs[q] = MA_coefs[MA_coefs.Count - 1];
                beta = true_MA_coefs;
            }

            else if (p != 0 && d == 0 && q != 0) //ARMA(p,q) model
            {
                DenseVector data_new = new DenseVector(data);
                Vector<double> arma_coef;
                arma_coef = initialize_arma(data_new, p, q, intercept); // order is y_t,...,y_{t-p+1},(sigma squared inserted),p_intercept
                DenseVector true_arma_coefs = new DenseVector(p + q + 1);
                for (int i = 0; i < p + q; i++)
                {
                    true_arma_coefs[i] = arma_coef[i];
                }
                // Takes the last entry after the p + q ARMA terms: the mean when intercept is
                // true, the innovation variance estimate otherwise.
                true_arma_coefs[p + q] = arma_coef[arma_coef.Count - 1];
                beta = true_arma_coefs;
            }
            else if (p != 0 && d != 0 && q != 0)
            {
                Vector<double> arma_coef;
                arma_coef = ARIMA_coef_ini(data, p, d, q);
                // Keeps only the p + q ARMA terms; d > 0 fits have no intercept.
                beta = arma_coef.SubVector(0, p + q);
            }

            else if (p == 0 && d != 0 && q == 0) // I(d)
            {
                double mu_ini = 0;
                // A pure integrated model starts from a zero mean term.
                beta = new DenseVector(1);
                beta[0] = mu_ini;
            }

            else if (p != 0 && d != 0 && q == 0)// ARIMA(p,d) model (Without MA terms)
            {
                Vector<double> arma_coef;
                arma_coef = ARIMA_dp_coef(data, p, d);
                // ARIMA_dp_coef appends the residual standard deviation; only the p AR terms are
                // kept.
                beta = arma_coef.SubVector(0, p);
            }

            else if (p == 0 && d != 0 && q != 0)// ARIMA(q,d) model (Without AR terms)
            {
                Vector<double> arma_coef;
                arma_coef = ARIMA_dq_coef_ini(data, d, q);
                // ARIMA_dq_coef_ini appends 1 after the MA terms; only the q MA terms are kept.
                beta = arma_coef.SubVector(0, q);
            }
            return beta;
        }
        #endregion
        #region AR_OLS
        /// <summary>
        /// Fits an AR(order) by least squares. Each row of embed holds x_t followed by its order
        /// lags, and x_t is regressed on the lags, plus a ones column when intercept is true. The
        /// leading order residuals, which have no fit, are filled with 0 so the residuals line up
        /// with x. x_mean is the implied process mean c / (1 - sum phi); it is 0 without an
        /// intercept or when that sum is 1. sigma2_e is the sample variance of the aligned
        /// residuals, padding included.
        /// </summary>
        private void AR_OLS(Vector<double> x, int order, bool intercept,
            out Vector<double> coef, out Vector<double> stderr, out Vector<double> residuals, out double x_mean, out double sigma2_e)
        {
            int n_used = x.Count;

            // Orders of 0 or below, or above the series length, are rejected with
            // NotImplementedException.
            if (order <= 0)
            {
                throw new System.NotImplementedException("'order.max' must be > 0");
            }
            if (order > n_used)
            {
                throw new System.NotImplementedException("'order.max' must be < sample size");
            }
            MatrixBuilder<double> M = Matrix<double>.Build;
            Matrix<double> embed_MA = embed(x, order + 1);
            Vector<double> y = embed_MA.Column(0, 0, embed_MA.RowCount);
            Matrix<double> temp = embed_MA.SubMatrix(0, embed_MA.RowCount, 1, embed_MA.ColumnCount - 1);

            // Starts as all ones, so column 0 stays the constant when the lags are copied into
            // columns 1 and up.
            Matrix<double> X = M.Dense(temp.RowCount, temp.ColumnCount + 1, 1);
            if (intercept)
            {
                X.SetSubMatrix(0, temp.RowCount, 1, temp.ColumnCount, temp);
            }
            else
            {
                X = temp;
            }
            OLS(y, X, intercept, out coef, out stderr, out residuals);

            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> aligned_residuals = VB.Dense(n_used);
            // aligned_residuals has n values: the first order entries are 0 and the rest are the
            // regression residuals.
            aligned_residuals.SetSubVector((n_used - residuals.Count), residuals.Count, residuals);
            x_mean = 0;
            if (intercept)
            {
                double coef_first = coef[0];
                Vector<double> coef_clone = coef.Clone();
                coef_clone = coef_clone.SubVector(1, coef.Count - 1);
                double one_minus_sum = 1 - (coef_clone.Sum());
                if (one_minus_sum != 0)
                {
                    // Example: c = 1 and phi = 0.5 give a mean of 1 / 0.5 = 2.
                    x_mean = coef_first / one_minus_sum;
                }

            }
            DescriptiveStatistics x_temp2 = new DescriptiveStatistics(aligned_residuals); // mean and variance
            sigma2_e = x_temp2.Variance;
            residuals = aligned_residuals;
        }
        #endregion
        #region embed
        /// <summary>
        /// Builds a lag matrix with N - p + 1 rows, where row r is (x_{r+p-1}, x_{r+p-2}, ...,
        /// x_r), newest first. For example, x = [1, 2, 3, 4] and p = 2 give rows [2, 1], [3, 2],
        /// [4, 3]. The two-column X just holds x in its first column for SubMatrix to read.
        /// </summary>
        private Matrix<double> embed(Vector<double> x, int p)
        {
            int N = x.Count;
            Matrix<double> X = new DenseMatrix(N, 2);
            X.SetColumn(0, x);

            Matrix<double> Z = new DenseMatrix(N - p + 1, p);
            for (int i = 0; i < p; i++)
            {
                Z.SetSubMatrix(0, N - p + 1, i, 1, X.SubMatrix(p - 1 - i, N - p + 1, 0, 1));
            }
            return Z;
        }
        #endregion
        #region OLS
        /// <summary>
        /// Least squares of Y on the columns of X via a thin QR solve; throws ApplicationException
        /// when the row counts differ. residuals = Y - X coef, and stderr = sqrt(diag((X^T X)^-1
        /// s^2)) with s^2 = SSR / (N - k). k is X's column count, plus one when Const is true. The
        /// coefficients are solved from X as given, so a constant is fitted only if X already
        /// contains a ones column.
        /// </summary>
        public void OLS(Vector<double> Y, Matrix<double> X, bool Const, out Vector<double> coef, out Vector<double> stderr, out Vector<double> residuals)
        {

            int N = Y.Count;
            int rows = X.RowCount;
            MatrixBuilder<double> M = Matrix<double>.Build;
            if (N != rows)
            {
                throw new System.ApplicationException
                    (String.Format
                     ("Y length should be equal to the length of X"));
            }
            int cols = X.ColumnCount;
            int k = cols;
            Matrix<double> X1 = X;

            if (Const) // first elements of X should be 1's
            {

                k = cols + 1; // number of regressors plus 1 (constant term)
                X1 = M.Dense(rows, k, 1);
                X1.SetSubMatrix(0, rows, 0, k - 1, X);
            }

            coef = X.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(Y);
            Vector<double> Y_fitted = X * coef;
            Vector<double> diff = Y - Y_fitted;
            double ssr = diff * diff;
            residuals = diff;
            DescriptiveStatistics x_temp = new DescriptiveStatistics(Y); // mean and variance
            double tss = x_temp.Variance * (N - 1);
            double rss = tss - ssr;  // ESS/TSS+ESS
            if (!Const)
            {
                rss = (Y_fitted * Y_fitted);
                tss = ssr + rss;
            }
            double rsquare = rss / tss;
            double sigma = Math.Sqrt(ssr / (N - k));
            double ssr_sigma2 = ssr / (N - k);
            Matrix<double> sigma2 = ((X.Transpose() * X).Inverse()) * ssr_sigma2;
            Vector<double> temp3 = sigma2.Diagonal();
            stderr = PointwiseSqrt(temp3);
        }
        /// <summary>
        /// Element-wise square root; a negative variance becomes NaN.
        /// </summary>
        private Vector<double> PointwiseSqrt(Vector<double> x)
        {
            int dim_x = x.Count;
            DenseVector to_return = new DenseVector(dim_x);
            for(int i=0; i<dim_x; i++)
            {
                to_return[i] = Math.Sqrt(x[i]);
            }
            return to_return;
        }
        #endregion
        /// <summary>
        /// Reverses x in place and returns the same vector, so the caller's argument is changed.
        /// For example, [1, 2, 3] becomes [3, 2, 1].
        /// </summary>
        private Vector<double> VectorReverse(Vector<double> x)
        {
            int data_dim = x.Count;
            Vector<double> clone_vec = x.Clone();
            for (int i = 0; i < data_dim; i++)
            {
                x[i] = clone_vec[data_dim - i - 1];
            }
            return x;
        }
        #endregion ARIMA helper functions
        #region MA_Durbin
        /// <summary>
        /// Regression start for an MA(order). A long AR of order 2*order is fitted by AR_OLS_ma to
        /// the standardised, demeaned series. Its residuals, multiplied by the scale AR_OLS_ma
        /// returns, are subtracted from the demeaned series to form the target. The target from
        /// index 3*order on is then regressed on lags 1..order of those scaled residuals. coef
        /// returns [theta..., residual standard deviation, intercept], with the last slot 0 when
        /// there is no intercept.
        /// </summary>
        private void MA_Durbin(Vector<double> x, int order, bool intercept,
            out Vector<double> coef)
        {
            int n_use = x.Count;

            int ar_order = 2 * order;
            Vector<double> ar_coef;
            Vector<double> stderr;
            Vector<double> res;
            double x_mean;
            double sigma2_e;
            AR_OLS_ma(x, ar_order, true, false, out ar_coef, out stderr, out res, out x_mean, out sigma2_e);
            DescriptiveStatistics x_bar = new DescriptiveStatistics(x); // mean and variance
            x_mean = x_bar.Mean;
            Vector<double> xm = x - x_mean;
            MatrixBuilder<double> M = Matrix<double>.Build;
            Matrix<double> temp = M.Dense(xm.Count, 1, 0);
            // The AR residuals are shorter than x by the AR order and are aligned to the end, so
            // the leading rows stay 0. sigma2_e holds the scale sc returned by AR_OLS_ma.
            temp.SetSubMatrix(x.Count - res.Count, res.Count, 0, 1, (res * sigma2_e).ToColumnMatrix());
            Matrix<double> innovs = xm.ToColumnMatrix() - temp;

            int l_ic = 3 * order;
            // Skips the first 3*order rows so every lag column reads from within temp. Row r of
            // lag column i is temp[3*order + r - 1 - i].
            Matrix<double> y = innovs.SubMatrix(l_ic, n_use - l_ic, 0, 1);
            int order_plus_intercept = order;
            if (intercept)
            {
                order_plus_intercept += 1;
            }
            // Filled with ones, so with an intercept column 0 is the constant and the lag columns
            // start at 1. OLS is called with Const false because that column is already present.
            Matrix<double> X = M.Dense(n_use - l_ic, order_plus_intercept, 1);
            for (int i = 0; i < order; i++)
            {
                if (intercept)
                {
                    X.SetSubMatrix(0, n_use - l_ic, i + 1, 1, temp.SubMatrix(l_ic - 1 - i, n_use - l_ic, 0, 1));
                }
                else
                {
                    X.SetSubMatrix(0, n_use - l_ic, i, 1, temp.SubMatrix(l_ic - 1 - i, n_use - l_ic, 0, 1));
                }
            }
            Vector<double> Yv = y.Column(0);
            Vector<double> coef_ma;
            Vector<double> stderr_ma;
            Vector<double> residuals_av;
            OLS(Yv, X, false, out coef_ma, out stderr_ma, out residuals_av);
            DescriptiveStatistics x_temp1 = new DescriptiveStatistics(residuals_av); // mean and variance
            double sigma = x_temp1.StandardDeviation;
            VectorBuilder<double> VB = Vector<double>.Build;
            if (intercept)
            {
                coef = VB.Dense(coef_ma.Count + 1);
                coef.SetSubVector(0, order, coef_ma.SubVector(1, order));
                coef[order] = sigma;
                coef[order + 1] = coef_ma[0];
            }
            else
            {
                coef = VB.Dense(coef_ma.Count + 2);
                coef.SetSubVector(0, order, coef_ma);
                coef[order] = sigma;
            }

        }
        /// <summary>
        /// AR least squares on a rescaled copy of x. It divides by the sample standard deviation (1
        /// when that is 0), optionally subtracts the mean, then regresses x_t on its order lags as
        /// AR_OLS does. xm returns the mean of the rescaled series (0 without demeaning) and sc the
        /// divisor used, so the results are in standardised units.
        /// </summary>
        private void AR_OLS_ma(
            Vector<double> x, int order, bool demean, bool intercept, out Vector<double> coef,
            out Vector<double> stderr, out Vector<double> residuals, out double xm, out double sc)
        {
            int n_used = x.Count;
            DescriptiveStatistics x_temp = new DescriptiveStatistics(x); // mean and variance 
            sc = Math.Sqrt(x_temp.Variance);
            if (sc == 0) { sc = 1; }
            x /= sc;
            if (order <= 0)
            {
                throw new System.NotImplementedException("'order.max' must be > 0");
            }
            if (order > n_used)
            {
                throw new System.NotImplementedException("'order.max' must be < sample size");
            }

            DescriptiveStatistics x_temp2 = new DescriptiveStatistics(x);
            xm = x_temp2.Mean;
            if (demean)
            {
                x -= xm;
            }
            else
            {
                xm = 0;
            }
            MatrixBuilder<double> M = Matrix<double>.Build;
            Matrix<double> embed_MA = embed(x, order + 1);
            Vector<double> y = embed_MA.Column(0, 0, embed_MA.RowCount);
            Matrix<double> temp = embed_MA.SubMatrix(0, embed_MA.RowCount, 1, embed_MA.ColumnCount - 1);
            Matrix<double> X = M.Dense(temp.RowCount, temp.ColumnCount + 1, 1);
            if (intercept)
            {
                X.SetSubMatrix(0, temp.RowCount, 1, temp.ColumnCount, temp);
            }
            else
            {
                X = temp;
            }
            OLS(y, X, intercept, out coef, out stderr, out residuals);
        }

        #endregion MA_Durbin
        #region initialize_arma
        /// <summary>
        /// Two-stage regression start for ARMA(p, q). Long AR fits of order k = p ..
        /// ceil(ln(n)^1.5) - 1 on the data, demeaned when intercept is true, are scored, and the
        /// residuals of the best one serve as innovation estimates. The data are then regressed on
        /// p own lags and q lagged innovations. Returns [phi..., theta..., sigma^2], with the
        /// sample mean appended when intercept is true; the regression coefficients are divided by
        /// 4. For n = 100, ceil(9.88) = 10, so k runs p..9.
        /// </summary>
        private Vector<double> initialize_arma(Vector<double> data_V, int p, int q, bool intercept)
        {
            int n = data_V.Count;

            double bic_val = Math.Pow(10, 10);
            Vector<double> residual_vector = data_V;
            double sig_squre = 1.0;
            DescriptiveStatistics mean_val = new DescriptiveStatistics(data_V); // mean and variance
            double pred_mean = mean_val.Mean;
            if (intercept)
            {
                residual_vector = data_V - pred_mean;
            }
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> best_ar_fit = VB.Dense(n);

            int opt_k = 0;
            Matrix<double> embed_matrix;
            Vector<double> yar;
            Matrix<double> Xar;
            Vector<double> coef_est;
            Vector<double> regression_est;
            Vector<double> residual_est;
            double RSS;
            double tCurr;
            // If p is not below the bound, the loop does not run: opt_k stays 0 and best_ar_fit
            // stays all zeros.
            for (int k = p; k < System.Math.Ceiling(System.Math.Pow(System.Math.Log(n), 1.5)); k++)
            {
                embed_matrix = embed_arma(residual_vector, k + 1);
                yar = embed_matrix.Column(0, 0, embed_matrix.RowCount);
                Xar = embed_matrix.SubMatrix(0, embed_matrix.RowCount, 1, embed_matrix.ColumnCount - 1);
                coef_est = Xar.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(yar);
                regression_est = Xar * coef_est;
                residual_est = yar - regression_est;

                RSS = residual_est * residual_est;
                sig_squre = RSS / residual_est.Count;
                // Penalised score ln(RSS/m) + k ln(n)/n, where m is the number of regression rows;
                // lower is better.
                tCurr = Math.Log(sig_squre) + k * Math.Log(n) / n;
                if (tCurr < bic_val)
                {
                    bic_val = tCurr;
                    opt_k = k;
                    // Residuals of the winning fit are aligned to the end of an n-long vector, so
                    // the leading k entries stay 0.
                    best_ar_fit.SetSubVector((n - residual_est.Count), residual_est.Count, residual_est);
                }
            }

            int order_max = System.Math.Max(p, q);


            // Both lag matrices use opt_k + max(p, q) + 1 columns so their rows line up. Column 0
            // of arys is the target and columns 1..p its lags; columns 1..q of arxs are the lagged
            // innovations.
            Matrix<double> arys = embed_arma(residual_vector, (opt_k + order_max + 1));
            Vector<double> y_new = arys.Column(0, 0, arys.RowCount);
            Matrix<double> X_new1 = arys.SubMatrix(0, arys.RowCount, 1, p);
            Matrix<double> arxs = embed_arma(best_ar_fit, (order_max + opt_k + 1));
            Matrix<double> X_new2 = arxs.SubMatrix(0, arxs.RowCount, 1, q);
            Matrix<double> X_new = X_new1.Append(X_new2);
            Vector<double> coef = X_new.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(y_new);
            // Every regression coefficient is divided by 4 before use.
            Vector<double> coef2 = coef / 4;
            Vector<double> ar_coef = VB.Dense(p + q + 1);
            ar_coef.SetSubVector(0, p, coef2.SubVector(0, p));
            ar_coef.SetSubVector(p, q, coef2.SubVector(p, q));
            // A zero residual variance is replaced by 1 in the returned layout.
            if (sig_squre == 0)
            {
                ar_coef[p + q] = 1.0;
            }
            else
            {
                ar_coef[p + q] = sig_squre;
            }
            if (intercept)
            {
                ar_coef = VB.Dense(p + q + 2);
                ar_coef[(p + q) + 1] = pred_mean;
                ar_coef.SetSubVector(0, p, coef2.SubVector(0, p));
                ar_coef.SetSubVector(p, q, coef2.SubVector(p, q));
                if (sig_squre == 0)
                {
                    ar_coef[p + q] = 1.0;
                }
                else
                {
                    ar_coef[p + q] = sig_squre;
                }
            }
            return ar_coef;
        }
        /// <summary>
        /// Same lag matrix as embed: N - p + 1 rows, newest value first.
        /// </summary>
        private Matrix<double> embed_arma(Vector<double> x, int p)
        {

            int N = x.Count;
            Matrix<double> X = new DenseMatrix(N, 2);
            X.SetColumn(0, x);

            Matrix<double> Z = new DenseMatrix(N - p + 1, p);
            for (int i = 0; i < p; i++)
            {
                Z.SetSubMatrix(0, N - p + 1, i, 1, X.SubMatrix(p - 1 - i, N - p + 1, 0, 1));
            }
            return Z;
        }
        #endregion
        #region ARIMA_coef_ini
        /// <summary>
        /// Uses an intercept only for d == 0; differenced fits get none.
        /// </summary>
        private Vector<double> ARIMA_coef_ini(double[] data, int p, int d, int q)
        {
            DenseVector data_new = new DenseVector(data);

            bool intercept = true;
            if (d > 0)
            {
                intercept = false;
            }
            Vector<double> initial_guesses = initialize_arima(data_new, p, d, q, intercept);
            return initial_guesses;
        }
        /// <summary>
        /// Variant of initialize_arma for differenced models. It uses the same penalised long-AR
        /// search and the same two-stage regression. For d != 0 the coefficients keep their full
        /// size, and without an intercept the result is just the p + q ARMA terms. sig_squre here
        /// is the sample standard deviation of the data.
        /// </summary>
        private Vector<double> initialize_arima(Vector<double> data_V, int p, int d, int q, bool intercept)
        {
            int n = data_V.Count;

            double bic_val = Math.Pow(10, 10);
            Vector<double> residual_vector = data_V;
            DescriptiveStatistics mean_val = new DescriptiveStatistics(data_V); // mean and variance

            double sig_squre = Math.Sqrt(mean_val.Variance);
            double pred_mean = 0;
            if (intercept)
            {
                pred_mean = mean_val.Mean;
                residual_vector = data_V - pred_mean;
            }
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> best_ar_fit = VB.Dense(n);

            int opt_k = 0;
            Matrix<double> embed_matrix;
            Vector<double> yar;
            Matrix<double> Xar;
            Vector<double> coef_est;
            Vector<double> regression_est;
            Vector<double> residual_est;
            double RSS;
            double sig_est;
            double tCurr;
            for (int k = p; k < System.Math.Ceiling(System.Math.Pow(System.Math.Log(n), 1.5)); k++)
            {
                embed_matrix = embed_arma(residual_vector, k + 1);
                yar = embed_matrix.Column(0, 0, embed_matrix.RowCount);
                Xar = embed_matrix.SubMatrix(0, embed_matrix.RowCount, 1, embed_matrix.ColumnCount - 1);
                coef_est = Xar.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(yar);
                regression_est = Xar * coef_est;
                residual_est = yar - regression_est;
                RSS = residual_est * residual_est;
                sig_est = RSS / residual_est.Count;
                tCurr = Math.Log(sig_est) + k * Math.Log(n) / n;
                if (tCurr < bic_val)
                {
                    bic_val = tCurr;
                    opt_k = k;
                    best_ar_fit.SetSubVector((n - residual_est.Count), residual_est.Count, residual_est);
                }
            }
            int order_max = System.Math.Max(p, q);
            Matrix<double> arys = embed_arma(residual_vector, (opt_k + order_max + 1));
            Vector<double> y_new = arys.Column(0, 0, arys.RowCount);
            Matrix<double> X_new1 = arys.SubMatrix(0, arys.RowCount, 1, p);
            Matrix<double> arxs = embed_arma(best_ar_fit, (order_max + opt_k + 1));
            Matrix<double> X_new2 = arxs.SubMatrix(0, arxs.RowCount, 1, q);
            Matrix<double> X_new = X_new1.Append(X_new2);
            Vector<double> coef = X_new.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(y_new);
            // Differenced models keep the full coefficients; otherwise they are divided by 4 as in
            // initialize_arma.
            Vector<double> coef2 = coef / 4;
            if (d != 0)
            {
                coef2 = coef;
            }
            Vector<double> ar_coef = VB.Dense(p + q);
            ar_coef.SetSubVector(0, p + q, coef2);
            if (intercept)
            {
                ar_coef = VB.Dense(p + q + 2);
                ar_coef.SetSubVector(0, p + q, coef2.SubVector(1, p + q));
                ar_coef[p + q] = sig_squre;
                ar_coef[p + q + 1] = coef2[0];
            }
            return ar_coef;
        }
        #endregion
        #region ARIMA_dp
        /// <summary>
        /// AR(p) least squares without intercept on data, returning [phi..., residual standard
        /// deviation].
        /// </summary>
        private Vector<double> ARIMA_dp_coef(double[] data, int p, int d)
        {

            VectorBuilder<double> VB = Vector<double>.Build;
            DenseVector data_new = new DenseVector(data);
            Vector<double> stderr;
            Vector<double> arma_coef;
            Vector<double> residuals;
            double x_mean;
            double sig2_hat;
            ARIMA current_wrapper = new ARIMA();
            current_wrapper.AR_OLS(data_new, p, false, out arma_coef, out stderr, out residuals, out x_mean, out sig2_hat);
            DescriptiveStatistics residuals_dim_stat = new DescriptiveStatistics(residuals); // mean and variance
            double sigma = residuals_dim_stat.StandardDeviation;
            Vector<double> beta = VB.Dense(p + 1);
            beta.SetSubVector(0, p, arma_coef);
            // This standard deviation includes the p zero-padded residual slots.
            beta[p] = sigma;

            return beta;
        }
        #endregion
        #region ARIMA_dq

        /// <summary>
        /// MA(q) starting terms from the regression in MA_Durbin_dq_ini without intercept, returned
        /// as [theta..., 1].
        /// </summary>
        private Vector<double> ARIMA_dq_coef_ini(double[] data, int d, int q)
        {

            VectorBuilder<double> VB = Vector<double>.Build;
            DenseVector data_new = new DenseVector(data);
            Vector<double> stderr_ma;
            Vector<double> ma_coef;
            Vector<double> residuals_ma;
            double sig2_hat;
            ARIMA current_wrapper = new ARIMA();
            current_wrapper.MA_Durbin_dq_ini(data_new, q, false, out ma_coef, out stderr_ma, out residuals_ma, out sig2_hat);
            Vector<double> beta = VB.Dense(q + 1);
            beta.SetSubVector(0, q, ma_coef);
            beta[q] = 1;
            return beta;
        }
        /// <summary>
        /// Same long-AR regression as MA_Durbin, but it returns the raw OLS outputs and an
        /// innovation variance s2hat = Var(x) / (1 + sum theta^2). That is the MA variance identity
        /// solved for sigma^2. For example, Var(x) = 1.25 and theta = 0.5 give s2hat = 1.
        /// </summary>
        private void MA_Durbin_dq_ini(Vector<double> x, int order, bool intercept,
            out Vector<double> coef_ma, out Vector<double> stderr_ma, out Vector<double> res_ma, out double s2hat)
        {
            int n_use = x.Count;
            int ar_order = 2 * order;
            Vector<double> ar_coef;
            Vector<double> stderr;
            Vector<double> res;
            double x_mean;
            double sigma2_e;
            AR_OLS_ma(x, ar_order, true, false, out ar_coef, out stderr, out res, out x_mean, out sigma2_e);
            DescriptiveStatistics x_bar = new DescriptiveStatistics(x); // mean and variance
            x_mean = x_bar.Mean;
            Vector<double> xm = x - x_mean;
            MatrixBuilder<double> M = Matrix<double>.Build;
            Matrix<double> temp = M.Dense(xm.Count, 1, 0);
            temp.SetSubMatrix(x.Count - res.Count, res.Count, 0, 1, (res * sigma2_e).ToColumnMatrix());
            Matrix<double> innovs = xm.ToColumnMatrix() - temp;

            int l_ic = 3 * order;
            Matrix<double> y = innovs.SubMatrix(l_ic, n_use - l_ic, 0, 1);
            int order_plus_intercept = order;
            if (intercept)
            {
                order_plus_intercept += 1;
            }
            Matrix<double> X = M.Dense(n_use - l_ic, order_plus_intercept, 1);
            for (int i = 0; i < order; i++)
            {
                if (intercept)
                {
                    X.SetSubMatrix(0, n_use - l_ic, i + 1, 1, temp.SubMatrix(l_ic - 1 - i, n_use - l_ic, 0, 1));
                }
                else
                {
                    X.SetSubMatrix(0, n_use - l_ic, i, 1, temp.SubMatrix(l_ic - 1 - i, n_use - l_ic, 0, 1));
                }
            }
            Vector<double> Yv = y.Column(0);
            OLS(Yv, X, false, out coef_ma, out stderr_ma, out res_ma);
            DescriptiveStatistics x_temp1 = new DescriptiveStatistics(x); // mean and variance
            Vector<double> coef_ma_temp = coef_ma;
            if (intercept)
            {
                coef_ma_temp = coef_ma_temp.SubVector(1, coef_ma_temp.Count - 1);
            }
            // coef_ma_temp dotted with itself is sum theta^2.
            double sum_val = (coef_ma_temp) * (coef_ma_temp) + 1;
            s2hat = x_temp1.Variance / sum_val;

        }
        #endregion ARIMA_dq
        #region forecast wrapper
        /// <summary>
        /// Dispatches to the forecaster for the model class given by which of p, d and q are
        /// positive. All three zero, or a negative order, throws. Each forecaster expects its own
        /// coef layout, and residuals is passed only to the ARMA branch.
        /// </summary>
        private void forecast_wrapper(double[] input, int p, int d, int q, bool intercept,
            Vector<double> coef, int nstep, double sigma_e, Vector<double> residuals, out Vector<double> fcst,
            out Vector<double> lowerB, out Vector<double> upperB, double ci)
        {
            ARIMA current_wrapper = new ARIMA();
            DenseVector input_ARIMA = new DenseVector(input);
            if (p > 0 && d == 0 && q == 0) // AR(p) model
            {
                current_wrapper.forecast_AR_model_with_ci(input_ARIMA, p, intercept, coef, nstep, sigma_e, out fcst,
                    out lowerB, out upperB, ci);
            }

            else if (p == 0 && d == 0 && q > 0) //MA(q) model
            {
                current_wrapper.forecast_MA(input_ARIMA, q, intercept, coef, nstep, out fcst,
                    out lowerB, out upperB, sigma_e, ci);
            }

            else if (p > 0 && d == 0 && q > 0) //ARMA(p,q) model
            {
                current_wrapper.ARMA_forecast(input,
                    p, q, coef, sigma_e, intercept, residuals, nstep, out fcst, out lowerB, out upperB, ci);
            }

            else if (p > 0 && d > 0 && q > 0)
            {
                current_wrapper.forecast_ARIMA(input, p, d, q, coef, nstep, out fcst, out lowerB, out upperB, sigma_e, ci);
            }

            else if (p == 0 && d > 0 && q == 0) // I(d)
            {
                current_wrapper.ARIMA_d_forecast(input, d, nstep, out fcst, out lowerB, out upperB, ci);
            }

            else if (p > 0 && d > 0 && q == 0)// ARIMA(p,d) model (Without MA terms)
            {
                current_wrapper.ARIMA_dp_forecast(input, p, d, coef, nstep, out fcst, out lowerB, out upperB, sigma_e, ci);
            }

            else if (p == 0 && d > 0 && q > 0)// ARIMA(q,d) model (Without AR terms)
            {
                current_wrapper.ARIMA_dq_forecast(input, d, q, coef, nstep, out fcst, out lowerB, out upperB, ci);
            }
            else
            {
                throw new System.NotImplementedException(
                    "invalid p, d and/or q");
            }
        }

        #endregion forecast wrapper
        #region forecast AR
        /// <summary>
        /// Recursive AR forecasts: each step adds the constant to phi dotted with the last order
        /// values, then slides the window so the forecast becomes the newest value. Interval
        /// half-widths are z * sigma_e * sqrt(psi_0^2 + ... + psi_h^2), with psi from ARMA2MA and z
        /// = 1.96 for ci = 0.95. For example, sigma_e = 1 and psi = (1, 0.5) give half-widths 1.96
        /// and 2.19.
        /// </summary>
        private void forecast_AR_model_with_ci(Vector<double> x, int order, bool intercept,
            Vector<double> coef, int nstep, double sigma_e,
            out Vector<double> f_cst, out Vector<double> lowerB,
            out Vector<double> upperB, double ci = 0.95)
        {
            int n_used = x.Count;
            if (order <= 0)
            {
                throw new System.NotImplementedException("'order.max' must be > 0");
            }
            if (order > n_used)
            {
                throw new System.NotImplementedException("'order.max' must be < sample size");
            }
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> phi = coef;

            double intercept2 = 0;
            if (intercept)
            {
                intercept2 = coef[coef.Count - 1];
                double temp_sum = 0;
                for (int i = 0; i < order; i++)
                {
                    temp_sum = temp_sum + coef[i];
                }

                // Converts the trailing mean into the constant c = mean (1 - sum phi).
                intercept2 = intercept2 * (1.0 - temp_sum);
                phi = phi.SubVector(0, order);
                Vector<double> temp_B = phi.Clone();
                for (int i = 0; i < order; i++)
                {
                    phi[i] = temp_B[(order - 1 - i)];
                }
            }

            f_cst = new DenseVector(nstep);
            Vector<double> X = x.SubVector(x.Count - order, order);
            DenseVector prepend;
            for (int i = 0; i < nstep; i++)
            {
                f_cst[i] = intercept2 + (phi * X);
                // Shift register: appends the new forecast and drops the oldest value, keeping
                // order entries.
                prepend = new DenseVector(order + 1);
                prepend.SetSubVector(0, order, X);
                prepend[order] = f_cst[i];
                X = prepend.SubVector(1, order);
            }
            Vector<double> psi = ARMA2MA(phi, null, nstep);
            Vector<double> sd_temp = VB.Dense(nstep);
            double sd_val = sigma_e;
            sd_temp[0] = sd_val;
            Vector<double> psi_temp;
            double sqrt_val;
            for (int i = 1; i < nstep; i++)
            {
                psi_temp = psi.SubVector(0, i + 1);
                sqrt_val = Math.Sqrt(psi_temp * psi_temp);
                sd_temp[i] = sd_val * sqrt_val;
            }
            // z = -InvCDF((1 - ci)/2). ci = 0.95 gives InvCDF(0.025) = -1.96, so z = 1.96.
            double confidence = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
            sd_temp = confidence * sd_temp;
            lowerB = f_cst - sd_temp;
            upperB = f_cst + sd_temp;
        }
        /// <summary>
        /// psi weights psi_0 .. psi_k of the MA(infinity) form: psi_0 = 1 and psi_j = theta_j +
        /// sum_{i=1}^{min(j,p)} phi_i psi_{j-i}, with theta_j = 0 beyond q. phi must have at least
        /// one entry and k must be at least 1, since phi[0] and psi[1] are read directly. Example
        /// AR(1) with phi = 0.5: psi = 1, 0.5, 0.25, ...
        /// </summary>
        private Vector<double> ARMA2MA(Vector<double> phi, Vector<double> theta, int k)
        {
            int p = phi.Count;
            int theta_count = 0;
            if (theta != null)
            {
                theta_count = theta.Count;
            }
            // Both coefficient lists are zero-padded to max(p, q + 1), so the first branch can
            // index them up to that length.
            int resize_val = System.Math.Max(p, (theta_count + 1));
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> phi_extend = VB.Dense(resize_val);
            Vector<double> theta_extend = VB.Dense(resize_val);
            phi_extend.SetSubVector(0, p, phi);
            if (theta != null)
            {
                theta_extend.SetSubVector(0, theta_count, theta);
            }

            Vector<double> psi = VB.Dense(k + 1);
            psi[0] = 1;
            psi[1] = theta_extend[0] + phi[0];
            Vector<double> forward = new DenseVector(1);
            Vector<double> reverse = new DenseVector(1);
            for (int j = 2; j < k + 1; j++)
            {
                // Below resize_val, the dot product of psi_0..psi_{j-1} with phi reversed adds up
                // phi_i psi_{j-i}, and theta_j is added. Beyond it theta_j is 0, and the most
                // recent p psi values are paired with phi_1..phi_p.
                if (j < resize_val)
                {
                    forward = psi.SubVector(0, j);
                    reverse = phi_extend.SubVector(0, j);
                    Vector<double> reverse2 = VectorReverse(reverse);
                    psi[j] = theta_extend[j - 1] + (forward * reverse2);
                }
                else
                {
                    forward = psi.SubVector(0, j);
                    Vector<double> forward2 = VectorReverse(forward);
                    forward = forward2.SubVector(0, p);
                    psi[j] = forward * phi;
                }
            }

            return psi;
        }
        #endregion forecast AR

        #region forecast MA functions
        /// <summary>
        /// MA(q) forecasts with intervals. Residuals are rebuilt by a recursion over x. Step h
        /// forecasts the intercept term plus theta applied to the last q residuals, with future
        /// residuals set to 0, so forecasts beyond q steps equal the intercept term (0 without
        /// one). Intervals use psi = (1, theta..., 0...).
        /// </summary>
        private void forecast_MA(Vector<double> x, int q, bool intercept,
            Vector<double> coef, int nstep, out Vector<double> x_fcst,
            out Vector<double> lowerB, out Vector<double> upperB, double sigma, double ci = 0.95)
        {
            int n_used = x.Count;
            double use_intercept2 = 0;
            Vector<double> theta = coef.SubVector(0, q);
            double sigma_hat = sigma;
            if (intercept)
            {
                use_intercept2 = coef[q];
            }
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> x_temp = x.Clone();

            // The first residual subtracts the intercept and theta_1 times the average of the
            // first two observations, so x needs at least two values.
            x_temp[0] = x[0] - use_intercept2 - theta[0] * (x[0] + x[1]) / 2; // initialize temp value
            for (int i = 1; i < n_used; i++)
            {
                for (int j = 0; j < Math.Min(i, q); j++)
                {
                    x_temp[i] = x_temp[i] - theta[j] * x_temp[i - j - 1];
                }
            }
            x_fcst = new DenseVector(nstep);
            Vector<double> prepend2 = x_temp.SubVector(x_temp.Count - q, q);
            Vector<double> reverse_theta = VectorReverse(theta);
            for (int i = 0; i < nstep; i++)
            {
                x_fcst[i] = use_intercept2 + (reverse_theta * prepend2);
                // Slides the residual window left and appends 0, the expected future innovation.
                DenseVector prepend = new DenseVector(q + 1);
                prepend.SetSubVector(0, q, prepend2);
                prepend2 = prepend.SubVector(1, q);
            }
            Vector<double> psi_temp = VB.Dense(nstep + 1);
            psi_temp[0] = 1;
            psi_temp.SetSubVector(1, q, theta);
            Vector<double> sd_temp = VB.Dense(nstep);
            sd_temp[0] = sigma_hat;
            double sqrt_val;
            Vector<double> psi_temp2;
            for (int i = 1; i < nstep; i++)
            {
                psi_temp2 = psi_temp.SubVector(0, i + 1);
                sqrt_val = Math.Sqrt(psi_temp2 * psi_temp2);
                sd_temp[i] = sigma_hat * sqrt_val;
            }
            double confidence = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
            sd_temp = confidence * sd_temp;
            lowerB = x_fcst - sd_temp;
            upperB = x_fcst + sd_temp;
        }

        #endregion forecast MA functions
        #region ARMA_forecast functions
        /// <summary>
        /// ARMA(p, q) forecasts with intervals. When intercept is true the mean becomes c = mean (1
        /// - sum phi). Forecast h is c plus phi applied to the last p values (earlier forecasts
        /// included) plus theta applied to the last q residuals, with future residuals 0. p and q
        /// must both be at least 1. Half-widths are z sigma_e sqrt(sum psi^2), with psi from
        /// ARMA2MA.
        /// </summary>
        private void ARMA_forecast(double[] data, int p, int q,
            Vector<double> coef, double sigma_e, bool intercept, Vector<double> residuals, int nstep,
            out Vector<double> f_cst, out Vector<double> lowerB, out Vector<double> upperB, double ci = 0.95)
        {
            DenseVector data_new = new DenseVector(data);
            double intercept2 = 0;
            Vector<double> phi = coef.SubVector(0, p);
            Vector<double> theta = coef.SubVector(p, q);
            if (intercept)
            {
                phi = coef.SubVector(0, p);
                theta = coef.SubVector(p, q);
                intercept2 = coef[coef.Count - 1];
                double temp_sum = 0;
                for (int i = 0; i < p; i++)
                {
                    temp_sum = temp_sum + phi[i];
                }
                intercept2 = intercept2 * (1 - temp_sum);
            }
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> reverse_phi = VectorReverse(phi);
            Vector<double> reverse_theta = VectorReverse(theta);
            // The windows hold the newest p observations and the newest q residuals, oldest first,
            // to match the reversed coefficients.
            Vector<double> prepend_data = data_new.SubVector(data_new.Count - p, p);
            Vector<double> prepend_residuals = residuals.SubVector(residuals.Count - q, q);
            f_cst = VB.Dense(nstep);
            for (int i = 0; i < nstep; i++)
            {
                f_cst[i] = intercept2 + (reverse_phi * prepend_data) + (reverse_theta * prepend_residuals);
                DenseVector prepend_temp = new DenseVector(p + 1);
                DenseVector prepend_temp_resid = new DenseVector(q + 1);
                prepend_temp.SetSubVector(0, p, prepend_data);
                prepend_temp_resid.SetSubVector(0, q, prepend_residuals);
                prepend_temp[p] = f_cst[i];
                prepend_temp_resid[q] = 0;
                prepend_data = prepend_temp.SubVector(1, p);
                prepend_residuals = prepend_temp_resid.SubVector(1, q);
            }
            double confidence = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
            Vector<double> psi = ARMA2MA(phi, theta, nstep);
            Vector<double> sd_temp_original = VB.Dense(nstep);
            sd_temp_original[0] = sigma_e;
            for (int i = 1; i < nstep; i++)
            {
                Vector<double> psi_temp2 = psi.SubVector(0, i + 1);
                double sqrt_val = Math.Sqrt(psi_temp2 * psi_temp2);
                sd_temp_original[i] = sigma_e * sqrt_val;
            }
            sd_temp_original = confidence * sd_temp_original;
            lowerB = f_cst - sd_temp_original;
            upperB = f_cst + sd_temp_original;
        }
        #region nonmatrixMLwork
        /// <summary>
        /// Point-forecast overload: the same recursion, but the trailing coefficient is added as
        /// the constant without the (1 - sum phi) scaling. forecast_ARIMA calls it with intercept
        /// false.
        /// </summary>
        private Vector<double> ARMA_forecast(double[] data, int p, int q,
            Vector<double> coef, bool intercept, Vector<double> residuals, int nstep)
        {
            DenseVector data_new = new DenseVector(data);
            double intercept2 = 0;
            Vector<double> phi = coef.SubVector(0, p);
            Vector<double> theta = coef.SubVector(p, q);
            if (intercept)
            {
                phi = coef.SubVector(0, p);
                theta = coef.SubVector(p, q);
                intercept2 = coef[coef.Count - 1];
            }
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> reverse_phi = VectorReverse(phi);
            Vector<double> reverse_theta = VectorReverse(theta);
            Vector<double> prepend_data = data_new.SubVector(data_new.Count - p, p);
            Vector<double> prepend_residuals = residuals.SubVector(residuals.Count - q, q);
            Vector<double> f_cst = VB.Dense(nstep);
            for (int i = 0; i < nstep; i++)
            {
                f_cst[i] = intercept2 + (reverse_phi * prepend_data) + (reverse_theta * prepend_residuals);
                DenseVector prepend_temp = new DenseVector(p + 1);
                DenseVector prepend_temp_resid = new DenseVector(q + 1);
                prepend_temp.SetSubVector(0, p, prepend_data);
                prepend_temp_resid.SetSubVector(0, q, prepend_residuals);
                prepend_temp[p] = f_cst[i];
                prepend_temp_resid[q] = 0;
                prepend_data = prepend_temp.SubVector(1, p);
                prepend_residuals = prepend_temp_resid.SubVector(1, q);
            }
            return f_cst;
        }
        #endregion
        #endregion ARMA_forecast functions

        #region forecast ARIMA functions
        /// <summary>
        /// ARIMA(p, d, q) with p, q &gt; 0. It differences d times while keeping the last value at
        /// each level in x, forecasts the differenced series with ARMA_forecast, then integrates
        /// back level by level. Intervals use the psi weights of the combined AR polynomial (1 -
        /// phi(B))(1 - B)^d.
        /// </summary>
        private void forecast_ARIMA(double[] data, int p, int d, int q, Vector<double> coef, int nstep,
            out Vector<double> f_cst, out Vector<double> lowerB, out Vector<double> upperB, double sigma, double ci = 0.95)
        {
            VectorBuilder<double> VB = Vector<double>.Build;
            int n_data = data.Length;
            Vector<double> phi = coef.SubVector(0, p);
            Vector<double> theta = coef.SubVector(p, q);
            double sigma_e = sigma;
            DenseVector data_new = new DenseVector(data);
            Vector<double> x = VB.Dense(d + 1);
            // assign initial start x values;
            x[0] = data[n_data - 1];
            // x[k] holds the last value of the k-th difference; x[0] is the last observation.
            Vector<double> xv = diff(data_new);
            x[1] = xv[xv.Count - 1];
            Vector<double> mat2 = VB.Dense(new double[] { 1, -1 });

            string conv_type = "full";

            // convL accumulates the coefficients of (1 - B)^d: [1, -1] for d = 1 and [1, -2, 1]
            // for d = 2.
            Vector<double> convL = mat2;
            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    xv = diff(xv);
                    x[i + 1] = xv[xv.Count - 1];
                    convL = convolution(convL, mat2, conv_type);
                }
            }
            Vector<double> resid_arima = residuals_ARMA(xv.ToArray(), p, q, coef, false);
            Vector<double> xx = ARMA_forecast(xv.ToArray(), p, q, coef, false, resid_arima, nstep);
            Vector<double> prepend = x.SubVector(0, d);
            Vector<double> reverse_prepend = VectorReverse(prepend);
            Vector<double> forecasts = VB.Dense(nstep);
            // First integration: the forecasts become running sums starting from the last (d-1)-th
            // difference. For example, d = 1, data [10, 12, 15] and differenced forecasts [1, 1]
            // give [16, 17].
            forecasts[0] = xx[0] + reverse_prepend[0];
            for (int i = 1; i < nstep; i++)
            {
                forecasts[i] = xx[i] + forecasts[i - 1];
            }
            // Each further level adds that level's last value to the first forecast and takes
            // running sums again, working down to the original scale.
            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    forecasts[0] = forecasts[0] + reverse_prepend[i];
                    for (int j = 1; j < nstep; j++)
                    {
                        forecasts[j] = forecasts[j] + forecasts[j - 1];
                    }
                }
            }
            double confidence = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
            Vector<double> tempvec = VB.Dense(p + 1);
            tempvec[0] = 1;
            tempvec.SetSubVector(1, p, -phi);
            // Example p = 1, phi = 0.5, d = 1: [1, -0.5] convolved with [1, -1] is [1, -1.5, 0.5],
            // so the integrated model's AR terms are [1.5, -0.5].
            Vector<double> arL = convolution(tempvec, convL, conv_type);
            Vector<double> arL2 = -arL.SubVector(1, arL.Count - 1);
            Vector<double> psi = ARMA2MA(arL2, theta, nstep);
            Vector<double> sd_temp = VB.Dense(nstep);
            sd_temp[0] = sigma_e;
            for (int i = 1; i < nstep; i++)
            {
                Vector<double> psi_temp = psi.SubVector(0, i + 1);
                double sqrt_val = Math.Sqrt(psi_temp * psi_temp);
                sd_temp[i] = sigma_e * sqrt_val;
            }
            sd_temp = confidence * sd_temp;
            lowerB = forecasts - sd_temp;
            upperB = forecasts + sd_temp;
            f_cst = forecasts;

        }
        #region apply

        /// <summary>
        /// First difference x[i+1] - x[i], one value shorter than x.
        /// </summary>
        public Vector<double> diff(Vector<double> x)
        {
            int n = x.Count;
            Vector<double> lag_x = x.SubVector(1, n - 1);
            Vector<double> x_temp = x.SubVector(0, n - 1);
            Vector<double> combine = lag_x - x_temp;
            return combine;
        }
        /// <summary>
        /// Discrete convolution of u with v. "full" returns all m + n - 1 terms, "same" the m
        /// central terms starting at floor(n/2), and "valid" the m - n + 1 terms where v fits
        /// inside u; any other string acts as "full". Throws when the requested length is 0. For
        /// example, [1, -1] with [1, -1] gives [1, -2, 1].
        /// </summary>
        public Vector<double> convolution(Vector<double> u, Vector<double> v, string type)
        {
            int dim_u = u.Count;
            int dim_v = v.Count;
            int output_length = dim_u + dim_v - 1;
            Vector<double> output_temp = new DenseVector(output_length);
            if (type.Equals("same"))
            {
                output_length = dim_u;
            }
            else if (type.Equals("valid"))
            {
                if (dim_v == 0)
                {
                    output_length = dim_u;
                }
                else
                {
                    output_length = Math.Max(dim_u - dim_v + 1, 0);
                }

            }
            if (output_length == 0)
            {
                throw new System.ApplicationException(
                    String.Format
                     ("data input length should be greater than or equal to the length of filter"));
            }
            Vector<double> output = new DenseVector((output_length));
            for (int i = 0; i < dim_u + dim_v - 1; i++)
            {

                output_temp[i] = 0;
                // ylow and highx clip j so that both u[j] and v[i - j] stay in range.
                int ylow = 0;
                if (i >= (dim_v - 1))
                {
                    ylow = i - (dim_v - 1);
                }
                int highx = dim_u - 1;
                if (i < (dim_u - 1))
                {
                    highx = i;
                }
                for (int j = ylow; j <= highx; j++)
                {
                    output_temp[i] = output_temp[i] + u[j] * v[i - j];
                }
            }
            if (type.Equals("same"))
            {
                int save_val = (dim_v / 2);
                output = output_temp.SubVector(save_val, output_length);
            }
            else if (type.Equals("valid"))
            {
                int save_val;
                if (dim_v == 0)
                {
                    save_val = (dim_v / 2);
                }
                else
                {
                    save_val = Math.Max(dim_v - 1, 0);
                }

                output = output_temp.SubVector(save_val, output_length);
            }
            else
            {
                output = output_temp;
            }
            return output;
        }
        #endregion
        #region residual functions
        /// <summary>
        /// Residuals of an ARMA(p, q) computed with newest-first windows. x_start holds the last p
        /// observations and ep_start the last q residuals, so phi and theta apply without
        /// reversing. Needs p &gt;= 1, q &gt;= 1 and at least two observations. The first residual
        /// subtracts phi_1 times the mean of the first two observations, and the windows start as
        /// [data[0], 0, ...] and [e_0, 0, ...]. The trailing coefficient is treated as the constant
        /// only when intercept is true.
        /// </summary>
        private Vector<double> residuals_ARMA(double[] data, int p, int q, Vector<double> coef, bool intercept)
        {
            // (1 - arL*B)*x.arma =  (1 - coef*B)*err
            DenseVector data_vec = new DenseVector(data);
            int data_length = data_vec.Count;
            double epsilon_begin = (data_vec[0] + data_vec[1]) * (0.5);
            double intercept2 = 0;
            Vector<double> phi = coef.SubVector(0, p);
            Vector<double> theta = coef.SubVector(p, q);
            if (intercept)
            {
                intercept2 = coef[coef.Count - 1];
                phi = coef.SubVector(0, p);
                theta = coef.SubVector(p, q);
            }

            Vector<double> x_arma = data_vec.Clone() - intercept2;
            x_arma[0] = x_arma[0] - phi[0] * epsilon_begin;
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> x_start = VB.Dense(p);
            Vector<double> ep_start = VB.Dense(q);
            x_start[0] = data[0];
            ep_start[0] = x_arma[0];
            for (int i = 1; i < data_length; i++)
            {
                x_arma[i] = x_arma[i] - phi * x_start - theta * ep_start;
                // Prepends the newest value and drops the oldest, keeping the windows at p and q
                // entries.
                Vector<double> prepend_x = VB.Dense(p + 1);
                Vector<double> prepend_ep = VB.Dense(q + 1);
                prepend_x[0] = data[i];
                prepend_ep[0] = x_arma[i];
                prepend_x.SetSubVector(1, p, x_start);
                prepend_ep.SetSubVector(1, q, ep_start);
                x_start = prepend_x.SubVector(0, p);
                ep_start = prepend_ep.SubVector(0, q);
            }
            return x_arma;
        }
        #endregion

        #region ARIMA_d_forecast
        /// <summary>
        /// Forecasts for a pure ARIMA(0, d, 0): the d-th difference is forecast as 0. For d = 1
        /// every forecast equals the last observation; higher d adds back each level with running
        /// sums. For d = 1 the half-widths are z s sqrt(h), where s is the standard deviation of
        /// the differenced series. For example, s = 2 and h = 4 give 1.96 * 4.
        /// </summary>
        private void ARIMA_d_forecast(double[] data, int d, int nstep,
            out Vector<double> fcst, out Vector<double> lowerB, out Vector<double> upperB, double ci = 0.95)
        {
            VectorBuilder<double> VB = Vector<double>.Build;
            int n_data = data.Length;
            DenseVector data_new = new DenseVector(data);
            Vector<double> x = VB.Dense(d + 1);
            // assign initial start x values;
            x[0] = data[n_data - 1];
            Vector<double> xv = diff(data_new);
            x[1] = xv[xv.Count - 1];
            Vector<double> mat2 = VB.Dense(new double[] { 1, -1 });

            string conv_type = "full";

            Vector<double> convL = mat2;
            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    xv = diff(xv);
                    x[i + 1] = xv[xv.Count - 1];
                    convL = convolution(convL, mat2, conv_type);
                }
            }

            // Every forecast at the first level starts equal to x[d - 1], the last value of the
            // (d-1)-th difference.
            Vector<double> forecasts = VB.Dense(nstep, x[x.Count - 2]);

            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    forecasts[0] = forecasts[0] + x[x.Count - 2 - i];
                    for (int j = 1; j < nstep; j++)
                    {
                        forecasts[j] = forecasts[j] + forecasts[j - 1];
                    }
                }
            }
            double confidence = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);

            Vector<double> arL = -convL.SubVector(1, convL.Count - 1);
            Vector<double> psi = ARMA2MA(arL, null, nstep);
            DescriptiveStatistics x_d = new DescriptiveStatistics(xv);
            double std_dev = x_d.StandardDeviation;
            Vector<double> sd_temp = VB.Dense(nstep);
            sd_temp[0] = std_dev;
            for (int i = 1; i < nstep; i++)
            {
                Vector<double> psi_temp2 = psi.SubVector(0, i + 1);
                double sqrt_val = Math.Sqrt(psi_temp2 * psi_temp2);
                sd_temp[i] = std_dev * sqrt_val;
            }

            sd_temp = confidence * sd_temp;

            lowerB = forecasts - sd_temp;
            upperB = forecasts + sd_temp;
            fcst = forecasts;
        }

        #endregion

        #region ARIMA_dp_forecast
        /// <summary>
        /// ARIMA(p, d, 0). It differences d times, forecasts the differenced series with
        /// forecast_AR_OLS using the p AR terms, and integrates back as forecast_ARIMA does.
        /// Half-widths come from the psi weights of (1 - phi(B))(1 - B)^d scaled by sigma.
        /// </summary>
        private void ARIMA_dp_forecast(double[] data, int p, int d,
            Vector<double> coef, int nstep, out Vector<double> f_cst,
            out Vector<double> lowerB, out Vector<double> upperB, double sigma, double ci = 0.95)
        {
            VectorBuilder<double> VB = Vector<double>.Build;
            int n_data = data.Length;
            DenseVector data_new = new DenseVector(data);
            Vector<double> x = VB.Dense(d + 1);
            // assign initial start x values;
            x[0] = data[n_data - 1];
            Vector<double> xv = diff(data_new);
            x[1] = xv[xv.Count - 1];
            Vector<double> mat2 = VB.Dense(new double[] { 1, -1 });

            string conv_type = "full";

            Vector<double> convL = mat2;
            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    xv = diff(xv);
                    x[i + 1] = xv[xv.Count - 1];
                    convL = convolution(convL, mat2, conv_type);
                }
            }
            Vector<double> phi = coef.SubVector(0, p);
            // Forecasts of the differenced series from its last p values, without an intercept.
            Vector<double> xx = forecast_AR_OLS(xv, p, false, phi, nstep);
            Vector<double> prepend = x.SubVector(0, d);
            Vector<double> reverse_prepend = VectorReverse(prepend);
            Vector<double> forecasts = VB.Dense(nstep);
            forecasts[0] = xx[0] + reverse_prepend[0];
            for (int i = 1; i < nstep; i++)
            {
                forecasts[i] = xx[i] + forecasts[i - 1];
            }
            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    forecasts[0] = forecasts[0] + reverse_prepend[i];
                    for (int j = 1; j < nstep; j++)
                    {
                        forecasts[j] = forecasts[j] + forecasts[j - 1];
                    }
                }
            }
            double confidence = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
            Vector<double> phi2 = coef.SubVector(0, p);
            double sigma_e = sigma;
            Vector<double> tempvec = VB.Dense(p + 1);
            tempvec[0] = 1;
            tempvec.SetSubVector(1, p, -phi2);
            Vector<double> psi_term = convolution(tempvec, convL, conv_type);
            Vector<double> arL = -psi_term.SubVector(1, psi_term.Count - 1);
            Vector<double> psi = ARMA2MA(arL, null, nstep);
            Vector<double> sd_temp = VB.Dense(nstep);
            sd_temp[0] = sigma_e;
            for (int i = 1; i < nstep; i++)
            {
                Vector<double> psi_temp2 = psi.SubVector(0, i + 1);
                double sqrt_val = Math.Sqrt(psi_temp2 * psi_temp2);
                sd_temp[i] = sigma_e * sqrt_val;
            }
            sd_temp = confidence * sd_temp;

            lowerB = forecasts - sd_temp;
            upperB = forecasts + sd_temp;
            f_cst = forecasts;
        }
        /// <summary>
        /// Recursive AR point forecasts from the last order values of x, each forecast shifted into
        /// the window for the next step. Orders outside 1..n are rejected.
        /// </summary>
        private Vector<double> forecast_AR_OLS(Vector<double> x, int order,
            bool intercept, Vector<double> coef, int nstep)
        {
            int n_used = x.Count;
            if (order <= 0)
            {
                throw new System.NotImplementedException("'order.max' must be > 0");
            }
            if (order > n_used)
            {
                throw new System.NotImplementedException("'order.max' must be < sample size");
            }
            Vector<double> phi = coef.SubVector(0, order);
            double intercept2 = 0;

            if (intercept)
            {
                intercept2 = coef[0];
                phi = phi.SubVector(1, order);
                Vector<double> temp_B = phi.Clone();
                for (int i = 0; i < order; i++)
                {
                    phi[i] = temp_B[order - i - 1];
                }

            }

            Vector<double> f_cst = new DenseVector(nstep);
            Vector<double> X = x.SubVector(x.Count - order, order);
            for (int i = 0; i < nstep; i++)
            {
                f_cst[i] = intercept2 + phi * X;
                DenseVector prepend = new DenseVector(order + 1);
                prepend.SetSubVector(0, order, X);
                prepend[order] = f_cst[i];
                X = prepend.SubVector(1, order);
            }
            return f_cst;
        }
        #endregion
        #endregion forecast ARIMA functions

        #region forecast

        #region ARIMA_dq
        /// <summary>
        /// ARIMA(0, d, q). It differences d times, forecasts the differenced series with the MA
        /// forecaster and integrates back. The psi weights are scaled by the standard deviation of
        /// the MA residuals of the differenced series. coef is read as [theta..., extra];
        /// forecast_MA and residual_MA drop the extra entry.
        /// </summary>
        private void ARIMA_dq_forecast(double[] data, int d, int q,
            Vector<double> coef, int nstep, out Vector<double> fcst, out Vector<double> lowerB,
            out Vector<double> upperB, double ci = 0.95)
        {
            VectorBuilder<double> VB = Vector<double>.Build;
            int n_data = data.Length;
            Vector<double> theta = coef.SubVector(0, q);
            DenseVector data_new = new DenseVector(data);

            Vector<double> x = VB.Dense(d + 1);
            // assign initial start x values;
            x[0] = data[n_data - 1];
            Vector<double> xv = diff(data_new);
            x[1] = xv[xv.Count - 1];
            Vector<double> mat2 = VB.Dense(new double[] { 1, -1 });

            string conv_type = "full";

            Vector<double> convL = mat2;
            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    xv = diff(xv);
                    x[i + 1] = xv[xv.Count - 1];
                    convL = convolution(convL, mat2, conv_type);
                }
            }
            Vector<double> xx = forecast_MA(xv, false, coef, nstep);
            Vector<double> prepend = x.SubVector(0, d);
            Vector<double> reverse_prepend = VectorReverse(prepend);
            Vector<double> forecasts = VB.Dense(nstep);
            forecasts[0] = xx[0] + reverse_prepend[0];
            for (int i = 1; i < nstep; i++)
            {
                forecasts[i] = xx[i] + forecasts[i - 1];
            }
            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    forecasts[0] = forecasts[0] + reverse_prepend[i];
                    for (int j = 1; j < nstep; j++)
                    {
                        forecasts[j] = forecasts[j] + forecasts[j - 1];
                    }
                }
            }

            double confidence = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
            Vector<double> psi = ARMA2MA(convL, theta, nstep);
            Vector<double> sd_temp = VB.Dense(nstep);
            // The interval scale is the sample standard deviation of the MA residuals of the
            // differenced series, not a sigma passed in.
            Vector<double> resid_arma = residual_MA(xv.ToArray(), false, coef);
            DescriptiveStatistics x_d = new DescriptiveStatistics(resid_arma);
            double std_dev = x_d.StandardDeviation;
            sd_temp[0] = std_dev;
            for (int i = 1; i < nstep; i++)
            {
                Vector<double> psi_temp2 = psi.SubVector(0, i + 1);
                double sqrt_val = Math.Sqrt(psi_temp2 * psi_temp2);
                sd_temp[i] = std_dev * sqrt_val;
            }
            sd_temp = confidence * sd_temp;

            lowerB = forecasts - sd_temp;
            upperB = forecasts + sd_temp;
            fcst = forecasts;
        }
        #endregion ARIMA_dq
        #region forecast_MA
        /// <summary>
        /// MA point forecasts. coef's last entry is not an MA term: it is the mean when intercept
        /// is true and is dropped otherwise. Residuals are rebuilt from x without removing a mean.
        /// Forecasts apply theta to the newest residuals with future residuals 0, so after
        /// theta_count steps the forecast is the constant.
        /// </summary>
        private Vector<double> forecast_MA(Vector<double> x, bool intercept, Vector<double> coef, int nstep)
        {
            int n_used = x.Count;
            double intercept2 = 0;
            int coef_count = coef.Count;
            int theta_count = coef_count - 1;
            Vector<double> theta = coef;
            if (intercept)
            {
                intercept2 = coef[theta_count];
                theta_count = theta_count - 1;
                theta = coef.SubVector(0, theta_count);
            }
            else
            {
                theta = coef.SubVector(0, theta_count);
            }
            Vector<double> x_temp = x.Clone();
            for (int i = 1; i < n_used; i++)
            {
                for (int j = 0; j < Math.Min(i, theta_count); j++)
                {
                    x_temp[i] = x_temp[i] - theta[j] * x_temp[i - j - 1];
                }
            }

            Vector<double> x_fcst = new DenseVector(nstep);
            Vector<double> prepend = x_temp.SubVector(x_temp.Count - theta_count, theta_count);
            Vector<double> reverse_theta = VectorReverse(theta);
            for (int i = 0; i < nstep; i++)
            {
                x_fcst[i] = intercept2 + (reverse_theta * prepend);
                DenseVector prepend_t = new DenseVector(theta_count + 1);
                prepend_t.SetSubVector(0, theta_count, prepend);
                prepend = prepend_t.SubVector(1, theta_count);
            }
            return x_fcst;
        }
        #endregion

        #region residual_MA
        /// <summary>
        /// Residuals e_i = y_i - sum_{j&lt;min(i,q)} theta_{j+1} e_{i-j-1}, where y is the data
        /// minus the constant and e_0 = y_0. For example, theta = [0.5] and y = [1, 2, 3] give e =
        /// [1, 1.5, 2.25]. As in forecast_MA, the last coef entry is not an MA term.
        /// </summary>
        private Vector<double> residual_MA(double[] data, bool intercept, Vector<double> coef)
        {
            DenseVector data_new = new DenseVector(data);
            int data_dim = data_new.Count;
            int theta_count;
            double intercept2 = 0;
            int coef_count = coef.Count;
            theta_count = coef_count - 1;
            Vector<double> theta = coef;
            if (intercept)
            {
                intercept2 = coef[theta_count];
                theta_count = theta_count - 1;
                theta = coef.SubVector(0, theta_count);
            }
            Vector<double> x_temp = data_new.Clone() - intercept2;
            for (int i = 1; i < data_dim; i++)
            {
                for (int j = 0; j < Math.Min(i, theta_count); j++)
                {
                    x_temp[i] = x_temp[i] - theta[j] * x_temp[i - j - 1];
                }
            }
            return x_temp;
        }
        #endregion
        #endregion forecast
        #region MA
        /// <summary>
        /// Two-stage regression for ARMA(p, q). An AR of order m = max(p, q) + 1 gives residuals
        /// that serve as innovation estimates. Then y_t minus the mean is regressed on p lagged
        /// demeaned values and q lagged innovations through the normal equations. Returns [phi...,
        /// theta...], plus the sample mean when intercept is true. If any step throws, a vector of
        /// the same length filled with zeros is returned.
        /// </summary>
        public Vector<double> hannan_rissen_estimation(Vector<double> data, int p, int q, bool intercept)
        {
            Matrix<double> ma_coef = new DenseMatrix(p + q, 1);
            Vector<double> coef_hat = new DenseVector(p + q);

            int ar_used = Math.Max(p, q) + 1;
            Vector<double> y_ols_save = new DenseVector(ar_used);
            Vector<double> res_save = new DenseVector(1);
            Vector<double> x_save = new DenseVector(1);
            double x_mean = 0;
            double sigma2_e = 0;
            try
            {
                // The out arguments bind by position: y_ols_save gets the AR coefficients,
                // res_save the standard errors, and x_save the residuals aligned to the data,
                // leading zeros included. x_mean is the implied process mean.
                AR_OLS(data, ar_used, intercept, out y_ols_save, out res_save, out x_save, out x_mean, out sigma2_e);
                // Rows start at index m + q so the deepest MA lag still reads from within x_save.
                // Example p = 1, q = 1: m = 2, and the first row targets data[3] with regressors
                // data[2] and residual 2.
                Matrix<double> y_mat = new DenseMatrix(data.Count - (ar_used + q), 1);
                for (int i = 0; i < y_mat.RowCount; i++)
                {
                    y_mat[i, 0] = data[ar_used + q + i] - x_mean;
                }
                Matrix<double> X_mat = new DenseMatrix(data.Count - ar_used - q, p + q);

                for (int i = 0; i < data.Count - ar_used - q; i++)
                {
                    for (int j = p; j > 0; j--)
                    {
                        // Column j - 1 holds lag j of the demeaned data.
                        X_mat[i, j - 1] = data[ar_used + q + i - j] - x_mean;
                    }
                }
                for (int i = 0; i < data.Count - ar_used - q; i++)
                {
                    for (int j = (p + q); j > p; j--)
                    {
                        // For j > p, column j - 1 holds lag j - p of the AR residuals.
                        X_mat[i, j - 1] = x_save[ar_used + q + p + i - j];
                    }
                }
                ma_coef = X_mat.Transpose().Multiply(X_mat).Inverse().Multiply(X_mat.Transpose()).Multiply(y_mat);
                for (int i = 0; i < ma_coef.RowCount; i++)
                {
                    coef_hat[i] = ma_coef[i, 0];
                }

                if (intercept)
                {
                    DenseVector new_coef = new DenseVector(p + q + 1);
                    for (int i = 0; i < (p + q); i++)
                    {
                        new_coef[i] = coef_hat[i];
                    }
                    DescriptiveStatistics x_data = new DescriptiveStatistics(data); // mean of data
                    new_coef[p + q] = x_data.Mean;
                    coef_hat = new_coef;

                }
            }
            catch
            {
                if (intercept)
                {
                    DenseVector new_coef = new DenseVector(p + q + 1);
                    for (int i = 0; i < (p + q); i++)
                    {
                        new_coef[i] = 0;
                    }
                    coef_hat = new_coef;
                }
                else
                {
                    for (int i = 0; i < coef_hat.Count; i++)
                    {
                        coef_hat[i] = 0;
                    }
                }
            }
            return coef_hat;
        }

        #endregion MA

        #region ARIMA_forecast
        private void ARIMA_forecast_Old(double[] data, int p, int d, int q,
            Vector<double> coef, int nstep, out Vector<double> f_cst, out Vector<double> lowerB,
            out Vector<double> upperB, double sigma, double ci = 0.95)
        {
            VectorBuilder<double> VB = Vector<double>.Build;
            int n_data = data.Length;
            Vector<double> phi = coef.SubVector(0, p);
            Vector<double> theta = coef.SubVector(p, q);
            double sigma_e = sigma;
            DenseVector data_new = new DenseVector(data);
            Vector<double> x = VB.Dense(d + 1);
            // assign initial start x values;
            x[0] = data[n_data - 1];
            Vector<double> xv = diff(data_new);
            x[1] = xv[xv.Count - 1];
            Vector<double> mat2 = VB.Dense(new double[] { 1, -1 });

            string conv_type = "full";

            Vector<double> convL = mat2;
            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    xv = diff(xv);
                    x[i + 1] = xv[xv.Count - 1];
                    convL = convolution(convL, mat2, conv_type);
                }
            }
            Vector<double> resid_arima = residuals_ARMA(xv.ToArray(), p, q, coef, false);
            Vector<double> xx = ARMA_forecast(xv.ToArray(), p, q, coef, false, resid_arima, nstep);
            Vector<double> prepend = x.SubVector(0, d);
            Vector<double> reverse_prepend = VectorReverse(prepend);
            Vector<double> forecasts = VB.Dense(nstep);
            forecasts[0] = xx[0] + reverse_prepend[0];
            for (int i = 1; i < nstep; i++)
            {
                forecasts[i] = xx[i] + forecasts[i - 1];
            }
            if (d > 1)
            {
                for (int i = 1; i < d; i++)
                {
                    forecasts[0] = forecasts[0] + reverse_prepend[i];
                    for (int j = 1; j < nstep; j++)
                    {
                        forecasts[j] = forecasts[j] + forecasts[j - 1];
                    }
                }
            }
            double confidence = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
            Vector<double> tempvec = VB.Dense(p + 1);
            tempvec[0] = 1;
            tempvec.SetSubVector(1, p, -phi);
            Vector<double> arL = convolution(tempvec, convL, conv_type);
            Vector<double> arL2 = -arL.SubVector(1, arL.Count - 1);
            Vector<double> psi = ARMA2MA(arL2, theta, nstep);
            Vector<double> sd_temp = VB.Dense(nstep);
            sd_temp[0] = sigma_e;
            for (int i = 1; i < nstep; i++)
            {
                Vector<double> psi_temp = psi.SubVector(0, i + 1);
                double sqrt_val = Math.Sqrt(psi_temp * psi_temp);
                sd_temp[i] = sigma_e * sqrt_val;
            }
            sd_temp = confidence * sd_temp;
            lowerB = forecasts - sd_temp;
            upperB = forecasts + sd_temp;
            f_cst = forecasts;
        }
        /// <summary>
        /// Forecasts nstep values on the original scale. data is differenced d times and the
        /// differenced series is forecast by ARMA_forecast_New. The forecasts are then integrated
        /// back by running sums anchored on the last value of each difference level, deepest level
        /// first. Intervals come from Arima_Confidence, with sig_squre as the innovation variance.
        /// Example d = 2, data [1, 4, 9, 16]: second differences [2, 2] forecast as [2, 2]
        /// integrate to [9, 11] and then [25, 36].
        /// </summary>
        public Vector<double> ARIMA_forecast_New(double[] data, int p, int d, int q,
            Vector<double> coef, bool intercept, Vector<double> residuals, int nstep, double sig_squre, double ci,
            out Vector<double> lowerB, out Vector<double> upperB)
        {
            ARIMA current_wrapper = new ARIMA();
            DenseVector diff_data = new DenseVector(1);
            if (d > 0)
            {
                diff_data = (DenseVector)(diff2(data, d, 1));
            }
            else
            {
                diff_data = (DenseVector)(data);
            }


            DenseVector train_data_diff = diff_data;
            // Forecasts of the differenced series. residuals must belong to that same differenced
            // series.
            Vector<double> f_fcst = current_wrapper.ARMA_forecast_New(train_data_diff, p, q, coef, intercept,
                residuals, nstep);
            double[] temp_data = data;
            double[] diff_train = new double[d];
            // diff_train[i] is the last value of the i-th difference; for [1, 4, 9, 16] that is
            // 16, then 7.
            for (int i = 0; i < d; i++)
            {
                diff_train[i] = temp_data[temp_data.GetLength(0) - 1];
                temp_data = diff(temp_data, 1);
            }

            for (int i = 0; i < d; i++)
            {
                // Deepest level first: diff_train[d - 1] anchors the first running sum.
                double temp = diff_train[d - 1 - i];
                f_fcst = current_wrapper.cumsum_Vec(f_fcst);
                for (int j = 0; j < f_fcst.Count; j++)
                {
                    f_fcst[j] = f_fcst[j] + temp;
                }
            }
            current_wrapper.Arima_Confidence(coef, p, d, q, nstep, sig_squre, ci, f_fcst, out lowerB, out upperB);
            return f_fcst;
        }
        /// <summary>
        /// Point forecasts for the four combinations of p and q being zero or positive. When
        /// intercept is true, the trailing coefficient is used as the mean. With AR terms it
        /// becomes the constant c = mean (1 - sum phi); in the pure MA and white-noise cases it is
        /// used as is. Future residuals are 0, and earlier forecasts feed the AR window. Example
        /// AR(1), phi = 0.5, mean 10, last value 12: c = 5, and the forecasts are 11 then 10.5.
        /// </summary>
        public Vector<double> ARMA_forecast_New(Vector<double> data, int p, int q,
            Vector<double> coef, bool intercept, Vector<double> residuals, int nstep)
        {
            Vector<double> data_new = data;
            VectorBuilder<double> VB = Vector<double>.Build;
            Vector<double> f_cst = VB.Dense(nstep);
            double intercept2 = 0;
            if (p > 0 && q > 0)
            {
                Vector<double> phi = coef.SubVector(0, p);
                Vector<double> theta = coef.SubVector(p, q);
                if (intercept)
                {
                    phi = coef.SubVector(0, p);
                    theta = coef.SubVector(p, q);
                    intercept2 = coef[coef.Count - 1];
                }
                // Converts the mean into the constant; this stays 0 when there is no intercept.
                intercept2 = intercept2 * (1 - phi.Sum());

                Vector<double> reverse_phi = VectorReverse(phi);
                Vector<double> reverse_theta = VectorReverse(theta);
                Vector<double> prepend_data = data_new.SubVector(data_new.Count - p, p);
                Vector<double> prepend_residuals = residuals.SubVector(residuals.Count - q, q);
                for (int i = 0; i < nstep; i++)
                {
                    f_cst[i] = intercept2 + (reverse_phi * prepend_data) + (reverse_theta * prepend_residuals);

                    DenseVector prepend_temp = new DenseVector(p + 1);
                    DenseVector prepend_temp_resid = new DenseVector(q + 1);
                    prepend_temp.SetSubVector(0, p, prepend_data);
                    prepend_temp_resid.SetSubVector(0, q, prepend_residuals);
                    prepend_temp[p] = f_cst[i];
                    prepend_temp_resid[q] = 0;
                    prepend_data = prepend_temp.SubVector(1, p);
                    prepend_residuals = prepend_temp_resid.SubVector(1, q);
                }
            }
            else if (p == 0 && q > 0)
            {
                p = 0;
                Vector<double> theta = coef.SubVector(p, q);
                if (intercept)
                {
                    theta = coef.SubVector(p, q);
                    intercept2 = coef[coef.Count - 1];
                }

                Vector<double> reverse_theta = VectorReverse(theta);
                Vector<double> prepend_residuals = residuals.SubVector(residuals.Count - q, q);
                for (int i = 0; i < nstep; i++)
                {
                    f_cst[i] = intercept2 + (reverse_theta * prepend_residuals);

                    DenseVector prepend_temp = new DenseVector(q + 1);
                    prepend_temp.SetSubVector(0, q, prepend_residuals);
                    prepend_temp[q] = 0;
                    prepend_residuals = prepend_temp.SubVector(1, q);
                }
            }
            else if (p > 0 && q == 0)
            {
                Vector<double> phi = coef.SubVector(0, p);
                if (intercept)
                {
                    phi = coef.SubVector(0, p);
                    intercept2 = coef[coef.Count - 1];
                }
                intercept2 = intercept2 * (1 - phi.Sum());

                Vector<double> reverse_phi = VectorReverse(phi);
                Vector<double> prepend_data = data_new.SubVector(data_new.Count - p, p);
                for (int i = 0; i < nstep; i++)
                {
                    f_cst[i] = intercept2 + (reverse_phi * prepend_data);

                    DenseVector prepend_temp = new DenseVector(p + 1);
                    prepend_temp.SetSubVector(0, p, prepend_data);
                    prepend_temp[p] = f_cst[i];
                    prepend_data = prepend_temp.SubVector(1, p);
                }
            }
            else if (p == 0 && q == 0)
            {
                if (intercept)
                {
                    intercept2 = coef[coef.Count - 1];
                }
                for (int i = 0; i < nstep; i++)
                {
                    f_cst[i] = intercept2;
                }
            }
            else
            {
                // Reached only for negative orders, where every forecast is NaN.
                for (int i = 0; i < nstep; i++)
                {
                    f_cst[i] = System.Double.NaN;
                }
            }
            return f_cst;
        }
        #endregion ARIMA_forecast
        #region additional_functions

        /// <summary>
        /// Evaluates (1 + theta_1 z + ... + theta_q z^q) / ((1 - phi_1 z - ... - phi_p z^p)(1 -
        /// z)^d) from the static *_taylor fields. Its Taylor coefficients at 0 are the psi weights.
        /// The loop adds factors only for d_taylor &gt; 1, so for d_taylor &gt;= 1 the result has
        /// d_taylor factors of (1 - z). For example, with no ARMA terms and d = 1 it is 1/(1 - z),
        /// whose coefficients are all 1.
        /// </summary>
        public static double z_expand(double z)
        {
            // numerator
            double num1 = 1;
            if (q_taylor > 0)
            {
                for (int i = 0; i < q_taylor; i++)
                {
                    num1 = num1 + theta_taylor[i] * System.Math.Pow(z, (i + 1));
                }
            }
            // first part of denominator
            double denom1 = 1;
            if (p_taylor > 0)
            {
                for (int i = 0; i < p_taylor; i++)
                {
                    denom1 = denom1 - phi_taylor[i] * System.Math.Pow(z, (i + 1));
                }
            }
            // second part of denominator
            double denom2a = 1 - z;
            double denom2 = 1 - z;
            if (d_taylor > 1)
            {
                for (int i = 1; i < d_taylor; i++)
                {
                    denom2 = denom2 * denom2a;
                }
            }

            return (num1 / (denom1 * denom2));
        }
        /// <summary>
        /// psi weights for an ARIMA model by numerical differentiation. After storing the
        /// coefficients in the static fields, it sets output[i] = (i-th derivative of z_expand at
        /// 0) / i!, using finite differences with i + 4 points. Once a derivative comes out
        /// negative, that weight and every later one are set to 1. Returns k weights, starting with
        /// psi_0 = 1.
        /// </summary>
        public Vector<double> ARIMA2MA(Vector<double> phi, Vector<double> theta, int p, int d, int q, int k)
        {
            Vector<double> output = new DenseVector(k);
            p_taylor = p;
            q_taylor = q;
            d_taylor = d;
            if (p > 0)
            {
                phi_taylor = new double[p];
                for (int i = 0; i < p; i++)
                {
                    phi_taylor[i] = phi[i];
                }
            }
            else
            {
                // When p = 0 or q = 0, a single zero coefficient is stored so z_expand's arrays
                // are not empty.
                phi_taylor = new double[1];
                phi_taylor[0] = 0;
            }
            if (q > 0)
            {
                theta_taylor = new double[q];
                for (int i = 0; i < q; i++)
                {
                    theta_taylor[i] = theta[i];
                }
            }
            else
            {
                theta_taylor = new double[1];
                theta_taylor[0] = 0;
            }
            output[0] = 1;
            double denom = 1;
            bool sentinel = false;
            double derivative = 0.0;
            for (int i = 1; i < k; i++)
            {
                if (!sentinel)
                {
                    int x_stencil = 1;
                    // Centre index for the stencil: (i + 5)/2 when i + 4 is odd, (i + 4)/2 when it
                    // is even. i = 1 gives 5 points centred at index 3; i = 2 gives 6 points at
                    // index 3.
                    if (((i + 4) % 2) > 0)
                    {
                        x_stencil = (i + 5) / 2;
                    }
                    else
                    {
                        x_stencil = (i + 4) / 2;
                    }
                    NumericalDerivative nd = new NumericalDerivative(i + 4, x_stencil);
                    // denom accumulates i!, so output[i] is the i-th Taylor coefficient.
                    denom = denom * i;
                    derivative = nd.EvaluateDerivative(z_handle, 0, i);
                }

                if ((derivative < 0) || (sentinel))
                {
                    sentinel = true;
                    derivative = 1;
                    denom = 1;
                }
                output[i] = derivative / denom;
            }

            return output;
        }
        /// <summary>
        /// Interval bounds fcst plus or minus z sd_h, with sd_h^2 = sig_squre (psi_0^2 + ... +
        /// psi_h^2) accumulated step by step. psi comes from ARMA2MA when d = 0 and from ARIMA2MA
        /// otherwise; a missing AR or MA part is passed as a single 0. Example: sig_squre = 1, psi
        /// = (1, 0.5) and ci = 0.95 give half-widths 1.96 and 2.19.
        /// </summary>
        public void Arima_Confidence(
            Vector<double> coef, int p, int d, int q, int k, double sig_squre, double ci, Vector<double> fcst,
            out Vector<double> lowerB, out Vector<double> upperB)
        {
            double confidence = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
            Vector<double> phi = new DenseVector(p + 1);
            Vector<double> theta = new DenseVector(q + 1);
            if (p == 0)
            {
                double[] temp = new double[1];
                temp[0] = 0;
                phi = new DenseVector(temp);
            }
            else
            {
                phi = coef.SubVector(0, p);
            }

            if (q == 0)
            {
                double[] temp = new double[1];
                temp[0] = 0;
                theta = new DenseVector(temp);
            }
            else
            {
                theta = coef.SubVector(p, q);
            }

            Console.WriteLine("coef {0}", coef);
            Vector<double> psi = new DenseVector(k);
            if (d == 0)
            {
                psi = ARMA2MA(phi, theta, k);
            }
            else
            {
                psi = ARIMA2MA(phi, theta, p, d, q, k);
            }

            Console.WriteLine("Psi = {0}", psi);
            Vector<double> sd_temp = new DenseVector(k);
            double somesum = 0;
            somesum = psi[0] * psi[0];
            // sd_temp[i]^2 = sd_temp[i-1]^2 + sig_squre psi_i^2, a running sum of squared psi
            // weights.
            sd_temp[0] = System.Math.Sqrt(sig_squre * somesum);
            for (int i = 1; i < k; i++)
            {
                somesum = psi[i] * psi[i];
                sd_temp[i] = System.Math.Sqrt((sd_temp[i - 1] * sd_temp[i - 1]) + (sig_squre * somesum));
            }
            sd_temp = confidence * sd_temp;
            lowerB = fcst - sd_temp;
            upperB = fcst + sd_temp;
        }
        /// <summary>
        /// Holdout forecast. The first n_ofs values are the training set, and an order is chosen
        /// there by auto_arima, or (0, 0, 0) when there are fewer than three values. The model is
        /// refitted with arima_final, and ARIMA_forecast_New forecasts the remaining
        /// input_ori.Length - n_ofs values. Only the point forecasts are returned.
        /// </summary>
        public Vector<double> ARIMA_out_of_sample(double[] input_ori, int n_ofs)
        {
            DenseVector input_data = new DenseVector(input_ori);
            Vector<double> input_ofs = input_data.SubVector(0, n_ofs);
            double[] input = input_ofs.ToArray();
            int max_p = 5;
            int max_q = 5;
            int optimal_p = 0;
            int optimal_q = 0;
            int optimal_d = 0;
            if (input.GetLength(0) >= 3)
            {
                auto_arima(input, max_p, max_q, out optimal_p, out optimal_d, out optimal_q);
            }
            else
            {
                optimal_p = 0;
                optimal_q = 0;
                optimal_d = 0;
            }
            Console.WriteLine(" optimal_p = {0}", optimal_p);
            Console.WriteLine(" optimal_d = {0}", optimal_d);
            Console.WriteLine(" optimal_q = {0}", optimal_q);
            int p = optimal_p;
            int q = optimal_q;
            int d = optimal_d;
            // get auto_covariance parameters
            int maxLag = 20;
            double[] acv;
            bool intercept = true;
            bool drift = false;
            bool quad_drift = false;
            double[] input_new;
            if (d > 0)
            {
                // Differenced only to compute acv; arima_final receives the undifferenced training
                // data and differences it itself.
                input_new = diff2(input, d, 1);
                DenseVector input_new_vec = new DenseVector(input_new);
                Console.WriteLine(" testdidff2   {0}", input_new_vec);
            }
            else
            {
                input_new = input;
            }
            acv = AutoCovariance(input_new, maxLag);
            // check intercept
            if (d == 0)
            {
                intercept = true;
            }
            else
            {
                intercept = false;
            }
            double arima_AIC, arima_BIC, arima_AICc, arima_Sigma, arima_sigma_squre;
            Vector<double> arima_fin_coef, arima_resid, arima_coef_std_errors;
            bool arima_coef_stat_invert_test;
            double arima_p_value_bt;
            // With a single training value, the fit uses the whole of input_ori instead.
            if (input_ofs.Count > 1)
            {
                arima_final(input, acv, p, d, q, intercept, drift, quad_drift, out arima_AIC, out arima_BIC,
                out arima_AICc, out arima_Sigma, out arima_fin_coef, out arima_resid, out arima_coef_stat_invert_test,
                out arima_p_value_bt, out arima_sigma_squre, out arima_coef_std_errors);
            }
            else
            {
                arima_final(input_ori, acv, p, d, q, intercept, drift, quad_drift, out arima_AIC, out arima_BIC,
                out arima_AICc, out arima_Sigma, out arima_fin_coef, out arima_resid, out arima_coef_stat_invert_test,
                out arima_p_value_bt, out arima_sigma_squre, out arima_coef_std_errors);
            }
            int n_ofs_loc = input_ori.Length - n_ofs;
            Vector<double> fcst_sample = new DenseVector(n_ofs_loc);
            Vector<double> lowerB = new DenseVector(n_ofs_loc);
            Vector<double> upperB = new DenseVector(n_ofs_loc);
            double ci = 0.95;
            // arima_final returns a sigma, so it is squared here to give the variance
            // Arima_Confidence multiplies by the squared psi weights.
            arima_sigma_squre = arima_sigma_squre * arima_sigma_squre;
            // Forecasts from the end of the training data, using the training residuals for the MA
            // terms.
            fcst_sample = ARIMA_forecast_New(input, p, d, q, arima_fin_coef, intercept, arima_resid, n_ofs_loc,
                arima_sigma_squre, ci, out lowerB, out upperB);

            return fcst_sample;
        }
        #endregion additional_functions

        #region CI and std_error functions

        #region difference in llhood val
        private System.Func<double, double> test_fn = (x) => x * x * x;

        /// <summary>
        /// Delegate wrappers that let the numerical differentiation routines call the static
        /// functions. They take only the variable, which is why the model settings travel through
        /// static fields.
        /// </summary>
        private System.Func<double, double> z_handle = (z) => z_expand(z);

        private System.Func<double[], double> likelihood_handle = (z) => likelihood_expand(z);
        /// <summary>
        /// Negative Gaussian log-likelihood of the coefficient vector z on global_data_std_error,
        /// used by NumericalHessian. z is read as AR terms, MA terms, then the mean when
        /// intercept_std_error is set. The mean becomes c = mean (1 - sum phi), the residuals
        /// follow the ARMA_residuals recursion, and sigma^2 = RSS / (n - 1). Returns n/2 ln(2 pi) +
        /// n/2 ln(sigma^2 + 1e-9) + RSS / (2 (sigma^2 + 1e-9)).
        /// </summary>
        public static double likelihood_expand(double[] z)
        {
            ARIMA current = new ARIMA();
            int data_dim = global_data_std_error.GetLength(0);
            double mean_val = 0;
            int mean_index;
            for (mean_index = 0; mean_index < data_dim; mean_index++)
            {
                mean_val += global_data_std_error[mean_index];
            }
            mean_val = mean_val / data_dim;
            // AR coefs
            Matrix<double> phi_form = new DenseMatrix(1, 1);
            if (p_std_error > 0)
            {
                phi_form = new DenseMatrix(p_std_error, 1);
                for (int i = 0; i < p_std_error; i++)
                {
                    phi_form[i, 0] = z[i];
                }
            }

            // MA coefs
            Matrix<double> theta_form = new DenseMatrix(1, 1);
            if (q_std_error > 0)
            {
                theta_form = new DenseMatrix(q_std_error, 1);
                for (int i = 0; i < (q_std_error); i++)
                {
                    theta_form[i, 0] = z[i + p_std_error];
                }
            }
            // intercept
            double intercept_val = 0;
            if (intercept_std_error)
            {
                intercept_val = z[p_std_error + q_std_error];
            }
            // drift
            double drift_val = 0;
            // current is a newly built instance, so its drift flags hold their default false and
            // the drift terms stay 0.
            if (current.global_drift)
            {
                if (current.global_intercept)
                {
                    drift_val = z[(p_std_error + q_std_error) + 1];
                }
                else
                {
                    drift_val = z[(p_std_error + q_std_error)];
                }
            }
            // quad drift
            double quad_drift_val = 0;
            if (current.global_quad_drift)
            {
                if (current.global_intercept)
                {
                    if (current.global_drift)
                    {
                        quad_drift_val = z[(p_std_error + q_std_error) + 2];
                    }
                    else
                    {
                        quad_drift_val = z[(p_std_error + q_std_error) + 1];
                    }
                }
                else if (current.global_drift)
                {
                    quad_drift_val = z[(p_std_error + q_std_error) + 1];
                }
                else
                {
                    quad_drift_val = z[p_std_error + q_std_error];
                }
            }
            Matrix<double> residuals = new DenseMatrix(data_dim, 1);
            Matrix<double> prepend_phi = new DenseMatrix(1, 1);
            if (p_std_error > 0)
            {
                prepend_phi = new DenseMatrix(p_std_error, 1);
                for (int i = 0; i < p_std_error; i++)
                {
                    prepend_phi[i, 0] = 0;
                }
            }
            Matrix<double> prepend_theta = new DenseMatrix(1, 1);
            if (q_std_error > 0)
            {
                prepend_theta = new DenseMatrix(q_std_error, 1);
                for (int i = 0; i < q_std_error; i++)
                {
                    prepend_theta[i, 0] = 0;
                }
            }
            double intercept = 0;

            for (int i = 0; i < p_std_error; i++)
            {
                intercept = intercept + phi_form[i, 0];
            }
            // use this to adjust intercept for AR coefs
            double intercept1 = intercept_val * (1 - intercept);

            // As in ARMA_residuals, q - p leading zero slots keep the MA window in range when q >
            // p.
            int p_minus_q = 0;
            if ((p_std_error - q_std_error) < 0)
            {
                p_minus_q = Math.Abs(p_std_error - q_std_error);
            }
            Matrix<double> resid_arma = new DenseMatrix(data_dim + p_minus_q, 1);
            // invert phi
            Matrix<double> phi_invert;
            int i_inv;
            if (p_std_error > 0)
            {
                phi_invert = new DenseMatrix(p_std_error, 1);
                for (i_inv = 0; i_inv < p_std_error; i_inv++)
                {
                    phi_invert[i_inv, 0] = phi_form[i_inv, 0];
                }
                // Reversed to oldest first so the window products give phi_1 x_{t-1} + ... + phi_p
                // x_{t-p}.
                for (i_inv = 0; i_inv < p_std_error; i_inv++)
                {
                    phi_form[i_inv, 0] = phi_invert[((p_std_error - 1) - i_inv), 0];
                }
            }
            // invert theta
            Matrix<double> theta_invert;
            int i_inv2;
            if (q_std_error > 0)
            {
                theta_invert = new DenseMatrix(q_std_error, 1);
                for (i_inv2 = 0; i_inv2 < q_std_error; i_inv2++)
                {
                    theta_invert[i_inv2, 0] = theta_form[i_inv2, 0];
                }
                for (i_inv2 = 0; i_inv2 < q_std_error; i_inv2++)
                {
                    theta_form[i_inv2, 0] = theta_invert[((q_std_error - 1) - i_inv2), 0];
                }
            }
            for (int i = (p_std_error + p_minus_q); i < (data_dim + p_minus_q); i++)
            {
                if (p_std_error > 0 && q_std_error > 0)
                {
                    Matrix<double> phi_now = new DenseMatrix(p_std_error, 1);
                    for (int j = (i - p_std_error - p_minus_q); j < i - p_minus_q; j++)
                    {
                        phi_now[(j - (i - p_std_error - p_minus_q)), 0] = global_data_std_error[j];
                    }
                    Matrix<double> theta_now = new DenseMatrix(q_std_error, 1);
                    for (int j = (i - q_std_error); j < i; j++)
                    {
                        theta_now[(j - (i - q_std_error)), 0] = resid_arma[j, 0];
                    }
                    double arima_prod1 = (phi_now.Transpose() * phi_form)[0, 0];
                    double arima_prod2 = (theta_now.Transpose() * theta_form)[0, 0];
                    resid_arma[i, 0] = (global_data_std_error[i - p_minus_q] - (quad_drift_val * (i * i)) - (drift_val * i) - intercept1 - arima_prod1 - arima_prod2);
                }
                else if (p_std_error > 0 && q_std_error == 0)
                {
                    Matrix<double> phi_now = new DenseMatrix(p_std_error, 1);
                    for (int j = (i - p_std_error); j < i; j++)
                    {
                        phi_now[(j - (i - p_std_error)), 0] = global_data_std_error[j];
                    }
                    double arima_prod1 = (phi_now.Transpose() * phi_form)[0, 0];
                    resid_arma[i, 0] = (global_data_std_error[i - p_minus_q] - (quad_drift_val * (i * i)) - (drift_val * i) - intercept1 - arima_prod1);
                }
                else if (p_std_error == 0 && q_std_error > 0)
                {
                    Matrix<double> theta_now = new DenseMatrix(q_std_error, 1);
                    for (int j = (i - q_std_error); j < i; j++)
                    {
                        theta_now[(j - (i - q_std_error)), 0] = resid_arma[j, 0];
                    }
                    double arima_prod2 = (theta_now.Transpose() * theta_form)[0, 0];
                    resid_arma[i, 0] = (global_data_std_error[i - p_minus_q] - (quad_drift_val * (i * i)) - (drift_val * i) - intercept1 - arima_prod2);
                }
                else if (p_std_error == 0 && q_std_error == 0)
                {
                    resid_arma[i, 0] = (global_data_std_error[i - p_minus_q] - (quad_drift_val * (i * i)) - (drift_val * i) - intercept1);
                }
            }
            for (int i = 0; i < (data_dim); i++)
            {
                residuals[i, 0] = resid_arma[i + p_minus_q, 0];
            }

            // Example n = 101, RSS = 400: sigma^2 = 4, and the value is 50.5 ln(2 pi) + 50.5 ln 4
            // + 50 = 92.81 + 70.01 + 50 ≈ 212.8.
            double temp_fn = (residuals.Transpose() * residuals)[0, 0];
            double sigma_val = temp_fn / (data_dim - 1);
            double sigma_sqrt = System.Math.Sqrt(sigma_val);
            double llhood_val_nonCSS = -(data_dim / 2.0) * System.Math.Log((2 * Math.PI)) - ((data_dim / 2.0) * System.Math.Log((sigma_sqrt * sigma_sqrt) + Math.Pow(10, -9))) - (0.5 * (1 / ((sigma_sqrt * sigma_sqrt) + Math.Pow(10, -9))) * (residuals.Transpose() * residuals)[0, 0]);
            double new_llhood = -1.0 * llhood_val_nonCSS;
            return new_llhood;
        }
        #endregion

        #region computing standard error
        /// <summary>
        /// Standard errors from the observed information. It stores data, p, q and an intercept
        /// flag (set when there are more coefficients than p + q) in the static fields. It then
        /// evaluates the numerical Hessian of likelihood_expand at the fitted coefficients, inverts
        /// it and returns the square roots of the diagonal. A negative diagonal entry of the
        /// inverse gives NaN.
        /// </summary>
        public Vector<double> coefficient_std_errors(Vector<double> data, Vector<double> residuals,
            Vector<double> coefficients, double sigma, int p, int d, int q)
        {
            if (coefficients.Count > (p + q))
            {
                intercept_std_error = true;
            }
            else
            {
                intercept_std_error = false;
            }
            global_data_std_error = new double[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                global_data_std_error[i] = data[i];
            }
            p_std_error = p;
            q_std_error = q;

            NumericalHessian nh = new NumericalHessian();
            double[] coef = new double[coefficients.Count];
            for (int i = 0; i < coefficients.Count; i++)
            {
                coef[i] = coefficients[i];
            }
            // NumericalHessian calls likelihood_handle many times, so the static fields set above
            // must stay unchanged during this call.
            double[,] like_hess = nh.Evaluate(likelihood_handle, coef);
            Matrix<double> store_like_hess = new DenseMatrix(coefficients.Count, coefficients.Count);
            for (int i = 0; i < like_hess.GetLength(0); i++)
            {
                for (int j = 0; j < like_hess.GetLength(0); j++)
                {
                    store_like_hess[i, j] = like_hess[i, j];
                }
            }
            Matrix<double> W = store_like_hess.Inverse();
            Vector<double> z_stat = new DenseVector(coefficients.Count);
            for (int i = 0; i < coefficients.Count; i++)
            {
                z_stat[i] = System.Math.Sqrt(W[i, i]);
            }


            return z_stat;
        }
        #endregion
        #endregion
        #endregion functionsAndStructures

        /// <summary>
        /// Nothing to initialise: dlib_estimation fills the instance fields before each native
        /// call.
        /// </summary>
        public ARIMA()
        {
        }
    }
}
