using System;
using System.Collections;
using System.Collections.Generic;

public static class CollectionUtil
{
    #region StdList/StdDictionary
    public static IList CreateStdList()
    {
        return new StdList();
    }
    public static IList CreateStdList(ICollection c)
    {
        return new StdList(c);
    }
    public static IList CreateStdList(int capacity)
    {
        return new StdList(capacity);
    }
    public static IDictionary CreateStdDictionary()
    {
        return new StdDictionary();
    }
    public static IDictionary CreateStdDictionary(IDictionary d)
    {
        return new StdDictionary(d);
    }
    public static IDictionary CreateStdDictionary(int capacity)
    {
        return new StdDictionary(capacity);
    }
    public static IDictionary CreateStdDictionary(IEqualityComparer comparer)
    {
        return new StdDictionary(comparer);
    }
    public static IDictionary CreateStdDictionary(IDictionary d, IEqualityComparer comparer)
    {
        return new StdDictionary(d, comparer);
    }
    public static IDictionary CreateStdDictionary(int capacity, IEqualityComparer comparer)
    {
        return new StdDictionary(capacity, comparer);
    }
    /// <summary>
    /// Creates a new dictionary with case-insensitive string keys.
    /// </summary>
    /// <returns>A new dictionary with case-insensitive string keys.</returns>
    public static Dictionary<string, T> CreateCaseInsensitiveDictionary<T>()
    {
        // Matching uses the invariant culture, so it does not change with the current culture.
        return new Dictionary<string, T>(StringComparer.InvariantCultureIgnoreCase);
    }
    /// <summary>
    /// Creates a new dictionary with case-insensitive string keys.
    /// </summary>
    /// <param name="capacity">The capacity of the dictionary.</param>
    /// <returns>A new dictionary with case-insensitive string keys.</returns>
    public static Dictionary<string, T> CreateCaseInsensitiveDictionary<T>(int capacity)
    {
        return new Dictionary<string, T>(capacity, StringComparer.InvariantCultureIgnoreCase);
    }
    /// <summary>
    /// Creates a new dictionary with case-insensitive string keys.
    /// </summary>
    /// <param name="dictionary">The dictionary to copy.</param>
    /// <returns>A copy of <paramref name="dictionary"/> with case-insensitive string keys.</returns>
    public static Dictionary<string, T> CreateCaseInsensitiveDictionary<T>(
        IDictionary<string, T> dictionary)
    {
        // Throws if the source holds keys that differ only in case, since they collide under this
        // comparer.
        return new Dictionary<string, T>(dictionary, StringComparer.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// List exposed to scripts through IHasMember. Script indices and positions are 1-based while
    /// the ArrayList underneath is 0-based, so every index coming in is reduced by one and every
    /// position going out is raised by one.
    /// </summary>
    private class StdList : ArrayList, IHasMember
    {
        public StdList() { }
        public StdList(ICollection c) : base(c) { }
        public StdList(int capacity) : base(capacity) { }

        /// <summary>
        /// Returns false with a null result for any name not handled here. Callers must pass at
        /// least as many params as the member reads, or the array access throws.
        /// </summary>
        public bool GetMember(string name, ScriptValue[] @params, out ScriptValue result)
        {
            switch (name)
            {
                case "Count":
                    result = Count;
                    return true;
                // Default and Item are aliases; script index 1 reads element 0.
                case "Default":
                case "Item":
                    result = new ScriptValue(this[@params[0].AsInt32() - 1]);
                    return true;
                #region Methods
                case "Add":
                    // ArrayList.Add returns the zero-based slot, so the first add to an empty list
                    // returns 1.
                    result = Add(@params[0].Instance) + 1;
                    return true;
                case "Clear":
                    Clear();
                    result = (string)null;
                    return true;
                case "Contains":
                    result = Contains(@params[0].Instance);
                    return true;
                case "IndexOf":
                    // IndexOf gives -1 for an absent item, so scripts see 0 for not found and 1
                    // for the first element.
                    result = IndexOf(@params[0].Instance) + 1;
                    return true;
                case "Insert":
                    // Script position 1 inserts at the front; position Count + 1 appends.
                    Insert(@params[0].AsInt32() - 1, @params[1].Instance);
                    result = (string)null;
                    return true;
                case "Remove":
                    // Removes only the first equal element; an absent item is ignored.
                    Remove(@params[0].Instance);
                    result = (string)null;
                    return true;
                case "RemoveAt":
                    RemoveAt(@params[0].AsInt32() - 1);
                    result = (string)null;
                    return true;
                #endregion
                default:
                    result = (string)null;
                    return false;
            }
        }
        public bool SetMember(string name, ScriptValue[] @params)
        {
            switch(name)
            {
                case "Default":
                case "Item":
                    // An index past Count throws; the list grows only through Add or Insert.
                    this[@params[0].AsInt32() - 1] = @params[1].Instance;
                    return true;
            }
            return false;
        }

    }
    /// <summary>
    /// Hashtable exposed to scripts. Keys are used as given, so no 1-based adjustment applies here,
    /// unlike StdList.
    /// </summary>
    private class StdDictionary : Hashtable, IHasMember
    {
        public StdDictionary() { }
        public StdDictionary(IDictionary d) : base(d) { }
        public StdDictionary(int capacity) : base(capacity) { }
        public StdDictionary(IEqualityComparer comparer) : base(comparer) { }
        public StdDictionary(IDictionary d, IEqualityComparer comparer) : base(d, comparer) { }
        public StdDictionary(int capacity, IEqualityComparer comparer) : base(capacity, comparer) { }

        public bool GetMember(string name, ScriptValue[] @params, out ScriptValue result)
        {
            switch (name)
            {
                case "Count":
                    result = Count;
                    return true;
                case "Default":
                case "Item":
                    // A missing key yields a wrapped null rather than an exception.
                    result = new ScriptValue(this[@params[0].Instance]);
                    return true;
                case "Keys":
                    // Keys and Values are copied into a new StdList. The copy does not follow
                    // later changes, is indexed from 1 like any StdList, and keeps the Hashtable's
                    // unspecified order.
                    result = new ScriptValue(new StdList(Keys));
                    return true;
                case "Values":
                    result = new ScriptValue(new StdList(Values));
                    return true;
                #region Methods
                case "Add":
                    // Throws on an existing key; assigning through Item replaces instead.
                    Add(@params[0].Instance, @params[1].Instance);
                    result = (string)null;
                    return true;
                case "Clear":
                    Clear();
                    result = (string)null;
                    return true;
                case "Contains":
                    // Checks keys only, not values.
                    result = Contains(@params[0].Instance);
                    return true;
                case "Remove":
                    Remove(@params[0].Instance);
                    result = (string)null;
                    return true;
                #endregion
                default:
                    result = (string)null;
                    return false;
            }
        }
        public bool SetMember(string name, ScriptValue[] @params)
        {
            switch(name)
            {
                case "Default":
                case "Item":
                    // Adds the key if absent, otherwise overwrites its value.
                    this[@params[0].Instance] = @params[1].Instance;
                    return true;
            }
            return false;
        }
    }
    #endregion
    #region Util
    /// <summary>
    /// Copies the elements of a collection to a new array.
    /// </summary>
    /// <typeparam name="T">The type of the elements in the collection.</typeparam>
    /// <param name="source">A collection to be duplicated.</param>
    /// <returns>An array containing all elements in the source collection.</returns>
    public static T[] ToArray<T>(ICollection<T> source)
    {
        // An empty source gives an empty array.
        T[] array = new T[source.Count];
        source.CopyTo(array, 0);
        return array;
    }
    /// <summary>
    /// Copies the elements of a collection to a new array starting at the specified index.
    /// </summary>
    /// <typeparam name="T">The type of the elements in the collection.</typeparam>
    /// <param name="source">A collection to be duplicated.</param>
    /// <param name="index">The zero-based index in the collection at which copying begins.</param>
    /// <returns>An array containing the elements from <paramref name="index"/> to the
    /// end of the source collection.</returns>
    public static T[] ToArray<T>(IList<T> source, int index)
    {
        // An index equal to Count gives an empty array; a larger index makes the count negative
        // and array creation throws.
        return ToArray(source, index, source.Count - index);
    }
    /// <summary>
    /// Copies a range of elements from a list to a new array.
    /// </summary>
    /// <typeparam name="T">The type of the elements in the list.</typeparam>
    /// <param name="source">A list containing elements to be copied.</param>
    /// <param name="index">The zero-based index in the list at which copying begins.</param>
    /// <param name="count">The range of elements to copy.</param>
    /// <returns>An array containing the specified range of elements from the source collection.</returns>
    public static T[] ToArray<T>(IList<T> source, int index, int count)
    {
        // Example: index 2, count 3 copies source[2], source[3] and source[4]. The whole range
        // must lie inside source.
        T[] target = new T[count];
        for (int i = 0; i < count; i++)
        {
            target[i] = source[index + i];
        }
        return target;
    }
    #endregion
}
