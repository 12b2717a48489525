/*
 * Fills the game's static tables from one JSON file in two passes. Load finds every DBCollection
 * property on Globals by reflection, empties its Binding list and creates one bare record per
 * array element with only its Index set. Only after every table exists does it call Fill on each
 * record. Fill sets each JSON member through Value, which converts it to the property's type,
 * looks references up by Index in the built tables and recurses for lists and inline objects.
 */
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using MirDB;

namespace Library
{
    /// <summary>
    /// Loads the game data file (JSON) into Globals' collections. The file holds one array per
    /// collection, named as the Globals property (e.g. "ItemInfoList"). A property whose type has
    /// its own collection (ItemInfo, MapInfo, NPCPage…) is written as that record's Index; any
    /// other class is written inline as an object; Stats as {"Health": 50}; Point/Size as [x, y];
    /// enums by name or number.
    /// </summary>
    public static class GameData
    {
        public static void Load(string path)
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

            // Every collection is emptied and its records created first, so references resolve in any order.
            Dictionary<Type, IList> collections = new Dictionary<Type, IList>();
            List<(object Record, JsonElement Element)> records = new List<(object, JsonElement)>();
            // If a conversion throws later on, the tables already emptied stay that way, holding
            // whatever bare or partly filled records were made before it.
            foreach (PropertyInfo property in typeof(Globals).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                // Only properties typed DBCollection<T> count, and the JSON key is the property's
                // name, so MilestoneTaskInfoList is read from "MilestoneTaskInfoList" although its
                // type is MilestoneInfoTask.
                if (!property.PropertyType.IsGenericType || property.PropertyType.GetGenericTypeDefinition() != typeof(DBCollection<>)) continue;

                Type type = property.PropertyType.GetGenericArguments()[0];
                // Binding is reached by name and cleared in place, not replaced, so code already
                // holding the list sees the new records; a table missing from the file ends up
                // empty.
                IList binding = (IList)property.PropertyType.GetProperty("Binding").GetValue(property.GetValue(null));
                binding.Clear();
                collections[type] = binding;

                if (!document.RootElement.TryGetProperty(property.Name, out JsonElement array)) continue;
                foreach (JsonElement element in array.EnumerateArray())
                {
                    // Records need a public parameterless constructor, and Index is set now so
                    // references from any table can find this record before its other members are
                    // filled.
                    object record = Activator.CreateInstance(type);
                    if (element.TryGetProperty("Index", out JsonElement index) && type.GetProperty("Index") is PropertyInfo indexProperty)
                        indexProperty.SetValue(record, index.GetInt32());
                    binding.Add(record);
                    records.Add((record, element));
                }
            }

            // Second pass: every table already holds all its records, so a reference resolves
            // whichever array comes first in the file.
            foreach ((object record, JsonElement element) in records)
                Fill(record, element, collections);
        }

        private static void Fill(object target, JsonElement element, Dictionary<Type, IList> collections)
        {
            foreach (JsonProperty member in element.EnumerateObject())
            {
                // The lookup is case-sensitive; a member with no writable property of that exact
                // name throws, while properties absent from the JSON keep their constructor
                // values.
                PropertyInfo property = target.GetType().GetProperty(member.Name, BindingFlags.Public | BindingFlags.Instance);
                if (property == null || !property.CanWrite)
                    throw new InvalidDataException($"{target.GetType().Name} has no settable {member.Name}.");
                property.SetValue(target, Value(member.Value, property.PropertyType, collections));
            }
        }

        private static object Value(JsonElement element, Type type, Dictionary<Type, IList> collections)
        {
            if (element.ValueKind == JsonValueKind.Null) return null;
            type = Nullable.GetUnderlyingType(type) ?? type;

            // A reference is the target's Index, found by linear search: with duplicate Indexes
            // the first record wins, and an unknown Index throws.
            if (collections.TryGetValue(type, out IList list))
            {
                int index = element.GetInt32();
                return list.Cast<object>().FirstOrDefault(x => (int)type.GetProperty("Index").GetValue(x) == index)
                    ?? throw new InvalidDataException($"No {type.Name} with Index {index}.");
            }

            if (type.IsEnum)
                return element.ValueKind == JsonValueKind.String ? Enum.Parse(type, element.GetString(), true) : Enum.ToObject(type, element.GetInt64());
            if (type == typeof(string)) return element.GetString();
            if (type == typeof(bool)) return element.GetBoolean();
            if (type == typeof(Point)) return new Point(element[0].GetInt32(), element[1].GetInt32());
            if (type == typeof(Size)) return new Size(element[0].GetInt32(), element[1].GetInt32());
            // Numbers pass through decimal, so a fraction is rounded when the property is an int,
            // and a value outside the property's range throws an OverflowException.
            if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(element.GetDecimal(), type);
            if (type == typeof(DateTime)) return element.GetDateTime();
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(element.GetString());

            if (type == typeof(Stats))
            {
                Stats stats = new Stats();
                foreach (JsonProperty stat in element.EnumerateObject())
                    stats[(Stat)Enum.Parse(typeof(Stat), stat.Name, true)] = stat.Value.GetInt32();
                return stats;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList result = (IList)Activator.CreateInstance(type);
                foreach (JsonElement item in element.EnumerateArray())
                    result.Add(Value(item, type.GetGenericArguments()[0], collections));
                return result;
            }

            // Any other type is built inline from a JSON object and joins no table, so nothing can
            // refer to it by Index.
            object value = Activator.CreateInstance(type);
            Fill(value, element, collections);
            return value;
        }
    }
}
