/*
 * Exposes installed IVI.NET drivers as a command source through one shared manager object that
 * Init registers with ConfigurationManager. Init must run before DocProvider is used, since it
 * builds the documentation search folders. The install, repair, uninstall and load calls all pass
 * through to IviNetInstallOperation, keyed by command set or guid. Instrument details come from a
 * short VISA session that is always closed afterwards.
 */
using System;
using System.Collections.Generic;
using Keysight.CommandExpert.Source.IviNet;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Microsoft.Win32;
using System.IO;
using Keysight.CommandExpert.Sources.IviNet.Properties;

namespace Keysight.CommandExpert.Sources.IviNet
{
    public class IviNetSourceManager : ISourceManager
    {
	    private IviNetSourceManager() {}

	    /// <summary>
	    /// Created on first access and then reused, so Init and any later callers share the same
	    /// object.
	    /// </summary>
	    public static IviNetSourceManager Instance
	    {
		    get
		    {
			    if (null == _instance)
			    {
				    _instance = new IviNetSourceManager();
			    }
			    return _instance;
		    }

	    }

	    /// <summary>
	    /// Stays null until Init has run.
	    /// </summary>
	    public static XmlDocumentationProvider DocProvider
	    {
            get { return _docProvider; }
	    }

	    public static void Init()
	    {
			List<string> pathList = new List<string>();
				
			// Only checked for null here: if the IVI root value is missing, the latest driver
			// folder is left out of the search paths.
			_iviDir = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IVI", "IviNetStandardRootDir", null) as string;
			if (_iviDir != null)
			{
				// The trailing backslash is added because the provider is given folder paths, not
				// file paths.
				string iviDriverDir = Path.GetDirectoryName(IviNetHelper.GetLatestIviDriverPath()) + "\\";
				pathList.Add(iviDriverDir);
			}

			string iviVisaDir = IviNetHelper.GetLatestIviVisaPath();

			if(!String.IsNullOrEmpty(iviVisaDir))
			{
				pathList.Add(Path.GetDirectoryName(iviVisaDir)+"\\");
			}

			_docProvider = new XmlDocumentationProvider(pathList.ToArray());

			ConfigurationManager.RegisterSource(Instance);
	    }

		#region ISourceManager Members


		public String Name
		{
            get { return "IVI.NET"; }
		}


        public CodeGenerationSetting PreviewCodeSetting
        {
            get { return _previewCodeSetting; }
        }


        public ICollection<CodeGenerationSetting> CodeGenerationSettings
        {
            get { return _codeGenSettings; }
        }



        /// <summary>
        /// Throws InvalidOperationException if the session fails to open; no attributes are read.
        /// Returns a placeholder entry if it opens but either attribute is empty. Returns the full
        /// identity only when both strings are non-empty.
        /// </summary>
        public InstrumentInfo GetInstrumentInfo(string location)
        {
			InstrumentInfo instrumentInfo = null;
            VisaHelper visaHelper = new VisaHelper();

            try 
            {
                if (visaHelper.open(location))
                {
                    instrumentInfo = new InstrumentInfo("IVI.NET", Resources.UnIdentifiedInstrumentInfo, Resources.UnIdentifiedInstrumentInfo, "", "");
                }
		    
                string manufacturer;
                // The attributes are read even when open returned false, so the result depends on
                // what the helper returns in that case.
                visaHelper.get_attribute(VisaHelper.VI_ATTR_MANF_NAME, out manufacturer);

                string model;
                visaHelper.get_attribute(VisaHelper.VI_ATTR_MODEL_NAME, out model);

                if (!String.IsNullOrEmpty(manufacturer) && !String.IsNullOrEmpty(model))
                {
                    instrumentInfo = new InstrumentInfo("IVI.NET", manufacturer, model, "", "");
                }
            }
            finally
            {
                // Runs on every path, including when open failed or an attribute read threw.
                visaHelper.close();
            }

            return instrumentInfo;
        }


        /// <summary>
        /// The timeout is ignored, and the call behaves exactly like the single-argument overload.
        /// </summary>
        public InstrumentInfo GetInstrumentInfo(string location, int timeout)
        {
            return GetInstrumentInfo(location);
        }


        public System.Collections.Generic.IList<IApplicationInfo> GetApplicationInfo()
        {
            return new List<IApplicationInfo>();
        }


        public IList<ICommandSet> GetInstalledCommandSets(bool forceUpdate)
        {
			try
			{
                return IviNetInstallOperation.GetInstalledCommandSets(forceUpdate);
			}
			catch (Exception)
			{
				return new List<ICommandSet>();
			}
        }


        public IGetAvailableOperation CreateGetAvailableOperation(bool forceUpdate)
        {
			return new IviNetGetAvailableOperation(forceUpdate);
        }


        public IGetAvailableOperation CreateGetAvailableOperation(string path, bool forceUpdate)
        {
            // The path is ignored, so this gives the same operation as the overload without a
            // path.
            return new IviNetGetAvailableOperation(forceUpdate);
        }

        public IInstallOperation CreateInstallOperation(ICommandSet commandSet)
        {
            return new IviNetInstallOperation(commandSet);
        }

        public IRepairOperation CreateRepairOperation(ICommandSet commandSet)
        {
            // Repair reuses the install operation for the same command set.
            return new IviNetInstallOperation(commandSet);
        }


        public IDownloadOperation CreateDownloadOperation(IList<ICommandSet> commandSets, String folder)
        {
            return null;
        }

        public bool UninstallCommandSet(ICommandSet commandSet)
        {
            return IviNetInstallOperation.UninstallCommandSet(commandSet);
        }


        public ISource LoadCommandSet(String name, String identifier, String guid, int timeout, RHFlags flags)
        {
            IviNetCommandSet commandSet;
            // Only the guid is used for the lookup. If no installed set matches, null is returned
            // and no source is built.
            if (IviNetInstallOperation.TryGetInstalledCommandSet(guid, out commandSet))
			{
	            return new IviNetSource(name, identifier, timeout, commandSet, flags);
			}
			return null;
        }

        public List<String> GetEmbeddedRecourceFilesPathCollection(ICommandSet commandSet, ref String folderPath)
        {
            return null;
        }

		#endregion

        private static IviNetSourceManager _instance = null;
        /// <summary>
        /// Previews always use the C# setting, which is also the first entry of the generation
        /// list.
        /// </summary>
        private static CodeGenerationSetting _previewCodeSetting = IviCodeSettings.IviCSharpSetting;
        private static XmlDocumentationProvider _docProvider;
	    private static string _iviDir = null;

        private CodeGenerationSetting[] _codeGenSettings =
	    {
		    IviCodeSettings.IviCSharpSetting,
		    IviCodeSettings.IviVBSetting
	    };
    }
}
