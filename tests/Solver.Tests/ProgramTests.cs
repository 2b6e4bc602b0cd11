using System.Diagnostics;
using System.IO;
using Xunit;

namespace Solver.Tests
{
  public class ProgramTests
  {
    static (int code, string output) Run(params string[] args)
    {
      var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
      start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "Reproducer.dll"));
      foreach (string a in args)
        start.ArgumentList.Add(a);
      using var process = Process.Start(start);
      string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
      process.WaitForExit();
      return (process.ExitCode, output);
    }

    [Fact]
    public void WithoutArgumentAsksForAFile()
    {
      var (code, output) = Run();
      Assert.Equal(0, code);
      Assert.Equal("Please specify an input text file.", output.Trim());
    }

    // A has an all-zero second row, so A*A' is singular: the factorization fails before the
    // solve loop, and the program prints the error and ends there.
    [Fact]
    public void SingularProblemStopsBeforeTheLoop()
    {
      string file = Helpers.TempFile("1 1 1\n1 2 -1\n3 2 1\n3 3 -1\nrhs 0 0 0\ninit 10 11 12\n");
      var (code, output) = Run(file);
      Assert.Equal(0, code);
      Assert.StartsWith("Problem " + file + "  3 x 3\nTryToGetError: DSS error before iterative stage.", output);
    }
  }
}
