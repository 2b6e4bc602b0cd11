/*
 * Stores a real matrix in 1-based compressed row form and builds it from arrays, from an edge
 * list, from a dense matrix or from a text file. Every layout is validated by CheckStructure.
 * Matrices whose columns hold either one term or two terms that cancel are treated as node-by-edge
 * incidence matrices: CreateGraph recovers each edge's source and destination, and the component
 * search, dependency removal, flow-share rows and graph contraction all build on that. The solvers
 * form A*A' with SelfMultTrans, factor it with the MKL DSS routines (create, define structure,
 * reorder, factor, solve, delete) and map the result back through mkl_dcsrmv to get
 * tolerance-weighted corrections of a measured vector. Reconciliate and
 * MinimumNormSolutionDecomposed shrink or split the problem before calling those solvers.
 * MinimumNormSolution temporarily rescales the shared Values array and restores it before it
 * returns.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Text;

using System.Text.RegularExpressions;

using System.IO;

using System.ComponentModel;

using System.Globalization;



namespace Solver {

    /// <summary>

    ///     Sparse matrix storage using modified Compressed Row Format (CRF)

    ///     See http://en.wikipedia.org/wiki/Sparse_matrix

    /// 

    ///     For example, dense matrix 

    ///     |1 2 3 0| 

    ///     |0 4 0 0|

    ///     |0 0 5 2|

    ///     |0 0 0 6|

    /// 

    ///     should be represented as

    ///     Columns     = {1, 2, 3, 2, 3, 4, 4};

    ///     Values      = {1, 2, 3, 4, 5, 2, 6};

    ///     RowPointers = {1, 4, 5, 7, 8};

    /// 

    /// </summary>

    public partial class SparseMatrix {

        // Method enumeration

        public enum Method { SparseLU, DenseRQ };



        // 1-based column indices for each term [nonzeroIndex]
        public int[] Columns;

        /// <summary>
        /// Nonzero values, in the same order as Columns. Entry k belongs to the row whose
        /// RowPointers range covers position k + 1. CheckStructure requires the length to equal
        /// nNonzero.
        /// </summary>
        public double[] Values;
        /// <summary>
        /// 1-based start of each row in Columns and Values, followed by one trailing entry equal to
        /// nNonzero + 1. Row i (0-based) therefore occupies 1-based positions RowPointers[i] to
        /// RowPointers[i+1] - 1, and an empty row has two equal consecutive pointers. The array is
        /// passed to mkl_dcsrmv twice, once from index 0 and once from index 1, as the row-begin
        /// and row-end pointers.
        /// </summary>
        public int[] RowPointers;

        /// <summary>
        /// Must stay a field and not become a property: the MKL and EnhancedPrecision calls pass
        /// nRows, nCols and nNonzero with ref, which C# allows only for fields and variables.
        /// </summary>
        public int nCols;    // number of columns

        public int nRows;    // number of rows

        /// <summary>
        /// After CheckStructure this equals Columns.Length, Values.Length and RowPointers[nRows] -
        /// 1. Zero is allowed and gives a matrix whose rows are all empty.
        /// </summary>
        public int nNonzero;  // number of nonzero elements



        // Helper variables

        public bool bSymm = false;



        /// <summary>
        /// Backing store for ColIds. It is null until set; otherwise it holds one identifier per
        /// column, which ExtractComponents hands on to the columns of each part.
        /// </summary>
        private int[] m_ColIds;

        /// <summary>
        /// Backing store for RowIds. It is null until set; otherwise it holds one identifier per
        /// row, carried into the parts by ExtractComponents together with ColIds.
        /// </summary>
        private int[] m_RowIds;


        #region CONSTRUCTORS
        /// <summary>
        /// Allocates zeroed storage for an m-by-n matrix with n_nonzero terms. CheckStructure is
        /// not called here: RowPointers is still all zeros and would fail the rule that the first
        /// pointer is 1. The caller must fill Columns, Values and RowPointers itself. Only the row
        /// count and the term count are checked.
        /// </summary>
        protected SparseMatrix(int m, int n, int n_nonzero) {

            bSymm = false;

            this.nCols = n;

            this.nRows = m;

            this.nNonzero = n_nonzero;

            if(this.nRows < 1)

                throw new ImproperArgumentException("Invalid number of rows " + this.nRows);

            if(this.nNonzero < 0)

                throw new ImproperArgumentException("Invalid number of nonzero elements " + this.nNonzero);



            RowPointers = new int[this.nRows + 1];

            Columns = new int[this.nNonzero];

            Values = new double[this.nNonzero];

        }



        /// <summary>
        /// Wraps the given arrays without copying them, so later changes the caller makes to them
        /// show up in this matrix. CheckStructure then rejects any layout that breaks the
        /// row-pointer or column rules, so nothing shaped wrongly reaches the native calls.
        /// </summary>
        public SparseMatrix(

          int m,

          int n,

          int n_nonzero,

          int[] columns,

          double[] values,

          int[] row_pointers) {

            bSymm = false;

            this.nCols = n;

            this.nRows = m;

            this.nNonzero = n_nonzero;

            this.Columns = columns;

            this.Values = values;

            this.RowPointers = row_pointers;

            this.CheckStructure();

        }

        /// <summary>
        /// Builds a symmetric n-by-n matrix from its upper triangle. Setting bSymm makes
        /// CheckStructure require each non-empty row to start at its diagonal, which, with
        /// ascending columns, keeps every stored term on or above the diagonal. It also makes Axpy,
        /// AxByModule, ToDenseMatrix and WriteToLines mirror the off-diagonal terms. The arrays are
        /// used as given, not copied.
        /// </summary>
        public SparseMatrix(

          int n,

          int n_nonzero,

          int[] columns,

          double[] values,

          int[] row_pointers) {

            if(n < 1)

                throw new ImproperArgumentException("Invalid matrix order " + n);

            bSymm = true;

            this.nCols = n;

            this.nRows = n;

            this.nNonzero = n_nonzero;

            this.Columns = columns;

            this.Values = values;

            this.RowPointers = row_pointers;

            this.CheckStructure();

        }

        #endregion CONSTRUCTORS

        #region ELABORATE CONSTRUCTORS

        /// <summary>

        ///     Constructor for incidence matrix creation based on source and destination node arrays
        /// </summary>

        /// <param name="src">Array of edge sources (may be negative, 0-based)</param>

        /// <param name="dst">Array of edge destinations (may be negative, 0-based)</param>

        public SparseMatrix(int[] src, int[] dst) {

            // Builds a node-by-edge matrix. Edge i becomes column i + 1, with -1 in its source
            // node's row and +1 in its destination node's row. A negative index means the edge
            // comes from or goes to the outside and adds no term. Only nodes that some edge
            // touches get a row, numbered in ascending node order.
            if(src == null || dst == null)

                throw new ImproperArgumentException("Null src or dst object");

            if(src.Length != dst.Length)

                throw new ImproperArgumentException("Length of src " + src.Length + " does not match length of dst " + dst.Length);

            if(src.Length < 1)

                throw new ImproperArgumentException("Length of src and dst must not be " + src.Length);

            // Every edge needs at least one real end; otherwise its column would be empty.
            for(int i = 0; i < src.Length; i++)

                if(src[i] < 0 && dst[i] < 0)

                    throw new ImproperArgumentException(

                      string.Format("Edge {0} has no source nor destination", i));

            // An edge from a node to itself would put two terms in one column of one row, which
            // the strictly ascending column rule in CheckStructure does not allow.
            for(int i = 0; i < src.Length; i++)

                if(src[i] == dst[i])

                    throw new ImproperArgumentException(

                      string.Format("src[{0}] == dst[{0}] == {1}", i, src[i]));



            int l = src.Length;

            // Find minimum and maximum 0-based node number

            bool found_boundary = true;

            // row_min and row_max bound the node indices that occur. found_boundary makes the
            // first non-negative index seed both, and the check above ensures at least one such
            // index exists. A value cannot be both below the minimum and above the maximum after
            // seeding, so the else-if chain loses no update.
            int row_min = 0, row_max = 0;

            for(int i = 0; i < l; i++) {

                // Check src[i]

                if(src[i] >= 0) {

                    if(found_boundary) {

                        row_min = src[i];

                        row_max = src[i];

                        found_boundary = false;

                    }

                    else if(row_min > src[i])

                        row_min = src[i];

                    else if(row_max < src[i])

                        row_max = src[i];

                }

                // Check dst[i]

                if(dst[i] >= 0) {

                    if(found_boundary) {

                        row_min = dst[i];

                        row_max = dst[i];

                        found_boundary = false;

                    }

                    else if(row_min > dst[i])

                        row_min = dst[i];

                    else if(row_max < dst[i])

                        row_max = dst[i];

                }

            }



            // count_src_dst[k] counts the terms of node row_min + k, one for each edge end
            // touching it. The array covers the whole index range, including indices that no edge
            // uses.
            int nr = row_max - row_min + 1;

            int[] count_src_dst = new int[nr];

            for(int i = 0; i < nr; i++)

                count_src_dst[i] = 0;

            for(int i = 0; i < l; i++) {

                if(src[i] >= 0)

                    count_src_dst[src[i] - row_min]++;

                if(dst[i] >= 0)

                    count_src_dst[dst[i] - row_min]++;

            }



            int[] recalc = new int[nr];



            int k = 0;

            int nz = 0;

            // recalc maps a node offset to its compacted 0-based row, or to -1 for an unused
            // index, and k counts the rows. Example: nodes 3 and 5 are used, node 4 is not, and
            // row_min is 3; this gives recalc = {0, -1, 1} and k = 2, so node 5 becomes row 1.
            for(int i = 0; i < nr; i++)

                if(count_src_dst[i] > 0) {

                    nz += count_src_dst[i];

                    recalc[i] = k;

                    k++;

                }

                else

                    recalc[i] = -1;

            // Row pointers are laid out from the counts of the used nodes in order. Example:
            // counts {1, 2} give RowPointers {1, 2, 4}.
            this.RowPointers = new int[k + 1];

            int curr_ptr = 0;

            for(int i = 0; i < nr; i++)

                if(count_src_dst[i] > 0) {

                    RowPointers[recalc[i]] = curr_ptr + 1;

                    curr_ptr += count_src_dst[i];

                }

            RowPointers[k] = curr_ptr + 1;



            // The count array is reused as a 0-based write cursor for each compacted row. This
            // works because the counts are no longer read after this point and k is never more
            // than nr.
            int[] shifting_ptrs = count_src_dst;

            for(int i = 0; i < k; i++)

                shifting_ptrs[i] = RowPointers[i] - 1;



            this.Columns = new int[nz];

            this.Values = new double[nz];

            // Edges are visited in increasing order and each edge adds at most one term to a row,
            // so every row receives its columns in ascending order without sorting. Example: src =
            // {0, 1} and dst = {1, -1} give row 0 = {col 1: -1} and row 1 = {col 1: +1, col 2:
            // -1}.
            for(int i = 0; i < l; i++) {

                if(src[i] >= 0) {

                    int loc_row = recalc[src[i] - row_min];

                    if(loc_row == -1)

                        throw new InternalError(string.Format("recalc[src[{0} - row_min] == -1", i));

                    Columns[shifting_ptrs[loc_row]] = i + 1;

                    Values[shifting_ptrs[loc_row]] = -1;

                    shifting_ptrs[loc_row]++;

                }



                if(dst[i] >= 0) {

                    int loc_row = recalc[dst[i] - row_min];

                    if(loc_row == -1)

                        throw new InternalError(string.Format("recalc[dst[{0} - row_min] == -1", i));

                    Columns[shifting_ptrs[loc_row]] = i + 1;

                    Values[shifting_ptrs[loc_row]] = 1;

                    shifting_ptrs[loc_row]++;

                }

            }



            // After filling, each cursor must stand at the start of the next row. Any other
            // position means the counting pass and the filling pass disagree.
            for(int i = 0; i < k; i++)

                if(shifting_ptrs[i] != RowPointers[i + 1] - 1)

                    throw new InternalError(

                      "At row "

                      + i

                      + " shifting row pointer "

                      + shifting_ptrs[i]

                      + " is not equal to "

                      + (RowPointers[i + 1] - 1).ToString());

            // nRows is the number of nodes actually used, not row_max - row_min + 1, and each edge
            // keeps its own column, so nCols equals the edge count.
            this.nRows = k;

            this.nCols = l;

            this.nNonzero = nz;

            bSymm = false;

            this.CheckStructure();

        }



        /// <summary>

        ///     Constructor for creating a sparse matrix from dense matrix
        /// </summary>

        /// <param name="A">Input dense matrix</param>

        public SparseMatrix(DenseMatrix A) {

            // Scans the dense matrix twice: once to size the arrays and once to fill them. Only
            // entries that are not exactly 0.0 are kept, in row-major order, so columns come out
            // ascending. The result is always flagged general, even when A is symmetric.
            this.nRows = A.nRows;

            this.nCols = A.nCols;

            bSymm = false;



            // Determine number of nonzeroes

            int nz = 0;

            for(int i = 0; i < nRows; i++)

                for(int j = 0; j < nCols; j++)

                    if(A[i, j] != 0.0)

                        nz++;

            this.nNonzero = nz;



            Values = new double[nz];

            Columns = new int[nz];

            RowPointers = new int[nRows + 1];



            // Initialize sparse matrix using dense matrix

            nz = 0;

            for(int i = 0; i < nRows; i++) {

                // Each row's pointer is the 1-based position of its first term. An all-zero row
                // gets the same pointer as the row after it and so stays empty.
                RowPointers[i] = nz + 1;

                for(int j = 0; j < nCols; j++) {

                    if(A[i, j] != 0.0) {

                        Values[nz] = A[i, j];

                        Columns[nz] = j + 1;

                        nz++;

                    }

                }

            }

            RowPointers[nRows] = nz + 1;



            CheckStructure();

        }

        #endregion ELABORATE CONSTRUCTORS

        #region FILE CONSTRUCTOR

        /// <summary>
        /// Orders 'row column value' lines by row and then by column, for use with Array.Sort. Null
        /// lines, empty lines and lines that do not match sort after every matching line and tie
        /// with each other, so the terms of a file stay ahead of any trailing text. Example:
        /// comparing '2 1 0.5' with '1 3 1.0' returns 1, because row 2 comes after row 1. Any
        /// exception is rethrown as InternalError naming both lines.
        /// </summary>
        public static int CompareMatlabLines(string x, string y) {

            // returns -1 if x comes before y

            //          0 if x is same order as y

            //          1 if x comes after y

            try {

                if(string.IsNullOrEmpty(x))

                    return string.IsNullOrEmpty(y) ? 0 : 1;

                else if(string.IsNullOrEmpty(y))

                    return -1;



                // Row and column must be plain digit runs. The value part accepts an optional
                // sign, digits with a '.' or ',' mark and an optional exponent. Every piece of the
                // value part is optional.
                string term_row = @"(?<term_row>\d+)";
                string term_column = @"(?<term_column>\d+)";
                string term_value = @"(?<term_value>[\-\+]?[\d]*[\.\,]?[\d]*(?:[eE][\-\+]?[\d]*)?)";
                string line_pattern =

                  @"^\s*"

                  + term_row

                  + @"\s+"

                  + term_column

                  + @"\s+"

                  + term_value

                  + @"\s*$";



                MatchCollection matches_x =

                  Regex.Matches(x, line_pattern, RegexOptions.ExplicitCapture);

                MatchCollection matches_y =

                  Regex.Matches(y, line_pattern, RegexOptions.ExplicitCapture);



                if(matches_x.Count != 1)

                    return matches_y.Count != 1 ? 0 : 1;

                else if(matches_y.Count != 1)

                    return -1;



                // Row and column groups hold only digits. They pass through decimal.Parse and an
                // explicit cast, so a number beyond the int range raises an overflow that the
                // catch below turns into InternalError.
                int row_x = (int)decimal.Parse(matches_x[0].Groups["term_row"].Value);

                int row_y = (int)decimal.Parse(matches_y[0].Groups["term_row"].Value);

                if(row_x == row_y) {

                    int col_x = (int)decimal.Parse(matches_x[0].Groups["term_column"].Value);

                    int col_y = (int)decimal.Parse(matches_y[0].Groups["term_column"].Value);

                    return col_x > col_y ? 1 : (col_x == col_y ? 0 : -1);

                }

                else

                    return row_x > row_y ? 1 : -1;

            }

            catch(Exception e) {

                throw new InternalError(

                  "Ошибка в CompareMatlabLines при сравнении строк '"

                  + x

                  + "' и '"

                  + y

                  + "':"

                  + e.Message);

            }

        }



        /// <summary>
        /// Reads a whole text file and tries three layouts in turn. The first is the header layout
        /// written by WriteToLines; the second has one 'row column value' term per line; the third
        /// is a dense grid of numbers. is_loaded records whether a layout has succeeded, so the
        /// dense layout runs only when the first two did not. Every path ends in CheckStructure,
        /// which validates the pointers, column range and ordering of whatever was loaded.
        /// </summary>
        public SparseMatrix(string file_name) {

            string[] lines_r = File.ReadAllLines(file_name);

            MatchCollection matches_r;



            // Numbers are parsed with the current culture. Whichever of '.' and ',' is not that
            // culture's decimal separator is replaced by it before parsing. Example: in a culture
            // that uses ',', the text '0.25' is read as '0,25'.
            char dsep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];

            char dsep_other = (dsep == '.' ? ',' : '.');



            // Let us determine the matrix format:
            //   header line with m=, n=, nz= followed by one line per row
            //     with pairs {column index, value};
            //   one term per line written as "row column value";
            //   dense matrix with one matrix row per line

            bool has_header = false;

            bool is_loaded = false;

            // The header layout is recognised only when m=, n= and nz= all appear on the first
            // line. Each lookbehind keeps just the digits that follow its key.
            matches_r = Regex.Matches(lines_r[0], @"(?<=m=)\d+", RegexOptions.ExplicitCapture);

            if(matches_r.Count >= 1) {

                nRows = int.Parse(matches_r[0].ToString());

                matches_r = Regex.Matches(lines_r[0], @"(?<=n=)\d+", RegexOptions.ExplicitCapture);

                if(matches_r.Count >= 1) {

                    nCols = int.Parse(matches_r[0].ToString());

                    matches_r = Regex.Matches(lines_r[0], @"(?<=nz=)\d+", RegexOptions.ExplicitCapture);

                    if(matches_r.Count >= 1) {

                        nNonzero = int.Parse(matches_r[0].ToString());

                        has_header = true;

                    }

                }

            }



            if(has_header) {

                // The header layout must have exactly one line per matrix row after the header
                // line, with no extra lines at the end.
                if(lines_r.Length != nRows + 1)

                    throw new ImproperArgumentException(

                      "Number of lines_r in file '" + file_name + "' is not equal to number of matrix rows " + nRows + " + 1");



                Values = new double[nNonzero];

                Columns = new int[nNonzero];

                RowPointers = new int[nRows + 1];



                int col_num = 0; // Column counter



                for(int i = 0; i < nRows; i++) {

                    RowPointers[i] = col_num + 1;

                    // Each match is one column-value pair. The value must contain a '.' or ','
                    // mark to match, and the column must be separated from it by whitespace.
                    matches_r = Regex.Matches(lines_r[1 + i], @"\d+\s+\-?\d*(\.|\,)\d*", RegexOptions.ExplicitCapture);

                    // In each line_index are pairs of values {<column index> <value>}

                    // in the following format:

                    // 26 -0.000116112,0.00022399  28 9.35129e-005,0.000264336  30 -8.49458e-005,-8.01919e-005 ...



                    for(int j = 0; j < matches_r.Count; j++) {

                        // Two sub-patterns split each pair: the digits followed by whitespace give
                        // the 1-based column, and the part after that whitespace gives the value.
                        MatchCollection submatch_r = Regex.Matches(matches_r[j].ToString(), @"\d+(?=\s+)", RegexOptions.ExplicitCapture);

                        if(submatch_r.Count != 1)

                            throw new InternalError(

                              "Improper regex capture, initial match ["

                              + i

                              + ","

                              + j

                              + "] '"

                              + matches_r[j].ToString()

                              + "', first submatch count "

                              + submatch_r.Count);

                        int col_ind = int.Parse(submatch_r[0].ToString());



                        submatch_r = Regex.Matches(matches_r[j].ToString(), @"(?<=\d+\s+)\-?\d*(\.|\,)\d*", RegexOptions.ExplicitCapture);

                        if(submatch_r.Count != 1)

                            throw new InternalError(

                              "Improper regex capture, initial match ["

                              + i

                              + ","

                              + j

                              + "] '"

                              + matches_r[j].ToString()

                              + "', second submatch count "

                              + submatch_r.Count);

                        double value = double.Parse(submatch_r[0].ToString().Replace(dsep_other, dsep));



                        this.Values[col_num] = value;

                        this.Columns[col_num] = col_ind;

                        col_num++;

                    }

                }

                // The final pointer closes the last row. The number of pairs read must equal nz
                // from the header; otherwise part of the arrays would stay unfilled.
                RowPointers[nRows] = col_num + 1;

                if(col_num != nNonzero)

                    throw new InternalError(

                      "Calculated nz = " + col_num + " != nz from file = " + nNonzero);

                is_loaded = true;

            }



            if(!is_loaded) {

                // Let's try to parse the file term-by-term

                int num_terms = 0;

                // First pass over the term lines. It counts the terms, takes the largest row index
                // and the largest column index as the dimensions, and notes whether the terms
                // already come in row-then-column order. It stops at the first line that does not
                // match, so a file whose first line is not a term falls through to the dense
                // layout.
                int num_rows = 0;

                int num_cols = 0;

                int last_row = 0;

                int last_column = 0;



                bool is_ordered = true;

                const string term_row = @"(?<term_row>\d+)";
                const string term_column = @"(?<term_column>\d+)";
                // The value group can also match an empty string. A line with two indices followed
                // by whitespace therefore counts as a term in the first pass and then fails
                // double.Parse in the second pass, which raises InternalError.
                const string term_value = @"(?<term_value>[\-\+]?[\d]*[\.\,]?[\d]*(?:[eE][\-\+]?[\d]*)?)";
                string line_pattern =

                  @"^\s*"

                  + term_row

                  + @"\s+"

                  + term_column

                  + @"\s+"

                  + term_value

                  + @"\s*$";



                foreach(string this_line in lines_r) {

                    matches_r = Regex.Matches(this_line, line_pattern, RegexOptions.ExplicitCapture);

                    if(matches_r.Count != 1)

                        break;

                    num_terms++;



                    int this_row;

                    try {

                        this_row = (int)decimal.Parse(matches_r[0].Groups["term_row"].Value);

                    }

                    catch {

                        throw new InternalError("Error when parsing row number from line '" + this_line + "' in file " + file_name);

                    }



                    int this_col;

                    try {

                        this_col = (int)decimal.Parse(matches_r[0].Groups["term_column"].Value);

                    }

                    catch {

                        throw new InternalError("Error when parsing column number from line '" + this_line + "' in file " + file_name);

                    }



                    // The dimensions come from the largest indices seen, so this layout cannot
                    // express trailing rows or columns that hold no terms.
                    num_rows = Math.Max(num_rows, this_row);

                    num_cols = Math.Max(num_cols, this_col);



                    // Check ordering. In form [row][column][value]

                    if((this_row == last_row && this_col < last_column) || this_row < last_row)

                        is_ordered = false;



                    // last_row and last_column start at 0, which is below any 1-based index, so
                    // the first term never marks the file as unordered.
                    last_row = this_row;

                    last_column = this_col;

                }



                // At least one term with positive indices is needed; otherwise control drops
                // through to the dense layout.
                if(num_terms >= 1 && num_cols >= 1 && num_rows >= 1) {

                    this.nRows = num_rows;

                    this.nCols = num_cols;

                    this.nNonzero = num_terms;

                    bSymm = false;



                    if(!is_ordered) {

                        // Sorting uses CompareMatlabLines, which moves non-matching lines to the
                        // end, so the second pass still reaches every counted term before it
                        // stops. Repeated row-column pairs end up adjacent and are later rejected
                        // by CheckStructure as non-ascending columns.
                        Array.Sort(lines_r, CompareMatlabLines);

                        is_ordered = true;

                    }



                    if(is_ordered) {

                        // Terms in file text are ordered. Load sparse matrix

                        Values = new double[nNonzero];

                        Columns = new int[nNonzero];

                        RowPointers = new int[nRows + 1];



                        num_terms = 0;

                        last_row = 0;



                        foreach(string this_line in lines_r) {

                            matches_r = Regex.Matches(this_line, line_pattern, RegexOptions.ExplicitCapture);

                            if(matches_r.Count != 1)

                                break;



                            int this_row = (int)decimal.Parse(matches_r[0].Groups["term_row"].Value);

                            int this_col = (int)decimal.Parse(matches_r[0].Groups["term_column"].Value);

                            double this_value;

                            try {

                                this_value = double.Parse(matches_r[0].Groups["term_value"].Value.Replace(dsep_other, dsep));

                            }

                            catch {

                                throw new InternalError("Error when parsing matrix term value from line '" + this_line + "' in file " + file_name);

                            }



                            Values[num_terms] = this_value;

                            Columns[num_terms] = this_col;



                            // After sorting, rows can only ascend. The pointer fill below depends
                            // on that order.
                            if(last_row > this_row)

                                throw new InternalError("Rows are supposed to be ascending. Encountered row " + this_row + " after " + last_row);



                            // Every row up to this term's row gets its start pointer. Rows that
                            // are skipped receive the same pointer as the next row and so stay
                            // empty. Example: terms in rows 1, 1 and 3 give RowPointers {1, 3, 3,
                            // 4}, leaving row 2 empty.
                            while(last_row < this_row) {

                                RowPointers[last_row] = num_terms + 1;

                                last_row++;

                            }



                            num_terms++;

                        }



                        // last_row ends at the largest row index, which is nRows by construction.
                        // The last pointer is then set to nNonzero + 1.
                        if(last_row != nRows)

                            throw new InternalError("last row = " + last_row + " does not match number of rows " + nRows);

                        RowPointers[last_row] = num_terms + 1;



                    }

                    else

                        throw new ImproperArgumentException("Matrix terms in Matlab format are not ordered");



                    is_loaded = true;

                }

            }



            // Fallback layout in which each line is one matrix row of numbers. The first line
            // fixes the column count, which must be at least one. Reading stops before the first
            // later line with a different count, so trailing text or a blank line ends the matrix
            // there.
            if(!is_loaded) {

                // Drop to generic sparse matrix format parsing procedure

                nRows = lines_r.Length;



                // A token is any run of digits, signs, separators and the letters e or E. Each
                // token fills one column position.
                const string pattern_num = @"[\d\,\.\-\+eE]+";



                // Loop over all lines_r to find out column count and count non-zero entries

                int num_nonzero = 0;

                for(int i = 0; i < lines_r.Length; i++) {

                    matches_r = Regex.Matches(lines_r[i], pattern_num, RegexOptions.ExplicitCapture);

                    if(i == 0) {

                        nCols = matches_r.Count;

                        if(nCols < 1)

                            throw new ImproperArgumentException("Empty first line of the matrix " + file_name);

                    }

                    else {

                        if(matches_r.Count != nCols) {

                            nRows = i;

                            break;

                        }

                    }

                    // A token that is exactly '0' is skipped without parsing. Other tokens count
                    // only if they parse and are not zero, so '0.0' is not stored. Tokens that do
                    // not parse are left uncounted here and are rejected in the second pass.
                    for(int j = 0; j < nCols; j++)

                        if(String.Compare(matches_r[j].ToString(), "0") != 0) {

                            double value;

                            if(double.TryParse(matches_r[j].ToString().Replace(dsep_other, dsep), out value))

                                if(value != 0.0)

                                    num_nonzero++;

                        }

                }



                nNonzero = num_nonzero;



                Values = new double[num_nonzero];

                Columns = new int[num_nonzero];

                RowPointers = new int[nRows + 1];



                // Now insert values to Values, Columns, RowPointers

                num_nonzero = 0;

                // The second pass fills the arrays with the same rules as the first, so its final
                // count must equal the first pass's count.
                for(int i = 0; i < nRows; i++) {

                    matches_r = Regex.Matches(lines_r[i], pattern_num, RegexOptions.ExplicitCapture);

                    if(matches_r.Count != nCols)

                        throw new ImproperArgumentException(

                          "In second loop the number of elements in line "

                          + i

                          + " of matrix "

                          + file_name

                          + " does not match number of elements in the first line "

                          + nCols);

                    RowPointers[i] = num_nonzero + 1;



                    for(int j = 0; j < nCols; j++)

                        if(String.Compare(matches_r[j].ToString(), "0") != 0) {

                            // The element is not just '0'

                            double value;

                            if(!double.TryParse(matches_r[j].ToString().Replace(dsep_other, dsep), out value))

                                throw new ImproperArgumentException(

                                  "Error trying to read double from string "

                                  + matches_r[j].ToString()

                                  + " at matrix position "

                                  + i

                                  + ", "

                                  + j

                                  + " (zero-based)");

                            // The element is really not equal to zero

                            if(value != 0.0) {

                                this.Values[num_nonzero] = value;

                                this.Columns[num_nonzero] = j + 1;

                                num_nonzero++;

                            }

                        }

                }



                if(num_nonzero != nNonzero)

                    throw new InternalError("Final counter mismatch " + num_nonzero + " vs " + nNonzero);

                RowPointers[nRows] = num_nonzero + 1;

            }



            CheckStructure();

        }

        #endregion FILE CONSTRUCTOR

        /// <summary>
        /// Validates the layout that every constructor and every native call relies on. Dimensions
        /// must be positive, array lengths must match nNonzero and nRows + 1, the first pointer
        /// must be 1 and the last nNonzero + 1, and pointers must not decrease. No row may hold
        /// more than nCols terms, and within each row the 1-based columns must lie in range and
        /// rise strictly. In a symmetric matrix each non-empty row must start at its diagonal.
        /// Example: pointers {1, 3, 3} with nNonzero = 2 pass and describe an empty second row.
        /// </summary>
        protected void CheckStructure() {

            if(this.nRows < 1)

                throw new ImproperArgumentException("Invalid number of rows " + this.nRows);

            if(this.nCols < 1)

                throw new ImproperArgumentException("Invalid number of columns " + this.nCols);

            if(this.nNonzero < 0)

                throw new ImproperArgumentException("Invalid number of nonzero elements " + this.nNonzero);



            if(Columns.Length != nNonzero)

                throw new ImproperArgumentException(

                  "Columns size " + Columns.Length + " is not equal to number of nonzero elements " + nNonzero);

            if(Values.Length != nNonzero)

                throw new ImproperArgumentException(

                  "Values size " + Values.Length + " is not equal to number of nonzero elements " + nNonzero);

            if(RowPointers.Length != nRows + 1)

                throw new ImproperArgumentException(

                  "RowPointers size " + RowPointers.Length + " is not equal to number of rows plus one " + (nRows + 1).ToString());

            if(RowPointers[0] != 1)

                throw new ImproperArgumentException("Invalid first row pointer " + RowPointers[0] + ", must be 1");

            if(RowPointers[nRows] != nNonzero + 1)

                throw new ImproperArgumentException(

                  "Invalid last (dummy) row pointer "

                  + RowPointers[nRows]

                  + ", must be "

                  + (nNonzero + 1).ToString()

                  + " (number of nonzeroes plus 1)");



            for(int i = 0; i < nRows; i++) {

                if(RowPointers[i + 1] < RowPointers[i])

                    throw new ImproperArgumentException(

                      "Incorrect "

                      + (i + 1).ToString()

                      + "-th row pointer "

                      + RowPointers[i + 1]

                      + ", must not be lower than "

                      + RowPointers[i]);

                if(RowPointers[i + 1] > nNonzero + 1)

                    throw new ImproperArgumentException(

                      "Incorrect "

                      + (i + 1).ToString()

                      + "-th row pointer "

                      + RowPointers[i + 1]

                      + ", must not exceed "

                      + (nNonzero + 1).ToString()

                      + " (number of nonzeroes plus one)");

                // With strictly ascending columns in range, a row cannot hold more than nCols
                // terms. This test reports that case directly, before the column loop would.
                if(RowPointers[i + 1] - RowPointers[i] > this.nCols) {
                    throw new ImproperArgumentException(

                      "Number of nonzero elements "

                      + (RowPointers[i + 1] - RowPointers[i])

                      + " in row #"

                      + i

                      + " (0-based) exceeds number of matrix columns "

                      + this.nCols);
                }
                // Empty rows skip the column checks, so a symmetric matrix may leave out the
                // diagonal of a row that has no terms.
                if(RowPointers[i] == RowPointers[i + 1])

                    continue; // Row has no nonzero elements

                if(bSymm)

                    if(Columns[RowPointers[i] - 1] != i + 1)

                        throw new ImproperArgumentException(

                          "First stored element in " + i + "-th row (zero-based) is not " + (i + 1).ToString() + " (1-based)");

                if(Columns[RowPointers[i] - 1] < 1 || Columns[RowPointers[i] - 1] > this.nCols)

                    throw new ImproperArgumentException(

                      "Invalid 1st column index "

                      + Columns[RowPointers[i] - 1]

                      + " in "

                      + (i + 1).ToString()

                      + "-th row, must be 1 to "

                      + this.nCols);

                // j is a 1-based position, so Columns[j - 1] is the current term and Columns[j -
                // 2] is the one before it in the same row. The loop starts at the row's second
                // term because the first was checked above.
                for(int j = RowPointers[i] + 1; j < RowPointers[i + 1]; j++) {

                    if(Columns[j - 1] < 1 || Columns[j - 1] > this.nCols) {

                        throw new ImproperArgumentException(

                          "Invalid "

                          + (j - RowPointers[i] + 1).ToString()

                          + "-th column index "

                          + Columns[j - 1]

                          + " in "

                          + (i + 1).ToString()

                          + "-th row, must be 1 to "

                          + this.nCols);
                    }
                    if(Columns[j - 1] <= Columns[j - 2]) {

                        throw new ImproperArgumentException(

                          "Incorrect "

                          + (j - RowPointers[i] + 1).ToString()

                          + "-th column index "

                          + Columns[j - 1]

                          + " in "

                          + (i + 1).ToString()

                          + "-th row, must be greater than previous column index "

                          + Columns[j - 2]);
                    }
                }

            }

        }



        /// <summary>
        /// Optional row identifiers, one per row when set. Assigning null clears them.
        /// ExtractComponents carries identifiers into each part only when both RowIds and ColIds
        /// are set.
        /// </summary>
        public int[] RowIds {

            get {
                return m_RowIds;
            }

            set {

                this.m_RowIds = value;

                if(this.m_RowIds != null)

                    CheckIdArray(this.m_RowIds, "RowIds", this.nRows);

            }

        }



        /// <summary>
        /// Optional column identifiers, one per column when set. The length is checked against
        /// nCols on every non-null assignment.
        /// </summary>
        public int[] ColIds {

            get {
                return m_ColIds;
            }

            set {

                m_ColIds = value;

                if(this.m_ColIds != null)

                    CheckIdArray(this.m_ColIds, "ColIds", this.nCols);

            }

        }



        /// <summary>
        /// Sets identity identifiers, 0 to nRows - 1 for rows and 0 to nCols - 1 for columns. Each
        /// part built later by ExtractComponents can then be mapped back to rows and columns of
        /// this matrix.
        /// </summary>
        public void InitializeIds() {

            int[] row_id = new int[this.nRows];

            for(int i = 0; i < this.nRows; i++)

                row_id[i] = i;

            RowIds = row_id;



            int[] col_id = new int[this.nCols];

            for(int i = 0; i < this.nCols; i++)

                col_id[i] = i;

            ColIds = col_id;



            return;

        }



        /// <summary>
        /// Only the length is checked. The identifier values themselves may repeat or be negative.
        /// </summary>
        private void CheckIdArray(int[] array, string array_name, int n) {

            if(array == null)

                throw new ImproperArgumentException("Null array " + array_name);

            if(array.Length != n)

                throw new ImproperArgumentException(

                  "Array "

                  + array_name

                  + " length is "

                  + array.Length

                  + " instead of "

                  + n);

        }



        /// <summary>
        ///     Returns length of i-th (0-based) matrix row
        /// </summary>
        public int RowLength(int i) {

            // The range check uses 0-based rows. The result counts stored terms, which for a
            // symmetric matrix covers only the diagonal and upper part of the row.
            if(i < 0 || i >= nRows)

                throw new ImproperArgumentException(

                  "Row number " + i + " is out of range 0 to " + (nRows - 1).ToString());

            return RowPointers[i + 1] - RowPointers[i];

        }

        /// <summary>

        ///     Computes product of matrix by its transpose (A * A').
        ///     The result is a symmetric matrix with only upper triangle stored.

        /// </summary>

        public SparseMatrix SelfMultTrans() {

            // Determine count of nonzeroes

            int[] row_pointers_new = new int[nRows + 1];

            // Collect nonzero dot products into double[]

            double[] nonzeroes_dot = null;

            // Two passes over every row pair (row1, row2) with row2 >= row1. The first pass counts
            // the nonzero dot products to size the arrays; the second recomputes them and stores
            // them, so each product is computed twice. Keeping only row2 >= row1 gives the upper
            // triangle with ascending columns. The diagonal is always stored, possibly as zero,
            // which the symmetric constructor requires as the first term of each row.
            int nonzeroes = 0;



            double tmp;

            for(int row1 = 0; row1 < nRows; row1++) {

                row_pointers_new[row1] = nonzeroes + 1;

                // Every pair is tried, even when the two rows share no column, so the cost grows
                // with the square of nRows times the row lengths.
                for(int row2 = row1; row2 < nRows; row2++) {

                    // Check for nonzero dot product

                    if(

                      this.bIsDotProdNonzero(row1, row2, out tmp)

                      )

                        nonzeroes++;

                }

            }

            row_pointers_new[nRows] = nonzeroes + 1;

            int[] columns_new = new int[nonzeroes];

            nonzeroes_dot = new double[nonzeroes];

            // Initialize arrays
            int ind = 0;

            for(int row1 = 0; row1 < nRows; row1++)

                for(int row2 = row1; row2 < nRows; row2++)

                    if(

                      this.bIsDotProdNonzero(row1, row2, out tmp)

                      ) {

                        // The product entry (row1, row2) sits in the 1-based column of the second
                        // row, hence row2 + 1.
                        nonzeroes_dot[ind] = tmp;

                        columns_new[ind] = row2 + 1;

                        ind++;

                    }

            // Both passes call the same deterministic routine on unchanged data, so their counts
            // must agree.
            if(nonzeroes != ind)

                throw new InternalError(

                  "Precalculated number of nonzeroes "

                  + nonzeroes

                  + " does not equal calculated number "

                  + ind);



            // The five-argument constructor marks the result symmetric. Example: rows {1: 1, 2: 1}
            // and {2: 2} give diagonal values 2 and 4 and one off-diagonal value 2, stored as row
            // 1 = {1: 2, 2: 2} and row 2 = {2: 4}.
            return new SparseMatrix(

              nRows,

              nonzeroes,

              columns_new,

              nonzeroes_dot,

              row_pointers_new);

        }

        /// <summary>
        /// Answers only whether two rows share a column index; values are not multiplied. Rows out
        /// of range give false, and a row paired with itself gives true. Otherwise a range test is
        /// followed by a two-pointer walk over the ascending column lists that stops at the first
        /// shared column.
        /// </summary>
        private bool bIsDotProdNonzero(int row1, int row2) {

            // Assuming that the rows are all within the matrix
            if(row1 < 0 || row1 >= nRows || row2 < 0 || row2 >= nRows)
                return false;
            else if(row1 == row2)
                return true;

            // alpha is the 0-based position of a row's first term and beta the position of its
            // last, taken from consecutive row pointers.
            int alpha1 = this.RowPointers[row1] - 1;

            int alpha2 = this.RowPointers[row2] - 1;

            int beta1 = this.RowPointers[row1 + 1] - 2;

            int beta2 = this.RowPointers[row2 + 1] - 2;

            // If one row's first column lies past the other row's last column, the column spans
            // cannot overlap and no walk is needed.
            if(this.Columns[alpha2] > this.Columns[beta1] || this.Columns[alpha1] > this.Columns[beta2])

                return false;



            int i, j, i_max, j_max;

            i = alpha1;

            j = alpha2;

            i_max = beta1;

            j_max = beta2;

            while(i <= i_max && j <= j_max) {

                if(

                  this.Columns[i] == this.Columns[j]

                  )

                    return true;



                if(this.Columns[i] < this.Columns[j])

                    i++;

                else

                    j++;

            }

            return false;
        }

        /// <summary>
        /// Computes the dot product of two rows and reports whether it is nonzero. A row paired
        /// with itself returns true whatever its sum of squares, which keeps the diagonal present
        /// in SelfMultTrans. For different rows, an empty row or non-overlapping column spans
        /// return false at once. Otherwise two cursors walk the ascending columns, multiplying
        /// values at shared columns and advancing the cursor on the smaller column elsewhere.
        /// </summary>
        private bool bIsDotProdNonzero(int row1, int row2, out double dot_prod) {

            dot_prod = 0;

            // Assuming that the rows are all within the matrix
            if(row1 < 0 || row1 >= nRows || row2 < 0 || row2 >= nRows)
                return false;

            int alpha1, beta1, alpha2, beta2;

            if(row1 == row2) {

                // Special processing for rows of the same index

                alpha1 = this.RowPointers[row1] - 1;

                for(; alpha1 < this.RowPointers[row1 + 1] - 1; alpha1++)

                    dot_prod += this.Values[alpha1] * this.Values[alpha1];

                return true;

            }



            alpha1 = this.RowPointers[row1] - 1;

            alpha2 = this.RowPointers[row2] - 1;

            beta1 = this.RowPointers[row1 + 1] - 2;

            beta2 = this.RowPointers[row2 + 1] - 2;

            // beta below alpha means the row has no terms, so the product is zero.
            if(beta1 < alpha1 || beta2 < alpha2)

                return false;

            if(this.Columns[alpha2] > this.Columns[beta1] || this.Columns[alpha1] > this.Columns[beta2])

                return false;



            bool nonzero = false;

            int i, j, i_max, j_max;

            i = alpha1;

            j = alpha2;

            i_max = beta1;

            j_max = beta2;

            while(i <= i_max && j <= j_max) {

                if(

                  this.Columns[i] == this.Columns[j]

                  ) {

                    nonzero = true;

                    dot_prod += this.Values[i] * this.Values[j];

                    i++;

                    j++;

                    continue;

                }



                if(this.Columns[i] < this.Columns[j])

                    i++;

                else

                    j++;

            }



            // A product that cancels to exactly zero is reported as zero even when the rows share
            // columns, so that entry is not stored. Example: {1: 1, 2: 1} and {1: 1, 2: -1} give 1
            // - 1 = 0.
            return dot_prod == 0 ? false : nonzero;

        }



        public override string ToString() {

            return ToString(use_Matlab_format: false);

        }

        /// <summary>
        /// Joins the lines of WriteToLines with '\n'. The parameterless overload gives the header
        /// layout; passing true gives one term per line.
        /// </summary>
        public string ToString(bool use_Matlab_format) {

            return string.Join("\n", this.WriteToLines(use_Matlab_format));

        }

        /* Формат файла в Матлабе:
  
            1 1  5.0000e+00 
            1 2  3.0000e+00 
            1 4  1.8000e+00 
            1 7  1.5000e+00 
            2 2 -1.0000e+00 
            2 3  4.0000e+00 
            2 7  1.2000e+00 
            3 3 -3.0000e+00 
            3 4  2.0000e+00 
            3 5  1.1000e+00 
            3 7  2.0000e+00 
            4 4 -5.0000e+00 
            4 5  2.0000e+00 
            4 6  2.4000e+00 
            4 7  2.0000e+00 

        */



        public void WriteToFileMatlab(string path) {

            // Writes the one-term-per-line layout as ASCII. The constructor that takes a file name
            // reads it back through its second layout.
            File.WriteAllLines(path, WriteToLines(true), Encoding.ASCII);

        }

        /// <summary>
        /// Matlab format: one "row column value" line a term. Otherwise the "m= n= nz=" header line
        /// and one line a row of "column value" pairs, each value with a decimal mark and no
        /// exponent. Both are read back by SparseMatrix(string file_name).
        /// </summary>
        private string[] WriteToLines(bool use_Matlab_format) {

            // In a symmetric matrix each off-diagonal term is written twice, as (i, j) and (j, i).
            // The line count is therefore 2 * nNonzero - nRows when every row stores its diagonal,
            // and the check after the loop throws if the counts differ.
            string[] lines_r = new string[bSymm ? nNonzero * 2 - nRows : nNonzero];
            // The "column value" pairs of each row; a mirrored entry comes from an earlier row, so
            // it lands before the row's own entries and the columns stay ascending.
            StringBuilder[] rows_r = new StringBuilder[nRows];
            for(int i = 0; i < nRows; i++)
                rows_r[i] = new StringBuilder();

            int linectr = 0;

            for(int i = 0; i < nRows; i++) {
                // j is 1-based, so j - 1 indexes Columns and Values.
                for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++) {
                    // The value's default text follows the current culture, and replacing ',' with
                    // '.' makes the decimal mark a dot. Example: 1.5 in a culture that writes
                    // '1,5' still comes out as '1 2 1.5'.
                    lines_r[linectr] =

                        string.Format("{0:D} {1:D} {2}", i + 1, Columns[j - 1], Values[j - 1])

                        .Replace(",", ".");
                    // ToPlainString is called with the invariant culture for the header layout, so
                    // that layout does not depend on the machine's culture.
                    rows_r[i].Append(Columns[j - 1] + " " + DenseMatrix.ToPlainString(Values[j - 1], CultureInfo.InvariantCulture) + "  ");

                    linectr++;

                    if(bSymm && i + 1 != Columns[j - 1]) {
                        lines_r[linectr] =

                            string.Format("{0:D} {1:D} {2}", Columns[j - 1], i + 1, Values[j - 1])

                            .Replace(",", ".");
                        rows_r[Columns[j - 1] - 1].Append((i + 1) + " " + DenseMatrix.ToPlainString(Values[j - 1], CultureInfo.InvariantCulture) + "  ");

                        linectr++;
                    }

                }

            }

            if(linectr != lines_r.Length)

                throw new InternalError(

                  "nz != lines_r.Length after writing matrix, nz = "

                  + linectr

                  + ", lines_r.Length = "

                  + lines_r.Length);

            if(use_Matlab_format)
                return lines_r;
            // The header reports linectr, the number of terms after mirroring, so a symmetric
            // matrix is written in full general form and reads back as a general matrix.
            string[] header_lines = new string[nRows + 1];
            header_lines[0] = "m=" + nRows + " n=" + nCols + " nz=" + linectr;
            for(int i = 0; i < nRows; i++)
                header_lines[i + 1] = rows_r[i].ToString().TrimEnd();
            return header_lines;

        }

        /// <summary>
        /// Checks vector lengths and tolerance signs, then splits the variables: measured ones keep
        /// x0 and unmeasured ones get an index in variable_recalc. It first projects onto A*x = y
        /// from x_0 (measured values, zeros elsewhere): x = x_0 + A'*(A*A')^-1*(y - A*x_0). If
        /// every variable is measured, that projection is returned. Otherwise it solves (A*A')*L =
        /// B for the unmeasured columns B of A, builds an nCols-by-nCols system C from L and solves
        /// C*z = x with DssSolution. If that fails it falls back to MinimumNormSolution, the only
        /// place t0 is used.
        /// </summary>
        public double[] GeneralizedProjectionSolution(double[] y, double[] x0, double[] t0, bool[] is_measured) {

            /* Возвращает минимальное по норме решение системы A*X = Y, такое что

            x_i = x0_i, если is_measured = True
            |x_i - x0_i| <= t0_i, если is_measured = False
          */

            if(y.Length != nRows)

                throw new ImproperArgumentException("Incorrect length of rhs array " + y.Length + " (must be " + nRows + ")");

            if(x0.Length != nCols)

                throw new ImproperArgumentException("Incorrect length of x0 array " + x0.Length + " (must be " + nCols + ")");

            if(t0.Length != nCols)

                throw new ImproperArgumentException("Incorrect length of t0 array " + t0.Length + " (must be " + nCols + ")");

            if(is_measured.Length != nCols)

                throw new ImproperArgumentException("Incorrect length of is_measured array " + is_measured.Length + " (must be " + nCols + ")");

            for(int i = 0; i < nCols; i++) {

                if(t0[i] < 0.0)

                    throw new ImproperArgumentException(

                      string.Format("Negative input tolerance {0:E3} for variable {1:D}", t0[i], i));

            }



            // Составим матрицу B и вектор-строку x_d
            int m_d = 0;

            // variable_recalc gives each unmeasured column its position among the unmeasured ones,
            // and -1 for measured columns. Example: is_measured = {true, false, false} gives {-1,
            // 0, 1} and m_d = 2.
            int[] variable_recalc = new int[nCols];

            for(int i = 0; i < nCols; i++) {

                if(is_measured[i])

                    variable_recalc[i] = -1;

                else {

                    variable_recalc[i] = m_d;

                    m_d++;

                }

            }

            double[] B = null, L = null;

            if(m_d > 0) {

                // B holds the unmeasured columns of A densely, one after another, with column k
                // starting at offset k * nRows. dss_solve_real reads its m_d right-hand sides in
                // this layout.
                B = new double[nRows * m_d];

                Array.Clear(B, 0, B.Length);



                for(int i = 0; i < nRows; i++)

                    for(int j = RowPointers[i] - 1; j < RowPointers[i + 1] - 1; j++) {

                        int col = Columns[j] - 1;

                        if(!is_measured[col])

                            B[variable_recalc[col] * nRows + i] = Values[j];

                    }



                // L receives the solutions for all of B's columns in the same column-after-column
                // layout.
                L = new double[nRows * m_d];

            }

            // Вычисляем кратное решение и дополняем его до матрицы E

            double[] x_0 = new double[nCols];

            for(int i = 0; i < nCols; i++)

                x_0[i] = is_measured[i] ? x0[i] : 0;

            double[] u_0 = new double[nRows];

            y.CopyTo(u_0, 0);



            char matdescra_transp = 'N';

            double alpha = -1.0, beta = 1.0;

            char[] matdescr = { 'G', '-', '-', 'F', '-', '-' };

            // mkl_dcsrmv computes u_0 = beta*u_0 + alpha*A*x_0. With alpha = -1 and beta = 1, u_0
            // becomes y - A*x_0. The descriptor letters 'G' and 'F' declare a general matrix with
            // 1-based indices.
            MKLNative.mkl_dcsrmv(

              ref matdescra_transp,

              ref nRows,

              ref nCols,

              ref alpha,

              matdescr,

              Values,

              Columns,

              ref RowPointers[0],

              ref RowPointers[1],

              x_0,

              ref beta,

              u_0);



            // A*A' is stored as its upper triangle, and the DSS structure is declared symmetric to
            // match. The same factorisation serves both solves below, so the handle is deleted
            // only after the last one.
            SparseMatrix A = this.SelfMultTrans();

            double[] t_0 = new double[nRows];



            long pt = 0, e = 0;

            // The DSS calls must run in the order create, define structure, reorder, factor,
            // solve, delete; each works on the state that the previous one left behind the handle
            // pt. e carries the option value into each call and receives its return code.
            e = MKLNative.dss_create(ref pt, ref e);

            if(e != 0)

                throw new DSSError("dss_create returned " + e);

            e = MKLNative.MKL_DSS_SYMMETRIC;

            e = MKLNative.dss_define_structure(ref pt, ref e, A.RowPointers, ref A.nRows, ref A.nRows, A.Columns, ref A.nNonzero);

            if(e != 0)

                throw new DSSError("dss_define_structure returned " + e);

            e = MKLNative.MKL_DSS_AUTO_ORDER;

            e = MKLNative.dss_reorder(ref pt, ref e, null);

            if(e != 0)

                throw new DSSError("dss_reorder returned " + e);

            e = MKLNative.MKL_DSS_INDEFINITE;

            e = MKLNative.dss_factor_real(ref pt, ref e, A.Values);

            if(e != 0)

                throw new DSSError("dss_factor_real returned " + e);

            e = 0;

            int nrhs = 1;

            e = MKLNative.dss_solve_real(ref pt, ref e, u_0, ref nrhs, t_0);

            if(e != 0)

                throw new DSSError("dss_solve_real returned " + e);



            // x is the same array as x_0. The second mkl_dcsrmv call, with beta = 1, therefore
            // adds A'*t_0 onto the measured values in place.
            double[] x = x_0;

            char trans = 'T';

            double one = 1, one_1 = 1;

            char[] description = { 'G', '-', '-', 'F', '-', '-' };

            MKLNative.mkl_dcsrmv(

              ref trans,

              ref nRows,

              ref nCols,

              ref one,

              description,

              Values,

              Columns,

              ref RowPointers[0],

              ref RowPointers[1],

              t_0,

              ref one_1,

              x);



            // With no free variables, the projected solution is the result and the solver handle
            // is released.
            if(m_d == 0) {

                e = 0;

                MKLNative.dss_delete(ref pt, ref e);

                return x;

            }



            e = 0;

            // All m_d right-hand sides are solved in one call with nrhs = m_d, reusing the
            // factorisation already in pt.
            nrhs = m_d;

            e = MKLNative.dss_solve_real(ref pt, ref e, B, ref nrhs, L);

            if(e != 0)

                throw new DSSError("dss_solve_real returned " + e);



            e = 0;

            e = MKLNative.dss_delete(ref pt, ref e);

            if(e != 0)

                throw new DSSError("dss_delete returned " + e);



            // C has one row per variable. Every row holds m_d terms for the unmeasured columns,
            // and rows of measured variables also hold a 1 on the diagonal. Example: nCols = 3 and
            // m_d = 2 give 3*2 + 1 = 7 terms.
            int cols_new = nCols * m_d + (nCols - m_d);

            double[] values_new = new double[cols_new];

            int[] columns_new = new int[cols_new];

            int[] pointers_new = new int[nCols + 1];

            int[] shifting_ptrs = new int[nCols];

            int this_pos = 0;

            // Row pointers follow from those per-row counts. shifting_ptrs starts as a 0-based
            // write cursor at each row's start.
            for(int i = 0; i < nCols; i++) {

                pointers_new[i] = this_pos + 1;

                shifting_ptrs[i] = this_pos;

                this_pos += m_d + (is_measured[i] ? 1 : 0);

            }

            pointers_new[nCols] = this_pos + 1;



            double[] b_i = new double[nRows], p_i = new double[nCols];

            char matdescra_transp_2 = 'T';

            double one_2 = 1,

              zero = 0;

            char[] matdescra_2 = new char[] { 'G', '-', '-', 'F', '-', '-' };

            // Columns j are visited in ascending order and each writes at most one term per row,
            // so every row of C receives its columns in ascending order. A measured column writes
            // only its diagonal 1; an unmeasured column writes a term in every row.
            for(int j = 0; j < nCols; j++)

                if(is_measured[j]) {

                    int i = j;

                    columns_new[shifting_ptrs[i]] = j + 1;

                    values_new[shifting_ptrs[i]] = 1.0;

                    shifting_ptrs[i]++;

                }

                else {

                    int k = variable_recalc[j];

                    // b_i is column k of L = (A*A')^-1 * B. A'*b_i, with beta = 0 so that p_i holds
                    // this variable alone, gives the effect of that free variable on every column.
                    for(int i = 0; i < nRows; i++)

                        b_i[i] = L[k * nRows + i];



                    MKLNative.mkl_dcsrmv(

                        ref matdescra_transp_2,

                        ref nRows,

                        ref nCols,

                        ref one_2,

                        matdescra_2,

                        Values,

                        Columns,

                        ref RowPointers[0],

                        ref RowPointers[1],

                        b_i,

                        ref zero,

                        p_i);



                    // Zero entries of p_i are stored as well, so C keeps exactly the layout that
                    // was counted above.
                    for(int i = 0; i < nCols; i++) {

                        columns_new[shifting_ptrs[i]] = j + 1;

                        values_new[shifting_ptrs[i]] = p_i[i];

                        shifting_ptrs[i]++;

                    }

                }

            for(int i = 0; i < nCols; i++)

                if(shifting_ptrs[i] + 1 != pointers_new[i + 1])

                    throw new InternalError(

                      "Конечное значение указателя "

                      + i

                      + "-й строки (считая от 0), равное "

                      + shifting_ptrs[i]

                      + ", не соответствует указателю начала следующей строки "

                      + (pointers_new[i + 1] - 1).ToString());



            // C is built with the general constructor, so DssSolution factors it as nonsymmetric.
            SparseMatrix C = new SparseMatrix(nCols, nCols, cols_new, columns_new, values_new, pointers_new);

            bool dss_success = C.DssSolution(x, out double[] z);

            if(!dss_success) {

                // When the factorisation or the solve fails, the tolerance-weighted result of
                // MinimumNormSolution is returned instead.
                z = this.MinimumNormSolution(y, x0, t0);

            }

            return z;

        }



        /// <summary>
        /// Solves this square matrix against y with the DSS routines, choosing symmetric or
        /// nonsymmetric structure from bSymm. Failures to create, define or reorder throw DSSError.
        /// A failed factorisation or solve releases the handle and returns false, so the caller can
        /// switch to another method. On success the handle is released and true is returned, with
        /// the solution in x.
        /// </summary>
        public bool DssSolution(double[] y, out double[] x) {

            if(nCols != nRows)

                throw new ImproperArgumentException("На входе в процедуру DssSolution допустима только квадратная матрица");



            x = new double[nRows];



            long pt = 0, e = 0;

            // pt is the solver handle. It starts at 0 and is filled in by dss_create before any
            // other call uses it.
            e = MKLNative.dss_create(ref pt, ref e);

            if(e != 0)

                throw new DSSError("dss_create returned " + e);

            e = bSymm ? MKLNative.MKL_DSS_SYMMETRIC : MKLNative.MKL_DSS_NON_SYMMETRIC;

            e = MKLNative.dss_define_structure(ref pt, ref e, this.RowPointers, ref this.nRows, ref this.nRows, this.Columns, ref this.nNonzero);

            if(e != 0)

                throw new DSSError("dss_define_structure returned " + e);

            e = MKLNative.MKL_DSS_AUTO_ORDER;

            e = MKLNative.dss_reorder(ref pt, ref e, null);

            if(e != 0)

                throw new DSSError("dss_reorder returned " + e);

            e = MKLNative.MKL_DSS_INDEFINITE;

            e = MKLNative.dss_factor_real(ref pt, ref e, this.Values);

            // A failed factorisation, for example on a singular matrix, is reported by returning
            // false instead of throwing.
            if(e != 0) {

                e = 0;

                MKLNative.dss_delete(ref pt, ref e);

                return false; // Нерешаемая матрица

            }



            e = 0;

            int nrhs = 1;

            e = MKLNative.dss_solve_real(ref pt, ref e, y, ref nrhs, x);

            if(e != 0) {

                e = 0;

                MKLNative.dss_delete(ref pt, ref e);

                return false;

            }



            e = 0;

            e = MKLNative.dss_delete(ref pt, ref e);

            if(e != 0)

                throw new DSSError("dss_delete returned " + e);

            return true;

        }



        /// <summary>
        /// Minimises the tolerance-weighted correction. With D = diag(t0) it computes u = y - A*x0,
        /// scales Values in place to A*D, solves (A*D)*(A*D)'*v = u and returns x = x0 +
        /// D*(A*D)'*v, so A*x = y whenever that system is solved. A zero tolerance zeroes its
        /// column, leaving x_i = x0_i. Example: x1 + x2 = 3 with x0 = {1, 1} and t0 = {1, 0} gives
        /// u = 1, v = 1 and x = {2, 1}. The attribute lets the catch blocks handle corrupted-state
        /// exceptions on the .NET Framework.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public double[] MinimumNormSolution(double[] y, double[] x0, double[] t0) {

            // Возвращает минимальное по норме решение системы A*X = Y, 
            // такое что |X_i - X0_i| <= T0_i

            // Т.е. при нулевых допусках T0_i решение должно в соответствующих

            // компонентах совпадать с X0_i

            if(y.Length != nRows)

                throw new ImproperArgumentException("Incorrect length of rhs array " + y.Length + " (must be " + nRows + ")");

            if(x0.Length != nCols)

                throw new ImproperArgumentException("Incorrect length of x0 array " + x0.Length + " (must be " + nCols + ")");

            if(t0.Length != nCols)

                throw new ImproperArgumentException("Incorrect length of t0 array " + t0.Length + " (must be " + nCols + ")");

            for(int i = 0; i < nCols; i++) {

                if(t0[i] < 0.0)

                    throw new ImproperArgumentException(

                      string.Format("Negative input tolerance {0:E3} for variable {1:D}", t0[i], i));

            }



            // Initialize runs before this method's first MKL call.
            MKLNative.Initialize();

            double[] u = new double[nRows];

            y.CopyTo(u, 0);

            char matdescra_transp = 'N';

            double alpha = -1.0, beta = 1.0;

            char[] matdescr = { 'G', '-', '-', 'F', '-', '-' };

            // alpha = -1 and beta = 1 make u = y - A*x0, the part of the right-hand side that x0
            // does not already satisfy.
            MKLNative.mkl_dcsrmv(

                ref matdescra_transp,

                ref nRows,

                ref nCols,

                ref alpha,

                matdescr,

                Values,

                Columns,

                ref RowPointers[0],

                ref RowPointers[1],

                x0,

                ref beta,

                u);



            // Copy of the unscaled values, restored after the solution is built or when the solver
            // fails, so the caller sees this matrix unchanged.
            double[] values_saved = new double[nNonzero];

            // Each term is multiplied by the tolerance of its column, which turns Values into A*D
            // for SelfMultTrans and for the final product below.
            this.Values.CopyTo(values_saved, 0);

            for(int i = 0; i < nNonzero; i++)

                Values[i] *= t0[Columns[i] - 1];



            SparseMatrix A = this.SelfMultTrans();

            int[] rows_aat = new int[A.nCols + 1];

            int[] cols_aat = new int[A.nNonzero];

            double[] vals_aat = new double[A.nNonzero];

            A.RowPointers.CopyTo(rows_aat, 0);

            A.Columns.CopyTo(cols_aat, 0);

            A.Values.CopyTo(vals_aat, 0);

            double[] v = new double[nRows];

            long pt = 0, e = 0;



            // Every DSS step that fails throws inside the try, so the catch below always runs when
            // the solve does not finish.
            try {

                e = MKLNative.dss_create(ref pt, ref e);

                if(e != 0)

                    throw new DSSError("dss_create returned " + e);

                e = MKLNative.MKL_DSS_SYMMETRIC;

                e = MKLNative.dss_define_structure(ref pt, ref e, rows_aat, ref A.nRows, ref A.nRows, A.Columns, ref A.nNonzero);

                if(e != 0)

                    throw new DSSError("dss_define_structure returned " + e);

                e = MKLNative.MKL_DSS_AUTO_ORDER;

                e = MKLNative.dss_reorder(ref pt, ref e, null);

                if(e != 0)

                    throw new DSSError("dss_reorder returned " + e);

                e = MKLNative.MKL_DSS_INDEFINITE;

                e = MKLNative.dss_factor_real(ref pt, ref e, vals_aat);

                if(e != 0)

                    throw new DSSError("dss_factor_real returned " + e);

                e = 0;

                int nrhs = 1;

                e = MKLNative.dss_solve_real(ref pt, ref e, u, ref nrhs, v);

                if(e != 0)

                    throw new DSSError("dss_solve_real returned " + e);

                e = 0;

                e = MKLNative.dss_delete(ref pt, ref e);

                if(e != 0)

                    throw new DSSError("dss_delete returned " + e);

            }

            catch(Exception ex) {

                // The handle is released and this matrix unscaled before the error is passed on.
                e = 0;

                MKLNative.dss_delete(ref pt, ref e);

                values_saved.CopyTo(this.Values, 0);

                throw new DSSError("Ошибка при вызове MKLNative:   \n" + ex.Message + "  \n" + ex.StackTrace);

            }

            catch { // Исключение из библиотеки

                throw new DSSError("Ошибка при вызове MKLNative");

            }



            char matdescra_transp_2 = 'T';

            double one_2 = 1.0, zero = 0.0;

            char[] matdescra_2 = new char[] { 'G', '-', '-', 'F', '-', '-' };

            double[] x = new double[this.nCols];

            Array.Clear(x, 0, x.Length);

            // Values are still scaled at this point, so this product is (A*D)'*v. Multiplying each
            // entry by t0 afterwards applies the second factor D.
            MKLNative.mkl_dcsrmv(

              ref matdescra_transp_2,

              ref nRows,

              ref nCols,

              ref one_2,

              matdescra_2,

              Values,

              Columns,

              ref RowPointers[0],

              ref RowPointers[1],

              v,

              ref zero,

              x);

            // Adding x0 turns the correction into the solution. A component with zero tolerance
            // receives exactly x0.
            for(int i = 0; i < this.nCols; i++)

                x[i] = x[i] * t0[i] + x0[i];



            // Восстанавливаем матрицу
            values_saved.CopyTo(this.Values, 0);



            return x;

        }



        /// <summary>
        /// Forms pinv(A)*B densely. Both matrices are converted to DenseMatrix, so memory and time
        /// follow the full dimensions, and the product is converted back, dropping exact zeros. The
        /// result has nCols rows and B.nCols columns.
        /// </summary>
        public SparseMatrix PseudoinverseMultipliedBy(SparseMatrix B) {

            if(B.nRows != this.nRows)

                throw new ImproperArgumentException("Invalid number of B's rows " + B.nRows + ", expected " + this.nRows);

            MKLNative.Initialize();
            return new SparseMatrix(this.ToDenseMatrix().Pseudoinverse() * new DenseMatrix(B));

        }

        /// <summary>
        /// Checks the vector sizes and hands the arrays to the native residual routine, which needs
        /// a scratch vector of 2*m + 2*n doubles. The symmetric variant receives only the order,
        /// since rows and columns match.
        /// </summary>
        public double[] CalculateResidualWithEnhancedPrecision(double[] x, double[] y) {

            // Calculates residual (y - A*x) in quadruple precision

            // Declaration:

            // subroutine calculate_residual_gen(m,n,pointerB,columns,values,x,y,residual,tmpvec)

            // integer, intent(in) :: m,n,pointerB(m),columns(*)

            // real(kind(1.d0)), intent(in) :: values(*),x(n),y(m)

            // real(kind(1.d0)), intent(out) :: residual(m),tmpvec(2*m+2*n)



            if(x.Length != this.nCols)

                throw new ImproperArgumentException(

                  "SparseMatrix.CalculateResidual: wrong vector x size " + x.Length + " (must be " + this.nCols + ")");

            if(y.Length != this.nRows)

                throw new ImproperArgumentException(

                  "SparseMatrix.CalculateResidual: wrong vector y size " + y.Length + " (must be " + this.nRows + ")");



            double[] residual = new double[this.nRows];

            double[] tmpvec = new double[2 * this.nRows + 2 * this.nCols];



            if(this.bSymm)

                EnhancedPrecision.CALCULATE_RESIDUAL_SYM(ref this.nRows, this.RowPointers, this.Columns, this.Values, x, y, residual, tmpvec);

            else

                EnhancedPrecision.CALCULATE_RESIDUAL_GEN(ref this.nRows, ref this.nCols, this.RowPointers, this.Columns, this.Values, x, y, residual, tmpvec);

            return residual;

        }



        //*************** MATRIX-VECTOR PRODUCT AND SIMILAR  *************************



        /// <summary>

        ///     Performs axpy operation ('alpha' * A * 'x' + 'beta' * 'y')

        /// </summary>

        /// <param name="transp">'N' or 'n' for normal operation, 'T' or 't' for transposed operation</param>

        /// <param name="alpha">Initial constant multiplier</param>

        /// <param name="x">Vector to be multiplied</param>

        /// <param name="beta">Constant multiplier at 'y'</param>

        /// <param name="y">Final term to be added (may be null)</param>

        /// <returns>axpy product</returns>

        public double[] Axpy(char transp, double alpha, double[] x, double beta, double[] y) {

            // Works out the result length from transp ('N' gives nRows, 'T' gives nCols) and
            // delegates to the overload that writes into a given array.
            int y_size;

            if(transp == 'N' || transp == 'n')

                y_size = this.nRows;

            else if(transp == 'T' || transp == 't')

                y_size = this.nCols;

            else

                throw new ImproperArgumentException("SparseMatrix.Axpy: wrong argument transp='" + transp + "'");
            double[] result = new double[y_size];
            Axpy(transp, alpha, x, beta, y, result);

            return result;

        }



        /// <summary>
        /// Writes alpha*op(A)*x + beta*y into result, where op is A or A'. y is copied into result
        /// first because mkl_dcsrmv updates its output in place as beta*result + alpha*op(A)*x.
        /// When y is null, result is cleared, so beta then has no effect. result may be longer than
        /// needed; entries past the used length are cleared only when y is null.
        /// </summary>
        public void Axpy(char transp, double alpha, double[] x, double beta, double[] y, double[] result) {

            int x_size, y_size;

            switch(transp) {

                case 'N':

                case 'n':

                    x_size = this.nCols;

                    y_size = this.nRows;

                    break;

                case 'T':

                case 't':

                    x_size = this.nRows;

                    y_size = this.nCols;

                    break;

                default:

                    throw new ImproperArgumentException("SparseMatrix.Axpy: wrong argument transp='" + transp + "'");

            }

            if(x.Length != x_size)

                throw new ImproperArgumentException("SparseMatrix.Axpy: wrong vector x size " + x.Length + " (must be " + x_size + ")");

            if(y != null && y.Length != y_size)

                throw new ImproperArgumentException("SparseMatrix.Axpy: wrong vector y size " + y.Length + " (must be " + y_size + ")");

            if(result.Length < y_size)

                throw new ImproperArgumentException("SparseMatrix.Axpy: wrong vector result size " + result.Length + " (must be at least " + y_size + ")");

            // Вместо переменного числа аргументов - условия
            if(y == null)

                Array.Clear(result, 0, result.Length);

            else

                y.CopyTo(result, 0);



            MKLNative.Initialize();

            double a = alpha, b = beta;

            // For a symmetric matrix, 'S' with 'U' and 'N' tells mkl_dcsrmv to read the stored
            // upper triangle, with a non-unit diagonal, as a full symmetric matrix. 'F' selects
            // 1-based indices in both cases.
            char[] MATDESCRA = new char[6];

            if(this.bSymm)

                MATDESCRA[0] = 'S';

            else

                MATDESCRA[0] = 'G';

            MATDESCRA[1] = 'U';

            MATDESCRA[2] = 'N';

            MATDESCRA[3] = 'F';

            MATDESCRA[4] = '-';

            MATDESCRA[5] = '-';

            // transp is passed through unchanged; both lower- and upper-case letters were accepted
            // above.
            MKLNative.mkl_dcsrmv(

                ref transp,

                ref this.nRows,

                ref this.nCols,

                ref a,

                MATDESCRA,

                this.Values,

                this.Columns,

                ref this.RowPointers[0],

                ref this.RowPointers[1],

                x,

                ref b,

                result);

        }



        /// <summary>
        /// Computes |A|*|x| term by term in managed code. result is cleared in full first. A
        /// symmetric matrix adds each off-diagonal term twice, once to its own row and once to the
        /// row named by its column. Example: stored upper term (1, 2) = -3 with x = {1, 2} adds 6
        /// to result[0] and 3 to result[1].
        /// </summary>
        public void AxByModule(double[] x, double[] result) {



            // Произведение модуля матрицы на модуль вектора.

            // result := |cMatrix| * |x|



            int x_size = nCols;

            int y_size = nRows;

            if(x.Length != x_size)

                throw new ImproperArgumentException("SparseMatrix.AxByModule: wrong vector x size " + x.Length + " (must be " + x_size + ")");

            if(result.Length < y_size)

                throw new ImproperArgumentException("SparseMatrix.AxByModule: wrong vector result size " + result.Length + " (must be at least " + y_size + ")");



            // Обнуляем вектор результата.

            Array.Clear(result, 0, result.Length);



            // Основной цикл.

            if(bSymm) {

                // Хранится верхний треугольник, нижний учитываем симметрично.
                for(int i = 0; i < nRows; i++)

                    for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++) {

                        int Row = Columns[j - 1] - 1;

                        result[i] += Math.Abs(Values[j - 1]) * Math.Abs(x[Row]);

                        if(Row != i)

                            result[Row] += Math.Abs(Values[j - 1]) * Math.Abs(x[i]);

                    }
            }

            else // не симметричная матрица

            {

                // Проходим по ненулевым элементам матрицы.
                for(int i = 0; i < nRows; i++)

                    for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++) {

                        int Row = Columns[j - 1] - 1;

                        result[i] += Math.Abs(Values[j - 1]) * Math.Abs(x[Row]);

                    }

            }

        }



        //************ UTILITIES ******************************



        public int CountEmptyRows() {

            // Считает строки, в которых нет ни одного ненулевого элемента
            int i_er = 0;

            // For a symmetric matrix, a row whose only stored term is a zero counts as empty;
            // SelfMultTrans stores such zero diagonals for rows of the factor that have no terms.
            // A general row is empty when its two pointers are equal.
            for(int i = 0; i < this.nRows; i++)
                if(this.bSymm) {
                    if(

                      this.RowPointers[i + 1] == this.RowPointers[i] + 1

                      // Only one element
                      && this.Values[this.RowPointers[i] - 1] == 0

                      // With zero value
                    )

                        i_er++;
                }
                else {
                    if(this.RowPointers[i + 1] == this.RowPointers[i])

                        i_er++;
                }

            return i_er;

        }



        /// <summary>
        /// Uses CreateGraph, which gives -1 as both source and destination of a column with no
        /// terms. A column with one term has only one end at -1 and is not counted. A matrix that
        /// is not an incidence matrix makes CreateGraph throw NotAConnectionMatrixException, which
        /// is passed on.
        /// </summary>
        public int CountEmptyColumns() {

            // Считает столбцы, в которых нет ни одного ненулевого элемента

            int[] u_src, u_dst;

            this.CreateGraph(out u_src, out u_dst);

            int i_ec = 0;

            for(int i = 0; i < this.nCols; i++)

                if(u_src[i] < 0 && u_dst[i] < 0)

                    i_ec++;

            return i_ec;

        }



        /// <summary>
        /// Builds y = A*1 from a vector of ones, runs the dense Reconciliate on it with unit
        /// tolerances, and returns nRows minus the row count that call reports.
        /// </summary>
        public int CountLinearDependencies() {

            // Считает число линейных зависимостей в матрице

            int n_lin_dep;
            // Создаем вектор y = A*x для единичного вектора x
            double[] x_1 = new double[nCols];
            for(int i = 0; i < nCols; i++)
                x_1[i] = 1.0;
            double[] t_0 = new double[nCols];
            for(int i = 0; i < nCols; i++)
                t_0[i] = 1.0;
            double[] y_1 = Axpy('n', 1, x_1, 0, null);



            // Определяем независимые строки
            var full_op_mat = this.ToDenseMatrix();

            int[] column_recalc = new int[full_op_mat.nCols];
            Array.Clear(column_recalc, 0, column_recalc.Length);
            var x_2 = full_op_mat.Reconciliate(

              new Vector(y_1),

              new Vector(x_1),

              new Vector(t_0),

              column_recalc,

              out int full_row_num,
              false,
              out int full_column_num);

            n_lin_dep = nRows - full_row_num;
            return n_lin_dep;

        }





        /// <summary>
        /// Checks lengths and takes absolute tolerances. With exclude_zeros set, variables measured
        /// as exactly 0 that appear in more than one equation are removed together with their
        /// columns. Rows left without terms are dropped along with their y entries, the smaller
        /// system is solved, and the removed variables are returned as 0. When nothing is removed,
        /// the full system goes straight to the chosen solver.
        /// </summary>
        public double[] Reconciliate(

          double[] y, double[] x0, double[] tol, bool exclude_zeros, out int num_zeros, bool use_decomposition) {

            if(y.Length != this.nRows)

                throw new ImproperArgumentException(

                  "Length of y = "

                  + y.Length

                  + " does not match number of matrix rows "

                  + this.nRows);

            if(x0.Length != this.nCols)

                throw new ImproperArgumentException(

                  "Length of x0 = "

                  + x0.Length

                  + " does not match number of matrix columns "

                  + this.nCols);

            if(tol.Length != this.nCols)

                throw new ImproperArgumentException(

                  "Length of tol = "

                  + tol.Length

                  + " does not match number of matrix columns "

                  + this.nCols);



            double[] abs_tol = new double[this.nCols];

            for(int i = 0; i < this.nCols; i++) {

                abs_tol[i] = Math.Abs(tol[i]);

                // Without decomposition, tolerances below 1e-6 are raised to 1e-6, which keeps
                // every column of the scaled matrix in MinimumNormSolution nonzero. Example:
                // {-0.5, 0, 2e-7} becomes {0.5, 1e-6, 1e-6}; with decomposition it stays {0.5, 0,
                // 2e-7}, and the zero then selects the exact fit.
                if(abs_tol[i] < 1e-06 && !use_decomposition)

                    abs_tol[i] = 1e-06;

            }



            // Далее работа ведется с массивом abs_tol



            num_zeros = 0;



            int[] zero_recalc = null;

            if(exclude_zeros) {

                // Пробегаем по матрице и вычеркиваем переменные 
                // с нулевыми измеренными значениями
                int[] column_occupancy = new int[this.nCols];

                Array.Clear(column_occupancy, 0, column_occupancy.Length);



                for(int i = 0; i < this.nNonzero; i++)

                    column_occupancy[Columns[i] - 1]++;



                int new_n = 0;

                // zero_recalc reuses the occupancy array. Entry i is read before it is
                // overwritten, so each test still sees the count. Kept columns get consecutive
                // 1-based numbers and removed ones get 0. Example: x0 = {5, 0, 3, 0} with
                // occupancy {2, 2, 1, 2} gives {1, 0, 2, 0} and num_zeros = 2.
                zero_recalc = column_occupancy;

                for(int i = 0; i < this.nCols; i++)

                    if(x0[i] == 0 && column_occupancy[i] > 1)

                        zero_recalc[i] = 0;

                    else {

                        zero_recalc[i] = new_n + 1;

                        new_n++;

                    }

                num_zeros = this.nCols - new_n;

            }



            if(num_zeros == 0) {

                if(use_decomposition)

                    return MinimumNormSolutionDecomposed(y, x0, abs_tol);

                else

                    return MinimumNormSolution(y, x0, abs_tol);

            }



            double[] ret_x = new double[this.nCols];

            for(int i = 0; i < this.nCols; i++)

                ret_x[i] = 0.0;

            int num_nonexcluded = this.nCols - num_zeros;

            // If every variable was removed, the answer is all zeros and no solver runs.
            if(num_nonexcluded == 0)

                return ret_x;



            // Формируем новые матрицу A, tol и x_0 из строк, не отвечающих нулевым столбцам.

            double[] x_00 = new double[num_nonexcluded];

            double[] new_abs_tol = new double[num_nonexcluded];

            int k = 0;

            for(int i = 0; i < this.nCols; i++) {

                if(zero_recalc[i] != 0) {

                    x_00[k] = x0[i];

                    new_abs_tol[k] = abs_tol[i];

                    k++;

                }

            }

            if(k != num_nonexcluded)

                throw new InternalError(

                  string.Format("k != n when composing extraction matrix (k = {0:D}, n = {1:D})", k, num_nonexcluded));



            // The first pass counts the kept terms and the rows that still hold at least one. The
            // second pass copies them with columns renumbered through zero_recalc, which keeps
            // each row's columns ascending.
            int nz_nonexcluded = 0, m_nonexcluded = 0;

            for(int i = 0; i < this.nRows; i++) {

                int nz_thisrow = nz_nonexcluded;

                for(int j = this.RowPointers[i]; j < this.RowPointers[i + 1]; j++) {

                    int col = this.Columns[j - 1] - 1;

                    if(zero_recalc[col] != 0)

                        nz_nonexcluded++;

                }

                if(nz_nonexcluded != nz_thisrow)

                    m_nonexcluded++;

            }



            int[] new_row_ptrs = new int[m_nonexcluded + 1];

            int[] new_cols = new int[nz_nonexcluded];

            double[] new_vals = new double[nz_nonexcluded];

            double[] new_y = new double[m_nonexcluded];



            nz_nonexcluded = m_nonexcluded = 0;

            for(int i = 0; i < this.nRows; i++) {

                int nz_thisrow = nz_nonexcluded;

                for(int j = this.RowPointers[i]; j < this.RowPointers[i + 1]; j++) {

                    int col = this.Columns[j - 1] - 1;

                    if(zero_recalc[col] != 0) {

                        new_cols[nz_nonexcluded] = zero_recalc[col];

                        new_vals[nz_nonexcluded] = this.Values[j - 1];

                        nz_nonexcluded++;

                    }

                }

                if(nz_nonexcluded != nz_thisrow) {

                    // Есть ненулевые элементы в этой строке

                    new_row_ptrs[m_nonexcluded] = nz_thisrow + 1;

                    new_y[m_nonexcluded] = y[i];

                    m_nonexcluded++;

                }

            }



            new_row_ptrs[m_nonexcluded] = nz_nonexcluded + 1;



            if(m_nonexcluded != new_y.Length)

                throw new InternalError(

                  string.Format(

                      "m != previously calculated m when composing extraction matrix (m = {0:D}, m prev = {1:D})",

                      m_nonexcluded,

                      new_y.Length));

            if(nz_nonexcluded != new_vals.Length)

                throw new InternalError(

                  string.Format(

                      "nz != previously calculated nz when composing extraction matrix (nz = {0:D}, nz prev = {1:D})",

                      nz_nonexcluded,

                      new_vals.Length));

            // Built with the general constructor, so the reduced layout is checked before it is
            // solved.
            var extracted = new SparseMatrix(m_nonexcluded, num_nonexcluded, nz_nonexcluded, new_cols, new_vals, new_row_ptrs);

            double[] ret_x_nonexcluded = use_decomposition

              ? extracted.MinimumNormSolutionDecomposed(new_y, x_00, new_abs_tol)

              : extracted.MinimumNormSolution(new_y, x_00, new_abs_tol);

            // The reduced solution is scattered back in column order; k must follow the 1-based
            // numbers in zero_recalc exactly.
            k = 0;

            for(int i = 0; i < nCols; i++)

                if(zero_recalc[i] != 0) {

                    if(zero_recalc[i] - 1 != k)

                        throw new InternalError(

                          "column_recalc[" + i + "]-1 != k, " + (zero_recalc[i] - 1) + " vs " + k + ", when expanding to final solution");

                    ret_x[i] = ret_x_nonexcluded[k];

                    k++;

                }

            if(k != num_nonexcluded)

                throw new InternalError(string.Format("k != n when composing expanded solution (k = {0:D}, n = {1:D})", k, num_nonexcluded));



            return ret_x;

        }



        //***********************************************
        public double[] MinimumNormSolutionDecomposed_Old(double[] y, double[] x0, double[] t0) {

            // Criterion of exact reconciliation (exact fit of control values):
            // variables with zero tolerance t0_i are reconciled separately

            // Проверяем исходные данные
            int zeroes = 0;

            // Variables with zero tolerance are solved first, on a graph where ReduceAndFormMatrix
            // has merged the ends of every other edge, with unit tolerances around x0. The
            // remaining variables are then solved on the original equations, with the first
            // results moved to the right-hand side. Without zero tolerances this is just
            // MinimumNormSolution. Before each solve, ExcludeLinearDependencies and ReduceRHS
            // remove one dependent row from each closed component.
            for(int i = 0; i < nCols; i++) {

                if(t0[i] == 0)

                    zeroes++;

                if(t0[i] < 0.0)

                    throw new ImproperArgumentException(string.Format("Negative input tolerance {0:E3} for variable {1:D}", t0[i], i));

            }



            // If there are no zeros in tolerances we'll proceed by ordinary algorithm

            if(zeroes == 0)

                return this.MinimumNormSolution(y, x0, t0);



            // Formulate the matrix
            this.CreateGraph(out int[] sources, out int[] destinations);



            // exclude_edge is true for variables that have a tolerance. Those edges are contracted
            // away, so the first system holds only the zero-tolerance variables.
            bool[] exclude_edge = new bool[nCols];

            for(int i = 0; i < nCols; i++)

                exclude_edge[i] = !(t0[i] == 0);



            int[] nodes, edges;



            SparseMatrix C = this.ReduceAndFormMatrix(sources, destinations, exclude_edge, out nodes, out edges, y, out double[] q);



            // Form the solution of commercial difference
            double[] j_lim = new double[C.nCols];

            double[] tq = new double[C.nCols];

            // Формируем вектора и матрицу для решения задачи баланса из коммерческих разностей

            int k = 0;

            // edges[i] >= 0 is the 0-based column of a kept variable in C. Its starting value is
            // x0 and its tolerance 1.
            for(int i = 0; i < nCols; i++)

                if(edges[i] >= 0) {

                    j_lim[k] = x0[i];

                    tq[k] = 1.0;

                    k++;

                }

            if(k != C.nCols)

                throw new InternalError(

                  "k != C.nCols when preparing vectors for first solution, k = " + k + ", C.nCols = " + C.nCols);



            var C_1 = C.ExcludeLinearDependencies(out bool[] is_node_excluded);

            var q_1 = C.ReduceRHS(q, is_node_excluded);





            double[] z_1 = C_1.MinimumNormSolution(q_1, j_lim, tq);





            // Продолжаем формирование невязки

            int not_excluded = 0;

            int noncomm_nz = 0;

            // nodes is reused from this point: it now numbers the rows that contain at least one
            // excluded variable, with -1 for all other rows.
            for(int i = 0; i < nRows; i++) {

                int nbefore = noncomm_nz;

                for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++) {

                    int col = Columns[j - 1] - 1;

                    if(edges[col] < 0)

                        noncomm_nz++;

                }

                if(noncomm_nz > nbefore) {

                    nodes[i] = not_excluded;

                    not_excluded++;

                }

                else

                    nodes[i] = -1;

            }



            int[] noncomm_columns = new int[noncomm_nz];

            double[] noncomm_terms = new double[noncomm_nz];

            double[] noncomm_values = new double[not_excluded];

            for(int i = 0; i < nRows; i++)

                if(nodes[i] >= 0)

                    noncomm_values[nodes[i]] = y[i];



            noncomm_nz = 0;

            k = 0;



            int[] noncomm_row_ptrs = new int[not_excluded + 1];

            for(int i = 0; i < nRows; i++)

                if(nodes[i] >= 0) {

                    if(nodes[i] != k)

                        throw new InternalError(" nodes[" + i + "] != k (" + nodes[i] + " vs " + k + ") when creating the non-comm matrix");

                    noncomm_row_ptrs[k] = noncomm_nz + 1;

                    for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++) {

                        int col = Columns[j - 1] - 1;

                        // Excluded variables stay as unknowns of D, in columns -edges[col]
                        // (1-based). Kept variables move to the right-hand side using the first
                        // solution z_1.
                        if(edges[col] < 0) {

                            noncomm_columns[noncomm_nz] = -edges[col];

                            noncomm_terms[noncomm_nz] = Values[j - 1];

                            noncomm_nz++;

                        }

                        else

                            noncomm_values[k] -= Values[j - 1] * z_1[edges[col]];

                    }

                    k++;

                }

            noncomm_row_ptrs[not_excluded] = noncomm_nz + 1;



            if(noncomm_nz != noncomm_terms.Length)

                throw new InternalError(

                  "nz != noncomm_values.Length after forming second matrix, nz = " + noncomm_nz + ", noncomm_values.Length = " + noncomm_terms.Length);

            if(k != not_excluded)

                throw new InternalError(

                  " k != noncomm_m after forming second matrix, k = " + k + ", noncomm_m = " + not_excluded);





            // Формируем вектора для решения задачи баланса из некоммерческих разностей

            double[] noncomm_x0 = new double[nCols - C.nCols], noncomm_t0 = new double[nCols - C.nCols];

            k = 0;

            for(int i = 0; i < nCols; i++)

                if(edges[i] < 0) {

                    noncomm_x0[k] = x0[i];

                    noncomm_t0[k] = t0[i];

                    k++;

                }

            if(k != nCols - C.nCols)

                throw new InternalError(

                  "j != this.nCols - C.nCols ("

                  + k

                  + " vs "

                  + (nCols - C.nCols).ToString()

                  + ") when preparing matrix for reconciliation of noncommercial variables");

            SparseMatrix D = new SparseMatrix(not_excluded, nCols - C.nCols, noncomm_nz, noncomm_columns, noncomm_terms, noncomm_row_ptrs);

            var D_1 = D.ExcludeLinearDependencies(out bool[] is_noncomm_node_excluded);

            var noncomm_y_1 = D.ReduceRHS(noncomm_values, is_noncomm_node_excluded);



            double[] z_2 = D_1.MinimumNormSolution(noncomm_y_1, noncomm_x0, noncomm_t0);



            // Each variable takes its value from the system it belongs to: from z_2 at -edges[i] -
            // 1 if excluded, from z_1 at edges[i] if kept.
            double[] final_z = new double[nCols];

            for(int i = 0; i < nCols; i++)

                if(edges[i] < 0)

                    final_z[i] = z_2[-edges[i] - 1];

                else

                    final_z[i] = z_1[edges[i]];

            return final_z;

        }



        /// <summary>

        ///     Reconciles system matrix equation with matrix decomposition

        /// </summary>

        public double[] MinimumNormSolutionDecomposed(double[] y, double[] x0, double[] t0) {

            // Criterion of exact reconciliation (exact fit of control values):
            // variables with zero tolerance t0_i are reconciled separately

            // Проверяем исходные данные
            int zeroes = 0;

            // Same two-stage scheme as MinimumNormSolutionDecomposed_Old, but the first system
            // comes from ReduceToCommercialMatrix. There edges[i] > 0 gives a kept 1-based column,
            // a negative value marks an excluded variable, and 0 marks a variable dropped from
            // both systems, which keeps x0. Either stage may be missing: C is null when nothing is
            // left after reduction, and the second stage runs only if some variable has a
            // tolerance.
            for(int i = 0; i < nCols; i++) {

                if(t0[i] == 0)

                    zeroes++;

                if(t0[i] < 0.0)

                    throw new ImproperArgumentException(string.Format("Negative input tolerance {0:E3} for variable {1:D}", t0[i], i));

            }



            // If there are no zeros in tolerances we'll proceed by ordinary algorithm

            if(zeroes == 0)

                return MinimumNormSolution(y, x0, t0);



            // Формируем коммерческую подматрицу и выделяем некоммерческие рёбра
            bool[] exclude_edge = new bool[nCols];

            for(int i = 0; i < nCols; i++)

                exclude_edge[i] = !(t0[i] == 0);

            var C = ReduceToCommercialMatrix(exclude_edge, out int[] edges, out int[] nodes, y, out double[] q);

            // Формируем решение коммерческой разности
            double[] z_1 = null;

            if(C != null) {

                double[] j_lim = new double[C.nCols];

                double[] tq = new double[C.nCols];

                // Формируем вектора и матрицу для решения задачи баланса из коммерческих разностей

                int k = 0;

                // Kept columns must appear in increasing order with numbers 1, 2, 3 and so on; the
                // check requires edges[i] - 1 to equal the running count.
                for(int i = 0; i < nCols; i++)

                    if(edges[i] > 0) {

                        if(edges[i] - 1 != k)

                            throw new InternalError(

                              "edges[row]-1 != k when preparing vectors for first solution, k = "

                              + k

                              + ", edges[row] = "

                              + edges[i]);

                        j_lim[k] = x0[i];

                        tq[k] = 1.0;

                        k++;

                    }

                if(k != C.nCols)

                    throw new InternalError(

                      "k != C.nCols when preparing vectors for first solution, k = " + k + ", C.nCols = " + C.nCols);



                var C_1 = C.ExcludeLinearDependencies(out bool[] is_node_excluded);

                var q_1 = C.ReduceRHS(q, is_node_excluded);

                // Kept variables are solved with unit tolerances around x0, so each of them
                // carries the same weight in the correction.
                z_1 = C_1.MinimumNormSolution(q_1, j_lim, tq);

            }



            // Продолжаем формирование невязки

            int noncomm_count = 0;

            for(int i = 0; i < nCols; i++) {

                if(edges[i] < 0)

                    noncomm_count++;

                else if(edges[i] > 0 && C == null)

                    throw new InternalError("Null comm matrix while edges[" + i + "]>0 (" + edges[i] + ")");

            }

            double[] z_2 = null;

            if(noncomm_count > 0) {



                int noncomm_m = 0;

                int noncomm_nz = 0;

                // nodes_2 numbers the rows that contain an excluded variable. Rows without one do
                // not enter the second system.
                int[] nodes_2 = new int[nRows];

                for(int i = 0; i < nRows; i++) {

                    int nbefore = noncomm_nz;

                    for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++) {

                        int col = Columns[j - 1] - 1;

                        if(edges[col] < 0) noncomm_nz++;

                    }

                    if(noncomm_nz > nbefore) {

                        nodes_2[i] = noncomm_m;

                        noncomm_m++;

                    }

                    else nodes_2[i] = -1;

                }



                double[] noncomm_values = new double[noncomm_m];

                for(int i = 0; i < nRows; i++) if(nodes_2[i] >= 0) noncomm_values[nodes_2[i]] = y[i];



                int[] noncomm_columns = new int[noncomm_nz];

                double[] noncomm_terms = new double[noncomm_nz];



                int[] noncomm_row_ptrs = new int[noncomm_m + 1];



                int k = 0;



                noncomm_nz = 0;

                for(int i = 0; i < nRows; i++)

                    if(nodes_2[i] >= 0) {

                        if(nodes_2[i] != k)

                            throw new InternalError(" nodes[" + i + "] != k (" + nodes_2[i] + " vs " + k + ") when creating the non-comm matrix");

                        noncomm_row_ptrs[k] = noncomm_nz + 1;

                        for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++) {

                            int col = Columns[j - 1] - 1;

                            // Known values move to the right-hand side: z_1 for kept variables and
                            // x0 for dropped ones. Example: a row with y = 10, excluded a (+1),
                            // kept b (-1, z_1 = 4) and dropped c (+1, x0 = 2) becomes a = 10 + 4 -
                            // 2 = 12.
                            if(edges[col] < 0) {

                                noncomm_columns[noncomm_nz] = -edges[col];

                                noncomm_terms[noncomm_nz] = Values[j - 1];

                                noncomm_nz++;

                            }

                            else if(edges[col] > 0) noncomm_values[k] -= Values[j - 1] * z_1[edges[col] - 1];

                            else noncomm_values[k] -= Values[j - 1] * x0[col];

                        }

                        k++;

                    }

                noncomm_row_ptrs[noncomm_m] = noncomm_nz + 1;



                if(noncomm_nz != noncomm_terms.Length)

                    throw new InternalError(

                      "nz != noncomm_values.Length after forming second matrix, nz = " + noncomm_nz + ", noncomm_values.Length = " + noncomm_terms.Length);

                if(k != noncomm_m)

                    throw new InternalError(

                      " k != noncomm_m after forming second matrix, k = " + k + ", noncomm_m = " + noncomm_m);



                // Формируем вектора для решения задачи баланса из некоммерческих разностей

                double[] noncomm_x0 = new double[noncomm_count], noncomm_t0 = new double[noncomm_count];

                k = 0;

                for(int i = 0; i < nCols; i++)

                    if(edges[i] < 0) {

                        noncomm_x0[k] = x0[i];

                        noncomm_t0[k] = t0[i];

                        k++;

                    }

                if(k != noncomm_count)

                    throw new InternalError(

                      "j != noncomm_n (" + k + " vs " + noncomm_count + ") when preparing matrix for reconciliation of noncommercial variables");



                SparseMatrix D = new SparseMatrix(noncomm_m, noncomm_count, noncomm_nz, noncomm_columns, noncomm_terms, noncomm_row_ptrs);

                var D_1 = D.ExcludeLinearDependencies(out bool[] is_noncomm_node_excluded);

                var noncomm_y_1 = D.ReduceRHS(noncomm_values, is_noncomm_node_excluded);



                z_2 = D_1.MinimumNormSolution(noncomm_y_1, noncomm_x0, noncomm_t0);

            }



            // Dropped variables keep their measured value x0.
            double[] final_z = new double[nCols];

            for(int i = 0; i < nCols; i++)

                if(edges[i] < 0) final_z[i] = z_2[-edges[i] - 1];

                else if(edges[i] > 0) final_z[i] = z_1[edges[i] - 1];

                else final_z[i] = x0[i];

            return final_z;

        }

        /// <summary>

        ///     Counts components in directed graph basing on incidence matrix

        /// </summary>

        public int CountComponents() {

            // Keeps only the component count and discards the other outputs of GetComponents.
            int num_comp;

            GetComponents(out num_comp, out _, out _, out _);

            return num_comp;

        }



        /// <summary>

        ///     Decomposes directed graph basing on incidence matrix

        /// </summary>

        public int[] GetComponents(out int num_comp, out int[] src, out int[] dst, out int[] last_node_of_comp) {

            // Needs an incidence matrix: CreateGraph supplies each edge's ends and throws
            // NotAConnectionMatrixException otherwise. Symmetric storage is refused outright.
            if(bSymm)

                throw new ImproperArgumentException("Operation not supported for a symmetric matrix");

            this.CreateGraph(out src, out dst);

            // node_status holds each row's component number, -1 until the row is visited.
            // stack_of_nodes is used as a first-in first-out queue: stack_ptr reads from it,
            // stack_head appends to it, and each row is appended once, so nRows slots suffice.
            int[] node_status = new int[nRows];

            for(int i = 0; i < nRows; i++)

                node_status[i] = -1;



            int[] stack_of_nodes = new int[nRows];

            int stack_head = 0, stack_ptr = 0;

            num_comp = 0;



            int next_searched = 0;

            do {

                node_status[next_searched] = num_comp;

                stack_of_nodes[stack_head] = next_searched;

                stack_head++;



                while(stack_ptr < stack_head) {

                    int i_curr = stack_of_nodes[stack_ptr];

                    stack_ptr++;



                    // A positive term means this row is the edge's destination, so the neighbour
                    // is the source; otherwise this row is the source and the neighbour is the
                    // destination. An external end (-1) adds no neighbour.
                    for(int j = RowPointers[i_curr]; j < RowPointers[i_curr + 1]; j++) {

                        int column = Columns[j - 1] - 1;

                        if(Values[j - 1] > 0) {

                            if(dst[column] != i_curr)

                                throw new InternalError("dst[column] != i_curr, dst[" + (column) + "] = " + dst[column] + ", i_curr = " + i_curr);

                            if(src[column] >= 0)

                                if(node_status[src[column]] == -1) {

                                    node_status[src[column]] = num_comp;

                                    stack_of_nodes[stack_head] = src[column];

                                    stack_head++;

                                }

                        }

                        else {

                            if(src[column] != i_curr)

                                throw new InternalError("src[column] != i_curr, src[" + (column) + "] = " + src[column] + ", i_curr = " + i_curr);

                            if(dst[column] >= 0)

                                if(node_status[dst[column]] == -1) {

                                    node_status[dst[column]] = num_comp;

                                    stack_of_nodes[stack_head] = dst[column];

                                    stack_head++;

                                }

                        }

                    }

                }

                num_comp++;



                // The next search starts at the lowest unvisited row, so components are numbered
                // in the order of their lowest rows.
                next_searched = -1;

                for(int i = 0; i < nRows; i++)

                    if(node_status[i] == -1) {

                        next_searched = i;

                        break;

                    }

            } while(next_searched >= 0);



            // Rows sit in the queue grouped by component, in discovery order, so the last write
            // for each component leaves its last-discovered row.
            last_node_of_comp = new int[num_comp];

            for(int i = 0; i < nRows; i++)

                last_node_of_comp[node_status[stack_of_nodes[i]]] = stack_of_nodes[i];



            return node_status;

        }



        /// <summary>

        ///     Расчленение графа на связные части и формирование матриц для каждой связной части.

        ///     Матрица должна быть форматом узлы-на-рёбра.

        /// </summary>

        /// <param name="comp_of_edges">Что за часть графа (номер с 0) для каждого исходного ребра</param>

        /// <returns>Части исходной матрицы</returns>

        public SparseMatrix[] ExtractComponents(out int[] comp_of_edges) {

            // Labels components the way GetComponents does and gives each edge the component of
            // either end; edges with no ends get -1 and are dropped. It then collects
            // per-component source and destination lists and rebuilds each part through the
            // edge-list constructor, which renumbers nodes compactly in ascending order. With a
            // single component this matrix itself is returned, so changes made to the result
            // change this object.
            if(bSymm)

                throw new ImproperArgumentException("Operation not supported for a symmetric matrix");

            bool row_ids_exist = (RowIds != null && ColIds != null);

            /*

             * НИТКА-1. Разметка компонент связности.

             */



            // Одномерный вектор с номером компоненты для каждого ребра

            comp_of_edges = new int[nCols];

            CreateGraph(out int[] src, out int[] dst);



            // Вектор с метками вершин. -1 - ещё не просмотренная вершина.

            int[] comp_of_nodes = new int[nRows];

            for(int i = 0; i < nRows; i++)

                comp_of_nodes[i] = -1;



            // Стек. StackHead - индекс очередного положения, куда мы запишем вершину. Sp - указатель на вершину.

            int[] stack_of_nodes = new int[nRows];

            int stack_head = 0;

            int sp = 0;



            int comp = 0;

            int next_searched = 0;



            int this_node, i_curr, i_prev;

            int[] comp_of_edges_tmp, num_edges_of_comp;

            int[][] src_of_comp, dst_of_comp;

            int index;

            int[][] ids_of_edges_of_comp;

            int[] num_rows_of_comp;

            int[][] ids_of_rows_of_comp;



            do {

                comp_of_nodes[next_searched] = comp;



                stack_of_nodes[stack_head] = next_searched;

                stack_head++;



                // Добавляем вершины, входящие в данный компонент

                while(sp < stack_head) {

                    // Отдаем очередную вершину

                    i_curr = stack_of_nodes[sp];

                    sp++;



                    // Проставляем в стек всех нехоженых соседей

                    for(int j = RowPointers[i_curr]; j < RowPointers[i_curr + 1]; j++) {

                        int column = Columns[j - 1] - 1;

                        if(Values[j - 1] > 0) {

                            this_node = dst[column];

                            i_prev = src[column];

                        }

                        else {

                            this_node = src[column];

                            i_prev = dst[column];

                        }

                        // The row being expanded must be the edge end that the term's sign names;
                        // a mismatch means the column is not a consistent incidence column.
                        if(this_node != i_curr)

                            throw new InternalError("this_node != i_curr, src/dst[" + (column) + "] = " + this_node + ", i_curr = " + i_curr);

                        if(i_prev < 0)

                            continue;

                        // A neighbour already labelled with another component would mean the
                        // labelling went wrong, so it is reported as an internal error.
                        if(comp_of_nodes[i_prev] == -1) {

                            comp_of_nodes[i_prev] = comp;

                            stack_of_nodes[stack_head] = i_prev;

                            stack_head++;

                        }

                        else if(comp_of_nodes[i_prev] != comp)

                            throw new InternalError("Component " + comp + " mixed up with " + comp_of_nodes[i_prev]);

                    }

                }



                comp++;



                // Ищем следующую необойденную вершину

                next_searched = -1;

                for(int i = 0; i < nRows; i++)

                    if(comp_of_nodes[i] == -1) {

                        next_searched = i;

                        break;

                    }

            } while(next_searched >= 0);



            /*

             * НИТКА-2. Формирование подграфов.

             */



            // Подматрицы в терминах смежности

            var res_matrix = new SparseMatrix[comp];



            if(comp == 1) {

                /* Если в графе всего одна компонента то целесообразно вернуть ссылку на

                 * оригинальный объект

                 */

                res_matrix[0] = this;



                // И не забыть вернуть вектор с метками компоненты для всех рёбер.

                Array.Clear(comp_of_edges, 0, comp_of_edges.Length);



                return res_matrix;

            }



            // Both ends of an edge must lie in the same component. An edge with one external end
            // takes the component of its other end.
            for(int i = 0; i < nCols; i++) {

                if(src[i] >= 0) {

                    if(dst[i] >= 0 && comp_of_nodes[src[i]] != comp_of_nodes[dst[i]])

                        throw new InternalError(

                          "Two nodes ("

                          + src[i]

                          + ", "

                          + dst[i]

                          + ") connected by edge "

                          + i

                          + " are marked as belonging to different components ("

                          + comp_of_nodes[src[i]]

                          + ", "

                          + comp_of_nodes[dst[i]]

                          + ")");

                    comp_of_edges[i] = comp_of_nodes[src[i]];

                }

                else if(dst[i] >= 0)

                    comp_of_edges[i] = comp_of_nodes[dst[i]];

                else

                    comp_of_edges[i] = -1;

            }



            num_edges_of_comp = new int[comp];

            Array.Clear(num_edges_of_comp, 0, num_edges_of_comp.Length);

            for(int i = 0; i < nCols; i++)

                if(comp_of_edges[i] >= 0)

                    num_edges_of_comp[comp_of_edges[i]]++;



            if(row_ids_exist)

                ids_of_edges_of_comp = new int[comp][]; // Нужно только в одном случае

            else

                ids_of_edges_of_comp = null;

            src_of_comp = new int[comp][];

            dst_of_comp = new int[comp][];

            // The count array is reused as per-component write cursors once its values have sized
            // the new arrays. It is reused again below to count rows per component.
            comp_of_edges_tmp = num_edges_of_comp; // Переносим память

            for(index = 0; index < comp; index++) {

                src_of_comp[index] = new int[num_edges_of_comp[index]];

                dst_of_comp[index] = new int[num_edges_of_comp[index]];

                if(row_ids_exist)

                    ids_of_edges_of_comp[index] = new int[num_edges_of_comp[index]];

                comp_of_edges_tmp[index] = 0;

            }



            for(int i = 0; i < nCols; i++) {

                index = comp_of_edges[i];

                if(index >= 0) {

                    src_of_comp[index][comp_of_edges_tmp[index]] = src[i];

                    dst_of_comp[index][comp_of_edges_tmp[index]] = dst[i];

                    if(row_ids_exist)

                        ids_of_edges_of_comp[index][comp_of_edges_tmp[index]] = ColIds[i];

                    comp_of_edges_tmp[index]++;

                }

            }

            for(index = 0; index < comp; index++)

                if(comp_of_edges_tmp[index] != src_of_comp[index].Length)

                    throw new InternalError(

                      "At component "

                      + index

                      + " of "

                      + comp

                      + ", final value of shifting pointer "

                      + comp_of_edges_tmp[index]

                      + " instead of "

                      + src_of_comp[index].Length);



            num_rows_of_comp = num_edges_of_comp; // Переносим память

            if(row_ids_exist) {

                Array.Clear(num_rows_of_comp, 0, num_rows_of_comp.Length);

                for(int i = 0; i < nRows; i++)

                    num_rows_of_comp[comp_of_nodes[i]]++;



                ids_of_rows_of_comp = new int[comp][];



                for(index = 0; index < comp; index++) {

                    ids_of_rows_of_comp[index] = new int[num_rows_of_comp[index]];

                    comp_of_edges_tmp[index] = 0;

                }

                // Row identifiers are gathered in ascending row order, the same order in which the
                // edge-list constructor numbers a component's nodes, so identifier k belongs to
                // row k of the part.
                for(int i = 0; i < nRows; i++) {

                    index = comp_of_nodes[i];

                    ids_of_rows_of_comp[index][comp_of_edges_tmp[index]] = RowIds[i];

                    comp_of_edges_tmp[index]++;

                }

            }

            else

                ids_of_rows_of_comp = null;



            for(index = 0; index < comp; index++) {

                // Original node numbers are passed in, and the constructor compresses them into
                // 0-based rows of the part.
                res_matrix[index] = new SparseMatrix(src_of_comp[index], dst_of_comp[index]);

                if(row_ids_exist) {

                    res_matrix[index].RowIds = ids_of_rows_of_comp[index];

                    res_matrix[index].ColIds = ids_of_edges_of_comp[index];

                }

            }



            return res_matrix;

        }



        /// <summary>

        ///     Проходит по матрице и вводит дополнительные линейные зависимости

        ///     между исходящими потоками узлов согласно их долям, чтобы

        ///     уменьшить число независимо изменяющихся величин.

        /// </summary>

        /// <param name="flow_shares">Массив долей потоков, суммарно должен давать 1 для каждого узла</param>

        public SparseMatrix Create1DofMatrix(double[] flow_shares) {

            // First pass sizes the result. A node with num outgoing edges (negative terms) adds
            // num - 1 rows of num terms each, and the set of inflows from outside is handled the
            // same way. With nothing to add, this matrix itself is returned.
            int num_extra_rows = 0;

            int num_extra_nz = 0;

            int num_max = 0;



            for(int i = 0; i < nRows; i++) {

                int num = 0;

                for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++)

                    if(Values[j - 1] < 0)

                        num++;

                if(num > 1) {

                    num_extra_rows += (num - 1);

                    num_extra_nz += (num - 1) * num;

                    if(num_max < num)

                        num_max = num;

                }

            }



            int[] src, dst;

            CreateGraph(out src, out dst);

            int num_comp_in = 0;

            for(int i = 0; i < nCols; i++)

                if(src[i] < 0)

                    num_comp_in++;

            if(num_comp_in > 1) {

                num_extra_rows += (num_comp_in - 1);

                num_extra_nz += (num_comp_in - 1) * num_comp_in;

                if(num_max < num_comp_in)

                    num_max = num_comp_in;

            }



            if(num_extra_rows == 0) // Дополнительных зависимостей нет - изменять нечего

                return this;



            // Shares are validated only when rows will actually be added.
            this.CheckFlowSharesArray(flow_shares, src, dst);



            const int num_extra_row_ptrs = 1;



            int[] new_row_ptrs = new int[nRows + num_extra_rows + num_extra_row_ptrs];

            int[] new_cols = new int[nNonzero + num_extra_nz];

            double[] new_vals = new double[nNonzero + num_extra_nz];

            // The original rows are copied unchanged and the extra rows follow them. The original
            // last pointer is overwritten by the start of the first extra row, which has the same
            // value, nNonzero + 1.
            RowPointers.CopyTo(new_row_ptrs, 0);

            Columns.CopyTo(new_cols, 0);

            Values.CopyTo(new_vals, 0);

            int[] ext_cols = new int[num_max];



            num_extra_rows = num_extra_nz = 0;



            for(int i = 0; i < nRows; i++) {

                int num = 0;

                for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++)

                    if(Values[j - 1] < 0) {

                        // ext_cols collects the node's outgoing columns in ascending order, which
                        // keeps the columns of the extra rows ascending.
                        ext_cols[num] = Columns[j - 1] - 1;

                        num++;

                    }

                if(num < 2)

                    continue;



                // Extra row j ties edge j to its share z of the node's total outflow: coefficient
                // 1 - z on edge j and -z on the others, i.e. x_j - z*(sum of outflows) = 0.
                // Example: shares 0.25 and 0.75 on edges a and b give 0.75*a - 0.25*b = 0, so a is
                // a quarter of a + b. The last edge gets no row because, with shares summing to 1,
                // it would be the sum of the others.
                for(int j = 0; j < num - 1; j++) {

                    new_row_ptrs[nRows + num_extra_rows] = nNonzero + num_extra_nz + 1;

                    num_extra_rows++;

                    double z = flow_shares[ext_cols[j]];

                    for(int k = 0; k < num; k++) {

                        new_cols[nNonzero + num_extra_nz] = ext_cols[k] + 1;

                        new_vals[nNonzero + num_extra_nz] = (k == j ? 1 - z : -z);

                        num_extra_nz++;

                    }

                }

            }



            // Inflows from outside (columns with no source node) are tied together the same way,
            // each to its share of the total inflow.
            int num_comp_out = 0;

            for(int i = 0; i < nCols; i++)

                if(src[i] < 0) {

                    ext_cols[num_comp_out] = i;

                    num_comp_out++;

                }

            for(int j = 0; j < num_comp_out - 1; j++) {

                new_row_ptrs[nRows + num_extra_rows] = nNonzero + num_extra_nz + 1;

                num_extra_rows++;

                double z = flow_shares[ext_cols[j]];

                for(int k = 0; k < num_comp_out; k++) {

                    new_cols[nNonzero + num_extra_nz] = ext_cols[k] + 1;

                    new_vals[nNonzero + num_extra_nz] = (k == j ? 1 - z : -z);

                    num_extra_nz++;

                }

            }



            new_row_ptrs[nRows + num_extra_rows] = nNonzero + num_extra_nz + 1;



            if(nRows + num_extra_rows != new_row_ptrs.Length - 1)

                throw new InternalError(

                  "Final number of added rows "

                  + num_extra_rows

                  + " does not match calculated number of added rows "

                  + (new_row_ptrs.Length - 1 - nRows));

            if(nNonzero + num_extra_nz != new_cols.Length)

                throw new InternalError(

                  "Final number of added nonzeroes "

                  + num_extra_nz

                  + " does not match calculated number of added nonzeroes "

                  + (new_cols.Length - nNonzero));



            return new SparseMatrix(nRows + num_extra_rows, nCols, nNonzero + num_extra_nz, new_cols, new_vals, new_row_ptrs);

        }



        /// <summary>
        /// Checks that each share lies in [0, 1], that the shares of each row's outgoing edges sum
        /// to 1 within 1e-4, and that the shares of inflows from outside also sum to 1 within 1e-4.
        /// Any failure throws ImproperArgumentException naming the node or flow.
        /// </summary>
        public void CheckFlowSharesArray(double[] flow_shares, int[] src, int[] dst) {

            if(flow_shares.Length != nCols)

                throw new ImproperArgumentException(

                  "Length of flow_shares " + flow_shares.Length + " does not match number of columns " + nCols);

            for(int i = 0; i < nCols; i++)

                if(flow_shares[i] < 0 || flow_shares[i] > 1)

                    throw new ImproperArgumentException(

                      "Share for flow "

                      + i

                      + " from node "

                      + src[i]

                      + " (0-based) has incorrect value "

                      + flow_shares[i].ToString("E5"));



            for(int i = 0; i < nRows; i++) {

                int count = 0;

                double sum = 0;

                for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++)

                    if(Values[j - 1] < 0) {

                        int col = Columns[j - 1] - 1;

                        sum += flow_shares[col];

                        count++;

                    }

                if(Math.Abs(sum - 1.0) > 1e-4)

                    throw new ImproperArgumentException(

                      "Sum of "

                      + count

                      + " outbound flow shares from node "

                      + i

                      + " (0-based) is not 1 (equals "

                      + sum.ToString("E5")

                      + ").");

            }



            int num_external = 0;

            double sum_external = 0;

            for(int i = 0; i < nCols; i++)

                if(src[i] < 0) {

                    num_external++;

                    sum_external += flow_shares[i];

                }

            if(Math.Abs(sum_external - 1.0) > 1e-4)

                throw new ImproperArgumentException(

                  "Sum of "

                  + num_external

                  + " inbound external flow shares is not 1 (equals "

                  + sum_external.ToString("E5")

                  + ").");

        }



        /// <summary>
        /// Rewrites shares in place, node by node. If no outgoing share of a node lies outside [0,
        /// 1], or the valid ones already sum to more than 1, all of them become equal: 0.2 and 0.8
        /// both become 0.5. Otherwise the out-of-range shares split what the valid ones leave: a
        /// valid 0.3 with two invalid shares gives each invalid one 0.35. Inflows from outside are
        /// repaired by the same rule. Nodes with no outgoing edges are skipped.
        /// </summary>
        public void RepairFlowSharesArray(double[] flow_shares, int[] src, int[] dst) {

            if(flow_shares.Length != nCols)

                throw new ImproperArgumentException(

                  "Length of flow_shares " + flow_shares.Length + " does not match number of columns " + nCols);



            for(int i = 0; i < nRows; i++) {

                int count = 0;

                double sum = 0;

                int num_bad = 0;

                for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++)

                    if(Values[j - 1] < 0) {

                        int col = Columns[j - 1] - 1;

                        if(flow_shares[col] >= 0 && flow_shares[col] <= 1)

                            sum += flow_shares[col];

                        else

                            num_bad++;

                        count++;

                    }

                if(count == 0)

                    continue;

                if(num_bad == 0 || sum > 1) {

                    double z = 1.0 / count;

                    for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++)

                        if(Values[j - 1] < 0) {

                            int col = Columns[j - 1] - 1;

                            flow_shares[col] = z;

                        }

                }

                else {

                    double z = (1 - sum) / num_bad;

                    for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++)

                        if(Values[j - 1] < 0) {

                            int col = Columns[j - 1] - 1;

                            if(flow_shares[col] < 0 || flow_shares[col] > 1)

                                flow_shares[col] = z;

                        }

                }

            }



            int num_external = 0;

            double sum_external = 0;

            int num_bad_external = 0;

            for(int i = 0; i < nCols; i++)

                if(src[i] < 0) {

                    if(flow_shares[i] >= 0 && flow_shares[i] <= 1)

                        sum_external += flow_shares[i];

                    else

                        num_bad_external++;

                    num_external++;

                }

            if(num_bad_external == 0 || sum_external > 1) {

                double z = 1.0 / num_external;

                for(int i = 0; i < nCols; i++)

                    if(src[i] < 0)

                        flow_shares[i] = z;

            }

            else {

                double z = (1 - sum_external) / num_bad_external;

                for(int i = 0; i < nCols; i++)

                    if(src[i] < 0) {

                        if(flow_shares[i] < 0 || flow_shares[i] > 1)

                            flow_shares[i] = z;

                    }

            }

        }



        /// <summary>

        ///     Excludes linear dependencies from the given matrix

        ///     (removes linearly dependent rows).
        /// </summary>

        /// <param name="is_node_excluded">Булевский массив, говорящий, что строка с таким номером выкинута</param>

        public SparseMatrix ExcludeLinearDependencies(out bool[] is_node_excluded) {

            // Finds connected components the way GetComponents does, then marks as closed every
            // component that no single-term (external) column touches. In a closed component each
            // column's two terms sum to zero, so its rows add up to zero and one row is redundant.
            // The highest-numbered row of each closed component is dropped and flagged in
            // is_node_excluded. A matrix that is not an incidence matrix, or that has no closed
            // component, is returned unchanged with no row flagged.
            is_node_excluded = new bool[nRows];

            for(int i = 0; i < nRows; i++)

                is_node_excluded[i] = false;

            if(bSymm)

                throw new ImproperArgumentException("Operation not supported for a symmetric matrix");

            // NB: nodes and edges are always 0-based !!!

            int[] src, dst;

            try {

                CreateGraph(out src, out dst);

            }

            catch(NotAConnectionMatrixException) {

                return this;

            }



            int[] node_status = new int[nRows];

            for(int i = 0; i < nRows; i++)

                node_status[i] = -1;



            int[] stack_of_nodes = new int[nRows];

            int stack_head = 0, stack_ptr = 0;

            int num_comp = 0;

            int this_node, i_prev;



            int next_searched = 0;

            do {

                node_status[next_searched] = num_comp;

                stack_of_nodes[stack_head] = next_searched;

                stack_head++;



                while(stack_ptr < stack_head) {

                    int i_curr = stack_of_nodes[stack_ptr];

                    stack_ptr++;



                    for(int j = RowPointers[i_curr]; j < RowPointers[i_curr + 1]; j++) {

                        int column = Columns[j - 1] - 1;

                        if(Values[j - 1] > 0) {

                            this_node = dst[column];

                            i_prev = src[column];

                        }

                        else {

                            this_node = src[column];

                            i_prev = dst[column];

                        }

                        if(this_node != i_curr)

                            throw new InternalError("this_node != i_curr, src/dst[" + (column) + "] = " + this_node + ", i_curr = " + i_curr);

                        if(i_prev < 0)

                            continue;

                        if(node_status[i_prev] == -1) {

                            node_status[i_prev] = num_comp;

                            stack_of_nodes[stack_head] = i_prev;

                            stack_head++;

                        }

                        else if(node_status[i_prev] != num_comp)

                            throw new InternalError("Component " + num_comp + " mixed up with " + node_status[i_prev]);

                    }

                }

                num_comp++;



                next_searched = -1;

                for(int i = 0; i < nRows; i++)

                    if(node_status[i] == -1) {

                        next_searched = i;

                        break;

                    }

            } while(next_searched >= 0);



            int[] comp_info = new int[num_comp];

            for(int i = 0; i < num_comp; i++)

                comp_info[i] = 0;



            // counter_of_edges and sum_of_values repeat the incidence test of CreateGraph, and
            // they also pick out the single-term columns that mark a component as open.
            int[] counter_of_edges = new int[nCols];

            double[] sum_of_values = new double[nCols];

            Array.Clear(sum_of_values, 0, sum_of_values.Length);

            for(int i = 0; i < nNonzero; i++) {

                int column = Columns[i] - 1;

                counter_of_edges[column]++;

                sum_of_values[column] += Values[i];

            }



            int num_bad_edges = 0;

            for(int i = 0; i < nCols; i++) {

                if(counter_of_edges[i] == 1) {

                    int main_node = src[i] >= 0 ? src[i] : dst[i];

                    if(main_node < 0)

                        throw new InternalError("Node " + i + " has no source and no destination");

                    // An edge with one end outside marks the component of its remaining end as
                    // open.
                    comp_info[node_status[main_node]]++;

                }

                else if(counter_of_edges[i] > 2 || sum_of_values[i] != 0)

                    num_bad_edges++;

            }



            if(num_bad_edges > 0)

                throw new NotAConnectionMatrixException(

                  "After counting components ("

                  + num_comp

                  + ") the matrix contains "

                  + num_bad_edges

                  + " variables that either enter into more than 2 equations "

                  + "or enter not with 1 and -1 coefficients");



            int[] comp_size = new int[num_comp];

            Array.Clear(comp_size, 0, comp_size.Length);

            for(int i = 0; i < nRows; i++)

                comp_size[node_status[i]]++;



            int num_comp_good = 0;

            int[] gid = new int[num_comp];

            for(int i = 0; i < num_comp; i++)

                if(comp_info[i] == 0) {

                    gid[i] = num_comp_good;

                    num_comp_good++;

                }

                else

                    gid[i] = -1;

            if(num_comp_good == 0)

                return this;

            int[] ind_aggr_node = new int[num_comp_good];

            for(int i = 0; i < num_comp_good; i++)

                ind_aggr_node[i] = -1;

            // The loop keeps the last row it meets, so the highest-numbered row of each closed
            // component is the one removed.
            for(int i = 0; i < nRows; i++) {

                int k = gid[node_status[i]];

                if(k >= 0)

                    ind_aggr_node[k] = i;

            }



            for(int i = 0; i < num_comp_good; i++)

                if(ind_aggr_node[i] < 0)

                    throw new InternalError("is_node_excluded[" + i + "] == -1 after forming is_node_excluded of length " + num_comp_good);

                else

                    is_node_excluded[ind_aggr_node[i]] = true;



            // The removed rows' terms are subtracted from nNonzero to size the new arrays.
            int num_nz = nNonzero;

            for(int i = 0; i < num_comp_good; i++)

                num_nz -= RowPointers[ind_aggr_node[i] + 1] - RowPointers[ind_aggr_node[i]];



            int num_rows = nRows - num_comp_good;

            int[] new_row_ptrs = new int[num_rows + 1];

            int[] new_cols = new int[num_nz];

            double[] new_values = new double[num_nz];

            num_nz = 0;

            num_rows = 0;

            for(int i = 0; i < nRows; i++)

                if(!is_node_excluded[i]) {

                    new_row_ptrs[num_rows] = num_nz + 1;

                    num_rows++;

                    for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++) {

                        new_cols[num_nz] = Columns[j - 1];

                        new_values[num_nz] = Values[j - 1];

                        num_nz++;

                    }

                }

            new_row_ptrs[num_rows] = num_nz + 1;

            if(num_rows != new_row_ptrs.Length - 1)

                throw new InternalError(

                  "new_m != new_row_ptrs.Length - 1 after excluding nodes, new_m = "

                  + num_rows

                  + ", new_row_ptrs.Length = "

                  + new_row_ptrs.Length);

            if(num_nz != new_cols.Length)

                throw new InternalError(

                  "new_nz != new_cols.Length after excluding nodes, new_nz = "

                  + num_nz

                  + ", new_cols.Length = "

                  + new_cols.Length);

            return new SparseMatrix(num_rows, nCols, num_nz, new_cols, new_values, new_row_ptrs);

        }



        /// <summary>

        ///     Formes the new right-hand side for the linear dependency-reduced matrix

        /// </summary>

        /// <param name="rhs">old right-hand side</param>

        public double[] ReduceRHS(double[] rhs, bool[] is_node_excluded) {

            // Keeps, in order, the entries of rhs whose rows were not excluded. A null flag array
            // returns rhs itself rather than a copy. rhs must have this matrix's row count, so the
            // call is made on the matrix before reduction.
            if(rhs.Length != nRows)

                throw new ImproperArgumentException("rhs.Length = " + rhs.Length + " != this.nRows = " + nRows);

            if(is_node_excluded == null)

                return rhs;



            int m = 0;

            for(int i = 0; i < nRows; i++)

                if(!is_node_excluded[i])

                    m++;



            double[] new_rhs = new double[m];

            m = 0;

            for(int i = 0; i < nRows; i++)

                if(!is_node_excluded[i]) {

                    new_rhs[m] = rhs[i];

                    m++;

                }



            if(m != new_rhs.Length)

                throw new InternalError("new_m = " + m + " != new_rhs.Length = " + new_rhs.Length);



            return new_rhs;

        }



        /// <summary>

        /// Функция выдает два массива с номерами узлов-источников и узлов-стоков дуг

        /// (сток или источник -1, если дуга внешняя).

        /// </summary>

        /// <param name="sources">массив номеров узлов-источников</param>

        /// <param name="destinations">массив номеров узлов-стоков</param>

        public void CreateGraph(out int[] sources, out int[] destinations) {

            // Recovers the edge list from an incidence matrix. A column with two terms that sum to
            // zero gives source = row of the negative term and destination = row of the positive
            // one. A column with one term is an edge from or to the outside, with -1 for the
            // missing end. An empty column gets -1 at both ends. Any column with more than two
            // terms, or with two that do not cancel, makes it throw NotAConnectionMatrixException.
            // Example: column {row 0: -1, row 2: +1} gives source 0 and destination 2.
            int[] count_node = new int[nCols];

            double[] count_coef = new double[nCols];

            Array.Clear(count_coef, 0, count_coef.Length);



            for(int i = 0; i < nNonzero; i++) {

                int col = Columns[i] - 1;

                count_node[col]++;

                count_coef[col] += Values[i];

            }



            int num_count_edge = 0;

            int num_in_out = 0;

            for(int i = 0; i < nCols; i++) {

                if(count_node[i] == 1) {

                    num_in_out++;

                }

                else if(count_node[i] > 2 || count_coef[i] != 0)

                    num_count_edge++;

            }



            if(num_count_edge > 0)

                throw new NotAConnectionMatrixException(

                  "Input matrix contains "

                  + num_count_edge

                  + " variables that either enter into more than 2 equations "

                  + "or enter not with 1 and -1 coefficients");



            int[] tmp_nodes1 = new int[nCols];

            int[] tmp_nodes2 = new int[nCols];



            for(int i = 0; i < nRows; i++)

                for(int j = RowPointers[i]; j < RowPointers[i + 1]; j++) {

                    int col = Columns[j - 1] - 1;

                    if(Values[j - 1] < 0) {

                        tmp_nodes1[col] = i;

                    }

                    else {

                        tmp_nodes2[col] = i;

                    }

                }



            for(int i = 0; i < nCols; i++)

                if(count_node[i] == 1) {

                    // A single positive term is an inflow, so its source is outside; a single
                    // negative term is an outflow, so its destination is outside.
                    if(count_coef[i] > 0) {

                        tmp_nodes1[i] = -1;

                    }

                    else

                        tmp_nodes2[i] = -1;

                }

                else if(count_node[i] == 0) {

                    tmp_nodes1[i] = -1;

                    tmp_nodes2[i] = -1;

                }



            sources = tmp_nodes1;

            destinations = tmp_nodes2;

        }



        /// <summary>
        /// Tries the graph contraction first. If the matrix is not an incidence matrix, it falls
        /// back to the dense row-combination method. Both fill edges with positive new column
        /// numbers for kept variables, negative values for excluded ones and 0 for dropped ones,
        /// and both return null when no system is left.
        /// </summary>
        public SparseMatrix ReduceToCommercialMatrix(

            bool[] exclude_edge, out int[] edges, out int[] nodes, double[] y, out double[] commercial_y) {

            try {

                return ReduceToCommercialMatrix_GraphMethod(

                    exclude_edge, out edges, out nodes, y, out commercial_y);

            }

            catch(NotAConnectionMatrixException) {

                return ReduceToCommercialMatrix_MatrixMethod(

                    exclude_edge, out edges, out nodes, y, out commercial_y);

            }

        }



        /// <summary>

        /// Изготовление матрицы из исходной, обнуление лишних столбцов

        /// и последующая сборка ненулевых столбцов и строк

        /// </summary>

        /// <param name="exclude_column">Массив булевских значений;

        /// должен иметь длину равную числу столбцов;

        /// true означает, что столбец надо исключить;

        /// false - в противном случае</param>

        /// <param name="columns">Массив длины равной числу столбцов матрицы;

        /// получит новые номера столбцов (с 1), 0 для пустых и отрицательные для исключенных</param>

        /// <param name="rows">Массив длины равной числу строк матрицы;

        /// получит новые номера строк (с 1) или неположительные значения для вычеркнутых</param>

        /// <param name="y">Вектор невязки</param>

        /// <param name="commercial_y">Новый вектор невязки</param>

        /// <returns>Матрицу из исходной после сборки</returns>

        public SparseMatrix ReduceToCommercialMatrix_MatrixMethod_2(
            bool[] exclude_column, out int[] columns, out int[] rows, double[] y, out double[] commercial_y
        ) {

            // Gives the same result layout as ReduceToCommercialMatrix_MatrixMethod. It adds a
            // first phase that deletes the row of every excluded column holding a single term,
            // before any rows are combined. It works on a dense copy, so memory grows with nRows *
            // nCols.
            int grows = nRows;

            int gcolumns = nCols;

            double[] new_y;

            int new_n;

            DenseMatrix dense;
            // Обработка ошибок

            if(exclude_column.Length != gcolumns)

                throw new ImproperArgumentException(

                    "Неправильная длина массива exclude_column ("

                    + exclude_column.Length

                    + "), число столбцов матрицы "

                    + gcolumns);



            if(y.Length != grows)

                throw new ImproperArgumentException(

                    "Неправильная длина вектора y ("

                    + y.Length

                    + "), число строк матрицы "

                    + grows);



            new_y = new double[grows];

            y.CopyTo(new_y, 0);



            columns = new int[gcolumns];

            rows = new int[grows];

            for(int i = 0; i < grows; i++)

                rows[i] = i + 1;



            new_n = 0;

            dense = ToDenseMatrix();



            int prototype_matrix_offset = 0;

            int index;

            List<int> nonzero_lines = new List<int>(10);



            // Счётчики ненулевых элементов в столбцах

            int[] count_of_terms = new int[gcolumns];

            Array.Clear(count_of_terms, 0, gcolumns);



            // В какой строке найден ненулевой элемент столбца

            int[] row_of_col_term = new int[gcolumns];

            for(int i = 0; i < gcolumns; i++)

                row_of_col_term[i] = -1; // По умолчанию ни в одной

            // index tracks the row owning nonzero i. The pointer test advances it when i reaches
            // the start of the next row, past any empty rows, so row_of_col_term holds the last row
            // that contains each column.
            index = 0;

            for(int i = 0; i < this.nNonzero; i++) {

                while(RowPointers[index + 1] == i + 1)

                    index++;



                row_of_col_term[Columns[i] - 1] = index;



                count_of_terms[Columns[i] - 1]++;

            }



            // НИТКА-1. Вычеркиваем строки, в которые исключаемый столбец
            // входит единственным ненулевым элементом

            do {

                // The phase repeats until a pass removes nothing. It therefore ends with
                // prototype_matrix_offset at 0, which is where the negative numbering of excluded
                // columns below starts.
                prototype_matrix_offset = 0;



                for(int i = 0; i < gcolumns; i++) {

                    // count_of_terms is reset only for the column just handled, so each excluded
                    // single-term column removes its row at most once.
                    if(!(exclude_column[i]) || count_of_terms[i] != 1) {

                        continue;
                    }



                    // Zero out the row

                    for(int j = 0; j < gcolumns; j++)

                        dense[row_of_col_term[i], j] = 0;

                    // Annihilate selected row

                    rows[row_of_col_term[i]] = 0;

                    count_of_terms[i] = 0;



                    prototype_matrix_offset++;



                } // for i

            } while(prototype_matrix_offset > 0);





            // НИТКА-2. Линейная комбинация строк для исключаемых столбцов

            for(int i = 0; i < gcolumns; i++) {

                // A kept column is numbered only if some entry, after the rows removed so far,
                // exceeds 1e-06 in magnitude. Smaller columns get 0 and drop out of the result.
                if(!(exclude_column[i])) {

                    bool is_nonempty_column = false;

                    for(int row = 0; row < grows; row++) {

                        if(Math.Abs(dense[row, i]) > 1e-06) {

                            is_nonempty_column = true;

                            break;

                        }

                    }

                    if(is_nonempty_column) {

                        new_n++;

                        columns[i] = new_n;

                    } else {

                        columns[i] = 0;

                    }

                    continue;

                }



                // Линейная комбинация строк

                double solution_sum = 0;

                double consignment_sum = 0;

                int count = 0;

                int last_row = -1;

                nonzero_lines.Clear();

                for(int j = 0; j < grows; j++) {

                    if(dense[j, i] != 0.0) {

                        nonzero_lines.Add(j);

                        if(dense[j, i] > 0)

                            solution_sum += dense[j, i];

                        else

                            consignment_sum += dense[j, i];

                        count++;

                        last_row = j;

                    }

                }

                prototype_matrix_offset++;

                columns[i] = -prototype_matrix_offset;

                // When an excluded column has one remaining term, that equation can always be met
                // through the excluded variable, so the row is removed.
                if(count == 0) // Пустой столбец

                    continue;

                else if(count == 1) {

                    // Only one nonzero element in column

                    for(int jj = 0; jj < gcolumns; jj++)

                        dense[last_row, jj] = 0;

                    rows[last_row] = 0;

                } else {

                    // Two or more nonzero elements in column, combine them into the last row



                    // Exclude the last row from the sums

                    if(dense[last_row, i] > 0)

                        solution_sum -= dense[last_row, i];

                    else

                        consignment_sum -= dense[last_row, i];

                    // Once the signs of negative terms are flipped, the other rows' terms in
                    // column i add up to solution_sum - consignment_sum. Scaling the kept row so
                    // its term equals minus that sum makes column i cancel when the other rows are
                    // added or subtracted. Example: +1 and +1 in other rows with -1 in last_row
                    // give magic_value 2, and -2 + 1 + 1 = 0.
                    nonzero_lines.RemoveAt(nonzero_lines.Count - 1);



                    // Find actual value

                    double magic_value = -(solution_sum - consignment_sum) / dense[last_row, i];



                    // Scale selected row 

                    for(int j = 0; j < gcolumns; j++)

                        dense[last_row, j] = dense[last_row, j] * magic_value;



                    // The right-hand side goes through the same scaling and row operations, so
                    // each combined equation stays consistent with its y.
                    new_y[last_row] *= magic_value;



                    // Добавляем остальные строки к выбранной

                    foreach(int kk in nonzero_lines)

                        if(dense[kk, i] > 0) {

                            // добавление

                            for(int jj = 0; jj < gcolumns; jj++)

                                dense[last_row, jj] += dense[kk, jj];

                            new_y[last_row] += new_y[kk];

                        } else {

                            // вычитание

                            for(int jj = 0; jj < gcolumns; jj++)

                                dense[last_row, jj] -= dense[kk, jj];

                            new_y[last_row] -= new_y[kk];

                        } // foreach



                    // Annihilate all other rows

                    foreach(int kk in nonzero_lines) {

                        for(int jj = 0; jj < gcolumns; jj++)

                            dense[kk, jj] = 0;

                        new_y[kk] = 0;

                        // Absorbed rows record -(last_row + 1), the 1-based row they were merged
                        // into.
                        rows[kk] = -(last_row + 1);

                    }



                    // The combination must cancel column i up to round-off. A larger remainder is
                    // reported as an internal error.
                    if(Math.Abs(dense[last_row, i]) > 1e-11)

                        throw new InternalError("В позиции " + i + " линейной комбинации строк получилось " + dense[last_row, i].ToString() + " вместо 0");

                }

            } // for

            // НИТКА-3. Нумерация оставшихся непустых строк
            int new_m = 0;

            // Remaining rows that still hold any nonzero entry are renumbered from 1; rows that
            // are now all zeros get 0.
            for(int i = 0; i < grows; i++) {

                // Not an annihilated string

                if(rows[i] <= 0)

                    continue;

                bool non_zero_flag = false;

                for(int j = 0; j < gcolumns; j++) {

                    if(dense[i, j] != 0) // В строке нашёлся ненулевой элемент

                        non_zero_flag = true;

                }



                if(non_zero_flag) {

                    new_m++;

                    rows[i] = new_m;



                } else {

                    // Пустая строка

                    rows[i] = 0;

                }

            }

            // Подсчет количества элементов в новой матрице
            int entries_count = 0;

            // Only entries in kept, non-empty columns are counted, since excluded columns were
            // eliminated and empty ones have no new number.
            for(int i = 0; i < grows; i++) {
                if(rows[i] > 0) {
                    for(int j = 0; j < gcolumns; j++) {
                        if(columns[j] > 0 && dense[i, j] != 0)
                            entries_count++;
                    }
                }
            }

            // A null matrix together with a null commercial_y tells the caller that no system is
            // left to solve.
            if(new_m == 0 || entries_count == 0) {

                commercial_y = null;

                return null;

            }



            commercial_y = new double[new_m];

            // Создание новой матрицы
            SparseMatrixFactory factory = new SparseMatrixFactory(new_m, new_n, entries_count);



            // Цикл по всем строкам

            for(int i = 0; i < grows; i++) {

                // Rows go to the factory in original order, which matches their new numbers.
                // Within a row, columns are added in ascending new order, because kept columns
                // were numbered from left to right.
                if(rows[i] <= 0)

                    continue;



                factory.StartMatrixRow();

                {

                    for(int j = 0; j < gcolumns; j++) {

                        if(columns[j] > 0 && dense[i, j] != 0)

                            factory.AddNonzeroElement(columns[j] - 1, dense[i, j]);

                    }

                }

                commercial_y[rows[i] - 1] = new_y[i];

            }



            return factory.Finish();

        }   // ReduceToCommercialMatrix_MatrixMethod_2



        /// <summary>

        /// Изготовление матрицы из исходной, обнуление лишних столбцов

        /// и последующая сборка ненулевых столбцов и строк

        /// </summary>

        /// <param name="exclude_column">Массив булевских значений;

        /// должен иметь длину равную числу столбцов;

        /// true означает, что столбец надо исключить;

        /// false - в противном случае</param>

        /// <param name="columns">Массив длины равной числу столбцов матрицы;

        /// получит новые номера столбцов (с 1), 0 для пустых и отрицательные для исключенных</param>

        /// <param name="rows">Массив длины равной числу строк матрицы;

        /// получит новые номера строк (с 1) или неположительные значения для вычеркнутых</param>

        /// <param name="y">Вектор невязки</param>

        /// <param name="commercial_y">Новый вектор невязки</param>

        /// <returns>Матрицу из исходной после сборки</returns>

        public SparseMatrix ReduceToCommercialMatrix_MatrixMethod(

            bool[] exclude_column, out int[] columns, out int[] rows, double[] y, out double[] commercial_y) {
            // Eliminates each excluded column from a dense copy. A column with one term deletes
            // its row; a column with several terms merges their rows into the last one so the
            // column cancels, with the same steps applied to y. Columns are handled left to right,
            // so a later column sees rows that earlier ones already merged or cleared. Kept
            // columns are renumbered from 1 or set to 0, excluded ones get -1, -2 and so on, and
            // the kept part is packed through SparseMatrixFactory.
            int grows = nRows;

            int gcolumns = nCols;

            double[] new_y;



            if(exclude_column.Length != gcolumns)

                throw new ImproperArgumentException(

                    "Неправильная длина массива exclude_column (" + exclude_column.Length

                    + "), число столбцов матрицы " + gcolumns);



            if(y.Length != grows)

                throw new ImproperArgumentException(

                    "Неправильная длина вектора y (" + y.Length

                    + "), число строк матрицы " + grows);



            new_y = new double[grows];

            y.CopyTo(new_y, 0);



            columns = new int[gcolumns];

            rows = new int[grows];

            for(int i = 0; i < grows; i++)

                rows[i] = i + 1;



            int new_n = 0;

            var dense = ToDenseMatrix();



            int prototype_matrix_offset = 0;

            List<int> nonzero_lines = new List<int>(10);

            for(int i = 0; i < gcolumns; i++) {

                // Kept columns are tested on the matrix as reduced so far, so a column whose rows
                // were all cleared by earlier eliminations gets 0.
                if(!(exclude_column[i])) {

                    bool is_nonempty_column = false;

                    for(int row = 0; row < grows; row++) {

                        if(Math.Abs(dense[row, i]) > 1e-06) {

                            is_nonempty_column = true;

                            if(i == 451 || i == 762) {

                                System.Console.WriteLine("   ReduceToCommercialMatrix_MatrixMethod: D[" + row + ", " + i + "] = " + dense[row, i]);

                            }

                        }

                    }

                    if(i == 451 || i == 762) {

                        System.Console.WriteLine("   ReduceToCommercialMatrix_MatrixMethod: is_nonempty_column[" + i + "] = " + is_nonempty_column);

                    }

                    if(is_nonempty_column) {

                        new_n++;

                        columns[i] = new_n;

                    } else {

                        columns[i] = 0;

                        System.Console.WriteLine("   ReduceToCommercialMatrix_MatrixMethod: no terms for remaining row = " + i);
                    }

                    continue;

                }



                // Линейная комбинация строк

                double solution_sum = 0;

                double consignment_sum = 0;

                int count = 0;

                int last_row = -1;

                nonzero_lines.Clear();

                for(int j = 0; j < grows; j++)

                    if(dense[j, i] != 0.0) {

                        nonzero_lines.Add(j);

                        if(dense[j, i] > 0)

                            solution_sum += dense[j, i];

                        else

                            consignment_sum += dense[j, i];

                        count++;

                        last_row = j;

                    }

                // The negative number counts excluded columns in order, including empty ones.
                prototype_matrix_offset++;

                columns[i] = -prototype_matrix_offset;

                if(count == 0) // Пустой столбец

                {

                    System.Console.WriteLine("   ReduceToCommercialMatrix_MatrixMethod: no terms for excluded " + i);
                    continue;



                }

                // The variable appears in only this equation, which it can always satisfy, so the
                // row is cleared and marked 0.
                if(count == 1) // Only one nonzero element in column

                {

                    for(int jj = 0; jj < gcolumns; jj++)

                        dense[last_row, jj] = 0;

                    rows[last_row] = 0;

                    continue;



                }



                // Two or more nonzero elements in column, combine them into the last row



                // Exclude the last row from the sums

                if(dense[last_row, i] > 0)

                    solution_sum -= dense[last_row, i];

                else

                    consignment_sum -= dense[last_row, i];

                // last_row is taken out of the list because it is the row the others are folded
                // into. Example: -1 in last_row and +1 in one other row give magic_value 1, and
                // adding that row cancels the column.
                nonzero_lines.RemoveAt(nonzero_lines.Count - 1);



                // Find actual value

                double magic_value = -(solution_sum - consignment_sum) / dense[last_row, i];



                // Scale selected row 

                for(int j = 0; j < gcolumns; j++)

                    dense[last_row, j] = dense[last_row, j] * magic_value;



                new_y[last_row] *= magic_value;

                // Добавляем остальные строки к выбранной

                foreach(int kk in nonzero_lines)

                    if(dense[kk, i] > 0) {

                        // добавление

                        for(int jj = 0; jj < gcolumns; jj++)

                            dense[last_row, jj] += dense[kk, jj];

                        new_y[last_row] += new_y[kk];

                    } else {

                        // вычитание

                        for(int jj = 0; jj < gcolumns; jj++)

                            dense[last_row, jj] -= dense[kk, jj];

                        new_y[last_row] -= new_y[kk];

                    } // foreach



                // Annihilate all other rows

                foreach(int kk in nonzero_lines) {

                    for(int jj = 0; jj < gcolumns; jj++)

                        dense[kk, jj] = 0;

                    new_y[kk] = 0;

                    rows[kk] = -(last_row + 1);

                }



                // The combination must cancel column i up to round-off.
                if(Math.Abs(dense[last_row, i]) > 1e-11)

                    throw new InternalError("В позиции " + i + " линейной комбинации строк получилось " + dense[last_row, i].ToString() + " вместо 0");

            } // for



            int new_m = 0;

            // Remaining rows are renumbered from 1 if any entry is nonzero; rows that became all
            // zeros get 0 and drop out.
            for(int i = 0; i < grows; i++) {

                // Not an annihilated string

                if(rows[i] <= 0)

                    continue;



                bool non_zero_flag = false;

                for(int j = 0; j < gcolumns; j++) // Проверка на ненулевые столбцы

                        {

                    if(dense[i, j] != 0.0) // В строке нашёлся ненулевой элемент

                        non_zero_flag = true;

                }



                if(non_zero_flag) {

                    new_m++;

                    rows[i] = new_m;



                } else { // Получилась пустая строка.

                    rows[i] = 0;

                }

            }



            int nz = 0;

            for(int i = 0; i < grows; i++)

                if(rows[i] > 0) {

                    for(int j = 0; j < gcolumns; j++)

                        if(columns[j] > 0 && dense[i, j] != 0.0)

                            nz++;

                }



            // When no row or no kept term is left, null is returned for both the matrix and
            // commercial_y.
            if(new_m == 0 || nz == 0) {

                commercial_y = null;

                return null;

            }





            commercial_y = new double[new_m];



            // Rows are added in original order, and kept columns in ascending new order, so the
            // factory receives rows and columns already sorted.
            SparseMatrixFactory factory = new SparseMatrixFactory(new_m, new_n, nz);

            for(int i = 0; i < grows; i++) {

                if(rows[i] <= 0)

                    continue;

                factory.StartMatrixRow();

                for(int j = 0; j < gcolumns; j++) {

                    if(columns[j] > 0 && dense[i, j] != 0.0)

                        factory.AddNonzeroElement(columns[j] - 1, dense[i, j]);

                }

                commercial_y[rows[i] - 1] = new_y[i];

            }



            return factory.Finish();

        }







        /// <summary>

        /// Сокращение графа стягиванием исключаемых рёбер

        /// </summary>

        /// <param name="exclude_edge">Массив полей true и false, означающих,

        /// что соответствующую переменную экстраполировали (true)/восстановили (false)</param>

        /// <param name="edges">здесь будут сопоставлены спискам коммерческих

        /// переменных списки некоммерческих переменных</param>

        /// <param name="nodes">здесь будут содержаться номера строк новой матрицы</param>

        /// <param name="y">Вектор правой части</param>

        /// <param name="commercial_y">Вектор правой части, очищенный от

        /// некоммерческих разностей</param>

        public SparseMatrix ReduceToCommercialMatrix_GraphMethod(

            bool[] exclude_edge, out int[] edges, out int[] nodes, double[] y, out double[] commercial_y) {
            // Shrinks the incidence graph until only non-excluded edges remain. First, starting
            // from excluded edges with an external end, the node at the other end is removed and
            // all its edges lose that end; any excluded edge that thereby becomes external is
            // queued. Next, each remaining excluded edge is contracted by merging its source into
            // its destination and adding their y values. Kept edges that became loops are dropped,
            // and the survivors form the new matrix with one row per remaining node.
            int n = nRows;

            int m = nCols;

            if(exclude_edge.Length != m)

                throw new ImproperArgumentException(

                        "Incorrect length of exclude_edge[] ("

                        + exclude_edge.Length

                        + "), number of graph edges "

                        + m);

            if(y.Length != nRows)

                throw new ImproperArgumentException(

                        "Incorrect length of y[] ("

                        + y.Length

                        + "), number of matrix rows "

                        + nRows);

            double[] y_sum = new double[nRows];

            y.CopyTo(y_sum, 0);



            int[] src, dst;

            CreateGraph(out src, out dst);

            List<int>[] in_edges = new List<int>[n];

            List<int>[] out_edges = new List<int>[n];

            for(int i = 0; i < n; i++) {

                in_edges[i] = new List<int>();

                out_edges[i] = new List<int>();

            }



            int skipped = 0;

            for(int j = 0; j < m; j++) {

                if(src[j] >= 0)

                    out_edges[src[j]].Add(j);

                if(dst[j] >= 0)

                    in_edges[dst[j]].Add(j);

                if(exclude_edge[j])

                    skipped++;

            }



            // edge_status is 0 once an edge has been queued, contracted or dropped, and -1
            // otherwise. node_status is -1 for a live node, 0 for a removed one and k + 1 for a
            // node merged into node k.
            int[] edge_status = new int[m];

            int[] node_status = new int[n];

            for(int i = 0; i < m; i++)

                edge_status[i] = -1;

            for(int i = 0; i < n; i++)

                node_status[i] = -1;

            // An edge is enqueued only while its status is -1 and is set to 0 at the same time, so
            // each edge enters the queue at most once and m slots suffice.
            int[] queue = new int[m];

            int queue_len = 0, queue_pos;

            for(int i = 0; i < m; i++)

                if(exclude_edge[i] && (src[i] < 0 || dst[i] < 0)) {

                    edge_status[i] = 0;

                    queue[queue_len] = i;

                    queue_len++;

                }



            for(queue_pos = 0; queue_pos < queue_len; queue_pos++) {

                int edge = queue[queue_pos];

                // Both ends can already be gone when a later removal cut the edge's other end
                // before the edge was taken from the queue.
                if(src[edge] < 0 && dst[edge] < 0)

                    continue; // оба конца ребра уже вычеркнуты

                if(src[edge] >= 0 && dst[edge] >= 0)

                    throw new InternalError(

                            "External edge " + edge

                            + " has both source (" + src[edge]

                            + ") and destination node (" + dst[edge] + ")");



                int node = src[edge] >= 0 ? src[edge] : dst[edge];



                // проверка на вычеркнутость узла

                if(node_status[node] == 0) {

                    throw new InternalError(

                            "Node " + node

                            + " is already excluded (at external edge " + edge + ")");

                }



                // вычеркиваем узел

                node_status[node] = 0;

                foreach(int adj_edge in in_edges[node]) {

                    if(dst[adj_edge] != node)

                        throw new InternalError(

                            "dst[" + adj_edge + "] != node ("

                            + dst[adj_edge] + " vs " + node + ")");

                    // Kept edges lose this end and become external edges of the reduced graph.
                    // Excluded edges that become external join the queue.
                    dst[adj_edge] = -1;

                    if(edge_status[adj_edge] == 0 || !exclude_edge[adj_edge])

                        continue;

                    edge_status[adj_edge] = 0;

                    queue[queue_len] = adj_edge;

                    queue_len++;

                }

                foreach(int adj_edge in out_edges[node]) {

                    if(src[adj_edge] != node)

                        throw new InternalError(

                            "src[" + adj_edge + "] != node ("

                            + src[adj_edge] + " vs " + node + ")");

                    src[adj_edge] = -1;

                    if(edge_status[adj_edge] == 0 || !exclude_edge[adj_edge])

                        continue;

                    edge_status[adj_edge] = 0;

                    queue[queue_len] = adj_edge;

                    queue_len++;

                }

            }



            // Стягиваем оставшиеся исключаемые рёбра

            for(int j = 0; j < m; j++)

                if(edge_status[j] < 0 && exclude_edge[j]) {

                    // The edge is taken out of its nodes' lists before the merge, so it does not
                    // move along with the other edges.
                    bool src_is_removed = src[j] < 0

                            || out_edges[src[j]].Remove(j);

                    bool dst_is_removed = dst[j] < 0

                            || in_edges[dst[j]].Remove(j);

                    if(!src_is_removed || !dst_is_removed)

                        throw new InternalError(

                                "Inconsistent structure when removing edge " + j

                                + ": edge is not inserted into " + (!src_is_removed

                                        ? "src[row] (" + src[j] + ")"

                                        + (!dst_is_removed ? " and " : " ") : "")

                                + (!dst_is_removed ? "dst[row] (" + dst[j] + ")" : ""));



                    // Every excluded edge with an external end was handled by the queue, so
                    // finding one here means the structures disagree.
                    if(src[j] < 0 || dst[j] < 0)

                        throw new InternalError(

                            "Another external edge (" + j + ") is found");



                    // Петля не требует слияния узлов

                    if(src[j] != dst[j]) {

                        // Сливаем узел-источник ребра с узлом-стоком

                        int cancelled_node = src[j];

                        // The merge moves all edges of the source node to the destination node and
                        // adds the source's y there. Later contractions see the merged node
                        // through the updated src and dst arrays, which is why the links stored in
                        // node_status can form chains.
                        int remained_node = dst[j];

                        // Переносим исходящие рёбра отменённого узла к остающемуся

                        foreach(int adj_edge in out_edges[cancelled_node]) {

                            if(src[adj_edge] != cancelled_node)

                                throw new InternalError(

                                        "src[edge] != cancelled_node, edge="

                                        + adj_edge + ", row=" + j + ", src[edge]="

                                        + src[adj_edge]

                                        + ", cancelled_node=" + cancelled_node);

                            src[adj_edge] = remained_node;

                        }



                        out_edges[remained_node].AddRange(out_edges[cancelled_node]);

                        out_edges[cancelled_node].RemoveRange(0, out_edges[cancelled_node].Count);



                        // Переносим входящие рёбра отменённого узла к остающемуся

                        foreach(int adj_edge in in_edges[cancelled_node]) {

                            if(dst[adj_edge] != cancelled_node)

                                throw new InternalError(

                                        "dst[edge] != cancelled_node, edge="

                                        + adj_edge + ", row=" + j + ", dst[edge]="

                                        + dst[adj_edge]

                                        + ", cancelled_node=" + cancelled_node);

                            dst[adj_edge] = remained_node;

                        }



                        in_edges[remained_node].AddRange(in_edges[cancelled_node]);

                        in_edges[cancelled_node].RemoveRange(0, in_edges[cancelled_node].Count); // очищаем исходный список



                        // Суммируем правые части

                        y_sum[remained_node] += y_sum[cancelled_node];



                        // помечаем слитый узел ссылкой на остающийся

                        node_status[cancelled_node] = remained_node + 1;

                    }

                    edge_status[j] = 0;

                }



            // Вычеркиваем рёбра, ставшие петлями

            for(int j = 0; j < m; j++)

                if(!exclude_edge[j]) {

                    // A kept edge whose two ends were merged into one node would sit in both edge
                    // lists of that node. It is removed from both and gets edge number 0.
                    if(src[j] == dst[j] && edge_status[j] != 0) {

                        if(src[j] >= 0) {

                            if(!out_edges[src[j]].Remove(j))

                                throw new InternalError(

                                    "No outgoing edge "

                                    + j

                                    + " in node "

                                    + src[j]

                                    + " list");

                            if(!in_edges[dst[j]].Remove(j))

                                throw new InternalError(

                                    "No ingoing edge "

                                    + j

                                    + " in node "

                                    + dst[j]

                                    + " list");

                        }

                        edge_status[j] = 0;

                    }

                }



            edges = edge_status;



            // Конструирование матрицы по массивам edge_status и node_status



            int new_n = 0, new_bound = 0;

            // edges is the same array as edge_status and is overwritten in place; each status is
            // read before that entry is written. Example: exclude = {false, true, false} with both
            // kept edges alive gives {1, -1, 2}.
            for(int i = 0; i < m; i++)

                if(exclude_edge[i]) {

                    edges[i] = -(new_bound + 1);

                    new_bound++;

                }

                else {

                    if(edge_status[i] == 0)

                        edges[i] = 0;

                    else {

                        edges[i] = new_n + 1;

                        new_n++;

                    }

                }



            int new_m = 0, new_nz = 0;

            // Live nodes with no edges left get status 0 and no row.
            for(int i = 0; i < n; i++)

                if(node_status[i] == -1) {

                    int cnt = in_edges[i].Count + out_edges[i].Count;

                    if(cnt == 0)

                        node_status[i] = 0; // Узел без рёбер

                    else {

                        new_nz += cnt;

                        new_m++;

                    }

                }



            // These two checks require kept edges and rows to be either both present or both
            // absent.
            if(new_n == 0 && (new_m != 0 || new_nz != 0))

                throw new InternalError(

                    "new_n == 0 while new_m = "

                    + new_m

                    + " and nz = "

                    + new_nz);

            if(new_n != 0 && (new_m == 0 || new_nz == 0))

                throw new InternalError(

                    "new_n = "

                    + new_n

                    + " while new_m = "

                    + new_m

                    + " and nz = "

                    + new_nz);

            if(new_n == 0 || new_m == 0 || new_nz == 0) {

                commercial_y = null;

                nodes = null;

                return null;

            }



            /* Если слитые узлы образуют цепочку ссылок, то

             * заставить все узлы указывать на корневой.

             */

            for(int i = 0; i < n; i++) {

                int chain_length = 0;

                int j;

                // j walks 1-based node numbers along the merge links until it reaches a node whose
                // status is not positive. chain_length stops a cyclic chain.
                for(j = i + 1; node_status[j - 1] > 0; j = node_status[j - 1]) {

                    chain_length++;

                    if(chain_length > n)

                        throw new InternalError("Looping chain of aggregated nodes");

                }

                if(chain_length < 1)

                    continue;

                // В j - корневой узел. Правим всю цепочку.

                int root_node = (node_status[j - 1] == -1 ? j : 0);

                // Every node on the chain is pointed straight at the root, or at 0 when the root
                // was removed or left without edges. Example: node 0 merged into 1 and node 1 into
                // 2 give statuses {2, 3, -1}, which become {3, 3, -1}.
                for(j = i + 1; node_status[j - 1] > 0;) {

                    int tn = node_status[j - 1];

                    node_status[j - 1] = root_node;

                    j = tn;

                }

            }



            for(int i = 0; i < n; i++)

                if(node_status[i] > 0 && node_status[node_status[i] - 1] != -1)

                    throw new InternalError(

                        "node_status["

                        + i

                        + "] = "

                        + node_status[i]

                        + ", and node_status["

                        + (node_status[i] - 1)

                        + "] = "

                        + node_status[node_status[i] - 1]

                        + " (must be -1)");



            int[] new_row_ptrs = new int[new_m + 1];

            int[] columns = new int[new_nz];

            double[] values = new double[new_nz];

            commercial_y = new double[new_m];

            // nodes gets the new 1-based row of each live node. Every other node gets its negated
            // status: -(root + 1) for a merged node and 0 for a removed or empty one.
            nodes = new int[n];



            new_m = new_nz = 0;

            for(int i = 0; i < n; i++) {

                if(node_status[i] == -1) {

                    new_row_ptrs[new_m] = new_nz + 1;

                    commercial_y[new_m] = y_sum[i];

                    nodes[i] = new_m + 1;

                    new_m++;

                    // Sorting both lists by edge index makes the new column numbers ascending,
                    // because kept edges were numbered in increasing index order. The lists are
                    // then merged, writing +1 for edges entering the node and -1 for edges leaving
                    // it.
                    int nbefore = new_nz;

                    // Сортируем списки рёбер

                    in_edges[i].Sort();

                    out_edges[i].Sort();

                    var ii = in_edges[i].GetEnumerator();

                    var jj = out_edges[i].GetEnumerator();

                    bool ii_stillThere = ii.MoveNext();

                    bool jj_stillThere = jj.MoveNext();

                    while(ii_stillThere && jj_stillThere) {

                        if(edges[ii.Current] < 0 || edges[jj.Current] < 0)

                            throw new InternalError(

                                    "After reduction the graph contains an excluded edge, node "

                                    + i

                                    + ", edge "

                                    + ii.Current

                                    + " or "

                                    + jj.Current);

                        else if(ii.Current == jj.Current) // Петля
                            throw new InternalError(string.Format("Loop edge {0} in row {1}", ii.Current, i));
                        else if(ii.Current < jj.Current) {

                            columns[new_nz] = edges[ii.Current];

                            values[new_nz] = 1;

                            new_nz++;

                            ii_stillThere = ii.MoveNext();

                        }
                        else {

                            columns[new_nz] = edges[jj.Current];

                            values[new_nz] = -1;

                            new_nz++;

                            jj_stillThere = jj.MoveNext();

                        }

                    }

                    // Дописываем остатки списков

                    while(ii_stillThere) {

                        int jjj = edges[ii.Current];

                        columns[new_nz] = jjj;

                        values[new_nz] = 1;

                        new_nz++;

                        ii_stillThere = ii.MoveNext();

                    }



                    while(jj_stillThere) {

                        columns[new_nz] = edges[jj.Current];

                        values[new_nz] = -1;

                        new_nz++;

                        jj_stillThere = jj.MoveNext();

                    }



                    // Every edge in the node's two lists must have produced exactly one term.
                    if(new_nz != nbefore + in_edges[i].Count + out_edges[i].Count)

                        throw new InternalError(

                            "Incorrectly count number of zeros at row "

                            + i

                            + "/"

                            + new_m

                            + " ("

                            + new_nz

                            + " vs "

                            + nbefore

                            + " + "

                            + in_edges[i].Count

                            + out_edges[i].Count

                            + ")");

                    ii.Dispose();

                    jj.Dispose();

                }

                else // Узел вычеркнут или слит с другим

                    nodes[i] = -node_status[i];

            }



            new_row_ptrs[new_m] = new_nz + 1;

            if(new_m != new_row_ptrs.Length - 1)

                throw new InternalError(

                    "new_m != row_ptrs.Length after reducing graph, new_m = "

                    + new_m

                    + ", row_ptrs.Length = "

                    + new_row_ptrs.Length);

            if(new_nz != columns.Length)

                throw new InternalError(

                    "nz != columns.Length after reducing graph, nz = "

                    + new_nz

                    + ", columns.Length = "

                    + columns.Length);

            return new SparseMatrix(new_m, new_n, new_nz, columns, values, new_row_ptrs);

        }



        /// <summary>
        /// Prints a labelled vector on one console line, each value with three decimals.
        /// </summary>
        private static void PrintVector(double[] x, string info) {

            string line = "";

            for(int i = 0; i < x.Length; i++)

                line = line + "  " + x[i].ToString("F3");

            System.Console.WriteLine(info + line);

        }



        private static void PrintVector(int[] x, string info) {

            string line = "";

            for(int i = 0; i < x.Length; i++)

                line = line + "  " + x[i].ToString();

            System.Console.WriteLine(info + line);

        }



        /// <summary>

        ///     Reduces the graph by contracting excluded edges and forms the reduced matrix

        /// </summary>

        /// <param name="src">Edge sources (modified in place)</param>

        /// <param name="dst">Edge destinations (modified in place)</param>

        /// <param name="exclude_edge">true for edges to be excluded</param>

        /// <param name="nodes">New row number for each node, -1 for removed nodes</param>

        /// <param name="edges">New column number (0-based) for kept edges, negative for excluded ones</param>

        /// <param name="y">Right-hand side</param>

        /// <param name="reduced_y">Right-hand side of the reduced matrix</param>

        public SparseMatrix ReduceAndFormMatrix(int[] src, int[] dst, bool[] exclude_edge, out int[] nodes, out int[] edges, double[] y, out double[] reduced_y) {

            // Unlike ReduceToCommercialMatrix_GraphMethod, no nodes are deleted here. An excluded
            // edge with an external end is simply dropped, and an excluded edge is not contracted
            // when a kept edge already joins the same two nodes. The caller's src and dst arrays
            // are updated in place as nodes merge.
            int n = nRows;

            int m = nCols;

            if(src.Length != m)

                throw new ImproperArgumentException(

                        "Incorrect length of src[] ("

                        + src.Length

                        + "), number of graph edges "

                        + m);

            if(dst.Length != m)

                throw new ImproperArgumentException(

                        "Incorrect length of dst[] ("

                        + dst.Length

                        + "), number of graph edges "

                        + m);

            if(exclude_edge.Length != m)

                throw new ImproperArgumentException(

                        "Incorrect length of exclude_edge[] ("

                        + exclude_edge.Length

                        + "), number of graph edges "

                        + m);

            if(y.Length != nRows)

                throw new ImproperArgumentException(

                        "Incorrect length of y[] ("

                        + y.Length

                        + "), number of matrix rows "

                        + nRows);

            double[] y_sum = new double[nRows];

            y.CopyTo(y_sum, 0);



            List<int>[] in_edges = new List<int>[n];

            List<int>[] out_edges = new List<int>[n];

            for(int i = 0; i < n; i++) {

                in_edges[i] = new List<int>();

                out_edges[i] = new List<int>();

            }

            for(int i = 0; i < m; i++) {

                if(src[i] >= 0)

                    out_edges[src[i]].Add(i);

                if(dst[i] >= 0)

                    in_edges[dst[i]].Add(i);

            }



            int new_n = 0;

            int num_excluded = 0;

            edges = new int[m];

            for(int j = 0; j < m; j++)

                if(exclude_edge[j]) {

                    bool src_is_removed = src[j] < 0

                            || out_edges[src[j]].Remove(j);

                    bool dst_is_removed = dst[j] < 0

                            || in_edges[dst[j]].Remove(j);

                    if(!src_is_removed || !dst_is_removed)

                        throw new InternalError(

                                "Inconsistent structure when removing edge " + j

                                + ": edge is not inserted into " + (!src_is_removed

                                        ? "src[row] (" + src[j] + ")"

                                        + (!dst_is_removed ? " and " : " ") : "")

                                + (!dst_is_removed ? "dst[row] (" + dst[j] + ")" : ""));



                    // Contracting would turn a kept edge between the same two nodes into a loop,
                    // with both its terms in one row, so such pairs stay separate.
                    if(src[j] >= 0 && dst[j] >= 0 && src[j] != dst[j]) {

                        // Не стягиваем ребро, если узлы уже соединены неисключаемым ребром

                        int node1 = src[j];

                        int node2 = dst[j];

                        bool has_parallel = false;

                        foreach(int adj_edge in out_edges[node1])

                            if(dst[adj_edge] >= 0 && dst[adj_edge] == node2 && !exclude_edge[adj_edge])

                                has_parallel = true;

                        foreach(int adj_edge in in_edges[node1])

                            if(src[adj_edge] >= 0 && src[adj_edge] == node2 && !exclude_edge[adj_edge])

                                has_parallel = true;



                        if(!has_parallel) {

                            // Сливаем узел-источник ребра с узлом-стоком

                            int cancelled_node = src[j];

                            int remained_node = dst[j];

                            foreach(int adj_edge in out_edges[cancelled_node]) {

                                if(src[adj_edge] != cancelled_node)

                                    throw new InternalError(

                                            "src[edge] != cancelled_node, edge="

                                            + adj_edge + ", row=" + j + ", src[edge]="

                                            + src[adj_edge]

                                            + ", cancelled_node=" + cancelled_node);

                                src[adj_edge] = remained_node;

                            }

                            out_edges[remained_node].AddRange(out_edges[cancelled_node]);

                            out_edges[cancelled_node].RemoveRange(0, out_edges[cancelled_node].Count);



                            foreach(int adj_edge in in_edges[cancelled_node]) {

                                if(dst[adj_edge] != cancelled_node)

                                    throw new InternalError(

                                            "dst[edge] != cancelled_node, edge="

                                            + adj_edge + ", row=" + j + ", dst[edge]="

                                            + dst[adj_edge]

                                            + ", cancelled_node=" + cancelled_node);

                                dst[adj_edge] = remained_node;

                            }

                            in_edges[remained_node].AddRange(in_edges[cancelled_node]);

                            in_edges[cancelled_node].RemoveRange(0, in_edges[cancelled_node].Count);



                            // The merged node's equation is the sum of both equations, so their
                            // right-hand sides are added.
                            y_sum[remained_node] += y_sum[cancelled_node];

                        }

                    }

                    // Excluded edges are numbered -1, -2 and so on, and kept ones 0, 1 and so on,
                    // both in index order; the column written below is edges + 1.
                    edges[j] = -num_excluded - 1;

                    num_excluded++;

                }

                else {

                    edges[j] = new_n;

                    new_n++;

                }



            if(new_n + num_excluded != m)

                throw new InternalError(

                    "new_n + excl_n != n after excluding edges, new_n = "

                    + new_n

                    + ", excl_n = "

                    + num_excluded

                    + ", n = "

                    + m);



            // Every node that still has an edge becomes a row, in ascending node order, and
            // nodes[i] gets its 0-based row or -1.
            int new_m = 0, new_nz = 0;

            for(int i = 0; i < n; i++) {

                int cnt = in_edges[i].Count + out_edges[i].Count;

                new_nz += cnt;

                if(cnt != 0)

                    new_m++;

            }



            nodes = new int[n];

            int[] new_row_ptrs = new int[new_m + 1];

            int[] columns = new int[new_nz];

            double[] values = new double[new_nz];

            reduced_y = new double[new_m];



            new_m = new_nz = 0;

            for(int i = 0; i < n; i++) {

                int cnt = in_edges[i].Count + out_edges[i].Count;

                if(cnt == 0)

                    nodes[i] = -1;

                else {

                    nodes[i] = new_m;

                    new_row_ptrs[new_m] = new_nz + 1;

                    reduced_y[new_m] = y_sum[i];

                    new_m++;

                    in_edges[i].Sort();

                    out_edges[i].Sort();

                    var ii = in_edges[i].GetEnumerator();

                    var jj = out_edges[i].GetEnumerator();

                    bool ii_stillThere = ii.MoveNext();

                    bool jj_stillThere = jj.MoveNext();

                    while(ii_stillThere && jj_stillThere) {

                        if(edges[ii.Current] < 0 || edges[jj.Current] < 0)

                            throw new InternalError(

                                    "After reduction the graph still contains edge to be excluded, node "

                                    + i

                                    + ", edge "

                                    + ii.Current

                                    + " or "

                                    + jj.Current);

                        // Both lists are sorted by edge index and kept edges were numbered in that
                        // order, so taking the smaller index first keeps the row's columns
                        // ascending.
                        if(ii.Current < jj.Current) {

                            columns[new_nz] = edges[ii.Current] + 1;

                            values[new_nz] = 1;

                            new_nz++;

                            ii_stillThere = ii.MoveNext();

                        }

                        else {

                            columns[new_nz] = edges[jj.Current] + 1;

                            values[new_nz] = -1;

                            new_nz++;

                            jj_stillThere = jj.MoveNext();

                        }

                    }

                    while(ii_stillThere) {

                        columns[new_nz] = edges[ii.Current] + 1;

                        values[new_nz] = 1;

                        new_nz++;

                        ii_stillThere = ii.MoveNext();

                    }

                    while(jj_stillThere) {

                        columns[new_nz] = edges[jj.Current] + 1;

                        values[new_nz] = -1;

                        new_nz++;

                        jj_stillThere = jj.MoveNext();

                    }

                    ii.Dispose();

                    jj.Dispose();

                }

            }



            new_row_ptrs[new_m] = new_nz + 1;

            if(new_m != new_row_ptrs.Length - 1)

                throw new InternalError(

                    "new_m != row_ptrs.Length after reducing graph, new_m = "

                    + new_m

                    + ", row_ptrs.Length = "

                    + new_row_ptrs.Length);

            if(new_nz != columns.Length)

                throw new InternalError(

                    "nz != columns.Length after reducing graph, nz = "

                    + new_nz

                    + ", columns.Length = "

                    + columns.Length);

            return new SparseMatrix(new_m, new_n, new_nz, columns, values, new_row_ptrs);

        }



        /// <summary>

        ///     Prints statistics on the reconciliation errors to console

        /// </summary>

        /// <param name="name">Name</param>

        /// <param name="y">Right-hand side (the original measured data)</param>

        /// <param name="x0">Original measured data</param>

        /// <param name="tol">Tolerances</param>

        /// <param name="sol">Reconciliation solution</param>

        public void PrintSolutionStat(string name, double[] y, double[] x0, double[] tol, double[] sol) {

            // Validates the sizes and prints statistics for the given solution. They cover the
            // norm of the residual A*sol - y, how many components are negative and how many of
            // those exceed their tolerance, the zero and extreme tolerances, and the norm of the
            // correction sol - x0, both plain and divided by tolerance.
            if(y.Length != this.nRows)

                throw new ImproperArgumentException(

                    "Length of right-hand side vector "

                    + y.Length

                    + " is not equal to number of matrix rows "

                    + nRows);

            if(x0.Length != this.nCols)

                throw new ImproperArgumentException(

                    "Length of vector x0 "

                    + x0.Length

                    + " is not equal to number of matrix columns "

                    + nCols);

            if(tol.Length != this.nCols)

                throw new ImproperArgumentException(

                    "Length of vector tol "

                    + tol.Length

                    + " is not equal to number of matrix columns "

                    + nCols);

            if(sol != null && sol.Length != nCols)

                throw new ImproperArgumentException(

                    "Length of vector sol "

                    + sol.Length

                    + " is not equal to number of matrix columns "

                    + nCols);

            Console.WriteLine();

            Console.WriteLine("   " + name + "\n   " + nRows + " x " + nCols + ", " + nNonzero + " nonzeros");

            if(sol == null) {

                Console.WriteLine("   Solution is not available");

                return;

            }

            // Axpy with beta = -1 gives A*sol - y.
            Vector rk = new Vector(this.Axpy('N', 1.0, sol, -1.0, y));

            Console.WriteLine("   Error norm >>>>> " + string.Format("{0:E3}", rk.Norm()) + " <<<<<");

            double minsol = sol[0], mintol = tol[0], maxtol = tol[0];

            int mins_ptr = 0, ng = 0, nbg = 0, nz_x0 = 0, zt = 0;

            for(int i = 0; i < this.nCols; i++) {

                if(sol[i] < minsol) {

                    minsol = sol[i];

                    mins_ptr = i;

                }

                if(sol[i] < 0.0) {

                    ng++;

                    if(-sol[i] > tol[i])

                        nbg++;

                    if(x0[i] == 0)

                        nz_x0++;

                }

                if(tol[i] < mintol)

                    mintol = tol[i];

                else if(tol[i] > maxtol)

                    maxtol = tol[i];

                if(tol[i] == 0.0)

                    zt++;

            }

            Console.WriteLine(

                    "   Negative sol components: "

                    + ng

                    + " ("

                    + nbg

                    + " over tol)"

                    + (ng > 0 ? string.Format(", min {0:E1} at {1:D}",

                            minsol, mins_ptr, tol[mins_ptr]) : ""));

            Console.WriteLine(

                    "   Negative sol components among zero-measured: "

                    + nz_x0);

            Console.WriteLine("   Zero tolerances: " + zt);

            if(zt == 0)

                Console.WriteLine("   Minimum tolerance: " + string.Format("{0:E1}", mintol));



            Console.WriteLine("   Maximum tolerance: " + string.Format("{0:E1}", maxtol));



            Vector correction = new Vector(sol) - new Vector(x0); // Коррекция по сравнению с измеренными значениями

            Console.WriteLine(string.Format("   Correction norm: {0:E1}", correction.Norm()));



            var mid_abs_correctors = new List<double>(correction.InnerVector);

            for(int i = 0; i < this.nCols; i++)

                mid_abs_correctors[i] = Math.Abs(mid_abs_correctors[i]);

            mid_abs_correctors.Sort();

            // Index nCols / 2 takes the upper of the two middle values when the count is even:
            // with 4 corrections it prints the third smallest magnitude.
            Console.WriteLine(string.Format("   Correction median: {0:E1}", mid_abs_correctors[this.nCols / 2]));





            double sum_scaled_corr = 0;

            // Zero tolerances are skipped, so fixed variables do not enter the scaled norm.
            for(int i = 0; i < this.nCols; i++)

                if(tol[i] != 0)

                    sum_scaled_corr += Math.Pow(correction[i] / tol[i], 2);



            Console.WriteLine(

                    string.Format("   Scaled correction norm: {0:E1}", Math.Sqrt(sum_scaled_corr)));



            Console.WriteLine();

        }



        /// <summary>

        ///     Extracts dense matrix

        /// </summary>

        public DenseMatrix ToDenseMatrix() {

            // Copies each stored term into a new dense matrix. For a symmetric matrix the term is
            // also written at the mirrored position, which gives the full matrix.
            DenseMatrix D = new DenseMatrix(nRows, nCols);



            for(int i = 0; i < this.nRows; i++)

                for(int j = this.RowPointers[i]; j < this.RowPointers[i + 1]; j++) {

                    D[i, this.Columns[j - 1] - 1] = this.Values[j - 1];

                    if(!bSymm)

                        continue;

                    D[this.Columns[j - 1] - 1, i] = this.Values[j - 1];

                }

            return D;



        }

    } // class

} // namespace
