using System.Collections.ObjectModel;

namespace QuadeTec
{
  /// <summary>
  /// Kolekce pro zobrazení, která ukazuje vyfiltrovanou část zdrojových dat (BaseSource).
  /// Změny obsahu probíhají vždy v hlavním vlákně.
  /// </summary>
  public class FiltredObservableCollection<T> : ObservableCollection<T>, IDisposable
  {
    List<T> FBaseSource;
    /// <summary>
    /// While true, inserts and removes change only the visible items, not FBaseSource.
    /// </summary>
    bool FFiltering;

    public FiltredObservableCollection() { }

    public FiltredObservableCollection(IEnumerable<T> ASource) => BaseSource = ASource;

    /// <summary> Zdrojová data; nastavením se zobrazí všechny jejich položky </summary>
    public IEnumerable<T> BaseSource
    {
      get => FBaseSource;
      set
      {
        // Copied into a private list, so later changes to the caller's collection are not seen.
        // Null is allowed.
        FBaseSource = value?.ToList();
        Fill(FBaseSource ?? []);
      }
    }

    static void OnMainThread(Action AAction)
    {
      if (MainThread.IsMainThread)
        AAction();
      else
        MainThread.InvokeOnMainThreadAsync(AAction).Wait();
    }

    void Fill(IEnumerable<T> AItems) => OnMainThread(() =>
    {
      FFiltering = true;
      try
      {
        // Clear goes through ClearItems, which bypasses RemoveItem, so FBaseSource is never
        // changed by clearing.
        Clear();
        foreach (T oItem in AItems)
          Add(oItem);
      }
      finally { FFiltering = false; }
    });

    /// <summary> Zobrazí položky zdroje splňující podmínku (nejvýše AMaxCount, 0 = všechny), případně seřazené </summary>
    public void Filter(Func<T, bool> AFilter, int AMaxCount = 0, Func<T, object> orderBy = null, bool descending = false)
    {
      // A null filter keeps every item.
      IEnumerable<T> aItems = (FBaseSource ?? []).Where(x => AFilter?.Invoke(x) ?? true);
      if (orderBy != null)
        aItems = descending ? aItems.OrderByDescending(orderBy) : aItems.OrderBy(orderBy);
      if (AMaxCount > 0)
        aItems = aItems.Take(AMaxCount);
      // Materialized here so that filtering and sorting run on the calling thread, not inside the
      // main-thread action.
      Fill(aItems.ToList());
    }

    /// <summary> Oznámí zobrazení změnu položky </summary>
    public void NotifyItemChanged(T AItem) => OnMainThread(() =>
    {
      int iIndex = IndexOf(AItem);
      if (iIndex >= 0)
        SetItem(iIndex, AItem);
    });

    /// <summary> Odebere položku ze zobrazení a podle ARemoveFromSource i ze zdroje </summary>
    public bool Remove(T AItem, bool ARemoveFromSource)
    {
      bool bResult = false;
      OnMainThread(() =>
      {
        // When the item should stay in the source, RemoveItem must skip FBaseSource.
        FFiltering = !ARemoveFromSource;
        try { bResult = Remove(AItem); }
        finally { FFiltering = false; }
      });
      return bResult;
    }

    protected override void InsertItem(int index, T item)
    {
      if (!FFiltering)
        (FBaseSource ??= []).Add(item);
      base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
      if (!FFiltering)
        FBaseSource?.Remove(this[index]);
      base.RemoveItem(index);
    }

    public void Dispose()
    {
      FBaseSource = null;
      OnMainThread(Clear);
    }
  }
}
