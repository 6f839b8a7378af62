using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UIBase.Model
{
    /// <summary>
    /// Implements a generic MRU (most recently used) list.
    /// </summary>
    /// <typeparam name="T">type of the objects to be stored in the container</typeparam>
    [DataContract(Name = "MruList", Namespace = "http://www.mapping.example/schema-elmerio")]
    public class MruList<T> where T : System.IEquatable<T>
    {
        [DataMember(Name = "Items")]
        public List<T> Items { get; set; }

        [DataMember(Name = "MaxSize")]
        public int MaxSize { get; set; }

        /// <summary>
        /// Creates an instance of MRU list with default max size.
        /// </summary>
        public MruList() 
            : this(15)
        {
        }

        /// <summary>
        /// Initialised to an empty handler so Invoke needs no null check.
        /// </summary>
        public event System.Action Changed = () => { };

        /// <summary>
        /// Creates an instance of MRU list.
        /// </summary>
        /// <param name="maxSize">the maximum size of the list</param>
        public MruList(int maxSize)
        {
            this.Items = new List<T>();
            this.MaxSize = maxSize;
        }

        /// <summary>
        /// Adds an item to this container
        /// </summary>
        /// <param name="item">the item added to the container</param>
        public virtual void Add(T item)
        {
            // Removing an equal item first keeps entries unique; re-adding an existing item moves
            // it to the front.
            this.Items.Remove(item);
            this.Items.Insert(0, item);
            if (this.Items.Count > this.MaxSize)
            {
                // Trims from the tail, so the least recent items are dropped; with MaxSize 15 and
                // 16 items, only index 15 is removed.
                this.Items.RemoveRange(this.MaxSize, this.Items.Count - this.MaxSize);
            }

            Changed.Invoke();
        }

        /// <summary>
        /// Returns the amount of items inside this container
        /// </summary>
        public int Count
        {
            get
            {
                return this.Items.Count;
            }
        }

        public T Latest
        {
            get
            {

                if (this.Items.Count > 0)
                {
                    return this.Items[0];
                }

                // Returns default(T) when the list is empty, which is null for reference types.
                return default(T);
            }
        }

        /// <summary>
        /// Data contract deserialization skips constructors and field initialisers, so the event
        /// would otherwise be null and Add would throw.
        /// </summary>
        [OnDeserializing]
        public void OnDeserializing(StreamingContext context)
        {
            if (Changed == null)
            {
                Changed = () => { };
            }
        }
    }
}
