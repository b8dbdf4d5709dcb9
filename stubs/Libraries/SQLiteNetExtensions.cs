// Working replacement for SQLiteNetExtensions over sqlite-net: the relationship attributes the
// app's models use and the *WithChildren calls its database code makes. Children are read and
// written through the [ForeignKey] properties and the intermediate table of [ManyToMany].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Attributes
{
    [Flags]
    public enum CascadeOperation
    {
        None = 0,
        CascadeRead = 1,
        CascadeInsert = 2,
        CascadeDelete = 4,
        All = CascadeRead | CascadeInsert | CascadeDelete
    }

    /// <summary>Marks a navigation property; derives from Ignore so sqlite-net maps no column for it.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class RelationshipAttribute : IgnoreAttribute
    {
        protected RelationshipAttribute(string foreignKey, string inverseForeignKey, string inverseProperty)
        {
            ForeignKey = foreignKey;
            InverseForeignKey = inverseForeignKey;
            InverseProperty = inverseProperty;
        }

        public string ForeignKey { get; }
        public string InverseForeignKey { get; }
        public string InverseProperty { get; }
        public CascadeOperation CascadeOperations { get; set; }
        public bool ReadOnly { get; set; }

        internal bool IsCascadeRead => CascadeOperations.HasFlag(CascadeOperation.CascadeRead);
        internal bool IsCascadeInsert => CascadeOperations.HasFlag(CascadeOperation.CascadeInsert);
    }

    public class OneToManyAttribute : RelationshipAttribute
    {
        public OneToManyAttribute(string inverseForeignKey = null, string inverseProperty = null) : base(null, inverseForeignKey, inverseProperty) { }
    }

    public class ManyToOneAttribute : RelationshipAttribute
    {
        public ManyToOneAttribute(string foreignKey = null, string inverseProperty = null) : base(foreignKey, null, inverseProperty) { }
    }

    public class OneToOneAttribute : RelationshipAttribute
    {
        public OneToOneAttribute(string foreignKey = null, string inverseProperty = null) : base(foreignKey, null, inverseProperty) { }
    }

    public class ManyToManyAttribute : RelationshipAttribute
    {
        public ManyToManyAttribute(Type intermediateType, string inverseForeignKey = null, string inverseProperty = null) : base(null, inverseForeignKey, inverseProperty)
        {
            IntermediateType = intermediateType;
        }

        public Type IntermediateType { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : IndexedAttribute
    {
        public ForeignKeyAttribute(Type foreignType)
        {
            ForeignType = foreignType;
        }

        public Type ForeignType { get; }
    }
}

namespace SQLiteNetExtensions.Extensions
{
    /// <summary>
    /// Only GetWithChildren and GetChildren exist in this stub. The SQLiteNetExtensions
    /// ReadOperations class also offers GetAllWithChildren and FindWithChildren.
    /// </summary>
    public static class ReadOperations
    {
        /// <summary>
        /// Loads the element by primary key and all its relationships. With recursive, children
        /// are followed further through relationships marked CascadeRead.
        /// </summary>
        public static T GetWithChildren<T>(this SQLiteConnection conn, object pk, bool recursive = false) where T : new()
        {
            var element = conn.Get<T>(pk);
            conn.GetChildren(element, recursive);
            return element;
        }

        public static void GetChildren<T>(this SQLiteConnection conn, T element, bool recursive = false)
        {
            Relations.Load(conn, element, false, recursive, new Dictionary<(Type, object), object>());
        }
    }

    /// <summary>
    /// Only UpdateWithChildren and InsertOrReplaceAllWithChildren exist in this stub. The library's
    /// WriteOperations class also has InsertWithChildren, InsertOrReplaceWithChildren,
    /// InsertAllWithChildren and the Delete calls, so CascadeDelete takes no effect here.
    /// </summary>
    public static class WriteOperations
    {
        /// <summary>
        /// Writes the element's foreign keys from its loaded relationships, updates its row, points
        /// the foreign keys of its one-to-many children at it and rewrites its many-to-many rows.
        /// </summary>
        public static void UpdateWithChildren(this SQLiteConnection conn, object element)
        {
            Relations.RefreshForeignKeys(conn, element);
            conn.Update(element);
            Relations.UpdateInverseForeignKeys(conn, element);
        }

        public static void InsertOrReplaceAllWithChildren(this SQLiteConnection conn, IEnumerable elements, bool recursive = false)
        {
            var done = new HashSet<object>();
            conn.RunInTransaction(() =>
            {
                foreach (var element in elements)
                    Relations.Insert(conn, element, recursive, done);
            });
        }
    }

    internal static class Relations
    {
        internal static void Load(SQLiteConnection conn, object element, bool onlyCascade, bool recursive, Dictionary<(Type, object), object> cache)
        {
            if (element == null) return;
            var type = element.GetType();
            cache[(type, PrimaryKey(conn, element))] = element;

            foreach (var (property, attribute) in RelationshipProperties(type))
            {
                if (onlyCascade && !attribute.IsCascadeRead) continue;
                var loaded = new List<object>();
                var value = LoadValue(conn, element, property, attribute, cache, loaded);
                property.SetValue(element, value);
                if (!recursive || !attribute.IsCascadeRead) continue;
                foreach (var child in loaded)
                    Load(conn, child, true, true, cache);
            }
        }

        private static object LoadValue(SQLiteConnection conn, object element, PropertyInfo property, RelationshipAttribute attribute, Dictionary<(Type, object), object> cache, List<object> loaded)
        {
            var type = element.GetType();
            var pk = PrimaryKey(conn, element);

            if (attribute is ManyToManyAttribute manyToMany)
            {
                var targetType = ElementType(property.PropertyType);
                var intermediate = conn.GetMapping(manyToMany.IntermediateType);
                var originKey = ForeignKeyTo(manyToMany.IntermediateType, type, manyToMany.InverseForeignKey);
                var targetKey = ForeignKeyTo(manyToMany.IntermediateType, targetType, null, originKey);
                var target = conn.GetMapping(targetType);
                var rows = conn.Query(target,
                    $"SELECT t.* FROM \"{target.TableName}\" t JOIN \"{intermediate.TableName}\" i ON i.\"{Column(intermediate, targetKey)}\" = t.\"{target.PK.Name}\" WHERE i.\"{Column(intermediate, originKey)}\" = ?",
                    pk);
                return ToList(property.PropertyType, rows.Select(r => Cached(conn, r, cache, loaded)));
            }

            if (attribute is OneToManyAttribute)
            {
                var childType = ElementType(property.PropertyType);
                var inverseKey = ForeignKeyTo(childType, type, attribute.InverseForeignKey);
                var child = conn.GetMapping(childType);
                var rows = conn.Query(child, $"SELECT * FROM \"{child.TableName}\" WHERE \"{Column(child, inverseKey)}\" = ?", pk);
                var children = rows.Select(r => Cached(conn, r, cache, loaded)).ToList();
                var inverse = InverseProperty(childType, type, attribute.InverseProperty);
                if (inverse != null)
                    children.ForEach(c => inverse.SetValue(c, element));
                return ToList(property.PropertyType, children);
            }

            var foreignKey = ForeignKeyTo(type, property.PropertyType, attribute.ForeignKey, null, false);
            var mapping = conn.GetMapping(property.PropertyType);
            if (foreignKey != null)
            {
                // ManyToOne, or OneToOne holding the key itself.
                var key = foreignKey.GetValue(element);
                if (key == null) return null;
                if (cache.TryGetValue((property.PropertyType, key), out var hit)) return hit;
                var row = conn.Find(key, mapping);
                if (row != null) loaded.Add(row);
                return row;
            }

            // OneToOne whose key lives on the other side.
            var otherKey = ForeignKeyTo(property.PropertyType, type, attribute.InverseForeignKey);
            var other = conn.Query(mapping, $"SELECT * FROM \"{mapping.TableName}\" WHERE \"{Column(mapping, otherKey)}\" = ? LIMIT 1", pk).FirstOrDefault();
            if (other == null) return null;
            other = Cached(conn, other, cache, loaded);
            InverseProperty(property.PropertyType, type, attribute.InverseProperty)?.SetValue(other, element);
            return other;
        }

        internal static void Insert(SQLiteConnection conn, object element, bool recursive, HashSet<object> done)
        {
            if (element == null || !done.Add(element)) return;
            RefreshForeignKeys(conn, element);
            conn.InsertOrReplace(element);
            if (recursive)
            {
                foreach (var (property, attribute) in RelationshipProperties(element.GetType()))
                {
                    if (!attribute.IsCascadeInsert || attribute is ManyToOneAttribute) continue;
                    var value = property.GetValue(element);
                    if (value is IEnumerable list)
                        foreach (var child in list) Insert(conn, child, true, done);
                    else if (value != null && ForeignKeyTo(element.GetType(), property.PropertyType, attribute.ForeignKey, null, false) == null)
                        Insert(conn, value, true, done);
                }
            }
            UpdateInverseForeignKeys(conn, element);
        }

        internal static void RefreshForeignKeys(SQLiteConnection conn, object element)
        {
            var type = element.GetType();
            foreach (var (property, attribute) in RelationshipProperties(type))
            {
                if (attribute.ReadOnly || !(attribute is ManyToOneAttribute || attribute is OneToOneAttribute)) continue;
                var foreignKey = ForeignKeyTo(type, property.PropertyType, attribute.ForeignKey, null, false);
                var destination = property.GetValue(element);
                if (foreignKey != null && destination != null)
                    foreignKey.SetValue(element, PrimaryKey(conn, destination));
            }
        }

        internal static void UpdateInverseForeignKeys(SQLiteConnection conn, object element)
        {
            var type = element.GetType();
            var pk = PrimaryKey(conn, element);
            foreach (var (property, attribute) in RelationshipProperties(type))
            {
                if (attribute.ReadOnly) continue;
                var value = property.GetValue(element);

                if (attribute is ManyToManyAttribute manyToMany)
                {
                    if (value == null) continue;
                    var intermediate = conn.GetMapping(manyToMany.IntermediateType);
                    var originKey = ForeignKeyTo(manyToMany.IntermediateType, type, manyToMany.InverseForeignKey);
                    var targetKey = ForeignKeyTo(manyToMany.IntermediateType, ElementType(property.PropertyType), null, originKey);
                    var targets = ((IEnumerable)value).Cast<object>().Select(t => PrimaryKey(conn, t)).Distinct().ToList();
                    var existing = conn.Query(intermediate, $"SELECT * FROM \"{intermediate.TableName}\" WHERE \"{Column(intermediate, originKey)}\" = ?", pk)
                        .Select(targetKey.GetValue).ToList();
                    foreach (var stale in existing.Where(e => !targets.Contains(e)))
                        conn.Execute($"DELETE FROM \"{intermediate.TableName}\" WHERE \"{Column(intermediate, originKey)}\" = ? AND \"{Column(intermediate, targetKey)}\" = ?", pk, stale);
                    foreach (var missing in targets.Where(t => !existing.Contains(t)))
                    {
                        var row = Activator.CreateInstance(manyToMany.IntermediateType);
                        originKey.SetValue(row, pk);
                        targetKey.SetValue(row, missing);
                        conn.Insert(row);
                    }
                }
                else if (attribute is OneToManyAttribute)
                {
                    if (value == null) continue;
                    var childType = ElementType(property.PropertyType);
                    var child = conn.GetMapping(childType);
                    var inverseKey = ForeignKeyTo(childType, type, attribute.InverseForeignKey);
                    var children = ((IEnumerable)value).Cast<object>().ToList();
                    children.ForEach(c => inverseKey.SetValue(c, pk));
                    var ids = children.Select(c => child.PK.GetValue(c)).ToList();
                    var keep = string.Join(",", ids.Select(_ => "?"));
                    conn.Execute($"UPDATE \"{child.TableName}\" SET \"{Column(child, inverseKey)}\" = NULL WHERE \"{Column(child, inverseKey)}\" = ?" +
                                 (ids.Count > 0 ? $" AND \"{child.PK.Name}\" NOT IN ({keep})" : ""), new[] { pk }.Concat(ids).ToArray());
                    foreach (var id in ids)
                        conn.Execute($"UPDATE \"{child.TableName}\" SET \"{Column(child, inverseKey)}\" = ? WHERE \"{child.PK.Name}\" = ?", pk, id);
                }
                else if (attribute is OneToOneAttribute && value != null && ForeignKeyTo(type, property.PropertyType, attribute.ForeignKey, null, false) == null)
                {
                    var other = conn.GetMapping(property.PropertyType);
                    var otherKey = ForeignKeyTo(property.PropertyType, type, attribute.InverseForeignKey);
                    otherKey.SetValue(value, pk);
                    conn.Execute($"UPDATE \"{other.TableName}\" SET \"{Column(other, otherKey)}\" = ? WHERE \"{other.PK.Name}\" = ?", pk, other.PK.GetValue(value));
                }
            }
        }

        private static object Cached(SQLiteConnection conn, object row, Dictionary<(Type, object), object> cache, List<object> loaded)
        {
            var key = (row.GetType(), PrimaryKey(conn, row));
            if (cache.TryGetValue(key, out var hit)) return hit;
            loaded.Add(row);
            return row;
        }

        private static object PrimaryKey(SQLiteConnection conn, object element)
        {
            var pk = conn.GetMapping(element.GetType()).PK ?? throw new InvalidOperationException($"{element.GetType().Name} has no primary key");
            return pk.GetValue(element);
        }

        private static IEnumerable<(PropertyInfo, RelationshipAttribute)> RelationshipProperties(Type type) =>
            type.GetProperties()
                .Select(p => (p, p.GetCustomAttribute<RelationshipAttribute>(true)))
                .Where(t => t.Item2 != null);

        /// <summary>
        /// The property of <paramref name="owner"/> marked [ForeignKey] to <paramref name="target"/>
        /// (or named <paramref name="name"/>).
        /// </summary>
        private static PropertyInfo ForeignKeyTo(Type owner, Type target, string name, PropertyInfo except = null, bool required = true)
        {
            var property = name != null
                ? owner.GetProperty(name)
                : owner.GetProperties().FirstOrDefault(p => p != except && p.GetCustomAttribute<ForeignKeyAttribute>()?.ForeignType == target);
            if (property == null && required)
                throw new InvalidOperationException($"No foreign key in {owner.Name} to {target.Name}");
            return property;
        }

        private static PropertyInfo InverseProperty(Type owner, Type target, string name) =>
            name != null
                ? owner.GetProperty(name)
                : owner.GetProperties().FirstOrDefault(p => p.PropertyType == target
                    && (p.GetCustomAttribute<ManyToOneAttribute>() != null || p.GetCustomAttribute<OneToOneAttribute>() != null));

        private static string Column(TableMapping mapping, PropertyInfo property) => mapping.FindColumnWithPropertyName(property.Name).Name;

        private static Type ElementType(Type listType) =>
            listType.IsArray ? listType.GetElementType() : listType.GetGenericArguments().Single();

        private static object ToList(Type listType, IEnumerable<object> items)
        {
            var elementType = ElementType(listType);
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            foreach (var item in items) list.Add(item);
            if (!listType.IsArray) return list;
            var array = Array.CreateInstance(elementType, list.Count);
            list.CopyTo(array, 0);
            return array;
        }
    }
}
