using System.Runtime.InteropServices;
using System.Security;

namespace Solver {
  /// <summary>
  /// static class incapsulating external P/Invoke calls to native library methods
  /// Actually, it wraps needed methods of Intel MKL to be called from Microsoft .NET C#.
  ///  It is supposed that Intel MKL libraries and auxiliary functions are in probed paths!!!
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  internal sealed class MKLNative {

    /// <summary>
    /// Every entry point takes its scalars by ref because the native routines use Fortran-style
    /// pass-by-reference, and all of them are bound with Cdecl.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void kmp_set_warnings_off();
    /// <summary>
    /// Matrices are flat double arrays in column-major order; lda, ldu and ldvt are leading
    /// dimensions and must be at least the row count of their array.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dgesvd(ref char jobu, ref char jobvt, ref int m, ref int n, double[] A, ref int lda, double[] S, double[] U, ref int ldu, double[] Vt, ref int ldvt, double[] work, ref int lwork, ref int info);

    /// <summary>
    /// D, E, TauQ and TauP are written by the native call, so they must be allocated to the sizes
    /// the routine expects before the call.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dgebrd(ref int m, ref int n, double[] A, ref int lda, [In, Out] double[] D, [In, Out] double[] E,
                                       [In, Out] double[] TauQ, [In, Out] double[] TauP, [In] double[] work, [In] ref int lwork, [In, Out] ref int info);

    /// <summary>
    /// Reads the tau values produced by dgebrd, so it has to be called after dgebrd on the same A.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dorgbr(ref char vect, [In] ref int m, [In] ref int n, [In] ref int k, [In, Out] double[] A,
                                       [In] ref int lda, [In] double[] tau, double[] work, [In] ref int lwork, ref int info);
    /// <summary>
    /// D and E are overwritten in place, so callers must copy them first if the bidiagonal form is
    /// needed afterwards.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dbdsqr(ref char uplo, ref int n, ref int ncvt, ref int nru, ref int ncc, [In, Out] double[] D, [In, Out] double[] E, [In, Out] double[] Vt,
                                        ref int ldvt, [In, Out] double[] U, ref int ldu, [In, Out] double[] C, ref int ldc, [In]double[] work, ref int info);


    /// <summary>
    /// pntrb and pntre are passed by ref as single ints, so the native side reads them as the start
    /// of the row-pointer arrays rather than as scalars.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mkl_dcsrmv(ref char transa, ref int m, ref int k, ref double alpha, char[] matdescra,
                                    double[] val, int[] indx, ref int pntrb, ref int pntre, double[] x, ref double beta, double[] y);

    //Implemented threshold strategy with complete LU factorization
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int dss_create(ref long handle, ref long opt);

    /// <summary>
    /// The handle comes from dss_create and is reused across define, reorder, factor, solve and
    /// delete, so those calls must follow that order on the same handle.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int dss_define_structure(ref long handle, ref long opt, int[] rowIndex, ref  int nRows, ref int nCols,
                                                   int[] columns, ref  int nNonZeros);

    /// <summary>
    /// perm is read only when the option says the caller supplies the ordering.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int dss_reorder(ref long handle, ref long opt, int[] perm);

    /// <summary>
    /// rValues must follow the same sparsity pattern given to dss_define_structure.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int dss_factor_real(ref long handle, ref long opt, double[] rValues);

    /// <summary>
    /// rRhsValues and rSolValues each hold nRhs vectors of nRows values.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int dss_solve_real(ref long handle, ref long opt, double[] rRhsValues, ref int nRhs, double[] rSolValues);

    /// <summary>
    /// Releases native memory owned by the handle; skipping it leaks outside the GC.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int dss_delete(ref long handle, ref long opt);

    // Implementation of ICG on a conditioned system
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dcg_init(ref int n, double[] x, double[] b, ref int RCI_request, int[] ipar, double[] dpar, double[] tmp);

    /// <summary>
    /// Reverse-communication loop: RCI_request tells the caller which step to perform next, and
    /// ipar, dpar and tmp keep solver state between calls, so the same arrays must be passed every
    /// time.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dcg_check(ref int n, double[] x, double[] b, ref int RCI_request, int[] ipar, double[] dpar, double[] tmp);

    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dcg(ref int n, double[] x, double[] b, ref int RCI_request, int[] ipar, double[] dpar, double[] tmp);

    /// <summary>
    /// itercount receives the number of iterations completed.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dcg_get(ref int n, double[] x, double[] b, ref int RCI_request, int[] ipar, double[] dpar, double[] tmp,
                                        ref int itercount);

    // Implementation of IFGMRES on a conditioned system
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dfgmres_init(ref int n, double[] x, double[] b, ref int RCI_request, int[] ipar, double[] dpar, double[] tmp);

    /// <summary>
    /// Shares the reverse-communication contract of dcg; tmp must be sized for the restart length
    /// set in ipar.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dfgmres_check(ref int n, double[] x, double[] b, ref int RCI_request, int[] ipar, double[] dpar, double[] tmp);

    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dfgmres(ref int n, double[] x, double[] b, ref int RCI_request, int[] ipar, double[] dpar, double[] tmp);

    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dfgmres_get(ref int n, double[] x, double[] b, ref int RCI_request, int[] ipar, double[] dpar,
                                           double[] tmp, ref int itercount);

    // Matrix-vector multiplication y = Alpha * A  x + beta * y
    // y is a vector, A is an nrows by ncols matrix, x is a vector
    // Error checking is performed by xerbla
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dgemv(ref char trans, ref int m, ref int n, ref double alpha, double[] A, ref int lda,
                                      double[] X, ref int incx, ref double beta, [In, Out]double[] Y, ref int incy);

    // Matrix-Matrix multiplication C = Alpha * AxB + Beta * C
    // A is an m by k matrix; B is a k by n matrix; C is an m by n matrix
    // With Fortran this arrays must be supplied in column major order!!!
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dgemm(ref char transa, ref char transb, ref int m, ref int n, ref int k, ref double alpha,
                                      double[] A, ref int lda, double[] B, ref int ldb, ref double beta, double[] C, ref int ldc);

    // Solution  of overdetermined, underdetermined and rank deficient systems of linear equations
    // using a complete orthogonal factorization
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dgelsy(ref int m, ref int n, ref int nrhs, [In, Out]double[] A, ref int lda, [In, Out] double[] B,
                                       ref int ldb, [In, Out]int[] jpvt, ref double rcond, ref int rank, [In] double[] work, ref int lwork, ref int info);

    /// <summary>
    /// wr and wi return the real and imaginary parts of the eigenvalues; a is destroyed by the
    /// call.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void dgeev(ref char jobvl, ref char jobvr, ref int n, [In, Out] double[] a, ref int lda,
                                      [Out] double[] wr, [Out]double[] wi, [Out] double[] vl, ref int ldvl,
                                      [Out] double[] vr, ref int ldvr, [In, Out]  double[] work, ref int lwork, ref int info);

    /// <summary>
    /// Choosing the conditional-bitwise-reproducibility branch has to happen before other MKL calls
    /// to take effect.
    /// </summary>
    [DllImport("mkl.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mkl_cbwr_set(ref int mkl_cbwr_branch);

    /// <summary>
    /// Option bit values passed to the dss_* calls; they are combined into the opt argument, so
    /// they must match the native library's constants.
    /// </summary>
    public static long MKL_DSS_SYMMETRIC = 536870976L;
    public static long MKL_DSS_SYMMETRIC_STRUCTURE = 536871040L;
    public static long MKL_DSS_NON_SYMMETRIC = 536871104L;
    public static long MKL_DSS_AUTO_ORDER = 268435520L;
    public static long MKL_DSS_MY_ORDER = 268435584L;
    public static long MKL_DSS_OPTION1_ORDER = 268435648L;
    public static long MKL_DSS_GET_ORDER = 268435712L;
    public static long MKL_DSS_INDEFINITE = 134217856L;
    public static long MKL_DSS_POSITIVE_DEFINITE = 134217792L;

    /// <summary>
    /// Branch codes accepted by mkl_cbwr_set.
    /// </summary>
    public static int MKL_CBWR_BRANCH_OFF = 1;
    public static int MKL_CBWR_AUTO = 2;
    public static int MKL_CBWR_COMPATIBLE = 3;
    public static int MKL_CBWR_SSE2 = 4;
    public static int MKL_CBWR_SSE3 = 5;
    public static int MKL_CBWR_SSSE3 = 6;
    public static int MKL_CBWR_SSE4_1 = 7;
    public static int MKL_CBWR_SSE4_2 = 8;
    public static int MKL_CBWR_AVX = 9;
    public static int MKL_CBWR_AVX2 = 10;

    private MKLNative() { }  // to suppress instantiation!!!

    /// <summary>
    ///   Performs static initialization of the class
    /// </summary>
    public static void Initialize() {
      kmp_set_warnings_off();

      // The compatible branch gives the same floating-point results on different processors, at
      // some cost in speed.
      int Branch = MKL_CBWR_COMPATIBLE;
      mkl_cbwr_set(ref Branch);
    }

  } // MKLNative
} // Solver
