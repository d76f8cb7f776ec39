namespace Carbon.Core.Collections
{
  // A collection whose items carry their own keys; the framework's KeyedCollection does the work.
  public abstract class KeyedCollection<TKey, TItem> : System.Collections.ObjectModel.KeyedCollection<TKey, TItem>
  {
  }
}
