/*
 * Represents an application version as three integers built directly, from a dotted string, or
 * from a file's version resource, and orders versions numerically part by part. AutoUpdate uses
 * these comparisons to decide whether a downloaded or recorded version is newer than the running
 * one.
 */
using System;
using System.Diagnostics;
namespace DorteNo
{
    public partial class AutoUpdate
    {
        /// <summary>
        /// A three-part version compared part by part: major, then minor, then build.
        /// </summary>
        public class VersionInfo
        {
            public int Major { get; private set; }

            public int Minor { get; private set; }

            public int Build { get; private set; }

            public VersionInfo(int major, int minor, int build)
            {
                Major = major;
                Minor = minor;
                Build = build;
            }

            public VersionInfo(string version)
            {
                if (!string.IsNullOrEmpty(version))
                {
                    var array = version.Split('.');
                    Major = GetIntOrZero(array[0]);
                    Minor = array.Length > 1 ? GetIntOrZero(array[1]) : 0;
                    Build = array.Length > 2 ? GetIntOrZero(array[2]) : 0;
                }
            }

            /// <summary>
            /// A null argument gives 0.0.0; only the file major, minor and build parts are used.
            /// </summary>
            public VersionInfo(FileVersionInfo version)
            {
                if (version != null)
                {
                    Major = version.FileMajorPart;
                    Minor = version.FileMinorPart;
                    Build = version.FileBuildPart;
                }
            }

            private int GetIntOrZero(string s)
            {
                var result = 0;
                if (!int.TryParse(s, out result))
                {
                    return 0;
                }
                return result;
            }

            /// <summary>
            /// Two versions are equal when each part matches; Equals and the comparison operators
            /// all use Compare.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is VersionInfo && Compare(this, (VersionInfo)obj) == 0)
                {
                    return true;
                }
                return false;
            }

            public override int GetHashCode()
            {
                // Shifts pack the parts into one int, e.g. 1.2.3 gives 65536 + 512 + 3 = 66051;
                // equal versions always produce equal hashes, matching Equals.
                return (Major << 16) + (Minor << 8) + Build;
            }

            /// <summary>
            /// The first part that differs decides, and parts compare as numbers, so 1.10.0 is
            /// greater than 1.9.5 because 10 &gt; 9 at the minor part.
            /// </summary>
            private static int Compare(VersionInfo v1, VersionInfo v2)
            {
                if (v1.Major != v2.Major)
                {
                    return v1.Major.CompareTo(v2.Major);
                }
                if (v1.Minor != v2.Minor)
                {
                    return v1.Minor.CompareTo(v2.Minor);
                }
                return v1.Build.CompareTo(v2.Build);
            }

            public override string ToString()
            {
                return $"{Major}.{Minor}.{Build}";
            }

            /// <summary>
            /// Every ordering operator returns false when either side is null, so for a null
            /// operand both a &gt;= b and a &lt; b are false.
            /// </summary>
            public static bool operator >(VersionInfo v1, VersionInfo v2)
            {
                if (v1 == null || v2 == null)
                {
                    return false;
                }
                return Compare(v1, v2) > 0;
            }

            public static bool operator <(VersionInfo v1, VersionInfo v2)
            {
                if (v1 == null || v2 == null)
                {
                    return false;
                }
                return Compare(v1, v2) < 0;
            }

            public static bool operator >=(VersionInfo v1, VersionInfo v2)
            {
                if (v1 == null || v2 == null)
                {
                    return false;
                }
                return Compare(v1, v2) >= 0;
            }

            public static bool operator <=(VersionInfo v1, VersionInfo v2)
            {
                if (v1 == null || v2 == null)
                {
                    return false;
                }
                return Compare(v1, v2) <= 0;
            }
        }
    }
}
