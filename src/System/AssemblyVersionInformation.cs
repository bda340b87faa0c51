/*
 * Assembly metadata held as compile-time string constants, internal to the assembly and placed in
 * the System namespace.
 */
namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyCompany = "Y Soft Corporation";
        internal const string AssemblyCopyright = "Copyright © Y Soft Corporation 2023";
        internal const string AssemblyVersion = "1.2.2.124";
        internal const string AssemblyFileVersion = "1.2.2.124";
    }
}
