using Keysight.CommandExpert.Common;
using Keysight.CommandExpert.InstrumentAbstraction.Extentions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Keysight.CommandExpert.Sources.IviNet
{
    public class KTHelpDocFinder : IHelpDocFinder
    {
        /// <summary>
        /// Folder of the root page, and the base for all name-based lookups; null turns those
        /// lookups off.
        /// </summary>
        string _docRootDir;
        string _rootPage;
        string _assemblyPath;
        string _workDir;
        string _hhcFile;
        string _hhcFilePath;

        public KTHelpDocFinder(string baseDir, string assemblyPath)
        {
            _assemblyPath = assemblyPath;
            // All extraction output lives under this folder, and HelpDocReady and Init look only
            // here.
            _workDir = Path.Combine(baseDir, "chm");
        }

        public void Init(Type mainType)
        {
            if (Directory.Exists(_workDir))
            {
                var hhcs = Directory.GetFiles(_workDir, "*.hhc");
                if (hhcs.Length > 0)
                {
                    _hhcFile = hhcs[0];
                    _hhcFilePath = Path.GetDirectoryName(_hhcFile);

                    var hhcText = File.ReadAllText(_hhcFile);

                    var m = _rootPageReg.Match(hhcText);
                    if (m != null && m.Success)
                    {
                        _rootPage = Path.Combine(_hhcFilePath, m.Groups[1].Value);
                    }
                }
                // If there is no .hhc or the pattern finds no match, _rootPage is still null;
                // GetDirectoryName then returns null, so _docRootDir stays null.
                _docRootDir = Path.GetDirectoryName(_rootPage);

            }
        }

        public void PrepareDocs()
        {
            var chms = GetChms();
            // Old output is removed so pages from earlier extractions don't mix with the new ones.
            FileUtilities.DeleteDirectory(_workDir);
            Directory.CreateDirectory(_workDir);

            foreach (var file in chms)
            {
                var psi = new ProcessStartInfo();
                psi.WorkingDirectory = _workDir;
                psi.FileName = "hh.exe";
                psi.UseShellExecute = false;
                psi.Arguments = String.Format("-decompile . \"{0}\"", file);
                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                }

            }

            List<Regex> rootPathRegs = new List<Regex>();
            var dirs = Directory.GetDirectories(_workDir);
            foreach (var d in dirs)
            {
                // One pattern for each top-level extracted folder matches a quote followed by "/"
                // or "\" and that folder name, which is a link rooted at the help root; for a
                // folder "api" it matches "\"/api".
                rootPathRegs.Add(new Regex("\"[/\\\\](" + d.Substring(d.LastIndexOf(Path.DirectorySeparatorChar) + 1) + ")",
                RegexOptions.Singleline | RegexOptions.IgnoreCase));
            }

            var htmlFiles = Directory.GetFiles(_workDir, "*.html", SearchOption.AllDirectories);
            foreach (var html in htmlFiles)
            {
                var txt = File.ReadAllText(html);
                var originLen = txt.Length;
                // Depth counts the folders between _workDir and the page; for
                // _workDir\api\sub\x.html the remainder "\api\sub" gives 2, so pathToRoot is
                // "../../".
                var depth = Path.GetDirectoryName(html).Substring(_workDir.Length).Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Length;
                string pathToRoot = "";
                for (int i = 0; i < depth; i++)
                {
                    pathToRoot += "../";
                }

                foreach (var r in rootPathRegs)
                {
                    // The leading slash is dropped and pathToRoot is inserted, so at depth 2
                    // "\"/api" becomes "\"../../api", which resolves relative to the page.
                    txt = r.Replace(txt, "\"" + pathToRoot + "$1");
                }

                // Each replacement drops the slash and adds zero or more "../", so any rewrite
                // changes the length, and unchanged files are not rewritten.
                if (txt.Length != originLen)
                    File.WriteAllText(html, txt);

            }
        }

        /// <summary>
        /// Tries &lt;FullName&gt;.html, then the same name for each implemented interface, then the
        /// .hhc table of contents; any exception gives null.
        /// </summary>
        public string GetDocPath(Type type)
        {
            try
            {
                if (_docRootDir != null)
                {
                    var docPath = Path.Combine(_docRootDir, type.FullName + ".html");
                    if (!File.Exists(docPath))
                    {
                        var itfs = type.GetInterfaces();
                        foreach (var itf in itfs)
                        {
                            docPath = Path.Combine(_docRootDir, itf.FullName + ".html");
                            if (File.Exists(docPath))
                            {
                                return docPath;
                            }
                        }
                    }
                    else
                    {
                        return docPath;
                    }
                }
                // Also reached when _docRootDir is null; if _hhcFile is null too, the StreamReader
                // constructor throws and the caught exception gives null.
                return GetHelpDocFromHHC(type);

            }
            catch
            {
                return null;
            }

        }

        string GetHelpDocFromHHC(Type type)
        {
            // Matches table-of-contents titles such as "IFoo Interface" or "Foo Class"; the next
            // line is expected to hold that entry's Local parameter.
            string matchText = type.IsInterface ? type.Name + " Interface" : type.Name + " Class";
            try
            {
                using (var reader = new StreamReader(_hhcFile))
                {
                    string str;
                    while ((str = reader.ReadLine()) != null)
                    {
                        if (str.Contains(matchText))
                        {
                            // Only the line right after the title is checked; when it doesn't
                            // match or its file is missing, the scan goes on to later titles.
                            str = reader.ReadLine();
                            if (str == null) break;
                            Regex r = new Regex("\\<param name=\"Local\" value=\"(.*?)\"\\>", RegexOptions.IgnoreCase);
                            var m = r.Match(str.Trim());
                            if (m != null && m.Success)
                            {
                                var path = Path.Combine(_hhcFilePath, m.Groups[1].Value);
                                if (File.Exists(path))
                                {
                                    return path;
                                }
                            }
                        }
                    }
                    reader.Close();
                }
                return null;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Tries &lt;type&gt;.&lt;member&gt;.html, then the same lookup on each interface, then a
        /// link found in the parent page.
        /// </summary>
        public string GetDocPath(Type type, MemberInfo info, string parentHelpDoc, bool isOverloading = false)
        {
            if (_docRootDir == null)
            {
                return null;
            }
            var docPath = Path.Combine(_docRootDir, type.FullName + "." + info.Name + ".html");
            if (File.Exists(docPath))
            {
                return docPath;
            }
            try
            {
                var itfs = type.GetInterfaces();
                foreach (var itf in itfs)
                {
                    // The recursive call returns null when nothing is found, and File.Exists(null)
                    // is false, so the loop moves to the next interface.
                    docPath = GetDocPath(itf, info, parentHelpDoc, isOverloading);
                    if (File.Exists(docPath))
                    {
                        return docPath;
                    }
                }
                if (parentHelpDoc != null)
                {
                    var parentHelpDocHref = IviNetHelper.GetHrefFromHtml(parentHelpDoc, info.Name);
                    if (parentHelpDocHref != null)
                    {
                        // For an overloaded method, the member page is searched for its signature
                        // to reach the page of that overload; otherwise the member page itself is
                        // returned.
                        if ((info as MethodInfo != null) && isOverloading)
                        {

                            var methodHref = (info as MethodInfo).SignatureWithType();
                            var methodHrefInPage = IviNetHelper.GetHrefFromHtml(Path.Combine(_docRootDir, parentHelpDocHref), methodHref);
                            if (methodHrefInPage != null)
                            {
                                return Path.Combine(_docRootDir, methodHrefInPage);
                            }
                        }
                        return Path.Combine(_docRootDir, parentHelpDocHref);
                    }
                    else
                    {
                        // When the parent page has no link by member name, the method signature is
                        // looked up directly in the parent page; any exception here ends in the
                        // catch below and gives null.
                        var methodHref = (info as MethodInfo).SignatureWithType();
                        var methodHrefInPage = IviNetHelper.GetHrefFromHtml(parentHelpDoc, methodHref);
                        if (methodHrefInPage != null)
                        {
                            return Path.Combine(_docRootDir, methodHrefInPage);
                        }
                    }

                }
            }
            catch
            {

            }
            return null;
        }

        public string RootPage
        {
            get
            {
                return _rootPage;
            }
        }

        public bool HelpDocReady
        {
            get
            {
                // Uses the same test Init uses to pick up an .hhc, so true means Init can find a
                // table of contents.
                return Directory.Exists(_workDir) && Directory.GetFiles(_workDir, "*.hhc").Length > 0;
            }
        }

        string[] GetChms()
        {
            string[] chms = null;
            // The search covers the assembly's folder and all its subfolders; the result is null
            // when that folder does not exist.
            var docDir = Directory.GetParent(_assemblyPath).FullName;
            if (Directory.Exists(docDir))
            {
                chms = Directory.GetFiles(docDir, "*.chm", SearchOption.AllDirectories);
            }
            return chms;
        }

        /// <summary>
        /// Singleline lets the lazy .*? span the line breaks between the OBJECT tag and its param,
        /// so the first sitemap entry's Local value is captured.
        /// </summary>
        static Regex _rootPageReg = new Regex(
            @"\<OBJECT type=""text\/sitemap""\>.*?\<param name=""Local"" value=""(.*?)""\>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }
}
