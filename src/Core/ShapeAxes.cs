/*
 * Finds the direction in which a cloud of 3D points is thinnest. It averages the points, builds
 * their covariance matrix, diagonalises it with Jacobi rotations and returns the unit eigenvector
 * with the smallest eigenvalue. A null list, fewer than four points or a near-zero vector all give
 * (0, 0, 1).
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // The axis a flattened blob is squashed along.
    public static class ShapeAxes
    {
        public static float[] Thinnest(IReadOnlyList<float[]> points)
        {
            if (points == null || points.Count < 4)
            {
                return new float[] { 0f, 0f, 1f };
            }

            var mean = new double[3];
            foreach (float[] p in points)
            {
                for (int k = 0; k < 3; k++) mean[k] += p[k];
            }
            for (int k = 0; k < 3; k++) mean[k] /= points.Count;

            var cov = new double[3, 3];
            foreach (float[] p in points)
            {
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        // The sum is never divided by the count; scaling every entry alike changes
                        // neither the eigenvectors nor the order of the eigenvalues.
                        cov[i, j] += (p[i] - mean[i]) * (p[j] - mean[j]);
                    }
                }
            }

            double[,] vectors = Jacobi(cov, out double[] values);

            // The smallest and only the smallest.
            int thin = values[0] <= values[1] && values[0] <= values[2] ? 0
                : values[1] <= values[2] ? 1 : 2;
            double lx = vectors[0, thin], ly = vectors[1, thin], lz = vectors[2, thin];
            double ln = Math.Sqrt(lx * lx + ly * ly + lz * lz);

            if (ln < 1e-9)
            {
                return new float[] { 0f, 0f, 1f };
            }
            return new float[] { (float)(lx / ln), (float)(ly / ln), (float)(lz / ln) };
        }

        // The eigenvectors of a symmetric matrix, in columns.
        private static double[,] Jacobi(double[,] m, out double[] values)
        {
            // Works on a copy, so the caller's matrix stays unchanged. v starts as the identity
            // and takes every rotation, so its columns end as the eigenvectors that match the
            // diagonal of a, column by column.
            var a = (double[,])m.Clone();
            var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

            for (int sweep = 0; sweep < 50; sweep++)
            {
                // Stops once the off-diagonal entries are effectively zero, or after 50 sweeps in
                // any case.
                if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-15)
                {
                    break;
                }

                for (int p = 0; p < 2; p++)
                {
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-18)
                        {
                            continue;
                        }
                        // t is the smaller root of t² + 2θt − 1 = 0, the tangent that makes this
                        // rotation zero a[p,q]; keeping |t| at most 1 keeps the turn at 45 degrees
                        // or less, and c and s are its cosine and sine.
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        // Math.Sign(0) is 0, which would make t zero and skip the turn, so equal
                        // diagonal entries get t = 1, a 45-degree rotation.
                        if (theta == 0) t = 1;
                        double c = 1 / Math.Sqrt(t * t + 1);
                        double s = t * c;

                        // Rotating the columns and then the rows applies the rotation on both
                        // sides of a, so a stays symmetric.
                        for (int i = 0; i < 3; i++)
                        {
                            double aip = a[i, p], aiq = a[i, q];
                            a[i, p] = c * aip - s * aiq;
                            a[i, q] = s * aip + c * aiq;
                        }
                        for (int j = 0; j < 3; j++)
                        {
                            double apj = a[p, j], aqj = a[q, j];
                            a[p, j] = c * apj - s * aqj;
                            a[q, j] = s * apj + c * aqj;
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            double vip = v[i, p], viq = v[i, q];
                            v[i, p] = c * vip - s * viq;
                            v[i, q] = s * vip + c * viq;
                        }
                    }
                }
            }

            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
            return v;
        }
    }
}
