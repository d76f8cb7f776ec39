using System;
using Carbon.Scripting.Lua;

// Runs a script for the game: its output, a value set from C# and read back, a Lua function
// called from C#, and a C# function called from Lua.
var env = new LuaEnv(LuaEnv.Config.Default);
env.SetPrintCallack(text => Console.WriteLine($"lua: {text}"));
env.SetOnScreenCallback(text => Console.WriteLine($"screen: {text}"));

env.Set("player.name", "Ada");
env.Parse(@"
  print('hello from Lua, ' .. player.name)
  info('the script is running')
  screenprint('Level 1')
  player.score = 40 + 2
  function add(a, b) return a + b end", "example");

Console.WriteLine($"player.score read from C#: {env.Get<int>("player.score")}");

env.LuaCallBegin("add");
env.LuaCallPushArgument(20);
env.LuaCallPushArgument(22);
env.LuaCallInvoke();
Console.WriteLine($"add(20, 22) called from C#: {env.LuaCallGetReturnValue<int>(0)}");
env.LuaCallEnd();

env.SetStatic<Exports>("game");
env.Parse("print('twice(21) called from Lua: ' .. debug.getregistry().game.twice(21))", "exports");

env.Shutdown();

// What the engine's code generator writes for a type whose functions Lua may call.
class Exports : IWrapperFunctionProvider
{
  public WrapperFunctionData<T>[] Get<T>()
  {
    var twice = new WrapperFunctionData<Exports>("twice", 1, (env, self) => env.PushValue(2 * env.GetValue<int>(1)));
    return (WrapperFunctionData<T>[])(object)new[] { twice };
  }
}
