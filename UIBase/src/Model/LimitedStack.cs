/*
 * Keeps a last-in-first-out stack in a list whose end is the top, dropping items from the front
 * once Limit is reached so only the newest are kept. Pop reads the top through Peek before
 * removing it, and enumeration runs from top to bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UIBase.Model
{
    public class LimitedStack<T> : IEnumerable<T>
    {
        private readonly List<T> _stack;

        public int Limit { get; private set; }

        public LimitedStack(int limit)
        {
            Limit = limit;
            _stack = new List<T>(limit);
        }

        public void Push(T item)
        {
            // With a limit of zero or less the list is emptied here, and the new item is still
            // added, so Count can exceed Limit by one.
            while (_stack.Count > 0 && _stack.Count >= Limit)
            {
                // Index 0 holds the oldest item; with Limit 3 holding a, b, c, pushing d leaves b,
                // c, d.
                _stack.RemoveAt(0);
            }

            _stack.Add(item);
        }

        public T Peek()
        {
            if (_stack.Count == 0)
            {
                throw new InvalidOperationException();
            }

            return _stack[_stack.Count - 1];
        }

        public T Pop()
        {
            T item = Peek();
            _stack.RemoveAt(_stack.Count - 1);
            return item;
        }

        public int Count
        {
            get { return _stack.Count; }
        }

        public void Clear()
        {
            _stack.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Reversing the list yields the newest item first.
            return _stack.Reverse<T>().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
