/*
 * Names the Lua standard libraries as flag bits, one each, so a set combines with |; All holds all
 * eight.
 */
using System;

namespace Carbon.Scripting.Lua
{
  [Flags]
  public enum LuaStandardModules
  {
    Base            = 1 << 0,
    Package         = 1 << 1,
    String          = 1 << 2,
    Table           = 1 << 3,
    Math            = 1 << 4,
    OperationSystem = 1 << 5,
    Coroutine       = 1 << 6,
    Debug           = 1 << 7,
    All             = Base | Package | String | Table | Math | OperationSystem | Coroutine | Debug
  }
}
