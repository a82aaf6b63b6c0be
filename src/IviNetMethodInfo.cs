/*
 * Pairs a reflected method with a name used for it.
 */
namespace Keysight.CommandExpert.Sources.IviNet
{
	using System.Reflection;
	
	internal struct IviNetMethodInfo
	{
		public MethodInfo info;
		public string name;

		public IviNetMethodInfo(MethodInfo info, string name)
		{
			this.info = info;
			this.name = name;
		}
	}
}
