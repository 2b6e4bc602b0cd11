/*
 * Loads a problem from the file named by the first argument, scales it, and solves its AAT system
 * repeatedly, flipping the sign of x0 and y between solves, until a DSSError is thrown or the
 * iteration limit is reached. The accumulated log is then printed, and an error in the first
 * create-and-solve is reported separately.
 */
using System;
using Solver;

namespace Reproducer
{
  class Program
  {
    static void Main(string[] args)
    {
      Program.TryToGetError(args);
    }

    private static void TryToGetError(string[] args)
    {
      string path = ""; // Путь к задачам

      if (args.Length == 0)
      {
        System.Console.WriteLine("Please specify an input text file.");
      }
      else
      { // Задача дана
        string name = path + args[0]; // Имя задачи
        Problem P = Problem.ReadFromFile(name); // Чтение
        Console.WriteLine("Problem " + name + "  " + P.nEquations + " x " + P.nVars);
        P.Scale();

        try
        {
          P.AATCreate(false);
          P.AATSolve();
        }
        catch (DSSError err)
        {
          P.Log += "TryToGetError: DSS error before iterative stage. \n" + err.Message + "\n" + err.StackTrace;
          Console.WriteLine(P.Log);
          return;
        }

        int I = 1000000000;
        for (int i = 1; i <= I; i++)
        {
          try
          {
            P.AATSolve();
            ChangeVectors(P);
          }
          catch (DSSError err)
          {
            P.Log += "TryToGetError: DSS error at iteration number " + i + "\n" + err.Message + "\n" + err.StackTrace;
            break;
          }
        }

        Console.WriteLine(P.Log);
      }
    }

    private static void ChangeVectors(Problem P)
    {
      // x0 gets a new negated array while y is negated in place.
      double[] newVector = new double[P.nVars];
      for (int i = 0; i < P.nVars; i++)
        newVector[i] = -P.x0[i];

      P.x0 = newVector;

      for (int i = 0; i < P.nEquations; i++)
        P.y[i] = -P.y[i];
    }
  }
}
