/*
 * Static helpers for paths that may be local file paths or URIs. IsAbsolutePath classifies a path,
 * NormalizePath requires an absolute path before converting it to a local path, and
 * TryMakeRelativePath strips a base from an absolute path.
 */
using System;
using System.IO;

using MELVENIX.One.Compute.Core.Extensions;
using MELVENIX.One.Compute.Core.ResourceLocation;

using Path = System.IO.Path;

namespace MELVENIX.One.Compute.Core.DataTransfer
{
    public static class PathUtility
    {
        /// <summary>
        /// Try make relative path. Relative path will be applied only when base path is presented in the relative path and not start with '/'.
        /// </summary>
        /// <returns>true if relative path was made.</returns>
        public static bool TryMakeRelativePath(string basePath, string path, out string relativePath)
        {
            relativePath = string.Empty;
            // The Uri constructor throws for a null path.
            Uri uri = new Uri(path, UriKind.RelativeOrAbsolute);
            if (!uri.IsAbsoluteUri)
            {
                // A relative input succeeds without consulting basePath. Backslashes become
                // slashes, so data\in.txt gives data/in.txt.
                relativePath = uri.ToString().Replace("\\", "/");
                if (relativePath.StartsWith("/"))
                {
                    relativePath = relativePath.Length > 1 ? relativePath.Substring(1) : string.Empty;
                }
                return true;
            }
            if (string.IsNullOrEmpty(basePath))
            {
                relativePath = uri.PathAndQuery;
                return true;
            }
            Uri baseUri = new Uri(basePath);
            if (!baseUri.ToString().EndsWith("/"))
            {
                baseUri = baseUri.Append("/");
            }
            if (baseUri.IsBaseOf(uri))
            {
                relativePath = baseUri.MakeRelativeUri(uri).ToString();
                return true;
            }

            // Returns false with relativePath left empty when the path lies outside the base.
            return false;
        }

        public static bool IsAbsolutePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                var uri = new Uri(path, UriKind.RelativeOrAbsolute);
                return uri.IsAbsoluteUri || Path.IsPathFullyQualified(path);
            }
            catch (UriFormatException)
            {
                return Path.IsPathRooted(path); // Covers more possible absolute formats, e.g. \\smb-share\content, or c:stuff, or D://windows//documents
            }
        }

        public static string NormalizePath(string path)
        {
            if (!IsAbsolutePath(path))
            {
                throw new ArgumentException($"The path {path} is not an absolute path.");
            }

            var uri = new Uri(path);
            return uri.LocalPath;
        }

    }
}
