using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AppV_DefConGroups
{
    /// <summary> Holds the data structure for Current Package Assignments in the Default App-V Client Configuration group </summary>
    public class CurrentItem
    {
        /// <summary>
        /// Public backing field for AnyVersion; writing it directly bypasses the setter and leaves
        /// the version fields unchanged.
        /// </summary>
        public bool _anyversion;

        /// <summary>
        /// Gets and Sets the image for the package Icon
        /// </summary>
        public ImageSource Icon { get; set; }

        /// <summary>
        /// Gets and Sets the Index (Order) of the Assignment in the XML
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Gets and Sets the Package Name for the Current Assignment
        /// </summary>
        public string PackageName { get; set; }

        /// <summary>
        /// Gets and Sets the Package Id for the Current Assignment
        /// </summary>
        public string PackageId { get; set; }

        /// <summary>
        /// Gets and Sets the Package VersionId for the Current Assignment
        /// </summary>
        public string PackageVersionId { get; set; }

        /// <summary>
        /// Gets and Sets the Package Version for the Current Assignment
        /// </summary>
        public string PackageVersion { get; set; }

        /// <summary>
        /// Gets and Sets whether the Current Assignment package version is Latest
        /// </summary>
        public bool IsLatest { get; set; }

        /// <summary>
        /// Gets and Sets the image for the lastest nudge
        /// </summary>
        public ImageSource LatestImage { get; set; }

        /// <summary>
        /// Creates a new instance of the CurrentItem
        /// </summary>
        /// <param name="order">Package Order Number</param>
        /// <param name="name">Package Name</param>
        /// <param name="PkgId">Package ID</param>
        /// <param name="PkgVerId">Package Version Id</param>
        /// <param name="PkgVer">Package Version</param>
        /// <param name="icon">Icon</param>
        /// <param name="isLatest">Whether the Package is latest</param>
        /// <param name="img">Latest nudge image</param>
        /// <param name="isoptional">Whether the assignment is Optional (Do Not Install)</param>
        public CurrentItem(int order, string name, string PkgId, string PkgVerId, string PkgVer, ImageSource icon, bool isLatest, ImageSource img, bool isoptional)
        {
            _anyversion = false;
            PackageName = name;
            PackageId = PkgId;
            PackageVersionId = PkgVerId;
            // Assigned before the wildcard check below so that AnyVersion can overwrite these two
            // values; moving these lines after the check would undo the wildcard.
            PackageVersion = PkgVer;
            // A null or "*" version is treated as a wildcard; the setter then replaces
            // PackageVersionId with "*" as well, so a real version Id passed in is discarded.
            // Equals is only reached when PkgVer is not null.
            if (PkgVer == null || PkgVer.Equals("*"))
            {
                AnyVersion = true;
            }
            // Order, icon, flags and the latest image are set after the wildcard check; none of
            // them depend on it.
            Order = order;
            Icon = icon;
            IsOptional = isoptional;
            IsLatest = isLatest;
            LatestImage = img;
        }

        /// <summary>
        /// Increments the package Order variable (Updated depends on where the assignment is in the XML)
        /// </summary>
        public void Inc()
        {
            // No bounds are checked here or in Dec, so keeping Order in step with the assignment's
            // position is left to the caller; for example Dec on Order 0 gives -1.
            Order++;
        }

        /// <summary>
        /// Decreases the package Order variable (Updated depends on where the assignment is in the XML)
        /// </summary>
        public void Dec()
        {
            Order--;
        }

        /// <summary>
        /// Gets and Sets whether the CurrentAssignment has Optional Assigned (Do Not Install option)
        /// </summary>
        public bool IsOptional { get; set; }

        /// <summary>
        /// Gets and Sets whether the assignment should have automatic AnyVersion functionality enabled.
        /// WARNING: If AnyVersion==TRUE, PackageVersionId is set to "*" AND PackageVersion is set to "*" when AnyVersion is enabled.
        /// </summary>
        public bool AnyVersion
        {
            get
            {
                return _anyversion;
            }
            set
            {
                // Setting false leaves the existing "*" values in place rather than restoring a
                // version, so clearing the flag alone does not give back a concrete version.
                _anyversion = value;
                if (_anyversion)
                {
                    PackageVersionId = "*";
                    PackageVersion = "*";
                }
            }
        }
    }
}
