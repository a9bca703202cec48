namespace PeldeBex.TeamStash
{
    /// <summary>
    /// One kind of item and how many of it: the key that says which items merge, the prefab name,
    /// the shared (display) name, the item as the game saves it, the count and the stack size.
    /// Never changed once made; WithCount gives a copy with another count.
    /// </summary>
    internal sealed class StashEntry
    {
        public string Key { get; }
        public string Name { get; }
        public string Shared { get; }
        public byte[] Data { get; }
        public int Count { get; }
        public int MaxStack { get; }

        public StashEntry(string key, string name, string shared, byte[] data, int count, int maxStack)
        {
            Key = key;
            Name = name;
            Shared = shared;
            Data = data;
            Count = count;
            MaxStack = maxStack;
        }

        /// <summary>The same item with another count. The data is shared, not copied.</summary>
        public StashEntry WithCount(int count)
        {
            return new StashEntry(Key, Name, Shared, Data, count, MaxStack);
        }
    }

    /// <summary>How many of one key a change takes out of the stash.</summary>
    internal sealed class ItemRef
    {
        public string Key { get; }
        public int Count { get; }

        public ItemRef(string key, int count)
        {
            Key = key;
            Count = count;
        }
    }
}
