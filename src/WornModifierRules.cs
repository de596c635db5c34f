/*
 * Turns an array of SharedData fields into compiled float readers, one per field in the same
 * order. It keeps the last array and its readers for reuse.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace CyriBex.Inventory
{
    /// <summary>Compiles the game's modifier-field reads once per field array.</summary>
    public static class WornModifierRules
    {
        static FieldInfo[] _fields;
        static Func<ItemDrop.ItemData.SharedData, float>[] _readers;

        public static Func<ItemDrop.ItemData.SharedData, float>[] Readers(FieldInfo[] fields)
        {
            // Reuse is by array reference, not contents: a new array holding the same fields
            // compiles again and replaces the cache.
            if (fields == _fields) return _readers;
            var reads = new Func<ItemDrop.ItemData.SharedData, float>[fields.Length];
            var shared = Expression.Parameter(typeof(ItemDrop.ItemData.SharedData), "shared");
            for (int i = 0; i < fields.Length; i++)
                reads[i] = Expression.Lambda<Func<ItemDrop.ItemData.SharedData, float>>(
                    Expression.Field(shared, fields[i]), shared).Compile();
            _readers = reads; _fields = fields;
            return reads;
        }
    }
}
