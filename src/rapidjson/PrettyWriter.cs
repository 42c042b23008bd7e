#pragma warning disable 109
namespace rapidjson
{
    unsafe public partial struct PrettyWriter
    {
    }
}
