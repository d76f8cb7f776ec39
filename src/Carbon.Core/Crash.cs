using System;
using System.Diagnostics;

namespace Carbon.Core
{
  public static class Crash
  {
    // Reports a broken expectation on standard error and returns: the caller goes on with its defaults.
    public static void Assert(string message, bool debug = false)
    {
      Console.Error.WriteLine($"[ASSERT] {message}");

      if (debug && Debugger.IsAttached)
        Debugger.Break();
    }
  }
}
