/// <summary>
/// Holds a constructor that only runs Core.Bootstrap.Initialize on creation.
/// </summary>
internal class ILLicenseModule
{
    public ILLicenseModule()
    {
        Core.Bootstrap.Initialize();
    }
}
