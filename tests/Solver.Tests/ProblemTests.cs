/*
 * Checks Problem: parsing a problem file made of matrix triplets and keyword lines, with its
 * defaults and error messages, the scaling round trip, and the A·Aᵀ projection solver, whose calls
 * must come in the order AATCreate, AATSolve, AATDelete.
 */
using System;
using Xunit;

namespace Solver.Tests
{
  public class ProblemTests
  {
    [Fact]
    public void ReadFromFileReadsMatrixAndVectors()
    {
      // A keyword alone on its line takes its values from the next line.
      string file = Helpers.TempFile("2 3 -1\n1 1 1\n1 2 -1\n2 2 1\nrhs 1 -2\ninit\n10 11,5 12\ntol 1 2 0\nis_measured 1 0 1\nmay_fix_zero 0 1 0\nmin 0 0 0\nmax 20 20 20\nvar_id 7 8 9\neq_id 1 2\n");
      // The leading lines are 1-based row, column, value triplets in any order ("2 3 -1" is the
      // last entry of row 2). Keyword lines follow, and a comma is read as a decimal point (11,5).
      Problem p = Problem.ReadFromFile(file);
      Helpers.Close(new double[,] { { 1, -1, 0 }, { 0, 1, -1 } }, p.A.ToDenseMatrix());
      Helpers.Close(new double[] { 1, -2 }, p.y);
      Helpers.Close(new double[] { 10, 11.5, 12 }, p.x0);
      Helpers.Close(new double[] { 1, 2, 0 }, p.tol);
      Assert.Equal(new[] { true, false, true }, p.IsMeasured);
      Assert.Equal(new[] { false, true, false }, p.MayFixZero);
      Helpers.Close(new double[] { 0, 0, 0 }, p.lower_bounds);
      Helpers.Close(new double[] { 20, 20, 20 }, p.upper_bounds);
      // var_id and eq_id keep the caller's own numbers for columns and rows.
      Assert.Equal(new[] { 7, 8, 9 }, p.InitialIndexesOfColumns);
      Assert.Equal(new[] { 1, 2 }, p.InitialIndexesOfRows);
    }

    [Fact]
    public void ReadFromFileDefaultsAndRefusals()
    {
      // With no keyword lines: y and x0 are 0, tol is 1, and the bounds are −1 and 1.
      Problem p = Problem.ReadFromFile(Helpers.TempFile("1 1 1\n1 2 -1\n2 2 1\n2 3 -1\n"));
      Helpers.Close(new double[] { 0, 0 }, p.y);
      Helpers.Close(new double[] { 0, 0, 0 }, p.x0);
      Helpers.Close(new double[] { 1, 1, 1 }, p.tol);
      Helpers.Close(new double[] { -1, -1, -1 }, p.lower_bounds);
      Helpers.Close(new double[] { 1, 1, 1 }, p.upper_bounds);

      var e = Assert.ThrowsAny<Exception>(() => Problem.ReadFromFile(Helpers.TempFile("1 1 1\n1 2 -1\n2 2 1\n2 3 -1\ninit 1 2\n")));
      // The count includes the keyword: "init 1 2" has 3 terms where 4 (keyword plus 3 values) are
      // expected.
      Assert.Contains("Incorrect number of terms 3 in line 'init', 4 expected", e.Message);
      e = Assert.ThrowsAny<Exception>(() => Problem.ReadFromFile(Helpers.TempFile("1 1 1\n1 2 -1\n2 2 1\n2 3 -1\nrhs 0 0\nrhs 0 0\n")));
      Assert.Contains("Multiple occurence of line beginning with 'rhs'", e.Message);
    }

    [Fact]
    public void ScaleAndUnscaleRestoreExactly()
    {
      var p = new Problem(Helpers.A(), new double[] { 3, 0.1, 5 }, new double[] { 0.5, 3, 0 }, new double[] { 0, 0 });
      double[] values = (double[])p.A.Values.Clone();
      p.Scale();
      // Scale divides x0 by the tolerances and multiplies A's columns by them, with a zero
      // tolerance acting as 1: 3 / 0.5 = 6, and column 2's entries −1 and 1 become −3 and 3.
      Helpers.Close(new double[] { 6, 0.1 / 3, 5 }, p.x0);
      Helpers.Close(new double[] { 0.5, -3, 3, -1 }, p.A.Values);
      p.Unscale();
      // Equal, not Close: Unscale must restore the exact original doubles.
      Assert.Equal(new double[] { 3, 0.1, 5 }, p.x0);
      Assert.Equal(values, p.A.Values);
    }

    [Fact]
    public void ProjectionSolvesForTheNearestPoint()
    {
      var p = new Problem(Helpers.A(), new double[] { 10, 11, 12 }, new double[] { 1, 2, 1 }, null);
      p.AATCreate(false);
      p.AATSolve();
      // Unweighted, [10,11,12] is projected onto equal flows: 11 each.
      Helpers.Close(new double[] { 11, 11, 11 }, p.sol);
      p.AATDelete();

      // Weighted by tol: the correction goes mostly to the variable with the wide tolerance.
      p.x0 = new double[] { 10, 0, 12 };
      p.AATCreate(true);
      p.AATSolve();
      // The weights are the squared tolerances: (10/1 + 0/4 + 12/1) / (1/1 + 1/4 + 1/1) = 22 /
      // 2.25 = 88/9.
      Helpers.Close(new double[] { 88.0 / 9, 88.0 / 9, 88.0 / 9 }, p.sol);
      p.AATDelete();

      var e = Assert.ThrowsAny<Exception>(() => p.AATSolve());
      // After AATDelete there is nothing to solve with, and the call fails.
      Assert.Contains("not created", e.Message);
    }
  }
}
