using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

namespace Keysight.CommandExpert.Sources.IviNet
{
    /// <summary>
    /// Statically defines various code-generation settings for the IVI drivers API.
    /// </summary>
    public static class IviCodeSettings
    {
        /// <summary>
        /// Gets the IVI driver's API name.
        /// </summary>
        public const string IviDriversApi = "IVI.NET Drivers";

        /// <summary>
        /// Gets the IVI C# code-generation settings.
        /// </summary>
        public static readonly CodeGenerationSetting IviCSharpSetting = new CodeGenerationSetting(
            ProgrammingLanguage.CSharp,
            IviDriversApi, true);

        /// <summary>
        /// Gets the IVI Visual Basic code-generation settings.
        /// </summary>
        public static readonly CodeGenerationSetting IviVBSetting = new CodeGenerationSetting(
            ProgrammingLanguage.VisualBasic,
            IviDriversApi, true);

        /// <summary>
        /// Gets the IVI MATLAB code-generation settings.
        /// </summary>
        public static readonly CodeGenerationSetting IviMSetting = new CodeGenerationSetting(
            ProgrammingLanguage.MATLAB,
            IviDriversApi, true);
    }
}
