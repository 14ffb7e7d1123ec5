using System;

namespace RaptorCommon
{
    /// <summary>
    /// Read through ConfigManager.GetCompanyShort, which builds the registry key and data folders
    /// from it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyCompanyShortAttribute : Attribute
    {
        public string Company { get; private set; }

        /// <summary>
        /// Parameterless form leaves Company empty, so the path segment built from it is empty too.
        /// </summary>
        public AssemblyCompanyShortAttribute() : this(String.Empty) { }

        public AssemblyCompanyShortAttribute(string txt)
        {
            Company = txt;
        }
    }
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyCopyrightDateAttribute : Attribute
    {
        public string Date { get; private set; }

        public AssemblyCopyrightDateAttribute() : this(String.Empty) { }

        public AssemblyCopyrightDateAttribute(string txt)
        {
            Date = txt;
        }
    }
}
