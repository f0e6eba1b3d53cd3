// Stand-in for the agent framework's common types, which can't be had.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.Client.Framework.Common
{
   /// <summary>
   /// What the agent shows of a plugin.
   /// </summary>
   public class AgentPluginInfo
   {
      public string PluginName { get; set; }
      public Guid PluginGuid { get; set; }
      public string PluginVersion { get; set; }
      public string PluginApiVersion { get; set; }
      public string PluginDescription { get; set; }
      public string PluginState { get; set; }
      public bool PoliciesEnforced { get; set; }
      public bool PluginEnabled { get; set; }
   }

   public enum ManagerState
   {
      Error,
      Initialized,
      Stopped
   }

   /// <summary>
   /// Hands out a list of items one page at a time.
   /// </summary>
   public class VirtualizingCollection<T>
   {
      private readonly int _pageSize;
      private List<T> _items = new List<T>();

      public VirtualizingCollection(int pageSize)
      {
         _pageSize = pageSize;
      }

      /// <summary>
      /// Replaces the items.
      /// </summary>
      public void PopulatePages(IList<T> items)
      {
         _items = new List<T>(items);
      }

      /// <summary>
      /// Returns at most one page of the items from startIndex; none past the end.
      /// </summary>
      public IList<T> GetNextPagedItems(int startIndex)
      {
         return _items.Skip(startIndex).Take(_pageSize).ToList();
      }
   }
}
