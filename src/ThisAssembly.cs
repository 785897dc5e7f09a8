using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;


// ReSharper disable ConditionIsAlwaysTrueOrFalse
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.139.59561")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    /// <summary>
    /// The build configuration.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "2.0.9.30271";
    internal const string AssemblyInformationalVersion = "2.0.9+763f064a97";
    internal const string AssemblyName = "Brarovo.Front.Api.UseTogglePlugin";
    internal const string AssemblyTitle = "Brarovo.Front.Api.UseTogglePlugin";
    internal const string AssemblyVersion = "2.0.9.30271";

    /// <summary>
    /// The Git commit ID that the current source reflects.
    /// This will be <c>null</c> if the git repo's data was unavaiable to the MSBuild project.
    /// </summary>
    internal const string GitCommitId = "763f064a9753fcadb04d3720f2748ce15d84379e";
    /// <summary>
    /// The date of the Git commit that the current source reflects.
    /// This will be <c>default</c> if the git repo's data was unavaiable or unparseable to the MSBuild project.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639262780010000000L, System.DateTimeKind.Utc);

    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Brarovo.Front.Api.UseTogglePlugin";
}
