/*
 * Builds a principal-component basis for fixed-length sample vectors and compresses that basis and
 * the mean vector into a byte stream. Data supplies the samples; ComputeCovariance centres them
 * and forms the scatter matrix, and ComputeBasis stores its eigenvectors as the rows of _basis.
 * After that, GetCoefs projects a sample onto the basis and Decode maps coefficients back. The
 * encoders quantize _means and the first count basis rows in place, so afterwards those arrays
 * hold reconstructed values rather than the originals; BackupBasis and RestoreBasis bring the
 * unquantized values back between trials. Each encoder writes a small header and passes the
 * integer symbols to ArithCoder, and the Stream constructors read those layouts back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bluebit.MatrixLibrary;

namespace GeoLaplace
{
    public class PCA
    {
        /// <summary>
        /// Samples as rows: _data[i] is sample i, and every row is assumed to have the length of
        /// row 0.
        /// </summary>
        double[][] _data;
        /// <summary>
        /// Centred samples stored transposed as [feature][sample], the layout copied into the
        /// features × samples matrix; ComputeCovariance sets it back to null at its end.
        /// </summary>
        double[][] _dataNorm;
        /// <summary>
        /// Per-feature means. GetCoefs subtracts them and Decode adds them back, and the encoders
        /// overwrite them with their quantized reconstructions.
        /// </summary>
        double[] _means;
        /// <summary>
        /// Held as object and cast to the library Matrix on use; while it is null, ComputeBasis
        /// first derives it from _data.
        /// </summary>
        object _covarianceBB;

        /// <summary>
        /// _basis[i] is basis vector i, of length _sampleLength. Its entries come in interleaved
        /// groups of three, which the stride-three predictors, GetOriginal and Replace all rely on.
        /// </summary>
        double[][] _basis;

        /// <summary>
        /// Copies made by BackupBasis, so that the encoders' in-place quantization of _means and
        /// _basis can be undone with RestoreBasis.
        /// </summary>
        double[] _meanBackup;
        double[][] _basisBackup;

        /// <summary>
        /// Set by whichever of Data, CovarianceBlueBit, Basis or a decoding constructor ran last.
        /// </summary>
        int _sampleCount, _sampleLength;
        /// <summary>
        /// Eigenvalue i belongs to basis row i; both keep the order returned by the eigen solver.
        /// </summary>
        private double[] _eigenValues;
        bool useLaplaceMean;
        public double[][] Data
        {
            get
            {
                return _data;
            }
            set
            {
                // The setter reads value[0], so an empty array throws. A covariance that was
                // already computed is kept, so ComputeBasis goes on using it until it is replaced
                // or cleared.
                _data = value;
                _sampleCount = value.Length;
                _sampleLength = value[0].Length;
            }
        }

        /// <summary>
        /// When true, the stride-three EncodeBasisCobra codes the means without prediction, and
        /// codes only the entries below half their length.
        /// </summary>
        public bool UseLaplaceMean
        {
            get
            {
                return useLaplaceMean;
            }
            set
            {
                useLaplaceMean = value;
            }
        }

        bool use1DPrediction;

        /// <summary>
        /// Makes the flag-taking EncodeBasisCobra overload route to EncodeBasisCobra1D, whose
        /// predictors step back one entry instead of three.
        /// </summary>
        public bool Use1DPrediction
        {
            get { return use1DPrediction; }
            set { use1DPrediction = value; }
        }

        public double[] Means
        {
            get { return _means; }
            set { _means = value; }
        }

        /// <summary>
        /// Holds a value only between NormalizeData and the end of ComputeCovariance, so callers
        /// normally read null here.
        /// </summary>
        public double[][] DataCentered
        {
            get { return _dataNorm; }
        }

        public double[] EigenValues
        {
            get { return _eigenValues; }
        }

        public Bluebit.MatrixLibrary.Matrix CovarianceBlueBit
        {
            get
            {
                return (Bluebit.MatrixLibrary.Matrix)_covarianceBB;
            }
            set
            {
                // Setting a covariance directly lets ComputeBasis run without Data. The matrix is
                // treated as square, and its row count becomes the sample length.
                _covarianceBB = value;
                _sampleLength = value.Rows;
            }
        }

        public double[][] Basis
        {
            get { return _basis; }
            // The sample length follows the first row, so an empty array throws.
            set { _basis = value; _sampleLength = value[0].Length; }
        }

        public int SampleLength
        {
            get { return _sampleLength; }
        }

        public int SampleCount
        {
            get { return _sampleCount; }
        }

        public PCA()
        {

        }

        /// <summary>
        /// Reads a stream in the layout written by EncodeBasisCobra. The flag must match the one
        /// used when writing, because it decides whether three fitted parameters or one step per
        /// row follow the header.
        /// </summary>
        public PCA(Stream source, bool approximateQuantizations)
        {
            DecodeBasisCobra(source,approximateQuantizations);
        }

        public PCA(Stream source)
        {
            // Assumes the stream was written with approximated steps whenever it has more than
            // five rows.
            DecodeBasisCobra(source,true);
        }

        /// <summary>
        /// Mean absolute value of each of the first count coefficients over all samples; the
        /// encoders turn these averages into per-row quantization steps. Example: coefficients (2,
        /// −1) and (−4, 3) give (3, 2).
        /// </summary>
        private double[] GetSums(int count)
        {
            // calculate sums
            double[] sums = new double[count];
            for (int i = 0; i < _data.Length; i++)
            {
                double[] coefs = GetCoefs(_data[i], count);
                for (int j = 0; j < count; j++)
                {
                    sums[j] += Math.Abs(coefs[j]);
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] /= _data.Length;
            }
            return sums;
        }

        /// <summary>
        /// Computes the same averages from precomputed coefficients. It reads _data.Length rows, so
        /// allcoefs needs at least that many rows, and the width of row 0 sets how many averages
        /// come out.
        /// </summary>
        private double[] GetSums(double[][] allcoefs)
        {
            int count = allcoefs[0].Length;
            // calculate sums
            double[] sums = new double[count];
            for (int i = 0; i < _data.Length; i++)
            {
                double[] coefs = allcoefs[i];
                for (int j = 0; j < count; j++)
                {
                    sums[j] += Math.Abs(coefs[j]);
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] /= _data.Length;
            }
            return sums;
        }

        private double DotProduct(double[] v1, double[] v2)
        {
            double result = 0;
            for (int i = 0; i < v1.Length; i++)
            {
                result += v1[i] * v2[i];
            }
            return result;
        }

        /// <summary>
        /// Scales the vector in place to unit Euclidean length. A zero vector makes lenRec
        /// infinite, and every entry becomes NaN.
        /// </summary>
        private void Normalize(double[] vector)
        {
            double total = 0.0;
            int i;
            for (i = 0; i < vector.Length; i++)
            {
                total += vector[i] * vector[i];
            }
            double len = Math.Sqrt(total);
            double lenRec = 1.0 / len;
            for (i = 0; i < vector.Length; i++)
            {
                vector[i] *= lenRec;
            }
        }

        

        /// <summary>
        /// Inverse of GetOriginal: writes the values back into every third entry of basis row
        /// index, starting at offset.
        /// </summary>
        private void Replace(Vector reconstructed, int index, int offset)
        {
            for (int i = 0; i < reconstructed.Length; i++)
            {
                _basis[index][3 * i + offset] = reconstructed[i];
            }
        }

        /// <summary>
        /// Extracts one of the three interleaved channels of a basis row, at entries offset,
        /// offset+3, offset+6 and so on. A row of 300 entries yields 100 values.
        /// </summary>
        private Vector GetOriginal(int index, int offset)
        {
            double[] vector = new double[_basis[0].Length / 3];
            for (int i = 0; i < vector.Length; i++)
            {
                vector[i] = _basis[index][3 * i + offset];
            }
            return (Vector)vector;
        }

        /// <summary>
        /// Averages each feature over all samples, then stores every sample minus those means,
        /// transposed so that each _dataNorm row is one feature.
        /// </summary>
        private void NormalizeData()
        {
            _dataNorm = new double[_sampleLength][];
            for (int i = 0; i < _data[0].Length; i++)
            {
                _dataNorm[i] = new double[_sampleCount];
            }

            _means = new double[_sampleLength];

            for (int k = 0; k < _sampleLength; ++k)
            {
                for (int i = 0; i < _sampleCount; ++i)
                {
                    _means[k] += _data[i][k];
                }
                _means[k] /= _sampleCount;
            }
            for (int i = 0; i < _sampleCount; i++)
            {
                for (int j = 0; j < _sampleLength; j++)
                {
                    _dataNorm[j][i] = _data[i][j] - _means[j];
                }
            }
        }

        /// <summary>
        /// Eigen-decomposes the covariance and stores column i of the eigenvector matrix as
        /// _basis[i], with its eigenvalue in _eigenValues[i]. Only real parts are kept, and no
        /// sorting happens here. The encoders treat the first count rows as the ones to code.
        /// </summary>
        public void ComputeBasis()
        {
            if (_covarianceBB == null)
            {
                ComputeCovariance();
            }
            Bluebit.MatrixLibrary.Eigen eigen = new Bluebit.MatrixLibrary.Eigen((Bluebit.MatrixLibrary.Matrix)_covarianceBB);
            Bluebit.MatrixLibrary.Matrix eigenvectors = eigen.Eigenvectors.Real();
            Bluebit.MatrixLibrary.Vector eigenvalues = eigen.Eigenvalues.Real();
            // The library objects are disposed once their values have been copied into plain
            // arrays.
            eigen.Dispose(); eigen = null;

            _eigenValues = new double[_sampleLength];
            _basis = new double[_sampleLength][];
            for (int i = 0; i < _sampleLength; i++)
            {
                _eigenValues[i] = eigenvalues[i];
                _basis[i] = new double[_sampleLength];
                for (int j = 0; j < _sampleLength; j++)
                {
                    _basis[i][j] = eigenvectors[j, i];
                }
            }

            eigenvalues.Dispose(); eigenvalues = null;
            eigenvectors.Dispose(); eigenvectors = null;
        }

        /// <summary>
        /// Centring must come first because the covariance is built from _dataNorm. The centred
        /// copy is released afterwards, which is why DataCentered reads null after this call.
        /// </summary>
        public void ComputeCovariance()
        {
            NormalizeData();
            ComputeCovarianceBluebit();
            _dataNorm = null;
        }

        /// <summary>
        /// Forms X·Xᵀ from the centred features × samples matrix X. The result is not divided by
        /// the sample count, so every eigenvalue is scaled by that count while the eigenvectors
        /// stay the same.
        /// </summary>
        private void ComputeCovarianceBluebit()
        {
            Bluebit.MatrixLibrary.Matrix dataMatrix = new Bluebit.MatrixLibrary.Matrix(_sampleLength, _sampleCount);
            for (int i = 0; i < _sampleLength; i++)
            {
                for (int j = 0; j < _sampleCount; j++)
                {
                    dataMatrix[i, j] = _dataNorm[i][j];
                }
            }

            Bluebit.MatrixLibrary.Matrix dataMatrixT = dataMatrix.Transpose();
            _covarianceBB = dataMatrix * dataMatrixT;

            dataMatrix.Dispose(); dataMatrix = null;
            dataMatrixT.Dispose(); dataMatrixT = null;
        }

        /// <summary>
        /// Projects a sample onto the first numCoefs basis rows after subtracting the means:
        /// coefs[j] = Σ basis[j][i]·(v[i] − mean[i]). numCoefs must not exceed the number of basis
        /// rows.
        /// </summary>
        public double[] GetCoefs(double[] vector, int numCoefs)
        {
            double[] coefs = new double[numCoefs];
            int len = vector.Length;

            for (int j = 0; j < numCoefs; j++)
            {
                for (int i = 0; i < len; i++)
                {
                    coefs[j] += _basis[j][i] * (vector[i] - _means[i]);
                }
            }
            return coefs;
        }

        /// <summary>
        /// Asks for as many coefficients as the vector has entries, so it needs a square basis.
        /// </summary>
        public double[] GetCoefs(double[] vector)
        {
            return GetCoefs(vector, vector.Length);
        }

        /// <summary>
        /// One coefficient of the projection computed by GetCoefs, without building the whole
        /// array.
        /// </summary>
        public double GetCoef(double[] vector, int coefIndex)
        {
            double coef = 0;
            for (int i = 0; i < vector.Length; i++)
            {
                coef += _basis[coefIndex][i] * (vector[i] - _means[i]);
            }

            return coef;
        }

        /// <summary>
        /// Inverse of GetCoefs: adds encoded[i] times basis row i for each given coefficient, then
        /// adds the means, so components left out count as zero. Example: coefficient 2, row (0.6,
        /// 0.8) and means (1, 1) give (2.2, 2.6).
        /// </summary>
        public double[] Decode(double[] encoded)
        {
            double[] result = new double[_sampleLength];
            for (int i = 0; i < encoded.Length; i++)
            {
                for (int j = 0; j < _sampleLength; j++)
                {
                    result[j] += _basis[i][j] * encoded[i];
                }
            }

            for (int j = 0; j < _sampleLength; j++)
            {
                result[j] += _means[j];
            }

            return result;
        }

        /// <summary>
        /// Deep copy of the basis and means, taken before an encoder quantizes them in place.
        /// </summary>
        public void BackupBasis()
        {
            _basisBackup = new double[_basis.Length][];
            for (int i = 0; i < _basis.Length; i++)
            {
                _basisBackup[i] = new double[_basis[i].Length];
                for (int j = 0; j < _basis[i].Length; j++)
                {
                    _basisBackup[i][j] = _basis[i][j];
                }
            }

            _meanBackup = new double[_means.Length];
            for (int i = 0; i < _means.Length; i++)
            {
                _meanBackup[i] = _means[i];

            }
        }

        /// <summary>
        /// Copies the backup into the existing arrays element by element and reallocates _basis
        /// only when the backup has more rows, so references to the current arrays see the restored
        /// values. BackupBasis must have run first.
        /// </summary>
        public void RestoreBasis()
        {
            if(_basisBackup.Length>_basis.Length)
            {
                _basis = new double[_basisBackup.Length][];
                for(int i=0;i<_basis.Length;i++)
                {
                    _basis[i]=new double[_basisBackup[i].Length];
                }
            }
            for (int i = 0; i < _basis.Length; i++)
            {
                for (int j = 0; j < _basis[i].Length; j++)
                {
                    _basis[i][j] = _basisBackup[i][j];
                }
            }

            for (int i = 0; i < _means.Length; i++)
            {
                _means[i] = _meanBackup[i];
            }
        }

        /// <summary>
        /// Convenience overload using GetSums averages, order 1, predictor 5 and exact steps. It
        /// returns the bytes written, or a size estimate in bits when target is null.
        /// </summary>
        public double EncodeBasisCobra(Stream target, int count, double delta)
        {
            double[] sums = GetSums(count);
            double size = EncodeBasisCobra(count, 1, delta, target, sums, _data.Length, 5,false);
            return size;
        }

        /// <summary>
        /// Takes the averages from caller-supplied coefficients and uses order 3 with predictor 1,
        /// the polynomial extrapolation.
        /// </summary>
        public double EncodeBasisCobra(Stream target, int count, double delta, double[][] coefs)
        {
            double[] sums = GetSums(coefs);

            double size = EncodeBasisCobra(count, 3, delta, target, sums, _data.Length, 1,false);
            return size;
        }

        /// <summary>
        /// Chooses the stride-one or stride-three coder from Use1DPrediction, and passes delta on
        /// as the mean step base coefDelta.
        /// </summary>
        public double EncodeBasisCobra(int count, int order, double delta, Stream target, double[] sums, int pointCount, int predictor, bool approximateQuantizations)
        {
            if (use1DPrediction)
            {
                return EncodeBasisCobra1D(count, order, delta, target, sums, pointCount, predictor, delta, approximateQuantizations);
            }
            return EncodeBasisCobra(count, order, delta, target, sums, pointCount, predictor, delta, approximateQuantizations);
        }

        /// <summary>
        /// Always takes the stride-three coder with approximated steps, whatever Use1DPrediction
        /// says.
        /// </summary>
        public double EncodeBasisCobra(int count, int order, double delta, Stream target, double[] sums, int pointCount, int predictor)
        {
            return EncodeBasisCobra(count, order, delta, target, sums, pointCount, predictor, delta, true);
        }

        /// <summary>
        /// Quantizes the means and the first count basis rows with predictive coding in steps of
        /// three entries, then writes a header and the arithmetic-coded symbols. The step for each
        /// row comes from its share of the coefficient averages in sums. predictor selects a fitted
        /// linear predictor (0), polynomial extrapolation (1) or a quadratic fit (2); any other
        /// value predicts zero.
        /// </summary>
        public double EncodeBasisCobra(int count, int order, double delta, Stream target, double[] sums, int pointCount, int predictor, double coefDelta, bool approximateQuantizations)
        {
            // sqrt(1/L) for basis length L, about 0.0577 for L = 300; it only feeds the mean step
            // below.
            double sqrtPoints = Math.Sqrt(1.0 / _basis[0].Length);

            double totalSum = 0;
            for (int i = 0; i < sums.Length; i++)
            {
                totalSum += sums[i];
            }

            double[] quantWeights = new double[count];
            double safeDelta = delta;

            for (int i = 0; i < count; i++)
            {
                // The step for row i is delta·totalSum/sums[i], so rows with larger average
                // coefficients get finer steps. Example: sums (4, 2, 2) and delta 0.01 give steps
                // 0.02, 0.04 and 0.04. A zero average gives an infinite step.
                quantWeights[i] = safeDelta / (sums[i] / totalSum);
            }

            // approximate quantization weights
            double scale = 0, exponent = 0, offset = 0;
            // With more than five rows, fits log w = log scale + exponent·log(j+1) to the first
            // count/2 steps and replaces every step with that curve, so the header needs only
            // three numbers. Setting offset = w0 − scale makes the curve meet w0 exactly at i = 0,
            // because 1 raised to any exponent is 1. Predictor 3 instead gets the constant step
            // delta/sums[3].
            if (approximateQuantizations)
            {
                int bs = 2;
                if (count > 5)
                {
                    Matrix fit = new Matrix(count / bs, 2);
                    Matrix logWeights = new Matrix(count / bs, 1);

                    for (int j = 0; j < count / bs; j++)
                    {
                        fit[j, 0] = 1;
                        fit[j, 1] = Math.Log(j + 1);
                        logWeights[j, 0] = Math.Log(quantWeights[j]);
                    }

                    Matrix solution = fit.Solve(logWeights);
                    scale = Math.Exp(solution[0, 0]);
                    exponent = solution[1, 0];
                    offset = quantWeights[0] - scale;

                    for (int i = 0; i < count; i++)
                    {
                        if (predictor == 3)
                        {
                            quantWeights[i] = safeDelta / sums[3];
                        }
                        else
                        {
                            quantWeights[i] = Math.Pow(i + 1, exponent) * scale + offset;
                        }
                    }
                }
            }

            double ratWeight = 10000.0;

            // Caps every step at 10000 times the first, so a row with a tiny or zero average still
            // gets a finite step, though a coarse one.
            for (int i = 0; i < count; i++)
            {
                if (quantWeights[i] > ratWeight * quantWeights[0])
                {
                    quantWeights[i] = ratWeight * quantWeights[0];
                }
            }

            // Mean step built from three terms. Example: L = 4 (sqrtPoints 0.5), coefDelta 0.01,
            // w0 0.02 and sums[0] 4 give 0.005 + 0.08 + 0.0002 = 0.0852.
            double meanDelta = (sqrtPoints * coefDelta + quantWeights[0] * sums[0] + coefDelta * quantWeights[0]) / 1.0;

            Dictionary<int, int> counter = new Dictionary<int, int>();
            int startPos = 0;

            // Compute prediction info, i.e. matrix used for prediction
            Matrix x = null;

            // Predictor 0 fits one set of order weights shared by all kept rows. Each row of A
            // holds the entries 3, 6, … up to 3·order positions back, d holds the entry itself,
            // and A.Solve returns the weights x. Example: L = 300, order 2 and count 10 give 2940
            // rows.
            if (predictor == 0)
            {
                int length = _basis[0].Length - order * 3;
                int rows = (_basis[0].Length - order * 3) * count;
                Matrix A = new Matrix(rows, order);
                Matrix d = new Matrix(rows, 1);
                for (int j = 0; j < count; j++)
                {
                    for (int i = 0; i < length; i++)
                    {
                        int index = j * length + i;
                        d[index, 0] = _basis[j][i + order * 3];
                        for (int k = 0; k < order; k++)
                        {
                            A[index, k] = _basis[j][i + order * 3 - 3 * (k + 1)];
                        }
                    }
                }

                x = A.Solve(d);
                Matrix error = (A * x) - d;
            }

            // Encode header
            BinaryWriter writer = null;
            // Header: order as a byte; count and L as 16-bit values, so both must stay below
            // 65536; then either the three fitted numbers or count steps; then the mean step.
            // DecodeBasisCobra reads these fields in the same order.
            if (target != null)
            {
                // The returned size is the growth of the stream's Length, so the figure is right
                // only when writing starts at the end of the stream.
                startPos = (int)target.Length;
                writer = new BinaryWriter(target);
                writer.Write((byte)(order));
                writer.Write((ushort)(count));
                writer.Write((ushort)(_basis[0].Length));
                if (count > 5 && approximateQuantizations != false)
                {
                    writer.Write(exponent);
                    writer.Write(scale);
                    writer.Write(offset);
                }
                else
                {
                    for (int i = 0; i < quantWeights.Length; i++)
                    {
                        writer.Write(quantWeights[i]);
                    }
                }
                writer.Write(meanDelta);
            }

            // quantize/unquantize/predict/unpredict  and count symbols

            List<int> allVals = new List<int>();

            // The first 3·order means are coded directly, with rounding. Every later one is coded
            // as its difference from a prediction. Each entry is overwritten with its
            // reconstruction before it serves as a predictor, so the encoder predicts from the
            // same values a decoder rebuilds.
            if (!useLaplaceMean)
            {
                for (int j = 0; j < order * 3; j++)
                {
                    allVals.Add((int)Math.Round(_means[j] / meanDelta));
                    _means[j] = allVals[allVals.Count - 1] * meanDelta;
                }

                for (int j = order * 3; j < _basis[0].Length; j++)
                {
                    double prediction = 0;
                    if (predictor == 0)
                    {
                        for (int k = 1; k <= order; k++)
                        {
                            prediction += x[k - 1, 0] * _means[j - k * 3];
                        }
                    }
                    else if (predictor == 1)
                    {
                        // Predictor 1 extrapolates a polynomial through the same channel of
                        // earlier groups, using binomial weights. Example, order 2: 1.0 at j−6 and
                        // 1.2 at j−3 predict 1.4. Order 1 simply repeats the previous value.
                        if (order == 2)
                            prediction = _means[j - 3] * 2 - _means[j - 6];
                        else if (order == 3)
                            prediction = _means[j - 3] * 3 - _means[j - 6] * 3 + _means[j - 9];
                        else if (order == 4)
                            prediction = _means[j - 3] * 4 - _means[j - 6] * 6 + _means[j - 9] * 4 - _means[j - 12];
                        else if (order == 1)
                            prediction = _means[j - 3];
                    }
                    double difference = _means[j] - prediction;
                    // The residual is truncated toward zero rather than rounded like the start
                    // values, so a difference of −0.9 steps becomes 0.
                    int myVal = (int)(difference / meanDelta);
                    allVals.Add(myVal);
                    _means[j] = (prediction) + myVal * meanDelta;
                }
            }
            else
            {
                // In this mode the means are coded without prediction, and only indices below
                // Length/2 are touched; the rest keep their values and produce no symbols.
                allVals.Add((int)Math.Round(_means[0] / meanDelta));
                _means[0] = allVals[allVals.Count - 1] * meanDelta;
                for (int j = 1; j < _means.Length / 2; j++)
                {
                    allVals.Add((int)Math.Round(_means[j] / meanDelta));
                    _means[j] = allVals[allVals.Count - 1] * meanDelta;
                }
            }

            // Each kept basis row is coded like the means, but with its own step quantWeights[i];
            // all symbols go into the same list, means first.
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < order * 3; j++)
                {
                    allVals.Add((int)Math.Round(_basis[i][j] / quantWeights[i]));
                    _basis[i][j] = allVals[allVals.Count - 1] * quantWeights[i];
                }

                for (int j = order * 3; j < _basis[0].Length; j++)
                {
                    double prediction = 0;
                    if (predictor == 0)
                    {
                        for (int k = 1; k <= order; k++)
                        {
                            prediction += x[k - 1, 0] * _basis[i][j - k * 3];
                        }
                    }
                    else if (predictor == 1)
                    {
                        if (order == 2)
                            prediction = _basis[i][j - 3] * 2 - _basis[i][j - 6];
                        else if (order == 3)
                            prediction = _basis[i][j - 3] * 3 - _basis[i][j - 6] * 3 + _basis[i][j - 9];
                        else if (order == 4)
                            prediction = _basis[i][j - 3] * 4 - _basis[i][j - 6] * 6 + _basis[i][j - 9] * 4 - _basis[i][j - 12];
                        else if (order == 1)
                            prediction = _basis[i][j - 3];
                    }
                    else if (predictor == 2)
                    {
                        // Fits a quadratic through the previous order samples of the channel,
                        // placed at t = 0 … order−1, and evaluates it at t = order. Example, order
                        // 3 with samples 1, 2, 4: the curve 0.5t² + 0.5t + 1 gives 7 at t = 3.
                        Matrix Va = new Matrix(order, 3);
                        Matrix ya = new Matrix(order, 1);
                        for (int k = 0; k < order; k++)
                        {
                            Va[k, 0] = k * k;
                            Va[k, 1] = k;
                            Va[k, 2] = 1;
                            ya[k, 0] = _basis[i][j - (order - k) * 3];
                        }
                        Matrix xyza = Va.Solve(ya);
                        prediction = order * order * xyza[0, 0] + order * xyza[1, 0] + xyza[2, 0];
                    }
                    double basisf = _basis[i][j] - prediction;
                    int r = (int)(basisf / quantWeights[i]);
                    allVals.Add(r);
                    _basis[i][j] = (prediction) + r * quantWeights[i];
                }
            }

            //compute entropy
            foreach (int i in allVals)
            {
                if (counter.ContainsKey(i))
                {
                    counter[i] = counter[i] + 1;
                }
                else
                {
                    counter[i] = 1;
                }
            }
            // Shannon entropy of the symbol histogram, in bits per symbol. Example: symbols 0, 0,
            // 1, 2 give 1.5 bits each, 6 bits in all.
            int total = allVals.Count;
            double entropy = 0;
            foreach (int i in counter.Keys)
            {
                double prob = (double)counter[i] / (double)total;
                entropy += prob * Math.Log(prob, 2);
            }
            entropy = -entropy;

            // encode data
            double size = total * entropy + (count * order * 8 * 8) + order * 8 * 8;
            // The estimate adds 64 bits for each of the (count+1)·order coefficient slots to
            // total·entropy, and it is returned only when there is no stream. With a stream, the
            // method returns the real byte count added, header included.
            if (target != null)
            {
                ArithCoder.encode(allVals.ToArray(), target);
                return target.Length - startPos;
            }
            else
            {
                return size;
            }
        }

        /// <summary>
        /// Keeps every ss-th sample plus the samples after the last kept one, and codes that
        /// shorter list with encodeVectorWavelet. It then rebuilds the whole vector in place from
        /// the reconstructed values, interpolating the gaps as decodeVectorSubsamp does. Example:
        /// length 20 and ss 8 give a = 2, kept indices 0, 8, 16 and tail 17, 18, 19, so six values
        /// are coded.
        /// </summary>
        private void encodeVectorSubsamp(double[] vector, List<int> data, double qw, int ss)
        {
            int a = (vector.Length - 1) / ss;
            double[] toEncode = new double[a + (vector.Length - 1) % ss + 1];
            // Subsample
            for (int i = 0; i < a + 1; i++)
            {
                toEncode[i] = vector[ss * i];
            }
            for (int i = 0; i < (vector.Length - 1) % ss; i++)
            {
                // Tail samples follow the kept sample vector[ss*a], from index a + 1.
                toEncode[a + 1 + i] = vector[ss * a + i + 1];
            }

            encodeVectorWavelet(toEncode, data, qw);
            // After zeroing, the kept samples, the tail and the interpolated gaps are written back
            // and together cover every index.
            for (int i = 0; i < vector.Length; i++)
            {
                vector[i] = 0;
            }

            for (int i = 0; i < a + 1; i++)
            {
                vector[ss * i] = toEncode[i];
            }
            for (int i = 0; i < (vector.Length - 1) % ss; i++)
            {
                vector[ss * a + i + 1] = toEncode[a + 1 + i];
            }

            // Interpolate
            for (int i = 0; i < a; i++)
            {
                // Segment i runs from kept sample i to kept sample i+1. Outer neighbours are
                // clamped into the list, so the first segment uses sample 0 twice, and the last
                // segment may take the first tail value as its outer neighbour.
                int p1 = Math.Max(0,i - 1);
                int p4 = Math.Min(toEncode.Length - 1, i+2);

                double p1v = toEncode[p1];
                double p2v = toEncode[i];
                double p3v = toEncode[i+1];
                double p4v = toEncode[p4];

                for (int j = 0; j < ss - 1; j++)
                {
                    // t runs from 1/ss to (ss−1)/ss, which is 0.125 to 0.875 for ss = 8.
                    double t = (j + 1) * (1.0 / ss);

                    vector[i * ss + j + 1] = interpolate(p1v, p2v, p3v, p4v, t);
                }
            }
        }

        /// <summary>
        /// Cubic that passes through p2 at t = 0 and p3 at t = 1, shaped by the outer points.
        /// Example: 0, 1, 2, 3 give b = c = 0 and d = 1, so the result is 1 + t and straight lines
        /// are reproduced exactly.
        /// </summary>
        private double interpolate(double p1, double p2, double p3, double p4, double t)
        {
            double a = p2;
            double b = 0.5 * (p1 + p3) - a;
            double c = (p4 - p3 + p1 - 4 * b - a) / 6;
            double d = p3 - c - b - a;

            return t * t * t * c + t * t * b + t * d + a;
        }

        /// <summary>
        /// Index interval whose two ends are already reconstructed.
        /// </summary>
        private struct Task
        {
            public int start, end;
            public Task(int s, int e)
            {
                start = s;
                end = e;
            }
        }

        /// <summary>
        /// Codes the two end values directly, then splits intervals at their midpoints and codes
        /// each midpoint's difference from the mean of its reconstructed ends. The list works as a
        /// first-in, first-out queue, so symbols come out level by level, the order
        /// decodeVectorWavelet reads them in. Example, length 9: ends 0 and 8, then 4, 2, 6, 1, 3,
        /// 5, 7. A length n ≥ 2 yields n symbols; with length 1, index 0 is coded twice.
        /// </summary>
        private void encodeVectorWavelet(double[] vector, List<int> data, double qw)
        {
            UniformQuantizer qu = new UniformQuantizer(qw);
            int val1 = qu.Quantize(vector[0]);
            // Writing the restored value back makes later midpoints average reconstructed ends, as
            // the decoder does.
            vector[0] = qu.Restore(val1);

            data.Add(val1);

            int val2 = qu.Quantize(vector[vector.Length - 1]);
            vector[vector.Length - 1] = qu.Restore(val2);

            data.Add(val2);

            List<Task> tasks = new List<Task>();
            tasks.Add(new Task(0, vector.Length - 1));

            while (tasks.Count > 0)
            {
                Task t = tasks[0];
                tasks.RemoveAt(0);

                if (t.end - t.start > 1)
                {
                    int mid = (t.end + t.start) / 2;

                    double avg = (vector[t.end] + vector[t.start]) / 2;
                    double diff = vector[mid] - avg;

                    int q = qu.Quantize(diff);
                    data.Add(q);

                    vector[mid] = qu.Restore(q) + avg;

                    tasks.Add(new Task(t.start, mid));
                    tasks.Add(new Task(mid, t.end));
                }
            }
        }

        /// <summary>
        /// Same midpoint scheme, but recursive and depth first. For length 9 it emits 4, 2, 1, 3,
        /// 6, 5, 7, the same set in a different order from encodeVectorWavelet, so the two symbol
        /// streams are not interchangeable.
        /// </summary>
        private void encodebetween(double[] vector, int start, int end, UniformQuantizer q, List<int> data)
        {
            if (end - start > 1)
            {
                int mid = (end + start) / 2;

                double avg = (vector[end] + vector[start]) / 2;
                double diff = vector[mid] - avg;

                int val = q.Quantize(diff);
                data.Add(val);

                vector[mid] = q.Restore(val) + avg;

                encodebetween(vector, start, mid, q, data);
                encodebetween(vector, mid, end, q, data);
            }
        }

        /// <summary>
        /// Stride-one counterpart of EncodeBasisCobra, with the same step derivation and header
        /// layout. It adds two further schemes: predictor 5 subsamples every 8th entry, and
        /// predictor 4 uses the midpoint coder. The mean step is delta·totalSum rather than the
        /// combined step of the stride-three method.
        /// </summary>
        public double EncodeBasisCobra1D(int count, int order, double delta, Stream target, double[] sums, int pointCount, int predictor,double coefDelta,bool approximateQuantizations)
        {
            double sqrtPoints = Math.Sqrt(1.0 / _basis[0].Length);

            double totalSum = 0;
            for (int i = 0; i < sums.Length; i++)
            {
                totalSum += sums[i];
            }

            double[] quantWeights = new double[count];
            double safeDelta = delta;

            for (int i = 0; i < count; i++)
            {
                quantWeights[i] = safeDelta / (sums[i] / totalSum);
            }

            // approximate quantization weights
            double a = 0, b = 0, c = 0;
            if (approximateQuantizations)
            {
                {
                    int bs = 2;
                    if (count > 5)
                    {
                        Matrix fit = new Matrix(count / bs, 2);
                        Matrix y = new Matrix(count / bs, 1);

                        for (int j = 0; j < count / bs; j++)
                        {
                            fit[j, 0] = 1;
                            fit[j, 1] = Math.Log(j + 1);
                            y[j, 0] = Math.Log(quantWeights[j]);
                        }

                        Matrix e = fit.Solve(y);
                        a = Math.Exp(e[0, 0]);
                        b = e[1, 0];
                        c = quantWeights[0] - a;

                        for (int i = 0; i < count; i++)
                        {
                            if (predictor == 3)
                            {
                                quantWeights[i] = safeDelta / sums[3];
                            }
                            else
                            {
                                quantWeights[i] = Math.Pow(i + 1, b) * a + c;
                            }
                        }
                    }
                }
            }

            double ratWeight = 10000.0;

            for (int i = 0; i < count; i++)
            {
                if (quantWeights[i] > ratWeight * quantWeights[0])
                {
                    quantWeights[i] = ratWeight * quantWeights[0];
                }
            }

            // Mean step: delta divided by 1/totalSum, so delta 0.01 with totalSum 8 gives 0.08.
            safeDelta = safeDelta / (1.0 / totalSum);

            // Compute prediction info, i.e. matrix used for prediction
            Bluebit.MatrixLibrary.Matrix A, x;
            x = null;
            int length = 0;

            // The predictor-0 weights are fitted as in EncodeBasisCobra, from entries 3, 6, …
            // positions back.
            if (predictor == 0)
            {
                length = _basis[0].Length - order * 3;
                int rows = (_basis[0].Length - order * 3) * count;
                A = new Bluebit.MatrixLibrary.Matrix(rows, order);
                Bluebit.MatrixLibrary.Matrix d = new Bluebit.MatrixLibrary.Matrix(rows, 1);
                for (int j = 0; j < count; j++)
                {
                    for (int i = 0; i < length; i++)
                    {
                        int index = j * length + i;
                        d[index, 0] = _basis[j][i + order * 3];
                        for (int k = 0; k < order; k++)
                        {
                            A[index, k] = _basis[j][i + order * 3 - 3 * (k + 1)];
                        }
                    }
                }

                x = A.Solve(d);
                Bluebit.MatrixLibrary.Matrix r = (A * x) - d;
            }

            // Encode header
            int startPos = 0;
            BinaryWriter writer = null;
            if (target != null)
            {
                startPos = (int)target.Length;
                writer = new BinaryWriter(target);
                writer.Write((byte)(order));
                writer.Write((ushort)(count));
                writer.Write((ushort)(_basis[0].Length));
                // The fitted values are written as exponent, scale, offset, the order
                // DecodeBasisCobra reads them in.
                if (count > 5 && approximateQuantizations != false)
                {
                    writer.Write(b);
                    writer.Write(a);
                    writer.Write(c);
                }
                else
                {
                    for (int i = 0; i < quantWeights.Length; i++)
                    {
                        writer.Write(quantWeights[i]);
                    }
                }
                writer.Write(safeDelta);
            }

            // quantize/unquantize/predict/unpredict  and count symbols

            List<int> allVals = new List<int>();

            // Predictors 5 and 4 code the means first and then each kept row, each vector restored
            // in place by its coder.
            if (predictor == 5)
            {
                encodeVectorSubsamp(_means, allVals, safeDelta, 8);
                for (int i = 0; i < count; i++)
                {
                    encodeVectorSubsamp(_basis[i], allVals, quantWeights[i], 8);
                }
            }
            else if (predictor == 4)
            {
                encodeVectorWavelet(_means, allVals, safeDelta);
                for (int i = 0; i < count; i++)
                {
                    encodeVectorWavelet(_basis[i], allVals, quantWeights[i]);
                }
            }
            else
            {
                // The remaining predictors step back one entry, and only the first order entries
                // are coded directly.
                for (int j = 0; j < order; j++)
                {
                    allVals.Add((int)Math.Round(_means[j] / safeDelta));
                    _means[j] = allVals[allVals.Count - 1] * safeDelta;
                }

                for (int j = order; j < _basis[0].Length; j++)
                {
                    double prediction = 0;
                    if (predictor == 0)
                    {
                        for (int i = 1; i <= order; i++)
                        {
                            // Applies the weights x to the previous order entries, at distances 1
                            // to order.
                            prediction += x[i - 1, 0] * _means[j - i];
                        }
                    }
                    else if (predictor == 1)
                    {
                        if (order == 2)
                            prediction = _means[j - 1] * 2 - _means[j - 2];
                        else if (order == 3)
                            prediction = _means[j - 1] * 3 - _means[j - 2] * 3 + _means[j - 3];
                        else if (order == 4)
                            prediction = _means[j - 1] * 4 - _means[j - 2] * 6 + _means[j - 3] * 4 - _means[j - 4];
                        else if (order == 1)
                            prediction = _means[j - 1];
                    }
                    double bf = _means[j] - prediction;
                    int myVal = (int)(bf / safeDelta);
                    allVals.Add(myVal);
                    _means[j] = (prediction) + myVal * safeDelta;

                }
                for (int i = 0; i < count; i++)
                {
                    for (int j = 0; j < order; j++)
                    {
                        allVals.Add((int)Math.Round(_basis[i][j] / quantWeights[i]));
                        _basis[i][j] = allVals[allVals.Count - 1] * quantWeights[i];
                    }

                    for (int j = order; j < _basis[0].Length; j++)
                    {
                        double prediction = 0;
                        if (predictor == 0)
                        {
                            for (int k = 1; k <= order; k++)
                            {
                                prediction += x[k - 1, 0] * _basis[i][j - k];
                            }
                        }
                        else if (predictor == 1)
                        {
                            if (order == 2)
                                prediction = _basis[i][j - 1] * 2 - _basis[i][j - 2];
                            else if (order == 3)
                                prediction = _basis[i][j - 1] * 3 - _basis[i][j - 2] * 3 + _basis[i][j - 3];
                            else if (order == 4)
                                prediction = _basis[i][j - 1] * 4 - _basis[i][j - 2] * 6 + _basis[i][j - 3] * 4 - _basis[i][j - 4];
                            else if (order == 1)
                                prediction = _basis[i][j - 1];
                        }
                        else if (predictor == 2)
                        {
                            Bluebit.MatrixLibrary.Matrix Va = new Matrix(order, 3);
                            Bluebit.MatrixLibrary.Matrix ya = new Matrix(order, 1);
                            for (int k = 0; k < order; k++)
                            {
                                Va[k, 0] = k * k;
                                Va[k, 1] = k;
                                Va[k, 2] = 1;
                                ya[k, 0] = _basis[i][j - (order - k)];
                            }
                            Bluebit.MatrixLibrary.Matrix xyza = Va.Solve(ya);
                            prediction = order * order * xyza[0, 0] + order * xyza[1, 0] + xyza[2, 0];
                        }
                        double basisf = _basis[i][j] - prediction;
                        int r = (int)(basisf / quantWeights[i]);
                        allVals.Add(r);
                        _basis[i][j] = (prediction) + r * quantWeights[i];

                    }
                }
            }

            //compute entropy
            Dictionary<int, int> counter = new Dictionary<int, int>();
            foreach (int i in allVals)
            {
                if (counter.ContainsKey(i))
                {
                    counter[i] = counter[i] + 1;
                }
                else
                {
                    counter[i] = 1;
                }
            }
            // Same entropy-based estimate as the stride-three coder; it is computed even when a
            // stream is written, but then only the byte count is returned.
            int total = allVals.Count;
            double entropy = 0;
            foreach (int i in counter.Keys)
            {
                double prob = (double)counter[i] / (double)total;
                entropy += prob * Math.Log(prob, 2);
            }
            entropy = -entropy;

            // encode data
            double size = total * entropy + (count * order * 8 * 8) + order * 8 * 8;
            if (target != null)
            {
                ArithCoder.encode(allVals.ToArray(), target);
                return target.Length - startPos;
            }
            else
            {
                return size;
            }
        }

        /// <summary>
        /// Encoder for the layout read by PCA(Stream, int): count, stride and L as 16-bit values,
        /// count single-precision steps and the mean step, then the symbols of the means followed
        /// by each of the first count rows. Steps are rounded to float before use, so the encoder
        /// quantizes with exactly the values the decoder reads back.
        /// </summary>
        public double EncodeBasisCobra1D(int count, double delta, Stream target, double[] sums, int stride)
        {
            double totalSum = 0;
            for (int i = 0; i < sums.Length; i++)
            {
                totalSum += sums[i];
            }

            float[] quantWeights = new float[count];
            double safeDelta = delta;

            for (int i = 0; i < count; i++)
            {
                quantWeights[i] = (float)(safeDelta / (sums[i] / totalSum));
            }

            float ratWeight = 10000f;

            for (int i = 0; i < count; i++)
            {
                if (quantWeights[i] > ratWeight * quantWeights[0])
                {
                    quantWeights[i] = ratWeight * quantWeights[0];
                }
            }

            // Mean step delta·totalSum, also stored as a float.
            float delta0qw = (float)(safeDelta / (1.0 / totalSum));

            Dictionary<int, int> counter = new Dictionary<int, int>();
            int startPos = 0;
            BinaryWriter writer = null;
            if (target != null)
            {
                startPos = (int)target.Length;
                writer = new BinaryWriter(target);
                writer.Write((ushort)(count));
                writer.Write((ushort)(stride));
                writer.Write((ushort)(_basis[0].Length));
                for (int i = 0; i < quantWeights.Length; i++)
                {
                    writer.Write(quantWeights[i]);
                }
                writer.Write(delta0qw);
            }

            List<int> allVals = new List<int>();
            encodeVectorSubsamp(_means, allVals, delta0qw, stride);
            for (int i = 0; i < count; i++)
            {
                encodeVectorSubsamp(_basis[i], allVals, quantWeights[i], stride);

            }

            // With a stream it returns the bytes added. Without one it returns total·entropy plus
            // 32 bits per row, in bits.
            if (target != null)
            {
                ArithCoder.encode(allVals.ToArray(), target);
                return target.Length - startPos;
            }
            else
            {
                foreach (int i in allVals)
                {
                    if (counter.ContainsKey(i))
                    {
                        counter[i] = counter[i] + 1;
                    }
                    else
                    {
                        counter[i] = 1;
                    }
                }
                int total = allVals.Count;
                double entropy = 0;
                foreach (int i in counter.Keys)
                {
                    double prob = (double)counter[i] / (double)total;
                    entropy += prob * Math.Log(prob, 2);
                }
                entropy = -entropy;

                // compute size
                double size = total * entropy + (count * 32);
                return size;
            }
        }

        /// <summary>
        /// Reads the layout written by the five-argument EncodeBasisCobra1D and rebuilds the means
        /// and then each basis row. The decoded symbols are consumed through the shared position
        /// pos, in the order they were written.
        /// </summary>
        public PCA(Stream source, int dimension)
        {
            float[] quantWeights = null;
            float delta = 0;

            BinaryReader reader = new BinaryReader(source);
            int count = reader.ReadUInt16();
            int stride = reader.ReadUInt16();

            _sampleLength = reader.ReadUInt16();

            quantWeights = new float[count];
            for (int i = 0; i < quantWeights.Length; i++)
            {
                quantWeights[i] = reader.ReadSingle();
            }

            delta = reader.ReadSingle();

            _means = new double[_sampleLength];
            _basis = new double[count][];
            for (int i = 0; i < count; i++)
            {
                _basis[i] = new double[_sampleLength];
            }

            // All symbols are decoded at once; each vector then takes its run of them through pos.
            int[] values = ArithCoder.decode(source);

            int pos = 0;

            // means

            decodeVectorSubsamp(_means, values, delta, stride, ref pos);

            for (int i = 0; i < count; i++)
            {
                decodeVectorSubsamp(_basis[i], values, quantWeights[i], stride, ref pos);
            }

        }

        /// <summary>
        /// Must rebuild the subsample layout exactly as encodeVectorSubsamp does, with the tail
        /// from index s + 1.
        /// </summary>
        private void decodeVectorSubsamp(double[] vector, int[] values, float qw, int ss, ref int pos)
        {
            // Same kept count and tail size as in the encoder. The short list is decoded first,
            // because every entry of the vector is built from it.
            int s = (vector.Length - 1) / ss;
            double[] toDecode = new double[s + (vector.Length - 1) % ss + 1];
            decodeVectorWavelet(toDecode, values, qw, ref pos);

            // Subsample
            for (int i = 0; i < s + 1; i++)
            {
                vector[ss * i] = toDecode[i];
            }
            for (int i = 0; i < (vector.Length - 1) % ss; i++)
            {
                vector[ss * s + i + 1] = toDecode[s + 1 + i];
            }

            // Interpolate
            for (int i = 0; i < s; i++)
            {
                // Interpolation identical to the encoder's, so both sides arrive at the same
                // values.
                int p1 = Math.Max(0, i - 1);
                int p4 = Math.Min(toDecode.Length - 1, i + 2);

                double p1v = toDecode[p1];
                double p2v = toDecode[i];
                double p3v = toDecode[i + 1];
                double p4v = toDecode[p4];

                for (int j = 0; j < ss - 1; j++)
                {
                    double t = (j + 1) * (1.0 / ss);

                    vector[i * ss + j + 1] = interpolate(p1v, p2v, p3v, p4v, t);
                }
            }
        }

        /// <summary>
        /// Mirror of encodeVectorWavelet: two end values, then one midpoint difference per split in
        /// the same first-in, first-out order. pos advances once per symbol, so consecutive vectors
        /// read consecutive runs.
        /// </summary>
        private void decodeVectorWavelet(double[] vector, int[] values, float qw, ref int pos)
        {
            UniformQuantizer qu = new UniformQuantizer(qw);
            vector[0] = qu.Restore(values[pos++]);
            vector[vector.Length - 1] = qu.Restore(values[pos++]);
            List<Task> tasks = new List<Task>();
            tasks.Add(new Task(0, vector.Length - 1));

            while (tasks.Count > 0)
            {
                Task t = tasks[0];
                tasks.RemoveAt(0);

                if (t.end - t.start > 1)
                {
                    int mid = (t.end + t.start) / 2;

                    double avg = (vector[t.end] + vector[t.start]) / 2;
                    vector[mid] = qu.Restore(values[pos++]) + avg;

                    tasks.Add(new Task(t.start, mid));
                    tasks.Add(new Task(mid, t.end));
                }
            }
        }

        /// <summary>
        /// Reads the header written by EncodeBasisCobra and rebuilds the means and basis rows with
        /// predictor-1 extrapolation over steps of three. It does not branch on predictor or on the
        /// Laplace mean mode, so it reproduces streams written with predictor 1, orders 1 to 4 and
        /// UseLaplaceMean off.
        /// </summary>
        public void DecodeBasisCobra(Stream source,bool approximateQuantizations)
        {
            BinaryReader reader = new BinaryReader(source);
            int order = reader.ReadByte();

            int count = reader.ReadUInt16();
            int samples = reader.ReadUInt16();
            double[] quantWeights = new double[count];
            double a, b, c;
            // The fitted values arrive as exponent, scale, offset, so here a is the exponent and b
            // the scale.
            if (count > 5 && approximateQuantizations != false)
            {
                a = reader.ReadDouble();
                b = reader.ReadDouble();
                c = reader.ReadDouble();
                for (int i = 0; i < count; i++)
                {
                    quantWeights[i] = Math.Pow(i + 1, a) * b + c;
                }
            }
            else
            {
                for (int i = 0; i < quantWeights.Length; i++)
                {
                    quantWeights[i] = reader.ReadDouble();
                }
            }
            // Mean step, written last in the header.
            double delta = reader.ReadDouble();

            _sampleLength = samples;
            _means = new double[samples];
            _basis = new double[count][];
            for (int i = 0; i < count; i++)
            {
                _basis[i] = new double[samples];
            }

            int[] values = ArithCoder.decode(source);
            
            int pos = 0;
            // The first 3·order means were rounded multiples of the step and are restored
            // directly.
            for (int j = 0; j < order * 3; j++)
            {
                _means[j] = values[pos] * delta;
                pos++;
            }

            double prediction = 0;
            for (int j = order * 3; j < _basis[0].Length; j++)
            {
                if (order == 2)
                    prediction = _means[j - 3] * 2 - _means[j - 6];
                else if (order == 3)
                    prediction = _means[j - 3] * 3 - _means[j - 6] * 3 + _means[j - 9];
                else if (order == 4)
                    prediction = _means[j - 3] * 4 - _means[j - 6] * 6 + _means[j - 9] * 4 - _means[j - 12];
                else if (order == 1)
                    prediction = _means[j - 3];
                // Prediction plus residual times step, the same reconstruction the encoder stored
                // in _means.
                int val = values[pos];
                pos++;
                _means[j] = prediction + val * delta;
            }
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < order * 3; j++)
                {
                    _basis[i][j] = values[pos] * quantWeights[i];
                    pos++;
                }

                for (int j = order * 3; j < _basis[0].Length; j++)
                {
                    if (order == 2)
                        prediction = _basis[i][j - 3] * 2 - _basis[i][j - 6];
                    else if (order == 3)
                        prediction = _basis[i][j - 3] * 3 - _basis[i][j - 6] * 3 + _basis[i][j - 9];
                    else if (order == 4)
                        prediction = _basis[i][j - 3] * 4 - _basis[i][j - 6] * 6 + _basis[i][j - 9] * 4 - _basis[i][j - 12];
                    else if (order == 1)
                        prediction = _basis[i][j - 3];
                    int val = values[pos];
                    pos++;
                    _basis[i][j] = prediction + val * quantWeights[i];
                }
            }
        }

        /// <summary>
        /// Codes each kept basis row channel by channel in a differential form. Each of the three
        /// interleaved channels is mapped by D to second differences plus anchor values, quantized,
        /// and turned back into positions by a least-squares solve that is written into _basis.
        /// Only the basis rows are coded, not the means, and the return value is the byte count
        /// added to target, which must not be null.
        /// </summary>
        public int EncodeBasisLaplacian(int count, double[] sums, double delta, Stream target, int anchorStride)
        {

            if (sums == null)
            {
                sums = GetSums(count);
            }

            double sqrtPoints = Math.Sqrt(1.0 / _basis[0].Length);

            double totalSum = 0;
            for (int i = 0; i < sums.Length; i++)
            {
                totalSum += sums[i];
            }

            double[] quantWeights = new double[count];
            double safeDelta = delta;

            for (int i = 0; i < count; i++)
            {
                quantWeights[i] = safeDelta / (sums[i] / totalSum);
            }

            // D stacks an n × n path Laplacian (n = L/3) on n/anchorStride anchor rows, and R is
            // its transpose built entry by entry. Example: L = 300 and anchorStride 10 give a 110
            // × 100 D with anchors at points 0, 10, …, 90.
            Bluebit.MatrixLibrary.SparseMatrix D = new Bluebit.MatrixLibrary.SparseMatrix((_basis[0].Length / 3) + (_basis[0].Length / 3) / anchorStride, _basis[0].Length / 3);
            Bluebit.MatrixLibrary.SparseMatrix R = new Bluebit.MatrixLibrary.SparseMatrix(_basis[0].Length / 3, (_basis[0].Length / 3) + (_basis[0].Length / 3) / anchorStride);

            // Interior rows hold 2, −1, −1 and the end rows 1, −1, so every Laplacian row sums to
            // zero and constant vectors map to zero; n must be at least 2.
            for (int i = 1; i < _basis[0].Length / 3 - 1; i++)
            {
                D[i, i] = 2;
                D[i, i - 1] = -1;
                D[i, i + 1] = -1;

                R[i, i] = 2;
                R[i - 1, i] = -1;
                R[i + 1, i] = -1;
            }

            D[0, 0] = 1;
            D[0, 1] = -1;
            D[_basis[0].Length / 3 - 1, _basis[0].Length / 3 - 1] = 1;
            D[_basis[0].Length / 3 - 1, _basis[0].Length / 3 - 2] = -1;

            R[0, 0] = 1;
            R[1, 0] = -1;
            R[_basis[0].Length / 3 - 1, _basis[0].Length / 3 - 1] = 1;
            R[_basis[0].Length / 3 - 2, _basis[0].Length / 3 - 1] = -1;

            // Each anchor row picks one point. At least one anchor, meaning anchorStride ≤ n, is
            // needed for D to have full column rank and for S to be solvable.
            for (int i = 0; i < (_basis[0].Length / 3) / anchorStride; i++)
            {
                D[(_basis[0].Length / 3) + i, i * anchorStride] = 1;
                R[i * anchorStride, (_basis[0].Length / 3) + i] = 1;
            }

            // S = Dᵀ·D is factored once and reused for every channel; solving S·re = Dᵀ·q gives
            // the least-squares positions for the quantized differences q.
            Bluebit.MatrixLibrary.SparseMatrix S = R * D;
            Bluebit.MatrixLibrary.SparseSolver CS = new SparseSolver(S);


            List<int> Symbols = new List<int>();

            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Vector o = GetOriginal(i, j);
                    // qr holds n Laplacian values followed by the anchor values, so each channel
                    // adds n + n/anchorStride symbols.
                    Vector qr = D * o;
                    IQuantizer qu = new UniformQuantizer(quantWeights[i]);
                    for (int k = 0; k < qr.Length; k++)
                    {
                        int val = qu.Quantize(qr[k]);
                        Symbols.Add(val);
                        // The restored values replace the exact ones, so the solve reconstructs
                        // from what a decoder would have.
                        qr[k] = qu.Restore(val);
                    }

                    Vector ir = R * qr;
                    Vector re = CS.Solve(ir);

                    Replace(re, i, j);

                }
            }

            //Encode
            long startPos = target.Length;
            // Header: count and L as 32-bit ints, then count double steps; the symbols follow,
            // three channels per row.
            BinaryWriter writer = new BinaryWriter(target);
            writer.Write(count);
            writer.Write(_basis[0].Length);
            for (int i = 0; i < count; i++)
            {
                writer.Write(quantWeights[i]);
            }
            ArithCoder.encode(Symbols.ToArray(), target);
            long endPos = target.Length;
            int size = (int)(endPos - startPos);
            return size;
        }
    }
}
