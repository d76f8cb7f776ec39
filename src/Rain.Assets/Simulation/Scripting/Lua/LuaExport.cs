/*
 * Fetches Lua-callable wrappers for a type T: a provider returns an array of entries, each pairing
 * a name and member id with a delegate taking the Lua environment and a T.
 */
using System;
using Carbon.Core.Text;

namespace Carbon.Scripting.Lua
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
  public class LuaExportHideMemberAttribute : Attribute
  {
    public string MemberName { get; private set; }
  }

  public struct WrapperFunctionData<T>
  {
    public readonly string Name;
    public readonly long MemberId;
    public readonly Action<LuaEnv, T> Function;

    public WrapperFunctionData(string name, long memberId, Action<LuaEnv, T> function)
    {
      Name     = name;
      MemberId = memberId;
      Function = function;
    }
  }

  public static class IIWrapperFunctionProviderExtentions
  {
    public static WrapperFunctionData<T>[] Get<T>(this IWrapperFunctionProvider provider)
    {
      // This resolves to the interface's instance method, because instance members take precedence
      // over extensions, so the call forwards rather than recursing.
      return provider.Get<T>();
    }
  }
}

namespace Carbon.Scripting.Lua
{
  // Written by the engine's code generator (or by hand) for a type whose functions Lua may call.
  public interface IWrapperFunctionProvider
  {
    WrapperFunctionData<T>[] Get<T>();
  }

  public static class LuaExporter
  {
    public static WrapperFunctionData<T>[] GetWrapperFunctionData<TProvider, T>()
    {
      // TProvider needs a public parameterless constructor and must implement the interface;
      // otherwise creation or the cast throws.
      var provider = (IWrapperFunctionProvider)Activator.CreateInstance<TProvider>();
      return provider.Get<T>();
    }
  }
}
