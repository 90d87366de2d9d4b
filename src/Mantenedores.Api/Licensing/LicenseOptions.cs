namespace Mantenedores.Api.Licensing;

/// <summary>Activation key of the plan.</summary>
public sealed class LicenseOptions
{
    /// <summary>
    /// Configuration section name, so the key binds from License:Key.
    /// </summary>
    public const string Section = "License";
    public string Key { get; set; } = "";
}
