namespace Carbon.Core.Numerics
{
  // The engine's number types. Here they are only named, as the scripting layer names them;
  // Q64.Real carries its value as a double and converts to and from double. The engine's
  // fixed-point arithmetic is not part of this library.
  public struct fix { }

  public struct frac { }

  public struct Radian { }

  public struct Real { }

  public static class Q32
  {
    public struct Fraction { }

    public struct Radian { }
  }

  public static class Q64
  {
    public readonly struct Real
    {
      private readonly double mValue;

      public Real(double value)
      {
        mValue = value;
      }

      public static implicit operator double(Real real) => real.mValue;

      public static implicit operator Real(double value) => new Real(value);
    }
  }
}
