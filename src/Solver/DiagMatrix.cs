/*
 * A square matrix stored as just its diagonal entries: the indexer reads 0.0 off the diagonal and
 * refuses to write there. It is built from a size, a vector, a size with one fill value, or a
 * whitespace-separated text file, and MatrixToFile writes that same file format back. Operations
 * that mix it with a general Matrix return a new full Matrix, computed entry by entry from the
 * diagonal. Operations between two diagonal matrices, or with a number, return a new DiagMatrix.
 * The overloaded operators only forward to these methods, choosing the argument order each method
 * expects.
 */
using System;
using System.IO;

namespace Solver
{
  public class DiagMatrix : Matrix
  {
    int size; // degenerate case size = 1!!!
    /// <summary>
    /// Element i of this array is matrix entry (i, i); its length always equals size.
    /// </summary>
    double[] diagonal;

    /// <summary>
    /// New .NET double arrays start at zero, so this gives a zero matrix of the given side.
    /// </summary>
    public DiagMatrix(int Size) : base()
    {
      if (Size < 1)
        throw new ImproperArgumentException("Zero size for diagonal matrix " + ToString() + " " + Size);

      diagonal = new double[Size]; // we can do it, because of foreseen diag zeros at the Constructor!
      size = Size;  // we need it here at least because of this.this[i,j] call
    }

    /// <summary>
    /// Copies the values out one by one, so later changes to V do not reach this matrix.
    /// </summary>
    public DiagMatrix(Vector V)
      : base()
    {
      if (V == null || V.Size < 1)
        throw new ImproperArgumentException("Attempt to build diagonal matrix from empty or null vector " );

      size = V.Size;
      diagonal = new double[size];

      for (int i = 0; i < size; i++)
        diagonal[i] = V[i];
    }

    public DiagMatrix(int Size, double DiagValue)
      : base()
    {
      if (Size < 1)
        throw new ImproperArgumentException("Zero size for diagonal matrix " + ToString() + " " + Size);

      diagonal = new double[Size]; // we can do it, because of foreseen diag zeros at the Constructor!
      for (int i = 0; i < Size; i++)
        diagonal[i] = DiagValue;

      size = Size;  // we need it here at least because of this.this[i,j] call
    }

    /// <summary>
    /// Reads the whole file and takes each whitespace-separated token, in order, as one diagonal
    /// entry, ignoring line breaks.
    /// </summary>
    public DiagMatrix(string Path)
      : base()
    {
      String s;       // String to read matrix from
      // Any failure while reading is rethrown as ImproperArgumentException, and the original
      // exception is dropped.
      try
      {
        s = File.ReadAllText(Path); //reads the whole text
      }
      catch
      {
        throw new ImproperArgumentException("Unable to open file " + Path + " containing diag matrix");
      }

      // Every run of non-whitespace becomes one element, so the values must be separated by
      // whitespace.
      string fPattern = @"\S+";
      System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.ExplicitCapture;
      System.Text.RegularExpressions.MatchCollection allDoubles = System.Text.RegularExpressions.Regex.Matches(s, fPattern, options);

      // The matrix side is the token count, e.g. text "1.5  2\n3" gives size 3 and diagonal {1.5,
      // 2, 3}.
      size = allDoubles.Count;

      if (size < 1)
        throw new ImproperArgumentException("Input string is empty. File " + Path);

      diagonal = new double[size];
      //Now we already may allocate memory for size and diagonal

      for (int i = 0; i < size; i++)
        try
        {
          // double.Parse uses the current culture, and one bad token aborts the whole construction
          // with its index in the message.
          diagonal[i] = double.Parse(allDoubles[i].ToString());
        }
        catch
        {
          throw new ImproperArgumentException("unable to parse " + i + " element in string for diag matrix. File is " + Path);
        }
    } // DiagMatrix (from file)

    /// <summary>
    /// Joins the entries into one line, leaving a trailing space, and writes that line as the whole
    /// file.
    /// </summary>
    public override void MatrixToFile(string Path)
    {
      string[] s = new string[1];

      string s1 = "";
      for (int i = 0; i < size; i++)
      {
       // Writes values separated by spaces on a single line, in the current culture's number
       // format, as DiagMatrix(string Path) reads them.
       s1 = s1 + diagonal[i].ToString() + " ";
      }
      s[0] = s1;

      File.WriteAllLines(Path, s);
    }

    /// <summary>
    /// Row i of A is scaled by diagonal[i], e.g. diagonal {2, 3} and A = [[1,1],[1,1]] give
    /// [[2,2],[3,3]]. A must have exactly size rows, and A itself is left unchanged.
    /// </summary>
    public override Matrix MultLeft(Matrix A)  // Multiply Dia * A
    {
      Matrix multMatrix;

      if (A.NRows != size || size < 1)
        throw new ImproperArgumentException("Improper matrix that should be multiplyied by a diagonal one from left " + A.ToString() + " nRows = " + A.NRows +
          " diagonal matrix " + ToString() + " size = " + size);

      multMatrix = new Matrix(A.NRows, A.NCols);  // "nRows" and "nCols" of diagonal matrix
      int nR = A.NRows;
      for (int i = 0; i < nR; i++)
      {
        double d = diagonal[i];
        for (int j = 0; j < A.NCols; j++)
          multMatrix[i, j] = d * A[i, j];
      }
      return multMatrix;
    }

    /// <summary>
    /// Computes A * this. A must have exactly size columns, so that column j lines up with
    /// diagonal[j].
    /// </summary>
    public Matrix MultRight(Matrix A) // Multiply A * Dia
    {
      Matrix multMatrix;

      if (A.NCols != size || size < 1)
        throw new ImproperArgumentException("Improper matrix that should be multiplyied by a diagonal one from Right " + A.ToString() + " nCols = " + A.NCols +
          " diagonal matrix " + ToString() + " size = " + size);

      multMatrix = new Matrix(A.NRows, A.NCols);  // "nRows" and "nCols" of diagonal matrix

      for (int i = 0; i < A.NRows; i++)
      {
        // Each row of A is combined with the diagonal through MultElem, and the result is stored
        // as row i of the new matrix.
        Vector line = A[i];
        Vector my_diagonal = new Vector(diagonal);
        Vector t = line.MultElem(my_diagonal);
        multMatrix[i] = t;                                                            // put i-th line to multMatrix
      }
      return multMatrix;
    }

    /// <summary>
    /// A must be square with side size. Off-diagonal entries are copied from A unchanged and only
    /// the diagonal gets diagonal[i] added.
    /// </summary>
    public override Matrix Sum(Matrix A)  // Dia + A
    {
      Matrix sumMatrix;

      if (A.NRows != A.NCols || A.NCols != size)
        throw new ImproperArgumentException("Improper addition diag and common matrixes " + ToString() + " size = " + size
          + "  " + A.ToString() + " " + A.NCols + "x" + A.NRows);

      sumMatrix = new Matrix(A);
      for (int i = 0; i < size; i++)
        sumMatrix[i, i] = A[i, i] + diagonal[i];

      return sumMatrix;
    }

    /// <summary>
    /// Gives A minus this: off-diagonal entries come straight from A and each diagonal entry loses
    /// diagonal[i].
    /// </summary>
    public override Matrix Subtr(Matrix A)  // A - Dia
    {
      Matrix subtrMatrix;

      if (A.NRows != A.NCols || A.NCols != size)
        throw new ImproperArgumentException("Improper subtraction diag matrix from common one " + ToString() + " size = " + size
          + "  " + A.ToString() + " " + A.NCols + "x" + A.NRows);

      subtrMatrix = new Matrix(A);
      for (int i = 0; i < size; i++)
        subtrMatrix[i, i] = A[i, i] - diagonal[i];

      return subtrMatrix;
    }

    /// <summary>
    /// Gives this minus A, so every off-diagonal entry of A is negated. E.g. diagonal {5, 5} and A
    /// = [[2,4],[0,1]] give [[3,-4],[0,4]].
    /// </summary>
    public Matrix SubtrFrom(Matrix A)  // Dia - A
    {
      Matrix subtrMatrix;

      if (A.NRows != A.NCols || A.NCols != size)
        throw new ImproperArgumentException("Improper subtraction common matrix from diag one " + ToString() + " size = " + size
          + "  " + A.ToString() + " " + A.NCols + "x" + A.NRows);

      subtrMatrix = new Matrix(size,size);
      for (int i = 0; i < size; i++)
        for (int j = 0; j < size; j++)
           if( i == j )
          subtrMatrix[i, i] = diagonal[i] - A[i, i];
           else
           { subtrMatrix[i, j] = -A[i,j];}

      return subtrMatrix;
    }

    /// <summary>
    /// The compiler picks this overload over Sum(Matrix) only when the argument's static type is
    /// DiagMatrix, and then the result stays diagonal.
    /// </summary>
    public DiagMatrix Sum(DiagMatrix A)  // DiagMatrix + DiagMatrix
    {
      DiagMatrix sumMatrix;

      if (A.Size != size || size < 1)
        throw new ImproperArgumentException("Improper sizes of the added diag matrixes " + A.ToString() + " " + A.Size + "  " + ToString() + " " + size);

      sumMatrix = new DiagMatrix(size);
      for (int i = 0; i < size; i++)
        sumMatrix[i, i] = diagonal[i] + A[i, i];

      return sumMatrix;
    }

    /// <summary>
    /// The order is the argument minus this, not this minus the argument.
    /// </summary>
    public DiagMatrix Subtr(DiagMatrix A)  // A - this
    {
      DiagMatrix subtrMatrix;

      if (A.Size != size || size < 1)
        throw new ImproperArgumentException("Improper sizes when matrix subtraction " + ToString() + " size = " + size
          + "  " + A.ToString() + " size = " + A.Size);

      subtrMatrix = new DiagMatrix(size);

      for (int i = 0; i < size; i++)
        subtrMatrix[i, i] = A[i, i] - diagonal[i];

      return subtrMatrix;
    }

    /// <summary>
    /// Multiplies entry by entry, e.g. diagonal {2, 3} and V = (4, 5) give (8, 15).
    /// </summary>
    public Vector MultByVector(Vector V)
    {
      Vector Answer = new Vector(size);
      if (V.Size != size || V.Size < 1 || size < 1) // can V[i] or this[i] be non existing???
        throw new ImproperArgumentException("Multiplication diag matrix by vector: sizes of matrix " + size + " and vector " + V.Size + " do not match");

      for (int i = 0; i < size; i++)
        Answer[i] = diagonal[i] * V[i];

      return Answer;
    }

    public DiagMatrix MultNumb(double K)
    {
      if (size < 1)
        throw new ImproperArgumentException("attempt to multiply empty matrix by number");

      DiagMatrix MultM = new DiagMatrix(size);
      for (int i = 0; i < size; i++)
        MultM[i, i] = diagonal[i] * K;

      return MultM;
    }

    /// <summary>
    /// Takes the square root of each entry separately, and Math.Sqrt of a negative entry yields NaN
    /// there.
    /// </summary>
    public DiagMatrix Sqrt()
    {
      DiagMatrix MultM = new DiagMatrix(size);
      for (int i = 0; i < size; i++)
        MultM[i, i] = Math.Sqrt(diagonal[i]);

      return MultM;
    }

    // and functions:

    // Identity diag matrix
    public static DiagMatrix IdentMatr(int Size)
    {
      // A Size below 1 is rejected by the constructor before the loop runs.
      DiagMatrix I = new DiagMatrix(Size);

      for (int i = 0; i < Size; i++)
        I[i, i] = 1.0d;

      return I;
    } // IdentMatr


    //Overloaded Operators
    public static Matrix operator +(DiagMatrix A, Matrix B)
    {
      return A.Sum(B);
    }

    public static Matrix operator +(Matrix B, DiagMatrix A)
    {
      // Addition commutes, so Matrix + DiagMatrix can reuse the same Sum.
      return A.Sum(B);
    }

    public static DiagMatrix operator +(DiagMatrix B, DiagMatrix A)
    {
      return A.Sum(B);
    }

    public static Matrix operator -(DiagMatrix D, Matrix A)
    {
      return D.SubtrFrom(A);
    }

    public static Matrix operator -(Matrix A, DiagMatrix D)
    {
      // Subtr(Matrix) already returns its argument minus this, which here is A - D.
      return D.Subtr(A);
    }

    public static DiagMatrix operator -(DiagMatrix A, DiagMatrix D)
    {
      // Subtr(DiagMatrix) returns its argument minus its receiver, so D.Subtr(A) yields A - D.
      return D.Subtr(A);
    }

    public override double this[int i, int j]
    {
      // Any pair with i != j returns 0.0 without a bounds check, while a diagonal index out of
      // range throws from the array.
      get { return i == j ? diagonal[i] : 0.0; }
      set
      {
        // Writing off the diagonal throws even when the value is 0.0, so the matrix can never stop
        // being diagonal.
        if (i != j)
          throw new ImproperArgumentException("It's prohibited to set fixed_var_value to non-diagonal element of diagonal matrix " + ToString() +
            " " + i + " " + j);

        diagonal[i] = value;
      }
    }

    public static Matrix operator *(Matrix A, DiagMatrix B)
    {
      // A * B goes to MultRight, which scales columns, while B * A goes to MultLeft, which scales
      // rows.
      return B.MultRight(A);
    }

    public static Matrix operator *(DiagMatrix A, Matrix B)
    {
      return A.MultLeft(B);
    }

    public static Vector operator *(DiagMatrix A, Vector V)// DiagMatrix-by-Vector
    {return A.MultByVector(V);}

    /// <summary>
    /// A diagonal matrix equals its transpose, so V * A gives the same vector as A * V.
    /// </summary>
    public static Vector operator *(Vector V, DiagMatrix A)// Vector-by-DiagMatrix
    {return A.MultByVector(V);}

    public static DiagMatrix operator *(Double K, DiagMatrix A)// DiagMatrix by Number. Left Mult
    {
      return A.MultNumb(K);
    }

    public static DiagMatrix operator *(DiagMatrix A, Double K) // DiagMatrix by Number. Right Mult
    {
      return A.MultNumb(K);
    }

    //Properties
    public int Size
    {
      get { return size; }
    } // Size

  } // Class DiagMatrix
} // Solver
