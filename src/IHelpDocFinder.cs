/*
 * Declares how help-document paths and a root page are found for a main type, other types and
 * their members.
 */
using System;
using System.Reflection;

namespace Keysight.CommandExpert.Sources.IviNet
{
    public interface IHelpDocFinder
    {
        void PrepareDocs();

        void Init(Type mainType);

        string GetDocPath(Type type);

        string GetDocPath(Type type, MemberInfo info, string parentHelpDoc, bool isOverloading= false);

        string RootPage { get; }

        bool HelpDocReady { get; }
    }
}
