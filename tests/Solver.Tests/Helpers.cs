/*
 * Shared test utilities: the sample incidence matrix, dense matrices from 2-D arrays, element-wise
 * comparison with a tolerance, temporary files, and capture of console output. Output swaps the
 * process-wide Console.Out, which is why the assembly attribute turns off parallel runs.
 */
using System;
using System.IO;
using Solver;
using Xunit;

// Several tests redirect Console.Out, which is shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solver.Tests
{
  static class Helpers
  {
    /// <summary>The incidence matrix A = [[1,-1,0],[0,1,-1]]: 3 flows, 2 nodes.</summary>
    public static SparseMatrix A()
    {
      // The arrays use 1-based compressed rows: row pointers [1,3,5] give row 0 entries 1–2
      // (columns 1,2 with values 1,−1) and row 1 entries 3–4 (columns 2,3 with values 1,−1), for
      // four nonzeros.
      return new SparseMatrix(2, 3, 4, new[] { 1, 2, 2, 3 }, new double[] { 1, -1, 1, -1 }, new[] { 1, 3, 5 });
    }

    public static DenseMatrix Dense(double[,] a)
    {
      var d = new DenseMatrix(a.GetLength(0), a.GetLength(1));
      for (int i = 0; i < d.nRows; i++)
        for (int j = 0; j < d.nCols; j++)
          d[i, j] = a[i, j];
      return d;
    }

    public static void Close(double[] expected, double[] actual, double tolerance = 1e-9)
    {
      // Lengths are compared first, so a size mismatch fails as an assertion and not with an index
      // exception in the loop.
      Assert.Equal(expected.Length, actual.Length);
      for (int i = 0; i < expected.Length; i++)
        Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, $"[{i}]: expected {expected[i]}, got {actual[i]}");
    }

    public static void Close(double[,] expected, DenseMatrix actual, double tolerance = 1e-9)
    {
      // Both public overloads feed the private comparer through a lambda, since DenseMatrix
      // exposes nRows/nCols and Matrix NRows/NCols.
      Close(expected, actual.nRows, actual.nCols, (i, j) => actual[i, j], tolerance);
    }

    public static void Close(double[,] expected, Matrix actual, double tolerance = 1e-9)
    {
      Close(expected, actual.NRows, actual.NCols, (i, j) => actual[i, j], tolerance);
    }

    static void Close(double[,] expected, int rows, int cols, Func<int, int, double> actual, double tolerance)
    {
      // The shape is checked before any element is compared.
      Assert.Equal(expected.GetLength(0), rows);
      Assert.Equal(expected.GetLength(1), cols);
      for (int i = 0; i < rows; i++)
        for (int j = 0; j < cols; j++)
          Assert.True(Math.Abs(expected[i, j] - actual(i, j)) <= tolerance, $"[{i},{j}]: expected {expected[i, j]}, got {actual(i, j)}");
    }

    public static string TempFile(string text = null)
    {
      // GetTempFileName creates an empty file; when text is null the file stays empty, ready to be
      // used as a write target. The files are not removed afterwards.
      string path = Path.GetTempFileName();
      if (text != null)
        File.WriteAllText(path, text);
      return path;
    }

    /// <summary>Runs an action and returns what it wrote to the console.</summary>
    public static string Output(Action action)
    {
      // The finally block restores the saved writer even when the action throws, so a failed
      // assertion does not leave later tests writing into this StringWriter.
      var saved = Console.Out;
      var writer = new StringWriter();
      Console.SetOut(writer);
      try { action(); }
      finally { Console.SetOut(saved); }
      return writer.ToString();
    }
  }
}
