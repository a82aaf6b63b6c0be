namespace Keysight.CommandExpert.Sources.IviNet
{
	using System.Reflection;
	
	internal struct IviNetMethodInfo
	{
		public MethodInfo info;
		public string name;

		public IviNetMethodInfo(MethodInfo i, string n)
		{
			info = i;
			name = n;
		}
	}
}
