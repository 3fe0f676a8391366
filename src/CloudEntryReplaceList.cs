using System.Collections.Generic;

namespace CloudStorageService
{
  /// <summary>
  /// Maps an entry, keyed by id and service, to the entry that replaced it. Chained replacements
  /// share one context, so every old id resolves to the newest entry.
  /// </summary>
  public class CloudEntryReplaceList
  {
    class ReplaceContext
    {
      public ICloudEntry newEntry;
    }

    readonly Dictionary<string, ReplaceContext> map = new Dictionary<string, ReplaceContext>();

    public ICloudEntry LookupReplace(string serviceName, ICloudEntry e)
    {
      // Entries with no recorded replacement resolve to themselves.
      string key = MakeKey(serviceName, e.Id);
      ReplaceContext context;
      if (!map.TryGetValue(key, out context))
        return e;
      return context.newEntry;
    }

    string MakeKey(string serviceName, string id)
    {
      // Key example: id "a1" in service "s" gives "a1@s".
      return id + "@" + serviceName;
    }

    public void Replace(string serviceName, string id, ICloudEntry newOne)
    {
      string key = MakeKey(serviceName, id);
      ReplaceContext context;

      var newKey = MakeKey(serviceName, newOne.Id);

      // This id is already in a chain, so update the shared context, which redirects every id in
      // that chain; the new id joins it, so a later replacement of it reaches the whole chain.
      if (map.TryGetValue(key, out context))
      {
        context.newEntry = newOne;
        map.TryAdd(newKey, context);
        return;
      }

      // The new entry is already known under its own id, so this old id joins that existing chain.
      if (map.TryGetValue(newKey, out context))
      {
        context.newEntry = newOne;
        map.Add(key, context);
        return;
      }

      context = new ReplaceContext() { newEntry = newOne };
      map.Add(key, context);

      // When the replacement keeps the same id, both keys are equal and adding twice would throw.
      if (key.CompareTo(newKey) != 0)
        map.Add(newKey, context);

    }

    /// <summary>
    /// True when both entries resolve to the same current entry by reference.
    /// </summary>
    public bool IsSame(string serviceName, ICloudEntry e1, ICloudEntry e2)
    {
      return LookupReplace(serviceName, e1) == LookupReplace(serviceName, e2);
    }
  }
}
