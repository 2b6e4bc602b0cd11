/*
 * Provides dense matrix arithmetic and a tolerance-weighted Householder solver for the linear
 * system A·x = y, built on rows held in a Vectors collection, together with P/Invoke declarations
 * for two native residual routines and a set of exception types. A Matrix holds its rows either
 * densely or in a per-row sparse form, and ConvertToSparsed and ConvertToNonSparsed switch between
 * the two. The solvers depend on a fixed call order. MyRQ3 factors a tolerance-scaled matrix into
 * reflector rows UU, a lower-triangular R and a row permutation Perm, and records the
 * independent-row count in NLinIndep. Rv1_3 needs the LowTriangle flag and NLinIndep that MyRQ3
 * sets, Q and Householder3Part2 consume UU, and HouseholderAllMeasured and
 * HouseholderWithUnmeasured1 chain these steps to correct an a-priori vector x0.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.InteropServices;

namespace Solver
{
    [System.Security.SuppressUnmanagedCodeSecurity()]
    // we do not want CAS check for native method call
    internal sealed class EnhancedPrecision
    {

        /// <summary>
        /// Native export called with the cdecl convention. n is passed by reference, so the routine
        /// receives its address, and each array is passed as a pointer to its first element. The
        /// native side therefore gets no array lengths and must rely on n and the array contents.
        /// </summary>
        [DllImport("EnhancedSolution.dll",
            EntryPoint = "CALCULATE_RESIDUAL_SYM",
            ExactSpelling = true,
             CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CALCULATE_RESIDUAL_SYM(ref int n,
            int[] rowindex,
            int[] columns,
            double[] values,
           double[] x,
            double[] y,
            double[] residual,
            double[] work);

        /// <summary>
        /// Same argument layout as the symmetric entry point, but with separate m and n, both
        /// passed by reference.
        /// </summary>
        [DllImport("EnhancedSolution.dll",
            EntryPoint = "CALCULATE_RESIDUAL_GEN",
            ExactSpelling = true,
             CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CALCULATE_RESIDUAL_GEN(ref int m,
            ref int n,
            int[] rowindex,
            int[] columns,
            double[] values,
           double[] x,
            double[] y,
            double[] residual,
            double[] work);

        /// <summary>
        /// The private constructor keeps the class from being instantiated; it only groups the
        /// static native declarations.
        /// </summary>
        private EnhancedPrecision()
        {
        }

    }

    /// <summary>
    /// Для аварийного выхода из работы программы
    /// </summary>
    class ImproperArgumentException : System.ApplicationException
    {
        /// <summary>
        /// Every explicit throw in Matrix uses this type, with the offending sizes or indices
        /// appended to the message.
        /// </summary>
        public ImproperArgumentException(string Message) : base(Message) { }
    }

    /// <summary>
    /// Graph matrix B not a connection one
    /// </summary>
    class NotAConnectionMatrixException : ImproperArgumentException
    {
        /// <summary>
        /// Derives from ImproperArgumentException, so a catch for that type also catches this one.
        /// </summary>
        public NotAConnectionMatrixException(string Message) : base(Message) { }
    }

    /// <summary>
    /// Аварийный выход из работы программы при обнаружении ошибок выполнения работы 
    /// (невыполнение необходимых действий)
    /// </summary>
    class InternalError : System.ApplicationException
    {
        public InternalError(string Message) : base(Message) { }
    }

    /// <summary>
    /// Abnormal processing termination
    /// </summary>
    public class DSSError : System.ApplicationException
    {
        public DSSError(string Message) : base(Message) { }
    }
    /// <summary>
    /// Базовый класс для всех классов работы с матрицами.
    /// </summary>
    public class Matrix
    {
        int nRows;                   // Число строк в матрице
        int nCols;                   // Число столбцов
        /// <summary>
        /// One Vector per row; Add appends to it and nRows follows its Count.
        /// </summary>
        Vectors matrix;             //содержит строки матрицы
        /// <summary>
        /// Only a flag recording whether ConvertToSparsed was last applied; T2 reads it to decide
        /// whether to switch to dense rows temporarily.
        /// </summary>
        bool sparsed;            // признак разреженного хранения строк
        bool lowTriangle;        // Triangular matrix obtained by MyRQ3
        /// <summary>
        /// Every constructor sets this to nRows; only MyRQ3 lowers it, on its R and UU outputs.
        /// </summary>
        int nLinIndep;          //известно, что первые столько строк-столбцов независимы;
        // for matr obtained by MyRQ3

        public Matrix(int NRows, int NCols)
        {
            // Negative sizes throw, while zero sizes are accepted.
            if ((NRows < 0) || (NCols < 0)) throw
                new ImproperArgumentException("Attempt to create a matrix with negative size " + NRows.ToString() + "  " + NCols.ToString());
            nRows = NRows;
            nCols = NCols;

            // A zero row or column count gives an empty row list with nRows = 0, but a positive
            // column count is kept. Matrix(0, 3) has 0 rows and 3 columns, so Add can then append
            // rows of size 3, while Matrix(3, 0) ends up 0 × 0.
            if ((NRows == 0) || (NCols == 0))
            {
                nRows = 0;
                matrix = new Vectors();
                if (NCols > 0) nCols = NCols;
                else nCols = 0;

            }

            else matrix = new Vectors(nRows, nCols);
            sparsed = false;
            lowTriangle = false;
            nLinIndep = nRows;
        }

        /// <summary>
        /// A must have at least one row and one column. The sparsed and lowTriangle flags carry
        /// over, but nLinIndep is reset to the row count, so a copy of a MyRQ3 result loses its
        /// independent-row count.
        /// </summary>
        public Matrix(Matrix A)
        {
            int i;

            if (A == null) throw new
             ImproperArgumentException("Matrix for copying does not exist");

            if ((A.NCols < 1) || (A.NRows < 1))
                throw new
                        ImproperArgumentException("Cannot make a copy of Matrix " + A.ToString() + " " + A.NRows + " " + A.NCols);


            nCols = A.NCols;
            nRows = A.nRows;
            matrix = new Vectors();
            for (i = 0; i < nRows; i++)
            {
                matrix.Add(new Vector(A[i]));
            }
            sparsed = A.Sparsed;
            lowTriangle = A.lowTriangle;
            nLinIndep = nRows;
        }

        /// <summary>
        /// Constructor that allows to get a submatrix of the matrix A
        /// </summary>
        /// <param name="A">The matrix to construct from</param>
        /// <param name="RStart">Начальные индексы</param>
        /// <param name="CStart"></param>
        /// <param name="REnd">Конечные индексы</param>
        /// <param name="CEnd"></param>
        public Matrix(Matrix A, int RStart, int CStart, int REnd, int CEnd)
        {
            int i, j;
            // Bounds are inclusive at both ends. From a 5 × 5 A, the arguments (1, 2, 3, 4) give a
            // 3 × 3 matrix of rows 1..3 and columns 2..4, and RStart = REnd selects a single row.
            if ((RStart < 0) || (CStart < 0) || (REnd > A.NRows - 1) || (CEnd > A.NCols - 1) || (RStart > REnd) || (CStart > CEnd))
            {
                throw new
                    ImproperArgumentException("Неправильные параметры копирования матрицы " + RStart + "  " + CStart + "  " + REnd + "  " + CEnd);
            }
            nRows = REnd - RStart + 1;
            nCols = CEnd - CStart + 1;
            matrix = new Vectors(nRows, nCols);
            for (i = RStart; i <= REnd; i++)
                for (j = CStart; j <= CEnd; j++) matrix[i - RStart, j - CStart] = A[i, j];
            nLinIndep = nRows;
        }

        /// <summary>
        /// Leaves the row storage unassigned; unlike Matrix(0, n), it does not create an empty row
        /// list.
        /// </summary>
        public Matrix()
        {
            nCols = 0;
            nRows = 0;
            sparsed = false;
            lowTriangle = false;
            nLinIndep = nRows;
        }


        /// <summary>
        /// Copies only the diagonal of D. MyRQ3 and the solvers call this with DiagMatrix(n, 1) to
        /// get dense identity matrices.
        /// </summary>
        public Matrix(DiagMatrix D)
        {
            int n = D.Size;
            if (n < 1) throw new ImproperArgumentException("Empty diag matrix for getting full one");
            nRows = n; nCols = n;
            matrix = new Vectors(n, n);
            for (int i = 0; i < n; i++) matrix[i, i] = D[i, i];
            sparsed = false;
            lowTriangle = false;
            nLinIndep = nRows;
        }


        /// <summary>
        /// Reads one matrix row per text line. The first line fixes the column count, and every
        /// later line must have the same number of numeric tokens, so a blank line after the first
        /// throws. The finished matrix is switched to sparse row storage.
        /// </summary>
        public Matrix(string Path)
        {
            string[] s;
            try { s = System.IO.File.ReadAllLines(Path); }
            catch { throw new ImproperArgumentException("Unable to open a file with the Matrix " + Path); }

            if (s.Length < 1) throw new ImproperArgumentException("Empty file for matrix " + Path);

            nRows = s.Length;

            for (int i = 0; i < nRows; i++)
            {
                // A token is any run of digits, comma, dot, minus and plus, and any other
                // character separates tokens. So "1,5" stays one token and reaches double.Parse
                // unchanged, which reads it under the current culture.
                MatchCollection numberMatches = Regex.Matches(s[i], @"[0123456789\,\.\-\+]+", RegexOptions.ExplicitCapture);

                if (i == 0)
                {
                    nCols = numberMatches.Count;
                    if (nCols < 1) throw new ImproperArgumentException("Empty first line of the matrix " + Path);
                    matrix = new Vectors(nRows, nCols);
                }
                else if (nCols != numberMatches.Count) throw new
                            ImproperArgumentException("Number of elements in line " + i + "of the matrix " + Path + " does not much to number of elements in the first line " + nCols);
                for (int j = 0; j < nCols; j++) matrix[i, j] = double.Parse(numberMatches[j].ToString());

            }

            ConvertToSparsed();
            lowTriangle = false;
            nLinIndep = nRows;
        }

        /// <summary>
        /// Writes one line per row using ToString under the current culture, in ASCII. Non-negative
        /// values get an extra leading space so they line up with negative ones.
        /// </summary>
        public virtual void MatrixToFile(string Path)
        {
            string[] filestr = new string[nRows];
            for (int i = 0; i < nRows; i++)
            {
                string tempstr = "";
                for (int j = 0; j < nCols; j++)
                {
                    if (this[i, j] >= 0) tempstr = tempstr + " ";
                    tempstr += (this[i, j].ToString() + " ");
                }
                filestr[i] = tempstr;
            }
            System.IO.File.WriteAllLines(Path, filestr, Encoding.ASCII);
        }

        /// <summary>
        /// Writes each value as an integer followed by two spaces.
        /// </summary>
        public virtual void MatrixToFile2(string Path)
        {
            string[] filestr = new string[nRows];
            for (int i = 0; i < nRows; i++)
            {
                string tempstr = "";
                for (int j = 0; j < nCols; j++)
                {
                    // The cast truncates toward zero, so 2.9 is written as 2 and −2.9 as −2.
                    int k = (int)this[i, j];
                    tempstr += string.Format("{0}  ", k);
                }
                filestr[i] = tempstr;
            }

            System.IO.File.WriteAllLines(Path, filestr, Encoding.ASCII);
        }

        /// <summary>
        /// Each row converts itself, and the flag is set only after all rows are done.
        /// </summary>
        public void ConvertToSparsed()
        {
            for (int i = 0; i < nRows; i++)
            {
                this[i].ConvertToSparsed();
            }
            sparsed = true;
        }


        public void ConvertToNonSparsed()
        {
            for (int i = 0; i < nRows; i++)
            {
                this[i].ConvertToNonSparsed();
            }
            sparsed = false;
        }




        /// <summary>
        /// The row must already have nCols entries; nRows is recomputed from the list so the two
        /// stay in step.
        /// </summary>
        public void Add(Vector NewRow)
        {
            if (NewRow.Size != nCols)
            {
                throw new ImproperArgumentException("Improper attempt to add row to matrix. Matrix nCols " +
                                               nCols + " row size = " + NewRow.Size);
            }
            matrix.Add(NewRow);
            nRows = matrix.Count;
        }

        /// <summary>
        /// Element-wise this − A for equal, non-empty shapes, computed row by row with Vector
        /// subtraction into a new result matrix.
        /// </summary>
        public virtual Matrix Subtr(Matrix A)
        {
            if ((A.NRows != nRows) || (A.NCols != nCols) || (nRows < 1) || (nCols < 1))
                throw
                     new ImproperArgumentException("Matrixes for subtracting do not match " + ToString() +
                                                        "  " + nRows + " " + nCols + "  " + A.ToString() + "  " + A.NRows + " " + A.NCols);

            Matrix R = new Matrix(nRows, nCols);
            for (int i = 0; i < nRows; i++) R[i] = this[i] - A[i];

            return R;
        }

        /// <summary>
        /// Multiplies every row by K into a new matrix; an empty matrix throws.
        /// </summary>
        public virtual Matrix MultNum(double K)
        {
            if ((nRows < 1) || (nCols < 1))
                throw
                    new ImproperArgumentException("Matrix multiplication by number: improper matrix " +
                                                       ToString() + " " + nRows + " " + nCols);
            Matrix R = new Matrix(nRows, nCols);
            for (int i = 0; i < nRows; i++) R[i] = this[i] * K;

            return R;
        }

        /// <summary>
        /// Computes A·this, so this is multiplied by A from the left. A.NCols must equal
        /// this.NRows, and the result is A.NRows × nCols. It runs a plain triple loop through the
        /// element indexer, so the cost is A.NRows·nCols·nRows whatever the storage mode.
        /// </summary>
        public virtual Matrix MultLeft(Matrix A)
        {
            double temp;


            if (A.NCols != nRows)
                throw
                     new ImproperArgumentException("Improper Matrix Multiplication " + A.ToString() + " nRows = " + A.nRows.ToString() + " and "
                                                      + ToString() + " nRows = " + nRows.ToString());
            if ((A.NCols < 1) || (A.NRows < 1) || (nCols < 1) || (nRows < 1))
                throw
                     new
                    ImproperArgumentException("Matrix Multiplication: zero numbers of cols or rows " +
                                                    A.ToString() + ": " + A.NCols + " " + A.NRows +
                                                              "  " + ToString() + ": " + nCols + " " + nRows);
            Matrix R = new Matrix(A.NRows, nCols);

            for (int i = 0; i < A.NRows; i++)
            {
                for (int j = 0; j < nCols; j++)
                {
                    temp = 0;
                    for (int k = 0; k < nRows; k++)
                        temp += A[i, k] * this[k, j];
                    R[i, j] = temp;
                }
            }

            return R;
        }

        /// A auxiliary procedure
        public Matrix T()
        {
            int i;
            int j;

            // Reads the row storage directly regardless of the sparsed flag; T2 is the variant
            // that switches to dense rows first.
            Matrix T = new Matrix(nCols, nRows);
            for (i = 0; i < nRows; i++)
            {
                for (j = 0; j < nCols; j++) T[j, i] = matrix[i, j];
            }

            return T;
        }

        /// A good but slow method
        public Matrix T2()
        {
            int i;
            int j;

            // Remembers the storage mode, switches this matrix to dense rows while copying, and
            // converts it back to sparse afterwards, so this matrix itself is changed for the
            // duration of the call.
            bool sparsedFlag = this.sparsed;

            if (this.sparsed)
            {
                this.ConvertToNonSparsed();
                this.sparsed = false;
            }

            Matrix T = new Matrix(nCols, nRows);
            for (i = 0; i < nRows; i++)
            {
                for (j = 0; j < nCols; j++) T[j, i] = matrix[i, j];
            }

            if (sparsedFlag)
            {
                this.ConvertToSparsed();
                this.sparsed = true;
            }

            return T;
        }

        /// <summary>
        /// Copies column j into a new vector of length nRows.
        /// </summary>
        public Vector Column(int j)
        {
            if ((j < 0) || (j >= nCols))
                throw new ImproperArgumentException("Marix.Column(): getting an iproper column of the matrix: " + j);
            int n = nRows;
            Vector V = new Vector(n);
            for (int i = 0; i < n; i++) V[i] = matrix[i, j];
            return V;
        }

        /// <summary>
        /// Overwrites the existing column j entry by entry; nothing is shifted and nCols stays the
        /// same.
        /// </summary>
        public void InsertCol(int j, Vector v)
        {
            if ((j < 0) || (j >= nCols))
                throw new ImproperArgumentException("Marix.InsertCol(): inserting an iproper column of the matrix: " + j);
            if (v.Size != nRows) throw new ImproperArgumentException("Marix.InsertCol(): inserted column has iproper size: " + v.Size);
            int n = nRows;
            for (int i = 0; i < n; i++) matrix[i, j] = v[i];
        }


        /// <summary>
        /// Row vector times matrix: R[j] = Σ_i V[i]·this[i, j], so V needs nRows entries and the
        /// result has nCols.
        /// </summary>
        public virtual Vector MultLeft(Vector V)
        {
            double temp;

            if (V.Size != nRows)
                throw
                     new ImproperArgumentException("Improper Matrix Multiplication by Vector from left " + V.ToString() + " size = " + V.Size + " and "
                                                      + ToString() + " nRows = " + nRows.ToString());
            if ((V.Size < 1) || (nCols < 1) || (nRows < 1))
                throw
                     new
                    ImproperArgumentException("Matrix Multiplication by Vector: zero numbers of cols or rows " +
                                                   V.ToString() + ": " + V.Size + "  " + ToString() + ": " + nCols + " " + nRows);

            Vector R = new Vector(nCols);

            for (int j = 0; j < nCols; j++)
            {
                temp = 0;
                for (int i = 0; i < nRows; i++)
                    temp += V[i] * this[i, j];
                R[j] = temp;
            }

            return R;
        }


        /// <summary>
        /// Matrix times column vector, one row inner product per result entry; V needs nCols
        /// entries.
        /// </summary>
        public virtual Vector MultRight(Vector V)
        {
            if (V.Size != nCols)
                throw
                     new ImproperArgumentException("Improper Matrix Multiplication by Vector from right " + V.ToString() + " size = " + V.Size + " and "
                                                     + ToString() + " nCols = " + nCols.ToString());
            if ((V.Size < 1) || (nCols < 1) || (nRows < 1))
                throw
                     new
                    ImproperArgumentException("Matrix Multiplication by Vector: zero numbers of cols or rows " +
                                                   V.ToString() + ": " + V.Size + "  " + ToString() + ": " + nCols + " " + nRows);

            Vector R = new Vector(nRows);

            for (int i = 0; i < nRows; i++)
            {
                R[i] = this[i] * V;
            }

            return R;
        }

        /// <summary>
        /// Skipping iStart elements
        /// </summary>
        /// <param name="V"></param>
        /// <param name="iStart"></param>
        /// <returns></returns>
        public Vector MultRightPart(Vector V, int iStart)
        {
            // Computes only rows iStart and later, each as an inner product that starts at index
            // iStart; entries 0..iStart−1 of the result are left as created. iStart must be a
            // valid column index. MyRQ3 uses this so rows finished in earlier steps are not
            // touched.
            if (V.Size != nCols)
                throw
                     new ImproperArgumentException("Improper Matrix Partial Multiplication by Vector from right " + V.ToString() + " size = " + V.Size + " and "
                                                     + ToString() + " nCols = " + nCols.ToString());
            if ((V.Size < 1) || (nCols < 1) || (nRows < 1))
                throw
                     new
                    ImproperArgumentException("Matrix Partial Multiplication by Vector: zero numbers of cols or rows " +
                                                   V.ToString() + ": " + V.Size + "  " + ToString() + ": " + nCols + " " + nRows);

            if ((iStart >= V.Size) || (iStart < 0)) throw
                    new ImproperArgumentException("Matrix Partial Multiplication by Vector: start index out of bounds " + iStart.ToString());

            Vector R = new Vector(nRows);

            for (int i = iStart; i < nRows; i++)
            {
                R[i] = this[i].InnerProdPart(V, iStart);
            }

            return R;
        }


        /// <summary>
        /// Element-wise sum of equal, non-empty shapes into a new matrix.
        /// </summary>
        public virtual Matrix Sum(Matrix A)
        {
            if ((A.NRows != nRows) || (A.NCols != nCols) || (nRows < 1) || (nCols < 1))
                throw
                     new ImproperArgumentException("Matrixes for adding do not match " + ToString() +
                                                        "  " + nRows + " " + nCols + "  " + A.ToString() + "  " + A.NRows + " " + A.NCols);

            Matrix R = new Matrix(nRows, nCols);
            for (int i = 0; i < nRows; i++) R[i] = this[i] + A[i];

            return R;
        }

        /// <summary>
        /// Skipping all rows with index less than iStart
        /// </summary>
        /// <param name="A"></param>
        /// <param name="iStart"></param>
        public void AddPart(Matrix A, int iStart)
        {
            // Adds A into this matrix in place, only for rows from iStart on, each through SumPart
            // from index iStart; iStart must be a valid row index. MyRQ3 relies on the rows above
            // iStart being left alone.
            if ((A.NRows != nRows) || (A.NCols != nCols) || (nRows < 1) || (nCols < 1))
                throw
                     new ImproperArgumentException("AddPart: Matrixes for adding do not match " + ToString() +
                                                        "  " + nRows + " " + nCols + "  " + A.ToString() + "  " + A.NRows + " " + A.NCols);
            if ((iStart > nRows - 1) || (iStart < 0)) throw new ImproperArgumentException("AddPart: improper iStart " + iStart.ToString());
            for (int i = iStart; i < nRows; i++)
            {
                this[i] = this[i].SumPart(A[i], iStart);
            }

        }


        /// <summary>
        /// The operators forward to the methods above. A * B calls B.MultLeft(A), which gives the
        /// ordinary product A·B; V * A is a row-vector product and A * V a column-vector product.
        /// </summary>
        public static Matrix operator *(Matrix A, Matrix B)
        {
            return B.MultLeft(A);
        }

        public static Vector operator *(Vector V, Matrix A)
        {
            return A.MultLeft(V);
        }

        public static Vector operator *(Matrix A, Vector V)
        {
            return A.MultRight(V);
        }

        public static Matrix operator +(Matrix A, Matrix B)
        {
            return A.Sum(B);
        }

        public static Matrix operator -(Matrix A, Matrix B)
        {
            return A.Subtr(B);
        }

        public static Matrix operator *(double K, Matrix A)
        {
            return A.MultNum(K);
        }
        public static Matrix operator *(Matrix A, double K)
        {
            return A.MultNum(K);
        }

        /// <summary>
        ///  Householder orthogonalization with row permutations
        /// </summary>
        /// <param name="UU">A matrix with "Householder vectors"</param>
        /// <param name="Rv">A matrix R, upper triangle</param>
        /// <param name="Perm">A permutation matrix</param>
        public void MyRQ3(out Matrix UU, out Matrix Rv, out Matrix Perm)
        {
            // Turns a copy of this matrix into lower-triangular form. Step j builds a reflector u
            // from row j and multiplies rows j and below by I − 2·u·uᵀ from the right, so Rv ends
            // up as Perm·A·H0·H1·…, which Rv1_3 solves by forward substitution. This matrix itself
            // is not modified.
            int m = this.nRows;
            int n = this.nCols;
            int NIndep = m;// maybe we can suppoe that matrix A has full rank

            // UU is m × n, and row j receives the reflector vector built at step j; rows from the
            // stopping step on are left as created.
            UU = new Matrix(m, n);
            // Householder vectors
            Rv = new Matrix(this); // looking for upper triangular matrix

            // Perm starts as the m × m identity and absorbs every row move, so callers can apply
            // the same reordering to the right-hand side.
            DiagMatrix PermInit = new DiagMatrix(m, 1); Perm = new Matrix(PermInit); //to process zero elements in Ci
            Perm.ConvertToSparsed();
            bool zeroSource = false;
            // Counts row moves over the whole factorization and is never reset between rows. The
            // test j + ki > m − 1 therefore gets stricter as moves accumulate, and once it holds,
            // the rows from j on are treated as dependent.
            int ki = 0;
            for (int j = 0; j < m; j++)
            {
                UU[j] = Rv[j].House(j, out zeroSource);
                while (zeroSource) /* moving the j-th line to the bottom
                                    to have a non-zero coefficient on the diagonal*/
                {
                    ki++;
                    if ((j + ki) > (m - 1))
                    { //probably, non-full rank matrix
                        break;
                    }
                    // Starts from the identity. With m = 4 and j = 1, the edits below make Rr·Rv
                    // list rows 0, 2, 3, 1: row 1 goes last and rows 2 and 3 move up one. Perm is
                    // multiplied by the same Rr.
                    Matrix Rr = new Matrix(new DiagMatrix(m, 1));
                    /* Rr is a permutation matrix that moves the j-th line to the bottom
                       and shifts the following lines up */

                    Rr[j, j] = 0; Rr[m - 1, j] = 1;
                    if ((j + 1) < m)
                    {
                        for (int ll = (j + 1); ll < m; ll++)
                        {
                            Rr[ll, ll] = 0;
                            Rr[ll - 1, ll] = 1;
                        }
                    }
                    Rr.ConvertToSparsed();
                    Rv = Rr * Rv;
                    Perm = Rr * Perm;

                    UU[j] = Rv[j].House(j, out zeroSource);

                }
                // Besides firing when the while loop runs out of rows, this check can fire with no
                // new move when earlier moves already push j + ki past m − 1. NIndep becomes j, so
                // only rows 0..j−1 count as independent, and the reflection for row j is not
                // applied.
                if ((j + ki) > (m - 1))
                {
                    NIndep = j;
                    break;
                }

                // applying the Householder reflection without forming its matrix
                Vector z = Rv.MultRightPart(UU[j], j);
                z = z.MultNumPart(-2, j);
                Matrix M1 = z.MatrProdPart(UU[j], j);
                Rv.AddPart(M1, j);

            }

            // Rv1_3 rejects a matrix without LowTriangle, and Rv1_3 and Q read NLinIndep, so these
            // assignments are what make the outputs usable by the later steps.
            Rv.LowTriangle = true;
            Rv.NLinIndep = NIndep;
            UU.NLinIndep = NIndep;
        }

        /// <summary>
        /// Solution of Ry=Permutation*Ax=P(Ax) with MyRQ3-obtained arguments
        /// <param name="Perm">Permutation matrix</param>
        /// </summary>
        public Vector Rv1_3(Matrix Perm, Vector yv)
        {
            // R must come from MyRQ3, yv must have one entry per row, and Perm must be square with
            // that many rows.
            if (!lowTriangle) throw new ImproperArgumentException("Матрица не является треугольной");
            if (yv.Size != nRows)
                throw new ImproperArgumentException("Вектор правых частей неправильного размера" + nRows + "  " + yv.Size);
            if ((Perm.nRows != nRows) || (Perm.nRows != Perm.nCols)) throw new ImproperArgumentException("Неправильный размер матрицы перестановок");

            // Perm reorders yv the way MyRQ3 reordered the rows. Only the first nLinIndep entries
            // are kept, so equations classed as dependent are dropped rather than solved.
            Vector yv2 = Perm * yv;
            yv2.Trunc(nLinIndep);


            Vector yi = new Vector(nLinIndep);// Вектор вычисляемых решений

            // Forward substitution yi[i] = (yv2[i] − Σ_{k<i} R[i,k]·yi[k]) / R[i,i]. For R =
            // [[2,0],[1,4]] and yv2 = (4, 10): yi[0] = 4/2 = 2, and yi[1] = (10 − 1·2)/4 = 2.
            for (int i = 0; i < nLinIndep; i++)
            {
                double numerator = yv2[i];

                if (i > 0) numerator -= yi.InnerProdPart(this[i], 0, i - 1);
                double denom = this[i, i];

                // A diagonal whose magnitude is not above 1e-12 is skipped, so that component is
                // not assigned and keeps the value it had when yi was created.
                if (Math.Abs(denom) > 1.0E-12) yi[i] = numerator / denom;
            }

            return yi;
        }

        //===============Restoring Q===========================

        public Matrix Q(Matrix UU, out Matrix QTQ)
        {
            // Works only from UU and ignores this matrix's entries. n is the reflector length and
            // l the independent count that MyRQ3 stored on UU.
            int n = UU.NCols;
            int l = UU.NLinIndep;
            Matrix Q;
            Matrix Pnum;
            Vector u;
            double alpha;

            // Q starts as the dense n × n identity.
            DiagMatrix PD = new DiagMatrix(n, 1.0);
            Q = new Matrix(PD);

            for (int ni = 0; ni < l; ni++)
            {
                Pnum = new Matrix(PD);

                u = UU[ni];

                // Fills Pnum = I − 2·u·uᵀ only on indices ni..n−1, so the leading ni × ni block
                // stays identity. Off-diagonal entries are written symmetrically from a single
                // pass over the upper triangle.
                for (int row = ni; row < (n - 1); row++)
                {
                    for (int col = row + 1; col < n; col++)
                    {
                        alpha = -2 * u[row] * u[col];
                        Pnum[row, col] = alpha;
                        Pnum[col, row] = alpha;
                    }
                }

                for (int ii = ni; ii < n; ii++)
                {
                    alpha = u[ii]; alpha *= alpha;
                    Pnum[ii, ii] = 1 - 2 * alpha;
                }
                // Accumulates H0·H1·…·H_{l−1} in that order, with one dense n × n product per
                // reflector.
                Q = Q * Pnum;
            }

            // Each Pnum is symmetric, so the transpose is H_{l−1}·…·H0; its first l rows become
            // Qrez.
            Q = Q.T();

            Matrix Qrez = new Matrix(l, n);

            for (int i = 0; i < l; i++) Qrez[i] = Q[i];

            // QTQ = Qrezᵀ·Qrez is n × n; the solvers use it in terms of the form I − T·QTQ·T⁻¹.
            QTQ = Qrez.T() * Qrez;

            return Qrez;
        }

        //========================================================================

        /// <summary>
        /// Measured and unmeasured variables: all measured
        /// </summary>
        /// <param name="y">Right-hand side</param>
        /// <param name="x0">Vector of apriori known quantities</param>
        /// <param name="Tol">Тolerances vector with necessary ordering of coordinates
        /// in order to provide Rv-Ry correctnes: y is supposed to be unchanged</param>
        /// <param name="Perm">Permutation matrix over right-hand side: not for external use</param>
        /// <param name="NIndep"></param>
        /// <param name="ConciledTol">Vector of calackted tolerances for all x </param>
        /// <returns>x vector solving the eq Ax=y + hat_e </returns>
        public Vector HouseholderAllMeasured(Vector y, Vector x0, Vector Tol,
            out Matrix Perm, out int NIndep, out Vector ConciledTol)
        {
            // y must have one entry per row, and Tol one entry per column of this matrix.
            if (y.Size != nRows)
                throw new ImproperArgumentException("Несоответствие размерностей правой части " +
                    y.Size + " и матрицы " + nRows + " при решении уравнения методом Хаусхолдера");


            int nCols = this.NCols;

            //слагаемые, соответствующие векторам погрешностей hat e и hat k
            DiagMatrix TolDiagMatr = new DiagMatrix(Tol);
            Vector InvTol = new Vector(Tol.Size);
            Vector SqrTol = new Vector(Tol.Size);


            // Clamps each tolerance whose magnitude is below 1e-7 to 1e-7, writing back into the
            // caller's Tol, so the inverse stays finite. A zero tolerance becomes 1e-7, with
            // inverse 1e7 and square 1e-14.
            for (int tmpCounter = 0; tmpCounter < Tol.Size; tmpCounter++)

            {
                double tmpVarTol = Tol[tmpCounter];
                if (Math.Abs(tmpVarTol) < 1.0e-7) Tol[tmpCounter] = tmpVarTol = 1.0e-7;
                InvTol[tmpCounter] = (1.0 / tmpVarTol);
                SqrTol[tmpCounter] = tmpVarTol * tmpVarTol;
            }

            DiagMatrix DiagMatrInvTol = new DiagMatrix(InvTol);
            DiagMatrix DiagMatrTolSqr = new DiagMatrix(SqrTol);
            DiagMatrix D = new DiagMatrix(nCols, 1);


            // Scales column k by Tol[k]. With T = diag(Tol) and x = x0 + T·w, the constraint A·x =
            // y becomes (A·T)·w = y − A·x0, which is the system factored below.
            Matrix newMatrix = this * TolDiagMatr;

            // Матрица ортогонализируется методом MyRQ3, определяются 
            // матрица R, матрица Хаусхолдера UU и матрица перестановок Perm
            Matrix UU;
            Matrix R;
            newMatrix.MyRQ3(out UU, out R, out Perm);

            // Number of rows of the scaled matrix that MyRQ3 kept as independent; it is also the
            // length of Z.
            NIndep = R.NLinIndep;

            //Для хаусхолдерова решения нам нужно:
            // умножить обе части уравнения на Perm
            // ищем матрицу \mathbf Q: penalty matrix использующую только строки для линейно-независимых столбцов
            Matrix Qu1 = this.Q(UU, out Matrix Qu2);

            // The residual of the a priori values, y - A x0; Rv1_3 applies Perm to it.
            Vector Z = R.Rv1_3(Perm, y - this * x0);

            // Qu1ᵀ·Z maps the forward-substitution result back through the reflectors to w, and
            // T·w + x0 undoes the column scaling, so each correction is measured in units of its
            // tolerance.
            Vector x = TolDiagMatr * Qu1.T() * Z + x0;

            // Вычисление ковариационной матрицы
            Matrix AInv = D - TolDiagMatr * Qu2 * DiagMatrInvTol;

            // The covariance is AInv·T²·AInvᵀ, where AInv = I − T·QTQ·T⁻¹ from the line above. The
            // reconciled tolerances are the square roots of its diagonal, one per column.
            Matrix CovarMatrix = AInv * DiagMatrTolSqr * AInv.T();
            ConciledTol = new Vector(nCols);

            for (int tmpCounter = 0; tmpCounter < nCols; tmpCounter++)
                ConciledTol[tmpCounter] = Math.Sqrt(CovarMatrix[tmpCounter, tmpCounter]); //ok for for zero-components

            return x;
        }

        //=============================================================================

        public Vector HouseholderWithUnmeasured1(Vector y, Vector x0, Vector Tol, Vector MeasureInd,
            out Vector Status, out Matrix Perm, out int NIndep)
        {
            // MeasureInd must have one entry per column. An entry above 0.5 puts the column in
            // DNonMeasured and gives it Status 2; any other value counts it as measured.
            if (y.Size != nRows)
                throw new ImproperArgumentException("Несоответствие размерностей правой части " +
                    y.Size + " и матрицы " + nRows + " при решении уравнения методом Хаусхолдера");
            if (MeasureInd.Size != NCols)
                throw new ImproperArgumentException("Несоответствие размерности вектора индикаторов " +
                    MeasureInd.Size + " и числа столбцов матрицы уравнения  " + nRows + " при решении уравнения методом Хаусхолдера" +
                    " при наличии неизм. переменных");
            int nCols = this.NCols;

            //слагаемые, соответствующие векторам погрешностей hat e и hat k
            DiagMatrix TolDiagMatr = new DiagMatrix(Tol);
            Vector InvTol = new Vector(Tol.Size);
            // Same clamp as in HouseholderAllMeasured: tolerances below 1e-7 in magnitude are
            // overwritten in the caller's Tol.
            for (int tmpCounter = 0; tmpCounter < Tol.Size; tmpCounter++)
            {
                if (Math.Abs(Tol[tmpCounter]) < 1.0e-7) Tol[tmpCounter] = 1.0e-7;
                InvTol[tmpCounter] = (1.0 / Tol[tmpCounter]);
            }


            DiagMatrix DiagMatrInvTol = new DiagMatrix(InvTol);

            DiagMatrix D = new DiagMatrix(nCols, 1);
            DiagMatrix DMeasured = new DiagMatrix(nCols, 0);
            DiagMatrix DNonMeasured = new DiagMatrix(nCols, 0);

            // The two diagonals are complementary 0/1 masks. For MeasureInd = (0, 1, 0) they are
            // diag(1, 0, 1) and diag(0, 1, 0), so DMeasured + DNonMeasured = D.
            for (int tmpCounter = 0; tmpCounter < nCols; tmpCounter++)
                if (MeasureInd[tmpCounter] > 0.5) DNonMeasured[tmpCounter, tmpCounter] = 1.0;
                else DMeasured[tmpCounter, tmpCounter] = 1.0;

            // Same scaling as in HouseholderAllMeasured: column k of A is multiplied by Tol[k]
            // before factoring.
            Matrix newMatrix = this * TolDiagMatr;

            Matrix UU;
            Matrix R;
            newMatrix.MyRQ3(out UU, out R, out Perm);

            NIndep = R.NLinIndep;

            //Вычисление матрицы Qu2, входящей в решение
            //Матрица R, UU по-прежнему определяют ортогонализацию 
            //, матрица Qu2 строится по UU
            this.Q(UU, out Matrix Qu2);

            // AIn = I − T·QTQ·T⁻¹. Only the QTQ output of Q is used here; its returned rows are
            // discarded.
            Matrix AIn = D - TolDiagMatr * Qu2 * DiagMatrInvTol;
            // Householder3Part2 returns Qrezᵀ·Z without forming Q. Unlike HouseholderAllMeasured,
            // the right-hand side is y itself rather than y − A·x0, and x0 is not added.
            Vector x = this.Householder3Part2(R, UU, Perm, y);

            x = TolDiagMatr * x;

            // Combines the scaled correction with the a-priori values of the columns marked by
            // MeasureInd > 0.5, mapped through AIn.
            Vector aggregate = AIn * DNonMeasured * x0 + x;

            // A = I − AIn·DMeasured is square, nCols × nCols. It goes through the same MyRQ3, Q
            // and Householder3Part2 sequence so that x1 solves A·x1 = aggregate through its
            // factorization.
            Matrix A = D - AIn * DMeasured;

            Matrix UU_AInv;
            Matrix R_AInv;
            Matrix Perm_AInv;
            A.MyRQ3(out UU_AInv, out R_AInv, out Perm_AInv);

            A.Q(UU_AInv, out Matrix Qu2_AInv);

            // Called on this rather than on A. Householder3Part2 sizes its result with this.NCols,
            // which equals A's column count because A is nCols × nCols.
            Vector x1 = this.Householder3Part2(R_AInv, UU_AInv, Perm_AInv, aggregate);

            Matrix AInv = D - Qu2_AInv;

            Vector result = x1 + AInv * x0;

            // AInv restricted to measured rows and columns; a measured column whose row here has
            // norm below 1e-12 gets Status 1.
            Matrix tolInvMatr = DMeasured * AInv * DMeasured;

            Status = new Vector(nCols);
            // Status entries of measured columns with a larger row norm are not assigned and keep
            // their value from new Vector(nCols).
            for (int tmpCounter = 0; tmpCounter < nCols; tmpCounter++)
                if (MeasureInd[tmpCounter] > 0.5) Status[tmpCounter] = 2;
                else if ((tolInvMatr[tmpCounter]).Norm() < 1.0e-12) Status[tmpCounter] = 1;



            return result;
        }

        //================General computation of the solution=======================
        public Vector Householder3Part2(Matrix R, Matrix UU, Matrix Perm, Vector y)
        {


            // Forward substitution gives a vector of length R.NLinIndep. It is padded to
            // this.NCols, and the trailing entries keep their initial value.
            Vector x = R.Rv1_3(Perm, y);
            Vector xi = new Vector(NCols);

            int xilen = x.Size;
            for (int i = 0; i < xilen; i++) xi[i] = x[i];


            // Applies the reflectors in reverse order, ii = xilen−1 down to 0 (for xilen = 3: 2,
            // 1, 0). Each step is xi ← xi − 2·(u·xi)·u on indices from ii on, giving
            // H0·H1·…·H_{xilen−1}·xi, the same vector Q(...)ᵀ·x would give, without an n × n
            // matrix.
            for (int j = 1; j <= xilen; j++)
            {
                int ii = xilen - j;

                double temp = (-2.0) * UU[ii].InnerProdPart(xi, ii);

                Vector PPert = UU[ii].MultNumPart(temp, ii);
                xi = xi.SumPart(PPert, ii);
            }

            return xi;
        }

        public void PrintSolutionStat(string name, Vector Y, Vector X0, Vector Tol, Vector Sol)

        {
            // Y must match the row count, and X0, Tol and Sol the column count.
            if (Y.Size != nRows)
                throw new ImproperArgumentException("Length of right-hand side vector " + Y.Size + " is not equal to number of matrix rows " + nRows);
            if (X0.Size != nCols)
                throw new ImproperArgumentException("Length of vector x0 " + X0.Size + " is not equal to number of matrix columns " + nCols);
            if (Tol.Size != nCols)
                throw new ImproperArgumentException("Length of vector tol " + Tol.Size + " is not equal to number of matrix columns " + nCols);
            if (Sol.Size != nCols)
                throw new ImproperArgumentException("Length of vector sol " + Sol.Size + " is not equal to number of matrix columns " + nCols);

            // Residual = A·Sol − Y; its norm is what gets printed as the error norm.
            Vector Residual = this * Sol - Y;
            // The minimum search starts from index 0, so the vectors need at least one entry; on
            // ties the first index is kept.
            double minSolComponent = Sol[0];
            double minTolComponent = Tol[0];
            int minComponentIndex = 0;
            int negCount = 0;
            int negOverTolCount = 0;
            int negZeroMeasuredCount = 0;
            int zeroTolCount = 0;
            for (int i = 0; i < nCols; i++)
            {
                if (Sol[i] < minSolComponent)
                {
                    minSolComponent = Sol[i];
                    minComponentIndex = i;
                }

                if (Sol[i] < 0.0)
                {
                    negCount++;
                    if (-Sol[i] > Tol[i]) negOverTolCount++;
                    // Counts negative components whose a-priori value is exactly zero.
                    if (X0[i] == 0) negZeroMeasuredCount++;
                }

                if (Tol[i] < minTolComponent) minTolComponent = Tol[i];
                if (Tol[i] == 0) zeroTolCount++;
            }

            Console.WriteLine();
            Console.WriteLine("   Dense matrix " + name + "  " + nRows + " x " + nCols);
            Console.WriteLine("   Error norm >>>>> " + string.Format("{0:E1}", Residual.Norm()) + " <<<<<");
            Console.WriteLine("   Negative sol components: " + negCount + " (" + negOverTolCount + " over tol)" + ((negCount > 0) ? string.Format(", min {0:E1} at {1:D}", minSolComponent, minComponentIndex, Tol[minComponentIndex]) : ""));
            Console.WriteLine("   Negative sol components among zero-measured: " + negZeroMeasuredCount);
            Console.WriteLine("   Zero tolerances: " + zeroTolCount);
            if (zeroTolCount == 0) Console.WriteLine("   Minimum tolerance: " + string.Format("{0:E1}", minTolComponent));

            Vector DifVect = Sol - X0;
            Console.WriteLine(string.Format("   Correction norm: {0:E1}", DifVect.Norm()));

            // ToList copies the entries, so the in-place absolute values and the sort do not touch
            // DifVect.
            var tmp = DifVect.InnerVector.ToList();
            for (int tmpCounter = 0; tmpCounter < nCols; tmpCounter++) tmp[tmpCounter] = Math.Abs(tmp[tmpCounter]);
            tmp.Sort();
            // Index (nCols−1)/2 is the middle entry for odd counts and the lower of the two middle
            // entries for even ones: nCols = 4 gives index 1, the second smallest absolute
            // correction.
            Console.WriteLine(string.Format("   Correction median: {0:E1}", tmp[(nCols - 1) / 2]));


            Console.WriteLine();
        }

        public int NRows { get { return nRows; } }
        public int NCols { get { return nCols; } }

        /// <summary>
        /// Virtual, so derived types can change element access; T, T2, Column, InsertCol and
        /// several constructors bypass it and use the row storage directly.
        /// </summary>
        public virtual double this[int i, int j] // индексатор
        {
            get { return matrix[i, j]; }
            set { matrix[i, j] = value; }
        }

        /// <summary>
        /// Sum, Subtr, MultNum and Q build their results by assigning whole rows through this
        /// setter.
        /// </summary>
        public virtual Vector this[int i] // индексатор
        {      // строчек сделан аналогично
            get { return matrix[i]; }
            set { matrix[i] = value; }
        }


        /// <summary>
        /// Setting this changes only the flag. ConvertToSparsed and ConvertToNonSparsed change the
        /// rows' storage and the flag together.
        /// </summary>
        public bool Sparsed
        {
            get { return sparsed; }
            set { sparsed = value; }
        }

        /// <summary>
        /// Rv1_3 requires this to be true. MyRQ3 sets it on its R output, and the copy constructor
        /// carries it over.
        /// </summary>
        public bool LowTriangle
        {
            get { return lowTriangle; }
            set { lowTriangle = value; }
        }
        /// <summary>
        /// Rv1_3 reads this as the number of equations to solve, and Q reads it as the number of
        /// reflectors to apply.
        /// </summary>
        public int NLinIndep
        {
            get { return nLinIndep; }
            set { nLinIndep = value; }
        }

    }// end of class Matrix
}
