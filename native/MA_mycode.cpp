// MA_mycode: the native optimiser that ARIMA.dlib_estimation calls through optimise()
// (DllImport "MA_mycode.dll", Cdecl, entry point min_wrapper). It fits the coefficients
// [phi_1..phi_p, theta_1..theta_q, mean?, drift?, quad_drift?] by minimising the negative
// Gaussian log-likelihood of the conditional residuals, with sigma^2 concentrated out as RSS/n.
// dlib's derivative-free find_min_bobyqa (find_min_single_variable for one coefficient) searches
// the AR and MA coefficients inside the stationary and invertible region; the mean and drifts,
// which enter the residuals linearly, are solved for by least squares at each step.
#include <dlib/optimization.h>
#include <algorithm>
#include <cmath>
#include <limits>
#include <vector>

namespace
{
    typedef dlib::matrix<double, 0, 1> column_vector;

    // Schur-Cohn step-down: true when 1 - c_1 z - ... - c_m z^m has every root outside the
    // unit circle, that is, when every reflection coefficient lies strictly inside (-1, 1).
    bool roots_outside_unit_circle(std::vector<double> c)
    {
        for (size_t m = c.size(); m > 0; m--)
        {
            double k = c[m - 1];
            if (!(std::abs(k) < 1))
            {
                return false;
            }
            std::vector<double> lower(m - 1);
            for (size_t j = 0; j + 1 < m; j++)
            {
                lower[j] = (c[j] + k * c[m - 2 - j]) / (1 - k * k);
            }
            c = lower;
        }
        return true;
    }

    struct arma_likelihood
    {
        int p;
        int q;
        std::vector<int> powers; // of t, for the mean (0), drift (1) and quad_drift (2) in use
        const double* Y;
        int n;
        mutable double best_value; // the lowest finite objective evaluated, and where
        mutable column_vector best_x;

        // Residual sum of squares as ARMA_residuals forms the residuals for the AR and MA
        // coefficients in x: the first p stay zero and the MA terms act on past residuals. The
        // constant mean * (1 - sum phi), drift * t and quad_drift * t^2 enter the residuals
        // linearly, so their least-squares values are solved for here and written to linear
        // (the constant first). Infinite when the AR or MA polynomial has a root on or inside
        // the unit circle.
        double rss(const column_vector& x, column_vector& linear) const
        {
            std::vector<double> phi(p), minus_theta(q);
            for (int i = 0; i < p; i++)
            {
                phi[i] = x(i);
            }
            for (int j = 0; j < q; j++)
            {
                minus_theta[j] = -x(p + j);
            }
            if (!roots_outside_unit_circle(phi) || !roots_outside_unit_circle(minus_theta))
            {
                return std::numeric_limits<double>::infinity();
            }
            const long m = powers.size();
            // Column 0 is the data less its AR terms, columns 1..m the regressors 1, t and t^2,
            // each run through the same MA recursion.
            dlib::matrix<double> filtered = dlib::zeros_matrix<double>(n, m + 1);
            for (int t = p; t < n; t++)
            {
                for (long c = 0; c <= m; c++)
                {
                    double value = c > 0 ? std::pow((double)t, powers[c - 1]) : Y[t];
                    for (int i = 1; c == 0 && i <= p; i++)
                    {
                        value -= phi[i - 1] * Y[t - i];
                    }
                    for (int j = 1; j <= q && j <= t; j++)
                    {
                        value += minus_theta[j - 1] * filtered(t - j, c);
                    }
                    filtered(t, c) = value;
                }
            }
            column_vector residuals = dlib::colm(filtered, 0);
            if (m > 0)
            {
                dlib::matrix<double> regressors = dlib::subm(filtered, 0, 1, n, m);
                linear = dlib::pinv(regressors) * residuals;
                residuals -= regressors * linear;
            }
            return dlib::sum(dlib::squared(residuals));
        }

        // n/2 ln(2 pi) + n/2 ln(sigma^2 + 1e-9) + RSS / (2 (sigma^2 + 1e-9)) with sigma^2 = RSS/n.
        double objective(double sum) const
        {
            if (!std::isfinite(sum))
            {
                return std::numeric_limits<double>::infinity();
            }
            double s2 = sum / n + 1e-9;
            return (n / 2.0) * std::log(2 * M_PI) + (n / 2.0) * std::log(s2) + sum / (2 * s2);
        }

        // What the optimiser sees: dlib fails on a non-finite value, so outside the region it
        // gets a value far above any likelihood instead.
        double operator()(const column_vector& x) const
        {
            column_vector linear;
            double value = objective(rss(x, linear));
            if (value < best_value)
            {
                best_value = value;
                best_x = x;
            }
            return std::isfinite(value) ? value : 1e10;
        }
    };
}

// ret[0..k-1] holds the start and receives the optimum, ret[k] holds the seed sigma and receives
// the fitted sigma (a standard deviation), ret[k+1] receives the objective at the optimum, which
// is also returned. A fit that fails gives NaN there; none throws across this boundary. d is
// passed through: Y arrives already differenced. The flags arrive as 4-byte BOOLs.
extern "C" double min_wrapper(int p, int q, int d, double* Y, int n, double* ret,
                              int intercept, int drift, int quad_drift)
{
    (void)d;
    const int k = p + q + (intercept ? 1 : 0) + (drift ? 1 : 0) + (quad_drift ? 1 : 0);
    try
    {
        arma_likelihood f = { p, q, std::vector<int>(), Y, n, std::numeric_limits<double>::infinity() };
        if (intercept) f.powers.push_back(0);
        if (drift) f.powers.push_back(1);
        if (quad_drift) f.powers.push_back(2);
        // Only the AR and MA coefficients are searched for; the rest follow from them. Those of
        // a polynomial with its roots outside the unit circle are bounded by binomial
        // coefficients, so by 2^p and 2^q.
        const int searched = p + q;
        column_vector x(searched), lower(searched), upper(searched);
        for (int i = 0; i < searched; i++)
        {
            double bound = std::ldexp(1.0, i < p ? p : q);
            x(i) = std::max(-bound, std::min(bound, ret[i]));
            lower(i) = -bound;
            upper(i) = bound;
        }
        try
        {
            if (searched == 1)
            {
                double x0 = x(0);
                auto along = [&](double v) { column_vector w(1); w(0) = v; return f(w); };
                dlib::find_min_single_variable(along, x0, lower(0), upper(0), 1e-9, 500, 0.1);
                x(0) = x0;
            }
            else if (searched > 1)
            {
                dlib::find_min_bobyqa(f, x, 2 * searched + 1, lower, upper, 0.1, 1e-6, 20000);
            }
        }
        catch (const dlib::error&)
        {
            // The search gives up once its evaluations are spent before it has closed in to
            // the accuracy asked for, as it can on a flat ridge at the edge of the region; the
            // best point it found inside the region stands. Without one the fit has failed.
            if (f.best_x.size() != searched)
            {
                throw;
            }
            x = f.best_x;
        }
        column_vector linear;
        double sum = f.rss(x, linear);
        double phi_sum = 0;
        for (int i = 0; i < searched; i++)
        {
            ret[i] = x(i);
            phi_sum += i < p ? x(i) : 0;
        }
        for (long i = 0; i < linear.size(); i++)
        {
            // The constant is mean * (1 - sum phi).
            ret[searched + i] = linear(i) / (i == 0 && intercept ? 1 - phi_sum : 1);
        }
        ret[k] = std::sqrt(sum / n);
        ret[k + 1] = f.objective(sum);
        return ret[k + 1];
    }
    catch (...)
    {
        ret[k + 1] = std::numeric_limits<double>::quiet_NaN();
        return ret[k + 1];
    }
}
