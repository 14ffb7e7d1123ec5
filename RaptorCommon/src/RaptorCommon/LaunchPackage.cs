/*
 * Describes a program to launch: working directory, program directory, program name, arguments and
 * package type. ToString joins these five fields with a caret in the same order that the array
 * constructor reads them back. An unrecognized type string becomes Unknown.
 */
using System;

namespace RaptorCommon
{
    public class LaunchPackage
    {
        public enum PackageTypes { DriverInstall, UpdateInstall, Unknown };

        public const char PackageDelimiter = '^';
        public PackageTypes PackageType;
        public string WorkingDirectory;
        public string ProgramDirectory;
        public string ProgramName;
        public string Arguments;
        /// <summary>
        /// Matches the five fields read by the array constructor and written by ToString.
        /// </summary>
        public const int NumFields = 5;

        public LaunchPackage()
        {
        }

        /// <summary>
        /// Missing trailing entries leave their fields null. With fewer than five entries,
        /// PackageType keeps its default value, DriverInstall, the first enum member, not Unknown.
        /// </summary>
        public LaunchPackage(String[] args)
        {
            if (args == null)
                return;
            if (args.Length > 0)
                WorkingDirectory = args[0];
            if (args.Length > 1)
                ProgramDirectory = args[1];
            if (args.Length > 2)
                ProgramName = args[2];
            if (args.Length > 3)
                Arguments = args[3];
            if (args.Length > 4)
                PackageType = ParsePackage(args[4]); 
        }

        public override string ToString()
        {
            // This changes the object itself: after the call, WorkingDirectory holds
            // ProgramDirectory.
            if(String.IsNullOrEmpty(WorkingDirectory))
            {
                WorkingDirectory = ProgramDirectory;
            }

            // For example, an empty working directory, "C:\app", "setup.exe", "/s" and
            // UpdateInstall give "C:\app^C:\app^setup.exe^/s^UpdateInstall". A null Arguments
            // becomes an empty field.
            return WorkingDirectory + PackageDelimiter +  ProgramDirectory + PackageDelimiter + ProgramName + PackageDelimiter + Arguments + PackageDelimiter + PackageType.ToString();
        }

        private PackageTypes ParsePackage(string package)
        {
            // The match is exact and case-sensitive, so "updateinstall" becomes Unknown.
            if (PackageTypes.DriverInstall.ToString() == package)
            {
                return PackageTypes.DriverInstall;
            }
            else if (PackageTypes.UpdateInstall.ToString() == package)
            {
                return PackageTypes.UpdateInstall;
            }
            else
            {
                return PackageTypes.Unknown;
            }
        }

    }
}
