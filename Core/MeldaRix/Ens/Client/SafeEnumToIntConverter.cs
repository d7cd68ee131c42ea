using System;
using MeldaRix.Api.Client.Models;
using Newtonsoft.Json;

namespace MeldaRix.Ens.Client
{
    // A Safe Enum can act holding either a Value or an object. In case enum deserialization fails, only Value will be set
    internal class SafeEnumToIntConverter : JsonConverter
    {
        //  we can only convert SafeEnum types
        public override bool CanConvert(Type objectType)
        {
            return IsSafeEnumType(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (!IsSafeEnumType(objectType))
            {
                return null;
            }
            // The SafeEnum type must have a parameterless constructor; otherwise null is returned
            // instead of an instance.
            ISafeEnum instance = Activator.CreateInstance(objectType) as ISafeEnum;
            if (instance == null)
            {
                return null;
            }

           //  Since we can convert SafeEnums only, we are sure to get only types that fuflill the requirements of SafeEnum
            Type enumType = objectType.GetGenericArguments()[0];

            switch(reader.TokenType)
            {
                case JsonToken.String:
                    string strValue = reader.Value as string;
                    if (strValue != null)
                    { 
                        try
                        {
                            // Parsing ignores case, so "deleted" and "Deleted" give the same
                            // member; an unknown name is kept as raw text in Value.
                            instance.Object = Enum.Parse(enumType, strValue, true);
                        }
                        catch
                        {
                            instance.Value = strValue;
                        }
                    }
                    break;
                // A null token leaves both Object and Value unset, which stands for an unknown
                // value.
                case JsonToken.Null:  //  null to be considered as unknown value
                    break;
                case JsonToken.Integer:
                    // Json.NET usually reads integers as long, so a long within the int range is
                    // narrowed here; other values leave the instance unset.
                    int? numValue = reader.Value is long && (long)reader.Value >= int.MinValue && (long)reader.Value <= int.MaxValue
                        ? (int?)(int)(long)reader.Value
                        : reader.Value as int?;
                    if (numValue != null)
                    {
                        try
                        {
                            instance.Object = numValue.Value;
                        }
                        catch
                        {
                            
                        }
                    }
                    break;
                default:
                    break;
            }

            

            return instance;
        }

        // Write SafeEnum agaist an int based JSON backend
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Type t = value.GetType();

            if (!IsSafeEnumType(t))
            {
                writer.WriteNull();
                return;
            }

            ISafeEnum instance = value as ISafeEnum;

            // Only Value is written out; an instance that has Object but no Value is written as
            // null.
            if (instance != null  && instance.Value != null)
            {
                Type enumType = t.GetGenericArguments()[0];
                try
                {
                    // Writes the parsed enum member, so an unrecognised Value ends up as JSON
                    // null.
                    writer.WriteValue(Enum.Parse(enumType, instance.Value, true));
                }
                catch
                {
                    writer.WriteNull();
                }
            }
            else
            {
                writer.WriteNull();
            }
        }

        // Check, whether t is of type SafeEnum
        private bool IsSafeEnumType(Type t)
        {
            // Only closed SafeEnum<T> types pass this check, which makes the generic argument read
            // below always present.
            return t.IsGenericType &&
                   t.GetGenericTypeDefinition() == typeof(SafeEnum<>);
        }
    }
}
