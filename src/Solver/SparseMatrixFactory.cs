namespace Solver
{
  public class SparseMatrixFactory
  {
    /// <summary>
    /// Размерность
    /// </summary>
    private int M;

    /// <summary>
    /// Ширина матрицы
    /// </summary>
    private int N;

    /// <summary>
    /// Число ненулевых элементов
    /// </summary>
    private int Nz;

    /// <summary>
    /// Матрица симметрична?
    /// </summary>
    private bool IsSymmetric;

    /// <summary>
    /// Вспомогательный массив, хранящий позиции начала строк
    /// </summary>
    private int[] RowPointers;
    /// <summary>
    /// Вспомогательный массив, хранящий столбец ненулевого элемента
    /// </summary>
    private int[] Columns;
    /// <summary>
    /// Вспомогательный массив, хранящий собственно ненулевые элементы matrix
    /// </summary>
    private double[] Values;

    /// <summary>
    /// Текущая заполняемая строка матрицы
    /// </summary>
    private int Row;
    /// <summary>
    /// Текущий элемент
    /// </summary>
    private int Z;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="m">Число строк</param>
    /// <param name="n">Число столбцов</param>
    /// <param name="nz">Число ненулевых элементов</param>
    public SparseMatrixFactory(int m, int n, int nz) : this(m, n, nz, false) { }

    /// <summary>
    /// Конструктор симметричных матриц
    /// </summary>
    /// <param name="m">Размерность матрицы</param>
    /// <param name="nz">Число ненулевых элементов</param>
    public SparseMatrixFactory(int m, int nz) : this(m, m, nz, true) { }

    /// <summary>
    /// Приватный конструктор
    /// </summary>
    /// <param name="m">Число строк</param>
    /// <param name="n">Число столбцов</param>
    /// <param name="nz">Число ненулевых элементов</param>
    /// <param name="is_symmetric">Матрица симметрична?</param>
    private SparseMatrixFactory(int m, int n, int nz, bool is_symmetric)
    {
      if (m < 0 || n < 0 || nz < 0 || (m * n == 0 && nz > 0))
        throw new ImproperArgumentException("Один или несколько неверных параметров m=" + m + ", n=" + n + ", nz=" + nz);

      M = m; N = n; Nz = nz; IsSymmetric = is_symmetric;

      // RowPointers holds M+1 entries so the last one can mark the end of the final row; Finish
      // writes it.
      RowPointers = new int[M + 1];
      Columns = new int[Nz];
      Values = new double[Nz];

      Row = 0;
      Z = 0;
    }

    /// <summary>
    /// Инициализация новой строки матрицы
    /// </summary>
    public void StartMatrixRow()
    {
      if (Row >= M)
        throw new ImproperArgumentException("Ошибочная попытка вызова StartMatrixRow более чем " + M + " (число строк) раз");
      // Row pointers and column indices are stored 1-based, so the first row of a matrix starts at
      // 1, not 0.
      RowPointers[Row] = Z + 1;
      Row++;
    }

    /// <summary>
    /// Добавление ненулевого элемента в матрицу
    /// </summary>
    /// <param name="index_0_based">Столбцовый индекс элемента, считая от 0</param>
    /// <param name="value">Значение ненулевого элемента</param>
    public void AddNonzeroElement(int index_0_based, double value)
    {
      if (index_0_based < 0 || index_0_based >= N)
        throw new ImproperArgumentException("Неправильный столбцовый индекс " + index_0_based + ", должен быть от 0 до " + (N - 1));

      // For a symmetric matrix only the upper triangle, diagonal included, is accepted; Row was
      // already incremented by StartMatrixRow, so the current row's 0-based index is Row - 1.
      if (IsSymmetric && index_0_based < Row - 1)
        throw new ImproperArgumentException("Ошибочная попытка добавления поддиагонального ненулевого элемента симметричной матрицы (столбцовый индекс " + index_0_based +
          " считая от 0, текущий индекс строки " + Row + ")");

      if (Z >= Nz)
        throw new ImproperArgumentException("Ошибочная попытка вызова AddNonzeroElement более чем " + Nz + " раз");

      // Columns are stored 1-based, matching the 1-based row pointers.
      Columns[Z] = index_0_based + 1;
      Values[Z] = value;
      Z++;
    }

    /// <summary>
    /// Создание матрицы
    /// </summary>
    public SparseMatrix Finish()
    {
      // Every declared nonzero must be supplied before the matrix is built, so Nz has to be exact,
      // not an upper bound.
      if (Z < Nz)
        throw new ImproperArgumentException("Были добавлены не все ненулевые элементы (" + Z + " добавлены, " + (Nz - Z) + " не хватает)");
      while (Row < M) StartMatrixRow();  // Если оставшиеся строчки нулевые
      // Closing pointer: with Nz == 5 the last row ends at 6, one past the last 1-based element.
      RowPointers[M] = Z + 1;
      return IsSymmetric ?
        new SparseMatrix(M, Nz, Columns, Values, RowPointers) :  // Матрица симметрична
        new SparseMatrix(M, N, Nz, Columns, Values, RowPointers);                    // Матрица несиммитрична
    }

    /// <summary>
    /// Копирует матрицу A в текущую матрицу в качестве блока, начиная с номера колонки column_offset(считая с нуля)
    /// </summary>
    public void СopyMatrix(SparseMatrix A, int column_offset)
    {
      // Each row of A becomes one new row here, so this call uses A.nRows of the remaining
      // StartMatrixRow calls and A's nonzeros count against Nz.
      for (int i = 0; i < A.nRows; i++)
      {
        StartMatrixRow();
        for (int j = A.RowPointers[i]; j < A.RowPointers[i + 1]; j++)
        {
          // A stores 1-based pointers and columns, hence the -1 both on the array index and on the
          // column value.
          int column_0_based = A.Columns[j - 1] - 1; // the column index FROM 0
          double aij = A.Values[j - 1];
          AddNonzeroElement(column_offset + column_0_based, aij);
        }
      }
    }
  }
}
