using System;
using System.Collections.Generic;

namespace Carbon.Scripting.Lua
{
  // A C# handle for a Lua table of an environment, known by its id.
  public class LuaTable
  {
    private readonly List<object> mValues = new List<object>();

    private LuaEnv mLuaEnv;
    private int    mHintSequence;
    private int    mHintNonSequence;

    public int Id { get; private set; }

    internal void OnReserve(LuaEnv luaEnv, int id, int hintSequence, int hintNonSequence)
    {
      mLuaEnv          = luaEnv;
      Id               = id;
      mHintSequence    = hintSequence;
      mHintNonSequence = hintNonSequence;
    }

    internal void OnRelease()
    {
      mValues.Clear();
    }

    // Adds a value to the sequence that IssueAddStack gives the Lua table.
    public void AddValue(object value)
    {
      mValues.Add(value);
    }

    // Pushes a new Lua table holding the added values as its sequence 1..n.
    public void IssueAddStack()
    {
      var state = mLuaEnv.LuaState;
      state.CreateTable(Math.Max(mHintSequence, mValues.Count), mHintNonSequence);

      for (int i = 0; i < mValues.Count; i++)
      {
        state.PushInteger(i + 1);
        mLuaEnv.PushValue(mValues[i]);
        state.SetTable(-3);
      }

      mValues.Clear();
    }
  }
}
