/// <summary>
/// An empty class; CreateImpl creates one and roots it in the impl.
/// </summary>
internal class CommonApplicationPropertiesBuilder
{
}
