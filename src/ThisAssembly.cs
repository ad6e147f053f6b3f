/// <summary>
/// Compile-time constants for the assembly's versions, name, title, build configuration and root
/// namespace, usable as literals without reading assembly attributes at runtime.
/// </summary>
internal static class ThisAssembly
{
    internal const string AssemblyVersion = "8.0.0.0";
    internal const string AssemblyFileVersion = "10.7.2205.48010";
    internal const string AssemblyInformationalVersion = "10.7.2205" + "+g" + "8abbcea18f";
    internal const string AssemblyName = "AgentUtil";
    internal const string AssemblyTitle = "AgentUtil";
    internal const string AssemblyConfiguration = "ReleaseIBM";
    internal const string RootNamespace = "AgentUtil";
}
