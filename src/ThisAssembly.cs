/*
 * Build metadata for this assembly: version and configuration attributes, plus the same values as
 * constants on an internal class so code in the assembly can read them, together with the source
 * commit id and commit time.
 */
using System;
using System.Reflection;

[assembly: AssemblyConfiguration("Release")]
[assembly: AssemblyVersion("4.0.8.45037")]
[assembly: AssemblyFileVersion("4.0.8.45037")]
[assembly: AssemblyInformationalVersion("4.0.8+edaff5d226")]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "4.0.8.45037";
    internal const string AssemblyInformationalVersion = "4.0.8+edaff5d226";
    internal const string AssemblyName = "Ixdalin.MapViewer.Access";
    internal const string AssemblyVersion = "4.0.8.45037";
    internal const string GitCommitId = "edaff5d226ae9598d2cb6e60b647fe991d7c6a21";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = false;
    internal const string RootNamespace = "Ixdalin.MapViewer.Access";

    /// <summary>
    /// The commit time is stored as UTC ticks.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime (637721502490000000, DateTimeKind.Utc);
}
