/*
 * Finds the HTML help page that NDoc3 generates for a driver assembly, type or member, and can
 * generate those pages first. The constructor fixes an ndoc3 folder under the base directory.
 * PrepareDocs runs NDoc3Console once, while that folder is missing, passing only the IVI
 * assemblies the driver references. Init then picks the root page. Each GetDocPath call builds a
 * documentation-comment style ID ("T:", "M:", "P:", "F:", "E:") through the naming helpers, turns
 * it into a file name with CalculateFilenameForId and returns the path only when that file exists.
 * Failures are logged as warnings and come back as null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Keysight.CommandExpert.Common;

namespace Keysight.CommandExpert.Sources.IviNet
{ 
    /// <summary>
    /// Every lookup reads _docRootDir, which the constructor and PrepareDocs both set to _workDir.
    /// </summary>
    public class NDocHelpDocFinder : IHelpDocFinder
    {
        /// <summary>
        /// Serves both as the suffix CalculateFilenameForId appends and as the point where
        /// "~Overloads" is inserted for overload pages.
        /// </summary>
        public const string EXT = ".html";

        /// <summary>
        /// Set by Init; stays null when neither index.html nor the main type's page exists.
        /// </summary>
        private string _rootPage;
        private string _docRootDir;
        private string _assemblyName;

        // The directory containing the NDoc generated files
        private string _workDir;

        /// <summary>
        /// The driver assembly that NDoc3 documents and whose referenced assemblies are scanned.
        /// </summary>
        private string _assemblyPath;

        /// <summary>
        /// Touches no files; it only fixes the folder as baseDir\ndoc3.
        /// </summary>
        public NDocHelpDocFinder(string baseDir, string assemblyPath )
        {
            _assemblyPath = assemblyPath;
            _workDir = Path.Combine(baseDir, "ndoc3");
            _docRootDir = _workDir;
        }

        #region Implementation of IHelpDocFinder

        /// <summary>
        /// Prefers index.html in the doc folder and otherwise falls back to the main type's page.
        /// If this runs before PrepareDocs has produced the folder, both checks fail and RootPage
        /// is null.
        /// </summary>
        public void Init(Type mainType)
        {
            _assemblyName = mainType.Assembly.GetName().Name;
            _rootPage = Path.Combine(_docRootDir, "index.html");
            if (!File.Exists(_rootPage))
            {
                _rootPage = GetDocPath(mainType);
            }
        }

        public void PrepareDocs()
        {
            try
            {
                // The directory containing the NDoc generated files
                _docRootDir = _workDir;

                // Generation runs only when the folder is absent; an existing folder is reused
                // whatever it holds.
                if (!Directory.Exists(_docRootDir))
                {
                    // Calculate which Ivi.NET DLLs need to be included on the command-line for NDoc. To include
                    // all or too many DLLs causes problems generating docs
                    string[] refDlls = GetReferenceIviAssemblies(_assemblyPath);

                    // Don't need to generate if exists 
                    GenerateHtmlFiles(_assemblyPath, refDlls, _docRootDir);
                }
            }
            catch (Exception e)
            {
                // Any failure, including loading the driver assembly, is logged and swallowed, so
                // the caller must check HelpDocReady or the returned paths.
                this.LogWarn(string.Format("Failed to prepare docs for {0}: {1}", _assemblyPath, e.Message));
            }
        }

        /// <summary>
        /// Example: a type Ivi.Dmm.IIviDmm gives the ID "T:Ivi.Dmm.IIviDmm", which becomes the file
        /// name "Ivi.Dmm.IIviDmm.html"; a missing file yields null rather than an exception.
        /// </summary>
        public string GetDocPath(Type type)
        {
            try
            {
                string filename = GetFilenameForId(type.Assembly.GetName().Name, GetMemberID(type));
                string fullPath = Path.Combine(_docRootDir, filename);
                if (!File.Exists(fullPath))
                {
                    return null;
                }
                return fullPath;
            }
            catch (Exception e)
            {
                this.LogWarn(string.Format("Failed to get help document for type {0}: {1}", type.FullName, e.Message));
            }

            return null;
        }

        /// <summary>
        /// Resolves the page of a method, property, field or event, or, with isOverloading, its
        /// overload list page. If neither the plain name nor the generic fallback exists, it logs
        /// the problem and returns null.
        /// </summary>
        public string GetDocPath(Type type, MemberInfo info, string parentHelpDoc, bool isOverloading = false)
        {
            try
            {
                string outputDir = _docRootDir;
                if (outputDir == null)
                {
                    throw new Exception("_docRootDir cannot be null");
                }

                // The ID is built from the member's declaring type, so an inherited member maps to
                // the page of the type that declares it.
                string filename = GetFilenameForId(type.Assembly.GetName().Name, GetDeclaringMemberID(info));

                var tmpFilename = filename;

                // Example: "A.B.M.html" becomes "A.B.M~Overloads.html"; the suffix goes before the
                // first ".html" in the name.
                if (isOverloading)
                {
                    tmpFilename = tmpFilename.Insert(tmpFilename.IndexOf(EXT), "~Overloads");
                }

                tmpFilename = Path.Combine(outputDir, tmpFilename);

                if (File.Exists(tmpFilename))
                {
                    return tmpFilename;
                }

                //Handle special case for generic methods. 

                //For example, IDownconverter has a method that has the signature: GetExternalLOs<AltLOType>(long, long, Ivi.Downconverter.ILO.AltLOType, int).  The help file will be 
                //Ivi.Downconverter~Ivi.Downconverter.IDownconverter.GetExternalLOs{``0}.html whereas the overloaded file will be:
                //Ivi.Downconverter~Ivi.Downconverter.IDownconverter.GetExternalLOs{``0}~Overloads.html

                //The problem is that when we surface this help file in RSC.  We have AltLOType as the only generic parameter so we were trying to find
                //Ivi.Downconverter~Ivi.Downconverter.IDownconverter.GetExternalLOs{AltLOType}~Overloads.html

                //the fix is simple.  If we are dealing with a generic method and we haven't found the file yet, try to find it by description only

                if (info is MethodInfo && (info as MethodInfo).IsGenericMethodDefinition && isOverloading)
                {
                    var m = info as MethodInfo;

                    //Strip off everything in the filename after the generic marker
                    string genericFinderFileName = filename.Substring(0, filename.IndexOf("$$"));

                    Type[] generics = m.GetGenericArguments();
                    if (generics.Length > 0)
                    {
                        // Example: "Ivi.Downconverter.IDownconverter.GetExternalLOs$$1" is cut to
                        // "...GetExternalLOs" and then becomes
                        // "...GetExternalLOs{AltLOType}~Overloads.html" from the first generic
                        // argument's name.
                        genericFinderFileName = genericFinderFileName + "{" + generics[0].Name + "}~Overloads.html";
                    }

                    genericFinderFileName = Path.Combine(outputDir, genericFinderFileName);

                    if (File.Exists(genericFinderFileName))
                    {
                        return genericFinderFileName;
                    }
                }

                // Throwing here sends the not-found case into the same catch, which logs the file
                // name tried and returns null.
                throw new Exception(string.Format("file name: {0}", filename));
            }
            catch (Exception e)
            {
                this.LogWarn(string.Format("Failed to get help document for member {0}: {1}", info.Name, e.Message));
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Checks only that the folder exists, not that any page in it was generated.
        /// </summary>
        public bool HelpDocReady => Directory.Exists(_workDir);

        public string RootPage => _rootPage;

        #region Private Methods

        /// <summary>
        /// Runs NDoc3Console synchronously with a hidden window; a failure to start the tool is
        /// logged, and the tool's exit code is not checked.
        /// </summary>
        private void GenerateHtmlFiles( string assemblyPath, string[] refDlls, string desPath)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                string ndocFilePath = EnvironmentHelper.BinPath;
                // The tool is located relative to EnvironmentHelper.BinPath, under Tools\ndoc3.
                startInfo.FileName = Path.Combine(ndocFilePath, @".\Tools\ndoc3\NDoc3Console.exe");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                // Arguments: driver dll
                startInfo.Arguments = $"{QuoteStr(assemblyPath)} {string.Join(" ", refDlls)} -OutputDirectory={QuoteStr(desPath)} -ShowVisualBasic=True";
                this.LogInfo(string.Format("Generate NDoc3 html files for {0}, Parameters: {1}", assemblyPath, startInfo.Arguments));

                using (var p = Process.Start(startInfo))
                {
                    // Blocks the calling thread until NDoc3 finishes, which can take a while for
                    // large drivers.
                    p.WaitForExit();
                }
            }
            catch (Exception e)
            {
                this.LogWarn(string.Format("Failed to invoke NDoc3Console.exe to generate help files: {0}", e.Message));
            }
        }

        /// <summary>
        /// Matched exactly against the simple names of the driver's referenced assemblies; these
        /// resolve to the latest IVI shared components folder.
        /// </summary>
        private static string[] _iviCommonDlls = new[] {
            "Ivi.Driver", "Ivi.Scope", "Ivi.Dmm", "Ivi.Fgen", "Ivi.DCPwr",
            "Ivi.ACPwr", "Ivi.Swtch", "Ivi.PwrMeter", "Ivi.SpecAn", "Ivi.RFSigGen",
            "Ivi.Counter", "Ivi.Downconverter", "Ivi.Upconverter", "Ivi.Digitizer"
        };

        /// <summary>
        /// Ivi.Visa resolves to the latest VISA folder instead of the shared components folder.
        /// </summary>
        private static string[] _iviVisaDlls = new string[] { "Ivi.Visa" };

        /// <summary>
        /// Returns one quoted path for each matching reference, for example "\"&lt;shared
        /// dir&gt;\Ivi.Driver.dll\"". It returns an empty array when nothing matches and null for
        /// an empty path.
        /// </summary>
        private string[] GetReferenceIviAssemblies(string assemblyPath)
        {
            // Calculate which Ivi.NET DLLs need to be included on the command-line for NDoc. To include
            // all or too many DLLs causes problems generating docs
            if (string.IsNullOrEmpty(assemblyPath)) return null;
            // LoadFrom loads the driver assembly into the current process just to read its
            // reference list.
            Assembly dll = Assembly.LoadFrom(assemblyPath);
            if (dll == null) return null;
            var libs = new System.Collections.Generic.List<string>();
            foreach (var asr in dll.GetReferencedAssemblies())
            {
                if (_iviCommonDlls.Contains(asr.Name))
                {
                    var locatedPath = Path.Combine(IviNetHelper.GetLatestIviSharedComponentDir(), asr.Name) + ".dll";
                    libs.Add(QuoteStr(locatedPath));
                }
                if (_iviVisaDlls.Contains(asr.Name))
                {
                    var locatedPath = Path.Combine(IviNetHelper.GetLatestIviVisaDir(), asr.Name) + ".dll";
                    libs.Add(QuoteStr(locatedPath));
                }
            }
            return libs.ToArray();
        }

        /// <summary>
        /// Wraps the value in double quotes so that a path containing spaces stays one command-line
        /// argument.
        /// </summary>
        private string QuoteStr(string s) => "\"" + s + "\"";

        #region Naming

        /// <summary>
        /// Dispatches on the member kind, and every branch builds the ID from the declaring type.
        /// Any other MemberInfo, such as a ConstructorInfo or a nested Type, throws
        /// ArgumentException, which GetDocPath logs.
        /// </summary>
        private static string GetDeclaringMemberID(MemberInfo member)
        {
            if (member is MethodInfo)
            {
                return GetMemberID((MethodBase)member, true);
            }
            else if (member is EventInfo)
            {
                return GetMemberID((EventInfo)member, true);
            }
            else if (member is PropertyInfo)
            {
                return GetMemberID((PropertyInfo)member, true);
            }
            else if (member is FieldInfo)
            {
                return GetMemberID((FieldInfo)member, true);
            }
            else { throw new ArgumentException(string.Format("Invalid member type {0}", member.GetType().FullName)); }
        }

        private static string GetMemberID(Type type)
        {
            // The "T:" prefix follows the documentation-comment ID format that
            // CalculateFilenameForId later strips at the colon.
            return "T:" + GetTypeNamespaceName(type);
        }

        private static string GetMemberID(FieldInfo field, bool useDeclaringType)
        {
            // Example: field Count on Ns.Foo gives "F:Ns.Foo.Count".
            return "F:" + GetFullNamespaceName(field, useDeclaringType) + "." + field.Name;
        }

        private static string GetMemberID(PropertyInfo property, bool useDeclaringType)
        {
            // Dots and '+' in the name, as in explicit interface implementations, become '#',
            // which CalculateFilenameForId later turns into '~'.
            string memberID = "P:" + GetFullNamespaceName(property, useDeclaringType) + "." + property.Name.Replace('.', '#').Replace('+', '#');

            try
            {
                // Index parameters are appended as "(System.Int32,...)" or "`position" for generic
                // ones; the file name drops everything from "(" on, so this part affects only the
                // ID.
                if (property.GetIndexParameters().Length != 0)
                {
                    memberID += "(";
                    int iIndex = 0;
                    foreach (var paramType in property.GetIndexParameters())
                    {
                        if (iIndex > 0)
                        {
                            memberID += ",";
                        }

                        Type type = paramType.ParameterType;
                        if (type.ContainsGenericParameters)
                        {
                            memberID += "`" + type.GenericParameterPosition;
                        }
                        else
                        {
                            memberID += type.FullName;
                        }
                        iIndex++;
                    }
                    memberID += ")";
                }
            }
            catch (System.Security.SecurityException)
            {
                // Just ignore. Whatever we can't get, we'll just have to skip.  Generally, we get
                // No Permission to get parameters for a property.
            }

            return memberID;
        }

        /// <summary>
        /// Example: generic method GetExternalLOs&lt;T&gt;(long, int) on Ns.I gives
        /// "M:Ns.I.GetExternalLOs``1(System.Int64,System.Int32)", where "``1" counts the method's
        /// generic arguments.
        /// </summary>
        private static string GetMemberID(MethodBase method, bool useDeclaringType)
        {
            string methodName = method.Name;
            string memberID = "M:" + GetFullNamespaceName(method, useDeclaringType) + "." + methodName.Replace('.', '#').Replace('+', '#');

            if (method.IsGenericMethod)
            {
                memberID += "``" + method.GetGenericArguments().Length;
            }

            memberID += GetParameterList(method);

            if (method is MethodInfo)
            {
                MethodInfo minfo = (MethodInfo)method;

                // Conversion operators can differ only by return type, so "~" and the return type
                // are appended after the parameter list.
                if (minfo.Name == "op_Implicit" || minfo.Name == "op_Explicit")
                {
                    memberID += "~" + minfo.ReturnType;
                }
            }

            return memberID;
        }

        private static string GetMemberID(EventInfo eventInfo, bool useDeclaringType)
        {
            // Event names get the same '#' substitution as properties and methods.
            return "E:" + GetFullNamespaceName(eventInfo, useDeclaringType) + "." + eventInfo.Name.Replace('.', '#').Replace('+', '#');
        }

        /// <summary>
        /// Produces the dotted type name used inside IDs, with array and by-ref layers removed
        /// first.
        /// </summary>
        private static string GetTypeNamespaceName(Type type)
        {
            type = DereferenceType(type);

            // A constructed generic type maps to its definition, for example List<int> to
            // "System.Collections.Generic.List`1", which later becomes "List$1" in the file name.
            if (type.GetGenericArguments().Length > 0 && type.GetGenericTypeDefinition() != typeof(Nullable<>))
            {
                return type.GetGenericTypeDefinition().FullName.Replace('+', '.');
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                //Special handling for this case.  Since we are always dealing with the underlying type, and 
                //Nullable is for the purpose of CLR code, we want to hide it.  Use "short?" instead of "System.Nullable<short>"
                Type nullableType = type.GetGenericArguments()[0];
                // Nullable<T> is reported as its underlying type; in this branch '+' in a nested
                // type name becomes a space rather than a dot.
                if (!string.IsNullOrEmpty(nullableType.FullName))
                {
                    return nullableType.FullName.Replace('+', ' ');
                }
                else
                {
                    return nullableType.Name;
                }
            }
            else if (type.IsGenericParameter)
            {
                return type.Name;
            }
            else
            {
                string fullName = type.FullName;

                // Types without a FullName fall back to Namespace plus Name.
                if (type.FullName == null)
                {
                    fullName = type.Namespace + "." + type.Name;
                }

                return fullName.Replace('+', '.');
            }
        }

        /// <summary>
        /// Recurses until no array or by-ref layer remains, for example int[][] passed by ref
        /// resolves to int.
        /// </summary>
        private static Type DereferenceType(Type type)
        {
            if (type.IsByRef || type.IsArray)
            {
                type = type.GetElementType();
                return DereferenceType(type);
            }
            else
            {
                return type;
            }
        }

        private static string GetDeclaringTypeName(MemberInfo member)
        {
            return GetTypeNamespaceName(DereferenceType(member.DeclaringType));
        }

        private static string GetDeclaringAssemblyName(MemberInfo member)
        {
            return DereferenceType(member.DeclaringType).Assembly.GetName().Name;
        }

        /// <summary>
        /// Chooses between DeclaringType and ReflectedType; every caller in this class passes true.
        /// </summary>
        private static string GetFullNamespaceName(MemberInfo member, bool useDeclaringType)
        {
            return GetTypeNamespaceName(DereferenceType(useDeclaringType ? member.DeclaringType : member.ReflectedType));
        }

        private static string GetTypeDisplayName(System.Type t)
        {
            return GetTypeName(t);
        }

        private static string GetTypeName(Type type)
        {
            return GetTypeName(type, false);
        }

        /// <summary>
        /// Builds the XML-doc style type name used in parameter lists. UsePositionalNumber switches
        /// generic parameters from their names to "`N".
        /// </summary>
        private static string GetTypeName(Type type, bool UsePositionalNumber)
        {
            string typeName = "";

            bool isNullable = false;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                isNullable = true;
                // Nullable types are wrapped as "System.Nullable{...}", and the closing brace is
                // added at the end of the method.
                typeName += "System.Nullable{";
            }

            if (type.GetGenericArguments().Length > 0)
            {
                string nsName = GetTypeNamespace(type);
                if (!String.IsNullOrEmpty(nsName))
                {
                    nsName += ".";
                }

                string typeNameWithoutArgs;

                string arrayPart = String.Empty;              // something like [0: , 0:]

                int arrayPos = type.Name.LastIndexOf("[");
                if (arrayPos > -1)
                {
                    typeNameWithoutArgs = type.Name.Substring(0, arrayPos);
                    arrayPart = type.Name.Substring(arrayPos);

                    // Example: "[,]" first becomes "[,0:]" after the comma replacement and then
                    // "[0:,0:]" after the "[," replacement.
                    arrayPart = arrayPart.Replace(",", ",0:").Replace("[,", "[0:,");
                }
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    // Switching type to the underlying argument means the argument list comes from
                    // it. Example: Nullable<int> yields "System.Nullable{System.Int32}", taking
                    // the "System." prefix from the Nullable type.
                    Type[] genericTypeArgs = type.GetGenericArguments();
                    typeNameWithoutArgs = genericTypeArgs[0].Name;
                    type = genericTypeArgs[0];
                }
                else
                {
                    typeNameWithoutArgs = type.Name;
                }

                // Drops the arity suffix, so "List`1" becomes "List" before the "{...}" arguments
                // are added.
                int tickPos = typeNameWithoutArgs.IndexOf("`");
                if (tickPos > -1)
                {
                    typeNameWithoutArgs = typeNameWithoutArgs.Substring(0, tickPos);
                }

                typeName += nsName + typeNameWithoutArgs + GetTypeArgumentsList(type) + arrayPart;
            }
            else if (type.ContainsGenericParameters)
            {
                // Open array, by-ref and pointer types: the element is named, then "[]", "[0:,0:]"
                // for rank 2, "@" or "*" is added.
                if (type.HasElementType)
                {
                    Type paramType = type.GetElementType();
                    if (UsePositionalNumber)
                    {
                        typeName += "`" + paramType.GenericParameterPosition;
                    }
                    else
                    {
                        typeName += paramType.Name;
                    }

                    if (type.IsArray)
                    {
                        int rank = type.GetArrayRank();
                        typeName += "[";
                        if (rank > 1)
                        {
                            for (int i = 0; i < rank; ++i)
                            {
                                if (i > 0) { typeName += ","; }
                                typeName += "0:";
                            }
                        }
                        typeName += "]";
                    }
                    else if (type.IsByRef)
                    {
                        typeName += "@";
                    }
                    else if (type.IsPointer)
                    {
                        typeName += "*";
                    }
                }
                else
                {
                    if (UsePositionalNumber)
                    {
                        typeName += "`" + type.GenericParameterPosition;
                    }
                    else
                    {
                        typeName += type.Name;
                    }
                }
            }
            else
            {
                // Closed non-generic types use FullName with '&' removed and nested '+' turned
                // into '.'.
                typeName += type.FullName.Replace("&", "").Replace('+', '.');
            }

            if (isNullable)
            {
                typeName += "}";
            }
            return typeName;
        }

        /// <summary>
        /// Returns the namespace without a trailing dot; when Namespace is null it takes the
        /// FullName part before the last dot, or an empty string.
        /// </summary>
        private static string GetTypeNamespace(System.Type type)
        {
            type = DereferenceType(type);

            string ret;
            if (type.Namespace != null)
            {
                ret = type.Namespace + ".";
            }
            else
            {
                int found = type.FullName.LastIndexOf(".");
                ret = found > -1 ? type.FullName.Substring(0, found + 1) : string.Empty;
            }

            return ret.TrimEnd('.');
        }

        /// <summary>
        /// Produces "{A,B}" for the generic arguments, or an empty string for none. Nested generic
        /// or element types recurse through GetTypeName, and '&amp;' and '+' become '@' and '.'.
        /// </summary>
        private static string GetTypeArgumentsList(Type type)
        {
            StringBuilder typeArgs = new StringBuilder();
            int argPos = 0;
            foreach (var genericType in type.GetGenericArguments())
            {
                if (argPos == 0) { typeArgs.Append('{'); }
                else { typeArgs.Append(','); }

                if ((genericType.GetGenericArguments().Length > 0) | (genericType.HasElementType))
                {
                    typeArgs.Append(GetTypeName(genericType));
                }
                else if (genericType.ContainsGenericParameters)
                {
                    typeArgs.Append(genericType.Name);
                }
                else
                {
                    typeArgs.Append(genericType.FullName);
                }
                argPos++;
            }

            if (argPos > 0) { typeArgs.Append('}'); }

            typeArgs.Replace('&', '@');
            typeArgs.Replace('+', '.');

            return typeArgs.ToString();
        }

        /// <summary>
        /// Example: (int, ref double[,]) gives "(System.Int32,System.Double[0:,0:]@)". A method
        /// without parameters gives an empty string, not "()".
        /// </summary>
        private static string GetParameterList(MethodBase method)
        {
            ParameterInfo[] args = method.GetParameters();

            StringBuilder sb = new StringBuilder();

            int argPos = 0;
            foreach (var par in args)
            {
                if (argPos == 0) { sb.Append('('); }
                else { sb.Append(','); }

                Type type = par.ParameterType;
                if (type.IsByRef) { type = type.GetElementType(); }
                while (type.IsArray) { type = type.GetElementType(); }

                string parameterTypeName = GetParamTypeName(method, type);
                sb.Append(parameterTypeName);

                // The type is unwrapped a second time so that each array layer adds its own
                // "[...]" suffix after the element name.
                type = par.ParameterType;
                if (type.IsByRef) { type = type.GetElementType(); }
                while (type.IsArray)
                {
                    sb.Append('[');
                    if (type.GetArrayRank() > 1)
                    {
                        List<string> commas = new List<string>();
                        for (int i = 0; i < type.GetArrayRank(); ++i)
                        {
                            commas.Add("0:");
                        }
                        sb.Append(string.Join(",", commas.ToArray()));
                    }
                    sb.Append(']');
                    type = type.GetElementType();
                }

                if (par.ParameterType.IsByRef) { sb.Append('@'); }

                argPos++;
            }

            if (argPos > 0) { sb.Append(')'); }

            return sb.ToString();
        }

        /// <summary>
        /// Generic parameters of the declaring type map to "`i" and those of the method to "``i".
        /// Other open types get their full name plus recursively named arguments, for example
        /// IList&lt;T&gt; with method parameter T giving "System.Collections.Generic.IList{``0}".
        /// </summary>
        private static string GetParamTypeName(MethodBase method, Type paramType)
        {
            string paramTypeName = null;

            Type[] declGenerics = method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : new Type[0];
            Type[] methodGenerics = method.IsGenericMethod ? method.GetGenericArguments() : new Type[0];

            if (paramType.ContainsGenericParameters)
            {
                for (int i = 0; i < declGenerics.Length; ++i)
                {
                    if (declGenerics[i] == paramType)
                    {
                        paramTypeName = "`" + i;
                        break;
                    }
                }

                if (paramTypeName == null)
                {
                    for (int i = 0; i < methodGenerics.Length; ++i)
                    {
                        if (methodGenerics[i] == paramType)
                        {
                            paramTypeName = "``" + i;
                            break;
                        }
                    }
                }

                if (paramTypeName == null)
                {
                    // Only reached for open types that are neither of the two generic parameter
                    // lists, which usually have no FullName.
                    paramTypeName = GetParamTypeFullName(paramType);
                    Type[] genericTypeArgs = paramType.GetGenericArguments();
                    if (genericTypeArgs.Length > 0)
                    {
                        paramTypeName += "{";
                        for (int i = 0; i < genericTypeArgs.Length; ++i)
                        {
                            paramTypeName += GetParamTypeName(method, genericTypeArgs[i]);
                            if (i < genericTypeArgs.Length - 1)
                            {
                                paramTypeName += ",";
                            }
                        }
                        paramTypeName += "}";
                    }
                }
            }
            else
            {
                paramTypeName = GetTypeName(paramType, false);
            }

            return paramTypeName;
        }

        /// <summary>
        /// For a type with no FullName it builds Namespace + optional declaring type name + Name,
        /// with the "`N" suffix cut off.
        /// </summary>
        private static string GetParamTypeFullName(Type paramType)
        {
            string fullName;
            if (paramType.FullName == null)
            {
                string middle = string.Empty;
                if (paramType.IsNested)
                {
                    middle += paramType.DeclaringType.Name + ".";
                }
                middle += paramType.Name;
                int tick = middle.IndexOf('`');
                if (tick > -1) { middle = middle.Substring(0, tick); }
                fullName = paramType.Namespace + "." + middle;
            }
            else
            {
                fullName = paramType.FullName;
            }
            return fullName;
        }

        // Build the filename for a given member. This is based on the type and the id of the member.
        private string GetFilenameForId( string currentAssemblyName, string memberId)
        {
            // The assembly name is used only when memberId is null; otherwise the file name comes
            // from the ID alone.
            return CalculateFilenameForId(currentAssemblyName, memberId, null);
        }

        /// <summary>
        /// Example: "M:Ns.I.Get``1(System.Int32)" drops "M:" and the argument list, then '#'→'~',
        /// '&lt;'→'{', '&gt;'→'}' and '`'→'$' give "Ns.I.Get$$1.html".
        /// </summary>
        private static string CalculateFilenameForId(string assemblyName, string id, string overload)
        {
            if (id == null) { return assemblyName + NDocHelpDocFinder.EXT; }

            int colon = id.IndexOf(':');
            id = id.Substring(colon + 1);
            int argsStart = id.IndexOf("(");
            if (argsStart > -1)
            {
                id = id.Substring(0, argsStart);
            }
            if (overload != null)
            {
                id += overload;
            }
            id = id.Replace('#', '~');
            id = id.Replace('<', '{');
            id = id.Replace('>', '}');
            id = id.Replace('`', '$');

            id = id + NDocHelpDocFinder.EXT;
            return id;
        }

        #endregion

        #endregion
    }
}
