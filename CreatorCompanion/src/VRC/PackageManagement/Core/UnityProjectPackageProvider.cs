using System.IO;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The packages installed in a project, one folder each under Packages/.
    /// </summary>
    public class UnityProjectPackageProvider
    {
        private readonly string _packagesPath;

        public UnityProjectPackageProvider(string projectPath)
        {
            _packagesPath = Path.Combine(projectPath, "Packages");
        }

        public bool HasPackage(string id)
        {
            return GetPackage(id) != null;
        }

        public VRCPackageManifest GetPackage(string id)
        {
            return Utilities.ReadManifest(Path.Combine(_packagesPath, id));
        }
    }
}
