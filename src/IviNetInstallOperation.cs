/*
 * Installs, repairs and lists IVI.NET command sets. Install checks the driver by creating it in
 * simulation mode, then prepares help documents in a cache folder for that command set, then
 * writes an empty version file there as the install marker. Installed sets are found by reading
 * the IVI configuration's software modules and keeping those whose marker file exists. They are
 * held in two static caches, which are rebuilt when forced, when empty, or when the shared Dirty
 * flag is set.
 */
namespace Keysight.CommandExpert.Sources.IviNet
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.ExceptionServices;
	using System.Security.Principal;
	using Keysight.CommandExpert.Common;
	using Keysight.CommandExpert.Common.ParallelOperations;
	using Keysight.CommandExpert.Common.Services;
	using Keysight.CommandExpert.InstrumentAbstraction;
	using Ivi.Driver;
	
	/// <summary>Class that register/unregister IviNet command set.</summary>
	public class IviNetInstallOperation : SupportParallelOperationsBase, IInstallOperation, IRepairOperation
	{
		/// <summary>
		/// Static caches shared by all instances and filled by LoadCommandSets; the list keeps
		/// discovery order and the dictionary is keyed by command set Guid.
		/// </summary>
		private static List<ICommandSet> _csList = null;
		private static Dictionary<string, IviNetCommandSet> _commandSets = null;
		private ICommandSet _commandSet = null;
		
		/// <summary>
		/// Set after a successful install so the next lookup rebuilds the static caches;
		/// LoadCommandSets clears it when it rebuilds them.
		/// </summary>
		public static bool Dirty { get; set; }
		
		/// <summary>Constructor.</summary>
		/// <param name="commandSet">CommandSet.</param>
		public IviNetInstallOperation(ICommandSet commandSet)
			: base()
		{
			this.IndefiniteProgress = true;
			this.CanCancel = false;
			_commandSet = commandSet;
		}
		
		/// <summary>Start installing command set.</summary>
		public void Install()
		{
			this.InternalInstall();
		}
		
		private void InternalInstall()
		{
		
			IviNetCommandSet cs = _commandSet as IviNetCommandSet;
			string progressPrefix = string.Format(Properties.Resources.IviNet_Install_ProgressPrefix, cs.Name);
			this.FireOperationProgress(0, progressPrefix + Properties.Resources.IviNet_Install_ValidateDriver);

			try
			{
				if (cs.Type != null)
				{
					// Calls the driver constructor with an empty resource name, two false flags
					// and a simulate option, so no instrument is needed; if the constructor
					// throws, the catch below reports it.
					var instr = Activator.CreateInstance(cs.Type, new object[] { string.Empty, false, false, "Simulate=1" });
					var disposable = instr as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
				else
				{
					throw new Exception(string.Format(Properties.Resources.IviNet_Install_FailedGetType, cs.AssemblyPath, IviNetHelper.GetTypeName(cs.AssemblyQualifiedClassName)));
				}
			}
			catch (System.Exception e)
			{
				this.FireOperationProgress(100, progressPrefix + Properties.Resources.IviNet_Install_Failed);
				string detail;
				if (e.InnerException != null)
				{
					// Activator wraps constructor exceptions in TargetInvocationException, so the
					// inner cause is shown first, as "IOException(msg |
					// TargetInvocationException(outer msg))".
					detail = string.Format("{0}({1} | {2}({3}))", e.InnerException.GetType().Name, e.InnerException.Message, e.GetType().Name, e.Message);
				}
				else
				{
					detail = string.Format("{0}({1})", e.GetType().Name, e.Message);
				}
				
				ServiceNotification.NotifyPopupMessage(this, string.Format(Properties.Resources.IviNet_Install_ValidationFailed, cs.Name), detail);
				// The cache folder and marker are left as they were when validation fails.
				return;
			}

			this.FireOperationProgress(30, progressPrefix + Properties.Resources.IviNet_Install_PrepareHelpDocument);
			var docDir = Path.Combine(IviNetCommandSet.CacheDir, cs.ShortName);
			//uninstall command set first if directory has already exist.
			if (Directory.Exists(docDir))
			{
				// Clears stale documents so the help finder rebuilds the folder from scratch.
				FileUtilities.DeleteDirectory(docDir);
			}

			IHelpDocFinder helpDocFinder = cs.CreateHelpDocFinder(IviNetCommandSet.CacheDir);
			if (!helpDocFinder.HelpDocReady)
			{
				helpDocFinder.PrepareDocs();
			}

			this.FireOperationProgress(90, progressPrefix + Properties.Resources.IviNet_Install_WriteVerFile);

			// The empty file is the install marker that CheckCommandSetInstalled looks for, so
			// both must get its name from GetVersionFileName.
			using (var versionInfoFile = File.CreateText(Path.Combine(docDir, GetVersionFileName(cs))))
			{

			}

			this.FireOperationProgress(100, string.Format(Properties.Resources.IviNet_Install_successfully, cs.Name));
			Dirty = true;
		}
		
		public void Repair()
		{
			// do uninstall first
			if (!UninstallCommandSet(_commandSet))
			{
				// Install is skipped if uninstall reports failure.
				return;
			}
			Install();
		}
		
		public static bool UninstallCommandSet(ICommandSet commandSet)
		{
			var isElevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			
			var iviNetCommandSet = commandSet as IviNetCommandSet;
			if (iviNetCommandSet == null)
			{
				// Thrown for a null command set and also for one that is not an IviNetCommandSet.
				throw new ArgumentNullException("commandSet");
			}
			
			var docDir = Path.Combine(IviNetCommandSet.CacheDir, iviNetCommandSet.ShortName);
			FileUtilities.DeleteDirectory(docDir);
			
			return true;
		}

		private static string GetVersionFileName(IviNetCommandSet cs)
		{
			FileVersionInfo verInfo = null;
			string retVal = null;
			if (cs.AssemblyPath != null && File.Exists(cs.AssemblyPath))
			{
				verInfo = FileVersionInfo.GetVersionInfo(cs.AssemblyPath);
				retVal = "version." + verInfo.FileVersion + ".info";
			}
			else
			{
				retVal = "version.info";
			}
			
			return retVal;
		}

		/// <summary>Collect installed CommandSet.</summary>
		/// <param name="forceUpdate">Force update.</param>
		[HandleProcessCorruptedStateExceptions]
		private static void LoadCommandSets(bool forceUpdate)
		{
			// Rebuilds the caches when forced, when either cache is still unset, or after an
			// install has set Dirty.
			if (forceUpdate || _csList == null || _commandSets == null || Dirty)
			{
				Dirty = false;
				_csList = new List<ICommandSet>();
				_commandSets = new Dictionary<string, IviNetCommandSet>();

				foreach (IviSoftwareModule module in new IviConfigurationReader().IviSoftwareModules)
				{
					try
					{
						// Modules with no class name are skipped because no command set can be
						// built from them.
						if (!string.IsNullOrEmpty(module.AssemblyQualifiedClassName))
						{
							var iviNetCommandSet = new IviNetCommandSet(module);
							if (CheckCommandSetInstalled(iviNetCommandSet))
							{
								_csList.Add(iviNetCommandSet);
								// Add throws on a duplicate Guid, and the catch then logs that
								// module and moves on.
								_commandSets.Add(iviNetCommandSet.Guid, iviNetCommandSet);
								IviNetSourceManager.DocProvider.AddAdditionalDir(Path.GetDirectoryName(iviNetCommandSet.AssemblyPath) + "\\");
								// Registers the driver's XML documentation file, which sits next
								// to its assembly, for comment lookup.
								CommentProvider.AddAssemblyPath(System.Reflection.Assembly.LoadFrom(iviNetCommandSet.AssemblyPath), Path.ChangeExtension(iviNetCommandSet.AssemblyPath, ".xml"));
							}
						}
					}
					catch (System.Exception ex)
					{
						// A failure in one module is only logged and does not stop the others from
						// loading.
						LoggingExtensions.LogWarn(null, string.Format("IVI.NET LoadCommandSet failed: {0}", ex.Message));
					}
				}

				var iviPath = IviNetHelper.GetLatestIviDriverPath();
				if (!string.IsNullOrEmpty(iviPath))
				{
					// Adds documentation for the shared Ivi.Driver assembly, which the drivers'
					// types refer to.
					CommentProvider.AddAssemblyPath(typeof(IviDriver).Assembly, Path.ChangeExtension(iviPath, ".xml"));
				}
			}
		}

		/// <summary>Gets installed command sets.</summary>
		/// <param name="forceUpdate">Force update.</param>
		public static System.Collections.Generic.IList<ICommandSet> GetInstalledCommandSets(bool forceUpdate)
		{
			LoadCommandSets(forceUpdate);
			// Callers get a read-only view, so they cannot change the shared cache.
			return _csList.AsReadOnly();
		}

		/// <summary>Try to get installed command set.</summary>
		/// <param name="guid">Guid.</param>
		/// <param name="cs">IviCommandSet.</param>
		/// <returns>True if it was got successfully.</returns>
		public static bool TryGetInstalledCommandSet(string guid, out IviNetCommandSet cs)
		{
			LoadCommandSets(false);
			// Uses the cache without forcing a rebuild, which still happens if Dirty is set.
			return _commandSets.TryGetValue(guid, out cs);
		}

		private static bool CheckCommandSetInstalled(IviNetCommandSet cs)
		{
			if (File.Exists(Path.Combine(IviNetCommandSet.CacheDir, cs.ShortName, GetVersionFileName(cs))))
			{
				return true;
			}

			return false;
		}
	}
}
