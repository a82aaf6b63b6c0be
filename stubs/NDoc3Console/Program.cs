// Stand-in for NDoc3's console program (not to be had here). Usage:
//   NDoc3Console.exe <assembly> [<assembly>...] -OutputDirectory=<dir> [-Other=...]
// Writes index.html and one HTML page per public type (an overview linking to a page of its
// members) and member of the given assemblies into the output folder, named as NDoc3 names its pages: the member's id without its prefix and parameter
// list, '.' in a member name as '~', '`' as '$' (a generic method adds "$$" and its number of type
// parameters), ".html" last; an overloaded method also gets a "~Overloads" page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace NDoc3Console
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var outputDir = args.Where(a => a.StartsWith("-OutputDirectory=")).Select(a => a.Substring("-OutputDirectory=".Length)).LastOrDefault();
            var paths = args.Where(a => !a.StartsWith("-")).ToList();
            if (outputDir == null || paths.Count == 0)
            {
                Console.Error.WriteLine("usage: NDoc3Console.exe <assembly>... -OutputDirectory=<dir>");
                return 1;
            }

            var assemblies = paths.Select(Assembly.LoadFrom).ToList();
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                assemblies.FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);

            Directory.CreateDirectory(outputDir);
            var index = new StringBuilder();
            foreach (var assembly in assemblies)
            {
                foreach (var type in assembly.GetExportedTypes())
                {
                    var typeName = TypeName(type);
                    index.AppendFormat("<li><a href=\"{0}.html\">{1}</a></li>\n", typeName, Html(typeName));
                    WriteTypePages(outputDir, type, typeName);
                }
            }

            WritePage(Path.Combine(outputDir, "index.html"), "Class library", "<ul>\n" + index + "</ul>");
            return 0;
        }

        private static void WriteTypePages(string outputDir, Type type, string typeName)
        {
            var links = new StringBuilder();
            var members = type.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Where(m => !(m is Type) && !(m is MethodBase && ((MethodBase)m).IsSpecialName));
            foreach (var member in members)
            {
                var name = typeName + "." + member.Name.Replace('.', '~').Replace('+', '~');
                var method = member as MethodInfo;
                if (method != null && method.IsGenericMethodDefinition)
                {
                    name += "$$" + method.GetGenericArguments().Length;
                }

                WritePage(Path.Combine(outputDir, name + ".html"), typeName + "." + member.Name, "<p>" + Html(member.ToString()) + "</p>");
                if (method != null && type.GetMember(method.Name, MemberTypes.Method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Length > 1)
                {
                    WritePage(Path.Combine(outputDir, name + "~Overloads.html"), typeName + "." + member.Name + " Overloads",
                        "<p><a href=\"" + name + ".html\">" + Html(member.Name) + "</a></p>");
                }
                links.AppendFormat("<li><a href=\"{0}.html\">{1}</a></li>\n", name, Html(member.Name));
            }

            // As NDoc3 does, the type's page is an overview that links to a separate page of its members.
            WritePage(Path.Combine(outputDir, typeName + ".html"), typeName, "<p><a href=\"" + typeName + "Members.html\">" + Html(type.Name) + " Members</a></p>");
            WritePage(Path.Combine(outputDir, typeName + "Members.html"), type.Name + " Members", "<ul>\n" + links + "</ul>");
        }

        private static string TypeName(Type type)
        {
            return (type.IsGenericType ? type.GetGenericTypeDefinition() : type).FullName.Replace('+', '.').Replace('`', '$');
        }

        private static void WritePage(string path, string title, string body)
        {
            File.WriteAllText(path, "<html><head><title>" + Html(title) + "</title></head>\n<body>\n<h1>" + Html(title) + "</h1>\n" + body + "\n</body></html>\n");
        }

        private static string Html(string text)
        {
            return WebUtility.HtmlEncode(text);
        }
    }
}
