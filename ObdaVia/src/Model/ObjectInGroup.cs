/*
 * Generic list that carries a string Key, the category given to the constructor, and reports
 * through HasItems whether the list is non-empty.
 */
using System.Collections.Generic;

namespace ObdaVia.Model
{
    public class ObjectInGroup<T> : List<T> 
        {
         public ObjectInGroup(string category)  
          {
            Key = category;
          }
         public string Key { get; set; }
         public bool HasItems  
             {
                get { return this.Count > 0; }
             }
        }
}
