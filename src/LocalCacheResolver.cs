/*
 * Maps XML references onto files in local cache directories before falling back to standard URL
 * resolution. Program attaches it to both input readers when cache paths are given. A bare name
 * with no base that already exists on disk becomes a full file URI; otherwise each cache directory
 * is probed in order.
 */
using System;
using System.Xml;
using System.IO;

namespace XmlTransform
{
    class LocalCacheResolver : XmlUrlResolver
    {
        /// <summary>
        /// Probed in array order, and the first file found wins.
        /// </summary>
        private string[] _paths;

        public LocalCacheResolver(string[] paths)
        {
            _paths = paths;
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            return base.GetEntity(absoluteUri, role, ofObjectToReturn);
        }


        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            if (baseUri == null && File.Exists(relativeUri))
            {
                Uri u;

                if (Uri.TryCreate(Path.GetFullPath(relativeUri), UriKind.RelativeOrAbsolute, out u))
                    return u;
                else
                    return null;
            }

            // When baseUri is null, the nullable's ToString gives an empty string, so the second
            // probe repeats the first.
            int? the_hash = baseUri?.GetHashCode();

            foreach (string path in _paths)
            {
                string the_path = path + "\\" + relativeUri;

                if (File.Exists(the_path))
                {
                    return new Uri("file://" + the_path, UriKind.RelativeOrAbsolute);
                }

                // Example: path C:\cache, relativeUri a.xsd and base hash 123 give
                // C:\cache\123a.xsd, tried after C:\cache\a.xsd was missing.
                the_path = path + "\\" + the_hash.ToString() + relativeUri;

                if (File.Exists(the_path))
                {
                    return new Uri("file://" + the_path, UriKind.RelativeOrAbsolute);
                }
            }

            return base.ResolveUri(baseUri, relativeUri);
        }
    }
}
