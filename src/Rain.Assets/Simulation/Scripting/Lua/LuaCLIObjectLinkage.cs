/*
 * Keeps registered objects in a list and finds them again by id.
 */
using System.Collections.Generic;
using Carbon.Core;

namespace Carbon.Scripting.Lua
{
  // Links C# objects to the ids that scripts hold for them.
  public class LuaCLIObjectLinkage
  {
    private readonly List<object> mObjects;

    public LuaCLIObjectLinkage(int initialSize)
    {
      mObjects = new List<object>(initialSize);
    }

    public ObjectId RegisterObject<T>(T obj)
    {
      mObjects.Add(obj);
      // Built from the count after adding, so the first object gets id 1.
      return new ObjectId(mObjects.Count);
    }

    public T FindObject<T>(ObjectId objectId)
    {
      int index = objectId.Value - 1;
      // Out-of-range ids and objects of another type give default.
      if (index >= 0 && index < mObjects.Count && mObjects[index] is T obj)
        return obj;

      return default;
    }
  }
}
