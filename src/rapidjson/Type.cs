/*
 * Kinds of JSON value, numbered 0 to 6 in declaration order.
 */
namespace rapidjson
{
    public enum Type
    {
        kNullType,
        kFalseType,
        kTrueType,
        kObjectType,
        kArrayType,
        kStringType,
        kNumberType
    }
}
