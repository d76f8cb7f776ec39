using System;
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.Numerics;
using KeraLua;

namespace Carbon.Scripting.Lua
{
  public readonly record struct LuaThreadStatus(bool Failed);

  // The Lua state that the scripting layer works on: a thin wrapper over KeraLua's Lua 5.4.
  // Errors that would end the process in Lua (an unprotected error) are reported instead.
  public class LuaState
  {
    private static readonly HashSet<string> kStandardTableNames = new HashSet<string>
    {
      "_G", "coroutine", "debug", "io", "math", "os", "package", "string", "table", "utf8"
    };

    private readonly KeraLua.Lua mLua;

    // Lua keeps only pointers to the functions it is given: they are kept alive here.
    private readonly List<LuaFunction> mFunctions = new List<LuaFunction>();

    public LuaState() : this(new KeraLua.Lua(false))
    {
    }

    private LuaState(KeraLua.Lua lua)
    {
      mLua = lua;
    }

    public static bool IsStandardTableName(string name) => kStandardTableNames.Contains(name);

    public LuaThreadStatus Status => new LuaThreadStatus(mLua.Status > LuaStatus.Yield);

    public void OpenBase()      => mLua.OpenBasicLibrary();
    public void OpenPackage()   => mLua.OpenPackageLibrary();
    public void OpenString()    => mLua.OpenStringLibrary();
    public void OpenTable()     => mLua.OpenTableLibrary();
    public void OpenMath()      => mLua.OpenMathLibrary();
    public void OpenOS()        => mLua.OpenOSLibrary();
    public void OpenCoroutine() => mLua.OpenCoroutineLibrary();
    public void OpenDebug()     => mLua.OpenDebugLibrary();

    public int  GetTop()              => mLua.GetTop();
    public void SetTop(int index)     => mLua.SetTop(index);
    public void Pop(int count)        => mLua.Pop(count);
    public void Remove(int index)     => mLua.Remove(index);
    public void PushValue(int index)  => mLua.PushCopy(index);
    public void MoveTo(int count)     => mLua.XMove(mLua.MainThread, count);
    public void Len(int index)        => mLua.PushLength(index);

    public int    Type(int index)                           => (int)mLua.Type(index);
    public string TypeName(int type)                        => mLua.TypeName((LuaType)type);
    public string ToString(int index, bool callMetamethod = true) => mLua.ToString(index, callMetamethod);
    public bool   ToBoolean(int index)                      => mLua.ToBoolean(index);
    public double ToNumber(int index)                       => mLua.ToNumber(index);
    public int    ToInteger(int index)                      => (int)mLua.ToInteger(index);

    public void PushNil()                 => mLua.PushNil();
    public void PushBoolean(bool value)   => mLua.PushBoolean(value);
    public void PushInteger(long value)   => mLua.PushInteger(value);
    public void PushInteger64(long value) => mLua.PushInteger(value);
    public void PushNumber(double value)  => mLua.PushNumber(value);
    public void PushString(string value)  => mLua.PushString(value);

    public void PushValue(object value)
    {
      switch (value)
      {
      case null:           PushNil(); break;
      case bool boolean:   PushBoolean(boolean); break;
      case string text:    PushString(text); break;
      case Q64.Real real:  PushNumber(real); break;
      case float or double or decimal: PushNumber(Convert.ToDouble(value)); break;
      default:             PushInteger(Convert.ToInt64(value)); break;
      }
    }

    public void PushCFunction(LuaNative.LuaCFunction function) => mLua.PushCFunction(Native(function));
    public void AtPanic(LuaNative.LuaCFunction panic)          => mLua.AtPanic(Native(panic));

    public void NewTable()                          => mLua.NewTable();
    public void CreateTable(int sequence, int hash) => mLua.CreateTable(sequence, hash);
    public void GetTable(int index)                 => mLua.GetTable(index);
    public void SetTable(int index)                 => mLua.SetTable(index);
    public void GetGlobal(string name)              => mLua.GetGlobal(name);
    public void SetGlobal(string name)              => mLua.SetGlobal(name);
    public void GetField(int index, string key)     => mLua.GetField(index, key);
    public void GetFieldHelper(int index, string key) => GetField(index, key);
    public void SetFieldHelper(int index, string key) => SetField(index, key);

    // t[key] = the value on top, t at index; the value stays on the stack.
    public void SetField(int index, string key)
    {
      int table = mLua.AbsIndex(index);
      mLua.PushCopy(-1);
      mLua.SetField(table, key);
    }

    // The type of t[key], t at index; nothing stays on the stack.
    public int Type(int index, string key)
    {
      var type = mLua.GetField(index, key);
      mLua.Pop(1);
      return (int)type;
    }

    // t[key] = value, with the key on top, the value at index and t just below the value; both stay.
    public void InsertFromStack(int index)
    {
      int value = mLua.AbsIndex(index);
      mLua.PushCopy(-1);
      mLua.PushCopy(value);
      mLua.SetTable(value - 1);
    }

    // Pushes the global and says whether one stands; nothing is pushed where it is nil.
    public bool TryGetGlobal(string name)
    {
      if (mLua.GetGlobal(name) != LuaType.Nil)
        return true;

      mLua.Pop(1);
      return false;
    }

    // Pushes the table t[key], t at index, and says whether it stood; where not, a new table
    // is pushed in its place for the caller to store.
    public bool TryGetTable(int index, string key)
    {
      if (mLua.GetField(index, key) == LuaType.Table)
        return true;

      mLua.Pop(1);
      mLua.NewTable();
      return false;
    }

    // Replaces the table on top of the stack with its field; a nil field gets a new table first.
    public void PushNewTableIfDoesntExist(string name)
    {
      if (mLua.GetField(-1, name) == LuaType.Nil)
      {
        mLua.Pop(1);
        mLua.NewTable();
        mLua.PushCopy(-1);
        mLua.SetField(-3, name);
      }

      mLua.Remove(-2);
    }

    // Pushes the global; a nil global gets a new table first.
    public void PushNewGlobalTableIfDoesntExist(string name)
    {
      mLua.PushGlobalTable();
      PushNewTableIfDoesntExist(name);
    }

    public int LoadString(string code, string debugName) => (int)mLua.LoadString(code, debugName);

    public void DoString(string code, string debugName)
    {
      if (LoadString(code, debugName) == LuaNative.LUA_OK)
      {
        Call(0, 0);
        return;
      }

      Report(mLua.ToString(-1));
      mLua.Pop(1);
    }

    // Calls the function below the arguments in protected mode; an error is reported and leaves nothing.
    public void Call(int arguments, int results)
    {
      if (mLua.PCall(arguments, results, 0) == LuaStatus.OK)
        return;

      Report(mLua.ToString(-1));
      mLua.Pop(1);
    }

    // Resumes this thread with its arguments, keeping at most the given number of results.
    public void Resume(int results, int arguments)
    {
      var status = mLua.Resume(null, arguments, out int count);
      if (status > LuaStatus.Yield)
      {
        Report(mLua.ToString(-1));
        mLua.Pop(1);
        return;
      }

      mLua.Pop(Math.Max(0, count - results));
    }

    public long CheckInteger(int index)
    {
      long? value = mLua.ToIntegerX(index);
      if (value.HasValue)
        return value.Value;

      ReportType(index, "integer");
      return 0;
    }

    public double CheckNumber(int index)
    {
      double? value = mLua.ToNumberX(index);
      if (value.HasValue)
        return value.Value;

      ReportType(index, "number");
      return 0;
    }

    public string CheckString(int index)
    {
      if (mLua.IsString(index))
        return mLua.ToString(index, false);

      ReportType(index, "string");
      return null;
    }

    private void ReportType(int index, string expected)
    {
      Crash.Assert($"Lua Check - {expected} expected at stack index {index}, got {TypeName(Type(index))}");
    }

    private static void Report(string error)
    {
      Crash.Assert(string.Format(LuaEnv.kLuaAssertMessage, error));
    }

    private LuaFunction Native(LuaNative.LuaCFunction function)
    {
      LuaFunction native = pointer =>
      {
        try
        {
          return function(pointer == mLua.Handle ? this : new LuaState(KeraLua.Lua.FromIntPtr(pointer)));
        }
        catch (Exception exception)
        {
          Report(exception.Message);
          return 0;
        }
      };

      mFunctions.Add(native);
      return native;
    }
  }
}
