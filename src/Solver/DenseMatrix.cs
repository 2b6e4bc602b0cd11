/*
 * Stores a real matrix as one column-major double array and wraps dense linear-algebra routines
 * from MKLNative around it. Matrices are built from sizes, value arrays, a diagonal, a sparse
 * matrix, text lines or a file, and can be written back as text in a form the file constructor
 * reads. Products go through dgemv and dgemm; sums, differences and diagonal scaling use plain
 * loops over the same layout. Values is handed to the native routines as a column-major array
 * whose leading dimension is nRows. The reconciliation methods choose which columns may change,
 * build a condensed matrix of those columns and pass it to MinimumNormSolution, which solves a
 * tolerance-scaled least-squares problem with dgelsy around X0. The two pseudoinverse methods
 * build the inverse from a singular value decomposition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Solver
{
  public partial class DenseMatrix
  {
    /// <summary>
    /// Row count; also the leading dimension of Values in the native calls, which take it by
    /// reference.
    /// </summary>
    public int nRows;
    public int nCols;
    /// <summary>
    /// Elements in column-major order, nRows * nCols long: element (i, j) is stored at j * nRows +
    /// i.
    /// </summary>
    public double[] Values;
    /// <summary>
    /// Builds an all-zero matrix; both sizes must be at least 1, otherwise
    /// ImproperArgumentException is thrown.
    /// </summary>
    public DenseMatrix(int num_rows, int num_cols)
    {
      nRows = num_rows;
      nCols = num_cols;
      if (nRows < 1 || nCols < 1)
        throw new ImproperArgumentException("Invalid matrix size " + num_rows + " x " + nCols);
      Values = new double[nRows * nCols];
      Array.Clear(Values, 0, Values.Length);
    }

    public double this[int i, int j]
    {
      get
      {
        // Column-major lookup: in a 2 x 3 matrix, element (1, 2) is Values[2 * 2 + 1] = Values[5].
        return Values[j * nRows + i];
      }
      set
      {
        Values[j * nRows + i] = value;
      }
    } // indexer

    /// <summary>
    /// Expands a row-compressed sparse matrix into a dense one that starts from zeros; for row i
    /// the entries are at positions RowPointers[i] up to RowPointers[i + 1] - 1.
    /// </summary>
    public DenseMatrix(SparseMatrix A)
      : this(A.nRows, A.nCols)
    {
      for (int i = 0; i < nRows; i++)
        for (int k = A.RowPointers[i]; k < A.RowPointers[i + 1]; k++)
        {
          // k and the column numbers are both one-based here, so k - 1 indexes Columns and Values,
          // and one is subtracted to get the zero-based column j.
          int j = A.Columns[k - 1] - 1; // !!! (A.Columns is 1-based)
          this[i, j] = A.Values[k - 1]; // in matrix A
          // When bSymm is set, each stored entry is also mirrored to (j, i), so a matrix that
          // stores one triangle comes out full; a diagonal entry is just written twice.
          if (A.bSymm)
            this[j, i] = A.Values[k - 1]; // in matrix A
        }
    }

    /// <summary>
    /// Wraps an existing array: the given array becomes Values itself, so later changes through
    /// either side are seen by both. A null array gives a zero matrix, and any length other than
    /// num_rows * num_cols throws.
    /// </summary>
    public DenseMatrix(int num_rows, int num_cols, double[] values)
    {
      if (num_rows < 1 || num_cols < 1)
        throw new ImproperArgumentException("Invalid matrix size " + num_rows + " x " + num_cols);
      nRows = num_rows;
      nCols = num_cols;
      if (values == null)
        Values = new double[num_rows * num_cols];
      else
      {
        if (!(values.Length == num_rows * num_cols))
          throw new ImproperArgumentException("Unexpected array size " + values.Length + ", must be " +
              num_rows * num_cols + " (" + num_rows + "*" + num_cols + ")");
        Values = values;
      }
    }

    /// <summary>
    /// Square matrix with the given values on the diagonal and zeros elsewhere; an empty array
    /// fails the size check of the chained constructor.
    /// </summary>
    public DenseMatrix(double[] diagonal)
      : this(diagonal.Length, diagonal.Length)
    {
      for(int i=0; i<diagonal.Length; i++)
        this[i, i] = diagonal[i];
    }

    /// <summary>
    /// Parses one matrix row per line. A number is any maximal run of digits, commas, periods and
    /// signs, so values must be split by other characters such as spaces or tabs. The first line
    /// fixes the column count.
    /// </summary>
    public DenseMatrix(string[] inpStrings, bool detectEndOfMatrix)
    {
      if (inpStrings.Length < 1)
        throw new ImproperArgumentException("Empty strings");
      string RegexPattern = @"[0123456789\,\.\-\+]+"; // A sequence of allowed characters of number format
      MatchCollection coll = Regex.Matches(inpStrings[0], RegexPattern, RegexOptions.ExplicitCapture);
      nCols = coll.Count;
      if (nCols < 1)
        throw new ImproperArgumentException("Empty first row of matrix");
      // With detectEndOfMatrix, rows are counted up to the first line whose number count differs
      // from the first line's, so text after the matrix is ignored: for lines with 3, 3 and 2
      // numbers, nRows becomes 2. Otherwise every line is a row.
      if (detectEndOfMatrix)
      {
        nRows = 0;
        for (int i = 0; i < inpStrings.Length; i++)
        {
          MatchCollection coll2 = Regex.Matches(inpStrings[i], RegexPattern, RegexOptions.ExplicitCapture);
          if (coll2.Count != nCols) // End of matrix
            break;
          nRows++;
        }
      }
      else
        nRows = inpStrings.Length;
      Values = new double[nRows * nCols];
      for (int i = 0; i < nRows; i++)
      {
        MatchCollection coll2 = Regex.Matches(inpStrings[i], RegexPattern, RegexOptions.ExplicitCapture);
        // Can only fail without detectEndOfMatrix, because otherwise every counted row already
        // matched; the message gives the zero-based row and both counts.
        if (coll2.Count != nCols)
          throw new System.Exception("Число элементов в строке " + i.ToString() + " матрицы, равное " + coll2.Count.ToString() + ", не соответствует числу элементов в первой строке " + nCols.ToString());
        // Both '.' and ',' are read as the decimal mark. Whichever one is not the current
        // culture's separator is replaced by it before Double.Parse, which uses the current
        // culture. With a '.' culture, "1,5" becomes "1.5" and parses as 1.5.
        char sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
        char sep_other = (sep == '.') ? ',' : '.';
        for (int j = 0; j < nCols; j++)
        {
          try
          {
            // A parse failure is rethrown with the zero-based row and column and the offending
            // text.
            this[i, j] = System.Double.Parse(coll2[j].ToString().Replace(sep_other, sep));
          }
          catch (System.Exception e)
          {
            throw new System.Exception("Ошибка при чтении элемента с номером строки " + i + " и номером столбца " + j + " (считая от 0) из строки '" + coll2[j].ToString() + "'.  Исходное сообщение: " + e.Message);
          }
        }
      }
    }

    /// <summary>
    /// Reads a whole file as a matrix with the same number rules as the line parser, but every line
    /// is a row. Any line whose number count differs from the first line's throws, and that
    /// includes a blank line. Any failure to read the file is reported as
    /// ImproperArgumentException.
    /// </summary>
    public DenseMatrix(string path)
    {
      string[] inpStrings;
      try {
        inpStrings = System.IO.File.ReadAllLines(path);
      }
      catch { throw new ImproperArgumentException("Unable to open file " + path); }

      if (inpStrings.Length < 1)
        throw new ImproperArgumentException("Empty file " + path);
      string RegexPattern = @"[0123456789\,\.\-\+]+"; // A sequence of allowed characters of number format
      nRows = inpStrings.Length;
      for (int i = 0; i < nRows; i++)
      {
        MatchCollection coll = Regex.Matches(inpStrings[i], RegexPattern, RegexOptions.ExplicitCapture);
        if (i == 0) // First row
        {
          nCols = coll.Count;
          if (nCols < 1)
            throw new ImproperArgumentException("Empty first row of matrix from " + path);
          // Values can only be allocated once the first line has given the column count.
          Values = new double[nRows * nCols];
        }
        else
        {
          if (!(coll.Count == nCols))
            throw new ImproperArgumentException("Number of elements in row " + i + " of matrix from " +
                path + " does not match the number of elements in the first row " + nCols);
        }
        // As in DenseMatrix(string[], bool), '.' and ',' are both read as the decimal mark.
        char sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
        char sep_other = (sep == '.') ? ',' : '.';
        for (int j = 0; j < nCols; j++)
          this[i, j] = System.Double.Parse(coll[j].ToString().Replace(sep_other, sep));
      }
    }

    /// <summary>
    /// Space-separated text in the current culture.
    /// </summary>
    public void WriteToFile(string path){
      WriteToFile(path, false);
    }

    /// <summary>
    /// Same as WriteToFile, but with tab-separated values.
    /// </summary>
    public void WriteToFileExcel(string path) {
      WriteToFile(path, true);
    }

    public void WriteToFile(string path, bool use_excel_format) {
      // Lines are written with ASCII encoding.
      System.IO.File.WriteAllLines(path, WriteToLines(use_excel_format), Encoding.ASCII);
    }

    public override string ToString() {
      // Rows are joined by newline characters, with no trailing newline.
      return String.Join("\n", WriteToLines(false));
    }

    /// <summary>
    /// One matrix row a line, values separated by spaces (by tabs in the Excel format), in the
    /// current culture and without an exponent, so that DenseMatrix(string path) reads them back.
    /// </summary>
    private string[] WriteToLines(bool use_excel_format) {
      // One row buffer is reused for every line; String.Join builds its string before the next row
      // overwrites the buffer.
      string[] lines = new string[nRows];
      string[] row = new string[nCols];
      for (int i = 0; i < nRows; i++) {
        for (int j = 0; j < nCols; j++)
          row[j] = ToPlainString(this[i, j], CultureInfo.CurrentCulture);
        lines[i] = String.Join(use_excel_format ? "\t" : " ", row);
      }
      return lines;
    }

    /// <summary>
    /// The shortest digits that read back to the same value, written without an exponent and with
    /// at least one decimal: 1E-05 as 0.00001, 2 as 2.0.
    /// </summary>
    internal static string ToPlainString(double value, IFormatProvider provider) {
      // The round-trip text uses the invariant culture, so '.' and 'E' can be searched for. Fixed
      // decimals = mantissa decimals minus exponent, kept at 1 or more. For 1E-05: mantissa "1", 0
      // decimals, exponent -5, so F5 gives 0.00001. For 1.5E+20: 1 decimal, exponent 20, Max(1,
      // -19) = 1, so F1 prints all 21 integer digits followed by ".0".
      string r = value.ToString("R", CultureInfo.InvariantCulture);
      int e = r.IndexOf('E');
      string mantissa = e < 0 ? r : r.Substring(0, e);
      // Exponent text such as "-05" or "+20" is parsed as a signed integer.
      int exponent = e < 0 ? 0 : int.Parse(r.Substring(e + 1), CultureInfo.InvariantCulture);
      int point = mantissa.IndexOf('.');
      int decimals = point < 0 ? 0 : mantissa.Length - point - 1;
      return value.ToString("F" + Math.Max(1, decimals - exponent), provider);
    }

    /// <summary>
    /// Prints a console summary of a solution Sol of A x = Y: residual norm, negative components,
    /// zero tolerances and the size of the correction Sol - X0. Y needs nRows entries; X0, Tol and
    /// Sol need nCols.
    /// </summary>
    public void PrintSolutionStat(string name, Vector Y, Vector X0, Vector Tol, Vector Sol) {
      if (Y.Size != nRows)
        throw new ImproperArgumentException("Length of right-hand side vector " + Y.Size + 
            " is not equal to number of matrix rows " + nRows);
      if (X0.Size != nCols)
        throw new ImproperArgumentException("Length of vector x0 " + X0.Size +
            " is not equal to number of matrix columns " + nCols);
      if (Tol.Size != nCols)
        throw new ImproperArgumentException("Length of vector tol " + Tol.Size +
            " is not equal to number of matrix columns " + nCols);
      if (Sol.Size != nCols)
        throw new ImproperArgumentException("Length of vector sol " + Sol.Size +
            " is not equal to number of matrix columns " + nCols);
      System.Console.WriteLine();
      System.Console.WriteLine("   Dense matrix " + name + "  " + nRows + " x " + nCols);
      // Residual A * Sol - Y, from Axpy with alpha 1 and beta -1 on a copy of Y.
      Vector Error = this.Axpy('N', 1, Sol, -1, Y);
      System.Console.WriteLine("   Error norm >>>>> " + String.Format("{0:E1}", Error.Norm()) + " <<<<<");
      double minimumSolution = Sol[0];
      int indexMinimumSolution = 0;
      double minimumTol = Tol[0];
      int num_negatives = 0;
      int num_negative_over_tol = 0;
      int num_negative_among_zero_measured = 0;
      int num_zero_tol = 0;
      // In one pass, finds the smallest Sol component and its index and counts the negative
      // components. Among those it also counts the ones whose magnitude exceeds their tolerance
      // and the ones whose X0 is exactly zero. It also tracks the smallest tolerance and counts
      // the zero tolerances.
      for (int j = 0; j < nCols; j++) {
        if (Sol[j] < minimumSolution) {
          minimumSolution = Sol[j];
          indexMinimumSolution = j;
        }
        if (Sol[j] < 0) {
          num_negatives++;
          if (-Sol[j] > Tol[j])
            num_negative_over_tol++;
          if (X0[j] == 0)
            num_negative_among_zero_measured++;
        }
        if (Tol[j] < minimumTol)
          minimumTol = Tol[j];
        if (Tol[j] == 0)
          num_zero_tol++;
      }
      System.Console.WriteLine("   Negative sol components: " + num_negatives + " (" + num_negative_over_tol + " over tol)" +
          (num_negatives > 0 ? String.Format(", min {0:E1} at {1:D}",minimumSolution, indexMinimumSolution, Tol[indexMinimumSolution]):""));
      System.Console.WriteLine("   Negative sol components among zero-measured: " + num_negative_among_zero_measured.ToString());
      System.Console.WriteLine("   Zero tolerances: " + num_zero_tol.ToString());
      // The minimum tolerance is printed only when no tolerance is exactly zero.
      if (num_zero_tol == 0)
        System.Console.WriteLine("   Minimum tolerance: " + String.Format("{0:E1}", minimumTol));
      Vector Correction = Sol - X0; // Correction
      System.Console.WriteLine(String.Format("   Correction norm: {0:E1}", Correction.Norm()));
      // The median of the absolute corrections is the sorted element at index nCols / 2: for 4
      // entries that is index 2, the upper of the two middle values; for 5 it is the true middle.
      List<double> abs_cor = new List<double>(Correction.InnerVector);
      for (int j = 0; j < nCols; j++)
        abs_cor[j] = Math.Abs(abs_cor[j]);
      abs_cor.Sort();
      System.Console.WriteLine(String.Format("   Correction median: {0:E1}", abs_cor[nCols / 2]));
      System.Console.WriteLine();
    }

    /// <summary>
    /// The copy gets its own Values array, so later changes to either matrix do not affect the
    /// other.
    /// </summary>
    public DenseMatrix Copy()
    {
      DenseMatrix result = new DenseMatrix(nRows, nCols);
      this.Values.CopyTo(result.Values, 0);
      return result;
    }

    // vector Y = alpha * A * X + beta * Y
    public Vector Axpy(char transp, double alpha, Vector X, double beta, Vector Y)
    {
      // Only 'N', 'n', 'T' or 't' are accepted. With 'N', X must have nCols entries and Y nRows;
      // with 'T' the two sizes swap.
      if (!(transp == 'N' || transp == 'n' || transp == 'T' || transp == 't'))
        throw new ImproperArgumentException("Invalid parameter transp = '" + transp + "', must be 'N' or 'T'");
      if (transp == 'N' || transp == 'n')
      {
        if (!(X.Size == this.nCols))
          throw new ImproperArgumentException("Length of vector X (" + X.Size +
              ") does not match number of matrix columns (" + this.nCols + ")");
      }
      else
      {
        if (!(X.Size == this.nRows))
          throw new ImproperArgumentException("Length of vector X (" + X.Size +
              ") does not match number of columns of transposed matrix (" + this.nRows + ")");
      }
      if (transp == 'N' || transp == 'n')
      {
        if (!(Y.Size == nRows))
          throw new ImproperArgumentException("Length of vector Y (" + Y.Size +
              ") does not match number of matrix rows (" + this.nRows + ")");
      }
      else
      {
        if (!(Y.Size == nCols))
          throw new ImproperArgumentException("Length of vector Y (" + Y.Size +
              ") does not match number of rows of transposed matrix (" + this.nCols + ")");
      }
      MKLNative.Initialize();
      double[] result = new double[Y.Size];
      // dgemv overwrites its y argument, so Y is copied into result first; the caller's Y is left
      // unchanged and a new vector is returned.
      Y.InnerVector.CopyTo(result, 0);
      char c_Transa = transp;
      double d_Alpha = alpha;
      double d_Beta = beta;
      int i_1 = 1, i_1a = 1;
      int i_NY = this.nRows;
      // The transpose flag goes straight to dgemv; like other BLAS routines it accepts either
      // letter case.
      MKLNative.dgemv(ref c_Transa, ref this.nRows, ref this.nCols, ref d_Alpha, this.Values,
          ref i_NY, X.InnerVector, ref i_1, ref d_Beta, result, ref i_1a);
      return new Vector(result);
    }

    // Y = A * X (Transa = 'N' or Transa = 'n'),   Y = transpose(A) * X (Transa = 'T' or 't') 
    public Vector Ax(char transp, Vector X)
    {
      if (!(transp == 'N' || transp == 'n' || transp == 'T' || transp == 't'))
        throw new ImproperArgumentException("Invalid parameter transp = '" + transp + "', must be 'N' or 'T'");
      if (transp == 'N' || transp == 'n')
      {
        if (!(X.Size == this.nCols))
          throw new ImproperArgumentException("Length of vector X (" + X.Size +
              ") does not match number of matrix columns (" + this.nCols + ")");
      }
      else
      {
        if (!(X.Size == this.nRows))
          throw new ImproperArgumentException("Length of vector X (" + X.Size +
              ") does not match number of columns of transposed matrix (" + this.nRows + ")");
      }
      MKLNative.Initialize();
      // The result length follows the transpose flag: nRows for A * X, nCols for A^T * X. With
      // beta 0, dgemv ignores the starting contents of result.
      double[] result = new double[(transp == 'N' || transp == 'n') ? nRows : nCols];
      Array.Clear(result, 0, result.Length);
      char c_Transa = transp;
      double d_Alpha = 1, d_Beta = 0;
      int i_1 = 1, i_1a = 1;
      int i_NY = this.nRows;
      MKLNative.dgemv(ref c_Transa, ref this.nRows, ref this.nCols, ref d_Alpha, this.Values,
          ref i_NY, X.InnerVector, ref i_1, ref d_Beta, result, ref i_1a);
      return new Vector(result);
    }

    // Y = A * X (Transa = 'N' or Transa = 'n'),   Y = transpose(A) * X (Transa = 'T' or 't') 
    public double[] Ax(char transp, double[] X)
    {
      if (!(transp == 'N' || transp == 'n' || transp == 'T' || transp == 't'))
        throw new ImproperArgumentException("Invalid parameter transp = '" + transp + "', must be 'N' or 'T'");
      if (transp == 'N' || transp == 'n')
      {
        if (!(X.Length == this.nCols))
          throw new ImproperArgumentException("Length of vector X (" + X.Length +
              ") does not match number of matrix columns (" + this.nCols + ")");
      }
      else
      {
        if (!(X.Length == this.nRows))
          throw new ImproperArgumentException("Length of vector X (" + X.Length +
              ") does not match number of columns of transposed matrix (" + this.nRows + ")");
      }
      MKLNative.Initialize();
      // Same computation as the Vector overload, on plain arrays; X is passed to dgemv directly.
      double[] result = new double[(transp == 'N' || transp == 'n') ? nRows : nCols];
      Array.Clear(result, 0, result.Length);
      char c_Transa = transp;
      double d_Alpha = 1, d_Beta = 0;
      int i_1 = 1, i_1a = 1;
      int i_NY = this.nRows;
      MKLNative.dgemv(ref c_Transa, ref this.nRows, ref this.nCols, ref d_Alpha, this.Values,
          ref i_NY, X, ref i_1, ref d_Beta, result, ref i_1a);
      return result;
    }

    /// <summary>
    /// Returns x = x0 + D z with D = diag(tol), where z is the minimum-norm least-squares solution
    /// of (A D) z = y - A x0. Among corrections that best fit y, this picks the one with the
    /// smallest sum of (dx_j / tol_j)^2. num_indep receives the effective rank found by dgelsy.
    /// </summary>
    public double[] MinimumNormSolution(double[] y, double[] x0, double[] tol, out int num_indep)
    {
      if (!(y.Length == nRows))
        throw new ImproperArgumentException("Length of y = " + y.Length +
            " is not equal to number of matrix rows " + nRows);
      if (!(x0.Length == nCols))
        throw new ImproperArgumentException("Length of x0 = " + x0.Length +
            " is not equal to number of matrix columns " + nCols);
      if (!(tol.Length == nCols))
        throw new ImproperArgumentException("Length of tol = " + tol.Length +
            " is not equal to number of matrix columns " + nCols);
      // Info about tolerance range:
      int min_abs_index = 0;
      int max_abs_index = 0;
      // These scans feed only bug_info, a diagnostic text with magnitudes and sizes that is
      // appended to the exception messages below.
      for (int j = 1; j < tol.Length; j++) {
        if (Math.Abs(tol[j]) < Math.Abs(tol[min_abs_index]))
          min_abs_index = j;
        else if (Math.Abs(tol[j]) > Math.Abs(tol[max_abs_index]))
          max_abs_index = j;
      }
      String bug_info = "Tol range " + (Math.Abs(tol[min_abs_index])).ToString("E2") + " to " + Math.Abs(tol[max_abs_index]).ToString("E2");
      for (int j = 0; j < x0.Length; j++) {
        if (Math.Abs(x0[j]) < Math.Abs(x0[min_abs_index]))
          min_abs_index = j;
        else if (Math.Abs(x0[j]) > Math.Abs(x0[max_abs_index]))
          max_abs_index = j;
      }
      bug_info = bug_info + "; x0 range " + Math.Abs(x0[min_abs_index]).ToString("E2") + " to " + Math.Abs(x0[max_abs_index]).ToString("E2");
      // Call
      MKLNative.Initialize();
      int NRHS = 1;
      int m = nRows;
      int n = nCols;
      bug_info = bug_info + "; m=" + m + ", n=" + n;
      // dgelsy overwrites its matrix, so A is a private copy of Values.
      double[] A = new double[m * n];
      Values.CopyTo(A, 0);
      int lda = m;
      // dgelsy reads the right-hand side as m entries and returns the n-entry solution in the same
      // array, so the array needs max(m, n) entries. For m = 2, n = 3, y_ has 3 entries, and only
      // the first 2 carry input.
      int ldb = (n > m) ? n : m;
      double[] y_ = new double[ldb];
      y.CopyTo(y_, 0);
      char c_NoTrans = 'N';
      double m_one = -1, one = 1;
      int i_1 = 1;
      // y_ = -1 * A * x0 + 1 * y_, which turns y_ into the residual y - A x0 before A is scaled.
      MKLNative.dgemv(ref c_NoTrans, ref m, ref n, ref m_one, A, ref lda, x0, ref i_1, ref one, y_, ref i_1);
      // Scaling column j by tol[j] makes the unknown z_j = (x_j - x0_j) / tol_j, so corrections
      // are measured in tolerances. A zero tol zeroes the column, and the restore step below then
      // keeps that variable at x0.
      for (int j = 0; j < n; j++)
        for (int i = 0; i < m; i++)
          A[j * m + i] *= tol[j]; // Multiply column j by tol[j]
      // Zero pivots leave every column free for dgelsy's column pivoting.
      int[] jpvt = new int[n];
      for (int j = 0; j < n; j++)
        jpvt[j] = 0;
      // dgelsy uses rcond to decide the effective rank: it counts as independent only the leading
      // columns whose estimated condition stays below 1 / rcond, and that count becomes num_indep.
      double rcond = 1e-12;
      int rank = 1;
      double[] work = new double[1];
      // work_size -1 makes the first dgelsy call a workspace query that only writes the optimal
      // size into work[0]; this is rounded up and used to allocate the real buffer.
      int work_size = -1;
      int info = 0;
      MKLNative.dgelsy(ref m, ref n, ref NRHS, A, ref lda, y_, ref ldb, jpvt, ref rcond, ref rank, work, ref work_size, ref info);
      if (info != 0)
        throw new System.Exception("Query call to DGELSY returns error " + info + "; " + bug_info);
      work_size = (int)Math.Ceiling(work[0]);
      if (work_size < 0)
        throw new System.Exception("Calculation of size of work array returns negative number");
      work = new double[work_size];
      MKLNative.dgelsy(ref m, ref n, ref NRHS, A, ref lda, y_, ref ldb, jpvt, ref rcond, ref rank, work, ref work_size, ref info);
      if (info != 0)
        throw new System.Exception("Calculation call to DGELSY returns error " + info + "; " + bug_info);
      // The whole y_ array is checked for NaN, not only its first n entries.
      foreach (double item in y_)
      {
        if (Double.IsNaN(item))
        {
          string savePath = "P_decomposed_nan.txt";
          throw new System.Exception("Nan in DGELSY solution, rank = " + rank + ", condition number = " + rcond.ToString() + "; " +
              bug_info + "\nProblem is saved to " + savePath);
        }
      }
      double[] xa = new double[nCols];
      // Undoes the scaling and the shift: x_j = z_j * tol_j + x0_j. Example: tol 0.5, x0 10 and z
      // 2 give 11.
      for (int j = 0; j < nCols; j++)
        xa[j] = y_[j] * tol[j] + x0[j]; // Restore
      foreach (double item in xa)
      {
        if (Double.IsNaN(item))
        {
          throw new System.Exception("Nan in restored solution; " + bug_info );
        }
      }
      num_indep = rank;
      return xa;
    }

    /// <summary>
    /// Reconciliate with var_priority as its change_status (2 holds a variable at X0). With
    /// exclude_zeros, a variable whose X0 is zero is held at zero only where zero_may_be_fixed is
    /// true; elsewhere it is adjusted like the others.
    /// </summary>
    public Vector Reconciliate_WithPriorities(Vector Y, Vector X0, Vector Tol, bool[] zero_may_be_fixed, int[] var_priority, out int num_indep, bool exclude_zeros, out int num_zeros) {
      // Works on a clone, so the caller's var_priority is not changed. Status 0 is raised to 1 for
      // a zero X0 that may not be fixed, which stops Reconciliate from excluding it. Example:
      // X0[j] = 0, status 0 and zero_may_be_fixed[j] false give status 1, and the variable is
      // solved for.
      int[] change_status = (int[])var_priority.Clone();
      for (int j = 0; j < change_status.Length; j++)
        if (exclude_zeros && change_status[j] == 0 && X0[j] == 0 && !zero_may_be_fixed[j])
          change_status[j] = 1;
      return Reconciliate(Y, X0, Tol, change_status, out num_indep, exclude_zeros, out num_zeros);
    }
    /// <summary>
    /// Sorts columns into three groups: excluded zeros (exclude_zeros set, X0 zero, status 0),
    /// fixed (status 2) and free (everything else, including status 1). Held columns keep X0 in the
    /// result; free ones are solved by MinimumNormSolution on the condensed matrix of free columns.
    /// </summary>
    public Vector Reconciliate(Vector Y, Vector X0, Vector Tol, int[] change_status, out int num_indep, bool exclude_zeros, out int num_zeros)
    {
      if (!(Y.Size == nRows))
        throw new ImproperArgumentException("Length of Y = " + Y.Size +
            " does not match number of matrix rows " + nRows);
      if (!(X0.Size == nCols))
        throw new ImproperArgumentException("Length of X0 = " + X0.Size +
            " does not match number of matrix columns " + nCols);
      if (!(Tol.Size == nCols))
        throw new ImproperArgumentException("Length of Tol = " + Tol.Size +
            " does not match number of matrix columns " + nCols);
      if (!(change_status.Length == nCols))
        throw new ImproperArgumentException("Length of change_status = " + change_status.Length +
            " does not match number of matrix columns " + nCols);
      num_zeros = 0;
      int num_fixed = 0; // Number of fixed variables
      int[] basis_ind = new int[nCols]; // mapping i-th column to basis index: 0 if basis_ind[i] == 0, > 0 if basis_ind[i] != 0
      int num_basis0 = 0;
      // basis_ind[j] is the one-based position of column j in the condensed matrix, or 0 if the
      // column is held. Example: status [0, 2, 0, 1], X0 [0, 3, 5, 0] and exclude_zeros true give
      // basis_ind [0, 0, 1, 2], num_zeros 1 and num_fixed 1.
      for (int j = 0; j < nCols; j++)
        if (exclude_zeros && X0[j] == 0 && change_status[j] == 0)
        {
          basis_ind[j] = 0;
          num_zeros++;
        } 
        else if (change_status[j] == 2) // (Fixed) 
        {
          basis_ind[j] = 0;
          num_fixed++;
        } else
        {
          basis_ind[j] = num_basis0 + 1;
          num_basis0++;
        }
      int nRows2 = this.nRows;
      int nCols2 = nCols - num_zeros - num_fixed;
      double[] Y1;
      // Held columns still add to A x, so fixed ones move to the right-hand side as Y - A_j *
      // X0_j. Excluded zero columns need no subtraction because their X0 is 0. Without fixed
      // columns, Y's array is passed on as is; MinimumNormSolution only reads it.
      if (num_fixed == 0)
        Y1 = Y.InnerVector;
      else
      { // Subtract fixed columns
        Y1 = new double[nRows];
        Y.InnerVector.CopyTo(Y1, 0);
        for (int j = 0; j < nCols; j++)
        {
          if (change_status[j] == 2)
          {
            for (int i = 0; i < nRows; i++)
              Y1[i] = Y1[i] - this[i, j] * X0[j];
          }
        }
      }
      // Tolerances of free columns are taken as absolute values and raised to at least 1e-6. A
      // zero or tiny tolerance therefore still lets the variable move a little and keeps its
      // scaled column from vanishing.
      double[] Tol1 = new double[nCols2];
      int k = 0;
      for (int j = 0; j < nCols; j++)
      {
        if (basis_ind[j] != 0)
        {
          Tol1[k] = Math.Abs(Tol[j]);
          if (Tol1[k] < 1e-6)
            Tol1[k] = 1e-6;
          k++;
        }
      }
      DenseMatrix M;
      double[] X0_;
      // When no column is held, the matrix itself and X0's array are used without copying.
      if (nCols2 == nCols)
      {
        M = this;
        X0_ = X0.InnerVector;
      }
      else
      { // Form condensed matrix consisting of basis variables and constatnt variables
        // If every column is held, nCols2 is 0 and this constructor throws
        // ImproperArgumentException.
        M = new DenseMatrix(nRows2, nCols2);
        X0_ = new double[nCols2];
        k = 0;
        for (int j = 0; j < nCols; j++)
        {
          if (basis_ind[j] != 0)
          {
            X0_[k] = X0[j];
            for (int i = 0; i < nRows2; i++)
              M[i, k] = this[i, j];
            k++;
          }
        }
        if (k != nCols2)
          throw new InternalError("k != n after forming condensed matrix: k=" + k + ", n=" + nCols2);
      }
      // Solves over the free columns only; num_indep is the rank of that condensed, scaled
      // problem.
      double[] X1 = M.MinimumNormSolution(Y1, X0_, Tol1, out num_indep);
      double[] Xresult;
      if ((num_fixed + num_zeros) == 0)
        Xresult = X1; // No fixed or zero-valued variables
      else
      {
        // Scatters the solution back: held columns take X0 (0 for excluded zeros, the fixed value
        // otherwise), and free columns take the next solved value in order.
        Xresult = new double[nCols];
        k = 0;
        for (int j = 0; j < nCols; j++)
        {
          if (basis_ind[j] == 0)
            Xresult[j] = X0[j];
          else
          {
            Xresult[j] = X1[k];
            k++;
          }
        }
        if (k != nCols2)
          throw new InternalError("k != n after restoring solution: k=" + k + ", n=" + nCols2);
      }
      return new Vector(Xresult);
    }

    /// <summary>
    /// Selects columns without statuses. With exclude_zeros, a column whose X0 is zero and which
    /// has nonzeros in more than one row is dropped and set to 0 in the result. All other columns,
    /// and every column when exclude_zeros is off, are solved for.
    /// </summary>
    public Vector Reconciliate_Old(Vector Y, Vector X0, Vector Tol, out int num_indep, bool exclude_zeros, out int num_zeros)
    {
      if (!(Y.Size == nRows))
        throw new ImproperArgumentException("Length of Y = " + Y.Size +
            " does not match number of matrix rows " + nRows);
      if (!(X0.Size == nCols))
        throw new ImproperArgumentException("Length of X0 = " + X0.Size +
            " does not match number of matrix columns " + nCols);
      if (!(Tol.Size == nCols))
        throw new ImproperArgumentException("Length of Tol = " + Tol.Size +
            " does not match number of matrix columns " + nCols);
      num_zeros = 0;
      int[] basis_ind = null; // mapping i-th column to basis index: 0 if basis_ind[i] == 0, > 0 if basis_ind[i] != 0
      if (exclude_zeros) // Consider variables which are present in one equation only
      {
        int[] occurr = new int[nCols]; // Number of equations with nonzero
        Array.Clear(occurr, 0, occurr.Length);
        for (int j = 0; j < nCols; j++)
          for (int i = 0; i < nRows; i++)
            if (this[i, j] != 0)
              occurr[j]++;
        // occurr is overwritten in place as basis_ind; each entry is read before it is replaced,
        // so the counts of later columns stay intact. Example: X0 [0, 0, 4] and occurr [2, 1, 3]
        // give basis_ind [0, 1, 2].
        basis_ind = occurr; // Reuse occurr
        int num_basis = 0;
        for (int j = 0; j < nCols; j++)
          if (X0[j] == 0 && occurr[j] > 1)
            basis_ind[j] = 0;
          else
          {
            basis_ind[j] = num_basis + 1;
            num_basis++;
          }
        num_zeros = nCols - num_basis;
      }
      int nRows2 = nRows;
      int nCols2 = nCols - num_zeros;
      double[] Tol1 = new double[nCols2];
      int k = 0;
      for (int j = 0; j < nCols; j++)
      {
        // basis_ind is null exactly when exclude_zeros is false, and then every column is kept.
        if (basis_ind == null || basis_ind != null && basis_ind[j] != 0)
        {
          Tol1[k] = Math.Abs(Tol[j]);
          if (Tol1[k] < 1e-6)
            Tol1[k] = 1e-6;
          k++;
        }
      }
      DenseMatrix M;
      double[] X0_;
      if (num_zeros == 0)
      {
        M = this;
        X0_ = X0.InnerVector;
      }
      else
      { // Form condensed matrix consisting of basis variables and constatnt variables
        M = new DenseMatrix(nRows2, nCols2);
        X0_ = new double[nCols2];
        k = 0;
        for (int i = 0; i < nCols; i++)
        {
          if (basis_ind[i] != 0)
          {
            X0_[k] = X0[i];
            for (int j = 0; j < nRows2; j++)
              M[j, k] = this[j, i];
            k++;
          }
        }
        if (k != nCols2)
          throw new InternalError("k != n after forming condensed matrix: k=" + k + ", n=" + nCols2);
      }
      // Y is used as given: dropped columns have X0 zero, so they add nothing to A x0, which
      // matches their result value of zero.
      double[] X1 = M.MinimumNormSolution(Y.InnerVector, X0_, Tol1, out num_indep);
      double[] Xresult;
      if (num_zeros == 0)
        Xresult = X1;
      else
      {
        Xresult = new double[nCols];
        k = 0;
        for (int i = 0; i < nCols; i++)
        {
          if (basis_ind[i] == 0)
            Xresult[i] = 0;
          else
          {
            Xresult[i] = X1[k];
            k++;
          }
        }
        if (k != nCols2)
          throw new InternalError("k != n after restoring solution: k=" + k + ", n=" + nCols2);
      }
      return new Vector(Xresult);
    }

    /// <summary>
    /// Copies element by element into a Matrix of the same size.
    /// </summary>
    public Matrix ToMatrix()
    {
      Matrix result = new Matrix(nRows, nCols);
      for(int i=0; i<nRows; i++)
        for(int j=0; j<nCols; j++)
          result[i, j] = this[i, j];
      return result;
    }

    /// <summary>
    /// Plain product this * a, with no transposes.
    /// </summary>
    public DenseMatrix MultBy(DenseMatrix a) {
      return MultBy(false, false, a);
    }

    // Values field of new matrix is allocated and filled here rather than by constructor
    public DenseMatrix MultBy(bool transpose_this, bool transpose_a, DenseMatrix a)
    {
      // Sizes after the optional transposes: op(this) is rows1 x cols1 and op(a) is rows2 x cols2,
      // and the inner sizes cols1 and rows2 must agree. Example: this 3 x 2 transposed is 2 x 3,
      // and times a 3 x 4 it gives 2 x 4.
      int rows1 = transpose_this ? this.nCols : this.nRows;
      int cols1 = transpose_this ? this.nRows : this.nCols;
      int rows2 = transpose_a ? a.nCols : a.nRows;
      int cols2 = transpose_a ? a.nRows : a.nCols;
      if (!(rows2 == cols1))
        throw new ImproperArgumentException("Invalid number of " + (transpose_a ? "columns" : "rows")
            + " " + rows2 + ", expected number " + cols1 + ", when attempting to multiply matrix " + this.nRows + " x " + this.nCols +
            (transpose_this ? " (transposed)" : "") + " by matrix " + a.nRows + " x " + a.nCols +
            (transpose_a ? " (transposed)" : ""));
      char c_Transa = transpose_this ? 'T' : 'N';
      char c_Transb = transpose_a ? 'T' : 'N';
      double d_Alpha = 1, d_Beta = 0;
      double[] r = new double[rows1 * cols2];
      // The leading dimensions are the stored row counts, this.nRows and a.nRows, whatever the
      // transpose flags. The result r is column-major with leading dimension rows1 and becomes the
      // new matrix's Values directly.
      MKLNative.dgemm(ref c_Transa, ref c_Transb,
          ref rows1, ref cols2, ref cols1,
          ref d_Alpha, this.Values, ref this.nRows,
          a.Values, ref a.nRows,
          ref d_Beta, r, ref rows1);
      return new DenseMatrix(rows1, cols2, r);
    }

    /// <summary>
    /// Element-wise sum of op(this) and op(a) into a new matrix; both must have the same shape
    /// after their transposes.
    /// </summary>
    public DenseMatrix Plus(bool transpose_this, bool transpose_a, DenseMatrix a)
    {
      int rows1 = transpose_this ? this.nCols : this.nRows;
      int cols1 = transpose_this ? this.nRows : this.nCols;
      int rows2 = transpose_a ? a.nCols : a.nRows;
      int cols2 = transpose_a ? a.nRows : a.nCols;
      if (rows2 != rows1 || cols2 != cols1)
        throw new ImproperArgumentException("Matrix dimensions mismatch when attempting to sum matrix "
            + this.nRows + " x " + this.nCols + (transpose_this ? " (transposed)" : "") + " with matrix " + a.nRows + " x " + a.nCols
            + (transpose_a ? " (transposed)" : ""));
      double[] r = new double[rows1 * cols1];
      // j runs over result rows and i over result columns. r is filled column-major at i * rows1 +
      // j, and a transposed operand is read with its indices swapped.
      for (int j = 0; j < rows1; j++)
        for (int i = 0; i < cols1; i++)
          r[i * rows1 + j] = (transpose_this ? this[i, j] : this[j, i]) + (transpose_a ? a[i, j] : a[j, i]);
      return new DenseMatrix(rows1, cols1, r);
    }

    /// <summary>
    /// Same as Plus, with op(a) subtracted from op(this).
    /// </summary>
    public DenseMatrix Minus(bool transpose_this, bool transpose_a, DenseMatrix a) {
      int rows1 = transpose_this ? this.nCols : this.nRows;
      int cols1 = transpose_this ? this.nRows : this.nCols;
      int rows2 = transpose_a ? a.nCols : a.nRows;
      int cols2 = transpose_a ? a.nRows : a.nCols;
      if (rows2 != rows1 || cols2 != cols1)
        throw new ImproperArgumentException("Matrix dimensions mismatch when attempting to subtruct from matrix "
            + this.nRows + " x " + this.nCols + (transpose_this ? " (transposed)" : "") + "  matrix " + a.nRows + " x " + a.nCols
            + (transpose_a ? " (transposed)" : ""));
      double[] r = new double[rows1 * cols1];
      for (int j = 0; j < rows1; j++)
        for (int i = 0; i < cols1; i++)
          r[i * rows1 + j] = (transpose_this ? this[i, j] : this[j, i]) - (transpose_a ? a[i, j] : a[j, i]);
      return new DenseMatrix(rows1, cols1, r);
    }

    // this *= diag(W): Multiply this matrix by diagonal matrix consisting of elements of W
    public void MultRightByDiag(Vector W) {
      if (!(W.Size == this.nCols))
        throw new ImproperArgumentException("Invalid length of diagonal " + W.Size + ", " + this.nCols + " is expected.");
      // Changes this matrix in place, walking Values column by column.
      for(int j=0; j<nCols; j++)
        for(int i=0; i<nRows; i++)
          this[i, j] *= W[j];
    }

    // this = diag(W) * this: Multiply this matrix by diagonal matrix consisting of elements of W
    public void MultLeftByDiag(Vector W)
    {
      if (!(W.Size == this.nRows))
        throw new ImproperArgumentException("Invalid length of diagonal " + W.Size + ", " + this.nRows + " is expected.");
      // Row i is scaled by W[i] in place; W needs nRows entries.
      for (int j = 0; j < nCols; j++)
        for (int i = 0; i < nRows; i++)
          this[i, j] *= W[i];
    }

    /// <summary>
    /// The operators apply no transposes and delegate to MultBy, Plus, Minus and Ax, so they throw
    /// the same size errors.
    /// </summary>
    public static DenseMatrix operator *(DenseMatrix A, DenseMatrix B) {
      return A.MultBy(false, false, B);
    }

    public static DenseMatrix operator +(DenseMatrix A, DenseMatrix B)
    {
      return A.Plus(false, false, B);
    }

    public static DenseMatrix operator -(DenseMatrix A, DenseMatrix B) {
      return A.Minus(false, false, B);
    }

    public static Vector operator *(DenseMatrix A, Vector B)
    {
      return A.Ax('N', B);
    }

    public static double[] operator *(DenseMatrix A, double[] B)
    {
      return A.Ax('N', B);
    }

    public static DenseMatrix IdentityMatrix(int order) {
      // Builds an order x order zero matrix and sets its diagonal to 1; order must be positive.
      if (order <= 0)
        throw new ImproperArgumentException("Invalid order = " + order + " for a new identity matrix");
      DenseMatrix result = new DenseMatrix(order, order);
      for (int i = 0; i < order; i++)
        result[i, i] = 1;
      return result;
    }

    public class PseudoinversionData {
      double[] A;
      double[] S;
      double[] U;
      double[] V;
      double[] Work;

      public PseudoinversionData()
      {
      }
    }

    /// <summary>
    /// Computes the pseudoinverse V S+ U^T from a full SVD by dgesvd. Singular values at or below a
    /// relative tolerance count as zero, and the result is nCols x nRows.
    /// </summary>
    public DenseMatrix Pseudoinverse()
    {
      MKLNative.Initialize();
      // dgesvd destroys its input matrix, so it works on a copy of Values.
      double[] a = new double[this.Values.Length];
      Values.CopyTo(a, 0);
      // 'A' requests all of U (nRows x nRows) and all of V^T (nCols x nCols).
      char jobz1 = 'A';
      char jobz2 = 'A';
      int num_singular = Math.Min(nRows, nCols);
      double[] s = new double[num_singular];
      double[] u = new double[nRows * nRows];
      double[] vt = new double[nCols*nCols];
      // lwork -1 turns the first call into a workspace query that only writes the size into
      // wtmp[0]; that size is truncated to an integer and one is added.
      int lwork = -1;
      int info = 0;

      double[] wtmp = new double[1];
      MKLNative.dgesvd(ref jobz1, ref jobz2, ref nRows, ref nCols, a, ref nRows, s, u, ref nRows, vt, ref nCols, wtmp, ref lwork, ref info);
      if (info != 0)
        throw new System.Exception("Workspace query to dgesvd returns error " + info + 
            (info < 0 ? " (illegal value in argument number " + (-info).ToString() + ")": ""));
      int work_size = (int)(wtmp[0]) + 1;
      wtmp = new double[work_size];
      MKLNative.dgesvd(ref jobz1, ref jobz2, ref nRows, ref nCols, a, ref nRows, s, u, ref nRows, vt, ref nCols, wtmp, ref work_size, ref info);
      if (info != 0)
        throw new System.Exception("Call to dgesvd returns error " + info +
            (info < 0 ? " (illegal value in argument number " + (-info).ToString() + ")" : ""));
      // Nullify singular numbers smaller than tolerance: (Numerical linear algebra © 1997 • Lloyd N. Trefethen,David Bau, III)
      double tolerance = 1e-16 * Math.Max(nRows, nCols) * Math.Abs(s[0]);
      for (int i = 0; i < num_singular; i++)
        s[i] = (Math.Abs(s[i]) > tolerance) ? 1 / s[i] : 0;
      // vt is column-major with leading dimension nCols, so stepping l by nCols from i walks row i
      // of V^T. Scaling that row by 1 / s_i gives S+ V^T.
      for (int i = 0; i < num_singular; i++)
      {
        int l = i;
        for (int j = 0; j < nCols; j++, l += nCols)
          vt[l] *= s[i];
      }

      char c_trans = 'T';
      double alpha = 1, beta = 0; // A = alpha * (MatrixTop * Matrix) + beta * A
      // With both operands transposed, dgemm forms (S+ V^T)^T * U^T = V S+ U^T. k = num_singular,
      // so only the first num_singular rows of vt and the first num_singular columns of u take
      // part. The product lands in a with leading dimension nCols.
      MKLNative.dgemm(ref c_trans, ref c_trans,
          ref nCols, ref nRows, ref num_singular,
          ref alpha, vt, ref nCols,
          u, ref nRows,
          ref beta, a, ref nCols);
      // Entries smaller than 1e-12 in magnitude are set to zero in the result.
      for (int i = 0; i < a.Length; i++) // Nullify terms less than 1e-12
        if (Math.Abs(a[i]) < 1e-12)
          a[i] = 0;
      // a now holds the nCols x nRows result in column-major order and is wrapped without copying.
      return new DenseMatrix(nCols, nRows, a);
    }

    /// <summary>
    /// Builds the pseudoinverse through bidiagonalization. dgebrd reduces A to bidiagonal form, and
    /// dorgbr builds the orthogonal factors Q and P^T. dbdsqr then turns the bidiagonal into
    /// singular values while updating both factors. The factors are printed to the console before
    /// the reciprocal singular values are applied and multiplied out.
    /// </summary>
    public DenseMatrix Pseudoinverse_(double tolerance)
    {
      // Pseudoinversion using SVD
      MKLNative.Initialize();
      double[] a = new double[this.Values.Length];
      Values.CopyTo(a, 0);
      int num_singular = Math.Min(nRows, nCols);
      double[] d1 = new double[num_singular];
      double[] e = new double[num_singular];
      double[] tauq = new double[num_singular];
      double[] taup = new double[num_singular];

      char c_Side;
      // Both buffers are sized with Math.Max(nRows, nCols), so each can take a full copy of a,
      // which is nRows * nCols long.
      double[] u = new double[nRows * Math.Max(nRows, nCols)];
      double[] vt = new double[nCols * Math.Max(nRows, nCols)]; // dorgbr leaves V^T with the leading dimension m of a

      int ncvt = Math.Min(nRows, nCols);
      int nrcc = ncvt, ncuc = ncvt;
      char uplo = nRows < nCols ? 'L' : 'U'; // Lower bidiagonal when there are fewer rows than columns, otherwise upper
      int vtcols = nCols, vtrows = nRows;
      int udim = nRows, ucdim = nRows;
      int ncc = 0;
      int ldc = 1;
      char c_conjtranspose = 'T'; // Conjugate transpose = transpose, because we work with real numbers

      // All three routines are first called with lwork -1 as workspace queries; the buffer takes
      // the largest size any of them reports.
      int lwork = -1, info = 0;
      double[] wtmp = new double[1];
      int work_size = -1;
      MKLNative.dgebrd(ref nRows, ref nCols, a, ref nRows, d1, e, tauq, taup, wtmp, ref lwork, ref info);
      if(info != 0)
        throw new System.Exception("Workspace query to dgebrd returns error " + info + 
            (info < 0 ? " (illegal value in argument number " + (-info).ToString() + ")" : ""));
      work_size = Math.Max(work_size, (int)(wtmp[0]) + 1);
      c_Side = 'Q';
      MKLNative.dorgbr(ref c_Side, ref nRows, ref nrcc, ref nCols, u, ref nRows, tauq, wtmp, ref lwork, ref info);
      if (info != 0)
        throw new System.Exception("First workspace query to dorgbr returns error " + info + 
            (info < 0 ? " (illegal value in argument number " + (-info).ToString() + ")" : ""));
      work_size = Math.Max(work_size, (int)(wtmp[0]) + 1);
      c_Side = 'P';
      MKLNative.dorgbr(ref c_Side, ref ncuc, ref nCols, ref nRows, vt, ref nRows, taup, wtmp, ref lwork, ref info);
      if (info != 0)
        throw new System.Exception("Second workspace query to dorgbr returns error " + info + 
            (info < 0 ? " (illegal value in argument number " + (-info).ToString() + ")" : ""));
      work_size = Math.Max(work_size, (int)(wtmp[0]) + 1);
      // The buffer is kept at 4 * num_singular + 1 entries or more because it is passed on to
      // dbdsqr, which takes no size argument.
      work_size = Math.Max(work_size, 4 * num_singular + 1);
      wtmp = new double[work_size];
      MKLNative.dgebrd(ref nRows, ref nCols, a, ref nRows, d1, e, tauq, taup, wtmp, ref work_size, ref info);
      if (info != 0)
        throw new System.Exception("Call to dgebrd returns error " + info +
            (info < 0 ? " (illegal value in argument number " + (-info).ToString() + ")" : ""));

      // dorgbr builds Q and P^T from the reflectors dgebrd left in a, so each factor starts from
      // its own copy of the reduced matrix.
      a.CopyTo(u, 0);
      a.CopyTo(vt, 0);
      c_Side = 'Q';
      MKLNative.dorgbr(ref c_Side, ref nRows, ref nrcc, ref nCols, u, ref nRows, tauq, wtmp, ref work_size, ref info);
      if (info != 0)
        throw new System.Exception("First call to dorgbr returns error " + info + 
            (info < 0 ? " (illegal value in argument number " + (-info).ToString() + ")" : ""));
      c_Side = 'P';
      MKLNative.dorgbr(ref c_Side, ref ncuc, ref nCols, ref nRows, vt, ref nRows, taup, wtmp, ref work_size, ref info);
      if (info != 0)
        throw new System.Exception("Second call to dorgbr returns error " + info + 
            (info < 0 ? " (illegal value in argument number " + (-info).ToString() + ")" : ""));
      // dbdsqr overwrites d1 with the singular values and applies the same rotations to vt
      // (leading dimension vtrows) and u. ncc is 0, so no further matrix is updated.
      MKLNative.dbdsqr(ref uplo, ref ncvt, ref vtcols, ref udim, ref ncc,
          d1, e, vt, ref vtrows, u, ref ucdim, null, ref ldc, wtmp, ref info);
      if (info != 0)
        throw new System.Exception("Call to dbdsqr returns error " + info + 
            (info < 0 ? " (illegal value in argument number " + (-info).ToString() + ")" : ""));
      // Console views: the first nrcc columns of u, the singular values as a one-row matrix, and
      // the first ncuc rows of vt read with leading dimension nRows. Flat index k maps to row k %
      // ncuc and column k / ncuc; with ncuc 2 and nRows 3, k = 3 reads vt[1 * 3 + 1] = vt[4].
      DenseMatrix tmpMatrixTop = new DenseMatrix(nRows, nrcc, u[..(nRows * nrcc)]);
      DenseMatrix tmpMatrixDThin = new DenseMatrix(1, num_singular, d1);
      DenseMatrix tmpMatrixBottom = new DenseMatrix(ncuc, nCols, Enumerable.Range(0, ncuc * nCols).Select(k => vt[k / ncuc * nRows + k % ncuc]).ToArray());
      Console.WriteLine(" Matrix Q: \n" + tmpMatrixTop.ToString());
      Console.WriteLine(" Diagonal matrix D: \n" + tmpMatrixDThin.ToString());
      Console.WriteLine(" Matrix P: \n" + tmpMatrixBottom.ToString() + "\n\n");
      // Nullify singular numbers smaller than tolerance: (Numerical linear algebra © 1997 • Lloyd N. Trefethen,David Bau, III)
      for (int i = 0; i < num_singular; i++)
        d1[i] = ((d1[i] >= tolerance) && (d1[i] != 0)) ? 1 / d1[i] : 0;
      // d1 now holds reciprocals, or 0 for values below the caller's absolute tolerance or equal
      // to zero. Row j of P^T, stored with leading dimension nRows, is scaled by d1[j]; stepping l
      // by nRows walks along that row.
      for(int j=0; j<num_singular; j++)
      {
        int l = j;
        for(int i=0; i<nCols; i++, l += nRows)
          vt[l] *= d1[j];
      }

      double alpha = 1, beta = 0; // A = alpha * (MatrixTop * Matrix) + beta * A
      // As in Pseudoinverse, transposing both factors gives V D+ Q^T: an nCols x nRows result
      // written into a with leading dimension nCols and wrapped without copying.
      MKLNative.dgemm(ref c_conjtranspose, ref c_conjtranspose,
          ref nCols, ref nRows, ref num_singular,
          ref alpha, vt, ref nRows,
          u, ref nRows,
          ref beta, a, ref nCols);
      return new DenseMatrix(nCols, nRows, a);
    }

  }
}
