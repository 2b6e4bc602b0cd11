/*
 * Covers SparseMatrix, stored as 1-based compressed rows (RowPointers, Columns, Values), with a
 * symmetric form (bSymm) that stores only the upper triangle. The facts cover construction and the
 * structure check, text formats, products, residuals in extended precision, the DSS direct solver,
 * minimum-norm and generalised projection solutions, reconciliation, graph views of incidence
 * matrices (components, dependencies, flow shares) and the reduction to a commercial matrix. Many
 * cases reuse Helpers.A, the two-node chain x0 = x1 = x2.
 */
using System;
using System.IO;
using Xunit;

namespace Solver.Tests
{
  public class SparseMatrixTests
  {
    [Fact]
    public void ConstructionFromArraysGraphsDenseAndFactory()
    {
      Helpers.Close(new double[,] { { 1, -1, 0 }, { 0, 1, -1 } }, Helpers.A().ToDenseMatrix());
      // The symmetric form takes size, nonzero count, columns, values and row pointers: row 1
      // holds (1,1) = 4 and (1,2) = 1, row 2 holds (2,2) = 5, and the lower 1 is mirrored.
      var symmetric = new SparseMatrix(2, 3, new[] { 1, 2, 2 }, new double[] { 4, 1, 5 }, new[] { 1, 3, 4 });
      Helpers.Close(new double[,] { { 4, 1 }, { 1, 5 } }, symmetric.ToDenseMatrix());

      // Edge k runs from src[k] to dst[k], with −1 meaning outside: its column has +1 in the
      // destination node's row and −1 in the source's. Node 0 gets [1,−1,0,−1] from edges 0 (in),
      // 1 and 3 (out).
      var graph = new SparseMatrix(new[] { -1, 0, 1, 0 }, new[] { 0, 1, -1, 2 });
      Helpers.Close(new double[,] { { 1, -1, 0, -1 }, { 0, 1, -1, 0 }, { 0, 0, 0, 1 } }, graph.ToDenseMatrix());

      var fromDense = new SparseMatrix(Helpers.Dense(new double[,] { { 0, 2 }, { 3, 0 } }));
      // Zeros are dropped: one entry per row, in 1-based columns 2 and 1.
      Assert.Equal(new[] { 1, 2, 3 }, fromDense.RowPointers);
      Assert.Equal(new[] { 2, 1 }, fromDense.Columns);

      var general = new SparseMatrixFactory(2, 3, 2);
      general.StartMatrixRow();
      // Factory columns are 0-based: column 2 is the third. The 1 x 1 matrix copied at column 0
      // becomes the second row.
      general.AddNonzeroElement(2, 7);
      general.СopyMatrix(new SparseMatrix(Helpers.Dense(new double[,] { { 5 } })), 0);
      Helpers.Close(new double[,] { { 0, 0, 7 }, { 5, 0, 0 } }, general.Finish().ToDenseMatrix());

      var factory = new SparseMatrixFactory(2, 3);
      factory.StartMatrixRow();
      factory.AddNonzeroElement(0, 4);
      factory.AddNonzeroElement(1, 1);
      factory.StartMatrixRow();
      factory.AddNonzeroElement(1, 5);
      SparseMatrix s = factory.Finish();
      // The two-argument factory builds the symmetric form; the 0-based columns 0,1 and 1 are
      // stored as 1-based 1,2 and 2.
      Assert.True(s.bSymm);
      Assert.Equal(new[] { 1, 3, 4 }, s.RowPointers);
      Assert.Equal(new[] { 1, 2, 2 }, s.Columns);
      // Once Finish has run, further elements are refused.
      Assert.Throws<ImproperArgumentException>(() => factory.AddNonzeroElement(0, 1));
    }

    [Fact]
    public void CheckStructureRefusesBrokenArrays()
    {
      void Refused(string message, Func<SparseMatrix> make)
      {
        var e = Assert.Throws<ImproperArgumentException>(() => make());
        Assert.Contains(message, e.Message);
      }
      // Row pointers must start at 1.
      Refused("Invalid first row pointer 0", () => new SparseMatrix(1, 2, 1, new[] { 1 }, new double[] { 1 }, new[] { 0, 1 }));
      // The last pointer must be nonzeros + 1, here 3.
      Refused("Invalid last (dummy) row pointer 2", () => new SparseMatrix(1, 2, 2, new[] { 1, 2 }, new double[] { 1, 1 }, new[] { 1, 2 }));
      Refused("must not be lower than", () => new SparseMatrix(2, 2, 1, new[] { 1 }, new double[] { 1 }, new[] { 1, 0, 2 }));
      // Column 3 exceeds the two columns.
      Refused("Invalid 1st column index 3", () => new SparseMatrix(1, 2, 1, new[] { 3 }, new double[] { 1 }, new[] { 1, 2 }));
      // Within a row, columns must strictly increase.
      Refused("must be greater than previous column index 2", () => new SparseMatrix(1, 2, 2, new[] { 2, 1 }, new double[] { 1, 1 }, new[] { 1, 3 }));
      Refused("Columns size 1", () => new SparseMatrix(1, 2, 2, new[] { 1 }, new double[] { 1, 1 }, new[] { 1, 3 }));
      // In the symmetric form each row's first stored column is checked against its own index;
      // here row 2 starts at column 1.
      Refused("is not 2 (1-based)", () => new SparseMatrix(2, 1, new[] { 1 }, new double[] { 1 }, new[] { 1, 1, 2 }));
    }

    [Fact]
    public void TextFormatsReadBackToTheSameMatrix()
    {
      // A header with sizes is followed by lines holding a row number and then column–value pairs;
      // a comma is read as a decimal point.
      string header = Helpers.TempFile("m=2 n=3 nz=3\n1 1.5  3 -2.0\n2 0,25\n");
      Helpers.Close(new double[,] { { 1.5, 0, -2 }, { 0, 0.25, 0 } }, new SparseMatrix(header).ToDenseMatrix());
      // Triplets may be unsorted and may use exponent notation.
      string unsorted = Helpers.TempFile("2 2 0.25\n1 3 -2\n1 1 1.5e0\n");
      Helpers.Close(new double[,] { { 1.5, 0, -2 }, { 0, 0.25, 0 } }, new SparseMatrix(unsorted).ToDenseMatrix());
      string table = Helpers.TempFile("1.5 0 -2\n0 0.25 0\n");
      Helpers.Close(new double[,] { { 1.5, 0, -2 }, { 0, 0.25, 0 } }, new SparseMatrix(table).ToDenseMatrix());

      var general = new SparseMatrix(2, 3, 3, new[] { 1, 3, 2 }, new double[] { 1.0 / 3, -1e-7, 12345678.9 }, new[] { 1, 3, 4 });
      var symmetric = new SparseMatrix(2, 3, new[] { 1, 2, 2 }, new double[] { 4, 1e-20, 5 }, new[] { 1, 3, 4 });
      foreach (SparseMatrix m in new[] { general, symmetric })
      {
        DenseMatrix expected = m.ToDenseMatrix();
        string matlab = Helpers.TempFile();
        m.WriteToFileMatlab(matlab);
        // The Matlab file and both ToString forms read back into the general form with exactly the
        // same values, even for a symmetric source and the 1e-20 entry.
        foreach (string text in new[] { File.ReadAllText(matlab), m.ToString(), m.ToString(true) })
        {
          var back = new SparseMatrix(Helpers.TempFile(text));
          Assert.False(back.bSymm);
          Assert.Equal(expected.Values, back.ToDenseMatrix().Values);
        }
      }
      // Pairs are separated by two spaces, and −1e-7 is written without an exponent.
      Assert.StartsWith("m=2 n=3 nz=3\n1 0.3333333333333333  3 -0.0000001\n2 12345678.9", general.ToString());
    }

    [Fact]
    public void ProductsAndRowUtilities()
    {
      var m = new SparseMatrix(Helpers.Dense(new double[,] { { 1, 2, 0, 0 }, { 3, 0, 4, 0 }, { 0, 5, 0, 6 } }));
      // m·mᵀ in symmetric form, upper triangle row by row: (1,1) = 1 + 4 = 5, (1,2) = 3, (1,3) =
      // 10, (2,2) = 9 + 16 = 25, (3,3) = 25 + 36 = 61; the zero (2,3) is not stored.
      SparseMatrix aat = m.SelfMultTrans();
      Assert.True(aat.bSymm);
      Assert.Equal(new double[] { 5, 3, 10, 25, 61 }, aat.Values);
      Assert.Equal(new[] { 1, 2, 3, 2, 3 }, aat.Columns);

      SparseMatrix a = Helpers.A();
      // 2·A·x + y with A·[1,2,3] = [−1,−1]: −2 + 10 = 8 and −2 + 20 = 18.
      Helpers.Close(new double[] { 8, 18 }, a.Axpy('N', 2, new double[] { 1, 2, 3 }, 1, new double[] { 10, 20 }));
      // Lower-case 't' also means transpose: Aᵀ·[1,2] = [1, −1 + 2, −2]; with beta 0, y may be
      // null.
      Helpers.Close(new double[] { 1, 1, -2 }, a.Axpy('t', 1, new double[] { 1, 2 }, 0, null));
      SparseMatrix s = a.SelfMultTrans();
      // s = A·Aᵀ = [[2,−1],[−1,2]], so s·[1,−2] = [4,−5]; being symmetric, 'T' gives the same
      // result.
      Helpers.Close(new double[] { 4, -5 }, s.Axpy('N', 1, new double[] { 1, -2 }, 0, null));
      Helpers.Close(new double[] { 4, -5 }, s.Axpy('T', 1, new double[] { 1, -2 }, 0, null));
      Assert.Throws<ImproperArgumentException>(() => a.Axpy('X', 1, new double[] { 1, 2, 3 }, 0, null));

      double[] module = new double[2];
      // Each row sums the absolute products: for s, |2·1| + |−1·−2| = 4 and |−1·1| + |2·−2| = 5.
      // The next call overwrites module instead of adding to it: A gives 1 + 2 = 3 and 2 + 3 = 5.
      s.AxByModule(new double[] { 1, -2 }, module);
      Helpers.Close(new double[] { 4, 5 }, module);
      a.AxByModule(new double[] { 1, -2, 3 }, module);
      Helpers.Close(new double[] { 3, 5 }, module);

      // Row indices here are 0-based: row 1 holds two entries.
      Assert.Equal(2, a.RowLength(1));
      a.InitializeIds();
      Assert.Equal(new[] { 0, 1 }, a.RowIds);
      Assert.Equal(new[] { 0, 1, 2 }, a.ColIds);
    }

    [Fact]
    public void ResidualInExtendedPrecision()
    {
      SparseMatrix a = Helpers.A();
      // The residual is y − A x: 0 − (−1) = 1 for each row, and for s, [0,0] − [0,3] = [0,−3].
      Helpers.Close(new double[] { 1, 1 }, a.CalculateResidualWithEnhancedPrecision(new double[] { 1, 2, 3 }, new double[] { 0, 0 }));
      Helpers.Close(new double[] { 0, -3 }, a.SelfMultTrans().CalculateResidualWithEnhancedPrecision(new double[] { 1, 2 }, new double[] { 0, 0 }));
      // In double arithmetic 1e16 + 1 rounds back to 1e16 and the residual would be 0.
      var row = new SparseMatrix(1, 2, 2, new[] { 1, 2 }, new double[] { 1, 1 }, new[] { 1, 3 });
      // 1e16 − (1e16 + 1) = −1.
      Assert.Equal(-1.0, row.CalculateResidualWithEnhancedPrecision(new double[] { 1e16, 1 }, new double[] { 1e16 })[0]);
    }

    [Fact]
    public void DssSolutionSolvesSquareMatricesAndReportsSingular()
    {
      // Back substitution: 4·x1 = 8 gives x1 = 2, then 2·x0 + 2 = 5 gives x0 = 1.5.
      Assert.True(new SparseMatrix(Helpers.Dense(new double[,] { { 2, 1 }, { 0, 4 } })).DssSolution(new double[] { 5, 8 }, out double[] x));
      Helpers.Close(new double[] { 1.5, 2 }, x);
      // Symmetric [[2,1],[1,3]] times [1,1] is [3,4].
      var symmetric = new SparseMatrix(2, 3, new[] { 1, 2, 2 }, new double[] { 2, 1, 3 }, new[] { 1, 3, 4 });
      Assert.True(symmetric.DssSolution(new double[] { 3, 4 }, out x));
      Helpers.Close(new double[] { 1, 1 }, x);
      // A singular matrix returns false; a non-square one is refused with an exception.
      Assert.False(new SparseMatrix(Helpers.Dense(new double[,] { { 1, 2 }, { 2, 4 } })).DssSolution(new double[] { 1, 2 }, out x));
      Assert.Throws<ImproperArgumentException>(() => Helpers.A().DssSolution(new double[] { 1, 2 }, out x));
    }

    [Fact]
    public void MinimumNormSolution()
    {
      double third = 22.0 / 3;
      // A x = 0 makes all three equal, and with equal tolerances the value is the mean (10 + 0 +
      // 12) / 3.
      Helpers.Close(new[] { third, third, third }, Helpers.A().MinimumNormSolution(new double[] { 0, 0 }, new double[] { 10, 0, 12 }, new double[] { 1, 1, 1 }));
      // A zero tolerance keeps its variable at x0.
      Helpers.Close(new double[] { 10, 11, 11 }, Helpers.A().MinimumNormSolution(new double[] { -1, 0 }, new double[] { 10, 0, 12 }, new double[] { 0, 1, 1 }));
      // A negative tolerance is refused.
      Assert.Throws<ImproperArgumentException>(() => Helpers.A().MinimumNormSolution(new double[] { 0, 0 }, new double[] { 1, 1, 1 }, new double[] { 1, -1, 1 }));
      // Zero tolerances empty the first row, so A*A' is singular; the matrix is left unscaled.
      SparseMatrix a = Helpers.A();
      Assert.Throws<DSSError>(() => a.MinimumNormSolution(new double[] { 0, 0 }, new double[] { 10, 11, 12 }, new double[] { 0, 0, 1 }));
      Assert.Equal(new double[] { 1, -1, 1, -1 }, a.Values);
    }

    [Fact]
    public void GeneralizedProjectionKeepsMeasuredValues()
    {
      // The measured 10 and 12 stay; x0 − x1 = −1 gives the free x1 = 11, and 11 − 12 = −1 meets
      // the second row too.
      double[] x = Helpers.A().GeneralizedProjectionSolution(new double[] { -1, -1 }, new double[] { 10, 0, 12 }, new double[] { 1, 1, 1 }, new[] { true, false, true });
      Helpers.Close(new double[] { 10, 11, 12 }, x);
      // All measured: the projection of x0 itself.
      x = Helpers.A().GeneralizedProjectionSolution(new double[] { 0, 0 }, new double[] { 10, 11, 12 }, new double[] { 1, 1, 1 }, new[] { true, true, true });
      Helpers.Close(new double[] { 11, 11, 11 }, x);
      // Two free variables: each one's column of C is its own.
      var chain = new SparseMatrix(3, 4, 6, new[] { 1, 2, 2, 3, 3, 4 }, new double[] { 1, -1, 1, -1, 1, -1 }, new[] { 1, 3, 5, 7 });
      // The rows x0 − x1 = 1, x1 − x2 = 1 and x2 − x3 = 1, with the measured 13 and 10, leave x1 =
      // 12 and x2 = 11.
      x = chain.GeneralizedProjectionSolution(new double[] { 1, 1, 1 }, new double[] { 13, 0, 0, 10 }, new double[] { 1, 1, 1, 1 }, new[] { true, false, false, true });
      Helpers.Close(new double[] { 13, 12, 11, 10 }, x);
      // The free fourth variable enters no equation, so the system for the free values is
      // singular and the minimum-norm solution is returned instead.
      var wide = new SparseMatrix(2, 4, 4, new[] { 1, 2, 2, 3 }, new double[] { 1, -1, 1, -1 }, new[] { 1, 3, 5 });
      x = wide.GeneralizedProjectionSolution(new double[] { -1, -1 }, new double[] { 10, 0, 12, 5 }, new double[] { 1, 1, 1, 1 }, new[] { true, false, true, false });
      // With x1 = x0 + 1 and x2 = x0 + 2, minimising (x0 − 10)² + x1² + (x2 − 12)² gives 3·x0 =
      // 19; the unconstrained fourth variable keeps its 5.
      Helpers.Close(new double[] { 19.0 / 3, 22.0 / 3, 25.0 / 3, 5 }, x);
    }

    [Fact]
    public void ReconciliationMeetsZeroTolerancesExactly()
    {
      double[] y = { 0, 0 }, x0 = { 10, 11, 12 }, t0 = { 0, 1, 0 };
      // The decomposed solver, its _Old variant and Reconciliate with decomposition (last argument
      // true) must all return 11, 11, 11.
      Helpers.Close(new double[] { 11, 11, 11 }, Helpers.A().MinimumNormSolutionDecomposed(y, x0, t0));
      Helpers.Close(new double[] { 11, 11, 11 }, Helpers.A().MinimumNormSolutionDecomposed_Old(y, x0, t0));
      Helpers.Close(new double[] { 11, 11, 11 }, Helpers.A().Reconciliate(y, x0, t0, false, out int zeros, true));
      Assert.Equal(0, zeros);
      // Without decomposition zero tolerances are raised to 1e-6, so those variables barely move.
      Helpers.Close(new double[] { 10, 11, 12 }, Helpers.A().Reconciliate(new double[] { -1, -1 }, x0, t0, false, out zeros, false), 1e-6);
      // A variable measured as 0 in two equations is excluded and returned as 0.
      Helpers.Close(new double[] { 0, 0, 0 }, Helpers.A().Reconciliate(y, new double[] { 10, 0, 12 }, new double[] { 1, 1, 1 }, true, out zeros, false));
      Assert.Equal(1, zeros);
    }

    [Fact]
    public void NetworkComponentsAndDependencies()
    {
      int[] src = { -1, 0, 1, 2, 3 }, dst = { 0, 1, -1, 3, 2 };
      // Edges 0–2 link the outside, node 0 and node 1; edges 3 and 4 run 2 → 3 and 3 → 2, so nodes
      // 2 and 3 form a second component.
      var g = new SparseMatrix(src, dst);
      g.CreateGraph(out int[] sources, out int[] destinations);
      Assert.Equal(src, sources);
      Assert.Equal(dst, destinations);
      Assert.Equal(2, g.CountComponents());
      // One component number per node; last holds the last node of each component, 1 and 3.
      Assert.Equal(new[] { 0, 0, 1, 1 }, g.GetComponents(out int num, out _, out _, out int[] last));
      Assert.Equal(new[] { 1, 3 }, last);

      g.InitializeIds();
      // comp gives one component per edge. parts[1] keeps the original column ids 3 and 4, which
      // is why InitializeIds must run before this call.
      SparseMatrix[] parts = g.ExtractComponents(out int[] comp);
      Assert.Equal(new[] { 0, 0, 0, 1, 1 }, comp);
      Helpers.Close(new double[,] { { 1, -1, 0 }, { 0, 1, -1 } }, parts[0].ToDenseMatrix());
      Assert.Equal(new[] { 3, 4 }, parts[1].ColIds);

      // Node 3's row is the negative of node 2's (edges 3 and 4 in opposite directions), so it is
      // excluded, and ReduceRHS drops its right-hand side 4.
      SparseMatrix reduced = g.ExcludeLinearDependencies(out bool[] excluded);
      Assert.Equal(new[] { false, false, false, true }, excluded);
      Assert.Equal(3, reduced.nRows);
      Assert.Equal(new double[] { 1, 2, 3 }, g.ReduceRHS(new double[] { 1, 2, 3, 4 }, excluded));
      // Column 0 holds two +1 entries and column 1 holds a 2, so this is no incidence matrix and
      // the graph cannot be built.
      Assert.Throws<NotAConnectionMatrixException>(() => new SparseMatrix(Helpers.Dense(new double[,] { { 1, 2 }, { 1, 0 } })).CreateGraph(out _, out _));
    }

    [Fact]
    public void FlowSharesAddRowsAndAreRepaired()
    {
      // Node 0 is fed from outside by flow 0 and sends flows 1 and 2 out.
      var g = new SparseMatrix(new[] { -1, 0, 0 }, new[] { 0, -1, -1 });
      g.CreateGraph(out int[] src, out int[] dst);
      // The extra row 0.75·x1 − 0.25·x2 = 0 keeps the outflows in the ratio 0.25 : 0.75; flow 0's
      // share adds no row.
      SparseMatrix with = g.Create1DofMatrix(new double[] { 1, 0.25, 0.75 });
      Helpers.Close(new double[,] { { 1, -1, -1 }, { 0, 0.75, -0.25 } }, with.ToDenseMatrix());

      double[] shares = { 0.5, 0.5, 0.3 };
      // These shares are refused; the repaired array below shows what passes: 1 for the incoming
      // flow and outgoing shares that sum to 1.
      Assert.Throws<ImproperArgumentException>(() => g.CheckFlowSharesArray(shares, src, dst));
      shares = new double[] { -1, 0.3, 5 };
      // −1 becomes 1, and 5 becomes 1 − 0.3 = 0.7.
      g.RepairFlowSharesArray(shares, src, dst);
      Helpers.Close(new double[] { 1, 0.3, 0.7 }, shares);
      g.CheckFlowSharesArray(shares, src, dst);
    }

    [Fact]
    public void ReductionToTheCommercialMatrix()
    {
      int[] src = { -1, 0, 1, 2, 1 }, dst = { 0, 1, 2, -1, -1 };
      var g = new SparseMatrix(src, dst);
      bool[] exclude = { false, true, false, false, false };
      var expected = new double[,] { { 1, -1, 0, -1 }, { 0, 1, -1, 0 } };

      // Excluding edge 1 (0 → 1) merges nodes 0 and 1: the merged node has edge 0 in and edges 2
      // and 4 out, and its right-hand side is 1 + 2 = 3. edges maps each old edge to a 0-based new
      // column (−1 when excluded), and nodes maps each old node to a new row.
      SparseMatrix c = g.ReduceAndFormMatrix((int[])src.Clone(), (int[])dst.Clone(), exclude, out int[] nodes, out int[] edges, new double[] { 1, 2, 3 }, out double[] q);
      Helpers.Close(expected, c.ToDenseMatrix());
      Assert.Equal(new double[] { 3, 3 }, q);
      Assert.Equal(new[] { 0, -1, 1, 2, 3 }, edges);
      Assert.Equal(new[] { -1, 0, 1 }, nodes);

      c = g.ReduceToCommercialMatrix(exclude, out edges, out nodes, new double[] { 1, 2, 3 }, out q);
      Helpers.Close(expected, c.ToDenseMatrix());
      Assert.Equal(new double[] { 3, 3 }, q);
      // The matrix and q agree with ReduceAndFormMatrix, but here the expected new column numbers
      // are 1-based.
      Assert.Equal(new[] { 1, -1, 2, 3, 4 }, edges);

      // Column 1 enters with -1 and 2: not an incidence matrix, so rows are combined instead.
      var m = new SparseMatrix(Helpers.Dense(new double[,] { { 1, -1, 0 }, { 0, 2, -1 } }));
      c = m.ReduceToCommercialMatrix(new[] { false, true, false }, out edges, out nodes, new double[] { 1, 2 }, out q);
      // Eliminating column 1: −row0 − 0.5·row1 = [−1, 0, 0.5] with right-hand side −1 − 1 = −2,
      // and the emptied column is dropped.
      Helpers.Close(new double[,] { { -1, 0.5 } }, c.ToDenseMatrix());
      Assert.Equal(new double[] { -2 }, q);
      Assert.Equal(new[] { 1, -1, 2 }, edges);

      // The empty row 1 comes before the rows that hold the excluded columns 0 and 1.
      m = new SparseMatrix(Helpers.Dense(new double[,] { { 0, 0, 1, -1, 0 }, { 0, 0, 0, 0, 0 }, { 1, 1, 0, 0, 0 }, { -1, 0, 1, 0, 0 }, { 1, 0, 0, 1, -1 } }));
      c = m.ReduceToCommercialMatrix_MatrixMethod_2(new[] { true, true, false, false, false }, out edges, out nodes, new double[] { 1, 0, 2, 3, 4 }, out q);
      // Row 0 stays as it is, with q = 1. Row 2 alone holds column 1 and is dropped. Rows 3 and 4
      // are added to cancel column 0, giving [1,1,−1] with 3 + 4 = 7, which comes out negated.
      Helpers.Close(new double[,] { { 1, -1, 0 }, { -1, -1, 1 } }, c.ToDenseMatrix());
      Assert.Equal(new double[] { 1, -7 }, q);
    }

    [Fact]
    public void Diagnostics()
    {
      var m = new SparseMatrix(2, 3, 2, new[] { 1, 2 }, new double[] { 1, -1 }, new[] { 1, 3, 3 });
      // Row pointers [1,3,3] leave row 2 empty, and no entry uses column 3.
      Assert.Equal(1, m.CountEmptyRows());
      Assert.Equal(1, m.CountEmptyColumns());
      // The third row is the sum of the first two.
      Assert.Equal(1, new SparseMatrix(Helpers.Dense(new double[,] { { 1, -1, 0 }, { 0, 1, -1 }, { 1, 0, -1 } })).CountLinearDependencies());

      string text = Helpers.Output(() => Helpers.A().PrintSolutionStat("A", new double[] { 0, 0 }, new double[] { 10, 11, 12 }, new double[] { 1, 1, 1 }, new double[] { 11, 13, 15 }));
      Assert.Contains("Correction median: 2.0E+000", text);
      var one = new SparseMatrix(Helpers.Dense(new double[,] { { 1 } }));
      // The single correction |1 − 0| = 1 is its own median.
      text = Helpers.Output(() => one.PrintSolutionStat("one", new double[] { 1 }, new double[] { 0 }, new double[] { 1 }, new double[] { 1 }));
      Assert.Contains("Correction median: 1.0E+000", text);
    }

    [Fact]
    public void PseudoinverseMultipliedBy()
    {
      var a = new SparseMatrix(Helpers.Dense(new double[,] { { 1, 2 }, { 2, 4 }, { 3, 6 } }));
      var b = new SparseMatrix(Helpers.Dense(new double[,] { { 1 }, { 2 }, { 3 } }));
      // With a = u vᵀ (u = [1,2,3], v = [1,2]) and b = u: v·(uᵀu)/70 = v·14/70 = [0.2,0.4].
      Helpers.Close(new double[,] { { 0.2 }, { 0.4 } }, a.PseudoinverseMultipliedBy(b).ToDenseMatrix());
    }
  }
}
