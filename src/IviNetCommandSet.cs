namespace Keysight.CommandExpert.Sources.IviNet
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using Keysight.CommandExpert.Common;
    using Keysight.CommandExpert.InstrumentAbstraction;

    /// <summary>An IVI.NET driver of the IVI configuration store, as a command set.</summary>
    public class IviNetCommandSet : ICommandSet
    {
        /// <summary>Constructor. Loads the driver class; Type stays null when it cannot be loaded.</summary>
        /// <param name="module">The configuration store's software module of the driver.</param>
        public IviNetCommandSet(IviSoftwareModule module)
        {
            Name = module.Name;
            AssemblyPath = module.ModulePath;
            AssemblyQualifiedClassName = module.AssemblyQualifiedClassName;
            ShortName = string.Concat(Name.Split(Path.GetInvalidFileNameChars()));

            // The same class gives the same id in every run, so sequences keep finding the driver.
            using (var md5 = MD5.Create())
            {
                Guid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(AssemblyQualifiedClassName))).ToString();
            }

            try
            {
                Type = Assembly.LoadFrom(AssemblyPath).GetType(IviNetHelper.GetTypeName(AssemblyQualifiedClassName));
            }
            catch (Exception ex)
            {
                this.LogWarn(string.Format("Failed to load driver class {0}: {1}", AssemblyQualifiedClassName, ex.Message));
            }
        }

        /// <summary>Gets the folder that keeps the help documents of installed drivers.</summary>
        public static string CacheDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IviNetSource", "Cache"); }
        }

        public string Name { get; private set; }

        /// <summary>Gets the name of the driver's folder in the cache.</summary>
        public string ShortName { get; private set; }

        public string Guid { get; private set; }

        /// <summary>Gets the name of the source manager the command set belongs to.</summary>
        public string SourceManager
        {
            get { return IviNetSourceManager.Instance.Name; }
        }

        /// <summary>Gets the driver class, or null when it cannot be loaded.</summary>
        public Type Type { get; private set; }

        public string AssemblyPath { get; private set; }

        public string AssemblyQualifiedClassName { get; private set; }

        /// <summary>Creates the help document finder of the driver: its CHM first, then its NDoc pages.</summary>
        /// <param name="cacheDir">The folder that keeps the help documents.</param>
        public IHelpDocFinder CreateHelpDocFinder(string cacheDir)
        {
            var baseDir = Path.Combine(cacheDir, ShortName);
            return new ChainHelpDocFinder(new List<IHelpDocFinder>
            {
                new KTHelpDocFinder(baseDir, AssemblyPath),
                new NDocHelpDocFinder(baseDir, AssemblyPath)
            });
        }
    }
}
