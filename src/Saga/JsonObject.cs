using System.Collections.Generic;
using System;
using Saga.JsonUtils;

namespace Saga
{
    /// <summary>
    /// Represents the json object.
    /// </summary>
    public class JsonObject : IDictionary<string, object>
    {
        /// <summary>
        /// Every member delegates to this dictionary. The comparer passed at construction decides
        /// which keys count as equal.
        /// </summary>
        private readonly Dictionary<string, object> members;

        /// <summary>
        /// Initializes a new instance of the <see cref="Saga.JsonObject"/> class.
        /// </summary>
        public JsonObject()
        {
            members = new Dictionary<string, object>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Saga.JsonObject"/> class.
        /// </summary>
        /// <param name="_comparer">_comparer.</param>
        public JsonObject(IEqualityComparer<string> _comparer)
        {
            // For example, StringComparer.OrdinalIgnoreCase makes "Id" and "id" the same key.
            members = new Dictionary<string, object>( _comparer );
        }

        /// <summary>
        /// The non-generic enumerator yields the same KeyValuePair&lt;string, object&gt; items,
        /// boxed.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return members.GetEnumerator();
        }

        /// <summary>
        /// Gets the <see cref="Saga.JsonObject"/> at the specified index.
        /// </summary>
        /// <param name="index">Index.</param>
        public object this[int index]
        {
            // The position follows the dictionary's enumeration order, which Dictionary does not
            // specify as insertion order.
            get
            {
                return GetAtIndex( members, index );
            }
        }

        /// <summary>
        /// This walks the entries one by one, so each lookup costs up to Count steps. An index
        /// equal to or above Count throws.
        /// </summary>
        internal static object GetAtIndex( IDictionary<string, object> _object, int _index )
        {
            if ( _object == null )
                throw new ArgumentNullException( "object" );
            if ( _index >= _object.Count )
                throw new ArgumentOutOfRangeException( "index" );
            int index = 0;
            foreach ( KeyValuePair<string, object> o in _object )
            {
                if ( index++ == _index )
                    return o.Value;
            }
            return null;
        }

        /// <summary>
        /// Add the specified _key and _value.
        /// </summary>
        /// <param name="_key">_key.</param>
        /// <param name="_value">_value.</param>
        public void Add( string _key, object _value )
        {
            // A duplicate key throws ArgumentException. The string indexer adds or overwrites
            // instead.
            members.Add( _key, _value );
        }

        /// <summary>
        /// Determines whether the <see cref="Saga.JsonObject"/> ContainsKey the specified _key.
        /// </summary>
        /// <param name="_key">_key.</param>
        public bool ContainsKey( string _key )
        {
            return members.ContainsKey( _key );
        }

        /// <summary>
        /// Gets the keys.
        /// </summary>
        /// <value>The keys.</value>
        public ICollection<string> Keys
        {
            get
            {
                return members.Keys;
            }
        }

        /// <summary>
        /// Remove the specified _key.
        /// </summary>
        /// <param name="_key">_key.</param>
        public bool Remove( string _key )
        {
            return members.Remove( _key );
        }

        /// <summary>
        /// Tries the get value.
        /// </summary>
        /// <param name="_key">_key.</param>
        /// <param name="_value">_value.</param>
        public bool TryGetValue( string _key, out object _value )
        {
            return members.TryGetValue( _key, out _value );
        }

        /// <summary>
        /// Gets the values.
        /// </summary>
        /// <value>The values.</value>
        public ICollection<object> Values
        {
            get
            {
                return members.Values;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="Saga.JsonObject"/> with the specified key.
        /// </summary>
        /// <param name="key">Key.</param>
        public object this[string key]
        {
            get
            {
                // A missing key throws KeyNotFoundException. TryGetValue avoids the exception.
                return members[key];
            }
            set
            {
                members[key] = value;
            }
        }

        /// <summary>
        /// Add the specified _item.
        /// </summary>
        /// <param name="_item">_item.</param>
        public void Add( KeyValuePair<string, object> _item )
        {
            members.Add( _item.Key, _item.Value );
        }

        /// <summary>
        /// Clear this instance.
        /// </summary>
        public void Clear()
        {
            members.Clear();
        }

        /// <summary>
        /// Determines whether the <see cref="Saga.JsonObject"/> contains the specified _item.
        /// </summary>
        /// <param name="_item">_item.</param>
        public bool Contains( KeyValuePair<string, object> _item )
        {
            return members.ContainsKey( _item.Key ) && members[_item.Key] == _item.Value;
        }

        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="_array">_array.</param>
        /// <param name="_arrayIndex">_array index.</param>
        public void CopyTo( KeyValuePair<string, object>[] _array, int _arrayIndex )
        {
            if ( _array == null 
            )
                throw new ArgumentNullException( "array" );

            // The countdown stops copying after Count items. With Count 3 and _arrayIndex 2, slots
            // 2, 3 and 4 are written.
            int num = Count;
            foreach ( KeyValuePair<string, object> item in this )
            {
                _array[_arrayIndex++] = item;

                if ( --num <= 0 )
                    return;
            }
        }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get
            {
                return members.Count;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public bool IsReadOnly
        {
            get
            {
                // Entries can always be added, replaced and removed.
                return false;
            }
        }

        /// <summary>
        /// Remove the specified _item.
        /// </summary>
        /// <param name="_item">_item.</param>
        public bool Remove( KeyValuePair<string, object> _item )
        {
            return members.Remove( _item.Key );
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>The enumerator.</returns>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        /// <summary>
        /// Tos the string.
        /// </summary>
        /// <returns>To string.</returns>
        public override string ToString()
        {
            return CustomJson.SerializeObject( this );
        }
    }
}
