/*
 * Wraps a main Lua state and a separate thread state so that C# code can read, write, delete and
 * append values at dotted or colon-separated table paths, and call Lua closures. Most operations
 * go through one nested call sequence: LuaCallBegin pushes the target and records the stack size,
 * LuaCallPushArgument adds arguments, LuaCallInvoke runs or counts the results,
 * LuaCallGetReturnValue reads them, and LuaCallEnd pops back to the recorded size. C# values cross
 * the boundary through cached generic setters and getters chosen per static type. Lua tables and
 * closures are handled on the C# side as pooled objects identified by integer ids, kept in
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.Numerics;
using Carbon.Core.Pooling;
using Carbon.Core.Text;

using static Carbon.Scripting.Lua.LuaNative;

using Type = System.Type;

namespace Carbon.Scripting.Lua
{
  /// <summary>
  /// C#-side handle for a Lua closure, identified only by its integer id and the environment that
  /// owns it.
  /// </summary>
  public class LuaClosure
  {
    /// <summary>
    /// Binds the handle to its environment and id when it is reserved from the closure pool.
    /// </summary>
    internal void OnReserve(LuaEnv luaEnv, int closureId)
    {
      LuaEnv    = luaEnv;
      ClosureId = closureId;
    }

    internal void OnRelease()
    {

    }

    public LuaEnv LuaEnv { get; private set; }

    /// <summary>
    /// Public field, so LuaCallBegin can also assign the id directly before calling OnReserve.
    /// </summary>
    public int ClosureId;
  }
  
  public partial class LuaEnv
  {
    /// <summary>
    /// AtPanic fills the {0} slot with the value on top of CallState, which is normally the Lua
    /// error message.
    /// </summary>
    public const string kLuaAssertMessage = "[TRIAGE TO DESIGN] A Lua call caused an engine assert: {0}";
    public const string kLuaPackagePath   = "package.path";
    public const string kGlobalTable      = "_G";
    /// <summary>
    /// Key in the Lua registry under which PushLuaTable keeps the storage table that maps table ids
    /// to Lua tables.
    /// </summary>
    private const string kLuaTableRegistryName   = "lbbi_tables";
    private const string kLuaClosureRegistryName = "lbbi_closures";
    
    /// <summary>
    /// Start-up settings for an environment: initial capacities, the standard modules to open, the
    /// two print callbacks and two debug switches.
    /// </summary>
    public class Config
    {
      /// <summary>
      /// Built once in the static constructor. Its callbacks are empty lambdas, so code using
      /// Default can call them without a null check.
      /// </summary>
      public static readonly Config Default;
      
      public int                    PrintStringBuilderInitialSize;
      public int                    ObjectLinkageInitialSize;
      public int                    TableCollectionInitialSize;
      public int                    ClosureCollectionInitialSize;
      public LuaStandardModules     InitialModules;
      public PrintCallback          PrintCallback;
      public PrintCallback          ScreenPrintCallback;
      public bool                   EnableTypeTracking;
      public bool                   AssertTracebacks;

      static Config()
      {
        Default = new Config()
        {
          PrintStringBuilderInitialSize = 1024,
          ObjectLinkageInitialSize      = 512,
          TableCollectionInitialSize    = 64,
          ClosureCollectionInitialSize  = 64,
          InitialModules                = LuaStandardModules.All,
          PrintCallback                 = (string text) => { },
          ScreenPrintCallback           = (string text) => { },
          EnableTypeTracking            = false,
          AssertTracebacks              = false,
        };
      }
    }
    
    public LuaState             LuaState  => mLuaState;
    /// <summary>
    /// State whose stack AtPanic and ScreenPrint read from. OnAssert and AtPanic reset it to the
    /// main state afterwards.
    /// </summary>
    public LuaState             CallState { get; internal set; }
    
    /// <summary>
    /// Main Lua state. Parsing, value pushes and reads, and the results counted by LuaCallInvoke
    /// all work on this state.
    /// </summary>
    private LuaState mLuaState;
    /// <summary>
    /// Second state, used by LuaCallBegin for path traversal and by LuaCallInvoke to call or resume
    /// the target.
    /// </summary>
    private LuaState mThreadState;

    /// <summary>
    /// Clears the __close fields on the two metatables by running a small Lua chunk. Only then does
    /// it empty the id maps and dispose both object pools, so Lua no longer holds those handlers
    /// when the C# side is torn down.
    /// </summary>
    public void Shutdown()
    {
      var luaCloseMetatable =
        @"
        luaClosureMetatable.__close = nil
        luaTableMetatable.__close = nil";
      
      mLuaState.DoString(luaCloseMetatable, "[LUIE] Triage to Jordan");
      
      mLuaTables.Clear();
      mLuaTablePool.Dispose();

      mLuaClosures.Clear();
      mLuaClosurePool.Dispose();
    }
    
    public delegate void PrintCallback(string text);

    private PrintCallback          mExternalPrint;
    private PrintCallback          mOnScreenPrint;
    private LuaNative.LuaCFunction mInternalPrint;
    private LuaNative.LuaCFunction mInfoPrint;
    private LuaNative.LuaCFunction mScreenPrint;
    private LuaNative.LuaHook      mLuaDebugHook;
    private readonly StringBuilder mPrintStringBuilder;

    /// <summary>
    /// A null callback is replaced with a no-op lambda, so Print can always invoke mExternalPrint
    /// without a null check.
    /// </summary>
    public void SetPrintCallack(PrintCallback printCallback)
    {
      if (printCallback == null)
      {
        mExternalPrint = (string text) => { };
        return;
      }

      mExternalPrint = printCallback;
    }
    
    /// <summary>
    /// Same null handling as SetPrintCallack, but for on-screen output.
    /// </summary>
    public void SetOnScreenCallback(PrintCallback printCallback)
    {
      if (printCallback == null)
      {
        mOnScreenPrint = (string text) => { };
        return;
      }

      mOnScreenPrint = printCallback;
    }
    
    public void Print(string message)
    {
      mExternalPrint(message);
    }

    public void OnScreenPrint(string message)
    {
      mOnScreenPrint(message);
    }
    
    /// <summary>
    /// Lua-callable print: each argument is converted with ToString and joined with tabs. For
    /// example, arguments "a" and "b" give "a\tb". No arguments prints an empty line. It returns 0,
    /// so Lua receives no results.
    /// </summary>
    private int InternalPrint(LuaState state)
    {
      int numberOfArgs = state.GetTop();
      if (numberOfArgs == 0)
      {
        Print("");
        return 0;
      }

      // The builder is a shared field, so it is cleared before each use rather than allocated per
      // call.
      mPrintStringBuilder.Clear();
      for (int i = 1; i <= numberOfArgs; ++i)
        mPrintStringBuilder.Append(i > 1 ? "\t" : "").Append(state.ToString(i));

      Print(mPrintStringBuilder.ToString());
      return 0;
    }
    
    /// <summary>
    /// Converts the top stack value with ToString, passing true as the flag only when that value is
    /// a table. The returned string is discarded. ScreenPrint then reads the top of CallState.
    /// </summary>
    private int StringTreatment(LuaState state)
    {
      switch (state.Type(-1))
      {
      case LUA_TTABLE:
        state.ToString(-1, true);
        break;
      default:
        state.ToString(-1, false);
        break;
      }
  
      return 0;
    }
    
    /// <summary>
    /// Same tab-joined formatting as InternalPrint, but it goes straight to the external callback
    /// with an "[INFO] " prefix. For example, 1 and 2 become "[INFO] 1\t2". No arguments prints an
    /// empty line with no prefix.
    /// </summary>
    private int InfoPrint(LuaState state)
    {
      int numberOfArgs = state.GetTop();
      if (numberOfArgs == 0)
      {
        mExternalPrint("");
        return 0;
      }
      
      mPrintStringBuilder.Clear();
      for (int i = 1; i <= numberOfArgs; ++i)
        mPrintStringBuilder.Append(i > 1 ? "\t" : "").Append(state.ToString(i));

      string infoMessage = mPrintStringBuilder.ToString();
      mExternalPrint(string.Format("[INFO] {0}", infoMessage));
      return 0;
    }
    
    /// <summary>
    /// Accepts exactly one argument. Any other count sends an error line to the screen callback
    /// instead of the value. It returns no Lua results in both cases.
    /// </summary>
    private int ScreenPrint(LuaState state)
    {
      int numberOfArgs = state.GetTop();

      if (numberOfArgs != 1) {
        OnScreenPrint("ERROR: Prints on the Screen take only one argument");
        return 0;
      }
      
      StringTreatment(state);

      OnScreenPrint(CallState.ToString(-1));
      return 0;
    }

    /// <summary>
    /// Prints the .NET stack trace before raising the engine assert. It then points CallState back
    /// at the main state so later reads do not use a stale state.
    /// </summary>
    private void OnAssert(string message, StackTrace stackTrace, bool debug)
    {
      Print(stackTrace.ToString());
      
      Crash.Assert(message, debug: debug);
      CallState = mLuaState;
    }

    /// <summary>
    /// Panic handler that reports the error on top of CallState through kLuaAssertMessage and then
    /// resets CallState to the main state.
    /// </summary>
    private int AtPanic(LuaState state)
    {
      Crash.Assert(string.Format(kLuaAssertMessage, CallState.ToString(-1)));
      CallState = mLuaState;
      
      return 0;
    }

    private void LuaDebugHook(LuaState state, nint luaDebug)
    {
      
    }
    
    private LuaNative.LuaCFunction mAtPanic;
    private LuaNative.LuaCFunction mGetMemoryInfo;

    /// <summary>
    /// Backing store for RegisterLinkage and GetLinkageObject, which map C# objects to ObjectId
    /// values and back.
    /// </summary>
    private readonly LuaCLIObjectLinkage        mObjectLinkage;
    
    /// <summary>
    /// Counter that CreateLuaTable takes the next table id from. In this code it only ever
    /// increases.
    /// </summary>
    private int                                  mNextTableId;
    /// <summary>
    /// Id-to-table map that GetLuaTable and the pointer getter resolve ids through.
    /// </summary>
    private readonly Dictionary<int, LuaTable>   mLuaTables;
    private readonly StackPool<LuaTable>         mLuaTablePool;
    private const int kLuaTablePoolSize = 1000;
    
    private int                                  mNextClosureId;
    /// <summary>
    /// Id-to-closure map. LuaCallBegin(LuaClosure) checks it to decide whether it must create a
    /// local handle.
    /// </summary>
    private readonly Dictionary<int, LuaClosure> mLuaClosures;
    private readonly StackPool<LuaClosure>       mLuaClosurePool;
    private const int kLuaClosurePoolSize = 1000;

    /// <summary>
    /// Holds the most recent closure parsed under each debug name. Parsing again with the same name
    /// replaces the entry.
    /// </summary>
    private readonly Dictionary<string, LuaClosure> mParsedScriptClosureMap;

    /// <summary>
    /// Static, so Parse is serialized across every LuaEnv instance that shares this lock object.
    /// </summary>
    public static object sLock;

    /// <summary>
    /// Compiles the code with LoadString. On a syntax error it pops the message, asserts and
    /// returns null. Otherwise it creates a pooled closure handle, runs it once through Begin,
    /// Invoke and End, and restores the stack top recorded after loading, which discards any
    /// results. The handle is then recorded under debugName and returned.
    /// </summary>
    public LuaClosure Parse(string codeText, string debugName)
    {
      lock (sLock)
      {
        var loadStatus = mLuaState.LoadString(codeText, debugName);
        
        if (loadStatus != LUA_OK)
        {
          string errorMessage = mLuaState.ToString(-1);
          mLuaState.Pop(1);
          Crash.Assert($"Lua Syntax - {errorMessage}");
          return null;
        }

        LuaClosure closure = LuaClosurePoolCreate(new object[] { null });
        
        int resultPosition = mLuaState.GetTop();
        
        LuaCallBegin(closure);
        LuaCallInvoke();
        LuaCallEnd();

        // Begin and End pop relative to their own recorded size, so the top is restored here to
        // drop anything the chunk left on the main stack.
        mLuaState.SetTop(resultPosition);
        
        // Acts as an insert-or-replace: a later parse with the same debugName overwrites the
        // earlier handle.
        if (mParsedScriptClosureMap.ContainsKey(debugName))
          mParsedScriptClosureMap[debugName] = closure;
        else
          mParsedScriptClosureMap.Add(debugName, closure);
        
        return closure;
      }
    }

    // Linkage
    private const int kMaxInteropCallStackEstimate = 10;
    
    /// <summary>
    /// Recycled call-stack entries. LuaCallEnd resets each entry's fields before returning it, so
    /// every reserved entry starts clean.
    /// </summary>
    private readonly StackPool<LuaInteropStackInfo> mInteropCallStackPool;
    /// <summary>
    /// Active interop calls, innermost on top. Every Begin must be matched by exactly one End.
    /// </summary>
    private Stack<LuaInteropStackInfo>              mInteropCallStack;
    
    public ObjectId RegisterLinkage<T>(T obj)
    {
      return mObjectLinkage.RegisterObject(obj);
    }

    public T GetLinkageObject<T>(ObjectId objectId)
    {
      return mObjectLinkage.FindObject<T>(objectId);
    }
    
    /// <summary>
    /// Splits the path at its last separator. For example, "a.b:c" gives root "a.b" and key "c",
    /// with ':' rewritten to '.' by the join. A path with no separator gets root "_G". The root is
    /// traversed and the value pushed as an argument. Because a table root is not a function,
    /// Invoke makes no call. SetField then stores the value at -1 into the table just below it.
    /// </summary>
    public void Set<T>(string tablePath, T objectValue)
    {
      bool isRootPath      = tablePath.IndexOfAny(kPathSplitters) == -1;
      string rootPath      = kGlobalTable;
      string path          = tablePath;
      
      if (!isRootPath)
      {
        string[] pathParts = tablePath.Split(kPathSplitters);
        rootPath           = string.Join(".", pathParts, 0, pathParts.Length - 1);
        path               = pathParts[pathParts.Length - 1];
      }
      
      LuaCallBegin(rootPath);
      LuaCallPushArgument(objectValue);
      LuaCallInvoke();
      
      mLuaState.SetField(-2, path);
      
      LuaCallEnd();
    }
    
    /// <summary>
    /// Both '.' and ':' separate path segments, so "a:b" and "a.b" address the same key.
    /// </summary>
    private static readonly char[] kPathSplitters = new char[]
    {
      '.', ':'
    };

    /// <summary>
    /// The whole path, including its last segment, is traversed as the target table. The integer
    /// index is then pushed after the value before the two are popped.
    /// </summary>
    public void SetIndex<T>(string tablePath, long tableIndex, T objectValue)
    {
      LuaCallBegin(tablePath);
      LuaCallPushArgument(objectValue);
      LuaCallInvoke();
      
      mLuaState.PushInteger(tableIndex);
      
      mLuaState.InsertFromStack(-2);
      
      // Pop the key and index
      mLuaState.Pop(2);
      
      LuaCallEnd();
    }

    /// <summary>
    /// Only the first segment is opened through LuaCallBegin. For deeper paths, the root value is
    /// duplicated and TraverseTables walks all segments again from the global, leaving the wanted
    /// value on top. The original top is restored at the end because LuaCallEnd only pops relative
    /// to its own entry.
    /// </summary>
    public T Get<T>(string tablePath)
    {
      var originalTop = mLuaState.GetTop();
      
      string[] pathParts     = tablePath.Split(kPathSplitters);
      string rootPath        = pathParts[0];
      
      
      LuaCallBegin(rootPath);
      int numberOfValues = LuaCallInvoke();
      
      T value;
      if (pathParts.Length > 1)
      {
        mLuaState.PushValue(-1);
        
        TraverseTables(mLuaState, pathParts, false);
        value = GetValue<T>(-1);
      }
      else
      {
        // For a single-segment path, the first value counted by Invoke is read. For example, with
        // one counted value that index is -1.
        value = GetValue<T>(-numberOfValues);
      }
      
      LuaCallEnd();
      mLuaState.SetTop(originalTop);
      
      return value;
    }
    
    /// <summary>
    /// Same traversal as Get. It then pushes the integer key and uses GetTable(-2) to replace it
    /// with t[tableIndex], read from -1. The saved top is restored afterwards to discard the
    /// traversal.
    /// </summary>
    public T GetIndex<T>(string tablePath, long tableIndex)
    {
      var originalTop = mLuaState.GetTop();
      
      string[] pathParts     = tablePath.Split(kPathSplitters);
      string rootPath        = pathParts[0];

      LuaCallBegin(rootPath);
      int numberOfValues = LuaCallInvoke();
      
      T value;
      if (pathParts.Length > 1)
      {
        mLuaState.PushValue(-1);
        
        TraverseTables(mLuaState, pathParts, false);
        mLuaState.PushInteger(tableIndex);
        
        mLuaState.GetTable(-2);
        value = GetValue<T>(-1);
      }
      else
      {
        mLuaState.PushInteger(tableIndex);
        mLuaState.GetTable(-2);
        
        value = GetValue<T>(-1);
      }
      
      LuaCallEnd();
      mLuaState.SetTop(originalTop);
      
      return value;
    }
    
    /// <summary>
    /// Uses the same last-separator split as Set. Nothing is removed if Invoke counted no values. A
    /// root path is cleared with SetGlobal. Otherwise nil is pushed and stored into the first
    /// counted value. For example, with one counted value the parent sits at -2 once nil is on top.
    /// </summary>
    public void Delete(string tablePath)
    {
      bool isRootPath        = tablePath.IndexOfAny(kPathSplitters) == -1;
      string rootPath        = kGlobalTable;
      string path            = tablePath;
      
      if (!isRootPath) 
      {
        string[] pathParts   = tablePath.Split(kPathSplitters);
        rootPath             = string.Join(".", pathParts, 0, pathParts.Length - 1);
        path                 = pathParts[pathParts.Length - 1];
      }
      
      LuaCallBegin(rootPath);
      int numberOfValues = LuaCallInvoke();
      
      if (numberOfValues > 0)
      {
        if (isRootPath)
        {
          mLuaState.PushNil();
          mLuaState.SetGlobal(path);
        }
        else
        {
          mLuaState.PushNil();
          mLuaState.SetField(-(numberOfValues + 1), path);
        }
      }
      
      LuaCallEnd();
    }

    /// <summary>
    /// Nested paths open the parent and push the child with GetField. Single-segment paths push the
    /// global itself. In both branches the stack ends with table, key and nil, so SetTable(-3)
    /// performs t[tableIndex] = nil.
    /// </summary>
    public void DeleteIndex(string tablePath, long tableIndex)
    {
      string[] pathParts     = tablePath.Split(kPathSplitters);
      string rootPath        = pathParts[0];
      
      if (pathParts.Length > 1) 
      {
        string path          = pathParts[pathParts.Length - 1];
        
        LuaCallBegin(string.Join(".", pathParts, 0, pathParts.Length - 1));
        LuaCallInvoke();
        
        mLuaState.GetField(-1, path);
        mLuaState.PushInteger(tableIndex);

        mLuaState.PushNil();

        // Set the index from the insert stack
        mLuaState.SetTable(-3);

        LuaCallEnd();
      }
      else
      {
        // Root level index set
        LuaCallBegin(rootPath);
        LuaCallInvoke();
        
        mLuaState.GetGlobal(rootPath);
        mLuaState.PushInteger(tableIndex);
        mLuaState.PushNil();

        // Set the index from the insert stack
        mLuaState.SetTable(-3);

        LuaCallEnd();
      }
    }
    
    /// <summary>
    /// Creates an empty table and stores it in the Lua registry under name. Because _G is not a
    /// function, Invoke makes no call here. The method then fetches the exported wrapper entries
    /// for T and stores each one in that registry table under its own name.
    /// </summary>
    public void SetStatic<T>(string name)
    {
      {
        LuaCallBegin(kGlobalTable);
        mLuaState.NewTable();
        LuaCallInvoke();
        
        mLuaState.SetFieldHelper(LUA_REGISTRYINDEX, name);
        
        LuaCallEnd();
      }

      var overrideEntries = LuaExporter.GetWrapperFunctionData<T, T>();
      
      mLuaState.GetFieldHelper(LUA_REGISTRYINDEX, name);

      // Absolute index of the registry table, so it stays valid while closures are pushed above it
      // in the loop.
      int tableRegistryIndex = mLuaState.GetTop();
      
      for (int i = 0; i < overrideEntries.Length; i++)
      {
        var entry = overrideEntries[i];
        LuaStaticClosurePoolCreate<T>(entry.Function);
        
        mLuaState.SetFieldHelper(tableRegistryIndex, entry.Name);
        mLuaState.Pop(1);
      }

      mLuaState.Pop(1);
    }

    /// <summary>
    /// Creates the global table by parsing a one-line chunk, which also records a closure under
    /// name in the parsed-script map. It then sets one field per enum member on that table, using
    /// the sanitized member name. For example, an enum Color with name "Colors" yields Colors =
    /// {Color_last = 2147483647}, followed by the fields for each member.
    /// </summary>
    public void SetEnum(string name, Type enumType)
    {
      var values = Enum.GetValues(enumType);

      {
        string code = $@"
                      {name} = {{{enumType.Name}_last = {int.MaxValue}}}";
        
        Parse(code, name);
      }

      mLuaState.GetGlobal(name);
      
      // Absolute index of the enum table, which keeps it addressable while each value is pushed
      // and popped in the loop.
      int enumTableIndex = mLuaState.GetTop();
      
      foreach (var value in values)
      {
        mLuaState.PushValue(value);
        mLuaState.SetField(enumTableIndex, StringCache.Sanitize(value.ToString()));
        
        mLuaState.Pop(1);
      }
      
      mLuaState.Pop(1);
    }
    public LuaState GetThreadState()
    {
      return mThreadState;
    }
    
    public void PushValue<T>(T objectValue)
    {
      PushValueImpl<T>(objectValue);
    }

    /// <summary>
    /// Dispatches on the runtime type, in this order: null becomes nil, LuaTable or LuaClosure
    /// becomes its stored table, an array becomes a new LuaTable filled element by element, and
    /// primitives use the cached setter. Anything else asserts and pushes nothing. The setter
    /// itself is chosen by the static T, so an int passed as object passes the runtime check and
    /// goes through the object setter, which calls LuaState.PushValue.
    /// </summary>
    private void PushValueImpl<T>(T objectValue)
    {
      if (objectValue == null)
      {
        mLuaState.PushNil();
        return;
      }
		
      Type t = objectValue.GetType();

      if (IsLuaPointer(t))
      {
        PointerTypeSetter<T>.Push(this, objectValue);
        return;
      }

      if (t.IsArray)
      {
        // The sequence hint of 1 is only an initial size hint. Elements are added one by one and
        // then issued together by IssueAddStack.
        LuaTable luaTableValue = CreateLuaTable(1);
        
        Array arrayObjectValue = objectValue as Array;
        for (int i = 0; i < arrayObjectValue.Length; i++)
        {
          var arrayEntryValue = arrayObjectValue.GetValue(i);
          luaTableValue.AddValue(arrayEntryValue);
        }
        
        luaTableValue.IssueAddStack();

        // Used as an array. Do not continue;
        return;
      }
	
      if (IsPrimitiveValue(t))
      {
        PrimitiveTypeSetter<T>.Push(mLuaState, objectValue);
        return;
      }

      Crash.Assert("PushValue: " + objectValue.ToString());
    }

    public T GetValue<T>(int index)
    {
      return GetValueImpl<T>(index);
    }

    /// <summary>
    /// Unlike the push path, this dispatches only on the static T, since a stack slot carries no C#
    /// type. Unsupported types assert and return default(T).
    /// </summary>
    private T GetValueImpl<T>(int index)
    {
      var type = typeof(T);
      
      if (IsLuaPointer(type))
        return PointerTypeGetter<T>.Get(this, index);

      if (IsPrimitiveValue(type))
        return PrimitiveTypeGetter<T>.Get(mLuaState, index);

      Crash.Assert("GetValue: " + type.Name);
      return default(T);
    }

    /// <summary>
    /// Resolves the id, lets the table release its state, and then returns the object to the pool
    /// for reuse.
    /// </summary>
    internal void DisposeLuaTable(int tableId)
    {
      var luaTable = GetLuaTable(tableId);

      luaTable.OnRelease();
      mLuaTablePool.Return(luaTable);
    }

    /// <summary>
    /// Looks the id up in the table map. An unknown id asserts and returns null rather than
    /// throwing.
    /// </summary>
    public LuaTable GetLuaTable(int index)
    {
      if (mLuaTables.TryGetValue(index, out var table))
        return table;

      Crash.Assert($"Could not find lua table at index {index}");
      return null;
    }

    public LuaClosure GetLuaClosure(int index)
    {
      if (mLuaClosures.TryGetValue(index, out var closure))
        return closure;

      Crash.Assert($"Could not find lua closure at index {index}");
      return null;
    }

    /// <summary>
    /// Same steps as DisposeLuaTable, applied to a closure handle and its pool.
    /// </summary>
    public void DisposeLuaClosure(int closureId)
    {
      var luaClosure = GetLuaClosure(closureId);

      luaClosure.OnRelease();
      mLuaClosurePool.Return(luaClosure);
    }

    /// <summary>
    /// The static constructor runs once per closed type and picks the push delegate for LuaTable or
    /// LuaClosure. Later pushes of that type only invoke the cached delegate. Each delegate pushes
    /// the Lua value looked up by the object's id.
    /// </summary>
    private class PointerTypeSetter<TPrimitive>
    {
      private delegate void PushPointerDelegate(LuaEnv luaEnv, TPrimitive objectValue);
      
      private static PushPointerDelegate mPushPointerDelegate;

      static PointerTypeSetter()
      {
        Type t = typeof(TPrimitive);
        
        if (t == typeof(LuaTable))
        {
          mPushPointerDelegate = (env, value) => LuaTableDelegate(env, value as LuaTable);
          return;
        }

        if (t == typeof(LuaClosure))
        {
          mPushPointerDelegate = (env, value) => LuaClosureDelegate(env, value as LuaClosure);
          return;
        }
        
        Crash.Assert("PointerTypeSetter: " + t.FullName);
      }
      
      private static void LuaTableDelegate(LuaEnv env, LuaTable table)
      {
        env.PushLuaTable(table.Id);
      }

      private static void LuaClosureDelegate(LuaEnv env, LuaClosure closure)
      {
        env.PushLuaClosure(closure.ClosureId);
      }

      public static void Push(LuaEnv luaEnv, TPrimitive objectValue)
      {
        mPushPointerDelegate(luaEnv, objectValue);
      }
    }
		
    /// <summary>
    /// Reads the stack value at index as an int id and resolves it through GetLuaTable or
    /// GetLuaClosure. The delegate is chosen once per closed type in the static constructor.
    /// </summary>
    private class PointerTypeGetter<TPrimitive>
    {
      private delegate TPrimitive GetPointerDelegate(LuaEnv luaEnv, int index);
      
      private static GetPointerDelegate mGetPointerDelegate;

      static PointerTypeGetter()
      {
        var t = typeof(TPrimitive);
        
        if (t == typeof(LuaTable))
        {
          mGetPointerDelegate = (env, index) => (TPrimitive)(object)LuaTableDelegate(env, index);
          return;
        }

        if (t == typeof(LuaClosure))
        {
          mGetPointerDelegate = (env, index) => (TPrimitive)(object)LuaClosureDelegate(env, index);
          return;
        }
        
        Crash.Assert("PrimitiveTypeGetter: " + t.FullName);
      }
      
      private static LuaTable LuaTableDelegate(LuaEnv env, int index)
      {
        var tableId = env.GetValue<int>(index);
        return env.GetLuaTable(tableId);
      }

      private static LuaClosure LuaClosureDelegate(LuaEnv env, int index)
      {
        var closureId = env.GetValue<int>(index);
        return env.GetLuaClosure(closureId);
      }

      public static TPrimitive Get(LuaEnv luaEnv, int index)
      {
        return mGetPointerDelegate(luaEnv, index);
      }
    }
		
    /// <summary>
    /// Returns true if a table already existed at the path and false if one was created. For nested
    /// paths the parent is opened and TryGetTable is tried on it; when that fails, SetField stores
    /// the top value under the last key in the parent. For a single segment, TryGetGlobal leaves
    /// the existing global on the stack, and Pop(1) removes it.
    /// </summary>
    public bool TableTryNew(string tablePath)
    {
      string[] pathParts     = tablePath.Split(kPathSplitters);
      string rootPath        = string.Join(".", pathParts, 0, pathParts.Length - 1);
      
      if (pathParts.Length > 1) 
      {
        string path          = pathParts[pathParts.Length - 1];
        
        LuaCallBegin(rootPath);
        int numberOfValues   = LuaCallInvoke();

        bool exists          = mLuaState.TryGetTable(-numberOfValues, path);
        if (!exists)
          mLuaState.SetField(-(numberOfValues + 1), path);

        LuaCallEnd();
        
        return exists;
      }
      
      // Try get global will return false if the table didn't already exist.
      if (!mLuaState.TryGetGlobal(tablePath))
      {
        mLuaState.CreateTable(0, 0);
        mLuaState.SetGlobal(tablePath);
        return false;
      }
      
      mLuaState.Pop(1);
      return true;
    }

    /// <summary>
    /// Ensures the table exists, then writes the value at key #t + 1. For example, a table of
    /// length 3 receives the value at key 4.
    /// </summary>
    public void TableAppend<T>(string tablePath, T objectValue)
    {
      // Try to create the table first if it does not
      // already exist. This keeps us from deoptimizing later.
      TableTryNew(tablePath);

      string[] pathParts = tablePath.Split(kPathSplitters);

      if (pathParts.Length == 1)
      {
        // No subpath.
        mLuaState.GetGlobal(tablePath);
        mLuaState.Len(-1);
        
        int numberOfElement = mLuaState.ToInteger(-1);
        
        mLuaState.Pop(1);  
        
        PushValue(numberOfElement + 1);
      
        PushValue(objectValue);
        // The stack holds table, key and value here, so SetTable(-3) assigns t[n+1]. SetTop(-2)
        // then drops the table.
        mLuaState.SetTable(-3);
        mLuaState.SetTop(-2);
        return;
      }
      
      // Append at end of table
      LuaCallBegin(tablePath);
      int numberOfValues = LuaCallInvoke();

      // In the nested case, the length result stays on the stack, so the table sits at -4 once key
      // and value are pushed, assuming one counted value.
      mLuaState.Len(-numberOfValues);
      
      int numberOfArrayElements = mLuaState.ToInteger(-1);
      PushValue(numberOfArrayElements + 1);
      
      PushValue(objectValue);
      
      mLuaState.SetTable(-4);
      LuaCallEnd();
    }

    private void LuaCallCheckState(bool assertCallState = false, bool assertInvokeState = false)
    {
      if (mInteropCallStack.Count == 0)
      {
        if (assertCallState)
          Crash.Assert("Lua Calls must be begun before they can be used.");
        return;
      }

      if (assertInvokeState && !mInteropCallStack.Peek().CallInvokeState)
        Crash.Assert("Lua Calls must be invoked before their return values can be used.");
    }

    /// <summary>
    /// On the first call for an entry, it calls the thread-state function below the pushed
    /// arguments with LUA_MULTRET, but only if that slot holds a function. For plain tables nothing
    /// runs. On a repeat call, it resumes the thread unless the thread has failed, moves results
    /// and calls on the main state. It then counts main-state values above the opening size. For
    /// example, opening 2 and top 5 gives 3.
    /// </summary>
    public int LuaCallInvoke()
    {
      if (mInteropCallStack.Count == 0)
      {
        Crash.Assert("Lua Calls must be begun before attempting to call Invoke " +
                      "This is done implicitly by Get calls");
        return 0;
      }

      
      var entry = mInteropCallStack.Peek();

      if (!entry.CallInvokeState)
      {
        // The function slot sits just below the arguments. With 2 arguments, that is -3.
        if (mThreadState.Type(-(entry.CallArguments + 1)) == LUA_TFUNCTION)
          mThreadState.Call(entry.CallArguments, LUA_MULTRET);
      }
      else
      {
        if (!mThreadState.Status.Failed)
          mThreadState.Resume(0, entry.CallArguments - 1);
        
        mThreadState.MoveTo(0);
        mLuaState.Call(0, entry.CallReturnValues);
      }

      entry.CallInvokeState = true;
      
      // This count is what LuaCallGetReturnValue and several path helpers use to address results
      // relative to the stack top.
      entry.CallReturnValues = mLuaState.GetTop() - entry.OpeningStackSize;
      
      return entry.CallReturnValues;
    }

    /// <summary>
    /// Returns the count stored by the last Invoke, which is 0 before Invoke has run for the
    /// current entry.
    /// </summary>
    public int LuaCallGetNumberOfReturnValues()
    {
      if (mInteropCallStack.Count == 0)
      {
        Crash.Assert("Lua Calls must be begun before attempting to call Count. " +
                     "This is done implicitly by Get calls.");
        return 0;
      }
      
      return mInteropCallStack.Peek().CallReturnValues;
    }

    /// <summary>
    /// Maps a zero-based result index to a negative stack index. With 3 results, index 0 reads -3
    /// and index 2 reads -1. Zero results, an index at or above the count, or a negative index each
    /// assert and return default(T).
    /// </summary>
    public T LuaCallGetReturnValue<T>(int index)
    {
      if (mInteropCallStack.Count == 0)
      {
        Crash.Assert("Lua Calls must be begun before attempting to call Get. " +
          "This is done implicitly by Get calls.");
        return default;
      }
      
      LuaInteropStackInfo entry = mInteropCallStack.Peek();

      if (entry.CallReturnValues == 0) {
        Crash.Assert($"LuaCallGetReturnValue: Cannot get return value {index} the Lua Call only returns {entry.CallReturnValues} value");
        return  default(T);
      }

      if (index >= entry.CallReturnValues)
      {
        Crash.Assert($"LuaCallGetReturnValue: Cannot get return value {index} the Lua Call only returns {entry.CallReturnValues} values");
        return  default(T);
      }

      if (index < 0)
      {
        Crash.Assert($"LuaCallGetReturnValue: Cannot return positive index as value {index} as the index must start at 0");
        return  default(T);
      }

      return GetValue<T>(index - entry.CallReturnValues);
    }

    /// <summary>
    /// Pops the main stack back to the entry's opening size. Only the outermost End trims the
    /// thread stack, because inner entries share it with their parent. The entry's fields are reset
    /// before it goes back to the pool.
    /// </summary>
    public void LuaCallEnd()
    {
      if (mInteropCallStack.Count == 0)
      {
        Crash.Assert("Lua Calls must be begun before attempting to call End");
        return;
      }
      
      var entry = mInteropCallStack.Pop();

      mLuaState.Pop(mLuaState.GetTop() - entry.OpeningStackSize);
      
      if (mInteropCallStack.Count == 0)
      {
        // We don't have any parents anymore so we will want to clean up the thread stack
        mThreadState.Pop(mThreadState.GetTop() - entry.OpeningStackSize);
      }

      entry.CallInvokeState  = false;
      entry.CallArguments    = 0;
      entry.CallReturnValues = 0;
      mInteropCallStackPool.Return(entry);
    }

    /// <summary>
    /// Nested Begin is only expected before the current entry has been invoked, and otherwise
    /// asserts. The opening size is recorded before traversal, so End removes every table pushed
    /// while walking the path. When nested, the top thread value is duplicated after the new entry
    /// is pushed.
    /// </summary>
    public void LuaCallBegin(string path)
    {
      LuaInteropStackInfo recentEntry = null;

      if (mInteropCallStack.Count > 0)
      {
        var entry = mInteropCallStack.Peek();

        if (entry.CallInvokeState)
          Crash.Assert("Attempting to call a begin before ending a call is not supported.");

        mThreadState.MoveTo(1);
        recentEntry = entry;
      }

      var nextEntry                 = mInteropCallStackPool.Reserve();
      nextEntry.OpeningStackSize    = mThreadState.GetTop();
      
      TraverseTables(mThreadState, path.Split(kPathSplitters), false);

      mInteropCallStack.Push(nextEntry);
      
      if (recentEntry != null)
        mThreadState.PushValue(-1);
    }
    
    /// <summary>
    /// Same bookkeeping as the path overload, but the target is a closure. If the id is not in the
    /// closure map, a fresh pooled handle is created for the same environment and id before the
    /// closure is pushed by id.
    /// </summary>
    public void LuaCallBegin(LuaClosure closure)
    {
      LuaInteropStackInfo recentEntry = null;

      if (mInteropCallStack.Count > 0)
      {
        var entry = mInteropCallStack.Peek();

        if (entry.CallInvokeState)
          Crash.Assert("Attempting to call a begin before ending a call is not supported.");

        mThreadState.MoveTo(1);
        recentEntry = entry;
      }
      
      var nextEntry              = mInteropCallStackPool.Reserve();
      nextEntry.OpeningStackSize = mThreadState.GetTop();
      
      LuaClosure ourClosure = closure;
      if (!mLuaClosures.ContainsKey(closure.ClosureId))
      {
        ourClosure           = LuaClosurePoolCreate(new object[] { null });
        ourClosure.ClosureId = closure.ClosureId;

        ourClosure.OnReserve(closure.LuaEnv, closure.ClosureId);
      }
      
      // Push to top of stack, and set it as a closure.
      PushLuaClosure(ourClosure.ClosureId);
      
      mInteropCallStack.Push(nextEntry);
      
      if (recentEntry != null)
        mThreadState.PushValue(-1);
    }
    
    /// <summary>
    /// Only valid between Begin and Invoke. The argument count it increments tells Invoke where the
    /// function slot is.
    /// </summary>
    public void LuaCallPushArgument<T>(T objectValue)
    {
      if (mInteropCallStack.Count == 0)
      {
        Crash.Assert("Lua Calls must be begun before attempting to call PushArgument. " +
                      "This is done implicitly by Get calls.");
        return;
      }

      var entry = mInteropCallStack.Peek();
      if (entry.CallInvokeState)
      {
        Crash.Assert("PushArgument is only valid when no return from LuaCallInvoke has been preformed");
        return;
      }
      
      PushValueImpl(objectValue);

      ++entry.CallArguments;
    }
    
    /// <summary>
    /// Each flag is tested independently, so any combination works. Modules open in a fixed order,
    /// starting with Base and ending with Debug.
    /// </summary>
    public void OpenStandardModules(LuaStandardModules modules)
    {			
      if (ModuleFlagPresent(modules, LuaStandardModules.Base))
        mLuaState.OpenBase();

      if (ModuleFlagPresent(modules, LuaStandardModules.Package))
        mLuaState.OpenPackage();

      if (ModuleFlagPresent(modules, LuaStandardModules.String))
        mLuaState.OpenString();

      if (ModuleFlagPresent(modules, LuaStandardModules.Table))
        mLuaState.OpenTable();

      if (ModuleFlagPresent(modules, LuaStandardModules.Math))
        mLuaState.OpenMath();

      if (ModuleFlagPresent(modules, LuaStandardModules.OperationSystem))
        mLuaState.OpenOS();

      if (ModuleFlagPresent(modules, LuaStandardModules.Coroutine))
        mLuaState.OpenCoroutine();

      if (ModuleFlagPresent(modules, LuaStandardModules.Debug))
        mLuaState.OpenDebug();
    }
    
    /// <summary>
    /// True when any bit of flag is set in val.
    /// </summary>
    private bool ModuleFlagPresent(LuaStandardModules val, LuaStandardModules flag)
    {
      return (val & flag) > 0;
    }
    
    /// <summary>
    /// Takes the current counter value as the id and then advances it, so consecutive calls get
    /// consecutive ids. The pool receives the environment, the id and both size hints.
    /// </summary>
    public LuaTable CreateLuaTable(int hintSequence = 0, int hintNonSequence = 0)
    {
      var id = mNextTableId++;

      var luaTable = LuaTablePoolCreate(new object[] { this, id, hintSequence, hintNonSequence });
      
      return luaTable;
    }

    /// <summary>
    /// Leaves exactly one value on the stack, the Lua table for tableId. It is stored in a registry
    /// storage table keyed by id and created on first use. With storage on the stack, the steps
    /// are: push id, duplicate it and read storage[id], replace a nil result with a new table,
    /// store it back with SetTable(-3), then read storage[id] again and remove storage from below
    /// it.
    /// </summary>
    public void PushLuaTable(int tableId)
    {
      // Get or create the table storage in the lua registry
      var luaTableStorage = mLuaState.Type(LUA_REGISTRYINDEX, kLuaTableRegistryName);
        
      if (luaTableStorage == LUA_TNIL)
      {
        mLuaState.NewTable();
        mLuaState.SetField(LUA_REGISTRYINDEX, kLuaTableRegistryName);
      }
      else {
        mLuaState.GetField(LUA_REGISTRYINDEX, kLuaTableRegistryName);
      }
      
      // Push Name table into the layer, keeping the one it already holds
      mLuaState.PushInteger(tableId);
      mLuaState.PushValue(-1);
      mLuaState.GetTable(-3);
      if (mLuaState.Type(-1) == LUA_TNIL)
      {
        mLuaState.Pop(1);
        mLuaState.NewTable();
      }
      mLuaState.SetTable(-3);
      
      // Push Name table into the layer
      mLuaState.PushInteger(tableId);
      mLuaState.GetTable(-2);
      mLuaState.Remove(-2);
    }

    /// <summary>
    /// Pushes one stack value per walked segment. For example, "a.b.c" pushes three values, or two
    /// when ignoreLast is set. A non-standard first segment is fetched as a global, creating an
    /// empty table if it is missing. A standard table name must already exist or it asserts. Each
    /// later segment is fetched from the value below it and created if it is missing.
    /// </summary>
    private static void TraverseTables(LuaState luaState, string[] pathParts, bool ignoreLast)
    {
      for (int i = 0; i < pathParts.Length - (ignoreLast ? 1 : 0); ++i)
      {
        string table = pathParts[i];
					
        if (i == 0)
        {
          if (!LuaState.IsStandardTableName(table))
            luaState.PushNewGlobalTableIfDoesntExist(table);
          else if (!luaState.TryGetGlobal(table))
            Crash.Assert($"[Carbon Lua Interop] - Could not retrieve table {table} from lua");
        }
        else
        {
          luaState.PushNewTableIfDoesntExist(table);
        }
      }
    }
    
    /// <summary>
    /// Walks the path like the other overload, but the last segment follows lastValueRule:
    /// IgnoreLast pushes nothing for it, LoadTable creates the table if missing, and PushLast
    /// pushes the value twice. A non-first last segment returns right after its rule is applied.
    /// </summary>
    private static void TraverseTables(LuaState luaState, string[] pathParts, TraverseTableRule lastValueRule)
    {
      for (int i = 0; i < pathParts.Length; ++i)
      {
        bool isLast = i == pathParts.Length - 1;
        if (i == 0)
        {
          string table = pathParts[0];
          
          if (!LuaState.IsStandardTableName(table))
          {
            if (!isLast)
            {
              luaState.PushNewTableIfDoesntExist(table);
            }
            else
            {
              switch (lastValueRule)
              {
                case TraverseTableRule.IgnoreLast: break;
                case TraverseTableRule.LoadTable:
                  luaState.PushNewTableIfDoesntExist(table);
                  break;
                case TraverseTableRule.PushLast:
                  {
                    luaState.TryGetGlobal(table);
                    luaState.PushValue(-1);
                    break;
                  }
                default: break;
              }
            }
          }
          else if (!luaState.TryGetGlobal(table))
          {
            Crash.Assert($"[Carbon Lua Interop] - Could not retrieve table {table} from lua");
          }
        }
        else
        {
          if (!isLast)
          {
            luaState.PushNewTableIfDoesntExist(pathParts[i]);
            continue;
          }
          
          switch (lastValueRule)
          {
            case TraverseTableRule.IgnoreLast: break;
            case TraverseTableRule.LoadTable:
              luaState.PushNewTableIfDoesntExist(pathParts[i]);
              break;
            case TraverseTableRule.PushLast:
              {
                luaState.GetField(-1, pathParts[i]);
                luaState.PushValue(-1);
                break;
              }
            default: break;
          }
          return;
        }
      }
    }

    public void DumpStack()
    {
      string stackDump = DumpStack(mLuaState);
      Print(stackDump);
    }
    
    /// <summary>
    /// Lists every slot from 1 to top, one line per slot. Strings, booleans and numbers show their
    /// value, for example "2: true". Every other type shows only its type name.
    /// </summary>
    public static string DumpStack(LuaState luaState)
    {
      int    top  = luaState.GetTop();
      var    sb   = new StringBuilder(128);
      
      for (int i = 1; i <= top; i++)
      {
        int t = luaState.Type(i);

        switch (t)
        {
          case LUA_TSTRING:
          {
            sb.AppendLine($"{i}: {luaState.ToString(i)}");
            break;
          }
          case LUA_TBOOLEAN:
          {
            sb.AppendLine($"{i}: {(luaState.ToBoolean(i) ? "true" : "false")}");
            break;
          }
          case LUA_TNUMBER:
          {
            sb.AppendLine($"{i}: {luaState.ToNumber(i)}");
            break;
          }
          default: 
            sb.AppendLine($"{i}: {luaState.TypeName(t)}");
            break;
        }
      }
      
      return sb.ToString();
    }

    /// <summary>
    /// Exact type match only, so derived types are not treated as Lua pointers.
    /// </summary>
    public static bool IsLuaPointer(Type type)
    {
      return type == typeof(LuaTable) || type == typeof(LuaClosure);
    }

    /// <summary>
    /// Whitelist of value types that have a cached primitive setter and getter. Enums and object
    /// return false.
    /// </summary>
    public static bool IsPrimitiveValue(Type type)
    {
      Type t = type;
      
      if (t == typeof(sbyte)  ||
          t == typeof(byte)   ||
          t == typeof(short)  ||
          t == typeof(ushort) ||
          t == typeof(int)    ||
          t == typeof(uint)   ||
          t == typeof(long)   ||
          t == typeof(ulong)  ||
          t == typeof(float)  ||
          t == typeof(double) ||
          t == typeof(decimal))
        return true;
      

      if (t == typeof(int)         ||
          t == typeof(Q32.Fraction) ||
          t == typeof(Q32.Radian)   ||
          t == typeof(Q64.Real))
        return true;
      
      if (t == typeof(fix) ||
          t == typeof(frac)  ||
          t == typeof(Radian)) 
        return true;
			
      if (t == typeof(bool))
        return true;
			
      if (t == typeof(string))
        return true;
			
      // Primitve types
      if (t == typeof(Real))
        return true;

      return false;
    }
		
    /// <summary>
    /// The static constructor runs once per closed type. Its if chain has no else, so a later match
    /// overwrites an earlier one: int first gets integerDelegate and ends with integer32Delegate.
    /// If no line matches, it asserts and leaves the delegate null.
    /// </summary>
    private class PrimitiveTypeSetter<TPrimitive>
    {
      private delegate void PushPrimitiveDelegate(LuaState state, TPrimitive objectValue);
      
      private static PushPrimitiveDelegate mPushPrimitiveDelegate;
      
      static PrimitiveTypeSetter()
      {
        Type t = typeof(TPrimitive);

        // Convert.ToInt64 widens every integer type to long. A ulong above long.MaxValue makes
        // Convert throw OverflowException.
        PushPrimitiveDelegate integerDelegate   = (state, value) => IntegerDelegate(state, Convert.ToInt64(value));
        PushPrimitiveDelegate integer32Delegate = (state, value) => Integer32Delegate(state, Convert.ToInt32(value));
        // A Q64.Real is passed as is. Any other numeric type goes through double first, so 1.5f
        // becomes 1.5 before conversion.
        PushPrimitiveDelegate numberDelegate    = (state, value) => NumberDelegate(state, value is Q64.Real real ? real : (Q64.Real)Convert.ToDouble(value));
        PushPrimitiveDelegate boolDelegate      = (state, value) => BoolDelegate(state, Convert.ToBoolean(value));
        PushPrimitiveDelegate stringDelegate    = (state, value) => StringDelegate(state, value as string);
        
        if (t == typeof(sbyte))  mPushPrimitiveDelegate = integerDelegate;
        if (t == typeof(byte))   mPushPrimitiveDelegate = integerDelegate;
        if (t == typeof(short))  mPushPrimitiveDelegate = integerDelegate;
        if (t == typeof(ushort)) mPushPrimitiveDelegate = integerDelegate;
        if (t == typeof(int))    mPushPrimitiveDelegate = integerDelegate;
        if (t == typeof(uint))   mPushPrimitiveDelegate = integerDelegate;
        if (t == typeof(long))   mPushPrimitiveDelegate = integerDelegate;
        if (t == typeof(ulong))  mPushPrimitiveDelegate = integerDelegate;
        if (t == typeof(float))  mPushPrimitiveDelegate = numberDelegate;
        if (t == typeof(double)) mPushPrimitiveDelegate = numberDelegate;
        if (t == typeof(decimal))mPushPrimitiveDelegate = numberDelegate;

        if (t == typeof(fix))    mPushPrimitiveDelegate = numberDelegate;
        if (t == typeof(frac))   mPushPrimitiveDelegate = numberDelegate;


        if (t == typeof(Q32.Fraction))   mPushPrimitiveDelegate = numberDelegate;
        if (t == typeof(Q32.Radian))     mPushPrimitiveDelegate = numberDelegate;
        if (t == typeof(Q64.Real))       mPushPrimitiveDelegate = numberDelegate;
        
        if (t == typeof(bool))   mPushPrimitiveDelegate = boolDelegate;
        if (t == typeof(string)) mPushPrimitiveDelegate = stringDelegate;
        
        if (t == typeof(Real))      mPushPrimitiveDelegate = numberDelegate;
        if (t == typeof(Radian))    mPushPrimitiveDelegate = numberDelegate;
        
        if (t == typeof(int)) mPushPrimitiveDelegate = integer32Delegate;
        // Only T = object reaches this delegate, which hands the boxed value to
        // LuaState.PushValue.
        if (t == typeof(object)) mPushPrimitiveDelegate = (state, value) => state.PushValue(value);
        
        if (mPushPrimitiveDelegate == null)
          Crash.Assert("PrimitiveTypeSetter: " + t.FullName);
      }
      
      private static void IntegerDelegate(LuaState state, long intValue)
      {
        state.PushInteger(intValue);
      }

      private static void Integer32Delegate(LuaState state, int intValue)
      {
        state.PushInteger64(intValue);
      }

      private static void NumberDelegate(LuaState state, Q64.Real numberValue)
      {
        state.PushNumber(numberValue);
      }

      private static void BoolDelegate(LuaState state, bool boolValue)
      {
        state.PushBoolean(boolValue);
      }

      private static void StringDelegate(LuaState state, string stringValue)
      {
        state.PushString(stringValue);
      }

      public static void Push(LuaState state, TPrimitive objectValue)
      {
        mPushPrimitiveDelegate(state, objectValue);
      }
    }
    
    /// <summary>
    /// Mirrors PrimitiveTypeSetter. Integers are read as long and converted to T with
    /// Convert.ChangeType, so reading 300 as byte throws OverflowException. int is overridden last
    /// with a direct cast. Numbers return a Q64.Real as is and otherwise convert through double;
    /// for example, 0.5 read as float gives 0.5f.
    /// </summary>
    private class PrimitiveTypeGetter<TPrimitive>
    {
      private delegate TPrimitive GetPrimitiveDelegate(LuaState state, int index);
      
      private static GetPrimitiveDelegate mGetPrimitiveDelegate;
      
      static PrimitiveTypeGetter()
      {
        Type t = typeof(TPrimitive);

        GetPrimitiveDelegate integerDelegate   = (state, index) => (TPrimitive)Convert.ChangeType(IntegerDelegate(state, index), t);
        GetPrimitiveDelegate integer32Delegate = (state, index) => (TPrimitive)(object)Integer32Delegate(state, index);
        GetPrimitiveDelegate numberDelegate    = (state, index) =>
        {
          Q64.Real real = NumberDelegate(state, index);
          return real is TPrimitive value ? value : (TPrimitive)Convert.ChangeType((double)real, t);
        };
        GetPrimitiveDelegate boolDelegate      = (state, index) => (TPrimitive)(object)BoolDelegate(state, index);
        GetPrimitiveDelegate stringDelegate    = (state, index) => (TPrimitive)(object)StringDelegate(state, index);
        
        if (t == typeof(sbyte))  mGetPrimitiveDelegate = integerDelegate;
        if (t == typeof(byte))   mGetPrimitiveDelegate = integerDelegate;
        if (t == typeof(short))  mGetPrimitiveDelegate = integerDelegate;
        if (t == typeof(ushort)) mGetPrimitiveDelegate = integerDelegate;
        if (t == typeof(int))    mGetPrimitiveDelegate = integerDelegate;
        if (t == typeof(uint))   mGetPrimitiveDelegate = integerDelegate;
        if (t == typeof(long))   mGetPrimitiveDelegate = integerDelegate;
        if (t == typeof(ulong))  mGetPrimitiveDelegate = integerDelegate;
        if (t == typeof(float))  mGetPrimitiveDelegate = numberDelegate;
        if (t == typeof(double)) mGetPrimitiveDelegate = numberDelegate;
        if (t == typeof(decimal))mGetPrimitiveDelegate = numberDelegate;
        
        if (t == typeof(fix))    mGetPrimitiveDelegate = numberDelegate;
        if (t == typeof(frac))   mGetPrimitiveDelegate = numberDelegate;
        
        if (t == typeof(Q32.Fraction))   mGetPrimitiveDelegate = numberDelegate;
        if (t == typeof(Q32.Radian))     mGetPrimitiveDelegate = numberDelegate;
        if (t == typeof(Q64.Real))       mGetPrimitiveDelegate = numberDelegate;
        
        if (t == typeof(bool))   mGetPrimitiveDelegate = boolDelegate;
        if (t == typeof(string)) mGetPrimitiveDelegate = stringDelegate;
        
        if (t == typeof(Real))      mGetPrimitiveDelegate = numberDelegate;
        if (t == typeof(Radian))    mGetPrimitiveDelegate = numberDelegate;
        
        if (t == typeof(int)) mGetPrimitiveDelegate = integer32Delegate;
        
        if (mGetPrimitiveDelegate == null)
          Crash.Assert("PrimitiveTypeGetter: " + t.FullName);
      }
      
      private static long IntegerDelegate(LuaState state, int index)
      {
        return state.CheckInteger(index);
      }

      private static int Integer32Delegate(LuaState state, int index)
      {
        return (int)state.CheckInteger(index);
      }
      
      private static Q64.Real NumberDelegate(LuaState state, int index)
      {
        return state.CheckNumber(index);
      }

      private static bool BoolDelegate(LuaState state, int index)
      {
        return state.ToBoolean(index);
      }

      private static string StringDelegate(LuaState state, int index)
      {
        return state.CheckString(index);
      }

      public static TPrimitive Get(LuaState state, int index)
      {
        return mGetPrimitiveDelegate(state, index);
      }
    }

    /// <summary>
    /// Keyed collection whose key is the table's Id.
    /// </summary>
    private class TableCollection : KeyedCollection<int, LuaTable>
    {
      protected override int GetKeyForItem(LuaTable item)
      {
        return item.Id;
      }
    }

    /// <summary>
    /// Keyed collection whose key is the closure's ClosureId.
    /// </summary>
    private class ClosureCollection : KeyedCollection<int, LuaClosure>
    {
      protected override int GetKeyForItem(LuaClosure item)
      {
        return item.ClosureId;
      }
    }
    
    /// <summary>
    /// One entry per active interop call, reserved from the pool in Begin and returned in End.
    /// </summary>
    public class LuaInteropStackInfo
    {
      /// <summary>
      /// Thread-state top recorded in Begin. End pops back to this size, and Invoke counts results
      /// above it.
      /// </summary>
      public int  OpeningStackSize;
      /// <summary>
      /// Set by Invoke. Once set, PushArgument and a nested Begin assert for this entry, and a
      /// second Invoke takes the resume path.
      /// </summary>
      public bool CallInvokeState;

      /// <summary>
      /// Incremented by each PushArgument and used by Invoke to find the function slot at
      /// -(CallArguments + 1).
      /// </summary>
      public int CallArguments;
      /// <summary>
      /// Result count from the last Invoke. It stays 0 until Invoke runs.
      /// </summary>
      public int CallReturnValues;
    }

    /// <summary>
    /// Tells the rule-based TraverseTables overload what to do with the final path segment.
    /// </summary>
    private enum TraverseTableRule
    {
      IgnoreLast,
      LoadTable,
      PushLast
    }

    private const string kAssertErrorMessage = "Could not generate a lua callstack - luaL_traceback failed to return a valid string!";
  }
}
