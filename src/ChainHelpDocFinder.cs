using System;
using System.Collections.Generic;
using System.Reflection;

namespace Keysight.CommandExpert.Sources.IviNet
{
    /// <summary>
    /// Search for helpdoc by chaining all registered finders.
    /// Equal to Driver level shared helpdoc finder.
    /// </summary>
    public class ChainHelpDocFinder : IHelpDocFinder
    {
        private List<IHelpDocFinder> _finders;

        /// <summary>
        /// Initilizes a new instance of <see cref="ChainHelpDocFinder"/>.
        /// </summary>
        /// <param name="list">The finders to chain.</param>
        public ChainHelpDocFinder(List<IHelpDocFinder> list)
        {
            _finders = list;
        }

        /// <summary>
        /// Initializes the search knowledge, eg, searching path, base type.
        /// </summary>
        /// <param name="mainType">The base type.</param>
        public void Init(Type mainType)
        {
            foreach (var finder in _finders)
            {
                finder.Init(mainType);
            }
        }

        /// <summary>
        /// Prepares the help doc.
        /// </summary>
        public void PrepareDocs()
        {
            foreach (var finder in _finders)
            {
                if (!finder.HelpDocReady)
                {
                    finder.PrepareDocs();
                }
            }
        }

        /// <summary>
        /// Returns the help doc path of the provided type.
        /// </summary>
        /// <param name="type">The type this API is searching help doc for.</param>
        /// <returns>The URL of the help document.</returns>
        public string GetDocPath(Type type)
        {
            foreach (var finder in _finders)
            {
                var path = finder.GetDocPath(type);
                if (path != null)
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the help doc path of the provided type.
        /// </summary>
        /// <param name="type">The type this API is searching help doc for.</param>
        /// <param name="info"><see cref="MemberInfo"/> of the call.</param>
        /// <param name="parentHelpDoc">Base type help doc.</param>
        /// <param name="isOverloading">Whether the method is a overloaded version</param>
        /// <returns>The URL of the help doc.</returns>
        public string GetDocPath(Type type, MemberInfo info, string parentHelpDoc, bool isOverloading=false)
        {
            foreach (var finder in _finders)
            {
                var path = finder.GetDocPath(type, info, parentHelpDoc, isOverloading);
                if (path != null)
                {
                    return path;
                }
            }

            return null;
        }

        public string RootPage
        {
            get
            {
                foreach (var finder in _finders)
                {
                    var r = finder.RootPage;
                    if (r != null)
                    {
                        return r;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the help doc ready.
        /// </summary>
        public bool HelpDocReady
        {
            get
            {
                foreach (var finder in _finders)
                {
                    if (!finder.HelpDocReady)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
