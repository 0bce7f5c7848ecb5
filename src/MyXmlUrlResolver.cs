/*
 * Resolves stylesheet references the normal way. Only when the result is a local file that does
 * not exist does it retry the relative name against semicolon-separated search directories, in
 * order, returning the first match. Program passes it to the stylesheet load.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace XmlTransform
{
    class MyXmlUrlResolver : XmlUrlResolver
    {
        private List<string> _search_paths = new List<string>();
        /// <summary>
        /// Empty entries, such as those from "a;;b" or a trailing semicolon, are dropped.
        /// </summary>
        public MyXmlUrlResolver(string search_paths)
        {
            string[] paths = search_paths.Split(';');

            if (paths.Length == 0)
                return;

            foreach (var path in paths)
            {
                if (path != "" && path != null)
                    _search_paths.Add(path);
            }
        }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            Uri ret = base.ResolveUri(baseUri, relativeUri);

            // Non-file URIs and existing files keep the standard result; if no search directory
            // has the file, the missing-file URI is still returned.
            if (ret.IsFile && !File.Exists(ret.LocalPath))
            {
                foreach (string search_path in _search_paths)
                {
                    string path = Path.Combine(search_path, relativeUri);

                    if (File.Exists(path))
                    {
                        return new Uri("file://" + path, UriKind.Absolute);
                    }
                }
            }

            return ret;
        }
    }
}
