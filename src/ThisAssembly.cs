using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.146.9529")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "2.0.1.53752";
    internal const string AssemblyInformationalVersion = "2.0.1+d1f876e0b7";
    internal const string AssemblyName = "Resto.Front.Api.GlobalPayEU";
    internal const string AssemblyTitle = "Resto.Front.Api.GlobalPayEU";
    internal const string AssemblyVersion = "2.0.1.53752";
    internal const string GitCommitId = "d1f876e0b74bf363f9dfcea69ee552763f2f95c5";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Resto.Front.Api.GlobalPayEU";

    internal static readonly DateTime GitCommitDate = new DateTime(638675214700000000, DateTimeKind.Utc);
}
