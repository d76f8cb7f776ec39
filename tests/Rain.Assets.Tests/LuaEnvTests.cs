/*
 * Tests LuaEnv through its public surface, each test on a fresh environment from NewEnv whose
 * print and screen callbacks append to mPrinted and mScreen. Scripts run through Parse or through
 * the LuaCall sequence (Begin, PushArgument, Invoke, GetReturnValue, End), and their results are
 * read back in C#. Failures are reported through Crash.Assert rather than thrown, so Reports
 * captures standard error around an action and the tests check that text. Many tests end by
 * asserting a stack top of 0, which shows that no operation left values behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Carbon.Core;
using Carbon.Core.Numerics;
using Carbon.Scripting.Lua;
using Xunit;

// Crash.Assert reports on standard error, which the tests read: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rain.Assets.Tests
{
  public class LuaEnvTests
  {
    /// <summary>
    /// xUnit makes a new class instance for each test, so both lists start empty in every test.
    /// </summary>
    private readonly List<string> mPrinted = new List<string>();
    private readonly List<string> mScreen  = new List<string>();

    /// <summary>
    /// Opens every standard module unless told otherwise; the method groups make each printed line
    /// land in the lists above.
    /// </summary>
    private LuaEnv NewEnv(LuaStandardModules modules = LuaStandardModules.All)
    {
      return new LuaEnv(new LuaEnv.Config
      {
        PrintStringBuilderInitialSize = 64,
        ObjectLinkageInitialSize      = 8,
        TableCollectionInitialSize    = 8,
        ClosureCollectionInitialSize  = 8,
        InitialModules                = modules,
        PrintCallback                 = mPrinted.Add,
        ScreenPrintCallback           = mScreen.Add,
      });
    }

    // What the action reported through Crash.Assert.
    private static string Reports(Action action)
    {
      // The old writer is kept so the finally block can restore it even when the action throws, as
      // an Assert inside the action may.
      var previous = Console.Error;
      var reports  = new StringWriter();
      Console.SetError(reports);
      try
      {
        action();
      }
      finally
      {
        Console.SetError(previous);
      }
      return reports.ToString();
    }

    [Fact]
    public void StartOpensTheNamedModulesAndShutdownRunsClean()
    {
      // Only Base and String are opened, so math is nil while string.upper still works.
      var env = NewEnv(LuaStandardModules.Base | LuaStandardModules.String);
      env.Parse("noMath = math == nil upper = string.upper('a')", "modules");
      Assert.True(env.Get<bool>("noMath"));
      Assert.Equal("A", env.Get<string>("upper"));

      var all = NewEnv();
      all.Parse("floor = math.floor(2.5)", "all");
      // math.floor(2.5) gives 2, which reads back as an int.
      Assert.Equal(2, all.Get<int>("floor"));
      // No coroutine is running, so the thread state is the main state itself.
      Assert.Same(all.LuaState, all.GetThreadState());
      // An empty capture means Shutdown wrote no Crash.Assert line.
      Assert.Equal("", Reports(all.Shutdown));
    }

    [Fact]
    public void ParseRunsAChunkOnceAndItsClosureRunsItAgain()
    {
      var env     = NewEnv();
      // Parsing runs the chunk once, so runs is 1, and the returned closure is found again under
      // its id.
      var closure = env.Parse("runs = (runs or 0) + 1 return runs", "counter");
      Assert.Equal(1, env.Get<int>("runs"));
      Assert.Same(closure, env.GetLuaClosure(closure.ClosureId));

      env.LuaCallBegin(closure);
      // Invoking the closure runs the chunk a second time: one return value, and runs is now 2.
      Assert.Equal(1, env.LuaCallInvoke());
      Assert.Equal(2, env.LuaCallGetReturnValue<int>(0));
      env.LuaCallEnd();
      Assert.Equal(0, env.LuaState.GetTop());
    }

    [Fact]
    public void ParseReportsErrorsAndTheEnvironmentGoesOn()
    {
      var env = NewEnv();
      LuaClosure broken = env.Parse("before = 1", "before");
      // A syntax error is reported with the "Lua Syntax - " prefix and gives a null closure;
      // broken is assigned inside the lambda so that null can be checked.
      Assert.Contains("Lua Syntax - ", Reports(() => broken = env.Parse("x = = 1", "broken")));
      Assert.Null(broken);
      // A runtime error is reported with its message instead of being thrown, and the next Parse
      // still works.
      Assert.Contains("boom", Reports(() => env.Parse("error('boom')", "fails")));

      env.Parse("after = 1", "after");
      Assert.Equal(1, env.Get<int>("after"));
      Assert.Equal(0, env.LuaState.GetTop());
    }

    [Fact]
    public void ScriptOutputGoesToTheCallbacks()
    {
      var env = NewEnv();
      env.Parse("print('hi') print() info(3) screenprint('shown') screenprint(1, 2) " +
                "coroutine.wrap(function() print('in a coroutine') end)() print('a', 1, nil) info('x', 2)", "output");
      // print with no arguments gives an empty line, info adds "[INFO] ", several arguments are
      // joined by tabs with nil written out, and a print made inside a coroutine still reaches the
      // callback.
      Assert.Equal(new[] { "hi", "", "[INFO] 3", "in a coroutine", "a\t1\tnil", "[INFO] x\t2" }, mPrinted);
      // screenprint with two arguments sends an error text to the screen callback instead of the
      // values.
      Assert.Equal(new[] { "shown", "ERROR: Prints on the Screen take only one argument" }, mScreen);

      var replaced = new List<string>();
      env.SetPrintCallack(replaced.Add);
      // A null screen callback silences both Lua's screenprint and OnScreenPrint from C#, so
      // mScreen stays at its two entries.
      env.SetOnScreenCallback(null);
      env.Parse("print(true) screenprint('silenced')", "replaced");
      env.Print("from C#");
      env.OnScreenPrint("silenced too");
      Assert.Equal(new[] { "true", "from C#" }, replaced);
      Assert.Equal(2, mScreen.Count);
    }

    [Fact]
    public void ValuesMoveByPathBetweenCSharpAndLua()
    {
      var env = NewEnv();
      env.Set("i", 7);
      // Dotted paths create the tables in between.
      env.Set("a.b.l", 1L << 40);
      env.Set("a.b.d", 2.5);
      env.Set("f", 1.5f);
      env.Set("r", (Q64.Real)0.25);
      env.Set("flag", true);
      env.Set("s", "text");
      env.Parse("sum = i + a.b.d + f + r big = a.b.l // 2 joined = s .. tostring(flag)", "read");
      // 7 + 2.5 + 1.5 + 0.25 = 11.25.
      Assert.Equal(11.25, env.Get<double>("sum"));
      // 1 << 40 stays a Lua integer, so // 2 gives exactly 1 << 39.
      Assert.Equal(1L << 39, env.Get<long>("big"));
      Assert.Equal("texttrue", env.Get<string>("joined"));

      env.Parse("out = { inner = { n = 3, x = 0.5, name = 'lua', yes = true } }", "write");
      Assert.Equal(3, env.Get<int>("out.inner.n"));
      Assert.Equal(0.5f, env.Get<float>("out.inner.x"));
      // A Lua number reads back as float and as Q64.Real.
      Assert.Equal(0.5, (double)env.Get<Q64.Real>("out.inner.x"));
      Assert.Equal("lua", env.Get<string>("out.inner.name"));
      Assert.True(env.Get<bool>("out.inner.yes"));

      // Delete removes only the named leaf, so a.b.l survives the removal of a.b.d.
      env.Delete("i");
      env.Delete("a.b.d");
      env.Parse("gone = i == nil and a.b.d == nil and a.b.l ~= nil", "deleted");
      Assert.True(env.Get<bool>("gone"));
      Assert.Equal(0, env.LuaState.GetTop());
    }

    [Fact]
    public void ReadingAMissingOrMistypedValueReportsAndGivesDefault()
    {
      var env = NewEnv();
      env.Set("s", "text");
      int missing  = -1;
      int mistyped = -1;
      // A missing path and a string where an integer is expected both report and yield 0; the -1
      // start values show that the results were overwritten.
      Assert.Contains("integer expected", Reports(() => missing = env.Get<int>("nothing.here")));
      Assert.Contains("integer expected", Reports(() => mistyped = env.Get<int>("s")));
      Assert.Equal(0, missing);
      Assert.Equal(0, mistyped);

      env.Set("after", 1);
      Assert.Equal(1, env.Get<int>("after"));
    }

    [Fact]
    public void TableElementsOnRootAndNestedTables()
    {
      var env = NewEnv();
      // TableTryNew returns false when it had to create the table and true when one was already
      // there.
      Assert.False(env.TableTryNew("arr"));
      Assert.True(env.TableTryNew("arr"));
      Assert.False(env.TableTryNew("a.arr"));
      // made.sub is created here, then deep inside it on the next line.
      Assert.False(env.TableTryNew("made.sub"));
      Assert.False(env.TableTryNew("made.sub.deep"));

      env.SetIndex("arr", 1, 10);
      env.SetIndex("a.arr", 1, 20);
      Assert.True(env.TableTryNew("a.arr"));
      env.SetIndex("made.sub.deep", 1, 30);
      env.TableAppend("arr", 11);
      env.TableAppend("a.arr", 21);
      // TableAppend on a missing path creates the list, which is why fresh.list has length 1.
      env.TableAppend("fresh.list", 5);
      Assert.Equal(10, env.GetIndex<int>("arr", 1));
      Assert.Equal(20, env.GetIndex<int>("a.arr", 1));
      Assert.Equal(21, env.GetIndex<int>("a.arr", 2));

      env.DeleteIndex("arr", 1);
      env.DeleteIndex("a.arr", 1);
      env.DeleteIndex("made.sub.deep", 1);
      // An int array becomes a Lua sequence, here 4, 5, 6 at 1..3.
      env.Set("nums", new[] { 4, 5, 6 });
      env.Parse("ok = arr[1] == nil and arr[2] == 11 and a.arr[1] == nil and a.arr[2] == 21 " +
                "and type(made.sub.deep) == 'table' and made.sub.deep[1] == nil and made.sub['sub.deep'] == nil and #fresh.list == 1 and #nums == 3 and nums[3] == 6", "tables");
      Assert.True(env.Get<bool>("ok"));
      Assert.Equal(0, env.LuaState.GetTop());
    }

    [Fact]
    public void CallsLuaFunctionsFromCSharp()
    {
      var env = NewEnv();
      env.Parse("m = {} function m.add(a, b) return a + b, a * b end function one() return 'one' end", "calls");

      env.LuaCallBegin("m.add");
      env.LuaCallPushArgument(3);
      env.LuaCallPushArgument(4);
      // m.add returns two values, and return values are indexed from 0: 7 at 0, 12 at 1.
      Assert.Equal(2, env.LuaCallInvoke());
      Assert.Equal(2, env.LuaCallGetNumberOfReturnValues());
      Assert.Equal(7, env.LuaCallGetReturnValue<int>(0));
      Assert.Equal(12, env.LuaCallGetReturnValue<int>(1));
      env.LuaCallEnd();
      Assert.Equal(0, env.LuaState.GetTop());

      env.LuaCallBegin("one");
      Assert.Equal(1, env.LuaCallInvoke());
      Assert.Equal("one", env.LuaCallGetReturnValue<string>(0));
      env.LuaCallEnd();
      Assert.Equal(0, env.LuaState.GetTop());
    }

    [Fact]
    public void CallMisuseReportsTheCodesMessages()
    {
      var env = NewEnv();
      // Each step taken before LuaCallBegin reports its own message.
      Assert.Contains("begun before attempting to call Invoke", Reports(() => env.LuaCallInvoke()));
      Assert.Contains("begun before attempting to call Get", Reports(() => env.LuaCallGetReturnValue<int>(0)));
      Assert.Contains("begun before attempting to call End", Reports(env.LuaCallEnd));

      env.Parse("function two() return 1, 2 end", "two");
      env.LuaCallBegin("two");
      env.LuaCallInvoke();
      // With two results, index 2 is out of range.
      Assert.Contains("Cannot get return value 2", Reports(() => env.LuaCallGetReturnValue<int>(2)));
      // Arguments can no longer be pushed once Invoke has run.
      Assert.Contains("PushArgument is only valid", Reports(() => env.LuaCallPushArgument(1)));
      env.LuaCallEnd();
    }

    [Fact]
    public void TableAndClosureHandles()
    {
      var env     = NewEnv();
      env.CreateLuaTable();
      env.Parse("first = 1", "first");
      var table   = env.CreateLuaTable();
      var closure = env.Parse("function pass(t, f, tableId, closureId) t.seen = true return type(t), type(f), tableId, closureId end", "pass");
      Assert.Same(table, env.GetLuaTable(table.Id));

      env.LuaCallBegin("pass");
      // Handles arrive in Lua as a table and a function; the plain ids come back as integers and
      // are mapped back to the same handles.
      env.LuaCallPushArgument(table);
      env.LuaCallPushArgument(closure);
      env.LuaCallPushArgument(table.Id);
      env.LuaCallPushArgument(closure.ClosureId);
      Assert.Equal(4, env.LuaCallInvoke());
      Assert.Equal("table", env.LuaCallGetReturnValue<string>(0));
      Assert.Equal("function", env.LuaCallGetReturnValue<string>(1));
      Assert.Same(table, env.LuaCallGetReturnValue<LuaTable>(2));
      Assert.Same(closure, env.LuaCallGetReturnValue<LuaClosure>(3));
      env.LuaCallEnd();

      // Setting the handle gives Lua the same table, so the field that pass wrote is still there.
      env.Set("again", table);
      env.Parse("kept = again.seen == true", "kept");
      Assert.True(env.Get<bool>("kept"));
      env.Set("tableId", table.Id);
      env.Set("ids.closure", closure.ClosureId);
      Assert.Same(table, env.Get<LuaTable>("tableId"));
      Assert.Same(closure, env.Get<LuaClosure>("ids.closure"));

      // An unknown id reports and gives null for tables and closures alike.
      Assert.Contains("Could not find lua table at index 99", Reports(() => Assert.Null(env.GetLuaTable(99))));
      Assert.Contains("Could not find lua closure at index 99", Reports(() => Assert.Null(env.GetLuaClosure(99))));
      env.DisposeLuaClosure(closure.ClosureId);
      Assert.Equal(0, env.LuaState.GetTop());
    }

    private enum Color
    {
      Red   = 1,
      Green = 5,
    }

    [Fact]
    public void SetEnumMakesALuaTableOfTheValues()
    {
      var env = NewEnv();
      // Each member becomes a field holding its value, and Color_last is added with int.MaxValue.
      env.SetEnum("Color", typeof(Color));
      env.Parse($"ok = Color.Red == 1 and Color.Green == 5 and Color.Color_last == {int.MaxValue}", "enum");
      Assert.True(env.Get<bool>("ok"));
    }

    /// <summary>
    /// Written in the shape the engine's generator produces; the array is cast through object
    /// because its element type is fixed to Exports while T is open.
    /// </summary>
    private class Exports : IWrapperFunctionProvider
    {
      public WrapperFunctionData<T>[] Get<T>()
      {
        // Reads Lua arguments 1 and 2 and pushes three results; self is the instance made for the
        // closure, so it is not null.
        var sumAndProduct = new WrapperFunctionData<Exports>("sumAndProduct", 1, (env, self) =>
        {
          int a = env.GetValue<int>(1);
          int b = env.GetValue<int>(2);
          env.PushValue(a + b);
          env.PushValue(a * b);
          env.PushValue(self != null);
        });
        // Throws so the test can see the exception reported rather than escape into Lua.
        var fail = new WrapperFunctionData<Exports>("fail", 2, (env, self) => throw new InvalidOperationException("thrown"));
        return (WrapperFunctionData<T>[])(object)new[] { sumAndProduct, fail };
      }
    }

    [Fact]
    public void ScriptsCallExportedCSharpFunctions()
    {
      var env = NewEnv();
      // The functions end up in the Lua registry under "exports", so scripts reach them through
      // debug.getregistry().
      env.SetStatic<Exports>("exports");
      env.Parse("s, p, self = debug.getregistry().exports.sumAndProduct(3, 4)", "static");
      Assert.Equal(7, env.Get<int>("s"));
      Assert.Equal(12, env.Get<int>("p"));
      Assert.True(env.Get<bool>("self"));

      // The thrown exception surfaces only as a report, even when the call comes from inside a
      // coroutine.
      string reports = Reports(() => env.Parse("coroutine.wrap(function() debug.getregistry().exports.fail() end)()", "fails"));
      Assert.Contains("thrown", reports);
      // Once the coroutine's call returns, CallState is the main state again.
      Assert.Same(env.LuaState, env.CallState);
      Assert.Equal(0, env.LuaState.GetTop());
    }

    [Fact]
    public void ObjectLinkageGivesTheObjectBack()
    {
      var env = NewEnv();
      var obj = new object();
      // The id maps back to the same object; an unknown id or default maps to null.
      var id  = env.RegisterLinkage(obj);
      Assert.Same(obj, env.GetLinkageObject<object>(id));
      Assert.Null(env.GetLinkageObject<object>(new ObjectId(id.Value + 1)));
      Assert.Null(env.GetLinkageObject<object>(default));
    }

    [Fact]
    public void DumpStackPrintsALineASlot()
    {
      var env = NewEnv();
      env.LuaState.PushString("text");
      env.LuaState.PushBoolean(true);
      env.LuaState.PushNumber(4.5);
      env.LuaState.NewTable();
      env.DumpStack();
      // DumpStack prints once per dump, one line per slot numbered from the bottom at 1, with a
      // table shown by its type name.
      Assert.Equal($"1: text{Environment.NewLine}2: true{Environment.NewLine}3: 4.5{Environment.NewLine}4: table{Environment.NewLine}", Assert.Single(mPrinted));
    }
  }
}
