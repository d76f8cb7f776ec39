using System;
using System.Collections.Generic;
using System.Text;
using Carbon.Core.Pooling;

using static Carbon.Scripting.Lua.LuaNative;

namespace Carbon.Scripting.Lua
{
  public partial class LuaEnv
  {
    public LuaEnv(Config config)
    {
      // Created by the first environment and kept by the later ones.
      sLock ??= new object();

      // All three start on the main state; CallState changes only while Lua calls into C#.
      mLuaState    = new LuaState();
      mThreadState = mLuaState;
      CallState    = mLuaState;

      mPrintStringBuilder     = new StringBuilder(config.PrintStringBuilderInitialSize);
      mObjectLinkage          = new LuaCLIObjectLinkage(config.ObjectLinkageInitialSize);
      mLuaTables              = new Dictionary<int, LuaTable>(config.TableCollectionInitialSize);
      mLuaTablePool           = new StackPool<LuaTable>(kLuaTablePoolSize, () => new LuaTable());
      mLuaClosures            = new Dictionary<int, LuaClosure>(config.ClosureCollectionInitialSize);
      mLuaClosurePool         = new StackPool<LuaClosure>(kLuaClosurePoolSize, () => new LuaClosure());
      mParsedScriptClosureMap = new Dictionary<string, LuaClosure>();
      mInteropCallStackPool   = new StackPool<LuaInteropStackInfo>(kMaxInteropCallStackEstimate, () => new LuaInteropStackInfo());
      mInteropCallStack       = new Stack<LuaInteropStackInfo>(kMaxInteropCallStackEstimate);

      OpenStandardModules(config.InitialModules);
      SetPrintCallack(config.PrintCallback);
      SetOnScreenCallback(config.ScreenPrintCallback);

      // Stored in fields so each delegate stays alive for as long as Lua can call it.
      mInternalPrint = WithCallState(InternalPrint);
      mInfoPrint     = WithCallState(InfoPrint);
      mScreenPrint   = WithCallState(ScreenPrint);
      mAtPanic       = AtPanic;

      mLuaState.PushCFunction(mInternalPrint);
      mLuaState.SetGlobal("print");
      mLuaState.PushCFunction(mInfoPrint);
      mLuaState.SetGlobal("info");
      mLuaState.PushCFunction(mScreenPrint);
      mLuaState.SetGlobal("screenprint");
      mLuaState.AtPanic(mAtPanic);

      mLuaState.DoString("luaClosureMetatable = {} luaTableMetatable = {}", "LuaEnv");
      // The registry's closure table maps closure id to function; PushLuaClosure reads it.
      mLuaState.NewTable();
      mLuaState.SetField(LUA_REGISTRYINDEX, kLuaClosureRegistryName);
      mLuaState.Pop(1);
    }

    private LuaTable LuaTablePoolCreate(object[] args)
    {
      var luaTable = mLuaTablePool.Reserve();
      luaTable.OnReserve((LuaEnv)args[0], (int)args[1], (int)args[2], (int)args[3]);

      mLuaTables[luaTable.Id] = luaTable;
      return luaTable;
    }

    // args[0]: the C# function that the closure stands for, or null for the Lua function on top
    // of the stack. Either is kept in the registry's closure table under the closure's id, and
    // nothing stays on the stack.
    private LuaClosure LuaClosurePoolCreate(object[] args)
    {
      if (args[0] is LuaCFunction function)
        mLuaState.PushCFunction(function);

      var closure = mLuaClosurePool.Reserve();
      // Ids come from a counter, so a new closure never takes an earlier id.
      closure.OnReserve(this, mNextClosureId++);
      mLuaClosures[closure.ClosureId] = closure;

      // Stack: function, closure table, id. PushValue(-3) copies the function, SetTable sets
      // table[id] and pops id and copy, and Pop(2) leaves the stack as before the push.
      mLuaState.GetField(LUA_REGISTRYINDEX, kLuaClosureRegistryName);
      mLuaState.PushInteger(closure.ClosureId);
      mLuaState.PushValue(-3);
      mLuaState.SetTable(-3);
      mLuaState.Pop(2);

      return closure;
    }

    // A closure over an exported C# function: Lua's arguments are on the stack for it, and what
    // it pushes goes back to Lua. The closure's function stays on the stack.
    private LuaClosure LuaStaticClosurePoolCreate<T>(Action<LuaEnv, T> function)
    {
      // One instance, made with T's public parameterless constructor, serves every call of this
      // closure.
      T instance = Activator.CreateInstance<T>();

      LuaCFunction call = WithCallState(state =>
      {
        int top = state.GetTop();
        function(this, instance);
        // The number of values the function pushed is the number of results; three pushes give
        // three results.
        return state.GetTop() - top;
      });

      var closure = LuaClosurePoolCreate(new object[] { call });
      PushLuaClosure(closure.ClosureId);
      return closure;
    }

    // Lua's calls into C# run with CallState set to the Lua thread (a coroutine, say) that made them.
    private LuaCFunction WithCallState(LuaCFunction function)
    {
      return state =>
      {
        var previous = CallState;
        CallState    = state;
        try
        {
          return function(state);
        }
        finally
        {
          CallState = previous;
        }
      };
    }

    public void PushLuaClosure(int closureId)
    {
      // Stack: closure table, id, then the function, then only the function; an unknown id leaves
      // nil.
      mLuaState.GetField(LUA_REGISTRYINDEX, kLuaClosureRegistryName);
      mLuaState.PushInteger(closureId);
      mLuaState.GetTable(-2);
      mLuaState.Remove(-2);
    }
  }
}
