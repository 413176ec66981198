using System;
using System.Collections.Generic;
using System.Linq;

namespace SharedUtility
{
  /// <summary>
  /// Flexible list for adding collection items. There are two methods for adding elements:
  /// (1) Add(ITEM item). It checks if an item is already in the collection. If so, inserting is skipped.;
  /// (2) AddRange(). It adds every item from another list to the collection. 
  /// </summary>
  /// <typeparam name="ITEM"></typeparam>
  public class UniqueList<ITEM> : IEnumerable<ITEM>
	{
    /// <summary>
    /// Internal unique collection of items
    /// </summary>
    List<ITEM> uniqueItems = new List<ITEM>(); 

    /// <summary>
    /// list constructor
    /// </summary>
    public UniqueList() { }

    /// <summary>
    /// Add a single element to the collection, only if it does not exist already.
    /// </summary>
    /// <param name="item">What to be added.</param>
    public void Add(ITEM item)
    {
      // Duplicates are judged by ITEM's Equals, and the first copy keeps its position. The scan is
      // linear, so adding m items to n costs about n·m comparisons.
      if (!uniqueItems.Contains(item))
        uniqueItems.Add(item);
    }

    /// <summary>
    /// Add a range of elements received as a list to the collection.
    /// </summary>
    /// <param name="itemList">List of elements to be added to this collection.</param>
    public void AddRange(UniqueList<ITEM> itemList)
    {
      // A null list is ignored rather than throwing.
      if (itemList != null)
      {
        // Each item goes through Add, so items already here, or repeated within itemList, are
        // added once.
        foreach (ITEM i in itemList)
          this.Add(i);
      }
    }

    /// <summary>
    /// List count
    /// </summary>
    public int Count
    {
      get { return uniqueItems.Count; }
    }

    /// <summary>
    /// Remove an item from a list
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public bool Remove(ITEM item)
    {
      // Returns false when the item is absent. Since Add stores at most one copy, a single Remove
      // clears it.
      return uniqueItems.Remove(item);
    }

    public IEnumerator<ITEM> GetEnumerator()
    {
      return uniqueItems.GetEnumerator();
    }

    public bool Contains(ITEM item)
    {
      return uniqueItems.Contains(item);
    }

    // indexer for method GetItem
    public ITEM this[int index]
    {
      get { return uniqueItems[index]; }
    }

    public ITEM[] ToArray()
    {
      return uniqueItems.ToArray();
    }

    /// <summary>
    /// Non-generic enumerator.
    /// </summary>
    /// <returns>IEnumerator/</returns>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return uniqueItems.GetEnumerator();
    }

    //=========================================
    // Written for debug purposes
    //
    public override string ToString()
    {
      // This returns the inner List's type name, not the items.
      return uniqueItems.ToString();
    }
  }
}
