namespace Needle.Wallpapers;

/// <summary>A bounded, least-recently-used memory of pictures by id, limited by a count and by a byte budget.</summary>
/// <remarks>
/// Add returns the ids it evicted, so the caller can release what it held for them.
/// </remarks>
public sealed class KeptPictures<T>
   where T : class
{
   /// <summary>The default byte budget, 32 MB.</summary>
   public const long DefaultBudget   = 32 << 20;

   /// <summary>
   /// items and order always hold the same ids. Index 0 of order is the least recently used.
   /// </summary>
   private readonly Dictionary<string, (T, long)> items = [];
   private readonly List<string>                  order = [];
   private int                                    most;
   private long                                   budget;
   private int                                    least;

   public KeptPictures(int most = 12, long budget = DefaultBudget, int least = 3)
   {
      this.most = most;
      this.budget = budget;
      this.least = least;
   }

   public int Count => this.order.Count;

   /// <summary>The sum of the byte lengths given for the kept items.</summary>
   public long Bytes { get; private set; }

   /// <summary>The ids in the order of their last use, the newest last.</summary>
   public IReadOnlyList<string> Order => this.order;

   public bool Contains(string id) => this.items.ContainsKey(id);

   /// <returns>The kept item, or the default when not kept.</returns>
   public T? Get(string id) => this.items.TryGetValue(id, out var entry) ? entry.Item1 : default;

   /// <returns>False when not kept.</returns>
   public bool Touch(string id)
   {
      if (!this.items.ContainsKey(id))
      {
         return false;
      }
      this.order.Remove(id);
      this.order.Add(id);
      return true;
   }

   /// <summary>Keeps the item under the id - replacing one already kept - then evicts from the oldest end while over the count, or over the budget with more than the least kept; the evicted ids are returned. The one just added always stays.</summary>
   public List<string> Add(string id, T item, long bytes)
   {
      // Removing the replaced entry's bytes first keeps Bytes counting each id once.
      if (this.items.Remove(id, out var replaced))
      {
         this.order.Remove(id);
         this.Bytes -= replaced.Item2;
      }
      // A negative length counts as 0, so Bytes never drops through a bad size.
      this.items[id] = (item, Math.Max(0, bytes));
      this.order.Add(id);
      this.Bytes += Math.Max(0, bytes);
      var dropped = new List<string>();
      // The count limit always applies. The budget only evicts while more than least items remain.
      // With most 12, budget 32 MB and least 3, four 20 MB pictures drop to three, and those three
      // stay at 60 MB. Math.Max(1, ...) keeps the new item even when a limit is 0.
      while (this.order.Count > Math.Max(1, this.most) || (this.Bytes > this.budget && this.order.Count > Math.Max(1, this.least)))
      {
         var oldest = this.order[0];
         this.order.RemoveAt(0);
         if (this.items.Remove(oldest, out var gone))
         {
            this.Bytes -= gone.Item2;
         }
         dropped.Add(oldest);
      }
      return dropped;
   }

   public void Clear()
   {
      this.items.Clear();
      this.order.Clear();
      this.Bytes = 0;
   }
}
