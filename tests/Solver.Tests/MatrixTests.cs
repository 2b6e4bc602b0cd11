/*
 * Covers Matrix read from text (with sparse storage for tables containing zeros), its arithmetic,
 * the Householder RQ factorisation with the reconciliation solvers built on it, DiagMatrix, dense
 * and sparse Vector, and the Vectors list. M turns a 2-D array into a Matrix through
 * Helpers.Dense, and V wraps numbers in a Vector. Each expected result is a small case worked by
 * hand.
 */
using System;
using System.IO;
using Xunit;

namespace Solver.Tests
{
  public class MatrixTests
  {
    static Matrix M(double[,] a) => Helpers.Dense(a).ToMatrix();

    static Vector V(params double[] v) => new Vector(v);

    [Fact]
    public void MatrixFilesAndArithmetic()
    {
      Matrix m = new Matrix(Helpers.TempFile("1 -2.5 0\n0 4 -1\n"));
      // A table that contains zeros is read into sparse storage.
      Assert.True(m.Sparsed);
      Helpers.Close(new double[,] { { 1, -2.5, 0 }, { 0, 4, -1 } }, m);
      string path = Helpers.TempFile(), truncated = Helpers.TempFile();
      m.MatrixToFile(path);
      Helpers.Close(new double[,] { { 1, -2.5, 0 }, { 0, 4, -1 } }, new Matrix(path));
      // MatrixToFile2 writes whole numbers only: −2.5 reads back as −2.
      m.MatrixToFile2(truncated);
      Helpers.Close(new double[,] { { 1, -2, 0 }, { 0, 4, -1 } }, new Matrix(truncated));

      Matrix a = M(new double[,] { { 1, 2 }, { 3, 4 } });
      // [1,2;3,4] squared: (0,0) = 1 + 6 = 7 and (1,1) = 6 + 16 = 22.
      Helpers.Close(new double[,] { { 7, 10 }, { 15, 22 } }, a * a);
      Helpers.Close(new double[,] { { 1, 3 }, { 2, 4 } }, a.T());
      Helpers.Close(new double[,] { { 2, 4 }, { 6, 8 } }, a + a);
      Helpers.Close(new double[,] { { 0, -1 }, { 1, 0 } }, a - a.T());
      Helpers.Close(new double[,] { { 3, 6 }, { 9, 12 } }, 3 * a);
      Helpers.Close(new double[] { 5, 11 }, (a * V(1, 2)).InnerVector);
      // A row vector times a: [1 + 6, 2 + 8] = [7,10].
      Helpers.Close(new double[] { 7, 10 }, (V(1, 2) * a).InnerVector);
    }

    [Fact]
    public void HouseholderFactorsAndSolves()
    {
      Matrix a = M(new double[,] { { 1, 1, 0 }, { 0, 1, 1 } });
      // MyRQ3 returns the Householder vectors uu, the factor r and the permutation perm; r reports
      // two independent rows here.
      a.MyRQ3(out Matrix uu, out Matrix r, out Matrix perm);
      Assert.Equal(2, r.NLinIndep);
      Matrix q = a.Q(uu, out Matrix qtq);
      // a = R Q, with R lower triangular in its first two columns and orthonormal rows in Q.
      Helpers.Close(new double[,] { { 1, 1, 0 }, { 0, 1, 1 } }, new Matrix(r, 0, 0, 1, 1) * q, 1e-12);
      Helpers.Close(new double[,] { { 1, 0 }, { 0, 1 } }, q * q.T(), 1e-12);
      // Rv1_3 solves with r and perm; qᵀ z then satisfies a x = [2,3], which the next line checks.
      Vector z = r.Rv1_3(perm, V(2, 3));
      Helpers.Close(new double[] { 2, 3 }, (a * (q.T() * z)).InnerVector, 1e-12);

      // The all-zero first row is an empty equation, so only two of the three rows are
      // independent.
      Matrix c = M(new double[,] { { 0, 0, 0 }, { 1, -1, 0 }, { 0, 1, -1 } });
      // With everything measured, x0 = [10,11,12] is projected onto equal flows, which gives 11
      // each.
      Vector x = c.HouseholderAllMeasured(V(0, 0, 0), V(10, 11, 12), V(1, 1, 1), out perm, out int indep, out Vector tol);
      Helpers.Close(new double[] { 11, 11, 11 }, x.InnerVector, 1e-9);
      Assert.Equal(2, indep);

      Matrix b = M(new double[,] { { 1, -1, 0 }, { 0, 1, -1 } });
      // The mask V(1,0,1) marks the middle variable as unmeasured, so its 0 is ignored; the
      // measured 10 and 12 meet at 11 and the free value follows them.
      x = b.HouseholderWithUnmeasured1(V(0, 0), V(10, 0, 12), V(1, 1, 1), V(1, 0, 1), out Vector status, out perm, out indep);
      Helpers.Close(new double[] { 11, 11, 11 }, x.InnerVector, 1e-9);
    }

    [Fact]
    public void PrintSolutionStat()
    {
      Matrix b = M(new double[,] { { 1, -1, 0 }, { 0, 1, -1 } });
      string text = Helpers.Output(() => b.PrintSolutionStat("B", V(0, 0), V(10, 11, 12), V(1, 1, 1), V(11, 13, 15)));
      // The residual A x for x = [11,13,15] is [−2,−2], with norm √8 ≈ 2.8; the corrections 1, 2,
      // 3 have median 2.
      Assert.Contains("Error norm >>>>> 2.8E+000 <<<<<", text);
      Assert.Contains("Correction median: 2.0E+000", text);
    }

    [Fact]
    public void DiagonalMatrices()
    {
      var d = new DiagMatrix(V(2, 3));
      Matrix ones = M(new double[,] { { 1, 1 }, { 1, 1 } });
      // On the left the diagonal scales rows; on the right it scales columns.
      Helpers.Close(new double[,] { { 2, 2 }, { 3, 3 } }, d * ones);
      Helpers.Close(new double[,] { { 2, 3 }, { 2, 3 } }, ones * d);
      // Adding or subtracting a diagonal matrix changes only the diagonal: 2 + 1 = 3 and 3 + 1 =
      // 4.
      Helpers.Close(new double[,] { { 3, 1 }, { 1, 4 } }, d + ones);
      Helpers.Close(new double[,] { { -1, 1 }, { 1, -2 } }, ones - d);
      Helpers.Close(new double[,] { { 1, -1 }, { -1, 2 } }, d - ones);
      Helpers.Close(new double[,] { { 1, 0 }, { 0, 2 } }, new Matrix(d - DiagMatrix.IdentMatr(2)));
      // DiagMatrix(2, 2.0) gives a diagonal of 2s, as the sums 4 and 5 show.
      Helpers.Close(new double[,] { { 4, 0 }, { 0, 5 } }, new Matrix(d + new DiagMatrix(2, 2.0)));
      Helpers.Close(new double[] { 4, 9 }, (d * V(2, 3)).InnerVector);
      Helpers.Close(new double[,] { { 2, 0 }, { 0, 3 } }, new Matrix(new DiagMatrix(V(4, 9)).Sqrt()));
      Helpers.Close(new double[,] { { 1, 0 }, { 0, 1.5 } }, new Matrix(d * 0.5));
      // Only diagonal entries can be written; a new DiagMatrix(3) reads 0 on its diagonal.
      Assert.Throws<ImproperArgumentException>(() => d[0, 1] = 1);
      Assert.Equal(0.0, new DiagMatrix(3)[2, 2]);

      string path = Helpers.TempFile();
      new DiagMatrix(V(2.5, -3)).MatrixToFile(path);
      var back = new DiagMatrix(path);
      Assert.Equal(2, back.Size);
      Assert.Equal(2.5, back[0, 0]);
      Assert.Equal(-3.0, back[1, 1]);
    }

    [Fact]
    public void VectorsDenseAndSparse()
    {
      // Two lines of four numbers read as one vector of length 8; with mostly zeros it is stored
      // sparse, with 4 at index 3 and 3 at index 7.
      string path = Helpers.TempFile("0 0 0 4\n0 0 0 3\n");
      var sparse = new Vector(path);
      Assert.True(sparse.Sparsed);
      Assert.Equal(2, sparse.NonZeros);
      Assert.Equal(4.0, sparse[3]);
      // An index with nothing stored reads as 0.
      Assert.Equal(0.0, sparse[4]);
      // NormC is the largest absolute entry, max(4,3) = 4; the median of six zeros and two
      // positives is 0.
      Assert.Equal(4.0, sparse.NormC());
      Assert.Equal(0.0, sparse.Median());
      string written = Helpers.TempFile();
      sparse.VectorToFile(written);
      Assert.Equal(new double[] { 0, 0, 0, 4, 0, 0, 0, 3 }, ToArray(new Vector(written)));
      // Writes between and past the stored indices, and into an empty sparse vector.
      var grown = new Vector(path);
      // 7 goes between the stored indices 3 and 7, and 1 goes before the first one.
      grown[5] = 7;
      grown[0] = 1;
      Assert.Equal(new double[] { 1, 0, 0, 4, 0, 7, 0, 3 }, ToArray(grown));
      var empty = new Vector(8, true);
      empty[2] = 5;
      empty[6] = 6;
      Assert.Equal(new double[] { 0, 0, 5, 0, 0, 0, 6, 0 }, ToArray(empty));

      var dense = V(1, 2, 0, -4, 0, 0, 0, 2);
      // Norm is √(16 + 9) = 5; Norm2 is the square, 25.
      Assert.Equal(5.0, sparse.Norm());
      Assert.Equal(25.0, sparse.Norm2());
      Assert.Equal(4.0, dense.NormC());
      // The sum 1 + 2 − 4 + 2 = 1.
      Assert.Equal(1.0, dense.Sum());
      // Sorted, the values are −5, −1, 2, 3; the expected 2 is the upper of the two middle values,
      // not their mean.
      Assert.Equal(2.0, V(3, -1, 2, -5).Median());
      // Only indices 3 and 7 meet: 4·(−4) + 3·2 = −10, in either order of operands.
      Assert.Equal(-10.0, sparse * dense);
      Assert.Equal(-10.0, dense.InnerProd(sparse));
      // At index 3, −4 + 4 = 0; at index 7, 2 + 3 = 5.
      Helpers.Close(new double[] { 1, 2, 0, 0, 0, 0, 0, 5 }, ToArray(dense + sparse));
      Helpers.Close(new double[] { 0, 0, 0, 8, 0, 0, 0, 6 }, ToArray(sparse + sparse));
      // At index 3, 4 − (−4) = 8; at index 7, 3 − 2 = 1.
      Helpers.Close(new double[] { -1, -2, 0, 8, 0, 0, 0, 1 }, ToArray(sparse - dense));
      Helpers.Close(new double[] { 2, 4, 0, -8, 0, 0, 0, 4 }, ToArray(2 * dense));
      // Element-wise: 4·(−4) = −16 and 3·2 = 6.
      Helpers.Close(new double[] { 0, 0, 0, -16, 0, 0, 0, 6 }, ToArray(dense.MultElem(sparse)));
      // With |[3,4]| = 5, v = [3 + 5, 4] = [8,4], which normalised by √80 gives [0.894…, 0.447…].
      Helpers.Close(new[] { 0.8944271909999159, 0.4472135954999579 }, V(3, 4).House(0, out bool zero).InnerVector, 1e-12);
      Assert.False(zero);

      var list = new Vectors(2, 3);
      list[1, 2] = 5;
      list.Add(V(1, 1, 1));
      // After Remove(0) the former second vector, holding 5 at index 2, is now at index 0.
      list.Remove(0);
      Assert.Equal(2, list.Count);
      Assert.Equal(5.0, list[0, 2]);
    }

    static double[] ToArray(Vector v)
    {
      // The indexer is read element by element, so sparse and dense vectors compare the same way.
      var a = new double[v.Size];
      for (int i = 0; i < v.Size; i++)
        a[i] = v[i];
      return a;
    }
  }
}
