/*
 * STAND-IN for Windows.ApplicationModel.Package (a Windows-only host): the package version is the
 * version of the program that runs.
 */
using System.Reflection;

namespace Windows.ApplicationModel
{
    /// <summary>
    /// Unlike Windows, which reads the version from the package manifest, this stub takes it from
    /// the entry assembly, raising an undefined build or revision (-1) to 0.
    /// </summary>
    public sealed class PackageVersion
    {
        public ushort Major { get; internal set; }
        public ushort Minor { get; internal set; }
        public ushort Build { get; internal set; }
        public ushort Revision { get; internal set; }
    }

    public sealed class PackageId
    {
        public PackageVersion Version { get; internal set; }
    }

    public sealed class Package
    {
        public static Package Current { get; } = Create();

        public PackageId Id { get; private set; }

        private static Package Create()
        {
            var version = (Assembly.GetEntryAssembly() ?? typeof(Package).Assembly).GetName().Version;
            return new Package
            {
                Id = new PackageId
                {
                    Version = new PackageVersion { Major = (ushort)version.Major, Minor = (ushort)version.Minor, Build = (ushort)global::System.Math.Max(0, version.Build), Revision = (ushort)global::System.Math.Max(0, version.Revision) }
                }
            };
        }
    }
}
