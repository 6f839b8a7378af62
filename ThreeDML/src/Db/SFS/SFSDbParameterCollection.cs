/*
 * Keeps SFS command parameters in a list in the order they were added. Each object-typed member of
 * DbParameterCollection casts its value to SFSDbParameter, so a value of any other type fails with
 * InvalidCastException. Lookups by name compare ordinally and ignore case. The base class's
 * indexers read and write through GetParameter and SetParameter.
 */
using System;
using ThreeDML.Db;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Data;

namespace ThreeDML.Db.SFS
{
    internal class SFSDbParameterCollection : DbParameterCollection
    {
        /// <summary>
        /// Backing store in insertion order; the indexes used by Insert, RemoveAt and SetParameter
        /// refer to positions in this list.
        /// </summary>
        List<SFSDbParameter> Items = new List<SFSDbParameter>();

        /// <summary>
        /// Returns the new item's position: adding to a list that already holds two items gives 2.
        /// </summary>
        public override int Add(object value)
        {
            this.Items.Add((SFSDbParameter)value);
            return Items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            this.Items.AddRange(values.Cast<SFSDbParameter>());
        }

        public override void Clear()
        {
            Items.Clear();
        }

        public override bool Contains(string value)
        {
            return Items.FirstOrDefault(p => p.ParameterName.Equals(value, StringComparison.OrdinalIgnoreCase)) != null;
        }

        public override bool Contains(object value)
        {
            return Items.Contains((SFSDbParameter)value);
        }

        public override void CopyTo(Array array, int index)
        {
            throw new NotImplementedException();
        }

        public override int Count
        {
            get { return Items.Count; }
        }

        public override System.Collections.IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            // Returns the first match when names repeat, and null when no name matches.
            return Items.FirstOrDefault(p => p.ParameterName.Equals(parameterName, StringComparison.OrdinalIgnoreCase));
        }

        protected override DbParameter GetParameter(int index)
        {
            return Items[index];
        }

        public override int IndexOf(string parameterName)
        {
            throw new NotImplementedException();
        }

        public override int IndexOf(object value)
        {
            throw new NotImplementedException();
        }

        public override void Insert(int index, object value)
        {
            Items.Insert(index, (SFSDbParameter)value);
        }

        public override bool IsFixedSize
        {
            get { return false; }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override bool IsSynchronized
        {
            get { return false; }
        }

        public override void Remove(object value)
        {
            Items.Remove((SFSDbParameter)value);
        }

        /// <summary>
        /// When no name matches, the lookup gives null and removing it leaves the list unchanged.
        /// </summary>
        public override void RemoveAt(string parameterName)
        {
            SFSDbParameter p = (SFSDbParameter)GetParameter(parameterName);
            Items.Remove(p);
        }

        public override void RemoveAt(int index)
        {
            Items.RemoveAt(index);
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            throw new NotImplementedException();
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            // Replaces the item in place; an index outside 0 to Count-1 throws
            // ArgumentOutOfRangeException from the list.
            this.Items[index] = (SFSDbParameter)value;
        }

        public override object SyncRoot
        {
            // A lock taken on this object is a lock on the backing list itself.
            get { return Items; }
        }
    }
}
