/*
 * Describes edits to a settings object as a dotted path plus old and new item lists, and replays
 * them on an object graph through reflection. The static factories fill the items and starting
 * indices for each kind of change, using -1 where an index doesn't apply, and ChangePath copies a
 * change onto another path. Apply splits the path at dots and reads each field in turn, following
 * any bracketed index into an IList<> or array. It then performs Add, Remove or Set on the last
 * object reached, and logs other kinds as unhandled. TryParseToken and TryGetIndex return an error
 * message or null, and Apply logs each failure as a warning and stops.
 */
using System;
using SharedCollectionTypes = System.Collections.Generic;

namespace BrisaTec.Util
{
    public class SettingsChangedArgs : EventArgs
    {
        public readonly SharedCollectionTypes.List<SettingChanged> Changes;

        public SettingsChangedArgs() : this(new SharedCollectionTypes.List<SettingChanged>())
        {
        }

        public SettingsChangedArgs(SharedCollectionTypes.List<SettingChanged> changes)
        {
            // A null list is replaced with an empty one, so Changes is never null.
            Changes = changes ?? new SharedCollectionTypes.List<SettingChanged>();
        }
    }

    public class SettingChanged
    {
        public readonly string Path;
        public readonly SettingChangedType ChangeType;

        public readonly SharedCollectionTypes.List<object> OldItems;
        public readonly int OldStartingIndex;

        public readonly SharedCollectionTypes.List<object> NewItems;
        public readonly int NewStartingIndex;
        
        /// <summary>
        /// Both constructors are private, so outside code creates instances through the static
        /// factories in this class.
        /// </summary>
        SettingChanged()
        {
        }

        SettingChanged(string path, SettingChangedType changeType, SharedCollectionTypes.List<object> oldItems, 
            int oldStartingIndex, SharedCollectionTypes.List<object> newItems, int newStartingIndex)
        {
            Path = path;
            ChangeType = changeType;
            NewItems = newItems;
            NewStartingIndex = newStartingIndex;
            OldItems = oldItems;
            OldStartingIndex = oldStartingIndex;
        }
        
        public static SettingChanged Set(string path, object oldItem, object newItem)
        {
            SharedCollectionTypes.List<object> newItems = new SharedCollectionTypes.List<object>(1);
            newItems.Add(newItem);

            SharedCollectionTypes.List<object> oldItems = new SharedCollectionTypes.List<object>(1);
            oldItems.Add(oldItem);

            // Set carries one old value and one new value. Its indices are -1 because Apply finds
            // the target through the path alone, including any bracketed index in the last token.
            return new SettingChanged(path, SettingChangedType.Set, oldItems, -1, newItems, -1);
        }
        
        public static SettingChanged Add(string path, object item, int index)
        {
            SharedCollectionTypes.List<object> newItems = new SharedCollectionTypes.List<object>(1);
            newItems.Add(item);
            return Add(path, newItems, index);
        }

        public static SettingChanged Add(string path, SharedCollectionTypes.List<object> newItems, int index)
        {
            // OldItems is null for an Add; Apply reads only NewItems and NewStartingIndex and
            // inserts item i at index + i.
            return new SettingChanged(path, SettingChangedType.Add, null, -1, newItems, index);
        }

        public static SettingChanged Move(string path, object item, int oldIndex, int newIndex)
        {
            SharedCollectionTypes.List<object> items = new SharedCollectionTypes.List<object>(1);
            items.Add(item);
            return Move(path, items, oldIndex, newIndex);
        }

        public static SettingChanged Move(string path, SharedCollectionTypes.List<object> items, int oldIndex, int newIndex)
        {
            // One list instance is stored as both OldItems and NewItems. Apply has no Move case,
            // so applying a Move only logs a warning.
            return new SettingChanged(path, SettingChangedType.Move, items, oldIndex, items, newIndex);
        }

        public static SettingChanged Replace(string path, object newItem, int index, object oldItem)
        {
            SharedCollectionTypes.List<object> newItems = new SharedCollectionTypes.List<object>(1);
            newItems.Add(newItem);
            
            SharedCollectionTypes.List<object> oldItems = new SharedCollectionTypes.List<object>(1);
            oldItems.Add(oldItem);

            return Replace(path, oldItems, index, newItems);
        }

        public static SettingChanged Replace(string path, SharedCollectionTypes.List<object> oldItems, int index, SharedCollectionTypes.List<object> newItems)
        {
            // The old and new ranges share one starting index. Apply has no Replace case, so
            // applying a Replace only logs a warning.
            return new SettingChanged(path, SettingChangedType.Replace, oldItems, index, newItems, index);
        }

        public static SettingChanged Remove(string path, object item, int oldIndex)
        {
            SharedCollectionTypes.List<object> items = new SharedCollectionTypes.List<object>(1);
            items.Add(item);
            return Remove(path, items, oldIndex);
        }

        public static SettingChanged Remove(string path, SharedCollectionTypes.List<object> items, int oldIndex)
        {
            // NewItems is null for a Remove; Apply uses OldItems only for its count.
            return new SettingChanged(path, SettingChangedType.Remove, items, oldIndex, null, -1);
        }

        public static SettingChanged Reset(string path)
        {
            // Reset carries no items, and both indices are -1; Apply logs it as an unhandled
            // change type.
            return new SettingChanged(path, SettingChangedType.Reset, null, -1, null, -1);
        }

        public static SettingChanged ChangePath(SettingChanged change, string newPath)
        {
            // The item lists are passed by reference, so the new change shares them with the
            // source change.
            return new SettingChanged(newPath, change.ChangeType, change.OldItems,
                change.OldStartingIndex, change.NewItems, change.NewStartingIndex);
        }

        /// <summary>
        /// These flags find instance fields of any access level; properties and static fields are
        /// not found.
        /// </summary>
        const System.Reflection.BindingFlags FieldBindingFlags =
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic;
        
        public void Apply(ILog log, object obj)
        {
            // The result of log.Verify gates the work: a null target object or a null path makes
            // Apply return without changing anything.
            if (!log.Verify(obj != null) || !log.Verify(this.Path != null))
            {
                return;
            }

            object currentObj = obj;

            // Example: "audio.volumes[2]" splits into the tokens "audio" and "volumes[2]".
            string[] pathTokens = Path.Split('.');
            int squareBracketIndex = -1;

            System.Reflection.FieldInfo fieldInfo;
            // For Add and Remove the walk covers every token, so it ends on the list object
            // itself.
            int endPathIndex = pathTokens.Length;
            if (this.ChangeType == SettingChangedType.Set)
            {
                endPathIndex = pathTokens.Length - 1;   //In a set, the end of the path is the field what we want to set.
            }

            for (int pathTokenIndex = 0; pathTokenIndex < endPathIndex; pathTokenIndex++)
            {
                // squareBracketIndex receives the integer parsed from inside the brackets, or -1,
                // not a character position.
                string errorMessage = this.TryParseToken(currentObj, pathTokens, pathTokenIndex, out fieldInfo, out squareBracketIndex);
                if (errorMessage != null)
                {
                    log.LogWarning($"Failed to apply {this.Path} to {obj}. {errorMessage}");
                    return;
                }

                currentObj = fieldInfo.GetValue(currentObj);
                if (currentObj == null)
                {
                    log.LogWarning($"Failed to apply {this.Path} to {obj}. {PathTokensUpToIndex(pathTokens, pathTokenIndex - 1)}.{fieldInfo.Name} is null.");
                    return;
                }

                if (squareBracketIndex >= 0)
                {
                    // The bracketed index applies to the value just read, so "items[1]" steps into
                    // element 1 of the items field before the next token.
                    errorMessage = this.TryGetIndex(currentObj, pathTokens, pathTokenIndex, squareBracketIndex, out currentObj);
                    if (errorMessage != null)
                    {
                        log.LogWarning($"Failed to apply {this.Path} to {obj}. {errorMessage}");
                        return;
                    }

                    if (currentObj == null)
                    {
                        log.LogWarning($"Failed to apply {this.Path} to {obj}. {PathTokensUpToIndex(pathTokens, pathTokenIndex)} is null.");
                        return;
                    }
                }
            }

            if (currentObj == null)
            {
                log.LogWarning($"Failed to apply {this.Path} to {obj}. {PathTokensUpToIndex(pathTokens, pathTokens.Length - 1)} is null.");
                return;
            }

            switch (this.ChangeType)
            {
                case SettingChangedType.Add:
                {
                    // HasGenericInterface yields the IList<> type the object implements, or null.
                    // Insert, RemoveAt and the indexer are looked up on that interface type, so
                    // they work for any implementing list.
                    Type listType = Reflection.HasGenericInterface(currentObj.GetType(), typeof(SharedCollectionTypes.IList<>));
                    if (listType != null)
                    {
                        System.Reflection.MethodInfo insertMethod = listType.GetMethod("Insert", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if (insertMethod != null)
                        {
                            // Items go in at consecutive indices starting at NewStartingIndex,
                            // keeping their order: two items added at index 3 land at 3 and 4.
                            for (int i = 0; i < this.NewItems.Count; i++)
                            {
                                insertMethod.Invoke(currentObj, new[] { this.NewStartingIndex + i, this.NewItems[i] });
                            }
                        }
                    }
                    else
                    {
                        log.LogWarning($"Failed to apply Add {this.Path} to {obj}. Unhandled list type: {currentObj.GetType()}");
                        return;
                    }
                    break;
                }
                case SettingChangedType.Remove:
                {
                    Type listType = Reflection.HasGenericInterface(currentObj.GetType(), typeof(SharedCollectionTypes.IList<>));
                    if (listType != null)
                    {
                        System.Reflection.MethodInfo removeAtMethod = listType.GetMethod("RemoveAt",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if (removeAtMethod != null)
                        {
                            // The same index is removed once per old item, because each removal
                            // shifts later elements down. Index 2 with three old items removes
                            // what were elements 2, 3 and 4. One argument array is reused for
                            // every call.
                            object[] indexArgs = new object[] { this.OldStartingIndex };
                            for (int i = 0; i < this.OldItems.Count; i++)
                            {
                                removeAtMethod.Invoke(currentObj, indexArgs);
                            }
                        }
                    }
                    else
                    {
                        log.LogWarning($"Failed to apply Remove {this.Path} to {obj}. Unhandled list type: {currentObj.GetType()}");
                        return;
                    }
                    break;
                }
                case SettingChangedType.Set:
                {
                    // Parses the final token against the object the walk ended on, giving the
                    // field to write and any bracketed index.
                    string errorMessage = this.TryParseToken(currentObj, pathTokens, pathTokens.Length - 1, out fieldInfo, out squareBracketIndex);
                    if (errorMessage != null)
                    {
                        log.LogWarning($"Failed to apply {this.Path} to {obj}. {errorMessage}");
                        return;
                    }

                    if (squareBracketIndex >= 0)
                    {
                        // With a bracket, the field holds a collection, and the write goes to one
                        // element of it rather than to the field itself.
                        currentObj = fieldInfo.GetValue(currentObj);
                        if (currentObj == null)
                        {
                            log.LogWarning($"Failed to apply {this.Path} to {obj}. {PathTokensUpToIndex(pathTokens, endPathIndex - 1)}.{fieldInfo.Name} is null.");
                            return;
                        }

                        Type listType = Reflection.HasGenericInterface(currentObj.GetType(), typeof(SharedCollectionTypes.IList<>));
                        if (listType != null)
                        {
                            // The new value is passed through Lexical.Cast with the list's element
                            // type before it is stored.
                            object convertedItem = Lexical.Cast(listType.GenericTypeArguments[0], this.NewItems[0]);
                            System.Reflection.MethodInfo indexerSetMethod = listType.GetMethod("set_Item",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty);
                            if (indexerSetMethod != null)
                            {
                                try
                                {
                                    // MethodInfo.Invoke wraps exceptions thrown by the invoked
                                    // method in TargetInvocationException, so the filter checks
                                    // InnerException for the list indexer's
                                    // ArgumentOutOfRangeException. Such a miss is logged and Apply
                                    // returns normally.
                                    indexerSetMethod.Invoke(currentObj, new[] { squareBracketIndex, convertedItem });
                                }
                                catch (System.Exception e) when (e is System.IndexOutOfRangeException || e.InnerException is System.ArgumentOutOfRangeException)
                                {
                                    log.LogWarning($"IndexOutOfRangeException in setting " + Path + ".");
                                }
                            }
                        }
                        else
                        {
                            // Falls back to System.Array only when no IList<> interface was found
                            // on the value.
                            if (currentObj is System.Array array)
                            {
                                object convertedItem = Lexical.Cast(array.GetType().GetElementType(), this.NewItems[0]);
                                array.SetValue(convertedItem, squareBracketIndex);
                            }
                            else
                            {
                                log.LogWarning($"Failed to set {this.Path}. Unhandled type {currentObj.GetType()}");
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Without a bracket, the cast value is written directly to the field of
                        // the object the walk reached.
                        object convertedItem = Lexical.Cast(fieldInfo.FieldType, this.NewItems[0]);
                        fieldInfo.SetValue(currentObj, convertedItem);
                    }
                    break;
                }
                default:
                {
                    log.LogWarning($"Failed to apply {this.Path} to {obj}. Unhandled change type: {this.ChangeType}");
                    return;
                }
            }
        }

        /// <summary>
        /// On success it returns null and puts the element in subitem; on failure it returns an
        /// error message and leaves subitem null. Access goes through the IList&lt;&gt; indexer
        /// when the object implements one, and otherwise through Array.GetValue.
        /// </summary>
        string TryGetIndex(object currentObj, string[] pathTokens, int pathTokenIndex, int listIndex, out object subitem)
        {
            subitem = null;
            Type listType = Reflection.HasGenericInterface(currentObj.GetType(), typeof(SharedCollectionTypes.IList<>));
            if (listType != null)
            {
                System.Reflection.MethodInfo indexerGetMethod = listType.GetMethod("get_Item",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty);
                if (indexerGetMethod != null)
                {
                    try
                    {
                        subitem = indexerGetMethod.Invoke(currentObj, new object[] { listIndex });
                    }
                    catch (System.Exception e) when (e is System.IndexOutOfRangeException || e.InnerException is System.ArgumentOutOfRangeException)
                    {
                        return "IndexOutOfRangeException in getting " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
                    }
                }
            }
            else
            {
                if (currentObj is System.Array array)
                {
                    subitem = array.GetValue(listIndex);
                }
                else
                {
                    return "Failed to apply square bracket operator on " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
                }
            }

            return null;
        }

        /// <summary>
        /// Splits a token such as "values[4]" into the field name "values" and the list index 4.
        /// Without brackets, listIndex stays -1. Any text after the closing bracket is dropped
        /// along with the bracket part.
        /// </summary>
        string TryParseToken(object currentObj, string[] pathTokens, int pathTokenIndex, out System.Reflection.FieldInfo fieldInfo, out int listIndex)
        {
            fieldInfo = null;

            string pathToken = pathTokens[pathTokenIndex];
            int squareBracketIndex = pathToken.IndexOf('[');
            listIndex = -1;
            if (squareBracketIndex >= 0)
            {
                int closeBracketIndex = pathToken.IndexOf(']', squareBracketIndex);
                if (closeBracketIndex >= 0)
                {
                    string listIndexStr = pathToken.Substring(squareBracketIndex + 1, closeBracketIndex - squareBracketIndex - 1);
                    if (int.TryParse(listIndexStr, out listIndex))
                    {
                        pathToken = pathToken.Substring(0, squareBracketIndex);
                    }
                    else
                    {
                        return "Failed to parse list index " + listIndexStr + " as integer. Parsed up to " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
                    }
                }
                else
                {
                    return "Failed to find close square bracket in " + pathToken + ". Parsed up to " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
                }
            }

            // The field is looked up on the runtime type of the current object, not on a declared
            // type.
            fieldInfo = currentObj.GetType().GetField(pathToken, FieldBindingFlags);
            if (fieldInfo == null)
            {
                return "Failed to find field " + pathToken + ". Parsed up to " + PathTokensUpToIndex(pathTokens, pathTokenIndex) + ".";
            }

            return null;
        }

        /// <summary>
        /// Joins the tokens before index with dots and leaves out the token at index itself. For
        /// "a", "b", "c" and index 2 it gives "a.b"; an index of 0 or less gives an empty string.
        /// </summary>
        static string PathTokensUpToIndex(string[] pathTokens, int index)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            for (int i = 0; i < index; i++)
            {
                if (i > 0)
                {
                    builder.Append('.');
                }
                builder.Append(pathTokens[i]);
            }
            return builder.ToString();
        }
    }
}
