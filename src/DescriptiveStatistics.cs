/*
 * Computes summary statistics over a list of doubles. DescriptiveStats holds a reference to the
 * caller's list, set through the constructor or SetData, and that must happen before Analyze or
 * AnalyzePercentile is called. Analyze writes its results into the DescriptiveResult exposed as
 * Result, while the percentile methods return their value directly. Analyze makes one pass for the
 * extremes, sum, product and sum of reciprocals, then a second pass over deviations from the mean.
 */
using System;

namespace DDDAnalystSampleTools
{
    public class DescriptiveResult
    {
        public uint Count;
        public double Sum;
        public double Mean;
        public double GeometricMean;
        public double HarmonicMean;
        public double Min;
        public double Max;
        public double Range;
        public double Variance;
        public double StdDev;
        public double Skewness;
        public double Kurtosis;
        public double IQR;
        public double Median;
        public double FirstQuartile;
        public double ThirdQuartile;
        
        internal System.Collections.Generic.List<double> sortedData;

        /// <summary>
        /// Sum of absolute deviations and sum of squared deviations from the mean, both taken from
        /// Analyze's second pass.
        /// </summary>
        internal double SumOfError;
        internal double SumOfErrorSquare;
    }

    #region DescriptiveStats
    /// <summary>
    /// Works on the list it was given rather than a copy, so sorting in AnalyzePercentile reorders
    /// the caller's data.
    /// </summary>
    internal class DescriptiveStats
    {
        System.Collections.Generic.List<double> data;
        System.Collections.Generic.List<double> sortedData;

        public DescriptiveResult Result = new DescriptiveResult();

        public DescriptiveStats()
        {

        }

        public DescriptiveStats(System.Collections.Generic.List<double> dataVariable)
        {
            data = dataVariable;
        }

        public void SetData(System.Collections.Generic.List<double> dataVariable)
        {
            data = dataVariable;
        }

        /// <summary>
        /// For data 1, 2, 3: Sum is 6 and Mean is 2. The squared deviations total 1 + 0 + 1 = 2, so
        /// Variance is 2 / 2 = 1 and StdDev is 1. GeometricMean is 6^(1/3) ≈ 1.817 and HarmonicMean
        /// is 3 / (1 + 0.5 + 0.333) ≈ 1.636. An empty list gives Count 0 and a Mean of 0 / 0, which
        /// is NaN.
        /// </summary>
        public void Analyze(bool bSkewness = false, bool bKurtosis = false)
        {
            //ensure these initial values
            Result.Count = 0;
            Result.Min = Result.Max = Result.Range = Result.Mean = Result.Sum = Result.StdDev = Result.Variance = 0;
            double sumOfSquares = 0;
            double varSum = 0;
            double[] sw = new double[data.Count];

            double multsum = 1;
            double sumrecip = 0;
            for (int i = 0; i < data.Count; i++)
            {
                //first of all calculate the basic statistics data except for sqrt and variance
                if (i == 0)
                {
                    Result.Min = data[i];
                    Result.Max = data[i];
                    Result.Mean = data[i];
                    Result.Range = 0;
                }
                else
                {
                    if (data[i] < Result.Min)
                    {
                        Result.Min = data[i];
                    }
                    if (data[i] > Result.Max)
                    {
                        Result.Max = data[i];
                    }

                }
                Result.Sum += data[i];
                sw[i] = System.Math.Pow(data[i], 2);
                sumOfSquares += sw[i];

                multsum *= data[i];
                sumrecip += (1 / data[i]);
            } //end for

            Result.Count = (uint)data.Count;
            double dataCount = Result.Count;
            Result.Mean = Result.Sum / dataCount;
            // The geometric mean is the nth root of the running product, and the harmonic mean is
            // n over the sum of reciprocals. A zero value makes that sum infinite, so HarmonicMean
            // becomes 0.
            Result.GeometricMean = System.Math.Pow(multsum, (1 / (dataCount)));
            Result.HarmonicMean = 1 / (sumrecip / dataCount);

            Result.Range = Result.Max - Result.Min;

            double sumofError = 0;
            double sumofErrorSquare = 0;
            double sumofErrorCube = 0;
            double sumofErrorQuad = 0;

            for (int i = 0; i < data.Count; i++)
            {
                double error = data[i] - Result.Mean;
                double error2 = error * error;
                double error3 = error2 * error;
                double error4 = error3 * error;

                sumofError += System.Math.Abs(error);
                sumofErrorSquare += error2;
                sumofErrorCube += error3;
                sumofErrorQuad += error4;
            }

            Result.SumOfError = sumofError;
            Result.SumOfErrorSquare = sumofErrorSquare;
            varSum = sumofErrorSquare;

            // Sample variance divides by Count - 1, so a single value gives 0 / 0, which is NaN.
            Result.Variance = varSum / (Result.Count - 1.0);
            Result.StdDev = System.Math.Sqrt(Result.Variance);

            //skew
            if (bSkewness)
            {
                double skewSum = 0;
                for (int i = 0; i < data.Count; i++)
                {
                    skewSum += System.Math.Pow((data[i] - Result.Mean), 3);
                }
                // Summed cubed deviations divided by (n - 1) times StdDev cubed. Kurtosis below
                // uses fourth powers the same way, with no 3 subtracted.
                Result.Skewness = skewSum / ((data.Count - 1) * ((System.Math.Pow(Result.StdDev, 3))));
            }

            if (bKurtosis)
            {
                //kurt
                double kurtSum = 0;
                for (int i = 0; i < data.Count; i++)
                {
                    kurtSum += System.Math.Pow((data[i] - Result.Mean), 4);
                }
                Result.Kurtosis = kurtSum / ((data.Count - 1) * (System.Math.Pow(Result.StdDev, 4)));
            }
        }

        /// <summary>
        /// Analyzes the percentile.
        /// </summary>
        /// <param name="percent">The quartile/percent.</param>
        /// <returns>The value</returns>
        public double AnalyzePercentile(double percent, bool needsSort)
        {
            // List.Sort reorders the referenced list in place; pass false only when the data is
            // already ascending.
            if (needsSort)
            {
                data.Sort();
            }
            return Percentile(data, percent);
        }

        /// <summary>
        /// Returns the percentile of a sorted data set
        /// </summary>
        /// <param name="p">The percent: 1, 50, 75, etc.</param>
        public double Percentile(System.Collections.Generic.List<double> sortedData, double p)
        {

            // Returns the last value if 'p' is 100%
            if (p >= 100.0)
            {
                return sortedData[sortedData.Count - 1];
            }

            // p100 is the 1-based fractional rank (n - 1) * p / 100 + 1, and the result
            // interpolates between the value at that rank's floor and the next one. For 10, 20,
            // 30, 40 and p = 50: p100 = 2.5, d1 = 20, d2 = 30, fd = 0.5, result 25. For p = 25,
            // p100 = 1.75 and the result is 17.5. The separate rank i only picks the branch; below
            // 1 it reads the first two values, which needs at least two entries.
            double i = ((sortedData.Count + 1) * p) / 100.0;
            double d1 = 0;
            double d2 = 0;
            double p100 = (p / 100.0) * (sortedData.Count - 1) + 1;

            if (i >= 1)
            {
                d1 = sortedData[(int)System.Math.Floor(p100) - 1];
                d2 = sortedData[(int)System.Math.Floor(p100)];
            }
            else
            {
                d1 = sortedData[0];
                d2 = sortedData[1];
            }

            // Compute the percentile
            if (d1 == d2)
            {
                return d1;
            }

            double fd = p100 - System.Math.Floor(p100);
            return (d1 + (fd * (d2 - d1)));
        }
    }
    #endregion
}
