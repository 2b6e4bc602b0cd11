using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace Solver
{
  /// <summary>
  /// Класс векторов плотных или разреженных
  /// </summary>
  public class Vector
  {
    private double[] vector;
    private int size;
    private bool sparsed; // Если true, то вектор разреженный
    private int nonZeros; // Число ненулевых компонент при разреженном хранении
    private int[] ind; // Индикатор ненулевых компонент вектора при разреженном хранении
    /// <summary>
    /// Предельное число, при котором sparsed становится false
    /// </summary>
    private int nonZerosLimit;

    /// <summary>
    /// Конструктор неразреженного
    /// </summary>
    /// <param name="Size">Размер вектора</param>
    public Vector(int Size)
    {
      if (Size < 1)
        throw new ImproperArgumentException("Improper vector size " + Size);

      size = Size;
      vector = new double[size];
      // ind is allocated for dense vectors as well, so a later switch to sparse storage has room
      // for size indices.
      ind = new int[size]; // На всякий случай

      sparsed = false;
      // Past size/2 nonzeros sparse storage is dropped; for size 10 the limit is 5, so a sixth
      // nonzero makes the vector dense.
      nonZerosLimit = size / 2;
    }

    /// <summary>
    /// Вектор разреженный без индикаторов, но известно число ненулевых компонент. 
    /// Вектор заполняется снаружи и содержит достаточное число ненулевых элементов (с индексами)
    /// </summary>
    /// <param name="Size">Размер вектора</param>
    /// <param name="Sparsed">Хранение будет разреженным</param>
    public Vector(int Size, bool Sparsed)
      : this(Size)
    {
      // A sparse vector created here starts empty; the caller fills InnerVector, Ind and NonZeros,
      // keeping indices ascending.
      sparsed = Sparsed;
      if (sparsed)
        nonZeros = 0;
    }

    /// <summary>
    /// Конструктор копирования
    /// </summary>
    /// <param name="V"></param>
    public Vector(Vector V)
      : this(V.Size)
    {
      // The check runs after this(V.Size), so a null V throws before it is reached.
      if (V == null || V.Size < 1)
        throw new ImproperArgumentException("Improper vector for copying " + V.Size);

      double[] vinner = V.InnerVector;
      if (V.Sparsed) // Если V разреженный
      {
        int[] vind = V.Ind;

        sparsed = true;
        nonZeros = V.NonZeros;
        // Only the first nonZeros slots are copied; the arrays keep full length size from
        // this(V.Size).
        for (int i = 0; i < nonZeros; i++)
        {
          vector[i] = vinner[i];
          ind[i] = vind[i];
        }
      }
      else
      {
        sparsed = false;
        for (int i = 0; i < size; i++)
          vector[i] = vinner[i];
      }
    }

    /// <summary>
    /// Создание по одномерному массиву неразреженным
    /// </summary>
    /// <param name="vectorArr"></param>
    public Vector(double[] vectorArr)
      : this(vectorArr.Length)
    {
      // The array is taken over without copying, so later changes to vectorArr show up in this
      // vector.
      vector = vectorArr;
    }


	/// <summary>
	/// Создание из файла.
	/// </summary>
	/// <param name="Path"></param>
	public Vector(string Path)
	{
		// Чтение файла

		String inputString;
		try
		{
			inputString = System.IO.File.ReadAllText(Path);
		}
		catch
		{
			throw new ImproperArgumentException("Unable to open file " + Path + " containing vector");
		}

		// Any run of non-whitespace counts as one number, so separators may be spaces, tabs or
		// newlines.
		const string regFloat = @"\S+";
		MatchCollection col;
		col = Regex.Matches(inputString, regFloat, RegexOptions.ExplicitCapture);

		if (col.Count < 1)
			throw new ImproperArgumentException("Input string is empty. File " + Path);

		// Заполнение вектора

		size = col.Count;
		vector = new double[size];

		nonZerosLimit = size / 2; // Предельно для разреженности

		for (int i = 0; i < size; i++)
		{

			try
			{
				// Double.Parse uses the current culture, so the decimal separator in the file must
				// match it.
				vector[i] = Double.Parse(col[i].ToString());
			}
			catch
			{
				throw new ImproperArgumentException("unable to parse " + i +
					" element in string for vector. File is " + Path);
			}
		}

		// Конвертация в разреженный вектор

		ConvertToSparsed();
	}


	/// <summary>
	/// Запись вектора в файл
	/// </summary>
	/// <param name="Path"></param>

    public void VectorToFile(string Path)
    {
      String[] outputString = new String[] { "" };
      String str = "";
      for (int i = 0; i < size; i++)
      {
        str = str + this[i].ToString() + "  ";
      }
      outputString[0] = str;
      Encoding enc = Encoding.ASCII;
      File.WriteAllLines(Path, outputString, enc);
    }

    public void VectorToFileMatlab(string Path)
    {
      String[] outputString = new String[] { "" };
      String str = "";
      for (int i = 0; i < size; i++)
      {
        // Commas become dots so the text is readable where a dot is the decimal separator.
        str = str + this[i].ToString().Replace(",", ".") + "  ";
      }
      outputString[0] = str;
      Encoding enc = Encoding.ASCII;
      File.WriteAllLines(Path, outputString, enc);
    }

    /// <summary>
    /// Конвертация в разреженный вектор из неразреженного
    /// </summary>
    public void ConvertToSparsed()
	{
		if (sparsed)
			return;

        nonZeros = 0;
        // ind is reallocated at full size so a vector converted back to dense can later go sparse
        // again.
        ind = new int[size];
        double[] vector_sparsed = new double[size];

		for (int i = 0; i < size; i++)
		{
			double x = vector[i];
			// Values with magnitude up to 1e-12 are treated as zero and dropped from sparse
			// storage.
			if (Math.Abs(x) > 1e-12) // Нашли ненулевую
			{
				vector_sparsed[nonZeros] = vector[i];
				ind[nonZeros] = i;
				nonZeros++;
				// Returning here leaves the vector dense and untouched; vector_sparsed and the
				// partly filled ind are thrown away.
				if (nonZeros > nonZerosLimit) // Дальше разреживать нет смысла
					return;
			}
		}

        // nonZeros == 0 исключительный случай

        double[] aux;
        // An all-zero vector keeps a one-element array so InnerVector is never empty.
        if (nonZeros == 0)
            aux = new double[1];
        else
            aux = new double[nonZeros];

        for (int i = 0; i < nonZeros; i++)
			aux[i] = vector_sparsed[i];

		vector = aux;

		sparsed = true;
	}

	/// <summary>
	/// Конвертация в неразреженный вектор из разреженного
	/// </summary>
	public void ConvertToNonSparsed()
	{

		if (!sparsed)
			return;
		sparsed = false;


        if (nonZeros == 0)
        {
            // просто присваиваем вектору size и new double[size] не используем indexы
            vector = new double[size];
        }
        else
        {
            double[] vectSp = new double[size];

            // Scatter: entry i of the packed arrays goes back to position ind[i].
            for (int i = 0; i < nonZeros; i++)
            {
                int j = ind[i];
                vectSp[j] = vector[i];
            }

            vector = vectSp;
            sparsed = false;
        }
	}

    public void Trunc(int NewSize)
    {
      double[] aux;
      int[] ind_aux;

      if (sparsed) // Вектор разреженный
      {
        if (nonZeros == 0)
        {
          size = NewSize;
          vector = new double[NewSize];
          ind = new int[NewSize];
          return;
        }
        // Indices are ascending, so checking the last one is enough to tell whether any nonzero
        // lies at or past NewSize.
        if (ind[nonZeros - 1] >= NewSize)
        {
          throw new ImproperArgumentException("Attempt to truncate non-zero elements of vector");
        }
        else
        {
          size = NewSize;
          aux = new double[NewSize];
          ind_aux = new int[NewSize];

          for (int i = 0; i < nonZeros; i++)
          {
            aux[i] = vector[i];
            ind_aux[i] = ind[i];
          }

          vector = aux;
          ind = ind_aux;
        }
      }
      else
      {
        size = NewSize;
        aux = new double[NewSize];

        // NewSize must not exceed the current size, or this copy reads past the end of the old
        // array.
        for (int i = 0; i < NewSize; i++)
          aux[i] = vector[i];

        vector = aux;
      }
    }

    /// <summary>
    /// Копирует часть вектора, начиная с индекса i (включительно)
    /// </summary>
    /// <param name="i">Начальная компонента</param>
    /// <returns></returns>
    public Vector PartCopy(int i)
    {
      // Entries before index i are zero in the result, but it keeps the full size, not size - i.
      if (i > size - 1 || i < 0)
        throw new ImproperArgumentException("Неправильный размер копируемой части вектора. От " + i + " до " + size);

      if (sparsed)
      {
        // The copy holds only the kept nonzeros and stays sparse even if their count is over the
        // limit.
        Vector V = new Vector(size, true);
        int r = 0;
        for (int j = 0; j < nonZeros; j++)
        {
          int k = ind[j];
          if (k >= i)
          {
            V.Ind[r] = k;
            V.InnerVector[r] = vector[j];
            r++;
          }
        }
        V.NonZeros = r;
        return V;
      }
      else
      {
        Vector V = new Vector(size);
        for (int j = i; j < size; j++)
        {
          V.InnerVector[j] = vector[j];
        }
        return V;
      }
    }

    public double this[int i]
    {
      get
      {
        if (i >= size || i < 0)
          throw new ImproperArgumentException("Index of vector out of borders");
        if (sparsed)
        {
          if (nonZeros == 0)
            return 0;

          // Binary search over ind, so ind has to stay in ascending order for lookups to work.
          int a, b, ib;
          a = 0;
          b = nonZeros - 1;
          do
          {
            ib = (a + b) / 2;
            int indib = ind[ib];
            if (i > indib) a = ib + 1;
            else
              if (i < indib) b = ib - 1;
              else
                return vector[ib];
          } while (a <= b);
          return 0;
        }
        else
          return vector[i];
      }
      set
      {
        if (i >= size || i < 0)
          throw new ImproperArgumentException("Index of vector out of borders");
        if (sparsed)
        {
          // Insertion keeps ind sorted by shifting later entries one slot to the right; this needs
          // spare capacity past nonZeros, so an array packed by ConvertToSparsed is grown to size.
          if (vector.Length <= nonZeros)
            Array.Resize(ref vector, size);
          int t = 0;
          for (; t < nonZeros; t++)
          {
            int indt = ind[t];
            if (indt < i)
              continue;
            else
              if (indt == i)// Нашли i 
              {
                vector[t] = value;
                break;
              }
              else // индекс больше найденного, добавляем элемент. Элементы сдвигаются 
              {
                for (int k = nonZeros - 1; k >= t; k--)
                {
                  vector[k + 1] = vector[k];
                  ind[k + 1] = ind[k];
                }

                vector[t] = value;
                ind[t] = i;
                nonZeros += 1;
                break;
              }
          } // Дошли до конца разреженного просмотра, которого не было
          if (t == nonZeros) // i is past every stored index: append it
          {
            vector[t] = value;
            ind[t] = i;
            nonZeros += 1;
          }

          // Growing past nonZerosLimit switches the vector to dense storage.
          if (nonZeros > nonZerosLimit)
            ConvertToNonSparsed();

        }
        else
          vector[i] = value;
      }
    }

    /// <summary>
    /// Евклидова норма в квадрате
    /// </summary>
    /// <returns></returns>
    private double norm2()
    {
      double res = 0.0d;
      if (sparsed)
        for (int i = 0; i < nonZeros; i++)
        {
          double x = vector[i];
          res = res + x * x;
        }
      else
        for (int i = 0; i < size; i++)
        {
          double x = vector[i];
          res = res + x * x;
        }
      return res;
    }

    private double sum()
    {
      double res = 0.0d;
      if (sparsed)
        for (int i = 0; i < nonZeros; i++)
        {
          double x = vector[i];
          res = res + x;
        }
      else
        for (int i = 0; i < size; i++)
        {
          double x = vector[i];
          res = res + x;
        }
      return res;
    }

    /// <summary>
    /// Евклидова норма в квадрате
    /// </summary>
    /// <returns></returns>
    public double Norm2()
    {
      return norm2();
    }

    /// <summary>
    /// Корень квадратный из нормы
    /// </summary>
    /// <returns></returns>
    public double Norm()
    {
      return Math.Sqrt(norm2());
    }

    /// <summary>
    /// Чебышевская норма
    /// </summary>
    public double NormC()
    {
      int indAbsMax = 0;
      for (int i=1; i<size; i++)
        if (Math.Abs(this[i])>Math.Abs(this[indAbsMax]))
          indAbsMax = i;
      return Math.Abs(this[indAbsMax]);
    }

    /// <summary>
    /// Сумма элементов вектора
    /// </summary>
    public double Sum()
    {
      return sum();
    }

    /// <summary>
    /// Медиана модулей элементов вектора
    /// </summary>
    public double Median()
    {
      // Read through the indexer, so the implicit zeros of a sparse vector count too.
      List<double> list = Enumerable.Range(0, size).Select(i => this[i]).ToList();
      for (int i=0; i<list.Count; i++)
        list[i] = Math.Abs(list[i]);
      list.Sort();

      // For an even count the lower of the two middle values is taken, e.g. the 2nd of 4.
      return list[(list.Count-1)/2];
    }

    /// <summary>
    /// Сложение векторов
    /// </summary>
    /// <param name="V">Прибавляемый вектор</param>
    public Vector Sum(Vector V)
    {
      if (V == null || size != V.Size || size < 1)
        throw new ImproperArgumentException("Improper vectors for sum " + this.ToString() + " " + size + "  " + V.ToString() + " " + V.Size);

      Vector A;
      if (sparsed && V.Sparsed) // Оба разреженные. Наиболее эффективный вычислительно случай
      {
        if (nonZeros == 0)
        {
          A = new Vector(V);
          return A;
        }

        int nZ = V.NonZeros;
        if (nZ == 0)
        {
          A = new Vector(this);
          return A;
        }

        A = new Vector(size, true);
        double[] vec_A = A.InnerVector;
        int[] ind_A = A.Ind;

        // Можно легко оценить макс число ненулевых, ноне будем
        int i = 0, j = 0, r = 0;
        int[] indV = V.Ind;
        double[] vV = V.InnerVector;

        // Two-pointer merge of sorted indices; equal indices are summed into one entry, so the
        // result stays sorted.
        while (i < nonZeros || j < nZ)
        {
          int ind_i = ind[i];
          int ind_j = indV[j];
          if ((ind_i < ind_j || j >= nZ) && i < nonZeros) // Остался в первом, второй закончился
          {
            vec_A[r] = vector[i];
            ind_A[r] = ind_i;
            r++;
            i++;
            continue;
          }
          if ((ind_j < ind_i || i >= nonZeros) && j < nZ) // Остался во втором
          {
            vec_A[r] = vV[j];
            ind_A[r] = ind_j;
            r++;
            j++;
            continue;
          }
          if (i < nonZeros && j < nZ) // Оба не закончились
          {
            if ((i < nonZeros) || (j < nZ))
            {
              vec_A[r] = vector[i] + vV[j];
              ind_A[r] = ind_i;
              r++;
              i++;
              j++;
            }
          }
        }
        A.NonZeros = r;
        // A merged result with more than nonZerosLimit entries is converted to dense storage.
        if (r > nonZerosLimit)
          A.ConvertToNonSparsed();
      }
      else
      {
        double[] vA; int[] indV; double[] vV; int nZ;
        if (!sparsed && V.Sparsed) // Первый неразреженный, второй разреженный
        {
          A = new Vector(this);
          nZ = V.NonZeros;
          if (nZ == 0)
            return A;
          vA = A.InnerVector;
          indV = V.Ind;
          vV = V.InnerVector;
          for (int j = 0; j < nZ; j++)
          {
            int ind_j = indV[j];
            vA[ind_j] = vA[ind_j] + vV[j];
          }
        }
        else
        {
          if (sparsed && !V.Sparsed)
          {
            A = new Vector(V);
            if (nonZeros == 0)
              return A;
            vA = A.InnerVector;

            for (int j = 0; j < nonZeros; j++)
            {
              int ind_j = ind[j];
              vA[ind_j] = vA[ind_j] + vector[j];
            }
          }
          else // Оба неразреженные
          {
            A = new Vector(size);

            vA = A.InnerVector;
            vV = V.InnerVector;

            for (int j = 0; j < size; j++)
              vA[j] = vector[j] + vV[j];
          }
        }
      }
      return A;
    }

    /// <summary>
    /// Сложение векторов. Пользоваться с осторожностью!
    /// </summary>
    /// <description>
    /// Первый вектор исходный заложен до iStart. Второй скопирован с iStart. 
    /// Сложение тривиально
    /// </description>
    /// <param name="V">Прибавляемый вектор</param>
    /// <param name="iStart">Начало вектора V</param>
    public Vector SumPart(Vector V, int iStart)
    {
      // The part of V before iStart is treated as zero, so only its tail is added.
      Vector W = V.PartCopy(iStart); // Выделим часть
      Vector A = Sum(W);
      // The sum is turned sparse again in case the addition made it dense.
      A.ConvertToSparsed();
      return A;
    }

    /// <summary>
    /// Вычитание векторов 
    /// </summary>
    /// <param name="V">Вычитаемый вектор</param>
    public Vector Subtr(Vector V)
    {
      Vector W = V.Invert();
      return Sum(W);
    }

    /// <summary>
    /// Скалярное произведение
    /// </summary>
    /// <param name="V">Второй множитель</param>
    public double InnerProd(Vector V)
    {
      if (V.Size != size || size < 1)
        throw new ImproperArgumentException("Improper vectors for inner product " + this.ToString() + " size = " + size + "  " + V.ToString() + " size = " + V.size);

      double res = 0.0d;
      if (sparsed && V.Sparsed)
      {
        int nZ = V.NonZeros;
        if (nonZeros == 0 || nZ == 0)
          return 0.0d;
        int[] indV = V.Ind;
        double[] vV = V.InnerVector;

        int i = 0, j = 0;
        // Indices are sorted, so the smaller one is advanced until both point at the same
        // position.
        while (i < nonZeros && j < nZ)
        {
          int ind_i = ind[i];
          int ind_j = indV[j];
          if (ind_i < ind_j)
          {
            i++;
            continue;
          }
          if (ind_i > ind_j)
          {
            j++;
            continue;
          }
          // Попали на один индекс
          res += vector[i] * vV[j];
          i++;
          j++;
          continue;
        }

        return res;
      }
      else
      {
        // Один (тот который внтури) разреженный
        if (sparsed)
        {
          if (nonZeros == 0)
            return 0.0d;
          double[] vV = V.InnerVector;
          for (int i = 0; i < nonZeros; i++)
          {
            int ind_i = ind[i];
            res += vector[i] * vV[ind_i];
          }
        }
        else
          if (V.Sparsed)
          {
            int nZ = V.NonZeros;
            if (nZ == 0) // V == 0 
              return 0.0d;
            double[] vV = V.InnerVector;
            int[] indV = V.Ind;

            for (int i = 0; i < nZ; i++)
            {
              int ind_i = indV[i];
              res += vector[ind_i] * vV[i];
            }
          }
          else
          {
            double[] vV = V.InnerVector;
            for (int i = 0; i < size; i++)
              res += vector[i] * vV[i];
          }
        return res;
      }
    }

    /// <summary>
    /// Скалярное произведение
    /// </summary>
    /// <param name="V">Второй множитель</param>
    public double InnerProdPart(Vector V, int iStart)
    {
      // Only indices from iStart upward count; with iStart 2 and size 5, positions 2, 3 and 4 are
      // used.
      if (V.Size != size || size < 1 || iStart > size - 1)
        throw new ImproperArgumentException("Improper vectors for partial inner product " + this.ToString() + " size = " + size + "  " + V.ToString() + " size = " + V.size);

      double res = 0.0d;
      if (sparsed && V.Sparsed)
      {
        int nZ = V.NonZeros;
        if (nonZeros == 0 || nZ == 0)
          return 0.0d;
        int[] indV = V.Ind;
        double[] vV = V.InnerVector;

        int i = 0, j = 0;
        while (i < nonZeros && j < nZ)
        {
          int ind_i = ind[i];
          int ind_j = indV[j];
          if (ind_i < ind_j)
          {
            i++;
            continue;
          }
          if (ind_i > ind_j)
          {
            j++;
            continue;
          }
          // Попали на один индекс
          if (ind_i >= iStart) // Если индекс удовлетворяет условию
            res += vector[i] * vV[j];
          i++;
          j++;
          continue;
        }

        return res;
      }
      else
        // Один (тот который внтури) разреженный
        if (sparsed)
        {
          if (nonZeros == 0)
            return 0.0d;
          double[] vV = V.InnerVector;
          for (int i = 0; i < nonZeros; i++)
          {
            int ind_i = ind[i];
            if (ind_i >= iStart) // Если индекс удовлетворяет условию
              res += vector[i] * vV[ind_i];
          }
        }
        else
          if (V.Sparsed)
          {
            int nZ = V.NonZeros;
            if (nZ == 0) // V == 0 
              return 0.0d;
            double[] vV = V.InnerVector;
            int[] indV = V.Ind;

            for (int i = 0; i < nZ; i++)
            {
              int ind_i = indV[i];
              if (ind_i >= iStart) // Если индекс удовлетворяет условию
                res += vector[ind_i] * vV[i];
            }
          }
          else
          {
            double[] vV = V.InnerVector;
            for (int i = iStart; i < size; i++)
              res += vector[i] * vV[i];
          }
      return res;
    }

    /// <summary> 
    /// Скалярное произведение
    /// </summary>
    /// Произведение при индексах не меньше iStart и не больше iEnd
    /// <param name="V">Второй множитель</param>
    /// <returns></returns>
    public double InnerProdPart(Vector V, int iStart, int iEnd)
    {
      // Both bounds are inclusive: iStart 1 and iEnd 3 cover positions 1, 2 and 3.
      if (iStart < 0 || iEnd < 0 || iStart > iEnd || iEnd > size - 1)
        throw new ImproperArgumentException("Improper vectors for partial inner product " + this.ToString() + " size = " + size + "  " + V.ToString() + " size = " + V.size);

      double res = 0.0d;
      if (sparsed && V.Sparsed)
      {
        int nZ = V.NonZeros;
        if (nonZeros == 0 || nZ == 0)
          return 0.0d;
        int[] indV = V.Ind;
        double[] vV = V.InnerVector;

        int i = 0, j = 0;
        while (i < nonZeros && j < nZ)
        {
          int ind_i = ind[i];
          int ind_j = indV[j];
          if (ind_i < ind_j)
          {
            i++;
            continue;
          }
          if (ind_i > ind_j)
          {
            j++;
            continue;
          }
          // Попали на один индекс
          if (ind_i >= iStart && ind_i <= iEnd) // Если индекс удовлетворяет условию
            res += vector[i] * vV[j];
          i++;
          j++;
          continue;
        }

        return res;
      }
      else
        // Один (тот который внтури) разреженный
        if (sparsed)
        {
          if (nonZeros == 0)
            return 0.0d;
          double[] vV = V.InnerVector;
          for (int i = 0; i < nonZeros; i++)
          {
            int ind_i = ind[i];
            if (ind_i >= iStart && ind_i <= iEnd) // Если индекс удовлетворяет условию
              res += vector[i] * vV[ind_i];
          }
        }
        else
          if (V.Sparsed)
          {
            int nZ = V.NonZeros;
            if (nZ == 0) // V == 0 
              return 0.0d;
            double[] vV = V.InnerVector;
            int[] indV = V.Ind;

            for (int i = 0; i < nZ; i++)
            {
              int ind_i = indV[i];
              if (ind_i >= iStart && ind_i <= iEnd) // Если индекс удовлетворяет условию
                res += vector[ind_i] * vV[i];
            }
          }
          else
          {
            double[] vV = V.InnerVector;
            for (int i = iStart; i <= iEnd; i++)
              res += vector[i] * vV[i];
          }
      return res;
    }

    /// <summary>
    /// Матричное умножение
    /// </summary>
    /// <description>Умножение матрицы *this=(V1,...,Vn)' на V 
    /// с пропуском первых iS сомножителей.</description>
    /// <param name="V">Вектор-сомножитель</param>
    /// <param name="iStart">Число строчек матриц, которые надо пропустить</param>
    /// <returns></returns>
    public Matrix MatrProdPart(Vector V, int iStart)
    {
      // One row W = this[i] * V is added for each i from iStart to size - 1.
      Matrix res = new Matrix(iStart, V.Size);
      for (int i = iStart; i < size; i++) // Цикл по строкам правой матрицы
      {
        Vector W = V.MultNumPart(this[i], iStart); // Умножение на скаляр
        res.Add(W);
      }
      return res;
    }

    /// <summary>
    /// Множитель для умножения на скаляр
    /// </summary>
    /// <param name="K">Множитель</param>
    public Vector MultNum(double K)
    {
      if (size < 1)
        throw new ImproperArgumentException("Improper vector for mult by number " + this.ToString() + " " + size + "  ");

      Vector V;
      // A multiplier with magnitude below 1e-12 gives an empty sparse vector rather than a vector
      // of tiny values.
      if (Math.Abs(K) < 1e-12)
      {
        V = new Vector(size);
        V.Sparsed = true;
        V.NonZeros = 0;
        return V;
      }

      if (sparsed)
      {
        V = new Vector(this);
        for (int i = 0; i < nonZeros; i++)
          V.InnerVector[i] = V.InnerVector[i] * K;
      }
      else
      {
        V = new Vector(size);
        for (int i = 0; i < size; i++)
          V[i] = vector[i] * K;
      }
      return V;
    }

    /// <summary>
    /// Множитель для умножения на скаляр
    /// </summary>
    /// <param name="K">Множитель</param>
    /// <description>Все элементы с индексом меньше iStart нулевые</description>
    public Vector MultNumPart(double K, int iStart)
    {
      if (size < 1)
        throw new ImproperArgumentException("Improper vector for mult by number " + this.ToString() + " " + size + "  ");
      if (iStart > size - 1 || iStart < 0)
        throw new ImproperArgumentException("Improper vector for partial mult by number iStart = " + iStart);

      Vector V;
      if (Math.Abs(K) < 1e-12)
      {
        V = new Vector(size);
        V.Sparsed = true;
        V.NonZeros = 0;
        return V;
      }

      if (sparsed)
      {
        // PartCopy already drops entries before iStart, so every kept entry is scaled.
        V = PartCopy(iStart);
        for (int i = 0; i < V.NonZeros; i++)
        {
          if (V.Ind[i] >= iStart)
            V.InnerVector[i] = V.InnerVector[i] * K;
          else
            continue; // Ноль не трогаем
        }
      }
      else
      {
        V = new Vector(size);
        for (int i = iStart; i < size; i++)
          V[i] = vector[i] * K;
      }
      return V;
    }

    /// <summary>
    /// Покоординатное умножение. 
    /// </summary>
    public Vector MultElem(Vector V)
    {
      if (size != V.size || size < 1)
        throw new ImproperArgumentException("Sizes of vectors do not much for MultElem");

      Vector A;
      if (sparsed && V.Sparsed)
      {
        A = new Vector(size, true);
        int nZ = V.NonZeros;
        if (nonZeros == 0 || nZ == 0)
          return A;

        double[] vec_A = A.InnerVector;
        int[] ind_A = A.Ind;

        int[] indV = V.Ind;
        double[] vV = V.InnerVector;

        int i = 0, j = 0;
        // Only matching indices produce entries, taken in ascending order, so the result needs no
        // sorting.
        int r = 0; // Там результат сразу упорядочен здесь не надо performed
        while (i < nonZeros && j < nZ)
        {
          int ind_i = ind[i];
          int ind_j = indV[j];
          if (ind_i < ind_j)
          {
            i++;
            continue;
          }
          if (ind_i > ind_j)
          {
            j++;
            continue;
          }
          vec_A[r] = vector[i] * vV[j];
          ind_A[r] = ind_i;
          r++;
          i++;
          j++;
          continue;
        }

        A.NonZeros = r;

        return A;
      }
      else
        if (sparsed)
        {
          {
            A = new Vector(size, true);
            if (nonZeros == 0)
              return A;

            double[] vec_A = A.InnerVector;
            int[] ind_A = A.Ind;
            double[] vV = V.InnerVector;
            for (int i = 0; i < nonZeros; i++)
            {
              int ind_i = ind[i];
              // Entries are taken from the sparse side; products that come out as zero are still
              // stored.
              vec_A[i] = vector[i] * vV[ind_i];
              ind_A[i] = ind_i;
            }
            A.NonZeros = nonZeros;
          }
        }
        else
          if (V.Sparsed)
          {
            {
              A = new Vector(size, true);
              int nZ = V.NonZeros;
              if (nZ == 0)
                return A;

              double[] vV = V.InnerVector;
              int[] indV = V.Ind;
              double[] vec_A = A.InnerVector;
              int[] ind_A = A.Ind;
              for (int i = 0; i < nZ; i++)
              {
                int ind_i = indV[i];
                vec_A[i] = vector[ind_i] * vV[i];
                ind_A[i] = ind_i;
              }
              A.NonZeros = nZ;
            }
          }
          else
          {
            A = new Vector(size);
            double[] vV = V.InnerVector;
            double[] vec_A = A.InnerVector;
            for (int i = 0; i < size; i++)
              vec_A[i] = vector[i] * vV[i];
          }

      return A;
    }

    /// <summary>
    /// Инвертирует вектор, т.е. умножает на -1
    /// </summary>
    public Vector Invert()
    {
      // Sign flip keeps the storage kind and the index pattern of the source.
      Vector V = new Vector(size);
      double[] v = V.InnerVector;
      if (sparsed)
      {
        V.Sparsed = true;
        V.NonZeros = nonZeros;
        int[] i = V.Ind;

        for (int k = 0; k < nonZeros; k++)
        {
          v[k] = -vector[k];
          i[k] = ind[k];
        }
      }
      else
        for (int k = 0; k < size; k++)
          v[k] = -vector[k];

      return V;
    }

    /// <summary>
    /// Оператор Хаусхолдера в векторной форме
    /// </summary>
    public Vector House(int I, out bool ZeroSource)
    {
      Vector H = PartCopy(I);
      ZeroSource = false;
      double hh = H.Norm();
      if (hh < 1e-12) // Bp[row] == 0
      {
        ZeroSource = true;
        return H;
      }

      if (H.Sparsed)
      {
        if (I < H.Ind[0])
        {
          for (int i = H.NonZeros; i > 0; i--)
          {
            H.Ind[i] = H.Ind[i - 1];
            H.InnerVector[i] = H.InnerVector[i - 1];
          }
          H.Ind[0] = I;
          H.InnerVector[0] = hh;
          H.NonZeros++;
        }
        else
        {
          // hh is added with the sign of the leading entry, so the two never cancel: for a leading
          // value of -3 and hh 5 the entry becomes -8.
          if (H.InnerVector[0] >= 0)
            H.InnerVector[0] = H.InnerVector[0] + hh;
          else
            H.InnerVector[0] = H.InnerVector[0] - hh;
        }
      }
      else
      {
        if (H[I] >= 0)
          H[I] = H[I] + hh;
        else
          H[I] = H[I] - hh;
      }
      // Scaled to unit length; this cannot divide by zero, since the leading entry now has
      // magnitude at least hh, which is at least 1e-12.
      H = (1.0d / H.Norm()) * H;
      return H;
    }

    public static Vector operator +(Vector A, Vector B)
    {
      return A.Sum(B);
    }

    public static Vector operator -(Vector A, Vector B)
    {
      return A.Subtr(B);
    }

    public static Vector operator *(double K, Vector A)
    {
      return A.MultNum(K);
    }

    public static Vector operator *(Vector A, double K)
    {
      return A.MultNum(K);
    }

    public static double operator *(Vector A, Vector B)
    {
      return A.InnerProd(B);
    }

    #region Properties
    /// <summary>
    /// Размер
    /// </summary>
    public int Size
    {
      get { return size; }
    }

    /// <summary>
    /// Разреженный ли
    /// </summary>
    public bool Sparsed
    {
      get { return sparsed; }
      // Setting this flag changes neither the array nor ind; callers must keep the data consistent
      // with it.
      set { sparsed = value; }
    }

    /// <summary>
    /// Вектор
    /// </summary>
    public double[] InnerVector
    {
      get { return vector; }
    }

    /// <summary>
    /// Индикатор вектора разреженного
    /// </summary>
    public int[] Ind
    {
      get
      {
        if (!sparsed)
          throw new ImproperArgumentException("Trying to get indicator for non-sparsed vector");
        return ind;
      }
    }

    /// <summary>
    /// Количество ненулевых при разреженных векторах
    /// </summary>
    public int NonZeros
    {
      get { return nonZeros; }
      set
      {
        // NonZeros can only be set while the vector is sparse, so Sparsed has to be set to true
        // first.
        if (!sparsed)
          throw new ImproperArgumentException("Trying to set NonZeros for non-sparsed vector");
        nonZeros = value;
      }
    }
    #endregion
  }

  /// <summary>
  /// Класс контейнер для векторов
  /// </summary>
  public class Vectors
  {
    /// <summary>
    /// Внутренний лист векторов
    /// </summary>
    private List<Vector> innerList;

    /// <summary>
    /// Конструктор 
    /// </summary>
    public Vectors()
    {
      innerList = new List<Vector>();
    }

    /// <summary>
    /// Создает список векторов заданной длины
    /// </summary>
    /// <param name="m">Количество векторов</param>
    /// <param name="n">Длина векторов</param>
    public Vectors(int m, int n)
    {
      innerList = new List<Vector>();
      for (int i = 0; i < m; i++)
        Add(new Vector(n));
    }

    /// <summary>
    /// Добавляет вектор в список
    /// </summary>
    /// <param name="vector"></param>
    public void Add(Vector vector)
    {
      innerList.Add(vector);
    }


    /// <summary>
    /// Удаляет вектор с индексом
    /// </summary>
    /// <param name="RemovedInd"></param>
    public void Remove(int RemovedInd)
    {
      if (RemovedInd < 0 || RemovedInd >= innerList.Count)
        throw new ImproperArgumentException("Попытка удалить несуществующий элемент вектора " + RemovedInd);

      Vector A = innerList[RemovedInd];
      innerList.Remove(A);
    }

    /// <summary>
    /// Удаляет вектор RemovedVector
    /// </summary>
    /// <param name="RemovedVector"></param>
    public void Remove(Vector RemovedVector)
    {
      innerList.Remove(RemovedVector);
    }

    #region Properties

    /// <summary>
    /// Количество векторов в контейнере
    /// </summary>
    public int Count
    {
      get { return innerList.Count; }
    }

    /// <summary>
    /// Индексация векторов в контейнере (возвращает вектор)
    /// </summary>
    /// <param name="index">Номер векторов в контейнере</param>
    public Vector this[int index]
    {
      get { return innerList[index]; }
      set { innerList[index] = value; }
    }

    /// <summary>
    /// Индексация векторов в контейнере (возвращает значение компоненты)
    /// </summary>
    /// <param name="i">Номер векторов в контейнере</param>
    /// <param name="j">Номер элемента в векторе</param>
    public double this[int i, int j]
    {
      get { return this[i][j]; }
      set { this[i][j] = value; }
    }
    #endregion
  }
}
