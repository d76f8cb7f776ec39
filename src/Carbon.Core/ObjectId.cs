namespace Carbon.Core
{
  // The id under which an object is known across a boundary, such as Lua's. Default is no object.
  public readonly record struct ObjectId(int Value);
}
