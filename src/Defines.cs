/// <summary>
/// Holds the module's name as a compile-time string constant.
/// </summary>
internal struct Defines
{
    public const string ModuleName = "TRANSFER";
}
