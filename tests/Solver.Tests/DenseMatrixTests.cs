/*
 * Exercises DenseMatrix end to end: reading text rows and files and writing them back without
 * loss, products and sums with transpose flags, diagonal scaling, the least-squares and
 * reconciliation solvers on the shared flow matrix A, pseudoinverses and printed statistics.
 * Matrices are built with Helpers.Dense and checked with Helpers.Close to 1e-9, except round
 * trips, which compare Values exactly. Console output is captured through Helpers.Output.
 */
using System;
using System.IO;
using Xunit;

namespace Solver.Tests
{
  public class DenseMatrixTests
  {
    /// <summary>
    /// Row 0 says x0 = x1 and row 1 says x1 = x2, so every x with A x = 0 has three equal entries;
    /// the reconciliation facts below rely on that.
    /// </summary>
    static readonly DenseMatrix A = Helpers.Dense(new double[,] { { 1, -1, 0 }, { 0, 1, -1 } });

    [Fact]
    public void TextReadsBackWhatIsWritten()
    {
      // Commas are read as decimal points ("2,5" is 2.5). With true, the trailing text line adds
      // no row and the result is 2 x 2; with false, a row shorter than the first makes the
      // constructor throw.
      var m = new DenseMatrix(new[] { "1 2,5", "-3 4", "end of the matrix: 7" }, true);
      Helpers.Close(new double[,] { { 1, 2.5 }, { -3, 4 } }, m);
      Assert.ThrowsAny<Exception>(() => new DenseMatrix(new[] { "1 2", "3" }, false));

      // These values need every significant digit, so exact equality after a round trip shows that
      // the writers lose nothing.
      var values = Helpers.Dense(new double[,] { { 1.0 / 3, -1e-7, 2 }, { 12345678.9, 0, 1e22 } });
      string path = Helpers.TempFile(), excel = Helpers.TempFile();
      values.WriteToFile(path);
      values.WriteToFileExcel(excel);
      Assert.Equal(values.Values, new DenseMatrix(path).Values);
      Assert.Equal(values.Values, new DenseMatrix(excel).Values);
      // The Excel writer separates values with tabs, and the same file constructor still reads its
      // output.
      Assert.Contains('\t', File.ReadAllText(excel));
      Assert.Equal(values.Values, new DenseMatrix(values.ToString().Split('\n'), false).Values);
      // A file with a comma decimal separator reads as well: "1,5" becomes 1.5.
      Helpers.Close(new double[,] { { 1.5, 2 }, { 3, 4.25 } }, new DenseMatrix(Helpers.TempFile("1,5 2\n3 4.25\n")));
    }

    [Fact]
    public void Products()
    {
      var m = Helpers.Dense(new double[,] { { 1, 2, 3 }, { 4, 5, 6 } });
      // MultBy(false, true, m) is m times its transpose: [1,2,3]·[1,2,3] = 14, [1,2,3]·[4,5,6] =
      // 32, [4,5,6]·[4,5,6] = 77.
      Helpers.Close(new double[,] { { 14, 32 }, { 32, 77 } }, m.MultBy(false, true, m));
      // Transpose times m, 3 x 3: for example (0,0) = 1·1 + 4·4 = 17 and (1,2) = 2·3 + 5·6 = 36.
      Helpers.Close(new double[,] { { 17, 22, 27 }, { 22, 29, 36 }, { 27, 36, 45 } }, m.MultBy(true, false, m));
      Helpers.Close(new double[,] { { 1, 2, 3 }, { 4, 5, 6 } }, DenseMatrix.IdentityMatrix(2) * m);
      // The transpose of m plus B: (0,0) = 1 + 1 = 2 and (2,1) = 6 + 6 = 12.
      Helpers.Close(new double[,] { { 2, 6 }, { 5, 9 }, { 8, 12 } }, m.Plus(true, false, Helpers.Dense(new double[,] { { 1, 2 }, { 3, 4 }, { 5, 6 } })));
      Helpers.Close(new double[,] { { 0, 0, 0 }, { 0, 0, 0 } }, m - m.Copy());
      Helpers.Close(new double[,] { { 2, 4, 6 }, { 8, 10, 12 } }, m + m);
      // The inner sizes 3 and 2 do not match, so the product is refused.
      Assert.Throws<ImproperArgumentException>(() => m * m);

      Helpers.Close(new double[] { 14, 32 }, (m * new Vector(new double[] { 1, 2, 3 })).InnerVector);
      // Transpose times [1,2]: 1 + 8 = 9, 2 + 10 = 12, 3 + 12 = 15.
      Helpers.Close(new double[] { 9, 12, 15 }, m.Ax('T', new double[] { 1, 2 }));
      // 2·m·x − 4·y: 2·14 − 4·1 = 24 and 2·32 − 4·2 = 56.
      Helpers.Close(new double[] { 24, 56 }, m.Axpy('N', 2, new Vector(new double[] { 1, 2, 3 }), -4, new Vector(new double[] { 1, 2 })).InnerVector);
      Helpers.Close(new double[] { 14, 32 }, m * new double[] { 1, 2, 3 });

      DenseMatrix d = m.Copy();
      // Columns are scaled by [1,0,2], then rows by [-1,1]: row 0 goes [1,2,3] → [1,0,6] →
      // [-1,0,-6].
      d.MultRightByDiag(new Vector(new double[] { 1, 0, 2 }));
      d.MultLeftByDiag(new Vector(new double[] { -1, 1 }));
      Helpers.Close(new double[,] { { -1, 0, -6 }, { 4, 0, 12 } }, d);
      // This shows that the diagonal scalings applied to the copy d left m unchanged.
      Helpers.Close(new double[,] { { 1, 2, 3 }, { 4, 5, 6 } }, m.ToMatrix());
    }

    [Fact]
    public void LeastSquaresAndReconciliation()
    {
      // The result moves x0 = [10,11,12] as little as the tolerances allow while meeting A x = 0;
      // with equal tolerances that is the mean, 11.
      double[] x = A.MinimumNormSolution(new double[] { 0, 0 }, new double[] { 10, 11, 12 }, new double[] { 1, 1, 1 }, out int rank);
      Helpers.Close(new double[] { 11, 11, 11 }, x);
      Assert.Equal(2, rank);

      var y = new Vector(new double[] { 0, 0 });
      var tol = new Vector(new double[] { 1, 1, 1 });
      // Priority 2 on the first variable makes it keep its measured 10, and the balance pulls the
      // other two to 10.
      Vector r = A.Reconciliate(y, new Vector(new double[] { 10, 11, 12 }), tol, new[] { 2, 0, 0 }, out rank, false, out int zeros);
      Helpers.Close(new double[] { 10, 10, 10 }, r.InnerVector);

      var x0 = new Vector(new double[] { 10, 0, 12 });
      // Without zero handling this is the plain projection [11,11,11]; with true, the zero
      // measurement is held and the balance forces all three to 0, with one zero counted.
      Helpers.Close(new double[] { 11, 11, 11 }, A.Reconciliate_Old(y, new Vector(new double[] { 10, 11, 12 }), tol, out rank, false, out zeros).InnerVector);
      Helpers.Close(new double[] { 0, 0, 0 }, A.Reconciliate_Old(y, x0, tol, out rank, true, out zeros).InnerVector);
      Assert.Equal(1, zeros);

      // The zero measurement is held at zero only where it may be fixed.
      double third = 22.0 / 3;
      // When no variable may be fixed, the zero is an ordinary measurement: (10 + 0 + 12) / 3 =
      // 22/3 each, and no zeros are counted.
      r = A.Reconciliate_WithPriorities(y, x0, tol, new[] { false, false, false }, new[] { 0, 0, 0 }, out rank, true, out zeros);
      Helpers.Close(new[] { third, third, third }, r.InnerVector);
      Assert.Equal(0, zeros);
      r = A.Reconciliate_WithPriorities(y, x0, tol, new[] { false, true, false }, new[] { 0, 0, 0 }, out rank, true, out zeros);
      Helpers.Close(new double[] { 0, 0, 0 }, r.InnerVector);
      Assert.Equal(1, zeros);
      // With priority 2 the first variable keeps its 10, while the other two come out 0.
      r = A.Reconciliate_WithPriorities(y, x0, tol, new[] { false, true, false }, new[] { 2, 0, 0 }, out rank, true, out zeros);
      Helpers.Close(new double[] { 10, 0, 0 }, r.InnerVector);
    }

    [Fact]
    public void Pseudoinverses()
    {
      // The matrix is u vᵀ with u = [1,2,3] and v = [1,2], so its pseudoinverse is v uᵀ /
      // (|u|²·|v|²) = v uᵀ / (14·5) = v uᵀ / 70.
      Helpers.Close(new double[,] { { 1.0 / 70, 2.0 / 70, 3.0 / 70 }, { 2.0 / 70, 4.0 / 70, 6.0 / 70 } },
        Helpers.Dense(new double[,] { { 1, 2 }, { 2, 4 }, { 3, 6 } }).Pseudoinverse());
      DenseMatrix p = null;
      // Pseudoinverse_ prints its intermediate factors; for the invertible [1,2;3,4] (determinant
      // −2) the result is the ordinary inverse.
      string text = Helpers.Output(() => p = Helpers.Dense(new double[,] { { 1, 2 }, { 3, 4 } }).Pseudoinverse_(1e-12));
      Helpers.Close(new double[,] { { -2, 1 }, { 1.5, -0.5 } }, p);
      Assert.Contains("Diagonal matrix D:", text);
      // For tall and wide matrices of full rank both methods must agree; the printed text is
      // discarded.
      foreach (var nonSquare in new[] { new double[,] { { 1, 2 }, { 2, 4 }, { 3, 7 } }, new double[,] { { 1, 2, 3 }, { 2, 4, 7 } } })
        Helpers.Output(() => Helpers.Close(Helpers.Dense(nonSquare).Pseudoinverse().Values, Helpers.Dense(nonSquare).Pseudoinverse_(1e-12).Values));
    }

    [Fact]
    public void PrintSolutionStat()
    {
      // The corrections x − x0 are 1, 2 and 3, so their median is 2.
      string text = Helpers.Output(() => A.PrintSolutionStat("A", new Vector(new double[] { 0, 0 }), new Vector(new double[] { 10, 11, 12 }),
        new Vector(new double[] { 1, 1, 1 }), new Vector(new double[] { 11, 13, 15 })));
      Assert.Contains("Dense matrix A  2 x 3", text);
      Assert.Contains("Correction median: 2.0E+000", text);
    }
  }
}
