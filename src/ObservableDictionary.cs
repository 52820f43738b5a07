/*
 * A dictionary that raises CollectionChanged with Reset after each Add, successful Remove or
 * indexer set, so a bound view reloads all of it.
 */
using System.Collections.Specialized;

namespace QuadeTec
{
  /// <summary> Slovník, který hlásí změny svého obsahu </summary>
  public class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, INotifyCollectionChanged
  {
    public event NotifyCollectionChangedEventHandler CollectionChanged;

    void DoCollectionChanged() => CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

    /// <summary>
    /// These members hide the base ones with new and do not override them, so calls through a
    /// Dictionary or IDictionary reference, Clear or TryAdd raise no event.
    /// </summary>
    public new void Add(TKey AKey, TValue AValue)
    {
      base.Add(AKey, AValue);
      DoCollectionChanged();
    }

    public new bool Remove(TKey AKey)
    {
      bool bResult = base.Remove(AKey);
      if (bResult)
        DoCollectionChanged();
      return bResult;
    }

    public new TValue this[TKey AKey]
    {
      get => base[AKey];
      set
      {
        base[AKey] = value;
        DoCollectionChanged();
      }
    }
  }
}
