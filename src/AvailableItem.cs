using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AppV_DefConGroups
{
    /// <summary>
    /// This class holds a data structure for Packages that are available to be assigned to the Default Configuration Group
    /// </summary>
    public class AvailableItem
    {
        /// <summary>
        /// Public backing field for AnyVersion; writing it directly skips the wildcard assignment
        /// done by the setter.
        /// </summary>
        public bool _anyversion;

        /// <summary>
        /// Gets and Sets the image for the package Icon 
        /// </summary>
        public ImageSource Icon { get; set; }

        /// <summary>
        /// Gets and Sets whether the package is "available", which identifies whether Default Configuration will consider the package during package addition
        /// </summary>
        public bool IsAvailable { get; set; }

        /// <summary>
        /// Gets and Sets the package name
        /// </summary>
        public string PackageName { get; set; }

        /// <summary>
        /// Gets and Sets the AppV Package Id
        /// </summary>
        public string PackageId { get; set; }

        /// <summary>
        /// Gets and Sets the AppV Package Version Id
        /// </summary>
        public string PackageVersionId { get; set; }

        /// <summary>
        /// Gets and Sets the AppV Package Version string
        /// </summary>
        public string PackageVersion { get; set; }

        /// <summary>
        /// Gets and Sets the image for the lastest nudge
        /// </summary>
        public ImageSource LatestImage { get; set; }

        /// <summary>
        /// Creates a new instance of the AvailableItem
        /// </summary>
        /// <param name="name">App-V Package Name</param>
        /// <param name="PkgId">App-V Package Id</param>
        /// <param name="PkgVerId">App-V Package Version Id</param>
        /// <param name="PkgVer">App-V Package Version</param>
        /// <param name="icon">Package Icon Image</param>
        /// <param name="isAvail">Is the Package Available for Installation to Clients?</param>
        /// <param name="isoptional">Is the Package an Optional part of the Default Configuration Group</param>
        public AvailableItem(string name, string PkgId, string PkgVerId, string PkgVer, ImageSource icon = null, bool isAvail = true, bool isoptional = false)
        {
            // The constructor never switches AnyVersion on, even when PkgVer is "*" or null; the
            // version fields keep exactly what was passed in.
            _anyversion = false;
            Icon = icon;
            PackageName = name;
            PackageId = PkgId;
            PackageVersionId = PkgVerId;
            PackageVersion = PkgVer;
            // Optional and available flags come from the defaults unless supplied: available true,
            // optional false.
            IsOptional = isoptional;
            IsAvailable = isAvail;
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
                // Clearing AnyVersion leaves both version fields at "*"; the earlier version
                // values are not restored, so callers must set them again if they need them.
                _anyversion = value;
                // Setting true overwrites any version already stored, so assigning
                // PackageVersionId or PackageVersion after this line replaces the wildcard while
                // the flag stays true.
                if (_anyversion)
                {
                    PackageVersionId = "*";
                    PackageVersion = "*";
                }
            }
        }
    }
}
