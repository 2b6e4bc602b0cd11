/*
 * Holds a sparse linear system A·x = y with per-variable tolerances, a starting point x0 and
 * optional bounds, and corrects x0 so that it satisfies the system, using the Intel MKL direct
 * sparse solver (DSS). ReadFromFile builds an instance from a text file of keyword lines and fills
 * defaults for any that are missing. Scale and Unscale wrap work in tolerance-scaled variables;
 * Scale saves the original values so that Unscale can restore them. The solve sequence is
 * AATCreate, which builds and factors AAT once, then AATSolve as often as needed, each call
 * writing the corrected point into sol, then AATDelete, which frees the native handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace Solver
{
    public class Problem
    {
        /// <summary>
        /// Compressed-row matrix whose column numbers and row pointers are one-based, as the "- 1"
        /// offsets in Scale and AATSolve show, while Values itself is indexed from zero.
        /// </summary>
        public SparseMatrix A;
        public double[] x0;
        /// <summary>
        /// Per-variable scale factor: Scale multiplies column k of A by tol[k] and divides x0[k] by
        /// it, and a zero entry leaves that variable unscaled there.
        /// </summary>
        public double[] tol;
        public double[] y; // rhs
        /// <summary>
        /// Corrected point from AATSolve. AATAllocate allocates it, so isSolved is already true
        /// after AATCreate, before any solve has filled it.
        /// </summary>
        public double[] sol;
        public int[] tol_int;
        public int[] y_int;
        public int[] InitialIndexesOfColumns;
        public int[] InitialIndexesOfRows;
        public bool[] MayFixZero;
        public bool[] IsMeasured;
        private int[] VariableId;
        private string[] VariableName;
        private int[] EquationId;
        private string[] EquationName;

        private int[] sources;
        private int[] destinations;

        public SparseMatrix AAT;
        private double[] AAT_values;
        private int[] AAT_columns;
        private int[] AAT_row_pointers;
        /// <summary>
        /// Native DSS handle, where zero means none exists; AATSolve refuses to run on zero and
        /// AATDelete resets it to zero.
        /// </summary>
        private Int64 dss_handle;
        /// <summary>
        /// Kept from AATCreate so that AATSolve applies the same tol² weighting that was used to
        /// build AAT.
        /// </summary>
        private bool weighted_proj;
        /// <summary>
        /// Work vectors of length nRows: y1 receives the residual y - A·x0 and s receives the
        /// solution of AAT·s = y1.
        /// </summary>
        private double[] s, y1;
        public bool b_print_err;
        private double[] err;
        /// <summary>
        /// Snapshots taken by Scale so that Unscale restores A and x0 by copying back instead of
        /// dividing back, which avoids rounding drift.
        /// </summary>
        private double[] Init_A_values;
        private double[] Init_x0;
        public double[] sol_in_bounds;
        public double[] lower_bounds;
        public double[] upper_bounds;
        private double[] Init_lower_bounds;
        private double[] Init_upper_bounds;
        public double[] y_in_bounds;

        public bool isSolvedInBounds { get { return sol_in_bounds != null; } }
        public int nEquations { get { return A.nRows; } }
	    public int nVars { get { return A.nCols; } }
        public bool isSolved { get { return sol != null; } }
        /// <summary>
        /// Overload that supplies no variable or equation ids.
        /// </summary>
        public Problem(SparseMatrix Matrix, double[] x_init, double[] tolerances, double[] rhs) : this(Matrix, x_init, tolerances, rhs, null, null) { }

        public string Log="";

        /// <summary>
        /// Stores the caller's arrays by reference, so Scale later changes the caller's A values
        /// and x0 in place. It rejects null A, x0 or tol, replaces a null rhs with zeros, and
        /// requires x0 and tol to have nCols entries, y to have nRows entries and var_ids, when
        /// given, to have nCols entries.
        /// </summary>
        public Problem(SparseMatrix Matrix, double[] x_init, double[] tolerances, double[] rhs, int[] var_ids, int[] row_ids)
        {
            A = Matrix;
            x0 = x_init;
            tol = tolerances;
            y = rhs;
            InitialIndexesOfColumns = var_ids;
            InitialIndexesOfRows = row_ids;
            sol = null;

            if (A == null)
                throw new ImproperArgumentException("Нулевая ссылка на матрицу задачи");
            if (x0 == null)
                throw new ImproperArgumentException("Нулевая ссылка на вектор начального приближения");
            if (tol == null)
                throw new ImproperArgumentException("Нулевая ссылка на вектор толерансов");
            // A missing right-hand side makes the system homogeneous, A·x = 0.
            if (y == null)
            {
                y = new double[A.nRows];
                Array.Clear(y, 0, y.Length);
            }

            if (x0.Length != A.nCols)
                throw new ImproperArgumentException("Длина вектора x_init " + x0.Length + " не равна числу столбцов матрицы " + A.nCols);
            if (tol.Length != A.nCols)
                throw new ImproperArgumentException("Длина вектора tol " + tol.Length + " не равна числу столбцов матрицы " + A.nCols);
            if (y.Length != A.nRows)
                throw new ImproperArgumentException("Длина вектора y " + y.Length + " не равна числу строк матрицы " + A.nRows);
            if (InitialIndexesOfColumns!=null && InitialIndexesOfColumns.Length != A.nCols)
                throw new ImproperArgumentException("Длина вектора InitialIndexesOfColumns " + InitialIndexesOfColumns.Length + " не равна числу столбцов матрицы " + A.nCols);

            tol_int = null;
            y_int = null;
        }

        /// <summary>
        /// Reads the whole file twice over: SparseMatrix parses the matrix from it, and this method
        /// scans every line for keyword lines (rhs, init, min, max, tol, may_fix_zero, is_measured,
        /// var_id, equation_id/eq_id, var_name, equation_name/eq_name) that each carry one value
        /// per row or column. Lines that match no keyword are ignored, each keyword may appear only
        /// once, and any vector left unset gets a default.
        /// </summary>
        public static Problem ReadFromFile(string file_name)
        {
            string[] strs = System.IO.File.ReadAllLines(file_name);
            SparseMatrix Matrix;
            try
            {
                // Any failure while parsing the matrix is rethrown as ImproperArgumentException
                // that carries only the inner message.
                Matrix = new SparseMatrix(file_name);
            }
            catch (Exception e)
            {
                throw new ImproperArgumentException("Ошибка при попытке чтения матрицы из файла: " + e.Message);
            }

            int rows_count = Matrix.nRows;
            int columns_count = Matrix.nCols;

            double[] rhs =null;
            double[] init = null;
            double[] min = null;
            double[] max = null;
            double[] tol = null;
            bool[] may_fix_zero=null;
            bool[] is_measured = null;
            int[] var_ids = null;
            string[] var_names = null;
            int[] row_ids = null;
            string[] row_names = null;

            // decs is the current culture's decimal separator and decp is the other of '.' and
            // ','. Every numeric token has decp replaced by decs, so "1.5" and "1,5" both parse;
            // in a culture that uses ',', "1.5" becomes "1,5".
            char decs = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
            char decp = (decs == '.' ? ',' : '.');

            
            for (int sc=0;sc<strs.Length;sc++)
            {
                string ss=strs[sc];
                // A line that holds a single word is joined with the next line, and that next line
                // is blanked, so a keyword may sit alone above its values: "rhs" followed by "1 2
                // 3" becomes "rhs 1 2 3". The blanked line then matches no keyword.
                if (Regex.IsMatch(ss, "^[\\s]*[\\w]+[\\s]*$") && sc < strs.Length - 1)
                {
                    ss += " " + strs[sc + 1];
                    strs[sc + 1] = "";
                }

                // Keywords are recognised by an ordinal prefix match that starts at the first
                // character, so leading spaces prevent a match, and any longer word that begins
                // with the keyword also matches.
                if (string.Compare(ss, 0, "rhs", 0, 3) == 0)
                {
                    // Tokens are runs of digits, signs, separators, ASCII letters, underscores and
                    // apostrophes, so the keyword itself is token 0 and the values follow it. With
                    // 3 rows the line must yield exactly 4 tokens.
                    MatchCollection ms = Regex.Matches(ss, "[\\d\\,\\.\\-\\+a-zA-Z_']+", RegexOptions.ExplicitCapture);
                    if (ms.Count != 1 + rows_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'rhs', " + (rows_count + 1) + " expected, in file " + file_name);
                    if (rhs != null) throw new Exception("Multiple occurence of line beginning with 'rhs' in file " + file_name);
                    rhs = new double[rows_count];
                    // Tokens 1..rows_count are parsed in order, and any token that is not a number
                    // raises ImproperArgumentException that names the word.
                    for (int i = 0; i < rows_count; i++)
                        if (!Double.TryParse(ms[1 + i].ToString().Replace(decp,decs), out rhs[i]))
                            throw new ImproperArgumentException("Ошибка при попытке чтения элемента правой части из слова " + ms[1 + i]);
                }
                else
                    if (string.Compare(ss, 0, "init", 0, 4) == 0)
                    {
                        MatchCollection ms = Regex.Matches(ss, "[\\d\\,\\.\\-\\+a-zA-Z_']+", RegexOptions.ExplicitCapture);
                        if (ms.Count != 1 + columns_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'init', " + (columns_count + 1) + " expected, in file " + file_name);
                        if (init != null) throw new Exception("Multiple occurence of line beginning with 'init' in file " + file_name);
                        init = new double[columns_count];
                        for (int i = 0; i < columns_count; i++)
                            if (!Double.TryParse(ms[1 + i].ToString().Replace(decp, decs), out init[i]))
                                throw new ImproperArgumentException("Ошибка при попытке чтения элемента вектора начальных значений из слова " + ms[1 + i]);
                    }
                    else
                        if (string.Compare(ss, 0, "min", 0, 3) == 0)
                        {
                            MatchCollection ms = Regex.Matches(ss, "[\\d\\,\\.\\-\\+a-zA-Z_']+", RegexOptions.ExplicitCapture);
                            if (ms.Count != 1 + columns_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'min', " + (columns_count + 1) + " expected, in file " + file_name);
                            if (min != null) throw new Exception("Multiple occurence of line beginning with 'min' in file " + file_name);
                            min = new double[columns_count];
                            for (int i = 0; i < columns_count; i++)
                                if (!Double.TryParse(ms[1 + i].ToString().Replace(decp, decs), out min[i]))
                                    throw new ImproperArgumentException("Ошибка при попытке чтения элемента вектора min из слова " + ms[1 + i]);
                        }
                        else
                            if (string.Compare(ss, 0, "max", 0, 3) == 0)
                            {
                                MatchCollection ms = Regex.Matches(ss, "[\\d\\,\\.\\-\\+a-zA-Z_']+", RegexOptions.ExplicitCapture);
                                if (ms.Count != 1 + columns_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'max', " + (columns_count + 1) + " expected, in file " + file_name);
                                if (max != null) throw new Exception("Multiple occurence of line beginning with 'max' in file " + file_name);
                                max = new double[columns_count];
                                // Double.Parse is used here and for tol, so a bad token raises
                                // FormatException directly instead of the wrapped error that the
                                // rhs, init and min branches produce.
                                for (int i = 0; i < columns_count; i++)
                                    max[i] = Double.Parse(ms[1 + i].ToString().Replace(decp, decs));
                            }
                            else
                                if (string.Compare(ss, 0, "tol", 0, 3) == 0)
                                {
                                    MatchCollection ms = Regex.Matches(ss, "[\\d\\,\\.\\-\\+a-zA-Z_']+", RegexOptions.ExplicitCapture);
                                    if (ms.Count != 1 + columns_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'tol', " + (columns_count + 1) + " expected, in file " + file_name);
                                    if (tol != null) throw new Exception("Multiple occurence of line beginning with 'tol' in file " + file_name);
                                    tol = new double[columns_count];
                                    for (int i = 0; i < columns_count; i++)
                                        tol[i] = Double.Parse(ms[1 + i].ToString().Replace(decp, decs));
                                }
                                else
                                    if (string.Compare(ss, 0, "may_fix_zero", 0, 12) == 0)
                                    {
                                        MatchCollection ms = Regex.Matches(ss, "[\\d\\,\\.\\-\\+a-zA-Z_']+", RegexOptions.ExplicitCapture);
                                        if (ms.Count != 1 + columns_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'may_fix_zero', " + (columns_count + 1) + " expected, in file " + file_name);
                                        if (may_fix_zero != null) throw new Exception("Multiple occurence of line beginning with 'may_fix_zero' in file " + file_name);
                                        may_fix_zero = new bool[columns_count];
                                        // Each token must be an integer, and any nonzero value
                                        // means true: "0 1 2" gives false, true, true.
                                        for (int i = 0; i < columns_count; i++)
                                            may_fix_zero[i] = (int.Parse(ms[1 + i].ToString())!=0);
                                    }
                                    else
                                        if (string.Compare(ss, 0, "is_measured", 0, 11) == 0)
                                        {
                                            MatchCollection ms = Regex.Matches(ss, "[\\d\\,\\.\\-\\+a-zA-Z_']+", RegexOptions.ExplicitCapture);
                                            if (ms.Count != 1 + columns_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'is_measured', " + (columns_count + 1) + " expected, in file " + file_name);
                                            if (is_measured != null) throw new Exception("Multiple occurence of line beginning with 'is_measured' in file " + file_name);
                                            is_measured = new bool[columns_count];
                                            for (int i = 0; i < columns_count; i++)
                                                is_measured[i] = (int.Parse(ms[1 + i].ToString()) != 0);
                                        }
                                        else
                                            if (string.Compare(ss, 0, "var_id", 0, 6) == 0)
                                            {
                                                MatchCollection ms = Regex.Matches(ss, "[\\d\\,\\.\\-\\+a-zA-Z_']+", RegexOptions.ExplicitCapture);
                                                if (ms.Count != 1 + columns_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'var_id', " + (columns_count + 1) + " expected, in file " + file_name);
                                                if (var_ids != null) throw new Exception("Multiple occurence of line beginning with 'var_id' in file " + file_name);
                                                var_ids = new int[columns_count];
                                                for (int i = 0; i < columns_count; i++)
                                                    var_ids[i] = int.Parse(ms[1 + i].ToString());
                                            }
                                            else
                                                if (string.Compare(ss, 0, "equation_id", 0, 11) == 0 || string.Compare(ss, 0, "eq_id", 0, 5) == 0)
                            {
                                // Both spellings of the keyword fill the same row_ids array, so
                                // giving both is reported as a duplicate.
                                MatchCollection ms = Regex.Matches(ss, "[\\d\\,\\.\\-\\+a-zA-Z_']+", RegexOptions.ExplicitCapture);
                                if (ms.Count != 1 + rows_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'eq_id', " + (rows_count + 1) + " expected, in file " + file_name);
                                if (row_ids != null) throw new Exception("Multiple occurence of line beginning with 'eq_id' in file " + file_name);
                                row_ids = new int[rows_count];
                                for (int i = 0; i < rows_count; i++)
                                    row_ids[i] = int.Parse(ms[1 + i].ToString());
                            }
                                            else
                                                if (string.Compare(ss, 0, "var_name", 0, 8) == 0)
                                                {
                                                    // Names are split on whitespace only, so they may
                                                    // contain any other characters, but a name cannot
                                                    // contain a space.
                                                    MatchCollection ms = Regex.Matches(ss, "[\\S]+", RegexOptions.ExplicitCapture);
                                                    if (ms.Count != 1 + columns_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'var_name', " + (columns_count + 1) + " expected, in file " + file_name);
                                                    if (var_names != null) throw new Exception("Multiple occurence of line beginning with 'var_name' in file " + file_name);
                                                    var_names = new string[columns_count];
                                                    for (int i = 0; i < columns_count; i++)
                                                        var_names[i] = ms[1 + i].ToString();
                                                }
                                                else
                                                    if ((string.Compare(ss, 0, "equation_name", 0, 12) == 0) || (string.Compare(ss, 0, "eq_name", 0, 7) == 0))
                            {
                                MatchCollection ms = Regex.Matches(ss, "[\\S]+", RegexOptions.ExplicitCapture);
                                if (ms.Count != 1 + rows_count) throw new Exception("Incorrect number of terms " + ms.Count + " in line 'eq_name', " + (rows_count + 1) + " expected, in file " + file_name);
                                if (row_names != null) throw new Exception("Multiple occurence of line beginning with 'eq_name' in file " + file_name);
                                row_names = new string[rows_count];
                                for (int i = 0; i < rows_count; i++)
                                    row_names[i] = ms[1 + i].ToString();
                            }
            }


            // Defaults: a zero right-hand side, a zero starting point and unit tolerances. These
            // are set before the bounds because the bounds are derived from them.
            if (rhs == null)
            {
                rhs = new double[rows_count];
                for (int i = 0; i < rows_count; i++)
                    rhs[i] = 0;
            }
            if (init == null)
            {
                init = new double[columns_count];
                for (int i = 0; i < columns_count; i++)
                    init[i] = 0;
            }
            if(tol==null)
            {
                tol =new double[columns_count];
                for (int i = 0; i < columns_count; i++)
                    tol[i] = 1;
            }

            // Missing bounds become init ± tol per variable; with init 5 and tol 2 the range is
            // [3, 7].
            if (min == null)
            {
                min = new double[columns_count];
                for (int i = 0; i < columns_count; i++)
                    min[i] = init[i] - tol[i];
            }

            if (max == null)
            {
                max = new double[columns_count];
                for (int i = 0; i < columns_count; i++)
                    max[i] = init[i] + tol[i];
            }

            // The constructor repeats the length checks. Names and flags are attached afterwards
            // and stay null when the file omits them.
            Problem ret = new Problem(Matrix, init, tol, rhs, var_ids, row_ids);
            ret.lower_bounds = min;
            ret.upper_bounds = max;
            ret.VariableName = var_names;
            ret.EquationName = row_names;
            ret.MayFixZero = may_fix_zero;
            ret.IsMeasured = is_measured;
            return ret;
        }

        /// <summary>
        /// Works in tolerance units: column k of A is multiplied by tol[k] while x0[k] and its
        /// bounds are divided by it, so A·x0 is unchanged. With a = 3, tol = 2 and x0 = 10, the
        /// scaled values are 6 and 5, and 6·5 = 3·10. Unscale must follow this call, because it
        /// reads the snapshots taken here.
        /// </summary>
        public void Scale()
        {
            Init_A_values = new double[A.nNonzero];
            A.Values.CopyTo(Init_A_values, 0);
            Init_x0 = new double[nVars];
            x0.CopyTo(Init_x0, 0);
            // The column number in Columns is one-based, hence the "- 1" when indexing tol.
            for (int k = 0; k < A.nNonzero; k++)
                if (tol[A.Columns[k] - 1] != 0)
                    A.Values[k] *= tol[A.Columns[k] - 1];
            bool scale_variables = true;
            if (scale_variables)
                for (int k = 0; k < nVars; k++)
                    if (tol[k] != 0)
                        x0[k] /= tol[k];

            // Bounds are scaled only when both exist, and only then are their snapshots taken,
            // which is the same condition Unscale checks.
            if (lower_bounds != null && upper_bounds != null)
            {
                Init_lower_bounds = new double[nVars];
                Init_upper_bounds = new double[nVars];
                lower_bounds.CopyTo(Init_lower_bounds, 0);
                upper_bounds.CopyTo(Init_upper_bounds, 0);
                if (scale_variables)
                    for (int k = 0; k < nVars; k++)
                        if (tol[k] != 0)
                        {
                            lower_bounds[k] /= tol[k];
                            upper_bounds[k] /= tol[k];
                        }
            }

        }

        /// <summary>
        /// Restores A, x0 and the bounds from the snapshots, then converts any solutions back to
        /// original units by multiplying by tol. A scaled solution of 5 with tol 2 becomes 10.
        /// Calling it without a prior Scale fails on the null snapshot arrays.
        /// </summary>
        public void Unscale()
        {
            Init_A_values.CopyTo(A.Values, 0);
            Init_x0.CopyTo(x0, 0);
            if (lower_bounds != null && upper_bounds != null)
            {
                Init_lower_bounds.CopyTo(lower_bounds, 0);
                Init_upper_bounds.CopyTo(upper_bounds, 0);
            }

            if(sol!=null)
                for (int k = 0; k < nVars; k++)
                    if (tol[k] != 0)
                        sol[k] *= tol[k];

            if (sol_in_bounds != null)
                for (int k = 0; k < nVars; k++)
                    if (tol[k] != 0)
                        sol_in_bounds[k] *= tol[k];
            
        }

        /// <summary>
        /// Builds AAT and allocates the work vectors, then factors AAT through DSS; this must
        /// happen before AATSolve.
        /// </summary>
        public void AATCreate(bool weighted_projection)
        {
            AATAllocate(weighted_projection);
            AATFactorize();
        }

        private void AATAllocate(bool weighted_projection)
        {
            weighted_proj = weighted_projection;
            // For the weighted variant, each column is multiplied by tol only while SelfMultTrans
            // runs, and the saved copy then puts A back. AAT is therefore built from tol-scaled
            // columns, and a zero tolerance removes that column's contribution.
            if (weighted_proj)
            {
                double[] Aval = new double[A.nNonzero];
                A.Values.CopyTo(Aval, 0);
                for (int k = 0; k < A.nNonzero; k++)
                    A.Values[k] *= tol[A.Columns[k] - 1];
                AAT = A.SelfMultTrans();
                Aval.CopyTo(A.Values, 0);
            }
            else
                AAT = A.SelfMultTrans();

            // sol, y1, s and err are allocated once here and reused by every AATSolve call.
            sol = new double[A.nCols];

            y1 = new double[A.nRows];
            s = new double[A.nRows];
            err = new double[A.nRows];

            // The row-pointer copy has nCols + 1 entries, which equals nRows + 1 for this square
            // matrix.
            AAT_row_pointers = new int[AAT.nCols + 1];
            AAT_columns = new int[AAT.nNonzero];
            AAT_values = new double[AAT.nNonzero];

            AAT.RowPointers.CopyTo(AAT_row_pointers, 0);
            AAT.Columns.CopyTo(AAT_columns, 0);
            AAT.Values.CopyTo(AAT_values, 0);
        }

        /// <summary>
        /// This attribute lets access violations raised inside native MKL code on .NET Framework
        /// reach the catch blocks below instead of ending the process.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void AATFactorize()
        {
            Int64 opt = 0;
            try
            {
                MKLNative.Initialize();
                dss_handle = 0;
                // dss_create starts with option 0, the default; any nonzero status is turned into
                // DSSError.
                Int64 error = MKLNative.dss_create(ref dss_handle, ref opt);

                if (error != 0)
                    throw new DSSError("dss_create returned " + error);

                // With MKL_DSS_SYMMETRIC, DSS reads the CSR arrays as a symmetric matrix of order
                // nRows and expects only the upper triangle. The arrays are passed with the
                // one-based indexing that DSS uses by default.
                opt = MKLNative.MKL_DSS_SYMMETRIC;

                error = MKLNative.dss_define_structure(
                    ref dss_handle,
                    ref opt,
                    AAT.RowPointers,
                    ref AAT.nRows,
                    ref AAT.nRows,
                    AAT.Columns,
                    ref AAT.nNonzero);

                if (error != 0)
                    throw new DSSError("dss_define_structure returned " + error);

                // Automatic fill-reducing reordering is run before factoring, and no user
                // permutation is given.
                opt = MKLNative.MKL_DSS_AUTO_ORDER;

                error = MKLNative.dss_reorder(ref dss_handle, ref opt, null);

                if (error != 0)
                    throw new DSSError("dss_reorder returned " + error);

                // The factorization is requested as symmetric indefinite, so it does not require
                // positive definiteness.
                opt = MKLNative.MKL_DSS_INDEFINITE;
                error = MKLNative.dss_factor_real(ref dss_handle, ref opt, AAT.Values);
                if (error != 0)
                    throw new DSSError("dss_factor_real returned " + error);
            }
            catch (System.Exception e)
            {
                // The DSSError instances thrown above are caught here too and rewrapped, with
                // their message and stack trace copied into the new text.
                throw new DSSError("Error when calling MKL:   " + "\n" + e.Message + "  " + "\n" + e.StackTrace);
            }
            catch
            {
                // This catches non-CLS exceptions that carry no Exception object.
                throw new DSSError("Error when calling MKL");
            }
        }


        /// <summary>
        /// Computes x1 = x0 + W·Aᵀ·s, where AAT·s = y - A·x0 and W is tol² when weighted or the
        /// identity otherwise. When AAT equals A·W·Aᵀ, A·x1 = A·x0 + (y - A·x0) = y, the correction
        /// of x0 that satisfies the system. The result overwrites sol, so each call replaces the
        /// previous one.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void AATSolve()
        {
            if (dss_handle == 0 || AAT == null)
                throw new Exception("Matrix AAT is not created before call to AATSolve");

            // y1 = y - A·x0, row by row. Row pointers are one-based, so a row with pointers 1 and
            // 3 covers Values[0] and Values[1].
            y.CopyTo(y1, 0);
            for (int i = 0; i < A.nRows; i++)
                for (int j = A.RowPointers[i]; j < A.RowPointers[i + 1]; j++)
                {
                    int ind = A.Columns[j - 1] - 1;
                    y1[i] -= A.Values[j - 1] * x0[ind];
                }

            try
            {
                Int64 solve_option = 0;
                int nrhs = 1;
                // A single right-hand side with option 0 reuses the factorization from AATCreate,
                // so repeated solves do not refactor.
                Int64 dss_error = MKLNative.dss_solve_real(ref dss_handle, ref solve_option, y1, ref nrhs, s);
                if (dss_error != 0)
                    throw new DSSError("dss_solve_real returned " + dss_error);
            }
            catch (System.Exception e)
            {
                throw new DSSError("Error when calling MKLNative.dss_solve_real:   " + "\n" + e.Message + "  " + "\n" + e.StackTrace);
            }
            catch
            {
                throw new DSSError("Error when calling MKLNative.dss_solve_real");
            }

            // Optional diagnostic: Axpy combines AAT, s and y1 into err, and the Euclidean norm of
            // err is printed in E1 format.
            if (b_print_err)
            {
                AAT.Axpy('N', 1, s, -1, y1, err);
                double err_norm = 0;
                for (int i = 0; i < AAT.nCols; i++) err_norm += err[i] * err[i];
                err_norm = Math.Sqrt(err_norm);
                Console.WriteLine("   AAT: error norm ````` " + string.Format("{0:E1}", err_norm) + " '''''");
            }

            // x1 is the same array as sol, so clearing and filling x1 fills sol.
            double[] x1 = sol;
            Array.Clear(x1, 0, x1.Length);


            char trans = 'T';
            double one_ = 1;
            double zero_ = 0;

            // Descriptor 'G' with 'F' in the fourth position tells mkl_dcsrmv that the matrix is
            // general and uses one-based indexing, matching A.
            char[] matdescra = { 'G', '-', '-', 'F', '-', '-' };
            // Computes x1 = 1·Aᵀ·s + 0·x1 with trans 'T'. Passing RowPointers[0] and
            // RowPointers[1] by reference gives MKL row-begin and row-end arrays that are the same
            // pointer array offset by one element.
            MKLNative.mkl_dcsrmv(
                ref trans, ref A.nRows, ref A.nCols, ref one_, matdescra, A.Values, A.Columns,
                ref A.RowPointers[0], ref A.RowPointers[1], s, ref zero_, x1);

            if (weighted_proj)
            {
                // Each variable's correction is weighted by tol²: with Aᵀ·s = 50 and tol 0.1 the
                // shift from x0 is 0.5.
                for (int i = 0; i < A.nCols; i++)
                    x1[i] = x1[i] * tol[i] * tol[i] + x0[i];
            }
            else
            {
                for (int i = 0; i < A.nCols; i++)
                    x1[i] = x1[i] + x0[i];
            }

            if (b_print_err)
            {
                // Optional diagnostic: err built from A, x1 and y measures how far the corrected
                // point misses A·x = y, and its norm is printed.
                A.Axpy('N', 1, x1, -1, y, err);
                double err_norm = 0;
                for (int i = 0; i < A.nRows; i++) err_norm += err[i] * err[i];
                err_norm = Math.Sqrt(err_norm);
                Console.WriteLine("   Restored matrix after DSS: error norm `` " + string.Format("{0:E1}", err_norm) + " ''");
            }
        }

        /// <summary>
        /// Releases the DSS factorization and resets the handle to zero, so calling it again does
        /// nothing and a later AATSolve throws until AATCreate is called again.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void AATDelete()
        {
            if (dss_handle != 0)
            {
                Int64 status;
                Int64 opt = 0;
                status = MKLNative.dss_delete(ref dss_handle, ref opt);
                if (status != 0)
                    throw new DSSError("dss_delete returned " + status);
                dss_handle = 0;
            }
        }




    }
}
