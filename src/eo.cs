#pragma warning disable 109
unsafe public partial struct eo
{
}
