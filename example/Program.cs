/*
 * Reads one number per non-blank line of the file in argument one and fits an ARIMA model to the
 * first N points. It then forecasts the remaining points with 95% bounds. auto_arima picks p, d
 * and q. The autocovariance of the training series, differenced d times, goes with that order into
 * arima_final. The fitted coefficients, residuals and sigma from arima_final then feed
 * ARIMA_forecast_New. Standard output is muted while these library calls run and restored before
 * the report. The program exits with 2 on wrong usage, 1 on a bad file or N, and 0 after printing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

// Reads a series (one value a line), fits on its first N points with the order that auto_arima
// chooses, and forecasts the rest with 95% bounds.
// Usage: dotnet run --project example -- FILE N
class Program
{
    static int Main(string[] args)
    {
        // Anything other than exactly a file and N prints the usage and returns 2, before the file
        // is touched.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- FILE N");
            return 2;
        }
        double[] series;
        try
        {
            // Whitespace-only lines are skipped. InvariantCulture makes "." the decimal separator
            // on every machine locale, so "1,5" raises the FormatException handled below.
            series = File.ReadAllLines(args[0]).Where(line => line.Trim().Length > 0)
                .Select(line => double.Parse(line, CultureInfo.InvariantCulture)).ToArray();
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
        {
            Console.Error.WriteLine("cannot read the series in {0}: {1}", args[0], e.Message);
            return 1;
        }
        // N must leave at least one point to forecast. With 10 values N runs from 1 to 9, so h =
        // 10 - N runs from 9 down to 1. An empty file allows no N at all.
        if (!int.TryParse(args[1], out int n) || n < 1 || n >= series.Length)
        {
            Console.Error.WriteLine("N must be a whole number from 1 to {0}, leaving points to forecast", series.Length - 1);
            return 1;
        }

        double[] train = series.Take(n).ToArray();
        int h = series.Length - n;
        var model = new ARIMA.ARIMA();
        // The library reports its progress on standard output; the report below is what counts.
        TextWriter stdout = Console.Out;
        Console.SetOut(TextWriter.Null);
        model.auto_arima(train, 5, 5, out int p, out int d, out int q);
        // The autocovariance up to lag 20 is taken on the series differenced d times at lag 1, the
        // same input that arima_final is given in the tests.
        double[] acv = model.AutoCovariance(model.diff2(train, d, 1), 20);
        model.arima_final(train, acv, p, d, q, true, false, false, out double AIC, out _, out _, out _,
            out Vector<double> coef, out Vector<double> resid, out _, out double p_box, out double sigma,
            out Vector<double> std_errors);
        // The flag d == 0 asks for a mean only on an undifferenced series, matching the tests
        // where d > 0 fits no mean. The noise variance is passed as sigma squared.
        Vector<double> forecast = model.ARIMA_forecast_New(train, p, d, q, coef, d == 0, resid, h,
            sigma * sigma, 0.95, out Vector<double> lower, out Vector<double> upper);
        Console.SetOut(stdout);

        Console.WriteLine("ARIMA({0},{1},{2}) fitted on {3} points", p, d, q, n);
        // The names follow the coefficient layout [phi_1..phi_p, theta_1..theta_q, mean]. For p =
        // 2 and q = 1 this gives phi_1, phi_2, theta_1, mean. The loop runs over coef.Count, so
        // when d > 0 leaves out the mean, the last name goes unprinted.
        string[] names = Enumerable.Range(1, p).Select(i => "phi_" + i)
            .Concat(Enumerable.Range(1, q).Select(i => "theta_" + i)).Concat(new[] { "mean" }).ToArray();
        for (int i = 0; i < coef.Count; i++)
        {
            Console.WriteLine("  {0,-8} {1,10:F4}  (std. error {2:F4})", names[i], coef[i], std_errors[i]);
        }
        Console.WriteLine("AIC {0:F2}, Box-Ljung p-value {1:F3}", AIC, p_box);
        Console.WriteLine("{0,5} {1,10} {2,10} {3,10} {4,10}", "point", "forecast", "lower95", "upper95", "actual");
        for (int i = 0; i < h; i++)
        {
            // Points are numbered from 1 over the whole series, so the first forecast is point n +
            // 1 and is set beside series[n].
            Console.WriteLine("{0,5} {1,10:F3} {2,10:F3} {3,10:F3} {4,10:F3}", n + i + 1, forecast[i], lower[i], upper[i], series[n + i]);
        }
        return 0;
    }
}
