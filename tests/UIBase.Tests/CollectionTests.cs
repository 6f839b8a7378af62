using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using UIBase.Controller;
using UIBase.Model;
using Xunit;

namespace UIBase.Tests
{
    public class CollectionTests
    {
        [Fact]
        public void MruListKeepsRecentItemsFirstAndSurvivesDataContract()
        {
            // Holds at most 3 items.
            var list = new MruList<string>(3);
            int changed = 0;
            list.Changed += () => changed++;
            foreach (var item in new[] { "a", "b", "c", "a", "d" })
            {
                list.Add(item);
            }
            // Adding "a" again moves it to the front instead of adding a duplicate. Then "d"
            // pushes out "b", the oldest entry.
            Assert.Equal(new[] { "d", "a", "c" }, list.Items);
            Assert.Equal("d", list.Latest);
            // Changed fires on every Add, including one that only reorders.
            Assert.Equal(5, changed);

            var copy = Serialization.FromXML<MruList<string>>(Serialization.ToXML(list));
            Assert.Equal(list.Items, copy.Items);
            // MaxSize is part of the data contract, so the copy still caps at 3.
            Assert.Equal(3, copy.MaxSize);
            copy.Add("c");
            // "c" is already in the list, so it moves to the front and the count stays 3.
            Assert.Equal(new[] { "c", "d", "a" }, copy.Items);
            // An empty list has no latest item.
            Assert.Null(new MruList<string>().Latest);
        }

        [Fact]
        public void LimitedStackDropsOldestAndEnumeratesNewestFirst()
        {
            var stack = new LimitedStack<int>(3);
            for (int i = 1; i <= 5; i++)
            {
                stack.Push(i);
            }
            // 1 and 2 were dropped to keep 3 items, and enumeration runs newest first.
            Assert.Equal(new[] { 5, 4, 3 }, stack.ToArray());
            Assert.Equal(5, stack.Pop());
            Assert.Equal(4, stack.Peek());
            stack.Clear();
            // Popping an empty stack throws, as Stack<T> does.
            Assert.Throws<InvalidOperationException>(() => stack.Pop());

            // A stack without room still takes the newest item.
            var none = new LimitedStack<int>(0);
            none.Push(1);
            none.Push(2);
            Assert.Equal(new[] { 2 }, none.ToArray());
        }
    }
}
