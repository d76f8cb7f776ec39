using System;
using System.Collections.Generic;

namespace Carbon.Core.Pooling
{
  // Hands out items that were returned before, or new ones when none is left.
  public class StackPool<T> : IDisposable
  {
    private readonly Stack<T> mFreeItems;
    private readonly Func<T>  mCreate;

    public StackPool(int capacity, Func<T> create)
    {
      mFreeItems = new Stack<T>(capacity);
      mCreate    = create;
    }

    public T Reserve()
    {
      return mFreeItems.Count > 0 ? mFreeItems.Pop() : mCreate();
    }

    public void Return(T item)
    {
      mFreeItems.Push(item);
    }

    public void Dispose()
    {
      mFreeItems.Clear();
    }
  }
}
