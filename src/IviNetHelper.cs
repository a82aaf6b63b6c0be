namespace Keysight.CommandExpert.Sources.IviNet
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using Microsoft.Win32;

    /// <summary>Finds the IVI shared components on this machine and reads driver names and help pages.</summary>
    internal static class IviNetHelper
    {
        /// <summary>The newest Ivi.Driver.dll under the IVI.NET root folder, or null.</summary>
        public static string GetLatestIviDriverPath()
        {
            return GetLatestAssemblyPath("Ivi.Driver.dll");
        }

        /// <summary>The folder of the newest Ivi.Driver.dll.</summary>
        public static string GetLatestIviSharedComponentDir()
        {
            return Path.GetDirectoryName(GetLatestIviDriverPath());
        }

        /// <summary>The newest Ivi.Visa.dll under the IVI.NET root folder, or null when there is none.</summary>
        public static string GetLatestIviVisaPath()
        {
            return GetLatestAssemblyPath("Ivi.Visa.dll");
        }

        /// <summary>The folder of the newest Ivi.Visa.dll, or null when there is none.</summary>
        public static string GetLatestIviVisaDir()
        {
            var path = GetLatestIviVisaPath();
            return path == null ? null : Path.GetDirectoryName(path);
        }

        /// <summary>The type part of an assembly-qualified class name: "A.B, Asm, Version=1.0" gives "A.B".</summary>
        public static string GetTypeName(string assemblyQualifiedClassName)
        {
            int comma = assemblyQualifiedClassName.IndexOf(',');
            return (comma < 0 ? assemblyQualifiedClassName : assemblyQualifiedClassName.Substring(0, comma)).Trim();
        }

        /// <summary>The href of the first link in the page whose text is the given text, or null.</summary>
        public static string GetHrefFromHtml(string htmlPath, string text)
        {
            if (!File.Exists(htmlPath))
            {
                return null;
            }

            var match = Regex.Match(File.ReadAllText(htmlPath),
                "<a\\s[^>]*?href\\s*=\\s*\"([^\"]*)\"[^>]*>\\s*" + Regex.Escape(text) + "\\s*</a>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Converts an argument given as text to the type of the parameter or property that takes it;
        /// any other value is passed on as it is.
        /// </summary>
        internal static object ConvertValue(object value, Type type)
        {
            if (type.IsByRef)
            {
                type = type.GetElementType();
            }

            var text = value as string;
            if (text == null || type == typeof(string) || type == typeof(object))
            {
                return value;
            }

            return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string GetLatestAssemblyPath(string fileName)
        {
            var root = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IVI", "IviNetStandardRootDir", null) as string;
            if (root == null || !Directory.Exists(root))
            {
                return null;
            }

            return Directory.GetFiles(root, fileName, SearchOption.AllDirectories)
                .OrderByDescending(f => AssemblyName.GetAssemblyName(f).Version)
                .FirstOrDefault();
        }
    }
}
