/*
 * Gives KeraLua's enum values as int constants, matching the ints that LuaState's Type and
 * LoadString return.
 */
using KeraLua;

namespace Carbon.Scripting.Lua
{
  // The constants and callback shapes of Lua 5.4, as KeraLua gives them.
  public static class LuaNative
  {
    public const int LUA_OK            = (int)LuaStatus.OK;
    /// <summary>
    /// As a result count, keeps every result a call returns.
    /// </summary>
    public const int LUA_MULTRET       = -1;
    /// <summary>
    /// A pseudo-index: passed where a stack index goes, it reaches the registry table.
    /// </summary>
    public const int LUA_REGISTRYINDEX = (int)LuaRegistry.Index;

    public const int LUA_TNIL      = (int)LuaType.Nil;
    public const int LUA_TBOOLEAN  = (int)LuaType.Boolean;
    public const int LUA_TNUMBER   = (int)LuaType.Number;
    public const int LUA_TSTRING   = (int)LuaType.String;
    public const int LUA_TTABLE    = (int)LuaType.Table;
    public const int LUA_TFUNCTION = (int)LuaType.Function;

    public delegate int LuaCFunction(LuaState state);

    public delegate void LuaHook(LuaState state, nint luaDebug);
  }
}
